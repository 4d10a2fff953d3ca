namespace cydetra.Controls.MainMenu
{
    /// <summary>
    /// How a vertical MainMenu shows the submenus of its top-level items.
    /// </summary>
    public enum VerticalTopLevelPresentation
    {
        /// <summary>
        /// Submenus fly out to the right in a popup.
        /// </summary>
        Flyout,

        /// <summary>
        /// Submenus of top-level items open in place, indented below their item.
        /// </summary>
        Inline
    }
}
