/*
 * Turns a WPF Window into a borderless window whose look comes from its style. The constructor
 * drops the native title bar and attaches a WindowChrome that keeps resize hotzones along the
 * edges. The width of those hotzones follows ResizeMode at Loaded and on every later ResizeMode
 * change. Once the native handle exists, a message hook answers WM_GETMINMAXINFO, so maximizing
 * fills the work area of the monitor the window is on instead of the whole screen. Template
 * application supplies a gradient background when no style gave one, and the dependency properties
 * hold header data for the template to bind.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shell;

namespace cydetra.Controls.CydetraWindowNS
{
    /// <summary>
    /// CydetraPlainWindow
    /// 
    /// Diese Klasse implementiert das Standard-Framenwork für ein schlichtes Fenster.
    /// Es bietet die grundlegenden Bausteine für Framenworkomponenten (Header etc.).
    /// 
    /// • Randloses Fenster über WindowChrome → Resize an den Kanten abhängig vom ResizeMode.
    /// • Maximierung → begrenzt auf den Arbeitsbereich des aktuellen Monitors.
    /// • Fallback-Hintergrund, falls das Theme keinen liefert.
    /// </summary>
    public class CydetraPlainWindow : Window
    {

        // DP's
        public static readonly DependencyProperty AppIconSourceProperty = DependencyProperty.Register("AppIconSource", typeof(ImageSource), typeof(CydetraPlainWindow), new PropertyMetadata(null));
        /// <summary>
        /// Like AppIconSource above, these properties only carry header data for the window's style
        /// and template; nothing in this class reads them.
        /// </summary>
        public static readonly DependencyProperty HeaderTextProperty = DependencyProperty.Register("HeaderText", typeof(string), typeof(CydetraPlainWindow), new PropertyMetadata(string.Empty));
        public static readonly DependencyProperty RightLogoSourceProperty = DependencyProperty.Register("RightLogoSource", typeof(ImageSource), typeof(CydetraPlainWindow), new PropertyMetadata(null));
        public static readonly DependencyProperty RightLogoClickUriProperty = DependencyProperty.Register("RightLogoClickUri", typeof(Uri), typeof(CydetraPlainWindow), new PropertyMetadata(null));
        public static readonly DependencyProperty OpenRightLogoOnClickProperty = DependencyProperty.Register("OpenRightLogoOnClick", typeof(bool), typeof(CydetraPlainWindow), new PropertyMetadata(true));

        /// <summary>
        /// Overriding the default style key makes WPF look up the implicit style keyed by
        /// CydetraPlainWindow, so the template comes from that style and not from the plain Window
        /// style.
        /// </summary>
        static CydetraPlainWindow()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(CydetraPlainWindow),
                new FrameworkPropertyMetadata(typeof(CydetraPlainWindow)));
        }

        public CydetraPlainWindow()
        {
            // With no native caption, the WindowChrome below supplies the edge resizing.
            // CaptionHeight 0 means no part of the client area acts as a drag caption, so moving
            // the window is left to content such as the header control.
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.CanResize;
            AllowsTransparency = false;
            SnapsToDevicePixels = true;
            UseLayoutRounding = true;

            // WindowChrome: keine Titelleiste, Resize-Hotzones an den Kanten
            WindowChrome.SetWindowChrome(this, new WindowChrome
            {
                CaptionHeight = 0,
                ResizeBorderThickness = new Thickness(8), // Resize-Hotzones
                CornerRadius = new CornerRadius(25),
                GlassFrameThickness = new Thickness(0),
                UseAeroCaptionButtons = false
            });

            // Arbeitsbereich sauber setzen
            SourceInitialized += OnSourceInitialized;
            // Runs the ResizeMode check once the window is loaded, so a ResizeMode set in XAML
            // after construction is reflected in the chrome.
            Loaded += OnLoaded;
        }

        // Beim Anzeigen: Determine WindowChrome border thickness based on ResizeMode
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            UpdateWindowChromeForResizeMode();
        }

        // Eigenschaft wird gerade verändert...
        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            // Covers ResizeMode changes made after the window is shown, for example switching to
            // NoResize at runtime.
            if (e.Property == ResizeModeProperty)
            {
                UpdateWindowChromeForResizeMode();
            }
        }

        // Determine WindowChrome border thickness based on ResizeMode - im Betrieb
        private void UpdateWindowChromeForResizeMode()
        {
            var chrome = WindowChrome.GetWindowChrome(this);
            // GetWindowChrome returns null when no chrome is attached; there is then nothing to
            // adjust.
            if (chrome != null)
            {
                // NoResize gets a zero band so the edges show no resize cursor; every other mode
                // gets the same 8-unit band the constructor sets.
                chrome.ResizeBorderThickness = ResizeMode == ResizeMode.NoResize ? new Thickness(0) : new Thickness(8);
            }
        }

        /// <summary>
        /// SourceInitialized is the first point at which the HWND exists, so the hook can only be
        /// added here, before the window is first shown or maximized.
        /// </summary>
        private void OnSourceInitialized(object sender, EventArgs e)
        {
            var hwnd = new WindowInteropHelper(this).Handle;
            var src = HwndSource.FromHwnd(hwnd);
            // If no HwndSource is found, the hook is skipped and maximizing uses the system's
            // default size and position.
            src?.AddHook(HwndHook);
        }

        /// <summary>
        /// Acts only on WM_GETMINMAXINFO and returns zero for every message; all other messages
        /// keep handled false and continue to WPF's normal processing.
        /// </summary>
        private IntPtr HwndHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            const int WM_GETMINMAXINFO = 0x0024;

            if (msg == WM_GETMINMAXINFO)
            {
                // Reads the structure the system passed in, so fields the hook does not touch,
                // such as the tracking sizes, keep their system values when written back.
                MINMAXINFO mmi = Marshal.PtrToStructure<MINMAXINFO>(lParam);

                // Multi-Monitor: nutze den Arbeitsbereich des aktuellen Monitors
                IntPtr hMon = MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST);
                // MONITOR_DEFAULTTONEAREST picks the closest monitor even when the window lies off
                // every screen. If the handle is zero or GetMonitorInfo fails, mmi goes back
                // unchanged.
                if (hMon != IntPtr.Zero)
                {
                    MONITORINFO mi = new MONITORINFO();
                    // GetMonitorInfo needs cbSize set to the structure size before the call.
                    mi.cbSize = Marshal.SizeOf(typeof(MONITORINFO));
                    if (GetMonitorInfo(hMon, ref mi))
                    {
                        RECT workArea = mi.rcWork;
                        RECT monArea = mi.rcMonitor;

                        // ptMaxPosition is relative to the monitor's own origin, so it is the
                        // offset of the work area inside the monitor. Example: monitor
                        // (1920,0)-(3840,1080) with a 40-pixel bar at the top gives work area
                        // (1920,40)-(3840,1080), so position (0,40) and size 1920x1040.
                        mmi.ptMaxPosition.X = Math.Abs(workArea.Left - monArea.Left);
                        mmi.ptMaxPosition.Y = Math.Abs(workArea.Top - monArea.Top);
                        mmi.ptMaxSize.X = Math.Abs(workArea.Right - workArea.Left);
                        mmi.ptMaxSize.Y = Math.Abs(workArea.Bottom - workArea.Top);
                    }
                }

                // Writes the adjusted values back into the caller's buffer; handled is set even
                // when no monitor data was found.
                Marshal.StructureToPtr(mmi, lParam, true);
                handled = true;
            }

            return IntPtr.Zero;
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // Fallback-Background setzen, falls das Theme kein Background liefert
            if (Background == null)
            {
                // This becomes a local value, so a Background that a style setter supplies later
                // no longer takes effect on this window.
                Background = CreateDefaultBackground();
            }
        }

        private static Brush CreateDefaultBackground()
        {
            // Einfache, dezente vertikale
            var brush = new LinearGradientBrush
            {
                StartPoint = new Point(0, 0),
                EndPoint = new Point(0, 1)
            };

            // Both stops use the same color at offset 1, so the brush paints as one solid tint.
            // Freeze makes it read-only, which lets WPF share it without change tracking.
            brush.GradientStops.Add(new GradientStop(Color.FromArgb(255, 247, 240, 250), 1)); //#f7f0fa
            brush.GradientStops.Add(new GradientStop(Color.FromArgb(255, 247, 240, 250), 1)); //#f7f0fa
            brush.Freeze();
            return brush;
        }

        // Public API
        public ImageSource AppIconSource { get => (ImageSource)GetValue(AppIconSourceProperty); set => SetValue(AppIconSourceProperty, value); }
        public string HeaderText { get => (string)GetValue(HeaderTextProperty); set => SetValue(HeaderTextProperty, value); }
        public ImageSource RightLogoSource { get => (ImageSource)GetValue(RightLogoSourceProperty); set => SetValue(RightLogoSourceProperty, value); }
        public Uri RightLogoClickUri { get => (Uri)GetValue(RightLogoClickUriProperty); set => SetValue(RightLogoClickUriProperty, value); }
        public bool OpenRightLogoOnClick { get => (bool)GetValue(OpenRightLogoOnClickProperty); set => SetValue(OpenRightLogoOnClickProperty, value); }

        // Win32 Interop für Multi-Monitor
        private const int MONITOR_DEFAULTTONEAREST = 0x00000002;

        /// <summary>
        /// user32 entry points that HwndHook uses to find the window's monitor and read its full
        /// and work-area rectangles.
        /// </summary>
        [DllImport("user32.dll")] private static extern IntPtr MonitorFromWindow(IntPtr hwnd, int dwFlags);
        [DllImport("user32.dll", CharSet = CharSet.Auto)] private static extern bool GetMonitorInfo(IntPtr hMonitor, ref MONITORINFO lpmi);

        /// <summary>
        /// Sequential layout mirrors the native MINMAXINFO field order, which PtrToStructure and
        /// StructureToPtr rely on.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct MINMAXINFO
        {
            public POINT ptReserved;
            public POINT ptMaxSize;
            public POINT ptMaxPosition;
            public POINT ptMinTrackSize;
            public POINT ptMaxTrackSize;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct MONITORINFO
        {
            public int cbSize;
            public RECT rcMonitor;
            public RECT rcWork;
            public uint dwFlags;
        }

        private struct POINT { public int X; public int Y; }
        private struct RECT { public int Left, Top, Right, Bottom; }
    }
}
