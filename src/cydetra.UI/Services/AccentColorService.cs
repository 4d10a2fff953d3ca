using System.Windows;
using System.Windows.Media;

namespace cydetra.UI.Services;

/// <summary>
/// Passt die Akzentfarbe der aktiven Anwendung zur Laufzeit an.
/// </summary>
public class AccentColorService
{
    /// <summary>
    /// Writes new Color values under the shared keys; anything bound to those keys via
    /// DynamicResource restyles at once, StaticResource lookups keep their old value.
    /// </summary>
    public void SetPrimary(Color color)
    {
        // Resources sind dynamisch – eine Änderung wirkt sofort.
        Application.Current.Resources["PrimaryColor"] = color;

        // Hover/Pressed ableiten (einfache Tonwert-Aufhellung/Abdunklung).
        Application.Current.Resources["PrimaryHoverColor"] = Lerp(color, Colors.White, 0.18);
        Application.Current.Resources["PrimaryPressedColor"] = Lerp(color, Colors.Black, 0.20);
    }

    /// <summary>
    /// Blends each channel toward b by fraction t; with a.R=167, b=White, t=0.18, R becomes
    /// 167+88*0.18≈182. Alpha is always forced to 255.
    /// </summary>
    private static Color Lerp(Color a, Color b, double t)
    {
        // The cast truncates rather than rounds; with t between 0 and 1 the result stays within
        // 0–255.
        byte ToByte(double x) => (byte)x;
        return Color.FromArgb(255,
            ToByte(a.R + (b.R - a.R) * t),
            ToByte(a.G + (b.G - a.G) * t),
            ToByte(a.B + (b.B - a.B) * t));
    }
}
