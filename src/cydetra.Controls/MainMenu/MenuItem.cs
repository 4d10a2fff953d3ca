using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;

namespace cydetra.Controls.MainMenu
{
    /// <summary>
    /// Model of one entry of a MainMenu: a header with optional icon and gesture text, a command
    /// for leaves, or child items for a submenu.
    /// </summary>
    public class MenuItem : INotifyPropertyChanged
    {
        private string _header = string.Empty;
        private object _icon;
        private string _inputGestureText = string.Empty;
        private bool _isSeparator;
        private ICommand _command;
        private object _commandParameter;
        private bool _isExpanded;
        private MenuItem _parent;

        /// <summary>
        /// Initializes a new instance of the MenuItem class.
        /// </summary>
        public MenuItem()
        {
            Items = new ObservableCollection<MenuItem>();
            Items.CollectionChanged += OnItemsChanged;
        }

        /// <summary>
        /// Occurs when a property value changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Gets or sets the header text.
        /// </summary>
        public string Header { get => _header; set => Set(ref _header, value); }

        /// <summary>
        /// Gets or sets the icon: a Geometry, an ImageSource, or a string holding path data or an
        /// image URI.
        /// </summary>
        public object Icon { get => _icon; set => Set(ref _icon, value); }

        /// <summary>
        /// Gets or sets the shortcut text shown at the right, e.g. "Ctrl+S".
        /// </summary>
        public string InputGestureText { get => _inputGestureText; set => Set(ref _inputGestureText, value); }

        /// <summary>
        /// Gets or sets whether this entry is drawn as a separator line.
        /// </summary>
        public bool IsSeparator { get => _isSeparator; set => Set(ref _isSeparator, value); }

        /// <summary>
        /// Gets or sets the command a click on this leaf runs.
        /// </summary>
        public ICommand Command { get => _command; set => Set(ref _command, value); }

        /// <summary>
        /// Gets or sets the parameter passed to Command.
        /// </summary>
        public object CommandParameter { get => _commandParameter; set => Set(ref _commandParameter, value); }

        /// <summary>
        /// Gets the child items; adding an item makes this item its parent.
        /// </summary>
        public ObservableCollection<MenuItem> Items { get; }

        /// <summary>
        /// Gets whether this item opens a submenu.
        /// </summary>
        public bool HasChildren => Items.Count > 0;

        /// <summary>
        /// Gets the item this one is a child of, or null at the top level.
        /// </summary>
        public MenuItem Parent => _parent;

        /// <summary>
        /// Gets the depth of this item: 0 at the top level.
        /// </summary>
        public int Level => _parent == null ? 0 : _parent.Level + 1;

        /// <summary>
        /// Gets or sets whether the submenu of this item is open.
        /// </summary>
        public bool IsExpanded
        {
            get => _isExpanded;
            set
            {
                if (Set(ref _isExpanded, value))
                {
                    foreach (var child in Items)
                        child.OnAncestorExpansionChanged();
                }
            }
        }

        /// <summary>
        /// Gets whether the whole chain of ancestors is expanded; true at the top level, which has
        /// none.
        /// </summary>
        public bool AnyAncestorExpanded => _parent == null || (_parent.IsExpanded && _parent.AnyAncestorExpanded);

        private void OnAncestorExpansionChanged()
        {
            OnPropertyChanged(nameof(AnyAncestorExpanded));
            foreach (var child in Items)
                child.OnAncestorExpansionChanged();
        }

        private void OnItemsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.NewItems != null)
            {
                foreach (MenuItem child in e.NewItems)
                    child.SetParent(this);
            }

            OnPropertyChanged(nameof(HasChildren));
        }

        private void SetParent(MenuItem parent)
        {
            _parent = parent;
            OnPropertyChanged(nameof(Parent));
            OnLevelChanged();
        }

        private void OnLevelChanged()
        {
            OnPropertyChanged(nameof(Level));
            OnPropertyChanged(nameof(AnyAncestorExpanded));
            foreach (var child in Items)
                child.OnLevelChanged();
        }

        private bool Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (Equals(field, value))
                return false;

            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        /// <summary>
        /// Raises PropertyChanged for the given property.
        /// </summary>
        protected void OnPropertyChanged(string propertyName)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
