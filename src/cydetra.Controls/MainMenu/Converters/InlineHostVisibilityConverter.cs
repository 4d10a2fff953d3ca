/*
 * Computes whether a level-0 item's inline submenu host is shown. It returns Visible only when all
 * five bound conditions hold, and Collapsed otherwise.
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
    /// Shows inline submenu only for vertical LTV with Inline presentation.
    /// Hides when horizontal/VTH or no children or not expanded.
    /// Inputs: [0] Orientation, [1] VerticalTopLevelPresentation, [2] Level(int), [3] HasChildren(bool), [4] IsExpanded(bool)
    /// </summary>
    public sealed class InlineHostVisibilityConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Fewer than five values, such as from an incomplete MultiBinding, gives Collapsed
            // instead of an index error.
            if (values.Length < 5) return Visibility.Collapsed;

            // Wrong-typed inputs fall back to defaults that lead to Collapsed. The exception is
            // level, whose fallback of 0 passes the level test.
            var orient = values[0] is Orientation o ? o : Orientation.Horizontal;
            var pres = values[1];
            int level = values[2] is int li ? li : 0;
            bool hasChildren = values[3] is bool b1 && b1;
            bool expanded = values[4] is bool b2 && b2;

            // Presentation is matched by enum type, so a string "Inline" does not count here.
            bool isInlinePresentation = orient == Orientation.Vertical && pres is VerticalTopLevelPresentation vp && vp == VerticalTopLevelPresentation.Inline;
            return (isInlinePresentation && level == 0 && hasChildren && expanded) ? Visibility.Visible : Visibility.Collapsed;
        }
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        => targetTypes.Select(_ => Binding.DoNothing).ToArray();
    }
}
