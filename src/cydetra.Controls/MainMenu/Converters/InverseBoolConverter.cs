/*
 * Flips a bool binding in both directions. Non-bool inputs get a different fallback in each
 * direction.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace cydetra.Controls.MainMenu.Converters
{
    /// <summary>
    /// Converts boolean values to their inverse - true becomes false, false becomes true.
    /// </summary>
    public class InverseBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is bool boolValue)
            {
                return !boolValue;
            }
            // A null or non-bool source gives true, as if the source were false.
            return true;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is bool boolValue)
            {
                return !boolValue;
            }
            // On the way back, non-bool input gives false, not the true that Convert would give.
            return false;
        }
    }
}
