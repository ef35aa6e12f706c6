using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Dorverex.Core.Capture;
using Dorverex.Core.Geometry;

namespace Dorverex.App.Platform.Mac;

/// <summary>
/// Screen capture, enumeration and the system cursor for macOS, on the CoreGraphics C API.
///
/// Regions are captured with `CGDisplayCreateImageForRect` relative to the display that
/// contains them; single windows of other applications are captured with
/// `CGWindowListCreateImage`.
///
/// macOS requires the Screen Recording permission, granted by the user (a one-time
/// dialog the first time anything here is captured). There is no way to grant it for them,
/// so a failing region capture is surfaced as an exception.
/// </summary>
internal sealed class MacCapture : ICapturePlatform
{
    public bool IsSupported => true;

    /// <summary>
    /// Reads at most 16 active displays; any beyond that are not listed.
    /// </summary>
    public IReadOnlyList<ScreenInfo> GetScreens()
    {
        var ids = new uint[16];
        CG.CGGetActiveDisplayList((uint)ids.Length, ids, out uint count);
        uint main = CG.CGMainDisplayID();

        var screens = new List<ScreenInfo>();
        for (int i = 0; i < (int)count; i++)
        {
            var bounds = CG.CGDisplayBounds(ids[i]);      // points, top-left-origin-of-primary
            // The current mode's pixel width over the point width: for example, a 2880-pixel-wide
            // panel reported as 1440 points wide gives a scale of 2.0. A zero width or no mode
            // falls back to 1.0 to avoid dividing by zero.
            nint mode = CG.CGDisplayCopyDisplayMode(ids[i]);
            double scale = bounds.Size.Width > 0 && mode != nint.Zero
                ? CG.CGDisplayModeGetPixelWidth(mode) / bounds.Size.Width
                : 1.0;
            CG.CGDisplayModeRelease(mode);

            // BoundsPx holds point values from CGDisplayBounds, so the coordinates are in points,
            // not pixels.
            screens.Add(new ScreenInfo(
                Index: i,
                DisplayName: $"Display {i + 1}",
                BoundsPx: new Box(bounds.Origin.X, bounds.Origin.Y, bounds.Size.Width, bounds.Size.Height),
                Scale: scale,
                IsPrimary: ids[i] == main) { PlatformId = ids[i] });
        }

        // The primary display comes first, then the others from left to right, and indices are
        // renumbered to match that order; DisplayName still carries the pre-sort number.
        return screens
            .OrderByDescending(s => s.IsPrimary)
            .ThenBy(s => s.BoundsPx.X)
            .Select((s, i) => s with { Index = i })
            .ToList();
    }

    public IReadOnlyList<WindowInfo> GetWindows()
    {
        var windows = new List<WindowInfo>();

        // All on-screen windows, front to back. kCGWindowListOptionOnScreenOnly hides
        // minimized / hidden windows; we then drop our own app's windows in the loop below.
        nint list = CG.CGWindowListCopyWindowInfo(
            CG.KCGWindowListOptionOnScreenOnly | CG.KCGWindowListExcludeDesktopElements, 0);
        if (list == nint.Zero) return windows;

        nint kNumber = CG.CFString("kCGWindowNumber");
        nint kOwner  = CG.CFString("kCGWindowOwnerName");
        nint kName   = CG.CFString("kCGWindowName");
        nint kBounds = CG.CFString("kCGWindowBounds");
        nint kLayer  = CG.CFString("kCGWindowLayer");
        nint kPid    = CG.CFString("kCGWindowOwnerPID");

        try
        {
            long count = CG.CFArrayGetCount(list);
            for (long i = 0; i < count; i++)
            {
                nint dict = CG.CFArrayGetValueAtIndex(list, i);

                // Layer 0 = normal application windows; everything else (status bar, dock,
                // menu bar extras, notification banners) is noise for window capture.
                nint layerValue = CG.CFDictionaryGetValue(dict, kLayer);
                // A missing or unreadable layer keeps the window, so only an explicit non-zero
                // layer excludes it.
                if (layerValue != nint.Zero && CG.CFNumberGetValue(layerValue, CG.KCFNumberSInt32Type, out int layer) && layer != 0) continue;

                nint pidValue = CG.CFDictionaryGetValue(dict, kPid);
                // Windows owned by this process are skipped so the tool never lists its own
                // overlay or editor.
                if (pidValue != nint.Zero && CG.CFNumberGetValue(pidValue, CG.KCFNumberSInt32Type, out int pid) && pid == Environment.ProcessId) continue;

                nint boundsValue = CG.CFDictionaryGetValue(dict, kBounds);
                if (boundsValue == nint.Zero || !CG.CGRectMakeWithDictionaryRepresentation(boundsValue, out var b)) continue;
                // Windows smaller than 8 points on either side are treated as invisible helpers
                // and skipped.
                if (b.Size.Width < 8 || b.Size.Height < 8) continue;

                nint numberValue = CG.CFDictionaryGetValue(dict, kNumber);
                if (numberValue == nint.Zero || !CG.CFNumberGetValue(numberValue, CG.KCFNumberSInt32Type, out int wid)) continue;

                string owner = CG.CFStringToString(CG.CFDictionaryGetValue(dict, kOwner));
                string title = CG.CFStringToString(CG.CFDictionaryGetValue(dict, kName));
                // Untitled windows fall back to the owner name; a window with neither is dropped.
                if (string.IsNullOrWhiteSpace(title) && string.IsNullOrWhiteSpace(owner)) continue;

                windows.Add(new WindowInfo(wid, string.IsNullOrWhiteSpace(title) ? owner : title,
                    owner, new Box(b.Origin.X, b.Origin.Y, b.Size.Width, b.Size.Height)));
            }
        }
        finally
        {
            // The array and the six key strings are created here and released exactly once, even
            // if the loop throws.
            CG.CFRelease(list);
            foreach (nint k in new[] { kNumber, kOwner, kName, kBounds, kLayer, kPid })
                CG.CFRelease(k);
        }

        return windows;
    }

    public Pt GetCursorPx()
    {
        // A null event is not checked before it is read or released.
        nint ev = CG.CGEventCreate(nint.Zero);
        var p = CG.CGEventGetLocation(ev);
        CG.CFRelease(ev);
        return new Pt(p.X, p.Y);
    }

    public CapturedImage CaptureRect(Box px, bool includeCursor)
    {
        EnsurePermission();

        // Find the display whose bounds contain the centre of the region, ignoring the others.
        var screens = GetScreens();
        // If no display contains the region's centre, the first display after sorting, the
        // primary, is used. With no displays at all this throws.
        var screen = screens.FirstOrDefault(s => s.BoundsPx.Contains(px.Center)) ?? screens[0];

        // CoreGraphics measures the rect relative to the display's own origin, so a capture
        // across e.g. the secondary display must be translated.
        var rect = new CG.CGRect(px.X - screen.BoundsPx.X, px.Y - screen.BoundsPx.Y, px.W, px.H);

        // The rect is in points relative to the display's own origin; the returned image is in
        // pixels, so on a 2x display a 100-point region yields a 200-pixel image.
        nint image = CG.CGDisplayCreateImageForRect((uint)screen.PlatformId, rect);
        if (image == nint.Zero) throw new InvalidOperationException("CGDisplayCreateImageForRect returned nothing (no Screen Recording permission?).");

        // The image is released whether or not the conversion succeeds.
        try { return ToBgra(image); }
        finally { CG.CGImageRelease(image); }
    }

    public CapturedImage CaptureWindow(WindowInfo window, bool includeCursor)
    {
        EnsurePermission();

        nint image = CG.CGWindowListCreateImage(CG.CGRect.Null,
            CG.KCGWindowListOptionIncludingWindow, (uint)window.Handle,
            CG.KCGWindowImageBoundsIgnoreFraming);

        // The fallback captures the window's last known bounds, so the result is whatever lies in
        // that area now.
        if (image == nint.Zero)
        {
            // The window vanished between enumeration and capture (e.g. it closed in the meantime).
            return CaptureRect(window.BoundsPx, includeCursor);
        }

        try { return ToBgra(image); }
        finally { CG.CGImageRelease(image); }
    }

    /// <summary>Ask for Screen Recording the first time anything is captured. Subsequent calls are instant.</summary>
    private static void EnsurePermission()
    {
        if (!CG.CGPreflightScreenCaptureAccess())
            CG.CGRequestScreenCaptureAccess();
    }

    /// <summary>
    /// CGImage is an immutable description; we render it into our own BGRA buffer via a
    /// CGBitmapContext so Avalonia's PixelFormat.Bgra8888 can be used unchanged.
    /// kCGBitmapByteOrder32Little + premultipliedFirst gives a 32-bit ARGB word stored
    /// little-endian, i.e. laid out as [B, G, R, A] in memory, which is exactly Bgra8888.
    /// </summary>
    private static CapturedImage ToBgra(nint image)
    {
        // The buffer is w*h*4 bytes, for example 1920×1080×4 = 8,294,400; the int product
        // overflows once it passes 2^31.
        int w = (int)CG.CGImageGetWidth(image);
        int h = (int)CG.CGImageGetHeight(image);
        var pixels = new byte[w * h * 4];

        nint cs = CG.CGColorSpaceCreateDeviceRGB();
        // Pin the managed buffer so CoreGraphics draws straight into it (and Avalonia can
        // then copy it) without an intermediate unmanaged copy.
        var handle = GCHandle.Alloc(pixels, GCHandleType.Pinned);
        try
        {
            nint ctx = CG.CGBitmapContextCreate(
                handle.AddrOfPinnedObject(), (nuint)w, (nuint)h,
                bitsPerComponent: (nuint)8,
                bytesPerRow: (nuint)(w * 4),
                colorSpace: cs,
                bitmapInfo: CG.KCGImageAlphaPremultipliedFirst | CG.KCGBitmapByteOrder32Little);
            // The pinned handle and the colour space are still freed by the finally block when
            // this throws.
            if (ctx == nint.Zero) throw new InvalidOperationException("CGBitmapContextCreate failed.");

            CG.CGContextDrawImage(ctx, new CG.CGRect(0, 0, w, h), image);
            // The context must be released before the handle is freed, because it holds a raw
            // pointer into the buffer.
            CG.CGContextRelease(ctx);
        }
        finally
        {
            handle.Free();
            CG.CGColorSpaceRelease(cs);
        }

        // Screen captures have no meaningful alpha (the display isn't transparent), so force
        // A=255.
        for (int i = 3; i < pixels.Length; i += 4) pixels[i] = 255;
        // Alpha is forced only after drawing, so premultiplied colour values stay as drawn.
        return new CapturedImage(w, h, pixels);
    }
}
