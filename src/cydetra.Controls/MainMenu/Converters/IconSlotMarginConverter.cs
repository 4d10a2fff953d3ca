using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace cydetra.Controls.MainMenu.Converters
{
    /// <summary>
    /// Adds a right margin to the ICON SLOT only when a real icon is present.
    /// Values: [0] Geometry, [1] ImageSource. Output: Thickness.
    /// </summary>
    public sealed class IconSlotMarginConverter : IMultiValueConverter
    {
        /// <summary>
        /// A missing or empty Geometry still counts as no icon, so a blank geometry string reserves
        /// no gap. Example: Geometry.Empty plus null image gives Thickness(0); any image gives an
        /// 8px right gap.
        /// </summary>
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // Fewer than two bound values means the MultiBinding is incomplete; no margin is
            // reserved rather than indexing past the array.
            if (values.Length < 2)
                return new Thickness(0);

            var geo = values[0] as Geometry;
            var img = values[1] as ImageSource;

            bool hasGeo = geo != null && geo != Geometry.Empty && !geo.DrawsNothing();
            bool hasImg = img != null;

            return (hasGeo || hasImg) ? new Thickness(0, 0, 8, 0) : new Thickness(0);
        }

        /// <summary>
        /// One DoNothing per target type, so the array length matches what the MultiBinding
        /// expects.
        /// </summary>
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
            => targetTypes.Select(_ => Binding.DoNothing).ToArray();
    }
}
