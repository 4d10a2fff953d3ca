/*
 * Returns one of two bound thicknesses by Orientation. Anything that is not an Orientation selects
 * the horizontal one.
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
    /// Chooses horizontal vs vertical default padding based on Orientation.
    /// Values: [0] Orientation, [1] Thickness(horizontalPadding), [2] Thickness(verticalPadding)
    /// </summary>
    public sealed class MenuPaddingConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // Fewer than three values gives zero padding, not the defaults below.
            if (values.Length < 3)
                return new Thickness(0);

            var orientation = values[0] is Orientation o ? o : Orientation.Horizontal;
            // Non-Thickness values fall back to defaults: 6 on left and right for horizontal, and
            // 6 on top and bottom for vertical.
            var hPad = values[1] as Thickness? ?? new Thickness(6, 0, 6, 0);
            var vPad = values[2] as Thickness? ?? new Thickness(0, 6, 0, 6);

            return orientation == Orientation.Horizontal ? hPad : vPad;
        }
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        => targetTypes.Select(_ => Binding.DoNothing).ToArray();
    }
}
