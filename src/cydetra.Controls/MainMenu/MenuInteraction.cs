using System.Collections.Generic;

namespace cydetra.Controls.MainMenu
{
    /// <summary>
    /// Opening and closing of menu branches, for views that have no MainMenu host.
    /// </summary>
    public static class MenuInteraction
    {
        /// <summary>
        /// Collapses every item in the given trees.
        /// </summary>
        public static void CloseAll(IEnumerable<MenuItem> roots)
        {
            foreach (var root in roots)
            {
                CloseAll(root.Items);
                root.IsExpanded = false;
            }
        }

        /// <summary>
        /// Collapses an expanded item with its descendants; otherwise opens it together with its
        /// ancestors and closes every branch that is not on its path.
        /// </summary>
        public static void ToggleExpandExclusive(MenuItem item, IEnumerable<MenuItem> roots)
        {
            if (item.IsExpanded)
            {
                CloseAll(item.Items);
                item.IsExpanded = false;
                return;
            }

            OpenExclusive(item, roots);
        }

        /// <summary>
        /// Closes every branch that is not on the item's path, then expands the path down to the
        /// item, and the item itself when it has children.
        /// </summary>
        internal static void OpenExclusive(MenuItem item, IEnumerable<MenuItem> roots)
        {
            var path = new HashSet<MenuItem>();
            for (var current = item; current != null; current = current.Parent)
                path.Add(current);

            CloseOffPath(roots, path);

            for (var current = item.Parent; current != null; current = current.Parent)
                current.IsExpanded = true;

            item.IsExpanded = item.HasChildren;
        }

        private static void CloseOffPath(IEnumerable<MenuItem> items, HashSet<MenuItem> path)
        {
            foreach (var menuItem in items)
            {
                if (path.Contains(menuItem))
                {
                    CloseOffPath(menuItem.Items, path);
                }
                else
                {
                    CloseAll(menuItem.Items);
                    menuItem.IsExpanded = false;
                }
            }
        }
    }
}
