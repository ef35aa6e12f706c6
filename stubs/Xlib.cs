// Stand-in, not the real thing: the program is written for the Windows (GDI, Win32) and macOS
// (CoreGraphics, Carbon) desktops. On any other OS these X display bindings let it run on X11.
using System.Collections.Concurrent;
using System.Runtime.InteropServices;

namespace Dorverex.App.Platform.X11;

/// <summary>The few libX11, libXinerama and libXfixes calls the X display stand-ins use.</summary>
internal static class Xlib
{
    private const string X11 = "libX11.so.6";
    private const string Xinerama = "libXinerama.so.1";
    private const string Xfixes = "libXfixes.so.3";

    public const int ZPixmap = 2;
    public const int GrabModeAsync = 1;
    public const int KeyPress = 2, KeyRelease = 3, ClientMessage = 33;
    public const int IsViewable = 2;
    public const uint ShiftMask = 1, LockMask = 2, ControlMask = 4, Mod1Mask = 8, Mod2Mask = 16, Mod4Mask = 64;

    [StructLayout(LayoutKind.Sequential)]
    public struct XImage
    {
        public int width, height, xoffset, format;
        public nint data;
        public int byte_order, bitmap_unit, bitmap_bit_order, bitmap_pad, depth, bytes_per_line, bits_per_pixel;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct XWindowAttributes
    {
        public int x, y, width, height, border_width, depth;
        public nint visual, root;
        public int @class, bit_gravity, win_gravity, backing_store;
        public nuint backing_planes, backing_pixel;
        public int save_under;
        public nint colormap;
        public int map_installed, map_state;
        public nint all_event_masks, your_event_mask, do_not_propagate_mask;
        public int override_redirect;
        public nint screen;
    }

    /// <summary>The XEvent union, 24 longs; only the members the stand-ins read are named.</summary>
    [StructLayout(LayoutKind.Explicit, Size = 192)]
    public struct XEvent
    {
        [FieldOffset(0)] public int type;
        [FieldOffset(32)] public nint window;
        [FieldOffset(40)] public nint message_type;
        [FieldOffset(48)] public int format;
        // XKeyEvent
        [FieldOffset(80)] public uint state;
        [FieldOffset(84)] public uint keycode;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct XErrorEvent
    {
        public int type;
        public nint display, resourceid;
        public nuint serial;
        public byte error_code, request_code, minor_code;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct XineramaScreenInfo
    {
        public int screen_number;
        public short x_org, y_org, width, height;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct XFixesCursorImage
    {
        public short x, y;
        public ushort width, height, xhot, yhot;
        public nuint cursor_serial;
        /// <summary>One premultiplied ARGB pixel in the low 32 bits of each unsigned long.</summary>
        public nint pixels;
        public nint atom, name;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct XClassHint
    {
        public nint res_name, res_class;
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int XErrorHandler(nint display, ref XErrorEvent error);

    [DllImport(X11)] public static extern int XInitThreads();
    [DllImport(X11)] public static extern nint XOpenDisplay(string? name);
    [DllImport(X11)] public static extern int XCloseDisplay(nint display);
    [DllImport(X11)] public static extern nint XDisplayString(nint display);
    [DllImport(X11)] public static extern nint XDefaultRootWindow(nint display);
    [DllImport(X11)] public static extern int XDefaultScreen(nint display);
    [DllImport(X11)] public static extern int XDisplayWidth(nint display, int screen);
    [DllImport(X11)] public static extern int XDisplayHeight(nint display, int screen);
    [DllImport(X11)] public static extern int XSync(nint display, bool discard);
    [DllImport(X11)] public static extern int XFlush(nint display);
    [DllImport(X11)] public static extern int XFree(nint data);
    [DllImport(X11)] public static extern nint XSetErrorHandler(XErrorHandler handler);
    [DllImport(X11)] public static extern nint XInternAtom(nint display, string name, bool onlyIfExists);

    [DllImport(X11)]
    public static extern nint XGetImage(nint display, nint drawable, int x, int y, uint width, uint height, nuint planeMask, int format);
    [DllImport(X11)] public static extern int XDestroyImage(nint image);

    [DllImport(X11)]
    public static extern bool XQueryPointer(nint display, nint window, out nint root, out nint child,
        out int rootX, out int rootY, out int winX, out int winY, out uint mask);
    [DllImport(X11)]
    public static extern int XQueryTree(nint display, nint window, out nint root, out nint parent, out nint children, out uint count);
    [DllImport(X11)] public static extern int XGetWindowAttributes(nint display, nint window, out XWindowAttributes attributes);
    [DllImport(X11)]
    public static extern bool XTranslateCoordinates(nint display, nint src, nint dest, int x, int y, out int destX, out int destY, out nint child);
    [DllImport(X11)]
    public static extern int XGetWindowProperty(nint display, nint window, nint property, nint offset, nint length, bool delete,
        nint reqType, out nint actualType, out int actualFormat, out nuint count, out nuint bytesAfter, out nint data);
    [DllImport(X11)] public static extern int XFetchName(nint display, nint window, out nint name);
    [DllImport(X11)] public static extern int XGetClassHint(nint display, nint window, out XClassHint hint);

    [DllImport(X11)] public static extern nuint XStringToKeysym(string name);
    [DllImport(X11)] public static extern byte XKeysymToKeycode(nint display, nuint keysym);
    [DllImport(X11)]
    public static extern int XGrabKey(nint display, int keycode, uint modifiers, nint window, bool ownerEvents, int pointerMode, int keyboardMode);
    [DllImport(X11)] public static extern int XUngrabKey(nint display, int keycode, uint modifiers, nint window);
    [DllImport(X11)] public static extern bool XkbSetDetectableAutoRepeat(nint display, bool detectable, out bool supported);
    [DllImport(X11)] public static extern int XNextEvent(nint display, out XEvent ev);
    [DllImport(X11)] public static extern int XSendEvent(nint display, nint window, bool propagate, nint mask, ref XEvent ev);
    [DllImport(X11)]
    public static extern nint XCreateSimpleWindow(nint display, nint parent, int x, int y, uint width, uint height,
        uint borderWidth, nuint border, nuint background);
    [DllImport(X11)] public static extern int XDestroyWindow(nint display, nint window);

    [DllImport(Xinerama)] public static extern bool XineramaIsActive(nint display);
    [DllImport(Xinerama)] public static extern nint XineramaQueryScreens(nint display, out int count);

    [DllImport(Xfixes)] public static extern bool XFixesQueryExtension(nint display, out int eventBase, out int errorBase);
    [DllImport(Xfixes)] public static extern nint XFixesGetCursorImage(nint display);

    // ---- connections and errors ---------------------------------------------

    private static readonly ConcurrentDictionary<nint, byte> Errors = new();
    private static readonly object Gate = new();
    // Kept in a field: the native side holds the delegate for the life of the process.
    private static XErrorHandler? _handler;
    private static nint _previous;

    /// <summary>
    /// A connection of its own to $DISPLAY, or 0 when there is none. The X errors it causes are
    /// recorded for <see cref="TakeError"/> instead of ending the process, as Xlib's default
    /// handler would (a key someone else grabbed, a window that closed meanwhile).
    /// </summary>
    public static nint Open()
    {
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY"))) return 0;
        nint display;
        try
        {
            // Xlib's own locking, as the connections live on different threads (a no-op once on).
            XInitThreads();
            display = XOpenDisplay(null);
        }
        catch (DllNotFoundException) { return 0; }
        if (display == 0) return 0;
        lock (Gate)
        {
            if (_handler is null)
            {
                _handler = OnError;
                // Avalonia's own handler stays in charge of its connection.
                _previous = XSetErrorHandler(_handler);
            }
        }
        Errors[display] = 0;
        return display;
    }

    /// <summary>The error code last recorded on the connection, 0 for none; clears it.</summary>
    public static byte TakeError(nint display)
    {
        Errors.TryGetValue(display, out var code);
        if (code != 0) Errors[display] = 0;
        return code;
    }

    private static int OnError(nint display, ref XErrorEvent error)
    {
        if (Errors.ContainsKey(display))
        {
            Errors[display] = error.error_code;
            return 0;
        }
        if (_previous == 0) return 0;
        unsafe
        {
            // The previous handler may itself be a managed one (Avalonia's): called by address.
            fixed (XErrorEvent* e = &error)
                return ((delegate* unmanaged[Cdecl]<nint, XErrorEvent*, int>)_previous)(display, e);
        }
    }

    public static void Close(nint display)
    {
        Errors.TryRemove(display, out _);
        XCloseDisplay(display);
    }

    /// <summary>A property of a window as bytes, or null when it is not set.</summary>
    public static byte[]? Property(nint display, nint window, nint atom, nint type)
    {
        if (XGetWindowProperty(display, window, atom, 0, 1 << 16, false, type, out _, out int format,
                out var count, out _, out var data) != 0 || data == 0)
            return null;
        try
        {
            // Format-32 items are C longs on the client side, whatever their wire size.
            int size = format switch { 8 => 1, 16 => 2, 32 => nint.Size, _ => 0 };
            var bytes = new byte[(int)count * size];
            Marshal.Copy(data, bytes, 0, bytes.Length);
            return bytes;
        }
        finally { XFree(data); }
    }
}
