using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace cydetra.UI.Controls;

/// <summary>
/// true  → aktive Brush (Primary)
/// false → transparente Brush
///
/// ConverterParameter erlaubt:
///   "active" → aktive Brush
///   "text"   → Text-Brush (kontrastreich für aktiven Zustand)
/// </summary>
public class BoolToActiveBrushConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        // Any non-bool value, including null, counts as inactive.
        bool isActive = value is bool b && b;
        // A missing or non-string parameter falls through to the default text color.
        string mode = parameter as string ?? string.Empty;

        if (mode == "active")
            return new SolidColorBrush(isActive
                ? Color.FromRgb(249, 239, 247)   // PrimarySubtle
                : Colors.Transparent);

        if (mode == "text")
            return new SolidColorBrush(isActive
                ? Color.FromRgb(167, 21, 128)    // PrimaryPressed
                : Color.FromRgb(33, 33, 33));     // Cydetra.Text

        // Unknown modes get a fixed dark brush regardless of state.
        return new SolidColorBrush(Color.FromRgb(33, 33, 33));
    }

    /// <summary>
    /// One-way only; writes from target to source are ignored.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter,
        System.Globalization.CultureInfo culture)
        => Binding.DoNothing;
}
