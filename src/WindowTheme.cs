using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace GameTrainer.App;

/// <summary>Windows-chrome theming helpers.</summary>
public static class WindowTheme
{
    // DWM dark-mode attribute: 20 on current builds, 19 on older Windows 10 builds.
    const int DwmwaUseImmersiveDarkMode = 20;
    const int DwmwaUseImmersiveDarkModeLegacy = 19;

    [DllImport("dwmapi.dll")]
    static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int attrValue, int attrSize);

    /// <summary>Ask DWM for a dark caption on the window once its handle exists, falling back to the legacy attribute.</summary>
    public static void ApplyDarkTitleBar(Window window)
    {
        void TryDark(IntPtr h)
        {
            if (h == IntPtr.Zero) return;
            int dark = 1;
            // A nonzero HRESULT means this build rejected attribute 20, so the legacy 19 is tried.
            if (DwmSetWindowAttribute(h, DwmwaUseImmersiveDarkMode, ref dark, sizeof(int)) != 0)
                DwmSetWindowAttribute(h, DwmwaUseImmersiveDarkModeLegacy, ref dark, sizeof(int));
        }
        // Must be called before the window is shown. If SourceInitialized has already fired, this
        // handler never runs.
        window.SourceInitialized += (_, _) =>
        {
            try { TryDark(new WindowInteropHelper(window).Handle); } catch { /* cosmetic, never throws out */ }
        };
    }
}
