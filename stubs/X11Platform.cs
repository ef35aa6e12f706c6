// PLACEHOLDER: replaced by the X display stand-in.
using Dorverex.Core.Capture;
using Dorverex.Core.Geometry;

namespace Dorverex.App.Platform.X11;

internal sealed class X11Capture : ICapturePlatform
{
    public bool IsSupported => false;
    public IReadOnlyList<ScreenInfo> GetScreens() => [];
    public IReadOnlyList<WindowInfo> GetWindows() => [];
    public CapturedImage CaptureRect(Box px, bool includeCursor) => throw new NotImplementedException();
    public CapturedImage CaptureWindow(WindowInfo window, bool includeCursor) => throw new NotImplementedException();
    public Pt GetCursorPx() => Pt.Zero;
}

internal sealed class X11Hotkeys : IHotkeyService
{
    public bool Register(string id, Hotkey hotkey, Action callback) => false;
    public void Unregister(string id) { }
    public void UnregisterAll() { }
    public void Dispose() { }
}

internal static class X11Clipboard
{
    public static void SetImage(byte[] png) { }
}
