/*
 * Shows short notifications in a borderless, topmost, click-through WPF window at the bottom-right
 * of a monitor's work area. Show queues work onto the application dispatcher, where one
 * ToastWindow is created lazily and reused for every message. Shutdown sets a flag that is checked
 * both before queuing and inside the queued callback, then closes and forgets the window. Display
 * recolors the card, shows it, lays it out, positions it and restarts a timer that hides it.
 * Positioning uses the monitor nearest the window from TargetWindowProvider and falls back to the
 * primary work area.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using GameTrainer.Core;

namespace GameTrainer.App;

/// <summary>Shared bottom-right overlay notification (top-level WS_EX_TRANSPARENT window, so it shows over
/// the game's fullscreen frame). Fire-and-forget; never throws.</summary>
public static class ToastOverlay
{
    /// <summary>
    /// Selects the accent color of the dot and card border in Display; Info takes the default arm.
    /// </summary>
    public enum Kind { Info, On, Off, Warn }
    /// <summary>
    /// Reused across toasts, so a new message replaces the visible one instead of stacking.
    /// </summary>
    static ToastWindow? _win;
    /// <summary>
    /// Volatile because Show reads it on the caller's thread and again inside the dispatcher
    /// callback.
    /// </summary>
    static volatile bool _shuttingDown;

    /// <summary>Win32 handle of the trained game's main window. When set, the toast appears on the
    /// monitor hosting that window.</summary>
    public static Func<nint>? TargetWindowProvider { get; set; }

    /// <summary>
    /// Checked only when a toast is requested, so one already queued still appears after this is
    /// turned off.
    /// </summary>
    public static bool Enabled { get; set; } = true;

    /// <summary>Show <paramref name="text"/> at the bottom-right for ~2.2 s (UI thread).</summary>
    public static void Show(string text, Kind kind = Kind.Info)
    {
        // Blank text and disabled or shutting-down states return before anything is queued.
        if (!Enabled || _shuttingDown || string.IsNullOrWhiteSpace(text)) return;
        try
        {
            var app = System.Windows.Application.Current;
            if (app is null) return;
            // BeginInvoke returns at once from any thread; the window is created and used only on
            // the dispatcher thread.
            app.Dispatcher.BeginInvoke(new Action(() =>
            {
                // Shutdown can run between queuing and execution, so the flag is checked again
                // here.
                if (_shuttingDown) return;
                try
                {
                    _win ??= new ToastWindow();
                    _win.Display(text, kind);
                }
                catch { /* cosmetic */ }
            }));
        }
        catch { /* cosmetic */ }
    }

    /// <summary>App-exit teardown: close the toast window and ignore any toast requested afterwards.</summary>
    public static void Shutdown()
    {
        // Setting the flag before closing makes callbacks that run later return without recreating
        // the window.
        _shuttingDown = true;
        try { _win?.Close(); _win = null; } catch { /* exit */ }
    }

    sealed class ToastWindow : Window
    {
        /// <summary>
        /// Extended styles OR'd onto the window: mouse input passes through it, it is a tool
        /// window, and it is not activated.
        /// </summary>
        const int GWL_EXSTYLE = -20, WS_EX_TRANSPARENT = 0x20, WS_EX_TOOLWINDOW = 0x80, WS_EX_NOACTIVATE = 0x08000000;
        const uint MONITOR_DEFAULTTONEAREST = 2;
        const uint SWP_NOSIZE = 0x0001, SWP_NOZORDER = 0x0004, SWP_NOACTIVATE = 0x0010;

        [StructLayout(LayoutKind.Sequential)] struct RECT { public int Left, Top, Right, Bottom; }
        [StructLayout(LayoutKind.Sequential)] struct MONITORINFO { public int cbSize; public RECT rcMonitor, rcWork; public uint dwFlags; }

        [DllImport("user32.dll", EntryPoint = "GetWindowLong")] static extern int GetWindowLong(nint hWnd, int nIndex);
        [DllImport("user32.dll", EntryPoint = "SetWindowLong")] static extern int SetWindowLong(nint hWnd, int nIndex, int dwNewLong);
        [DllImport("user32.dll", EntryPoint = "MonitorFromWindow")] static extern nint MonitorFromWindow(nint hwnd, uint dwFlags);
        [DllImport("user32.dll", EntryPoint = "GetMonitorInfo")] static extern bool GetMonitorInfo(nint hMonitor, ref MONITORINFO lpmi);
        [DllImport("user32.dll", EntryPoint = "GetWindowRect")] static extern bool GetWindowRect(nint hWnd, out RECT lpRect);
        [DllImport("user32.dll", EntryPoint = "SetWindowPos")] static extern bool SetWindowPos(nint hWnd, nint after, int x, int y, int cx, int cy, uint flags);

        readonly Border _card;
        readonly Border _dot;
        readonly TextBlock _label;
        readonly DispatcherTimer _hideTimer;

        public ToastWindow()
        {
            // These settings keep the window from taking focus, input or a taskbar entry, and let
            // it size to its content.
            WindowStyle = WindowStyle.None; AllowsTransparency = true; Background = Brushes.Transparent;
            Topmost = true; ShowInTaskbar = false; ShowActivated = false; Focusable = false;
            IsHitTestVisible = false; SizeToContent = SizeToContent.WidthAndHeight; ResizeMode = ResizeMode.NoResize;

            _dot = new Border { Width = 8, Height = 8, CornerRadius = new CornerRadius(4), Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center };
            _label = new TextBlock { FontSize = 14, FontFamily = System.Windows.Application.Current?.TryFindResource("FontBrand") as FontFamily ?? new FontFamily("Segoe UI"), Foreground = new SolidColorBrush(Color.FromRgb(0xF4, 0xF0, 0xFF)), VerticalAlignment = VerticalAlignment.Center };

            var row = new StackPanel { Orientation = Orientation.Horizontal };
            row.Children.Add(_dot); row.Children.Add(_label);

            _card = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(0xF0, 0x12, 0x06, 0x2B)),
                BorderThickness = new Thickness(2), CornerRadius = new CornerRadius(12),
                Padding = new Thickness(14, 9, 16, 9), Child = row
            };
            Content = _card;

            // Each Display restarts this timer, so every message stays up for the full 2200 ms; a
            // tick only hides the window.
            _hideTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(2200) };
            _hideTimer.Tick += (_, _) => { _hideTimer.Stop(); Visibility = Visibility.Hidden; };

            // The window handle exists only once SourceInitialized fires, so the styles are added
            // here, keeping the ones WPF already set.
            SourceInitialized += (_, _) =>
            {
                var hwnd = new WindowInteropHelper(this).Handle;
                var ex = GetWindowLong(hwnd, GWL_EXSTYLE);
                SetWindowLong(hwnd, GWL_EXSTYLE, ex | WS_EX_TRANSPARENT | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE);
            };
        }

        public void Display(string text, Kind kind)
        {
            var accent = kind switch
            {
                Kind.On => Color.FromRgb(0x3D, 0xDC, 0x84),
                Kind.Off => Color.FromRgb(0xB3, 0xA6, 0xE0),
                Kind.Warn => Color.FromRgb(0xFF, 0xB8, 0x6B),
                _ => Color.FromRgb(0xFF, 0xE3, 0x47)
            };
            var brush = new SolidColorBrush(accent);
            _dot.Background = brush;
            _card.BorderBrush = brush;
            _label.Text = text;

            // The first call creates the handle through Show; later calls only unhide it, because
            // the timer hides rather than closes.
            if (!IsLoaded) Show();
            else Visibility = Visibility.Visible;
            // Forces layout so the window size matches the new text before it is positioned.
            UpdateLayout();
            PositionBottomRight();

            _hideTimer.Stop(); _hideTimer.Start();
        }

        void PositionBottomRight()
        {
            var self = new WindowInteropHelper(this).Handle;
            nint target = nint.Zero;
            // A throwing provider leaves target at zero, which sends positioning to the fallback.
            try { if (ToastOverlay.TargetWindowProvider is { } p) target = p(); } catch { /* fallback below */ }

            if (self != nint.Zero && target != nint.Zero && GetWindowRect(self, out var windowRect))
            {
                var monitor = MonitorFromWindow(target, MONITOR_DEFAULTTONEAREST);
                // GetMonitorInfo requires cbSize to be filled in before the call.
                var info = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
                if (monitor != nint.Zero && GetMonitorInfo(monitor, ref info))
                {
                    // Pixel sizes from GetWindowRect; with a work-area right edge of 1920, a width
                    // of 300 and the margin of 20, x = 1920 - 300 - 20 = 1600.
                    var width = windowRect.Right - windowRect.Left;
                    var height = windowRect.Bottom - windowRect.Top;
                    const int margin = 20;
                    // SWP_NOSIZE makes the zero width and height arguments ignored, so only the
                    // position changes.
                    SetWindowPos(self, nint.Zero, info.rcWork.Right - width - margin, info.rcWork.Bottom - height - margin, 0, 0, SWP_NOSIZE | SWP_NOZORDER | SWP_NOACTIVATE);

                    // Re-read the settled size (content layout can grow it after the first move) and re-anchor.
                    if (GetWindowRect(self, out var settled) && (settled.Right - settled.Left != width || settled.Bottom - settled.Top != height))
                        SetWindowPos(self, nint.Zero, info.rcWork.Right - (settled.Right - settled.Left) - margin, info.rcWork.Bottom - (settled.Bottom - settled.Top) - margin, 0, 0, SWP_NOSIZE | SWP_NOZORDER | SWP_NOACTIVATE);
                    // Skips the primary-monitor fallback once the window is placed on the game's
                    // monitor.
                    return;
                }
            }

            // Fallback: the primary-monitor work area when the game's window can't be resolved.
            var wa = SystemParameters.WorkArea;
            // Uses WPF device-independent units: a work-area right of 1920 and an ActualWidth of
            // 300 give Left = 1600.
            Left = wa.Right - ActualWidth - 20;
            Top = wa.Bottom - ActualHeight - 20;
        }
    }
}
