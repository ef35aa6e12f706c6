using System;
using Avalonia.Controls;

namespace Dorverex.App.Platform.Windows;

/// <summary>
/// Bringing our own window to the front on Windows.
///
/// <para>Windows' foreground lock refuses SetForegroundWindow to a process that
/// did not receive the last input — which is exactly the case after a global
/// hotkey, whose key event went to another app (or to our hotkey thread, not the
/// UI thread). Avalonia's Activate() then only flashes the taskbar button.
/// Attaching our input queue to the foreground window's thread for the duration
/// of the call lifts the lock.</para>
/// </summary>
internal static class Foreground
{
    /// <summary>Make <paramref name="window"/> the foreground window. A no-op off Windows.</summary>
    public static void Take(Window window)
    {
        if (!OperatingSystem.IsWindows()) return;
        // No handle yet (not shown) or not an HWND: nothing to bring forward.
        var handle = window.TryGetPlatformHandle();
        if (handle is null || handle.Handle == IntPtr.Zero) return;
        nint hwnd = handle.Handle;

        try
        {
            if (Win32.IsIconic(hwnd)) Win32.ShowWindow(hwnd, Win32.SW_RESTORE);

            nint current = Win32.GetForegroundWindow();
            if (current == hwnd) return;

            // The plain call succeeds whenever the lock does not apply (e.g. we
            // already own the foreground, or the user just clicked us).
            if (Win32.SetForegroundWindow(hwnd) && Win32.GetForegroundWindow() == hwnd)
            {
                Win32.BringWindowToTop(hwnd);
                return;
            }

            // The window's own thread (the UI thread) borrows the foreground
            // thread's input state, so Windows treats it as having had the last input.
            uint ours = Win32.GetWindowThreadProcessId(hwnd, out _);
            uint theirs = current == IntPtr.Zero ? 0 : Win32.GetWindowThreadProcessId(current, out _);
            bool attached = theirs != 0 && ours != 0 && theirs != ours
                            && Win32.AttachThreadInput(ours, theirs, true);
            try
            {
                Win32.BringWindowToTop(hwnd);
                Win32.SetForegroundWindow(hwnd);
                Win32.SetFocus(hwnd);
            }
            finally
            {
                // Left attached, the two threads would share key state and focus for good.
                if (attached) Win32.AttachThreadInput(ours, theirs, false);
            }
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            // Not a desktop Windows (e.g. Server Core without user32 exports): stay where we are.
        }
    }
}
