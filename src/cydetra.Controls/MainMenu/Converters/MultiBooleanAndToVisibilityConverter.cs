using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace cydetra.Controls.MainMenu.Converters
{
    /// <summary>
    /// Performs logical AND operation on multiple boolean bindings and converts the result to Visibility.
    /// Returns Visibility.Visible (0) only if ALL constituent bindings are true, otherwise Visibility.Collapsed (2).
    /// </summary>
    public sealed class MultiBooleanAndToVisibilityConverter : IMultiValueConverter
    {
        /// <summary>
        /// Converts array of boolean values to visibility using AND logic.
        /// </summary>
        /// <param name="values">Array of boolean values from MultiBinding</param>
        /// <param name="targetType">Target property type (should be Visibility)</param>
        /// <param name="parameter">Optional converter parameter</param>
        /// <param name="culture">Culture info</param>
        /// <returns>Visibility.Visible if all values are true, otherwise Visibility.Collapsed</returns>
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Null or empty input hides the element; without this, All on an empty array would
            // return true and show it.
            if (values == null || values.Length == 0)
                return Visibility.Collapsed;

            // A null or non-bool value counts as false, so an unresolved binding hides the
            // element.
            return values.All(v => v is bool b && b) ? Visibility.Visible : Visibility.Collapsed;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            // Visibility cannot be split back into the source booleans.
            throw new NotSupportedException();
        }
    }
}
