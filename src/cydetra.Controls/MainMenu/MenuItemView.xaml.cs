using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Collections;
using cydetra.Controls.MainMenu.Infrastructure;

namespace cydetra.Controls.MainMenu
{
    /// <summary>
    /// Code-behind for dual-presentation MenuItemView control.
    /// Handles visual tree helpers, icon geometry conversion, command binding, and popup management.
    /// </summary>
    public partial class MenuItemView : UserControl
    {
        #region Dependency Properties

        /// <summary>
        /// MenuItemView HostMenu dependency property.
        /// </summary>
        public static readonly DependencyProperty HostMenuProperty =
            DependencyProperty.Register(nameof(HostMenu), typeof(MainMenu), typeof(MenuItemView));

        /// <summary>
        /// MenuItemView Item dependency property.
        /// </summary>
        public static readonly DependencyProperty ItemProperty =
            DependencyProperty.Register(nameof(Item), typeof(MenuItem), typeof(MenuItemView),
                new PropertyMetadata(null, OnItemChanged));

        /// <summary>
        /// IconGeometry dependency property.
        /// </summary>
        public static readonly DependencyProperty IconGeometryProperty =
            DependencyProperty.Register(nameof(IconGeometry), typeof(Geometry), typeof(MenuItemView),
                new PropertyMetadata(Geometry.Empty));

        /// <summary>
        /// IconImageSource dependency property.
        /// </summary>
        public static readonly DependencyProperty IconImageSourceProperty =
            DependencyProperty.Register(nameof(IconImageSource), typeof(ImageSource), typeof(MenuItemView));

        /// <summary>
        /// HasIconGeometry dependency property.
        /// </summary>
        public static readonly DependencyProperty HasIconGeometryProperty =
            DependencyProperty.Register(nameof(HasIconGeometry), typeof(bool), typeof(MenuItemView),
                new PropertyMetadata(false));

        /// <summary>
        /// HasIconImage dependency property.
        /// </summary>
        public static readonly DependencyProperty HasIconImageProperty =
            DependencyProperty.Register(nameof(HasIconImage), typeof(bool), typeof(MenuItemView),
                new PropertyMetadata(false));

        /// <summary>
        /// HasGestureText dependency property.
        /// </summary>
        public static readonly DependencyProperty HasGestureTextProperty =
            DependencyProperty.Register(nameof(HasGestureText), typeof(bool), typeof(MenuItemView),
                new PropertyMetadata(false));

        /// <summary>
        /// IsKeyboardFocused dependency property.
        /// </summary>
        public static readonly DependencyProperty IsKeyboardFocusedProperty =
            DependencyProperty.Register(nameof(IsKeyboardFocused), typeof(bool), typeof(MenuItemView),
                new PropertyMetadata(false));

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets the header click command.
        /// </summary>
        public ICommand HeaderClickCommand { get; }

        /// <summary>
        /// Gets or sets the menu hosting this item.
        /// </summary>
        public MainMenu HostMenu
        {
            get => (MainMenu)GetValue(HostMenuProperty);
            set => SetValue(HostMenuProperty, value);
        }

        /// <summary>
        /// Gets or sets the menu item shown by this view.
        /// </summary>
        public MenuItem Item
        {
            get => (MenuItem)GetValue(ItemProperty);
            set => SetValue(ItemProperty, value);
        }

        /// <summary>
        /// Gets or sets the icon geometry.
        /// </summary>
        public Geometry IconGeometry
        {
            get => (Geometry)GetValue(IconGeometryProperty);
            set => SetValue(IconGeometryProperty, value);
        }

        /// <summary>
        /// Gets or sets the icon image source.
        /// </summary>
        public ImageSource IconImageSource
        {
            get => (ImageSource)GetValue(IconImageSourceProperty);
            set => SetValue(IconImageSourceProperty, value);
        }

        /// <summary>
        /// Gets or sets whether a geometry icon is present.
        /// </summary>
        public bool HasIconGeometry
        {
            get => (bool)GetValue(HasIconGeometryProperty);
            set => SetValue(HasIconGeometryProperty, value);
        }

        /// <summary>
        /// Gets or sets whether an image icon is present.
        /// </summary>
        public bool HasIconImage
        {
            get => (bool)GetValue(HasIconImageProperty);
            set => SetValue(HasIconImageProperty, value);
        }

        /// <summary>
        /// Gets or sets whether gesture text is present.
        /// </summary>
        public bool HasGestureText
        {
            get => (bool)GetValue(HasGestureTextProperty);
            set => SetValue(HasGestureTextProperty, value);
        }

        /// <summary>
        /// Gets or sets whether this item holds the menu's keyboard focus.
        /// </summary>
        public new bool IsKeyboardFocused
        {
            get => (bool)GetValue(IsKeyboardFocusedProperty);
            set => SetValue(IsKeyboardFocusedProperty, value);
        }

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the MenuItemView class.
        /// </summary>
        public MenuItemView()
        {
            // The command is created before InitializeComponent so the XAML binding to
            // HeaderClickCommand resolves to a value, since this property raises no change
            // notification.
            HeaderClickCommand = new RelayCommand(OnHeaderClick);
            InitializeComponent();
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
            MouseEnter += OnMouseEnter;
        }

        /// <summary>
        /// Separators never take focus or open submenus on hover.
        /// </summary>
        private void OnMouseEnter(object sender, MouseEventArgs e)
        {
            // Sync keyboard focus when mouse hovers over this item
            if (Item != null && !Item.IsSeparator && HostMenu != null)
            {
                // Hover moves keyboard focus to this item so mouse and keyboard share one focus.
                HostMenu.SyncFocusToItem(Item);
                // Auto-open menu if no dropdown is open yet and this item has children
                if (HostMenu.IsMenuActive && Item.HasChildren && Item.Level == 0)
                {
                    HostMenu.ActivateMenuAndOpen(Item);
                }
            }
        }

        #endregion

        #region Property Changed Handlers

        /// <summary>
        /// The handler moves from the old item to the new one, so a replaced item no longer
        /// refreshes this view.
        /// </summary>
        private static void OnItemChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var view = (MenuItemView)d;

            if (e.OldValue is MenuItem oldItem)
                oldItem.PropertyChanged -= view.OnItemPropertyChanged;

            if (e.NewValue is MenuItem newItem)
                newItem.PropertyChanged += view.OnItemPropertyChanged;

            // Icon and gesture state are recomputed on every item change, including a change to
            // null, which clears them.
            view.RefreshIcon();
            view.RefreshGestureText();
        }

        private void OnItemPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(MenuItem.InputGestureText))
            {
                RefreshGestureText();
            }
            else if (e.PropertyName == nameof(MenuItem.Icon))
            {
                RefreshIcon();
            }
        }

        /// <summary>
        /// The icon may be a Geometry, an ImageSource or a string; the Has* flags must stay in step
        /// with the matching icon property.
        /// </summary>
        private void RefreshIcon()
        {
            // Reset icon state
            IconGeometry = Geometry.Empty;
            IconImageSource = null;

            var iconValue = Item?.Icon;

            if (iconValue == null)
            {
                HasIconGeometry = false;
                HasIconImage = false;
                return;
            }

            // If it's already geometry, use directly
            if (iconValue is Geometry geo)
            {
                IconGeometry = geo;
                // A geometry that draws nothing is kept but flagged as absent.
                HasIconGeometry = !geo.DrawsNothing();
                HasIconImage = false;
                return;
            }

            // If it's already an ImageSource, use directly
            if (iconValue is ImageSource imageSource)
            {
                IconImageSource = imageSource;
                HasIconImage = true;
                HasIconGeometry = false;
                return;
            }

            // Handle string values - auto-detect path vs image
            if (iconValue is string iconString && !string.IsNullOrWhiteSpace(iconString))
            {
                // Try to parse as geometry path
                try
                {
                    // Path parsing is tried before the image URI, so any string that parses as a
                    // non-empty path is never loaded as an image.
                    var geometryResult = Geometry.Parse(iconString);
                    if (!geometryResult.DrawsNothing())
                    {
                        IconGeometry = geometryResult;
                        HasIconGeometry = true;
                        HasIconImage = false;
                        return;
                    }
                }
                catch
                {
                    // Not valid geometry, try as image URI
                }

                // Try to parse as image URI
                try
                {
                    // The string is taken as relative or absolute; a bad URI or failed load clears
                    // both flags.
                    var imageUri = new Uri(iconString, UriKind.RelativeOrAbsolute);
                    IconImageSource = new System.Windows.Media.Imaging.BitmapImage(imageUri);
                    HasIconImage = true;
                    HasIconGeometry = false;
                }
                catch
                {
                    // Not valid image either, no icon
                    HasIconGeometry = false;
                    HasIconImage = false;
                }

                return;
            }

            // Unknown icon type
            HasIconGeometry = false;
            HasIconImage = false;
        }

        private void RefreshGestureText()
        {
            // Whitespace-only gesture text counts as absent.
            HasGestureText = !string.IsNullOrWhiteSpace(Item?.InputGestureText);
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// Handles header button click.
        /// </summary>
        private void OnHeaderClick(object parameter)
        {
            // Without an item there is nothing to run or expand.
            if (Item == null)
                return;

            // Resolve host (many items use shared root list)
            var host = HostMenu ?? FindAncestor<MainMenu>(this);

            // CRITICAL: If menu is not active, ANY click activates and opens
            // This unconditional check must come BEFORE leaf/submenu logic
            if (host != null && !host.IsMenuActive)
            {
                host.ActivateMenuAndOpen(Item);
                return;
            }

            // Collect root items; without a host, the top item of this item's own tree
            var top = Item;
            while (top.Parent != null)
                top = top.Parent;
            var roots = host != null
                ? EnumerateRoots(host.ItemsSource)
                : new List<MenuItem> { top };

            if (!Item.HasChildren)
            {
                // Execute command if available
                if (Item.Command?.CanExecute(Item.CommandParameter) == true)
                {
                    Item.Command.Execute(Item.CommandParameter);
                }

                // If within a MainMenu host, collapse the entire menu after leaf activation
                if (host != null)
                {
                    // After a leaf runs, the whole menu is deactivated, so one click closes every
                    // open level.
                    host.DeactivateMenu();
                }
                else
                {
                    // Fallback: if no host, close all submenus manually (no parent will cascade)
                    if (roots.Count > 0)
                    {
                        MenuInteraction.CloseAll(roots);
                    }
                }
            }
            else
            {
                // For submenu parent clicks, always activate and open submenu
                // Don't toggle - if already expanded, clicking should keep it open
                if (host != null)
                {
                    host.ActivateMenuAndOpen(Item);
                }
                else if (roots.Count > 0)
                {
                    // Toggle exclusive open/close when no host is available
                    MenuInteraction.ToggleExpandExclusive(Item, roots);
                }
                else
                {
                    // No roots: just toggle this item
                    Item.IsExpanded = !Item.IsExpanded;
                }
            }
        }

        /// <summary>
        /// Materializes top-level roots into a concrete list without LINQ.
        /// </summary>
        internal static List<MenuItem> EnumerateRoots(System.Collections.IEnumerable src)
        {
            // Non-MenuItem entries in the source are skipped; a null source gives an empty list.
            var list = new List<MenuItem>();
            if (src == null) return list;
            foreach (var o in src)
            {
                if (o is MenuItem mi) list.Add(mi);
            }
            return list;
        }

        /// <summary>
        /// Handles popup closed event.
        /// </summary>
        private void Popup_OnClosed(object sender, EventArgs e)
        {
            // Closing the popup from outside, for example by a click elsewhere, clears IsExpanded
            // so the model matches what is shown.
            if (Item != null)
            {
                Item.IsExpanded = false;
            }
        }


        /// <summary>
        /// Handles control loaded event to sync with host menu.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Sync HostMenu from visual tree if not set
            if (HostMenu == null)
            {
                // A HostMenu set explicitly is kept; the visual tree is searched only when none
                // was given.
                HostMenu = FindAncestor<MainMenu>(this);
            }

            // Subscribe to host menu property changes
            if (HostMenu != null)
            {
                // Subscribed on each Loaded and removed on Unloaded, so a view loaded again does
                // not add a second handler.
                HostMenu.PropertyChanged += OnHostMenuPropertyChanged;

                // Initialize keyboard focus state
                UpdateKeyboardFocusState();
            }
        }

        /// <summary>
        /// Handles host menu property changes for synchronization.
        /// </summary>
        private void OnHostMenuPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(MainMenu.FocusedItem))
            {
                // Only FocusedItem changes affect this view; other host properties are ignored.
                UpdateKeyboardFocusState();
            }
        }

        /// <summary>
        /// Updates the IsKeyboardFocused state based on host's FocusedItem.
        /// </summary>
        private void UpdateKeyboardFocusState()
        {
            // Matched by reference; with no host, a null item counts as focused.
            IsKeyboardFocused = HostMenu?.FocusedItem == Item;
        }

        /// <summary>
        /// Handles control unloaded event to clean up the host menu subscription.
        /// </summary>
        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            // Unsubscribe from host menu
            if (HostMenu != null)
            {
                // If HostMenu changes between load and unload, the handler on the first host is
                // not removed.
                HostMenu.PropertyChanged -= OnHostMenuPropertyChanged;
            }
        }

        #endregion


        #region Visual Tree Helpers

        /// <summary>
        /// Finds an ancestor of the specified type in the visual tree.
        /// </summary>
        /// <typeparam name="T">Type of ancestor to find.</typeparam>
        /// <param name="start">Starting dependency object.</param>
        /// <returns>Found ancestor or null.</returns>
        private static T FindAncestor<T>(DependencyObject start) where T : DependencyObject
        {
            // The start element itself is tested first, then each visual parent until the root.
            var current = start;
            while (current != null)
            {
                if (current is T found) return found;
                current = VisualTreeHelper.GetParent(current);
            }
            return null;
        }

        #endregion
    }
}
