/*
 * Keeps at most one borderless, topmost, full-screen overlay open, tracked in a static field.
 * Activate either reuses the open window by switching its mode, or captures the monitor under the
 * pointer and builds a new window over it. The window stacks a zoom and drawing surface and a
 * hidden break countdown in one panel. Keyboard input goes to whichever of the two is visible.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Media;
using Dorverex.App.Controls;
using Dorverex.App.Platform.Windows;
using Dorverex.App.Services;
using Dorverex.Core.Capture;
using Dorverex.Core.Geometry;

namespace Dorverex.App.Views;

public sealed class ZoomItWindow : Window
{
    private static ZoomItWindow? _open;

    public static bool IsOpen => _open != null;

    public static void CloseIfOpen() => _open?.Close();

    /// <summary>A break countdown is showing.</summary>
    public static bool IsBreakRunning => _open is { } open && open._break.IsVisible && open._break.IsRunning;

    public static void TogglePause() => _open?._break.TogglePause();

    public static void Activate(ZoomItMode mode) => Activate(mode, null);

    /// <summary>
    /// When frozen is given, it is shown in place of a fresh capture. Nothing opens if the platform
    /// is unsupported, no screens are reported, or capture throws.
    /// </summary>
    internal static void Activate(ZoomItMode mode, CapturedImage? frozen)
    {
        if (_open is { } open)
        {
            open.Switch(mode);
            open.Activate();
            Dorverex.App.Platform.Windows.Foreground.Take(open);
            return;
        }
        var platform = AppServices.Platform;
        if (!platform.IsSupported) return;
        // Screenshot parity: the display the pointer is on (multi-monitor).
        var cursorPx = platform.GetCursorPx();
        var screens = platform.GetScreens();
        if (screens.Count == 0) return;
        // Falls back to the first reported screen when no screen's bounds contain the cursor.
        var screen = screens.FirstOrDefault(s => s.BoundsPx.Contains(cursorPx)) ?? screens[0];
        CapturedImage shot;
        try
        {
            // Full-screen snapshot; zoom magnifies a live crop of it.
            shot = frozen ?? platform.CaptureRect(screen.BoundsPx, includeCursor: false);
        }
        catch { return; }

        var win = new ZoomItWindow(screen, shot, mode, cursorPx);
        _open = win;
        // The reference check stops a window that closes after being replaced from clearing the
        // newer one.
        win.Closed += (_, _) => { if (ReferenceEquals(_open, win)) _open = null; };
        win.Show();
        win.Activate();
        Dorverex.App.Platform.Windows.Foreground.Take(win);
    }

    private readonly ZoomItSurface _surface;
    private readonly BreakView _break;

    private ZoomItWindow(Dorverex.Core.Capture.ScreenInfo screen, CapturedImage shot,
        ZoomItMode mode, Pt cursorPx)
    {
        // BoundsPx is device pixels → divide by scale; on mac scale is 1.
        var scale = AppPaths.IsMac ? 1.0 : screen.Scale;
        SystemDecorations = SystemDecorations.None;
        WindowStartupLocation = WindowStartupLocation.Manual;
        ShowInTaskbar = false;
        Topmost = true;
        CanResize = false;
        Background = Brushes.Black;
        // Position stays in device pixels while Width and Height are divided by scale. For
        // example, 3840x2160 bounds at scale 2 give a 1920x1080 window.
        Position = new PixelPoint(
            (int)Math.Round(screen.BoundsPx.X),
            (int)Math.Round(screen.BoundsPx.Y));
        Width = screen.BoundsPx.W / scale;
        Height = screen.BoundsPx.H / scale;
        Title = "PelnoRio ZoomIt";

        // Converts the cursor to window-local units. For example, cursor (2000,300) on a screen at
        // (1920,0) with scale 1.25 gives (64,240).
        var local = new Avalonia.Point(
            (cursorPx.X - screen.BoundsPx.X) / scale,
            (cursorPx.Y - screen.BoundsPx.Y) / scale);
        _surface = new ZoomItSurface(shot, Width, Height);
        _surface.ExitRequested += Close;
        _break = new BreakView { IsVisible = false };
        _break.ExitRequested += Close;
        var host = new Panel { Classes = { "root" } };
        host.Children.Add(_surface);
        host.Children.Add(_break);
        Content = host;
        SkinManager.Attach(this);
        // While the break screen is shown it takes all key presses, so zoom and drawing keys do
        // nothing. Keys are taken on the way in (tunnel), before focus navigation swallows Tab,
        // the ellipse modifier.
        AddHandler(KeyDownEvent, (_, e) =>
        {
            if (_break.IsVisible)
            {
                _break.HandleKey(e);
                return;
            }
            _surface.HandleKey(e);
        }, Avalonia.Interactivity.RoutingStrategies.Tunnel);
        // Key-up always reaches the surface. Text input is withheld from it while the break view
        // is visible.
        KeyUp += (_, e) =>
            _surface.HandleKeyUp(e);
        TextInput += (_, e) =>
        {
            if (!_break.IsVisible) _surface.HandleText(e.Text);
        };
        Opened += (_, _) =>
        {
            _surface.Focus();
            // A Break launch shows the countdown instead of starting the surface at the cursor
            // position.
            if (mode == ZoomItMode.Break) ShowBreak();
            else _surface.Start(mode, local);
        };
    }

    private void Switch(ZoomItMode mode)
    {
        // Any non-break mode stops and hides the countdown before passing the mode to the surface
        // and refocusing it.
        if (mode == ZoomItMode.Break) ShowBreak();
        else
        {
            _break.Stop();
            _break.IsVisible = false;
            _surface.Switch(mode);
            _surface.Focus();
        }
    }

    private void ShowBreak()
    {
        _break.IsVisible = true;
        // Restarts from the current BreakMinutes setting each time the break is shown.
        _break.Start(AppServices.Settings.BreakMinutes);
        _break.Focus();
    }
}
