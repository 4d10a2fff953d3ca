using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace cydetra.Controls.MainMenu.Converters
{
    /// <summary>
    /// Popup IsOpen converter.
    /// Open when the item is expanded and its ancestor chain is expanded.
    /// Returns false for VTH Inline level-0 items to prevent duplicate submenu creation.
    /// Inputs: [0] IsExpanded(bool), [1] AnyAncestorExpanded(bool), [2] Orientation, [3] VerticalTopLevelPresentation, [4] Level(int)
    /// </summary>
    public sealed class PopupIsOpenConverter : IMultiValueConverter
    {
        /// <summary>
        /// Fewer than five inputs keeps the popup closed.
        /// </summary>
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (values.Length < 5) return false;

            bool isExpanded = values[0] is bool b1 && b1;
            bool anyAncestorExpanded = values[1] is bool b2 && b2;
            var orient = values[2] is Orientation o ? o : Orientation.Horizontal;
            var pres = values[3];
            int level = values[4] is int li ? li : 0;

            // This is the same condition under which InlineHostVisibilityConverter shows the
            // inline host; keep the two in step or the submenu shows twice or not at all.
            bool isInlineTopLevel = orient == Orientation.Vertical
                && pres is VerticalTopLevelPresentation vp
                && vp == VerticalTopLevelPresentation.Inline
                && level == 0;

            // Inline top-level item → false (Inline presenter handles display)
            // All other items → reflect expansion state
            return isExpanded && anyAncestorExpanded && !isInlineTopLevel;
        }
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        => targetTypes.Select(_ => Binding.DoNothing).ToArray();
    }
}
