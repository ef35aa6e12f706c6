/*
 * Declares the native Windows functions, structs, callback delegates and constants that the
 * Windows platform layer calls through P/Invoke. The structs use sequential or explicit layout so
 * their fields line up byte for byte with the native ones. Several calls depend on a set order:
 * size fields filled before the call, a DC or bitmap released by its matching function, the
 * clipboard opened, emptied, filled and closed, and a thread-input attach undone with the same
 * pair of thread ids. The class holds no state; each member maps directly onto one native entry
 * point or value.
 */
using System;
using System.Runtime.InteropServices;

namespace Dorverex.App.Platform.Windows;

/// <summary>
/// The Win32 surface the Windows platform layer calls: user32, gdi32, kernel32,
/// dwmapi and shcore. Only what is used is declared. The wide (W) entry points
/// are bound explicitly, so strings always cross as UTF-16.
/// </summary>
internal static class Win32
{
    /// <summary>
    /// The runtime binds each library on the first call that needs it, so a missing DLL or export
    /// surfaces then as DllNotFoundException or EntryPointNotFoundException, which Foreground.Take
    /// catches.
    /// </summary>
    private const string User32 = "user32.dll";
    private const string Gdi32 = "gdi32.dll";
    private const string Kernel32 = "kernel32.dll";
    private const string DwmApi = "dwmapi.dll";
    private const string ShCore = "shcore.dll";

    // ---- structs -------------------------------------------------------------

    /// <summary>A rectangle by its edges; Right and Bottom are exclusive.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct RECT
    {
        /// <summary>
        /// The field order must stay Left, Top, Right, Bottom to match the native RECT that
        /// GetWindowRect and DWM write into.
        /// </summary>
        public int Left, Top, Right, Bottom;
        /// <summary>
        /// Exclusive edges mean no +1 is needed: Left 100 and Right 300 give a width of 200.
        /// </summary>
        public readonly int Width => Right - Left;
        public readonly int Height => Bottom - Top;
    }

    /// <summary>
    /// Two 32-bit ints in screen pixels, the same 8 bytes as the native POINT.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct POINT
    {
        public int X, Y;
    }

    /// <summary>MONITORINFOEXW. cbSize must be set to the struct size before the call.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct MONITORINFOEX
    {
        /// <summary>
        /// With 32 UTF-16 chars for szDevice, Marshal.SizeOf gives 4 + 16 + 16 + 4 + 64 = 104
        /// bytes, the value cbSize should hold.
        /// </summary>
        public int cbSize;
        /// <summary>
        /// rcMonitor is the whole monitor in virtual-screen coordinates; rcWork leaves out the
        /// taskbar and docked bars.
        /// </summary>
        public RECT rcMonitor;
        public RECT rcWork;
        /// <summary>MONITORINFOF_PRIMARY (1) marks the primary monitor.</summary>
        public uint dwFlags;
        /// <summary>The device name, e.g. <c>\\.\DISPLAY1</c>.</summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string szDevice;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct CURSORINFO
    {
        /// <summary>
        /// Must be set to Marshal.SizeOf&lt;CURSORINFO&gt;() before GetCursorInfo: 24 bytes on
        /// 64-bit (hCursor padded to offset 8), 20 on 32-bit.
        /// </summary>
        public int cbSize;
        /// <summary>0 (hidden), CURSOR_SHOWING, or CURSOR_SUPPRESSED.</summary>
        public uint flags;
        public nint hCursor;
        public POINT ptScreenPos;
    }

    /// <summary>The caller owns both bitmaps and must delete them.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct ICONINFO
    {
        /// <summary>
        /// Marshalled as a 4-byte BOOL so the hotspot fields stay at native offsets 4 and 8.
        /// </summary>
        [MarshalAs(UnmanagedType.Bool)] public bool fIcon;
        /// <summary>
        /// The hotspot is the pixel of the cursor image that sits at the reported cursor position,
        /// so drawing the image at that position means subtracting it first.
        /// </summary>
        public int xHotspot;
        public int yHotspot;
        /// <summary>
        /// For a monochrome cursor hbmColor is zero and hbmMask holds both the AND and XOR masks
        /// stacked, at twice the height.
        /// </summary>
        public nint hbmMask;
        public nint hbmColor;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BITMAPINFOHEADER
    {
        /// <summary>
        /// Must be sizeof(BITMAPINFOHEADER): 4+4+4+2+2+4+4+4+4+4+4 = 40.
        /// </summary>
        public uint biSize;
        public int biWidth;
        /// <summary>Negative = top-down rows, positive = bottom-up.</summary>
        public int biHeight;
        public ushort biPlanes;
        /// <summary>
        /// At 32 bits with BI_RGB each pixel is four bytes in B, G, R, A order and every row is
        /// already DWORD-aligned, so the stride is width × 4.
        /// </summary>
        public ushort biBitCount;
        public uint biCompression;
        public uint biSizeImage;
        public int biXPelsPerMeter;
        public int biYPelsPerMeter;
        public uint biClrUsed;
        public uint biClrImportant;
    }

    /// <summary>BITMAPINFO with its single (unused at 32bpp) colour-table entry.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct BITMAPINFO
    {
        public BITMAPINFOHEADER bmiHeader;
        /// <summary>
        /// One uint stands in for the RGBQUAD table, making the struct 44 bytes.
        /// </summary>
        public uint bmiColors;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct MSG
    {
        /// <summary>
        /// For WM_HOTKEY, wParam carries the id that was given to RegisterHotKey.
        /// </summary>
        public nint hwnd;
        public uint message;
        public nint wParam;
        public nint lParam;
        public uint time;
        public POINT pt;
    }

    /// <summary>What a WH_KEYBOARD_LL hook receives in lParam.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct KBDLLHOOKSTRUCT
    {
        public uint vkCode;
        public uint scanCode;
        /// <summary>LLKHF_* bits, e.g. LLKHF_INJECTED.</summary>
        public uint flags;
        public uint time;
        /// <summary>
        /// Pointer-sized in native code, hence nuint.
        /// </summary>
        public nuint dwExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct MOUSEINPUT
    {
        /// <summary>
        /// On 64-bit this struct is 32 bytes (dwExtraInfo padded to offset 24); INPUT adds a 4-byte
        /// type padded to 8, giving 40. On 32-bit it is 24 + 4 = 28.
        /// </summary>
        public int dx;
        public int dy;
        public uint mouseData;
        public uint dwFlags;
        public uint time;
        public nuint dwExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct KEYBDINPUT
    {
        /// <summary>
        /// A press and its release are two INPUTs; the release sets KEYEVENTF_KEYUP in dwFlags.
        /// </summary>
        public ushort wVk;
        public ushort wScan;
        public uint dwFlags;
        public uint time;
        public nuint dwExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct HARDWAREINPUT
    {
        /// <summary>
        /// The smallest union member; it exists so the union has the full native shape.
        /// </summary>
        public uint uMsg;
        public ushort wParamL;
        public ushort wParamH;
    }

    /// <summary>
    /// The union inside INPUT. MOUSEINPUT is its largest member, so declaring all
    /// three keeps Marshal.SizeOf&lt;INPUT&gt;() equal to the native sizeof(INPUT)
    /// (40 bytes on 64-bit, 28 on 32-bit) — SendInput rejects any other size.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct InputUnion
    {
        /// <summary>
        /// All three members overlap at offset 0; only the one matching INPUT.type is read by
        /// Windows.
        /// </summary>
        [FieldOffset(0)] public MOUSEINPUT mi;
        [FieldOffset(0)] public KEYBDINPUT ki;
        [FieldOffset(0)] public HARDWAREINPUT hi;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct INPUT
    {
        /// <summary>INPUT_MOUSE, INPUT_KEYBOARD or INPUT_HARDWARE.</summary>
        public uint type;
        /// <summary>
        /// Because MOUSEINPUT holds a pointer-sized field, the union aligns to 8 on 64-bit and
        /// starts at offset 8, not 4.
        /// </summary>
        public InputUnion u;

        /// <summary>The keyboard member of the union, for INPUT_KEYBOARD.</summary>
        public KEYBDINPUT ki
        {
            readonly get => u.ki;
            // INPUT is a struct, so this must be set on an array element or a local variable;
            // setting it on a returned copy loses the change.
            set => u.ki = value;
        }
    }

    /// <summary>DWMWINDOWATTRIBUTE values we query.</summary>
    public enum DWMWA
    {
        /// <summary>The visible frame, without the invisible resize border (RECT).</summary>
        EXTENDED_FRAME_BOUNDS = 9,
        /// <summary>Nonzero when the window is cloaked, e.g. on another virtual desktop (int).</summary>
        CLOAKED = 14,
    }

    // ---- delegates -----------------------------------------------------------

    public delegate bool MonitorEnumProc(nint hMonitor, nint hdcMonitor, ref RECT lprcMonitor, nint dwData);
    /// <summary>
    /// Return true to keep enumerating, false to stop early.
    /// </summary>
    public delegate bool EnumWindowsProc(nint hwnd, nint lParam);
    /// <summary>
    /// The delegate instance passed to SetWindowsHookExW has to stay referenced for as long as the
    /// hook is installed, or the garbage collector can free it while Windows still calls it.
    /// </summary>
    public delegate nint LowLevelKeyboardProc(int nCode, nint wParam, nint lParam);

    // ---- constants -----------------------------------------------------------

    public const int GWL_EXSTYLE = -20;

    /// <summary>
    /// OR with CAPTUREBLT to form the BitBlt raster operation.
    /// </summary>
    public const uint SRCCOPY = 0x00CC0020;
    /// <summary>Include layered windows in a BitBlt off the screen.</summary>
    public const uint CAPTUREBLT = 0x40000000;
    /// <summary>Ask PrintWindow for DirectComposition/GPU-drawn content too (Windows 8.1+).</summary>
    public const uint PW_RENDERFULLCONTENT = 0x00000002;
    /// <summary>
    /// Tested as a bit of CURSORINFO.flags; when it is clear there is no visible cursor to draw.
    /// </summary>
    public const uint CURSOR_SHOWING = 0x00000001;
    /// <summary>
    /// DI_IMAGE | DI_MASK (1 | 2): draws the image through its mask.
    /// </summary>
    public const uint DI_NORMAL = 0x0003;
    public const uint BI_RGB = 0;
    public const uint DIB_RGB_COLORS = 0;

    /// <summary>
    /// A CF_DIB block is a BITMAPINFOHEADER followed directly by the pixel rows.
    /// </summary>
    public const uint CF_DIB = 8;
    /// <summary>
    /// SetClipboardData expects memory from GlobalAlloc with this flag.
    /// </summary>
    public const uint GMEM_MOVEABLE = 0x0002;

    /// <summary>
    /// Posting it ends a GetMessageW loop, which then returns 0.
    /// </summary>
    public const uint WM_QUIT = 0x0012;
    public const uint WM_KEYDOWN = 0x0100;
    public const uint WM_KEYUP = 0x0101;
    /// <summary>
    /// Sent instead of WM_KEYDOWN while Alt is held, so a key hook has to accept both.
    /// </summary>
    public const uint WM_SYSKEYDOWN = 0x0104;
    public const uint WM_SYSKEYUP = 0x0105;
    public const uint WM_HOTKEY = 0x0312;
    /// <summary>
    /// The start of the range an application may use for its own messages.
    /// </summary>
    public const uint WM_APP = 0x8000;
    /// <summary>
    /// Peeking with this flag creates the calling thread's message queue without taking anything
    /// out, which must happen before PostThreadMessageW to that thread can succeed.
    /// </summary>
    public const uint PM_NOREMOVE = 0x0000;

    /// <summary>
    /// Bit flags OR'ed into fsModifiers: Ctrl+Shift is 0x0002 | 0x0004 = 0x0006.
    /// </summary>
    public const uint MOD_ALT = 0x0001;
    public const uint MOD_CONTROL = 0x0002;
    public const uint MOD_SHIFT = 0x0004;
    public const uint MOD_WIN = 0x0008;
    /// <summary>A held chord fires once instead of on every auto-repeat (Windows 7+).</summary>
    public const uint MOD_NOREPEAT = 0x4000;

    /// <summary>
    /// A low-level keyboard hook is called on the thread that installed it, which has to keep
    /// pumping messages.
    /// </summary>
    public const int WH_KEYBOARD_LL = 13;
    /// <summary>The key event was synthesized (SendInput), not typed.</summary>
    public const uint LLKHF_INJECTED = 0x00000010;

    /// <summary>
    /// VK_SHIFT, VK_CONTROL and VK_MENU cover both left and right keys; the Windows key has no
    /// combined code, so both sides are listed.
    /// </summary>
    public const int VK_SHIFT = 0x10;
    public const int VK_CONTROL = 0x11;
    public const int VK_MENU = 0x12; // Alt
    public const int VK_LWIN = 0x5B;
    public const int VK_RWIN = 0x5C;

    public const uint INPUT_KEYBOARD = 1;
    public const uint KEYEVENTF_KEYUP = 0x0002;

    public const int SW_RESTORE = 9;

    // ---- monitors ------------------------------------------------------------

    [DllImport(User32)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool EnumDisplayMonitors(nint hdc, nint lprcClip, MonitorEnumProc lpfnEnum, nint dwData);

    /// <summary>
    /// Fill cbSize in lpmi first or the call fails.
    /// </summary>
    [DllImport(User32, CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool GetMonitorInfoW(nint hMonitor, ref MONITORINFOEX lpmi);

    /// <summary>dpiType 0 = MDT_EFFECTIVE_DPI. Returns an HRESULT; 0 is success.</summary>
    [DllImport(ShCore)]
    public static extern int GetDpiForMonitor(nint hmonitor, int dpiType, out uint dpiX, out uint dpiY);

    // ---- windows -------------------------------------------------------------

    [DllImport(User32)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, nint lParam);

    /// <summary>
    /// True when the window has WS_VISIBLE, even if it is covered or cloaked; DWMWA.CLOAKED tells
    /// those apart.
    /// </summary>
    [DllImport(User32)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool IsWindowVisible(nint hwnd);

    [DllImport(User32)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool IsIconic(nint hwnd);

    [DllImport(User32, EntryPoint = "GetWindowLongPtrW")]
    private static extern nint GetWindowLongPtr64(nint hwnd, int nIndex);

    [DllImport(User32, EntryPoint = "GetWindowLongW")]
    private static extern int GetWindowLong32(nint hwnd, int nIndex);

    /// <summary>
    /// GetWindowLongPtrW is only exported by 64-bit user32; on 32-bit it is a macro
    /// for GetWindowLongW, so pick by pointer size.
    /// </summary>
    public static nint GetWindowLongPtr(nint hwnd, int nIndex) =>
        IntPtr.Size == 8 ? GetWindowLongPtr64(hwnd, nIndex) : GetWindowLong32(hwnd, nIndex);

    /// <summary>
    /// The count excludes the terminating null, so a buffer needs one more char.
    /// </summary>
    [DllImport(User32, CharSet = CharSet.Unicode)]
    public static extern int GetWindowTextLengthW(nint hwnd);

    /// <summary>
    /// nMaxCount includes the null; the return value is the number of chars copied.
    /// </summary>
    [DllImport(User32, CharSet = CharSet.Unicode)]
    public static extern int GetWindowTextW(nint hwnd, [Out] char[] lpString, int nMaxCount);

    [DllImport(User32, CharSet = CharSet.Unicode)]
    public static extern int GetClassNameW(nint hwnd, [Out] char[] lpClassName, int nMaxCount);

    /// <summary>
    /// Returns the thread id, or 0 for an invalid window, which Foreground.Take checks before
    /// attaching.
    /// </summary>
    [DllImport(User32)]
    public static extern uint GetWindowThreadProcessId(nint hwnd, out uint lpdwProcessId);

    /// <summary>
    /// Since Windows 10 this rectangle includes the invisible resize border;
    /// DWMWA.EXTENDED_FRAME_BOUNDS gives the visible frame.
    /// </summary>
    [DllImport(User32)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool GetWindowRect(nint hwnd, out RECT lpRect);

    /// <summary>
    /// cbAttribute must match the out type: 4 for int, 16 for RECT. The result is an HRESULT, 0 on
    /// success.
    /// </summary>
    [DllImport(DwmApi)]
    public static extern int DwmGetWindowAttribute(nint hwnd, DWMWA dwAttribute, out int pvAttribute, int cbAttribute);

    [DllImport(DwmApi)]
    public static extern int DwmGetWindowAttribute(nint hwnd, DWMWA dwAttribute, out RECT pvAttribute, int cbAttribute);

    // ---- foreground ----------------------------------------------------------

    [DllImport(User32)]
    public static extern nint GetForegroundWindow();

    /// <summary>
    /// Foreground.Take confirms success with GetForegroundWindow instead of relying on this result
    /// alone.
    /// </summary>
    [DllImport(User32)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool SetForegroundWindow(nint hwnd);

    /// <summary>
    /// Undo an attach by calling again with the same two ids and false.
    /// </summary>
    [DllImport(User32)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool AttachThreadInput(uint idAttach, uint idAttachTo,
                                                [MarshalAs(UnmanagedType.Bool)] bool fAttach);

    [DllImport(User32)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool BringWindowToTop(nint hwnd);

    /// <summary>
    /// The result reports whether the window was visible before, not whether the call worked.
    /// </summary>
    [DllImport(User32)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool ShowWindow(nint hwnd, int nCmdShow);

    /// <summary>
    /// Only works on a window whose thread shares the caller's input queue, which is why
    /// Foreground.Take calls it while attached. Returns the previously focused window.
    /// </summary>
    [DllImport(User32)]
    public static extern nint SetFocus(nint hwnd);

    // ---- cursor --------------------------------------------------------------

    [DllImport(User32)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool GetCursorPos(out POINT lpPoint);

    /// <summary>
    /// Set pci.cbSize before the call.
    /// </summary>
    [DllImport(User32)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool GetCursorInfo(ref CURSORINFO pci);

    /// <summary>
    /// Release both returned bitmaps with DeleteObject.
    /// </summary>
    [DllImport(User32)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool GetIconInfo(nint hIcon, out ICONINFO piconinfo);

    /// <summary>
    /// A zero cxWidth or cyWidth without DI_DEFAULTSIZE draws at the icon's own size.
    /// </summary>
    [DllImport(User32)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool DrawIconEx(nint hdc, int xLeft, int yTop, nint hIcon, int cxWidth, int cyWidth,
                                         uint istepIfAniCur, nint hbrFlickerFreeDraw, uint diFlags);

    // ---- GDI -----------------------------------------------------------------

    [DllImport(User32)]
    public static extern nint GetDC(nint hwnd);

    /// <summary>
    /// Pass the same hwnd that was given to GetDC.
    /// </summary>
    [DllImport(User32)]
    public static extern int ReleaseDC(nint hwnd, nint hdc);

    /// <summary>
    /// Free with DeleteDC, not ReleaseDC.
    /// </summary>
    [DllImport(Gdi32)]
    public static extern nint CreateCompatibleDC(nint hdc);

    [DllImport(Gdi32)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool DeleteDC(nint hdc);

    /// <summary>
    /// Returns the object previously selected; select it back before deleting the new one, because
    /// a bitmap still selected into a DC cannot be deleted.
    /// </summary>
    [DllImport(Gdi32)]
    public static extern nint SelectObject(nint hdc, nint h);

    [DllImport(Gdi32)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool DeleteObject(nint ho);

    /// <summary>
    /// ppvBits points straight at the pixel memory, valid until the bitmap is deleted.
    /// </summary>
    [DllImport(Gdi32)]
    public static extern nint CreateDIBSection(nint hdc, ref BITMAPINFO pbmi, uint usage,
                                               out nint ppvBits, nint hSection, uint offset);

    [DllImport(Gdi32)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool BitBlt(nint hdc, int x, int y, int cx, int cy,
                                     nint hdcSrc, int x1, int y1, uint rop);

    [DllImport(User32)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool PrintWindow(nint hwnd, nint hdcBlt, uint nFlags);

    // ---- clipboard -----------------------------------------------------------

    [DllImport(User32)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool OpenClipboard(nint hWndNewOwner);

    /// <summary>
    /// Must follow OpenClipboard; it makes the opening window the clipboard owner.
    /// </summary>
    [DllImport(User32)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool EmptyClipboard();

    /// <summary>
    /// Call after SetClipboardData so other applications can read the data.
    /// </summary>
    [DllImport(User32)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool CloseClipboard();

    /// <summary>On success the clipboard owns <paramref name="hMem"/>.</summary>
    [DllImport(User32)]
    public static extern nint SetClipboardData(uint uFormat, nint hMem);

    /// <summary>
    /// The same name returns the same format id in every process.
    /// </summary>
    [DllImport(User32, CharSet = CharSet.Unicode)]
    public static extern uint RegisterClipboardFormatW(string lpszFormat);

    /// <summary>
    /// With GMEM_MOVEABLE the result is a handle, not a pointer; GlobalLock turns it into one.
    /// </summary>
    [DllImport(Kernel32)]
    public static extern nint GlobalAlloc(uint uFlags, nuint dwBytes);

    [DllImport(Kernel32)]
    public static extern nint GlobalLock(nint hMem);

    /// <summary>
    /// Unlock before handing the block to SetClipboardData. A false result also comes back when the
    /// lock count reaches zero, so by itself it does not mean failure.
    /// </summary>
    [DllImport(Kernel32)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool GlobalUnlock(nint hMem);

    // ---- threads, messages, hotkeys and hooks --------------------------------

    [DllImport(Kernel32)]
    public static extern uint GetCurrentThreadId();

    /// <summary>
    /// Passing null returns the handle of the process's executable module.
    /// </summary>
    [DllImport(Kernel32, CharSet = CharSet.Unicode)]
    public static extern nint GetModuleHandleW(string? lpModuleName);

    /// <summary>
    /// Returns true when a message matched the filter.
    /// </summary>
    [DllImport(User32)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool PeekMessageW(out MSG lpMsg, nint hwnd, uint wMsgFilterMin, uint wMsgFilterMax, uint wRemoveMsg);

    /// <summary>Positive for a message, 0 for WM_QUIT, -1 on error.</summary>
    [DllImport(User32)]
    public static extern int GetMessageW(out MSG lpMsg, nint hwnd, uint wMsgFilterMin, uint wMsgFilterMax);

    /// <summary>
    /// Fails if the target thread has no message queue yet.
    /// </summary>
    [DllImport(User32)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool PostThreadMessageW(uint idThread, uint msg, nint wParam, nint lParam);

    /// <summary>
    /// With hwnd zero, WM_HOTKEY is posted to the calling thread's queue. It fails if the chord is
    /// already registered by any application.
    /// </summary>
    [DllImport(User32)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool RegisterHotKey(nint hwnd, int id, uint fsModifiers, uint vk);

    /// <summary>
    /// Must be called on the same thread that registered the hotkey.
    /// </summary>
    [DllImport(User32)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool UnregisterHotKey(nint hwnd, int id);

    /// <summary>
    /// dwThreadId 0 installs a hook for all threads on the desktop, as low-level hooks require.
    /// </summary>
    [DllImport(User32)]
    public static extern nint SetWindowsHookExW(int idHook, LowLevelKeyboardProc lpfn, nint hmod, uint dwThreadId);

    [DllImport(User32)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool UnhookWindowsHookEx(nint hhk);

    /// <summary>
    /// Return its result to pass the event on; a nonzero return without calling it swallows the
    /// key.
    /// </summary>
    [DllImport(User32)]
    public static extern nint CallNextHookEx(nint hhk, int nCode, nint wParam, nint lParam);

    /// <summary>
    /// The high bit (a negative short) means the key is down right now.
    /// </summary>
    [DllImport(User32)]
    public static extern short GetAsyncKeyState(int vKey);

    /// <summary><paramref name="cbSize"/> must be Marshal.SizeOf&lt;INPUT&gt;().</summary>
    [DllImport(User32)]
    public static extern uint SendInput(uint cInputs, [In] INPUT[] pInputs, int cbSize);
}
