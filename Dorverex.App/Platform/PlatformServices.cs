using Dorverex.App.Platform.Mac;
using Dorverex.App.Platform.Windows;
using Dorverex.App.Platform.X11;
using Dorverex.App.Services;
using Dorverex.Core.Capture;

namespace Dorverex.App.Platform;

/// <summary>The capture, shortcut and clipboard services of the desktop the app runs on.</summary>
public static class PlatformServices
{
    /// <summary>GDI on Windows, CoreGraphics on macOS, elsewhere the X display stand-in of stubs/.</summary>
    public static ICapturePlatform CreateCapture() =>
        AppPaths.IsWindows ? new Win32Capture() : AppPaths.IsMac ? new MacCapture() : new X11Capture();

    public static IHotkeyService CreateHotkeys() =>
        AppPaths.IsWindows ? new Win32Hotkeys() : AppPaths.IsMac ? new MacHotkeys() : new X11Hotkeys();

    /// <summary>Puts the image on the clipboard; <paramref name="png"/> is the same image encoded.</summary>
    public static void SetClipboardImage(CapturedImage image, byte[] png)
    {
        if (AppPaths.IsWindows) Win32Clipboard.SetImage(image, png);
        else if (AppPaths.IsMac) MacClipboard.SetImage(png);
        else X11Clipboard.SetImage(png);
    }
}
