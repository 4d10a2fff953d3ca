/*
 * Lets a button click recolor the app's primary accent: each button's Tag holds a hex color
 * string, which OnPick parses with TryParseHex and passes to this picker's own AccentColorService.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using cydetra.UI.Services;

namespace cydetra.UI.Controls;

public partial class CydetraAccentPicker : UserControl
{
    private readonly AccentColorService _service = new();

    public CydetraAccentPicker()
    {
        InitializeComponent();
    }

    private void OnPick(object sender, RoutedEventArgs e)
    {
        // Senders that are not Buttons with a string Tag, and text that fails to parse, are
        // ignored.
        if (sender is Button { Tag: string hex } && TryParseHex(hex, out var color))
            _service.SetPrimary(color);
    }

    private static bool TryParseHex(string hex, out Color color)
    {
        try
        {
            // Accepts "#RRGGBB" or "RRGGBB" and ignores characters past the sixth, so "#A71580FF"
            // gives 167, 21, 128; short or non-hex text throws and lands in the catch.
            if (hex.StartsWith("#")) hex = hex[1..];
            var r = byte.Parse(hex[..2], System.Globalization.NumberStyles.HexNumber);
            var g = byte.Parse(hex[2..4], System.Globalization.NumberStyles.HexNumber);
            var b = byte.Parse(hex[4..6], System.Globalization.NumberStyles.HexNumber);
            color = Color.FromArgb(255, r, g, b);
            return true;
        }
        catch
        {
            // Magenta is only the out value on failure; callers must check the return.
            color = Colors.Magenta;
            return false;
        }
    }
}
