/*
 * Turns a bound icon value into a Geometry. Geometries pass through, non-blank strings are parsed
 * as path markup, and anything else gives Geometry.Empty.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace cydetra.Controls.MainMenu.Converters
{
    public sealed class StringToGeometryConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is Geometry g)
                return g;

            if (value is string s && !string.IsNullOrWhiteSpace(s))
            {
                // A malformed path string gives Geometry.Empty instead of throwing inside the
                // binding.
                try { return Geometry.Parse(s); }
                catch { return Geometry.Empty; }
            }

            return Geometry.Empty;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => Binding.DoNothing;
    }
}
