/*
 * Produces a left-only indent for level-1 items in vertical Inline menus and zero thickness in
 * every other case. Level and spacing are accepted as several numeric types or as
 * invariant-culture strings.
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
    /// Left indent = GeneralItemSpacing * Level, applied only to level-1 items in vertical Inline presentation.
    /// Inputs: [0] Level(int), [1] GeneralItemSpacing(double), [2] Orientation, [3] VerticalTopLevelPresentation
    /// </summary>
    public sealed class LevelToThicknessConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // A missing or unrecognised level stays 0, which never matches the level-1 test, so
            // the result is zero.
            int level = 0;
            if (values.Length > 0 && values[0] != null)
            {
                switch (values[0])
                {
                    case int i: level = i; break;
                    case short s: level = s; break;
                    case long l: level = (int)l; break;
                    // Strings are parsed with the invariant culture and NumberStyles.Any, so " 1 "
                    // also gives level 1.
                    case string s when int.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed): level = parsed; break;
                }
            }

            // This default applies when value 1 is missing or of another type, such as decimal.
            double spacing = 14d;
            if (values.Length > 1 && values[1] != null)
            {
                switch (values[1])
                {
                    case double d: spacing = d; break;
                    case float fl: spacing = fl; break;
                    case int i: spacing = i; break;
                    case string s when double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var parsedSpacing): spacing = parsedSpacing; break;
                }
            }

            // Negative level or spacing clamps to 0. For example, level 1 with spacing 14 gives
            // left 14, while spacing -5 gives 0.
            double left = Math.Max(0, level) * Math.Max(0, spacing);

            var orient = values.Length > 2 && values[2] is Orientation o ? o : Orientation.Horizontal;
            // Presentation is compared by name through ToString, so either the enum value or the
            // string "Inline" qualifies.
            bool isInlinePresentation = (values.Length > 3 && values[3]?.ToString() == nameof(VerticalTopLevelPresentation.Inline));

            return (orient == Orientation.Vertical && isInlinePresentation && level == 1)
                ? new Thickness(left, 0, 0, 0)
                : new Thickness(0, 0, 0, 0);
        }
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        => targetTypes.Select(_ => Binding.DoNothing).ToArray();
    }
}
