/*
 * Overlay dialog host built from dependency properties: setting IsOpen shows or collapses the
 * Overlay element, while the title, content, button captions and OK/Cancel commands are stored for
 * the control's XAML to bind to.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace cydetra.UI.Controls;

public partial class CydetraDialogHost : UserControl
{
    /// <summary>
    /// The callback runs on each IsOpen change, including changes that come through bindings: true
    /// makes Overlay visible and false collapses it. The default false raises no callback, so
    /// Overlay's initial visibility comes from the XAML.
    /// </summary>
    public static readonly DependencyProperty IsOpenProperty =
        DependencyProperty.Register(nameof(IsOpen), typeof(bool), typeof(CydetraDialogHost),
            new PropertyMetadata(false, (d, e) =>
                ((CydetraDialogHost)d).Overlay.Visibility = (bool)e.NewValue ? Visibility.Visible : Visibility.Collapsed));

    public static readonly DependencyProperty DialogTitleProperty =
        DependencyProperty.Register(nameof(DialogTitle), typeof(string), typeof(CydetraDialogHost),
            new PropertyMetadata(string.Empty));

    /// <summary>
    /// Content can be any object and defaults to null.
    /// </summary>
    public static readonly DependencyProperty DialogContentProperty =
        DependencyProperty.Register(nameof(DialogContent), typeof(object), typeof(CydetraDialogHost), new PropertyMetadata(null));

    public static readonly DependencyProperty DialogOkTextProperty =
        DependencyProperty.Register(nameof(DialogOkText), typeof(string), typeof(CydetraDialogHost),
            new PropertyMetadata("OK"));

    /// <summary>
    /// The default Cancel caption is German; set this per instance for other languages.
    /// </summary>
    public static readonly DependencyProperty DialogCancelTextProperty =
        DependencyProperty.Register(nameof(DialogCancelText), typeof(string), typeof(CydetraDialogHost),
            new PropertyMetadata("Abbrechen"));

    /// <summary>
    /// Both commands default to null, and this class never executes them itself; it only stores
    /// them.
    /// </summary>
    public static readonly DependencyProperty DialogOkCommandProperty =
        DependencyProperty.Register(nameof(DialogOkCommand), typeof(ICommand), typeof(CydetraDialogHost), new PropertyMetadata(null));

    public static readonly DependencyProperty DialogCancelCommandProperty =
        DependencyProperty.Register(nameof(DialogCancelCommand), typeof(ICommand), typeof(CydetraDialogHost), new PropertyMetadata(null));

    public CydetraDialogHost()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The setter goes through SetValue, so assigning it from code also triggers the visibility
    /// callback registered above.
    /// </summary>
    public bool IsOpen
    {
        get => (bool)GetValue(IsOpenProperty);
        set => SetValue(IsOpenProperty, value);
    }

    public string DialogTitle
    {
        get => (string)GetValue(DialogTitleProperty);
        set => SetValue(DialogTitleProperty, value);
    }

    public object? DialogContent
    {
        get => GetValue(DialogContentProperty);
        set => SetValue(DialogContentProperty, value);
    }

    public string DialogOkText
    {
        get => (string)GetValue(DialogOkTextProperty);
        set => SetValue(DialogOkTextProperty, value);
    }

    public string DialogCancelText
    {
        get => (string)GetValue(DialogCancelTextProperty);
        set => SetValue(DialogCancelTextProperty, value);
    }

    public ICommand? DialogOkCommand
    {
        get => (ICommand?)GetValue(DialogOkCommandProperty);
        set => SetValue(DialogOkCommandProperty, value);
    }

    public ICommand? DialogCancelCommand
    {
        get => (ICommand?)GetValue(DialogCancelCommandProperty);
        set => SetValue(DialogCancelCommandProperty, value);
    }
}
