/*
 * P/Invoke bindings to the CoreGraphics, CoreFoundation, Carbon and Objective-C runtime C APIs,
 * with structs laid out to match their native counterparts, plus the flag and type constants those
 * calls take. MacCapture uses these bindings in a few ways. It walks displays, reads window-info
 * dictionaries by CFString key, and creates CGImages that it renders into a pinned buffer through
 * a bitmap context. Functions named Create or Copy hand back owned references that the caller must
 * release with the matching Release call. Values fetched with Get functions are borrowed and must
 * not be released.
 */
using System;
using System.Runtime.InteropServices;

namespace Dorverex.App.Platform.Mac;

internal static class CG
{
    /// <summary>
    /// Absolute framework paths, so the loader opens these exact system binaries rather than
    /// searching library paths.
    /// </summary>
    private const string CoreGraphics = "/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics";
    private const string CoreFoundation = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";
    private const string Carbon = "/System/Library/Frameworks/Carbon.framework/Carbon";
    private const string ObjC = "/usr/lib/libobjc.dylib";

    // ---------- CoreGraphics types ----------
    [StructLayout(LayoutKind.Sequential)]
    public struct CGPoint { public double X, Y; public CGPoint(double x, double y) { X = x; Y = y; } }

    /// <summary>
    /// The fields are doubles because CGFloat is a double on 64-bit macOS, and the marshalled
    /// layout must match it byte for byte.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct CGSize { public double Width, Height; }

    [StructLayout(LayoutKind.Sequential)]
    public struct CGRect
    {
        /// <summary>
        /// Origin must stay declared before Size so that the four doubles line up with the native
        /// CGRect, which is 32 bytes.
        /// </summary>
        public CGPoint Origin; public CGSize Size;
        public CGRect(double x, double y, double w, double h) { Origin = new(x, y); Size = new CGSize { Width = w, Height = h }; }
        /// <summary>
        /// CoreGraphics' null rectangle. When passed to CGWindowListCreateImage, it asks for the
        /// bounds of the windows selected.
        /// </summary>
        public static readonly CGRect Null = new(double.PositiveInfinity, double.PositiveInfinity, 0, 0);
    }

    /// <summary>
    /// These option bits are ORed together. OnScreenOnly combined with ExcludeDesktopElements gives
    /// 1 | 16 = 17.
    /// </summary>
    public const uint KCGWindowListOptionOnScreenOnly = 1 << 0;
    public const uint KCGWindowListExcludeDesktopElements = 1 << 4;
    public const uint KCGWindowListOptionIncludingWindow = 1 << 3;
    public const uint KCGWindowImageBoundsIgnoreFraming = 1 << 0;
    public const uint KCGImageAlphaPremultipliedFirst = 2;
    /// <summary>
    /// This value is 8192. ORed with premultiplied-first alpha (2) it gives 8194, a little-endian
    /// 32-bit ARGB word.
    /// </summary>
    public const uint KCGBitmapByteOrder32Little = 2 << 12;
    public const uint KCFStringEncodingUTF8 = 0x08000100;
    /// <summary>
    /// These type codes must match the width of the out parameter in the CFNumberGetValue overload
    /// used. The 32-bit code goes with the int overload and the 64-bit code with the long overload.
    /// </summary>
    public const int KCFNumberSInt32Type = 3;
    public const int KCFNumberSInt64Type = 4;

    // ---------- CoreGraphics ----------
    [DllImport(CoreGraphics)] public static extern int CGGetActiveDisplayList(uint max, [Out] uint[] displays, out uint count);
    [DllImport(CoreGraphics)] public static extern uint CGMainDisplayID();
    /// <summary>
    /// Bounds are in points in the global space whose origin is the main display's top-left corner.
    /// </summary>
    [DllImport(CoreGraphics)] public static extern CGRect CGDisplayBounds(uint display);
    /// <summary>
    /// Returns the width of the display mode, which in a scaled mode is its point width; the
    /// mode's pixel width over CGDisplayBounds' points gives the backing scale.
    /// </summary>
    [DllImport(CoreGraphics)] public static extern nuint CGDisplayPixelsWide(uint display);
    [DllImport(CoreGraphics)] public static extern nuint CGDisplayPixelsHigh(uint display);
    /// <summary>An owned mode, released with CGDisplayModeRelease (which takes null).</summary>
    [DllImport(CoreGraphics)] public static extern nint CGDisplayCopyDisplayMode(uint display);
    /// <summary>
    /// This pixel width is divided by the CGDisplayBounds point width to derive each screen's
    /// scale.
    /// </summary>
    [DllImport(CoreGraphics)] public static extern nuint CGDisplayModeGetPixelWidth(nint mode);
    [DllImport(CoreGraphics)] public static extern void CGDisplayModeRelease(nint mode);
    /// <summary>
    /// The returned images are owned and released with CGImageRelease. A zero result means no image
    /// was produced.
    /// </summary>
    [DllImport(CoreGraphics)] public static extern nint CGDisplayCreateImage(uint display);
    [DllImport(CoreGraphics)] public static extern nint CGDisplayCreateImageForRect(uint display, CGRect rect);
    [DllImport(CoreGraphics)] public static extern nint CGWindowListCreateImage(CGRect rect, uint option, uint windowId, uint imageOption);
    /// <summary>
    /// Returns an owned CFArray of per-window dictionaries that must be released with CFRelease.
    /// </summary>
    [DllImport(CoreGraphics)] public static extern nint CGWindowListCopyWindowInfo(uint option, uint relativeTo);
    [DllImport(CoreGraphics)] public static extern nuint CGImageGetWidth(nint image);
    [DllImport(CoreGraphics)] public static extern nuint CGImageGetHeight(nint image);
    [DllImport(CoreGraphics)] public static extern void CGImageRelease(nint image);

    // CGContext for converting CGImage → BGRA byte buffer we can hand to Avalonia.
    [DllImport(CoreGraphics)] public static extern nint CGColorSpaceCreateDeviceRGB();
    [DllImport(CoreGraphics)] public static extern void CGColorSpaceRelease(nint cs);
    /// <summary>
    /// With a non-zero data pointer, the context draws into caller memory, which must stay valid
    /// until the context is released. With 8 bits per component and four components, bytesPerRow
    /// must be at least w*4.
    /// </summary>
    [DllImport(CoreGraphics)] public static extern nint CGBitmapContextCreate(nint data, nuint w, nuint h, nuint bitsPerComponent, nuint bytesPerRow, nint colorSpace, uint bitmapInfo);
    /// <summary>
    /// The image is scaled to fill rect. Passing the image's own size draws it 1:1.
    /// </summary>
    [DllImport(CoreGraphics)] public static extern void CGContextDrawImage(nint ctx, CGRect rect, nint image);
    [DllImport(CoreGraphics)] public static extern void CGContextRelease(nint ctx);

    // ---------- CoreGraphics cursor ----------
    [DllImport(CoreGraphics)] public static extern nint CGEventCreate(nint source);
    /// <summary>
    /// Applied to an event freshly created with a null source, this yields the current cursor
    /// position in global top-left coordinates.
    /// </summary>
    [DllImport(CoreGraphics)] public static extern CGPoint CGEventGetLocation(nint evt);

    // ---------- CoreFoundation ----------
    [DllImport(CoreFoundation)] public static extern void CFRelease(nint obj);
    [DllImport(CoreFoundation)] public static extern long CFArrayGetCount(nint array);
    /// <summary>
    /// Elements come back borrowed from the array and are not released individually.
    /// </summary>
    [DllImport(CoreFoundation)] public static extern nint CFArrayGetValueAtIndex(nint array, long index);
    /// <summary>
    /// Returns zero when the key is absent. The value is borrowed.
    /// </summary>
    [DllImport(CoreFoundation)] public static extern nint CFDictionaryGetValue(nint dict, nint key);
    [DllImport(CoreFoundation)] public static extern nint CFStringCreateWithCString(nint alloc, string str, uint encoding);
    /// <summary>
    /// Writes a NUL-terminated string into buffer and returns false if it does not fit within size
    /// bytes.
    /// </summary>
    [DllImport(CoreFoundation)] public static extern bool CFStringGetCString(nint str, byte[] buffer, long size, uint encoding);
    [DllImport(CoreFoundation)] public static extern bool CFNumberGetValue(nint number, int type, out long value);
    [DllImport(CoreFoundation)] public static extern bool CFNumberGetValue(nint number, int type, out int value);
    [DllImport(CoreGraphics)] public static extern bool CGRectMakeWithDictionaryRepresentation(nint dict, out CGRect rect);

    // ---------- Screen capture permission (Screen Recording, macOS 10.15+) ----------
    [DllImport(CoreGraphics)] public static extern bool CGPreflightScreenCaptureAccess();
    [DllImport(CoreGraphics)] public static extern bool CGRequestScreenCaptureAccess();

    // ---------- Carbon hotkeys ----------
    public delegate int EventHandlerProc(nint callRef, nint evt, nint userData);
    [StructLayout(LayoutKind.Sequential)]
    public struct EventTypeSpec { public uint EventClass; public uint EventKind; }
    [StructLayout(LayoutKind.Sequential)]
    public struct EventHotKeyID { public uint Signature; public uint Id; }

    public const uint KEventClassKeyboard = 0x6B657962; // 'keyb'
    public const uint KEventHotKeyPressed = 5;
    public const uint KEventParamDirectObject = 0x2D2D2D2D; // '----'
    public const uint TypeEventHotKeyID = 0x686B6964;        // 'hkid'
    public const uint CmdKey = 1 << 8;
    public const uint ShiftKey = 1 << 9;
    public const uint OptionKey = 1 << 11;
    public const uint ControlKey = 1 << 12;

    [DllImport(Carbon)] public static extern nint GetApplicationEventTarget();
    /// <summary>
    /// The delegate is marshalled to a native function pointer. The caller must keep the delegate
    /// instance referenced while the handler is installed, or it can be garbage collected.
    /// </summary>
    [DllImport(Carbon)] public static extern int InstallEventHandler(nint target, EventHandlerProc handler, uint count, ref EventTypeSpec types, nint userData, out nint handlerRef);
    [DllImport(Carbon)] public static extern int RemoveEventHandler(nint handlerRef);
    /// <summary>
    /// The id is echoed back through GetEventParameter when the hotkey fires, which is how one
    /// hotkey is told apart from another.
    /// </summary>
    [DllImport(Carbon)] public static extern int RegisterEventHotKey(uint keyCode, uint modifiers, EventHotKeyID id, nint target, uint options, out nint hotKeyRef);
    [DllImport(Carbon)] public static extern int UnregisterEventHotKey(nint hotKeyRef);
    /// <summary>
    /// outType and outSize are raw pointers, so zero can be passed to skip them.
    /// </summary>
    [DllImport(Carbon)] public static extern int GetEventParameter(nint evt, uint name, uint type, nint outType, uint size, nint outSize, out EventHotKeyID data);

    // ---------- objc runtime ----------
    [DllImport(ObjC, EntryPoint = "objc_getClass")] public static extern nint objc_getClass(string name);
    [DllImport(ObjC, EntryPoint = "sel_registerName")] public static extern nint sel_registerName(string name);
    /// <summary>
    /// Each overload binds the same entry point with a different signature. The chosen overload's
    /// argument and return types must match the Objective-C method being sent to.
    /// </summary>
    [DllImport(ObjC, EntryPoint = "objc_msgSend")] public static extern nint MsgSend(nint receiver, nint sel);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")] public static extern nint MsgSend(nint receiver, nint sel, nint a);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")] public static extern nint MsgSend(nint receiver, nint sel, nint a, nuint b);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")] public static extern bool MsgSendBool(nint receiver, nint sel, nint a, nint b);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")] public static extern nint MsgSend(nint receiver, nint sel, string a);

    // ---------- helpers ----------
    public static nint CFString(string s) => CFStringCreateWithCString(nint.Zero, s, KCFStringEncodingUTF8);

    /// <summary>
    /// Returns "" for a null reference, for a failed conversion, or for a string too long for the
    /// 1024-byte buffer.
    /// </summary>
    public static string CFStringToString(nint cfString)
    {
        if (cfString == nint.Zero) return "";
        var buf = new byte[1024];
        if (!CFStringGetCString(cfString, buf, buf.Length, KCFStringEncodingUTF8)) return "";
        // The text is decoded only up to the first NUL byte. For example, "Finder" fills bytes 0–5
        // and the NUL at index 6 gives a length of 6. If no NUL is found, the whole buffer is
        // decoded.
        return System.Text.Encoding.UTF8.GetString(buf, 0, Array.IndexOf(buf, (byte)0) is var i && i >= 0 ? i : buf.Length);
    }
}
