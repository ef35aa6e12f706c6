using System;
using System.Runtime.InteropServices;
using System.Threading;
using Dorverex.Core.Capture;

namespace Dorverex.App.Platform.Windows;

/// <summary>
/// The system clipboard, written natively. A CF_DIB bitmap for applications
/// that only understand bitmaps, plus the same image under the registered
/// "PNG" format for applications that accept PNG from the clipboard.
/// </summary>
internal static class Win32Clipboard
{
    /// <summary>Put an image on the clipboard; <paramref name="png"/> drives the "PNG" format.</summary>
    public static void SetImage(CapturedImage image, byte[] png)
    {
        // The clipboard is a shared, single-owner resource — retry briefly if
        // another app is holding it open, then release it promptly.
        if (!Win32.OpenClipboard(IntPtr.Zero))
        {
            // One retry after 50 ms; a second failure throws.
            Thread.Sleep(50);
            if (!Win32.OpenClipboard(IntPtr.Zero))
                throw new InvalidOperationException("The clipboard is busy.");
        }

        try
        {
            // Clears the formats left by the previous owner, so both entries below replace them.
            Win32.EmptyClipboard();
            Win32.SetClipboardData(Win32.CF_DIB, Dib(image));

            uint fmt = Win32.RegisterClipboardFormatW("PNG");
            // If registering the format fails, only CF_DIB is offered.
            if (fmt != 0) Win32.SetClipboardData(fmt, Bytes(png));
        }
        finally { Win32.CloseClipboard(); }
    }

    /// <summary>A GMEM_MOVEABLE handle, as SetClipboardData requires.</summary>
    private static nint Bytes(byte[] data)
    {
        nint h = Win32.GlobalAlloc(Win32.GMEM_MOVEABLE, (nuint)data.Length);
        nint p = Win32.GlobalLock(h);
        Marshal.Copy(data, 0, p, data.Length);
        Win32.GlobalUnlock(h);
        return h; // owned by the clipboard after SetClipboardData
    }

    /// <summary>
    /// CF_DIB is bottom-up BGRA with a 40-byte BITMAPINFOHEADER and no file
    /// header (that belongs to BMP files only).
    /// </summary>
    private static nint Dib(CapturedImage img)
    {
        int hdr = Marshal.SizeOf<Win32.BITMAPINFOHEADER>();
        int stride = img.Width * 4;
        // For example, a 100×50 image needs 40 + 400*50 = 20040 bytes.
        int size = hdr + stride * img.Height;

        nint h = Win32.GlobalAlloc(Win32.GMEM_MOVEABLE, (nuint)size);
        nint p = Win32.GlobalLock(h);

        Marshal.StructureToPtr(new Win32.BITMAPINFOHEADER
        {
            biSize = (uint)hdr,
            biWidth = img.Width, biHeight = img.Height, // positive = bottom-up, as CF_DIB expects
            biPlanes = 1, biBitCount = 32, biCompression = Win32.BI_RGB,
            biSizeImage = (uint)(stride * img.Height),
        }, p, false);

        // Our pixels are top-down; CF_DIB is bottom-up — flip row by row.
        for (int yy = 0; yy < img.Height; yy++)
        {
            // Destination row yy takes source row Height-1-yy. For Height 3, destination row 0
            // gets source row 2.
            int src = (img.Height - 1 - yy) * stride;
            Marshal.Copy(img.Bgra, src, p + hdr + yy * stride, stride);
        }

        Win32.GlobalUnlock(h);
        return h;
    }
}
