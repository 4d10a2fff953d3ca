using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace cydetra.Controls.MainMenu.Converters
{
    /// <summary>
    /// Returns the ICON SLOT width only when a real icon is present; otherwise 0.
    /// Values: [0] Geometry, [1] ImageSource. Output: double.
    /// </summary>
    public sealed class IconSlotWidthConverter : IMultiValueConverter
    {
        /// <summary>
        /// Must use the same icon test as IconSlotMarginConverter, or the 18px slot and its 8px gap
        /// can disagree.
        /// </summary>
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // An incomplete MultiBinding collapses the slot to zero width instead of throwing.
            if (values.Length < 2)
                return 0d;

            var geo = values[0] as Geometry;
            var img = values[1] as ImageSource;

            bool hasGeo = geo != null && geo != Geometry.Empty && !geo.DrawsNothing();
            bool hasImg = img != null;

            // An 18px slot plus the 8px margin gives 26px before the header text when an icon
            // exists, and 0 otherwise.
            return (hasGeo || hasImg) ? 18d : 0d;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
            => targetTypes.Select(_ => Binding.DoNothing).ToArray();
    }
}
