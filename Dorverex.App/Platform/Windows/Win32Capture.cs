using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using Avalonia;
using Dorverex.Core.Capture;
using Dorverex.Core.Geometry;

namespace Dorverex.App.Platform.Windows;

/// <summary>
/// Screen and window capture via GDI.
/// </summary>
internal sealed class Win32Capture : ICapturePlatform
{
    /// <summary>
    /// Windows that belong to the shell rather than the user — never offered as
    /// capture targets.
    /// </summary>
    private static readonly string[] IgnoredClasses =
    {
        "Progman",        // desktop
        "WorkerW",        // desktop-adjacent
        "Shell_TrayWnd",  // taskbar
        "Shell_SecondaryTrayWnd",
        "Windows.UI.Core.CoreWindow", // UWP shells
    };

    public bool IsSupported => true;

    /// <summary>
    /// Screens come back primary first, then by left edge. Index is reassigned after sorting so
    /// that it matches the position in the returned list.
    /// </summary>
    public IReadOnlyList<ScreenInfo> GetScreens()
    {
        var list = new List<ScreenInfo>();
        Win32.EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, delegate(IntPtr monitor, IntPtr _, ref Win32.RECT _, IntPtr _)
        {
            var mi = new Win32.MONITORINFOEX { cbSize = Marshal.SizeOf<Win32.MONITORINFOEX>() };
            // Returning true keeps the enumeration going, so a monitor whose info can't be read is
            // left out and the rest are still listed.
            if (!Win32.GetMonitorInfoW(monitor, ref mi)) return true;

            double scale = 1;
            // If the DPI query fails, scale stays 1. For example, 144 dpi gives a scale of 1.5.
            if (Win32.GetDpiForMonitor(monitor, 0, out uint dpiX, out _) == 0)
                scale = dpiX / 96.0;

            // Bit 0 of dwFlags marks the primary monitor.
            bool primary = (mi.dwFlags & 1u) != 0;
            var r = mi.rcMonitor;
            list.Add(new ScreenInfo(
                Index: list.Count,
                DisplayName: mi.szDevice.TrimStart('\\', '.'),
                BoundsPx: new Box(r.Left, r.Top, r.Width, r.Height),
                Scale: scale,
                IsPrimary: primary) { PlatformId = monitor.ToInt64() });
            return true;
        }, IntPtr.Zero);

        // Stable order: primary screen first, then left-to-right.
        return list.OrderByDescending(s => s.IsPrimary).ThenBy(s => s.BoundsPx.X)
                   .Select((s, i) => s with { Index = i }).ToList();
    }

    /// <summary>
    /// Windows are listed in EnumWindows order. Each process name is looked up once per pid; if the
    /// lookup throws, the app name is "".
    /// </summary>
    public IReadOnlyList<WindowInfo> GetWindows()
    {
        var result = new List<WindowInfo>();
        uint ownPid = (uint)Environment.ProcessId;
        var appNames = new Dictionary<uint, string>();

        Win32.EnumWindows(delegate(IntPtr hwnd, IntPtr _)
        {
            // Visible, titled, not a tool window — the windows a person would
            // recognise.
            if (!Win32.IsWindowVisible(hwnd) || Win32.IsIconic(hwnd)) return true;
            if ((Win32.GetWindowLongPtr(hwnd, Win32.GWL_EXSTYLE).ToInt64() & 0x80) != 0) return true; // WS_EX_TOOLWINDOW
            if (Win32.GetWindowTextLengthW(hwnd) == 0) return true;
            // When the cloak query fails, the window is kept.
            if (Win32.DwmGetWindowAttribute(hwnd, Win32.DWMWA.CLOAKED, out int cloaked, 4) == 0 && cloaked != 0)
                return true; // hidden on another virtual desktop

            Win32.GetWindowThreadProcessId(hwnd, out uint pid);
            // Keeps this process's own windows out of the target list.
            if (pid == ownPid) return true;

            var clsBuf = new char[256];
            int cl = Win32.GetClassNameW(hwnd, clsBuf, clsBuf.Length);
            var cls = new string(clsBuf, 0, cl);
            if (IgnoredClasses.Contains(cls)) return true;

            var bounds = WindowBounds(hwnd);
            if (bounds.W < 8 || bounds.H < 8) return true;

            var titleBuf = new char[512];
            // Titles longer than 511 characters are truncated, because the buffer also holds the
            // terminator.
            int n = Win32.GetWindowTextW(hwnd, titleBuf, titleBuf.Length);
            string title = new string(titleBuf, 0, n);

            if (!appNames.TryGetValue(pid, out var appName))
            {
                try { appName = Process.GetProcessById((int)pid).ProcessName; }
                catch { appName = ""; }
                appNames[pid] = appName;
            }

            result.Add(new WindowInfo(hwnd.ToInt64(), title, appName, bounds));
            return true;
        }, IntPtr.Zero);

        return result;
    }

    /// <summary>
    /// The visible frame, not the outer rectangle. DWMWA_EXTENDED_FRAME_BOUNDS
    /// excludes the invisible resize border Windows keeps around every window,
    /// which would otherwise make every window capture ~8px too big and shifted.
    /// </summary>
    private static Box WindowBounds(nint hwnd)
    {
        // The Width > 0 check also rejects a zeroed result. The fallback rectangle includes the
        // invisible resize border.
        if (Win32.DwmGetWindowAttribute(hwnd, Win32.DWMWA.EXTENDED_FRAME_BOUNDS,
                out Win32.RECT ext, Marshal.SizeOf<Win32.RECT>()) == 0 && ext.Width > 0)
            return new Box(ext.Left, ext.Top, ext.Width, ext.Height);

        Win32.GetWindowRect(hwnd, out var r);
        return new Box(r.Left, r.Top, r.Width, r.Height);
    }

    public Pt GetCursorPx()
    {
        Win32.GetCursorPos(out var p);
        return new Pt(p.X, p.Y);
    }

    // ---- still frame -------------------------------------------------------

    /// <summary>
    /// Region capture — BitBlt off the whole desktop DC. Inherently unoccluded:
    /// whatever is on screen here is what the frame has.
    /// </summary>
    public CapturedImage CaptureRect(Box px, bool includeCursor)
    {
        var r = px.Round();
        // Width and height are clamped to at least 1, so a zero-sized box still yields a 1-pixel
        // image instead of making CreateDIBSection fail.
        int x = (int)r.X, y = (int)r.Y, w = Math.Max(1, (int)r.W), h = Math.Max(1, (int)r.H);

        nint desk = Win32.GetDC(IntPtr.Zero);
        try
        {
            using var dib = new Dib(desk, w, h);
            // CAPTUREBLT also copies layered windows. x and y are desktop coordinates, so they can
            // be negative for monitors left of or above the primary.
            Win32.BitBlt(dib.Hdc, 0, 0, w, h, desk, x, y, Win32.SRCCOPY | Win32.CAPTUREBLT);
            // BitBlt does not copy the cursor, so it is drawn afterwards, offset by the region
            // origin.
            if (includeCursor) DrawCursor(dib.Hdc, x, y);
            return dib.ToImage();
        }
        finally { Win32.ReleaseDC(IntPtr.Zero, desk); }
    }

    /// <summary>
    /// A single window. PrintWindow() with PW_RENDERFULLCONTENT asks the window
    /// to paint itself — so an occluded window still captures its own pixels,
    /// which is the difference between "what is on top" and "this window".
    /// Falls back to plain BitBlt of the window's screen area when PrintWindow
    /// fails or yields a blank image.
    /// </summary>
    public CapturedImage CaptureWindow(WindowInfo window, bool includeCursor)
    {
        nint hwnd = new IntPtr(window.Handle);
        var bounds = WindowBounds(hwnd);
        // PrintWindow paints the whole outer rectangle, so the DIB is sized to it and cropped to
        // the frame afterwards.
        Win32.GetWindowRect(hwnd, out var outer);

        nint desk = Win32.GetDC(IntPtr.Zero);
        try
        {
            if (outer.Width > 0 && outer.Height > 0)
            {
                using var dib = new Dib(desk, outer.Width, outer.Height);
                if (Win32.PrintWindow(hwnd, dib.Hdc, Win32.PW_RENDERFULLCONTENT))
                {
                    var img = dib.ToImage();
                    if (!LooksBlank(img))
                    {
                        // Crop the visible frame out of the outer-rect capture.
                        var local = new Box(bounds.X - outer.Left, bounds.Y - outer.Top, bounds.W, bounds.H);
                        var cropped = img.Crop(local);
                        if (includeCursor) cropped = OverlayCursorFromScreen(cropped, bounds);
                        return cropped;
                    }
                }
            }
        }
        finally { Win32.ReleaseDC(IntPtr.Zero, desk); }

        // The app refused to repaint — fall back to lifting its pixels off
        // the screen. Loses anything drawn over it, but always yields pixels.
        return CaptureRect(bounds, includeCursor);
    }

    /// <summary>
    /// For window captures we cropped out of a PrintWindow result the cursor
    /// is not in that image, so composite it back from the live cursor position.
    /// </summary>
    private CapturedImage OverlayCursorFromScreen(CapturedImage img, Box frame)
    {
        var ci = new Win32.CURSORINFO { cbSize = Marshal.SizeOf<Win32.CURSORINFO>() };
        // Draws nothing unless the cursor is showing and its position lies inside the frame.
        if (!Win32.GetCursorInfo(ref ci) || ci.flags != Win32.CURSOR_SHOWING) return img;
        if (!frame.Contains(new Pt(ci.ptScreenPos.X, ci.ptScreenPos.Y))) return img;

        nint desk = Win32.GetDC(IntPtr.Zero);
        try
        {
            using var dib = new Dib(desk, img.Width, img.Height);
            // The pixels go back into a GDI bitmap so the cursor can be drawn over them. This
            // relies on Bgra being Width*Height*4 top-down, the same layout as Dib.
            Marshal.Copy(img.Bgra, 0, dib.Bits, img.Bgra.Length);
            DrawCursor(dib.Hdc, (int)frame.X, (int)frame.Y);
            return dib.ToImage();
        }
        finally { Win32.ReleaseDC(IntPtr.Zero, desk); }
    }

    private static void DrawCursor(nint hdc, int originX, int originY)
    {
        var ci = new Win32.CURSORINFO { cbSize = Marshal.SizeOf<Win32.CURSORINFO>() };
        if (!Win32.GetCursorInfo(ref ci) || ci.flags != Win32.CURSOR_SHOWING || ci.hCursor == IntPtr.Zero) return;

        int hotX = 0, hotY = 0;
        // GetIconInfo hands back bitmaps the caller owns. Without deleting both, every capture
        // leaks two GDI objects.
        if (Win32.GetIconInfo(ci.hCursor, out var ii))
        {
            hotX = ii.xHotspot; hotY = ii.yHotspot;
            if (ii.hbmMask != IntPtr.Zero) Win32.DeleteObject(ii.hbmMask);
            if (ii.hbmColor != IntPtr.Zero) Win32.DeleteObject(ii.hbmColor);
        }
        // Cursor at (500,300), origin (400,200) and hotspot (1,1) draws at (99,99).
        Win32.DrawIconEx(hdc, ci.ptScreenPos.X - originX - hotX, ci.ptScreenPos.Y - originY - hotY,
                         ci.hCursor, 0, 0, 0, IntPtr.Zero, Win32.DI_NORMAL);
    }

    /// <summary>PrintWindow can return black for protected/hardware-composed content.</summary>
    private static bool LooksBlank(CapturedImage img)
    {
        // Samples roughly a 16×16 grid, e.g. every 120th column at 1920 wide. Alpha is ignored
        // because GDI leaves it zero.
        int step = Math.Max(1, img.Width / 16);
        int stepY = Math.Max(1, img.Height / 16);
        for (int yy = 0; yy < img.Height; yy += stepY)
            for (int xx = 0; xx < img.Width; xx += step)
            {
                // Offset assumes rows are exactly Width*4 bytes with no padding.
                int o = (yy * img.Width + xx) * 4;
                if (img.Bgra[o] != 0 || img.Bgra[o + 1] != 0 || img.Bgra[o + 2] != 0) return false;
            }
        return true;
    }

    /// <summary>
    /// A top-down 32bpp BGRA DIB. GDI draws into it; we copy the pixels out.
    /// Alpha is forced opaque — GDI writes zeros to A, which makes the PNG
    /// transparent and turns screenshots into black squares in image viewers.
    /// </summary>
    private sealed class Dib : IDisposable
    {
        private readonly nint _bitmap;
        private readonly nint _old;
        private readonly int _w, _h;
        public nint Hdc { get; }
        public nint Bits { get; }

        /// <summary>
        /// At 32bpp rows need no padding, so the stride is exactly w*4.
        /// </summary>
        public Dib(nint screenDc, int w, int h)
        {
            _w = w; _h = h;
            Hdc = Win32.CreateCompatibleDC(screenDc);
            var bmi = new Win32.BITMAPINFO
            {
                bmiHeader = new Win32.BITMAPINFOHEADER
                {
                    biSize = (uint)Marshal.SizeOf<Win32.BITMAPINFOHEADER>(),
                    biWidth = w, biHeight = -h, // negative = top-down
                    biPlanes = 1, biBitCount = 32, biCompression = Win32.BI_RGB,
                }
            };
            // The pixel pointer belongs to the bitmap and stays valid only until Dispose.
            _bitmap = Win32.CreateDIBSection(screenDc, ref bmi, Win32.DIB_RGB_COLORS, out nint bits, IntPtr.Zero, 0);
            if (_bitmap == IntPtr.Zero) throw new InvalidOperationException("CreateDIBSection failed.");
            Bits = bits;
            // The DC's original bitmap is kept so Dispose can select it back. A bitmap still
            // selected into a DC can't be deleted.
            _old = Win32.SelectObject(Hdc, _bitmap);
        }

        public CapturedImage ToImage()
        {
            var bgra = new byte[_w * _h * 4];
            Marshal.Copy(Bits, bgra, 0, bgra.Length);
            for (int i = 3; i < bgra.Length; i += 4) bgra[i] = 255; // opaque
            return new CapturedImage(_w, _h, bgra);
        }

        public void Dispose()
        {
            // Must run before DeleteObject, for the same reason.
            Win32.SelectObject(Hdc, _old);
            Win32.DeleteObject(_bitmap);
            Win32.DeleteDC(Hdc);
        }
    }
}
