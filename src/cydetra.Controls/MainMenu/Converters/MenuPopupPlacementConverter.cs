/*
 * Maps a menu's Orientation to the PlacementMode used by its submenu popup. Only the one-way
 * direction does anything.
 */
using System;
using System.Globalization;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

namespace cydetra.Controls.MainMenu.Converters
{
    /// <summary>
    /// Horizontal: drop down below
    /// Vertical: cascade to the right (fly-out)
    /// </summary>
    public sealed class MenuPopupPlacementConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is Orientation o)
                return (o == Orientation.Horizontal) ? PlacementMode.Bottom : PlacementMode.Right;
            // Any non-Orientation input, including null, falls back to Bottom, the horizontal
            // placement.
            return PlacementMode.Bottom;
        }
        /// <summary>
        /// Returning DoNothing leaves the source unchanged.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => Binding.DoNothing;
    }
}
