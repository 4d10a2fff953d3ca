/*
 * Implements a drop-down color chooser that holds the selected color in three synchronized forms:
 * a Color, an ARGB hex string, and four decimal channel strings. A transparency flag is derived
 * from alpha. Any form can change from outside or from the popup's tiles, text boxes and checkbox,
 * and the changed property's callback recomputes the other forms. UpdateVisuals then repaints the
 * preview border, preview text and optional button background. The shared _suppressUpdates flag is
 * raised around each batch of cross-updates, so callbacks fired by those writes return early
 * instead of recursing or overwriting each other.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Globalization;

namespace cydetra.Controls.Picker;

public partial class ColorPicker : UserControl
{
    /// <summary>
    /// Reentrancy guard checked by every property callback. While it is true, callbacks return at
    /// once, so writes made during a sync don't start another sync. Each writer sets it true,
    /// assigns the related properties, resets it to false and then calls UpdateVisuals once itself.
    /// </summary>
    private bool _suppressUpdates;

    public ColorPicker()
    {
        InitializeComponent();

        // Raised before the initial assignments so no callback runs mid-construction. The
        // dependent values are assigned explicitly instead, and UpdateVisuals runs once at the
        // end.
        _suppressUpdates = true;
        // Replaces the Transparent metadata default with a fixed starting color; the hex text and
        // channel strings below are derived from it so all forms agree from the start.
        SelectedColor = (Color)ColorConverter.ConvertFromString("#FFA71580");
        SelectedColorHex = ColorToHex(SelectedColor);
        UpdateRgbaStringsFromColor(SelectedColor);
        IsTransparentCheckbox = false;

        // defaults
        IsPreviewBorderVisible = true;
        IsPreviewTextVisible = true;
        UseColorAsButtonBackground = false;
        ButtonCornerRadius = new CornerRadius(3);

        _suppressUpdates = false;
        // Runs after InitializeComponent, so the named parts that UpdateVisuals touches already
        // exist.
        UpdateVisuals();
    }
    #region DependencyProperties

    // Optional UI toggles
    public static readonly DependencyProperty IsPreviewBorderVisibleProperty =
        DependencyProperty.Register(nameof(IsPreviewBorderVisible), typeof(bool), typeof(ColorPicker),
            new PropertyMetadata(true, OnPreviewVisibilityChanged));

    public bool IsPreviewBorderVisible
    {
        get => (bool)GetValue(IsPreviewBorderVisibleProperty);
        set => SetValue(IsPreviewBorderVisibleProperty, value);
    }

    public static readonly DependencyProperty IsPreviewTextVisibleProperty =
        DependencyProperty.Register(nameof(IsPreviewTextVisible), typeof(bool), typeof(ColorPicker),
            new PropertyMetadata(true, OnPreviewVisibilityChanged));

    public bool IsPreviewTextVisible
    {
        get => (bool)GetValue(IsPreviewTextVisibleProperty);
        set => SetValue(IsPreviewTextVisibleProperty, value);
    }

    // If true, the dropdown button itself will show the selected color as its background.
    public static readonly DependencyProperty UseColorAsButtonBackgroundProperty =
        DependencyProperty.Register(nameof(UseColorAsButtonBackground), typeof(bool), typeof(ColorPicker),
            new PropertyMetadata(false, OnPreviewVisibilityChanged));

    public bool UseColorAsButtonBackground
    {
        get => (bool)GetValue(UseColorAsButtonBackgroundProperty);
        set => SetValue(UseColorAsButtonBackgroundProperty, value);
    }

    public static readonly DependencyProperty ButtonCornerRadiusProperty =
        DependencyProperty.Register(nameof(ButtonCornerRadius), typeof(CornerRadius), typeof(ColorPicker),
            new PropertyMetadata(new CornerRadius(3)));

    public CornerRadius ButtonCornerRadius
    {
        get => (CornerRadius)GetValue(ButtonCornerRadiusProperty);
        set => SetValue(ButtonCornerRadiusProperty, value);
    }

    /// <summary>
    /// Shared by the toggle properties; it only repaints, since none of them affects the stored
    /// color.
    /// </summary>
    private static void OnPreviewVisibilityChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var c = (ColorPicker)d;
        if (c._suppressUpdates) return;
        c.UpdateVisuals();
    }

    // Color storage
    public static readonly DependencyProperty SelectedColorProperty =
        DependencyProperty.Register(nameof(SelectedColor), typeof(Color), typeof(ColorPicker),
            new FrameworkPropertyMetadata(Colors.Transparent, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnSelectedColorChanged));

    /// <summary>
    /// Two-way by default, so a binding on this property receives colors picked inside the popup.
    /// </summary>
    public Color SelectedColor
    {
        get => (Color)GetValue(SelectedColorProperty);
        set => SetValue(SelectedColorProperty, value);
    }

    /// <summary>
    /// Handles SelectedColor changes made from outside, for example through the two-way binding,
    /// and pushes the new value into the hex text, channel strings and checkbox. The checkbox is
    /// written under suppression so its own callback cannot rewrite alpha: a color with alpha 128
    /// sets the box to false, and without the guard that would force alpha to 255.
    /// </summary>
    private static void OnSelectedColorChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var c = (ColorPicker)d;
        if (c._suppressUpdates) return;

        var v = (Color)e.NewValue;

        c._suppressUpdates = true;
        c.SelectedColorHex = c.ColorToHex(v);
        c.UpdateRgbaStringsFromColor(v);
        c.IsTransparentCheckbox = v.A == 0; // derive transparency from alpha
        c._suppressUpdates = false;

        c.UpdateVisuals();
    }

    /// <summary>
    /// The "#FFFFFFFF" metadata default does not match the SelectedColor default; the constructor
    /// overwrites both so they agree.
    /// </summary>
    public static readonly DependencyProperty SelectedColorHexProperty =
        DependencyProperty.Register(nameof(SelectedColorHex), typeof(string), typeof(ColorPicker),
            new FrameworkPropertyMetadata("#FFFFFFFF", FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnSelectedColorHexChanged));

    public string SelectedColorHex
    {
        get => (string)GetValue(SelectedColorHexProperty);
        set => SetValue(SelectedColorHexProperty, value);
    }

    private static void OnSelectedColorHexChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var c = (ColorPicker)d;
        if (c._suppressUpdates) return;

        // A null value falls back to opaque white. Parsing goes through ColorConverter, so any
        // string it accepts works. A parse failure returns with every other property unchanged,
        // and the text keeps the invalid input.
        var hex = (e.NewValue as string) ?? "#FFFFFFFF";
        Color newColor;
        try
        {
            newColor = (Color)ColorConverter.ConvertFromString(hex);
        }
        catch
        {
            return; // ignore invalid hex
        }

        // Text that parses to the current color stops here. For example, typing "#ff0000" while
        // SelectedColor is already #FFFF0000 changes nothing else.
        if (newColor == c.SelectedColor) return;

        // SelectedColor is assigned under suppression, so OnSelectedColorChanged returns early and
        // does not reformat the hex. The text stays as typed, while the channel strings and
        // checkbox are refreshed here.
        c._suppressUpdates = true;
        c.SelectedColor = newColor;
        c.UpdateRgbaStringsFromColor(newColor);
        c.IsTransparentCheckbox = newColor.A == 0;
        c._suppressUpdates = false;

        c.UpdateVisuals();
    }

    public static readonly DependencyProperty HueProperty =
        DependencyProperty.Register(nameof(Hue), typeof(double), typeof(ColorPicker),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

    public double Hue
    {
        get => (double)GetValue(HueProperty);
        set => SetValue(HueProperty, value);
    }

    // Text configuration properties (default German, but can be overridden)
    public static readonly DependencyProperty PaletteTabHeaderProperty =
        DependencyProperty.Register(nameof(PaletteTabHeader), typeof(string), typeof(ColorPicker),
            new PropertyMetadata("Palette"));

    public string PaletteTabHeader
    {
        get => (string)GetValue(PaletteTabHeaderProperty);
        set => SetValue(PaletteTabHeaderProperty, value);
    }

    public static readonly DependencyProperty WheelTabHeaderProperty =
        DependencyProperty.Register(nameof(WheelTabHeader), typeof(string), typeof(ColorPicker),
            new PropertyMetadata("Farbrad"));

    public string WheelTabHeader
    {
        get => (string)GetValue(WheelTabHeaderProperty);
        set => SetValue(WheelTabHeaderProperty, value);
    }

    public static readonly DependencyProperty RgbaTabHeaderProperty =
        DependencyProperty.Register(nameof(RgbaTabHeader), typeof(string), typeof(ColorPicker),
            new PropertyMetadata("RGBA"));

    public string RgbaTabHeader
    {
        get => (string)GetValue(RgbaTabHeaderProperty);
        set => SetValue(RgbaTabHeaderProperty, value);
    }

    public static readonly DependencyProperty TransparentSectionLabelProperty =
        DependencyProperty.Register(nameof(TransparentSectionLabel), typeof(string), typeof(ColorPicker),
            new PropertyMetadata("Transparent"));

    public string TransparentSectionLabel
    {
        get => (string)GetValue(TransparentSectionLabelProperty);
        set => SetValue(TransparentSectionLabelProperty, value);
    }

    public static readonly DependencyProperty TransparentButtonTextProperty =
        DependencyProperty.Register(nameof(TransparentButtonText), typeof(string), typeof(ColorPicker),
            new PropertyMetadata("Transparent"));

    public string TransparentButtonText
    {
        get => (string)GetValue(TransparentButtonTextProperty);
        set => SetValue(TransparentButtonTextProperty, value);
    }

    public static readonly DependencyProperty SchwarzWeissGrauLabelProperty =
        DependencyProperty.Register(nameof(SchwarzWeissGrauLabel), typeof(string), typeof(ColorPicker),
            new PropertyMetadata("Schwarz / Weiß / Grau"));

    public string SchwarzWeissGrauLabel
    {
        get => (string)GetValue(SchwarzWeissGrauLabelProperty);
        set => SetValue(SchwarzWeissGrauLabelProperty, value);
    }

    public static readonly DependencyProperty BasisBrandfarbenLabelProperty =
        DependencyProperty.Register(nameof(BasisBrandfarbenLabel), typeof(string), typeof(ColorPicker),
            new PropertyMetadata("Basis-Brandfarben"));

    public string BasisBrandfarbenLabel
    {
        get => (string)GetValue(BasisBrandfarbenLabelProperty);
        set => SetValue(BasisBrandfarbenLabelProperty, value);
    }

    public static readonly DependencyProperty MelvavanNetLabelProperty =
        DependencyProperty.Register(nameof(MelvavanNetLabel), typeof(string), typeof(ColorPicker),
            new PropertyMetadata("melvavan.net"));

    public string MelvavanNetLabel
    {
        get => (string)GetValue(MelvavanNetLabelProperty);
        set => SetValue(MelvavanNetLabelProperty, value);
    }

    public static readonly DependencyProperty GrundfarbenLabelProperty =
        DependencyProperty.Register(nameof(GrundfarbenLabel), typeof(string), typeof(ColorPicker),
            new PropertyMetadata("Grundfarben"));

    public string GrundfarbenLabel
    {
        get => (string)GetValue(GrundfarbenLabelProperty);
        set => SetValue(GrundfarbenLabelProperty, value);
    }

    public static readonly DependencyProperty WheelTitleProperty =
        DependencyProperty.Register(nameof(WheelTitle), typeof(string), typeof(ColorPicker),
            new PropertyMetadata("Farbrad (HSV)"));

    public string WheelTitle
    {
        get => (string)GetValue(WheelTitleProperty);
        set => SetValue(WheelTitleProperty, value);
    }

    public static readonly DependencyProperty RgbaTitleProperty =
        DependencyProperty.Register(nameof(RgbaTitle), typeof(string), typeof(ColorPicker),
            new PropertyMetadata("RGBA und Farbfenster"));

    public string RgbaTitle
    {
        get => (string)GetValue(RgbaTitleProperty);
        set => SetValue(RgbaTitleProperty, value);
    }

    public static readonly DependencyProperty HexLabelProperty =
        DependencyProperty.Register(nameof(HexLabel), typeof(string), typeof(ColorPicker),
            new PropertyMetadata("Hex:"));

    public string HexLabel
    {
        get => (string)GetValue(HexLabelProperty);
        set => SetValue(HexLabelProperty, value);
    }

    public static readonly DependencyProperty TransparentCheckboxLabelProperty =
        DependencyProperty.Register(nameof(TransparentCheckboxLabel), typeof(string), typeof(ColorPicker),
            new PropertyMetadata("Transparent"));

    public string TransparentCheckboxLabel
    {
        get => (string)GetValue(TransparentCheckboxLabelProperty);
        set => SetValue(TransparentCheckboxLabelProperty, value);
    }

    public static readonly DependencyProperty ALabelProperty =
        DependencyProperty.Register(nameof(ALabel), typeof(string), typeof(ColorPicker),
            new PropertyMetadata("A:"));

    public string ALabel
    {
        get => (string)GetValue(ALabelProperty);
        set => SetValue(ALabelProperty, value);
    }

    public static readonly DependencyProperty RLabelProperty =
        DependencyProperty.Register(nameof(RLabel), typeof(string), typeof(ColorPicker),
            new PropertyMetadata("R:"));

    public string RLabel
    {
        get => (string)GetValue(RLabelProperty);
        set => SetValue(RLabelProperty, value);
    }

    public static readonly DependencyProperty GLabelProperty =
        DependencyProperty.Register(nameof(GLabel), typeof(string), typeof(ColorPicker),
            new PropertyMetadata("G:"));

    public string GLabel
    {
        get => (string)GetValue(GLabelProperty);
        set => SetValue(GLabelProperty, value);
    }

    public static readonly DependencyProperty BLabelProperty =
        DependencyProperty.Register(nameof(BLabel), typeof(string), typeof(ColorPicker),
            new PropertyMetadata("B:"));

    public string BLabel
    {
        get => (string)GetValue(BLabelProperty);
        set => SetValue(BLabelProperty, value);
    }

    // ARGB string properties for TextBox binding
    public static readonly DependencyProperty AlphaStringProperty =
        DependencyProperty.Register(nameof(AlphaString), typeof(string), typeof(ColorPicker),
            new PropertyMetadata("255", OnArgbStringChanged));

    /// <summary>
    /// These defaults are replaced by the constructor with the starting color's channels.
    /// </summary>
    public string AlphaString
    {
        get => (string)GetValue(AlphaStringProperty);
        set => SetValue(AlphaStringProperty, value);
    }

    public static readonly DependencyProperty RedStringProperty =
        DependencyProperty.Register(nameof(RedString), typeof(string), typeof(ColorPicker),
            new PropertyMetadata("0", OnArgbStringChanged));

    public string RedString
    {
        get => (string)GetValue(RedStringProperty);
        set => SetValue(RedStringProperty, value);
    }

    public static readonly DependencyProperty GreenStringProperty =
        DependencyProperty.Register(nameof(GreenString), typeof(string), typeof(ColorPicker),
            new PropertyMetadata("0", OnArgbStringChanged));

    public string GreenString
    {
        get => (string)GetValue(GreenStringProperty);
        set => SetValue(GreenStringProperty, value);
    }

    public static readonly DependencyProperty BlueStringProperty =
        DependencyProperty.Register(nameof(BlueString), typeof(string), typeof(ColorPicker),
            new PropertyMetadata("0", OnArgbStringChanged));

    public string BlueString
    {
        get => (string)GetValue(BlueStringProperty);
        set => SetValue(BlueStringProperty, value);
    }

    /// <summary>
    /// Each channel text edit rebuilds the whole color from all four strings, not just the edited
    /// one.
    /// </summary>
    private static void OnArgbStringChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var c = (ColorPicker)d;
        if (c._suppressUpdates) return;
        c.UpdateColorFromRgbaStrings();
    }

    // Transparent behavior
    public static readonly DependencyProperty IsTransparentCheckboxProperty =
        DependencyProperty.Register(nameof(IsTransparentCheckbox), typeof(bool), typeof(ColorPicker),
            new PropertyMetadata(false, OnTransparentCheckboxChanged));

    public bool IsTransparentCheckbox
    {
        get => (bool)GetValue(IsTransparentCheckboxProperty);
        set => SetValue(IsTransparentCheckboxProperty, value);
    }

    private static void OnTransparentCheckboxChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var c = (ColorPicker)d;
        if (c._suppressUpdates) return;

        // Toggling rewrites only alpha and keeps RGB. Checking a color with alpha 128 gives alpha
        // 0, and unchecking afterwards gives 255, not 128.
        bool isTransparent = (bool)e.NewValue;
        c._suppressUpdates = true;

        // Behave like "transparent" selection: set alpha 0; when unchecking, set full alpha
        var color = c.SelectedColor;
        if (isTransparent)
            color = Color.FromArgb(0x00, color.R, color.G, color.B);
        else
            color = Color.FromArgb(0xFF, color.R, color.G, color.B);

        // The hex and channel strings are refreshed here because the suppressed SelectedColor
        // callback will not do it.
        c.SelectedColor = color;
        c.SelectedColorHex = c.ColorToHex(color);
        c.UpdateRgbaStringsFromColor(color);
        c._suppressUpdates = false;
        c.UpdateVisuals();
    }
        #endregion DependencyProperties

    #region Event Handlers

    private void PART_Button_Click(object sender, RoutedEventArgs e)
    {
        PART_Popup.IsOpen = !PART_Popup.IsOpen;
    }

    private void ColorTile_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button b) return;
        // The tile's Tag carries its color string. A missing or non-string Tag falls back to
        // opaque white, and an unparsable one makes the click do nothing, leaving the popup open.
        var hex = b.Tag as string ?? "#FFFFFFFF";
        Color color;
        try
        {
            color = (Color)ColorConverter.ConvertFromString(hex);
        }
        catch { return; }

        // Standard solid colors: alpha forced to 255
        color = Color.FromArgb(0xFF, color.R, color.G, color.B);

        // Alpha was already forced to 255, so a Tag like "#80FF0000" yields #FFFF0000. The
        // checkbox is therefore cleared, under suppression so its callback does not touch alpha
        // again.
        _suppressUpdates = true;
        SelectedColor = color;
        SelectedColorHex = ColorToHex(color);
        UpdateRgbaStringsFromColor(color);
        IsTransparentCheckbox = false;
        _suppressUpdates = false;
        UpdateVisuals();

        // The popup closes only after a successful pick.
        PART_Popup.IsOpen = false;
    }

    private void TransparentTile_Click(object sender, RoutedEventArgs e)
    {
        // Fully transparent
        var color = Color.FromArgb(0x00, 0x00, 0x00, 0x00);

        // All four channels are zero, so the hex becomes "#00000000" and every channel string
        // reads "0". The checkbox is set directly under suppression; going through its callback
        // would have kept the previous RGB.
        _suppressUpdates = true;
        SelectedColor = color;
        SelectedColorHex = ColorToHex(color);
        UpdateRgbaStringsFromColor(color);
        IsTransparentCheckbox = true;
        _suppressUpdates = false;
        UpdateVisuals();

        PART_Popup.IsOpen = false;
    }

    // Allow digits only for numeric TextBoxes
    private void NumericOnly_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // Rejects the whole input chunk if any character is not a digit, and marks it handled so
        // the TextBox ignores it. Signs, spaces and separators typed into a channel box are
        // dropped this way.
        foreach (var ch in e.Text)
        {
            if (!char.IsDigit(ch))
            {
                e.Handled = true;
                return;
            }
        }
    }

    /// <summary>
    /// Invariant culture keeps the channel text as plain decimal numbers from 0 to 255. Callers
    /// raise _suppressUpdates first. Otherwise each assignment would trigger
    /// UpdateColorFromRgbaStrings while the remaining channels still held old values.
    /// </summary>
    private void UpdateRgbaStringsFromColor(Color c)
    {
        AlphaString = c.A.ToString(CultureInfo.InvariantCulture);
        RedString = c.R.ToString(CultureInfo.InvariantCulture);
        GreenString = c.G.ToString(CultureInfo.InvariantCulture);
        BlueString = c.B.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// A channel whose text does not parse as a byte keeps the current channel value. For example,
    /// "300" or an empty red box leaves SelectedColor.R unchanged while the other three channels
    /// apply. The text itself is not rewritten here, so the box keeps what was typed.
    /// </summary>
    private void UpdateColorFromRgbaStrings()
    {
        byte a = 0, r = 0, g = 0, b = 0;
        if (!byte.TryParse(AlphaString, out a)) a = SelectedColor.A;
        if (!byte.TryParse(RedString, out r)) r = SelectedColor.R;
        if (!byte.TryParse(GreenString, out g)) g = SelectedColor.G;
        if (!byte.TryParse(BlueString, out b)) b = SelectedColor.B;

        var color = Color.FromArgb(a, r, g, b);

        _suppressUpdates = true;
        SelectedColor = color;
        SelectedColorHex = ColorToHex(color);
        // The checkbox follows alpha, and it is set under suppression so a nonzero alpha such as
        // 100 is not forced to 255 by OnTransparentCheckboxChanged.
        IsTransparentCheckbox = a == 0;
        _suppressUpdates = false;
        UpdateVisuals();
    }

    #endregion Event Handlers

    #region Helpers
    /// <summary>
    /// Repaints the template parts from the current property values; every writer calls it once
    /// after its batch of updates. The null checks skip any part that is absent.
    /// </summary>
    private void UpdateVisuals()
    {
        // Preview border
        if (PART_ColorPreview != null)
        {
            var brush = new SolidColorBrush(SelectedColor);
            // Frozen so the brush cannot be modified after it is assigned. A new brush is built on
            // each call rather than mutating the old one.
            brush.Freeze();
            PART_ColorPreview.Background = brush;
            PART_ColorPreview.Visibility = IsPreviewBorderVisible ? Visibility.Visible : Visibility.Collapsed;
        }

        // Preview text
        if (PART_ColorText != null)
        {
            PART_ColorText.Text = SelectedColorHex;
            PART_ColorText.Visibility = IsPreviewTextVisible ? Visibility.Visible : Visibility.Collapsed;
        }

        // Button background: tie to selected color if requested
        if (PART_Button != null)
        {
            // Uses its own frozen brush, separate from the preview's, built from the same
            // SelectedColor.
            if (UseColorAsButtonBackground)
            {
                var brush = new SolidColorBrush(SelectedColor);
                brush.Freeze();
                PART_Button.Background = brush;
            }
            else
            {
                // Reset to theme/template default
                PART_Button.ClearValue(Control.BackgroundProperty);
            }
        }
    }

    /// <summary>
    /// Always nine characters: '#' plus two uppercase hex digits per channel in A, R, G, B order.
    /// For example, A=255, R=0, G=128, B=10 gives "#FF00800A", a form ColorConverter parses back to
    /// the same color.
    /// </summary>
    private string ColorToHex(Color color) => $"#{color.A:X2}{color.R:X2}{color.G:X2}{color.B:X2}";
    #endregion Helpers
}
