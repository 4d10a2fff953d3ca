/*
 * Picks item padding from orientation and level: horizontal items use value 1, with side padding
 * dropped from level 2 on, and vertical items use value 2. Level is optional as value 3.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace cydetra.Controls.MainMenu.Converters
{
    /// <summary>
    /// Horizontal: horizontal padding (side padding trimmed from level 2 on)
    /// Vertical: vertical padding
    /// </summary>
    public sealed class MenuItemPaddingConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values.Length < 3)
                return new Thickness(0);

            var orient = values[0] is Orientation o ? o : Orientation.Horizontal;
            // A missing or non-Thickness value falls back to a default, so a partly bound
            // MultiBinding still pads.
            var pad = values[1] as Thickness? ?? new Thickness(16, 6, 16, 6);
            var padVert = values[2] as Thickness? ?? new Thickness(10);
            int level = values.Length > 3 && values[3] is int l ? l : 0;

            // For example, a horizontal item at level 2 with padding 16,6,16,6 gets 0,6,0,6.
            // Vertical items ignore level.
            if (orient == Orientation.Horizontal && level >= 2)
                return new Thickness(0, pad.Top, 0, pad.Bottom); // trim side padding for cascading items

            return (orient == Orientation.Horizontal) ? pad : padVert;
        }
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        => targetTypes.Select(_ => Binding.DoNothing).ToArray();
    }
}
