/*
 * Raises a WPF window to the foreground. It first uses WPF calls: show if hidden, restore if
 * minimized, activate, then briefly set Topmost. It then calls user32 on the native handle to
 * restore, flash and set it as foreground. Every exception is swallowed, so a failed attempt
 * leaves the window as it was.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace Fenlavia.Desktop;

internal static class WindowActivation
{
    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    [DllImport("user32.dll")]
    private static extern bool FlashWindow(IntPtr hWnd, bool invert);

    /// <summary>
    /// The Win32 SW_RESTORE show command, used with ShowWindow to restore a minimized window.
    /// </summary>
    private const int SwRestore = 9;

    public static void BringToForeground(Window window)
    {
        try
        {
            if (!window.IsVisible)
                window.Show();
            if (window.WindowState == WindowState.Minimized)
                window.WindowState = WindowState.Normal;
            window.Activate();
            // Setting and then clearing Topmost lifts the window to the top of the z-order without
            // leaving it always-on-top.
            window.Topmost = true;
            window.Topmost = false;
            window.Focus();

            var helper = new WindowInteropHelper(window);
            // EnsureHandle creates the native handle if the window has none yet, giving the user32
            // calls a target.
            if (helper.Handle == IntPtr.Zero)
                helper.EnsureHandle();
            var hwnd = helper.Handle;
            if (hwnd == IntPtr.Zero)
                return;
            ShowWindow(hwnd, SwRestore);
            FlashWindow(hwnd, invert: true);
            SetForegroundWindow(hwnd);
        }
        catch
        {
        }
    }
}
