/*
 * Draws and drives the header strip of a borderless window. It finds its host through
 * Window.GetWindow and exposes minimize, maximize/restore and close as commands for template
 * buttons to bind, along with glyph and visibility properties kept in step with the window's state
 * and ResizeMode. A tunnelling mouse-down handler lets the user drag the window, toggle maximize
 * with a double click, and pull a maximized window away; that last gesture first restores the
 * window under the pointer and then hands over to DragMove. Template application fills in button
 * styles from application resources, a fallback right-hand logo and link, and wires a click on the
 * logo to open that link through the shell. The pending-drag state lives in fields shared by the
 * mouse-down and mouse-move handlers.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace cydetra.Controls.CydetraWindowNS
{
    /// <summary>
    /// CydetraPlainWindowHeader
    /// 
    /// Diese Klasse implementiert den verschiebbaren Kopfbereich für Framenwork-Fenster.
    ///
    /// • Bereich für aktuelle Anwendung links (Logo)
    /// • Anzeige der aktuellen Anwendung in der Mitte
    /// • Weitere Anwendungsspezifische Logos/Links rechts (Logo)
    /// • Window-Control-Buttons nach Windows-Art.
    /// </summary>
    public class CydetraPlainWindowHeader : System.Windows.Controls.Control
    {
        public static readonly DependencyProperty AppIconSourceProperty = DependencyProperty.Register("AppIconSource", typeof(ImageSource), typeof(CydetraPlainWindowHeader), new PropertyMetadata(null));
        public static readonly DependencyProperty HeaderTextProperty = DependencyProperty.Register("HeaderText", typeof(string), typeof(CydetraPlainWindowHeader), new PropertyMetadata(string.Empty));
        /// <summary>
        /// Setting RightLogoSource from a non-null value to null puts the embedded fallback logo
        /// back at once, so a shown logo cannot be cleared. The initial null default does not
        /// trigger this callback.
        /// </summary>
        public static readonly DependencyProperty RightLogoSourceProperty = DependencyProperty.Register("RightLogoSource", typeof(ImageSource), typeof(CydetraPlainWindowHeader), new PropertyMetadata(null, (d, e) =>
        {
            if (d is CydetraPlainWindowHeader header && e.NewValue == null)
                header.RightLogoSource = LoadFallbackLogo();
        }));
        public static readonly DependencyProperty RightLogoClickUriProperty = DependencyProperty.Register("RightLogoClickUri", typeof(Uri), typeof(CydetraPlainWindowHeader), new PropertyMetadata(null));
        /// <summary>
        /// The tooltip defaults registered here are also assigned as local values in the
        /// constructor.
        /// </summary>
        public static readonly DependencyProperty RightLogoToolTipProperty = DependencyProperty.Register("RightLogoToolTip", typeof(string), typeof(CydetraPlainWindowHeader), new PropertyMetadata("Öffnen"));
        public static readonly DependencyProperty OpenRightLogoOnClickProperty = DependencyProperty.Register("OpenRightLogoOnClick", typeof(bool), typeof(CydetraPlainWindowHeader), new PropertyMetadata(true));
        public static readonly DependencyProperty WindowButtonStyleProperty = DependencyProperty.Register("WindowButtonStyle", typeof(Style), typeof(CydetraPlainWindowHeader), new PropertyMetadata(null));
        public static readonly DependencyProperty CloseButtonStyleProperty = DependencyProperty.Register("CloseButtonStyle", typeof(Style), typeof(CydetraPlainWindowHeader), new PropertyMetadata(null));
        public static readonly DependencyProperty MinimizeToolTipProperty = DependencyProperty.Register("MinimizeToolTip", typeof(string), typeof(CydetraPlainWindowHeader), new PropertyMetadata("Minimieren"));
        public static readonly DependencyProperty MaximizeToolTipProperty = DependencyProperty.Register("MaximizeToolTip", typeof(string), typeof(CydetraPlainWindowHeader), new PropertyMetadata("Maximieren/Wiederherstellen"));
        public static readonly DependencyProperty CloseToolTipProperty = DependencyProperty.Register("CloseToolTip", typeof(string), typeof(CydetraPlainWindowHeader), new PropertyMetadata("Schließen"));
        /// <summary>
        /// Holds the glyph for the maximize button; UpdateMaximizeGlyph switches it between this
        /// restored-state glyph and the maximized-state one.
        /// </summary>
        public static readonly DependencyProperty MaximizeGlyphProperty = DependencyProperty.Register("MaximizeGlyph", typeof(string), typeof(CydetraPlainWindowHeader), new PropertyMetadata("▢"));

        // steuern Sichtbarkeit für Min/Max
        public static readonly DependencyProperty MinimizeButtonVisibilityProperty = DependencyProperty.Register("MinimizeButtonVisibility", typeof(Visibility), typeof(CydetraPlainWindowHeader), new PropertyMetadata(Visibility.Visible));
        /// <summary>
        /// Both visibilities are written only by UpdateButtonVisibility and are Collapsed while the
        /// owning window's ResizeMode is NoResize.
        /// </summary>
        public static readonly DependencyProperty MaximizeButtonVisibilityProperty = DependencyProperty.Register("MaximizeButtonVisibility", typeof(Visibility), typeof(CydetraPlainWindowHeader), new PropertyMetadata(Visibility.Visible));
        /// <summary>
        /// The three commands are created per instance in the constructor and have private setters,
        /// so templates bind to them but cannot replace them.
        /// </summary>
        public static readonly DependencyProperty MinimizeCommandProperty = DependencyProperty.Register("MinimizeCommand", typeof(ICommand), typeof(CydetraPlainWindowHeader), new PropertyMetadata(null));
        public static readonly DependencyProperty ToggleMaximizeCommandProperty = DependencyProperty.Register("ToggleMaximizeCommand", typeof(ICommand), typeof(CydetraPlainWindowHeader), new PropertyMetadata(null));
        public static readonly DependencyProperty CloseCommandProperty = DependencyProperty.Register("CloseCommand", typeof(ICommand), typeof(CydetraPlainWindowHeader), new PropertyMetadata(null));

        /// <summary>
        /// As with the window, the default style key makes WPF use the implicit style keyed by this
        /// type for the template.
        /// </summary>
        static CydetraPlainWindowHeader()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(CydetraPlainWindowHeader),
                new FrameworkPropertyMetadata(typeof(CydetraPlainWindowHeader)));
        }

        public CydetraPlainWindowHeader()
        {
            // Looks up the owning window on every call instead of caching it. CanExecute mirrors
            // the execute checks, so bound buttons are disabled for NoResize or when there is no
            // window.
            MinimizeCommand = new RelayCommand(_ =>
            {
                var wnd = TryGetOwningWindow();
                if (wnd == null) return;
                if (wnd.ResizeMode == ResizeMode.NoResize) return; // nicht erlaubt wenn ResizeMode None
                SystemCommands.MinimizeWindow(wnd);
            }, _ =>
            {
                var wnd = TryGetOwningWindow();
                return wnd != null && wnd.ResizeMode != ResizeMode.NoResize;
            });

            ToggleMaximizeCommand = new RelayCommand(_ =>
            {
                var wnd = TryGetOwningWindow();
                if (wnd == null) return;
                // Execute can be invoked without a prior CanExecute, so the NoResize guard is
                // repeated inside.
                if (wnd.ResizeMode == ResizeMode.NoResize) return; // nicht erlaubt wenn ResizeMode None
                if (wnd.WindowState == WindowState.Maximized)
                    SystemCommands.RestoreWindow(wnd);
                else
                    SystemCommands.MaximizeWindow(wnd);
                // Updates the glyph at once; the StateChanged subscription made at Loaded updates
                // it again when the state change is reported.
                UpdateMaximizeGlyph();
            }, _ =>
            {
                var wnd = TryGetOwningWindow();
                return wnd != null && wnd.ResizeMode != ResizeMode.NoResize;
            });

            // Close has no CanExecute, so RelayCommand reports it as always executable, even
            // without a window; Execute then does nothing.
            CloseCommand = new RelayCommand(_ =>
            {
                var wnd = TryGetOwningWindow();
                if (wnd == null) return;
                SystemCommands.CloseWindow(wnd);
            });

            // Defaults setzen
            MinimizeToolTip = "Minimieren";
            // These are local values, which take precedence over style setters, so a style cannot
            // change these tooltips; attributes or bindings on the instance still replace them.
            MaximizeToolTip = "Maximieren/Wiederherstellen";
            CloseToolTip = "Schließen";
            RightLogoToolTip = "Öffnen";

            Loaded += (_, _) =>
            {
                // Verschieben des Fensters erlauben. Removed first, so a repeated Loaded event
                // does not attach it twice.
                PreviewMouseLeftButtonDown -= OnPreviewMouseLeftButtonDown;
                PreviewMouseLeftButtonDown += OnPreviewMouseLeftButtonDown;

                // GetWindow only finds a window once the header sits in a window's tree, which is
                // why the window-related wiring waits for Loaded.
                var wnd = TryGetOwningWindow();
                if (wnd != null)
                {
                    // The handler is taken off the window it was added to before, so each Loaded
                    // event leaves exactly one, on the current window.
                    if (_stateChangedWindow != null)
                        _stateChangedWindow.StateChanged -= OnOwningWindowStateChanged;
                    // Remembers the window subscribed to, so a later Loaded can unsubscribe from
                    // that same window.
                    _stateChangedWindow = wnd;
                    wnd.StateChanged += OnOwningWindowStateChanged;
                    UpdateMaximizeGlyph();
                    UpdateButtonVisibility();
                }
            };
        }

        /// <summary>
        /// Fills gaps with defaults, attaches the logo click handler and syncs glyph and button
        /// visibility, which also covers a template applied after Loaded has already run.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // falls Styles nicht durch XAML binding gesetzt wurden, fallback zu vorhandenen Ressource-Namen
            if (WindowButtonStyle == null)
                WindowButtonStyle = (Style)Application.Current.TryFindResource("CydetraWindowButtonStyle");
            // TryFindResource returns null when the key is missing, which leaves the style unset;
            // the casts assume any resource found is a Style.
            if (CloseButtonStyle == null)
                CloseButtonStyle = (Style)Application.Current.TryFindResource("CydetraCloseButtonStyle");

            // Fallback: eingebettetes Logo + Link
            if (RightLogoSource == null) RightLogoSource = LoadFallbackLogo();
            // The default link is only used when none was set before the template is applied.
            if (RightLogoClickUri == null) RightLogoClickUri = new Uri("https://www.logo-vendor.example");

            // Klick-Handler auf Image
            if (GetTemplateChild("PART_RightLogo") is Image img)
            {
                // Removing the handler first keeps a single handler when the template is applied
                // again to the same image.
                img.MouseLeftButtonUp -= RightLogo_MouseLeftButtonUp;
                img.MouseLeftButtonUp += RightLogo_MouseLeftButtonUp;
            }

            UpdateMaximizeGlyph();
            UpdateButtonVisibility();
        }

        /// <summary>
        /// Window.GetWindow returns null while the header is not inside a Window, and every caller
        /// handles that case.
        /// </summary>
        private Window TryGetOwningWindow() => Window.GetWindow(this);

        /// <summary>
        /// Window whose StateChanged currently has OnOwningWindowStateChanged attached; null until
        /// the first Loaded that finds a window.
        /// </summary>
        private Window _stateChangedWindow;

        private void OnOwningWindowStateChanged(object sender, EventArgs e) => UpdateMaximizeGlyph();

        // setzt die Sichtbarkeit der Aktions-Buttons abhängig von ResizeMode
        private void UpdateButtonVisibility()
        {
            // Runs at Loaded and after template application. Minimize and maximize are hidden
            // together for NoResize and shown together for every other mode.
            var wnd = TryGetOwningWindow();
            if (wnd == null) return;
            bool show = wnd.ResizeMode != ResizeMode.NoResize; // keine Min/Max wenn None
            MinimizeButtonVisibility = show ? Visibility.Visible : Visibility.Collapsed;
            MaximizeButtonVisibility = show ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// True from a press on the header of a maximized window until the pointer moves far enough
        /// to restore, the button is released, a double click arrives or the window is gone.
        /// </summary>
        private bool _isDragging = false;
        /// <summary>
        /// Pointer position relative to the header at that press; it is used for the move threshold
        /// and for placing the restored window vertically.
        /// </summary>
        private Point _clickPositionInControl;
        private Point _clickPositionInWindow;

        /// <summary>
        /// Uses the tunnelling preview event, so it sees clicks before the buttons and the logo
        /// handle them; those clicks are filtered out first so the buttons keep working.
        /// </summary>
        private void OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Wenn der Klick aus Buttons oder Logo kommt, ignoriere ihn
            // Schau zunächst auf den Ursprung des Hit-Tests (kind element) – castable zu DependencyObject ist sichere Alternative
            var origSource = e.OriginalSource as DependencyObject;

            if (origSource != null)
            {
                // Any Button up the visual tree from the hit element keeps the click for that
                // button.
                if (FindAncestor<Button>(origSource) != null) return;

                // The right logo is recognised by its template part name, either as the hit
                // element or as one of its ancestors, so its own MouseLeftButtonUp handler can
                // open the link.
                if (origSource is Image directImg && directImg.Name == "PART_RightLogo")
                    return;

                var img = FindAncestor<Image>(origSource);
                if (img?.Name == "PART_RightLogo")
                    return;
            }

            var wnd = TryGetOwningWindow();
            if (wnd == null) return;            

            // double click: toggle maximize
            if (e.ClickCount == 2 && wnd.ResizeMode != ResizeMode.NoResize)
            {
                // The first click of a double click on a maximized window has already started the
                // pending drag below; it is cancelled here before toggling.
                if (_isDragging)
                {
                    _isDragging = false;
                    ReleaseMouseCapture();
                    MouseMove -= OnMouseMoveMaximized;
                }
                ToggleMaximizeCommand?.Execute(null);
                // Marking the event handled stops it from travelling further, so content inside
                // the header does not also react to the double click.
                e.Handled = true;
                return;
            }

            // Falls im maximierten Zustand: Vorbereitung für Dragging/Restauration
            if (wnd.WindowState == WindowState.Maximized)
            {
                // Aktuelle Positionen zwischenspeichern
                _clickPositionInControl = e.GetPosition(this);
                // The press is only recorded here. Capturing the mouse keeps MouseMove events
                // arriving at the header even when the pointer leaves it, and OnMouseMoveMaximized
                // decides when to restore.
                _isDragging = true;
                CaptureMouse();
                MouseMove += OnMouseMoveMaximized;
                // WICHTIG: im maximierten Zustand nicht sofort DragMove() aufrufen
                // Wir warten auf die tatsächliche Mausbewegung
                return;
            }

            // regular drag (when not maximized, nicht im dragging-Zustand)
            // Hier wirklich nur DragMove() aufrufen – immer direkt, ganz normal
            _isDragging = false;
            // DragMove runs its own move loop until the button is released; exceptions it throws,
            // for example when the left button is no longer down, are swallowed.
            try
            {
                wnd.DragMove();
            }
            catch { }
        }

        /// <summary>
        /// Attached only while a press on a maximized window is pending, and it detaches itself on
        /// each path that ends the pending drag.
        /// </summary>
        private void OnMouseMoveMaximized(object sender, MouseEventArgs e)
        {
            // A leftover subscription that finds no pending drag removes itself.
            if (!_isDragging)
            {
                MouseMove -= OnMouseMoveMaximized;
                return;
            }
            var wnd = TryGetOwningWindow();

            // Sicherheitscheck wurde das fenster geschlossen oder sonst was..
            if (wnd == null)
            {
                MouseMove -= OnMouseMoveMaximized;
                _isDragging = false;
                ReleaseMouseCapture();
                return;
            }
            // Wenn die Maus einen Schwellenwert überschritten hat, Fenster restaurieren und Dragging starten
            Point currentPosition = e.GetPosition(this);
            Vector diff = currentPosition - _clickPositionInControl;

            // Restoring starts only after more than 2 units of movement on either axis, so a plain
            // click does not restore: a move of (1,3) triggers it, (2,2) does not.
            if (Math.Abs(diff.X) > 2 || Math.Abs(diff.Y) > 2)
            {
                // Fenster wiederherstellen. PointToScreen gives device pixels, while Left and Top
                // are device-independent units, so the point is converted first.
                Point screenPoint = PointToScreen(currentPosition);
                // Example: at 150 % scaling the transform divides by 1.5, so device point
                // (1500,30) becomes (1000,20) in the units Left and Top use. Without a
                // presentation source, the identity matrix leaves the point unchanged.
                var fromDevice = PresentationSource.FromVisual(this)?.CompositionTarget?.TransformFromDevice ?? Matrix.Identity;
                screenPoint = fromDevice.Transform(screenPoint);

                // Prozentual die horizontale Position berechnen: the pointer's share of the
                // maximized window's width, on whichever monitor it is.
                double pointerPercent = e.GetPosition(wnd).X / wnd.ActualWidth;

                // Zuerst Fenster wiederherstellen
                wnd.WindowState = WindowState.Normal;

                // Layout-Update erzwingen
                wnd.UpdateLayout();

                // KRITISCH: Fenster neu positionieren, als wäre es das erste Mal
                wnd.Left = screenPoint.X - (wnd.ActualWidth * pointerPercent);
                // Left keeps the pointer at the same share of the width. A pointer at 480 in a
                // 1920-wide maximized window gives 0.25, so a restored width of 800 puts Left 200
                // units left of the pointer. Top keeps the pointer at the vertical offset it had
                // inside the header.
                wnd.Top = screenPoint.Y - _clickPositionInControl.Y;

                // Reset dragging state
                _isDragging = false;
                // The pending-drag state is fully cleared before the system move loop of DragMove
                // takes over.
                ReleaseMouseCapture();
                MouseMove -= OnMouseMoveMaximized;

                // WICHTIG: Jetzt wie bei einem normalen Fenster DragMove starten
                try
                {
                    // Direkt DragMove aufrufen, ohne Zeitverzögerung
                    wnd.DragMove();
                }
                catch { }
            }

            // Wenn die linke Maustaste losgelassen wird, Dragging beenden
            if (e.LeftButton != MouseButtonState.Pressed)
            {
                // Releasing the button without crossing the threshold ends the pending drag and
                // leaves the window maximized.
                _isDragging = false;
                ReleaseMouseCapture();
                MouseMove -= OnMouseMoveMaximized;
            }
        }

        /// <summary>
        /// Walks up the visual tree from the given element. It returns the element itself if it
        /// already is a T, or null once the root is passed.
        /// </summary>
        private static T? FindAncestor<T>(DependencyObject? current) where T : DependencyObject
        {
            while (current != null)
            {
                if (current is T t) return t;
                current = VisualTreeHelper.GetParent(current);
            }
            return null;
        }

        /// <summary>
        /// Any state other than Maximized, and no window at all, shows the restored-state glyph.
        /// </summary>
        private void UpdateMaximizeGlyph()
        {
            var wnd = TryGetOwningWindow();
            MaximizeGlyph = (wnd != null && wnd.WindowState == WindowState.Maximized) ? "❐" : "▢";
        }

        public ImageSource AppIconSource { get => (ImageSource)GetValue(AppIconSourceProperty); set => SetValue(AppIconSourceProperty, value); }
        public string HeaderText { get => (string)GetValue(HeaderTextProperty); set => SetValue(HeaderTextProperty, value); }

        public ImageSource RightLogoSource { get => (ImageSource)GetValue(RightLogoSourceProperty); set => SetValue(RightLogoSourceProperty, value); }
        public Uri RightLogoClickUri { get => (Uri)GetValue(RightLogoClickUriProperty); set => SetValue(RightLogoClickUriProperty, value); }

        public string RightLogoToolTip { get => (string)GetValue(RightLogoToolTipProperty); set => SetValue(RightLogoToolTipProperty, value); }
        public bool OpenRightLogoOnClick { get => (bool)GetValue(OpenRightLogoOnClickProperty); set => SetValue(OpenRightLogoOnClickProperty, value); }

        public Style WindowButtonStyle { get => (Style)GetValue(WindowButtonStyleProperty); set => SetValue(WindowButtonStyleProperty, value); }
        public Style CloseButtonStyle { get => (Style)GetValue(CloseButtonStyleProperty); set => SetValue(CloseButtonStyleProperty, value); }

        public string MinimizeToolTip { get => (string)GetValue(MinimizeToolTipProperty); set => SetValue(MinimizeToolTipProperty, value); }
        public string MaximizeToolTip { get => (string)GetValue(MaximizeToolTipProperty); set => SetValue(MaximizeToolTipProperty, value); }
        public string CloseToolTip { get => (string)GetValue(CloseToolTipProperty); set => SetValue(CloseToolTipProperty, value); }

        /// <summary>
        /// Output-only properties for the template; only this class sets them.
        /// </summary>
        public string MaximizeGlyph { get => (string)GetValue(MaximizeGlyphProperty); private set => SetValue(MaximizeGlyphProperty, value); }

        public Visibility MinimizeButtonVisibility { get => (Visibility)GetValue(MinimizeButtonVisibilityProperty); private set => SetValue(MinimizeButtonVisibilityProperty, value); }
        public Visibility MaximizeButtonVisibility { get => (Visibility)GetValue(MaximizeButtonVisibilityProperty); private set => SetValue(MaximizeButtonVisibilityProperty, value); }

        public ICommand MinimizeCommand { get => (ICommand)GetValue(MinimizeCommandProperty); private set => SetValue(MinimizeCommandProperty, value); }
        public ICommand ToggleMaximizeCommand { get => (ICommand)GetValue(ToggleMaximizeCommandProperty); private set => SetValue(ToggleMaximizeCommandProperty, value); }
        public ICommand CloseCommand { get => (ICommand)GetValue(CloseCommandProperty); private set => SetValue(CloseCommandProperty, value); }

        // --- Methoden zum Handling des rechten Logos ---
        public void RightLogo_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Does nothing when opening is switched off or no link is set.
            if (!OpenRightLogoOnClick) return;
            if (RightLogoClickUri == null) return;
            try
            {
                // UseShellExecute hands the link to the shell, so the system's default handler for
                // its scheme opens it; any exception from starting it is swallowed.
                Process.Start(new ProcessStartInfo { FileName = RightLogoClickUri.ToString(), UseShellExecute = true });
            }
            catch
            {
            }
        }

        // Funktion zum laden eines eingebetteten Logos
        private static ImageSource LoadFallbackLogo() => new BitmapImage(new Uri("pack://application:,,,/cydetra.Controls;component/Assets/melvavan_logo.png", UriKind.Absolute));

        // Minimal RelayCommand-Implementation
        private sealed class RelayCommand : ICommand
        {
            private readonly Action<object?> _execute;
            private readonly Func<object?, bool>? _canExecute;
            public RelayCommand(Action<object?> execute, Func<object?, bool>? canExecute = null) {
                _execute = execute; _canExecute = canExecute;
            }
            /// <summary>
            /// With no canExecute delegate the command is always executable.
            /// </summary>
            public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter) ?? true;
            public void Execute(object? parameter) => _execute(parameter);
            /// <summary>
            /// Forwarding to CommandManager.RequerySuggested lets WPF re-query CanExecute after
            /// input and focus changes, so this class never raises the event itself.
            /// </summary>
            public event EventHandler? CanExecuteChanged { add => CommandManager.RequerySuggested += value; remove => CommandManager.RequerySuggested -= value; }
        }
    }
}
