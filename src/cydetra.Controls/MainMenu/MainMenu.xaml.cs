using System.Collections;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace cydetra.Controls.MainMenu
{
    /// <summary>
    /// Menu bar that hosts top-level MenuItems, horizontally or vertically. A click on an item
    /// activates the menu; while it is active, hovering a top-level item opens its submenu.
    /// </summary>
    public partial class MainMenu : UserControl, INotifyPropertyChanged
    {
        #region Dependency Properties

        /// <summary>
        /// ItemsSource dependency property: the top-level MenuItems.
        /// </summary>
        public static readonly DependencyProperty ItemsSourceProperty =
            DependencyProperty.Register(nameof(ItemsSource), typeof(IEnumerable), typeof(MainMenu));

        /// <summary>
        /// Orientation dependency property.
        /// </summary>
        public static readonly DependencyProperty OrientationProperty =
            DependencyProperty.Register(nameof(Orientation), typeof(Orientation), typeof(MainMenu),
                new PropertyMetadata(Orientation.Horizontal));

        /// <summary>
        /// VerticalTopLevelPresentation dependency property.
        /// </summary>
        public static readonly DependencyProperty VerticalTopLevelPresentationProperty =
            DependencyProperty.Register(nameof(VerticalTopLevelPresentation), typeof(VerticalTopLevelPresentation), typeof(MainMenu),
                new PropertyMetadata(VerticalTopLevelPresentation.Flyout));

        /// <summary>
        /// GeneralItemSpacing dependency property: the indent per level of inline submenus.
        /// </summary>
        public static readonly DependencyProperty GeneralItemSpacingProperty =
            DependencyProperty.Register(nameof(GeneralItemSpacing), typeof(double), typeof(MainMenu),
                new PropertyMetadata(14d));

        /// <summary>
        /// HorizontalPadding dependency property: padding of a horizontal menu bar.
        /// </summary>
        public static readonly DependencyProperty HorizontalPaddingProperty =
            DependencyProperty.Register(nameof(HorizontalPadding), typeof(Thickness), typeof(MainMenu),
                new PropertyMetadata(new Thickness(6, 0, 6, 0)));

        /// <summary>
        /// VerticalPadding dependency property: padding of a vertical menu bar.
        /// </summary>
        public static readonly DependencyProperty VerticalPaddingProperty =
            DependencyProperty.Register(nameof(VerticalPadding), typeof(Thickness), typeof(MainMenu),
                new PropertyMetadata(new Thickness(0, 6, 0, 6)));

        /// <summary>
        /// HorizontalItemPadding dependency property: padding of items in a horizontal menu.
        /// </summary>
        public static readonly DependencyProperty HorizontalItemPaddingProperty =
            DependencyProperty.Register(nameof(HorizontalItemPadding), typeof(Thickness), typeof(MainMenu),
                new PropertyMetadata(new Thickness(16, 6, 16, 6)));

        /// <summary>
        /// VerticalItemPadding dependency property: padding of items in a vertical menu.
        /// </summary>
        public static readonly DependencyProperty VerticalItemPaddingProperty =
            DependencyProperty.Register(nameof(VerticalItemPadding), typeof(Thickness), typeof(MainMenu),
                new PropertyMetadata(new Thickness(10)));

        #endregion

        private bool _isMenuActive;
        private MenuItem _focusedItem;
        private Window _window;
        private bool _isPointerDownInside;

        /// <summary>
        /// Initializes a new instance of the MainMenu class.
        /// </summary>
        public MainMenu()
        {
            InitializeComponent();
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
            PreviewMouseDown += (_, _) => _isPointerDownInside = true;
        }

        /// <summary>
        /// Occurs when IsMenuActive or FocusedItem changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        #region Public Properties

        /// <summary>
        /// Gets or sets the top-level items.
        /// </summary>
        public IEnumerable ItemsSource
        {
            get => (IEnumerable)GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value);
        }

        /// <summary>
        /// Gets or sets whether the top-level items run across or down.
        /// </summary>
        public Orientation Orientation
        {
            get => (Orientation)GetValue(OrientationProperty);
            set => SetValue(OrientationProperty, value);
        }

        /// <summary>
        /// Gets or sets how a vertical menu shows the submenus of its top-level items.
        /// </summary>
        public VerticalTopLevelPresentation VerticalTopLevelPresentation
        {
            get => (VerticalTopLevelPresentation)GetValue(VerticalTopLevelPresentationProperty);
            set => SetValue(VerticalTopLevelPresentationProperty, value);
        }

        /// <summary>
        /// Gets or sets the indent per level of inline submenus.
        /// </summary>
        public double GeneralItemSpacing
        {
            get => (double)GetValue(GeneralItemSpacingProperty);
            set => SetValue(GeneralItemSpacingProperty, value);
        }

        /// <summary>
        /// Gets or sets the padding of a horizontal menu bar.
        /// </summary>
        public Thickness HorizontalPadding
        {
            get => (Thickness)GetValue(HorizontalPaddingProperty);
            set => SetValue(HorizontalPaddingProperty, value);
        }

        /// <summary>
        /// Gets or sets the padding of a vertical menu bar.
        /// </summary>
        public Thickness VerticalPadding
        {
            get => (Thickness)GetValue(VerticalPaddingProperty);
            set => SetValue(VerticalPaddingProperty, value);
        }

        /// <summary>
        /// Gets or sets the padding of items in a horizontal menu.
        /// </summary>
        public Thickness HorizontalItemPadding
        {
            get => (Thickness)GetValue(HorizontalItemPaddingProperty);
            set => SetValue(HorizontalItemPaddingProperty, value);
        }

        /// <summary>
        /// Gets or sets the padding of items in a vertical menu.
        /// </summary>
        public Thickness VerticalItemPadding
        {
            get => (Thickness)GetValue(VerticalItemPaddingProperty);
            set => SetValue(VerticalItemPaddingProperty, value);
        }

        /// <summary>
        /// Gets whether the menu has been activated by a click and follows the pointer.
        /// </summary>
        public bool IsMenuActive
        {
            get => _isMenuActive;
            private set
            {
                if (_isMenuActive == value) return;
                _isMenuActive = value;
                OnPropertyChanged(nameof(IsMenuActive));
            }
        }

        /// <summary>
        /// Gets the item that holds the menu's keyboard focus, or null.
        /// </summary>
        public MenuItem FocusedItem
        {
            get => _focusedItem;
            private set
            {
                if (ReferenceEquals(_focusedItem, value)) return;
                _focusedItem = value;
                OnPropertyChanged(nameof(FocusedItem));
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Moves the menu's keyboard focus to the given item.
        /// </summary>
        public void SyncFocusToItem(MenuItem item)
        {
            FocusedItem = item;
        }

        /// <summary>
        /// Activates the menu, opens the submenu of the given item and closes every branch that is
        /// not on its path.
        /// </summary>
        public void ActivateMenuAndOpen(MenuItem item)
        {
            if (item == null) return;

            IsMenuActive = true;
            FocusedItem = item;
            MenuInteraction.OpenExclusive(item, MenuItemView.EnumerateRoots(ItemsSource));
        }

        /// <summary>
        /// Closes every submenu and leaves the active state.
        /// </summary>
        public void DeactivateMenu()
        {
            MenuInteraction.CloseAll(MenuItemView.EnumerateRoots(ItemsSource));
            FocusedItem = null;
            IsMenuActive = false;
        }

        #endregion

        #region Helpers

        /// <summary>
        /// A click elsewhere in the window, or leaving the window, closes an active menu. Mouse
        /// events from submenu popups are routed through this menu too, so its own
        /// PreviewMouseDown marks a press as inside before the window sees it bubble up.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            _window = Window.GetWindow(this);
            if (_window == null) return;
            _window.AddHandler(MouseDownEvent, new MouseButtonEventHandler(OnWindowMouseDown), true);
            _window.Deactivated += OnWindowDeactivated;
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            if (_window == null) return;
            _window.RemoveHandler(MouseDownEvent, new MouseButtonEventHandler(OnWindowMouseDown));
            _window.Deactivated -= OnWindowDeactivated;
            _window = null;
        }

        private void OnWindowMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (IsMenuActive && !_isPointerDownInside)
                DeactivateMenu();
            _isPointerDownInside = false;
        }

        private void OnWindowDeactivated(object sender, System.EventArgs e)
        {
            if (IsMenuActive)
                DeactivateMenu();
        }

        private void OnPropertyChanged(string propertyName)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        #endregion
    }
}
