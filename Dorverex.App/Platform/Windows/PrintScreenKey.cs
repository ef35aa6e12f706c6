using System;
using System.IO;
using System.Security;
using Microsoft.Win32;

namespace Dorverex.App.Platform.Windows;

/// <summary>
/// The Windows setting "Use the Print screen key to open screen capture"
/// (Settings › Accessibility › Keyboard). While it is on, the shell hands the
/// Print Screen key to the Snipping Tool before any hook or hotkey of ours sees it.
/// </summary>
internal static class PrintScreenKey
{
    private const string KeyPath = @"Control Panel\Keyboard";
    private const string ValueName = "PrintScreenKeyForSnippingEnabled";

    /// <summary>
    /// Windows 11 22H2 (build 22621) is where the setting started defaulting to on;
    /// from there, a value that was never written means "enabled".
    /// </summary>
    private const int DefaultOnBuild = 22621;

    /// <summary>
    /// True when the Print Screen key opens the Snipping Tool. 1 = on, any other
    /// stored value = off; no stored value = the build's default. Always false off Windows.
    /// </summary>
    public static bool IsRoutedToSnippingTool()
    {
        // Registry APIs are Windows-only; this guard also satisfies platform analysis.
        if (!OperatingSystem.IsWindows()) return false;
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(KeyPath);
            var value = key?.GetValue(ValueName);
            if (value is null) return OperatingSystem.IsWindowsVersionAtLeast(10, 0, DefaultOnBuild);
            // Written as a DWORD by Settings; a string "1" from a hand-edited key counts too.
            return value switch
            {
                int i => i == 1,
                long l => l == 1,
                string s => s.Trim() == "1",
                _ => false,
            };
        }
        catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException or IOException)
        {
            // Unreadable: assume the key is ours, the common case before Windows 11.
            return false;
        }
    }
}
