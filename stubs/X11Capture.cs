// Stand-in, not the real thing: the program is written for the Windows (GDI) and macOS
// (CoreGraphics) desktops. On any other OS this reads screens, windows and pixels off the X display.
using System.Runtime.InteropServices;
using Dorverex.Core.Capture;
using Dorverex.Core.Geometry;

namespace Dorverex.App.Platform.X11;

/// <summary>Screens, top-level windows, the pointer and the pixels of the X display ($DISPLAY).</summary>
internal sealed class X11Capture : ICapturePlatform
{
    private const int InputOnly = 2;

    private readonly object _gate = new();
    private nint _display;
    private bool _opened;

    /// <summary>The connection, opened on first use, so the app can be built where there is no display.</summary>
    private nint Display
    {
        get
        {
            lock (_gate)
            {
                if (!_opened) { _opened = true; _display = Xlib.Open(); }
                return _display;
            }
        }
    }

    public bool IsSupported => Display != 0;

    /// <summary>One screen per Xinerama head, else the default X screen; the first is the primary.</summary>
    public IReadOnlyList<ScreenInfo> GetScreens()
    {
        var d = Display;
        if (d == 0) return [];
        var list = new List<ScreenInfo>();
        try
        {
            if (Xlib.XineramaIsActive(d) && Xlib.XineramaQueryScreens(d, out int count) is var heads and not 0)
            {
                int size = Marshal.SizeOf<Xlib.XineramaScreenInfo>();
                for (int i = 0; i < count; i++)
                {
                    var h = Marshal.PtrToStructure<Xlib.XineramaScreenInfo>(heads + i * size);
                    list.Add(new ScreenInfo(i, $"Screen {i + 1}", new Box(h.x_org, h.y_org, h.width, h.height), 1, i == 0)
                        { PlatformId = h.screen_number });
                }
                Xlib.XFree(heads);
            }
        }
        catch (DllNotFoundException) { /* no libXinerama: the root screen below */ }
        if (list.Count == 0)
        {
            int s = Xlib.XDefaultScreen(d);
            list.Add(new ScreenInfo(0, Marshal.PtrToStringUTF8(Xlib.XDisplayString(d)) ?? "X",
                new Box(0, 0, Xlib.XDisplayWidth(d, s), Xlib.XDisplayHeight(d, s)), 1, true) { PlatformId = s });
        }
        return list;
    }

    /// <summary>
    /// The viewable, titled top-level windows of other processes, front first as the region
    /// overlay hit-tests them. Under a reparenting window manager the frame gives the bounds and
    /// the client inside it the title.
    /// </summary>
    public IReadOnlyList<WindowInfo> GetWindows()
    {
        var d = Display;
        if (d == 0) return [];
        var root = Xlib.XDefaultRootWindow(d);
        var result = new List<WindowInfo>();
        // XQueryTree lists the root's children bottom to top.
        foreach (var top in Children(d, root).Reverse())
        {
            if (Xlib.XGetWindowAttributes(d, top, out var a) == 0 || a.map_state != Xlib.IsViewable || a.@class == InputOnly)
                continue;
            var client = Title(d, top) is { } t ? (top, t)
                : Children(d, top).Select(c => (c, Title(d, c))).FirstOrDefault(x => x.Item2 is not null);
            if (client.Item2 is not { Length: > 0 } title) continue;
            if (Pid(d, client.Item1) == Environment.ProcessId) continue;
            var bounds = Bounds(d, top, a);
            if (bounds.W < 8 || bounds.H < 8) continue;
            result.Add(new WindowInfo(top, title, AppName(d, client.Item1), bounds));
        }
        // A window that closed while being listed raised BadWindow; it was skipped.
        Xlib.TakeError(d);
        return result;
    }

    public Pt GetCursorPx()
    {
        var d = Display;
        if (d == 0) return Pt.Zero;
        Xlib.XQueryPointer(d, Xlib.XDefaultRootWindow(d), out _, out _, out int x, out int y, out _, out _, out _);
        return new Pt(x, y);
    }

    /// <summary>
    /// The pixels of the root window in <paramref name="px"/>. XGetImage fails on a rectangle
    /// leaving the root window, so only the part on it is read; the rest stays black.
    /// </summary>
    public CapturedImage CaptureRect(Box px, bool includeCursor)
    {
        var d = Display;
        if (d == 0) throw new PlatformNotSupportedException("No X display.");
        var r = px.Round();
        int x = (int)r.X, y = (int)r.Y, w = Math.Max(1, (int)r.W), h = Math.Max(1, (int)r.H);
        var root = Xlib.XDefaultRootWindow(d);
        Xlib.XGetWindowAttributes(d, root, out var ra);
        var bgra = new byte[w * h * 4];
        int x0 = Math.Max(x, 0), y0 = Math.Max(y, 0), x1 = Math.Min(x + w, ra.width), y1 = Math.Min(y + h, ra.height);
        if (x1 > x0 && y1 > y0)
        {
            var ptr = Xlib.XGetImage(d, root, x0, y0, (uint)(x1 - x0), (uint)(y1 - y0), nuint.MaxValue, Xlib.ZPixmap);
            if (ptr == 0) throw new InvalidOperationException($"XGetImage failed (X error {Xlib.TakeError(d)}).");
            try
            {
                var img = Marshal.PtrToStructure<Xlib.XImage>(ptr);
                // 24- and 32-bit visuals come as B, G, R, X on a little-endian client; others are not read.
                if (img.bits_per_pixel != 32) throw new NotSupportedException($"A {img.bits_per_pixel}-bit X display.");
                for (int row = 0; row < y1 - y0; row++)
                    Marshal.Copy(img.data + row * img.bytes_per_line, bgra, ((y0 - y + row) * w + x0 - x) * 4, (x1 - x0) * 4);
            }
            finally { Xlib.XDestroyImage(ptr); }
        }
        // The fourth byte is padding, not alpha: the capture is opaque.
        for (int i = 3; i < bgra.Length; i += 4) bgra[i] = 255;
        if (includeCursor) DrawCursor(d, bgra, w, h, x, y);
        return new CapturedImage(w, h, bgra);
    }

    /// <summary>
    /// Without a compositor X keeps no pixels of a covered window, so the window is read off the
    /// screen where it is now (where it was listed, if it has gone).
    /// </summary>
    public CapturedImage CaptureWindow(WindowInfo window, bool includeCursor)
    {
        var d = Display;
        if (d == 0) throw new PlatformNotSupportedException("No X display.");
        var bounds = Xlib.XGetWindowAttributes(d, (nint)window.Handle, out var a) != 0
            ? Bounds(d, (nint)window.Handle, a) : window.BoundsPx;
        Xlib.TakeError(d);
        return CaptureRect(bounds, includeCursor);
    }

    // ---- helpers ----------------------------------------------------------------

    private static nint[] Children(nint d, nint window)
    {
        if (Xlib.XQueryTree(d, window, out _, out _, out var children, out uint count) == 0 || children == 0) return [];
        var list = new nint[count];
        Marshal.Copy(children, list, 0, (int)count);
        Xlib.XFree(children);
        return list;
    }

    private static Box Bounds(nint d, nint window, Xlib.XWindowAttributes a)
    {
        Xlib.XTranslateCoordinates(d, window, Xlib.XDefaultRootWindow(d), 0, 0, out int x, out int y, out _);
        return new Box(x, y, a.width, a.height);
    }

    /// <summary>_NET_WM_NAME (UTF-8), else WM_NAME; null when neither is set.</summary>
    private static string? Title(nint d, nint window)
    {
        var name = Xlib.Property(d, window, Xlib.XInternAtom(d, "_NET_WM_NAME", false), Xlib.XInternAtom(d, "UTF8_STRING", false));
        if (name is { Length: > 0 }) return System.Text.Encoding.UTF8.GetString(name);
        if (Xlib.XFetchName(d, window, out var ptr) == 0 || ptr == 0) return null;
        try { return Marshal.PtrToStringUTF8(ptr); }
        finally { Xlib.XFree(ptr); }
    }

    private static long Pid(nint d, nint window)
    {
        const int XA_CARDINAL = 6;
        var pid = Xlib.Property(d, window, Xlib.XInternAtom(d, "_NET_WM_PID", false), XA_CARDINAL);
        return pid is { Length: >= 8 } ? BitConverter.ToInt64(pid) : 0;
    }

    /// <summary>The class part of WM_CLASS ("XClock", "Firefox"), the nearest to an app name X has.</summary>
    private static string AppName(nint d, nint window)
    {
        if (Xlib.XGetClassHint(d, window, out var hint) == 0) return "";
        var app = Marshal.PtrToStringUTF8(hint.res_class) ?? "";
        if (hint.res_name != 0) Xlib.XFree(hint.res_name);
        if (hint.res_class != 0) Xlib.XFree(hint.res_class);
        return app;
    }

    /// <summary>Lays the XFixes cursor image (premultiplied ARGB) over the pixels at its place on the screen.</summary>
    private static void DrawCursor(nint d, byte[] bgra, int w, int h, int originX, int originY)
    {
        if (!Xlib.XFixesQueryExtension(d, out _, out _)) return;
        var ptr = Xlib.XFixesGetCursorImage(d);
        if (ptr == 0) return;
        try
        {
            var c = Marshal.PtrToStructure<Xlib.XFixesCursorImage>(ptr);
            int left = c.x - c.xhot - originX, top = c.y - c.yhot - originY;
            for (int cy = 0; cy < c.height; cy++)
            for (int cx = 0; cx < c.width; cx++)
            {
                int tx = left + cx, ty = top + cy;
                if (tx < 0 || ty < 0 || tx >= w || ty >= h) continue;
                // Each pixel is an unsigned long with ARGB in its low 32 bits.
                uint argb = (uint)Marshal.ReadInt64(c.pixels, (cy * c.width + cx) * nint.Size);
                uint alpha = argb >> 24;
                if (alpha == 0) continue;
                int o = (ty * w + tx) * 4;
                for (int ch = 0; ch < 3; ch++)
                    bgra[o + ch] = (byte)(((argb >> (8 * ch)) & 0xFF) + bgra[o + ch] * (255 - alpha) / 255);
            }
        }
        finally { Xlib.XFree(ptr); }
    }
}
