/*
 * Navigation control that holds an observable list of NavItem entries, each with a title and an
 * active flag.
 */
using System.Collections.ObjectModel;
using System.Windows.Controls;

namespace cydetra.UI.Controls;

public class NavItem
{
    public string Title { get; set; } = string.Empty;
    public bool IsActive { get; set; }
}

public partial class CydetraNavigationView : UserControl
{
    /// <summary>
    /// The collection instance is fixed; callers add and remove items instead of replacing it.
    /// </summary>
    public ObservableCollection<NavItem> Items { get; } = new();

    public CydetraNavigationView()
    {
        InitializeComponent();
    }
}
