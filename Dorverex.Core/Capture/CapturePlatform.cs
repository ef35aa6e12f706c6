/*
 * Contracts for platform-specific screen capture and global hotkey registration, with the modifier
 * flags a hotkey uses. Capture regions and the cursor position are given in pixels.
 */
using Dorverex.Core.Geometry;

namespace Dorverex.Core.Capture;

public interface ICapturePlatform
{
    bool IsSupported { get; }
    IReadOnlyList<ScreenInfo> GetScreens();
    IReadOnlyList<WindowInfo> GetWindows();
    CapturedImage CaptureRect(Box px, bool includeCursor);
    CapturedImage CaptureWindow(WindowInfo window, bool includeCursor);
    Pt GetCursorPx();
}

/// <summary>
/// Values are powers of two so they combine, e.g. Ctrl | Shift is 3.
/// </summary>
[Flags]
public enum HotkeyModifiers { None = 0, Ctrl = 1, Shift = 2, Alt = 4, Win = 8 }

public interface IHotkeyService : IDisposable
{
    /// <summary>Register a global hotkey.</summary>
    bool Register(string id, Hotkey hotkey, Action callback);
    void Unregister(string id);
    void UnregisterAll();
}
