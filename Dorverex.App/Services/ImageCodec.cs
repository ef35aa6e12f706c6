/*
 * Converts between CapturedImage pixel buffers, SkiaSharp bitmaps and Avalonia bitmaps, and builds
 * PNG/JPEG encoding, decoding, pixelation and blur on top of them. Every trip into Skia goes
 * through ToSkia and every trip back through FromSkia, so decoded files and effect results all
 * come back as premultiplied Bgra8888 buffers. Intermediate Skia objects are disposed inside each
 * method; only ToSkia hands its bitmap to the caller to dispose.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Dorverex.Core.Capture;
using SkiaSharp;

namespace Dorverex.App.Services;

/// <summary>Converts between CapturedImage (top-down BGRA), SkiaSharp files and Avalonia bitmaps.</summary>
public static class ImageCodec
{
    public static byte[] EncodePng(CapturedImage img)
    {
        using var bmp = ToSkia(img);
        using var data = bmp.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }

    public static byte[] EncodeJpeg(CapturedImage img, int quality)
    {
        using var bmp = ToSkia(img);
        // Out-of-range quality is pulled into 1..100 rather than rejected, so 0 encodes at 1 and
        // 150 at 100.
        using var data = bmp.Encode(SKEncodedImageFormat.Jpeg, Math.Clamp(quality, 1, 100));
        return data.ToArray();
    }

    /// <summary>BGRA byte order matches Skia's Bgra8888 exactly, so this
    /// is a straight copy.</summary>
    public static SKBitmap ToSkia(CapturedImage img)
    {
        var bmp = new SKBitmap(new SKImageInfo(img.Width, img.Height, SKColorType.Bgra8888, SKAlphaType.Premul));
        // The whole BGRA array is copied in one block into the bitmap's pixel memory.
        Marshal.Copy(img.Bgra, 0, bmp.GetPixels(), img.Bgra.Length);
        return bmp;
    }

    public static WriteableBitmap ToAvalonia(CapturedImage img)
    {
        var wb = new WriteableBitmap(new PixelSize(img.Width, img.Height), new Vector(96, 96),
            Avalonia.Platform.PixelFormat.Bgra8888, AlphaFormat.Premul);
        using var fb = wb.Lock();
        // Rows are copied one at a time because the framebuffer's RowBytes can be wider than the
        // image's Stride.
        for (int y = 0; y < img.Height; y++)
            Marshal.Copy(img.Bgra, y * img.Stride, fb.Address + y * fb.RowBytes, img.Stride);
        return wb;
    }

    public static CapturedImage Load(string path)
    {
        using var fs = File.OpenRead(path);
        using var bmp = SKBitmap.Decode(fs) ?? throw new InvalidDataException("Not an image: " + path);
        return FromSkia(bmp);
    }

    public static CapturedImage FromSkia(SKBitmap bmp)
    {
        // A bitmap already in Bgra8888 premultiplied is used as is; any other format is copied
        // into Bgra8888 first.
        var b = bmp.ColorType == SKColorType.Bgra8888 && bmp.AlphaType == SKAlphaType.Premul
            ? bmp
            : bmp.Copy(SKColorType.Bgra8888) ?? throw new InvalidDataException("Cannot convert image.");
        // Only the converted copy is disposed here; the caller's bitmap stays owned by the caller.
        bool disposeB = !ReferenceEquals(b, bmp);
        try
        {
            var buffer = new byte[b.Width * b.Height * 4];
            Marshal.Copy(b.GetPixels(), buffer, 0, buffer.Length);
            return new CapturedImage(b.Width, b.Height, buffer);
        }
        finally
        {
            if (disposeB) b.Dispose();
        }
    }

    public static CapturedImage DecodePng(byte[] png)
    {
        using var bmp = SKBitmap.Decode(png) ?? throw new InvalidDataException("Not a PNG.");
        return FromSkia(bmp);
    }

    /// <summary>Pixelates by downscaling the image and scaling it back up without filtering.</summary>
    public static CapturedImage Pixelate(CapturedImage img, int block)
    {
        // Example: a 1000 px wide image with block 16 shrinks to ceil(62.5) = 63 columns, each
        // widened back to about 16 px.
        block = Math.Clamp(block, 2, 128);
        using var src = ToSkia(img);
        int sw = Math.Max(1, (int)Math.Ceiling(img.Width / (double)block));
        int sh = Math.Max(1, (int)Math.Ceiling(img.Height / (double)block));
        // Medium filtering averages each block's pixels on the way down.
        using var small = src.Resize(new SKImageInfo(sw, sh, SKColorType.Bgra8888, SKAlphaType.Premul), SKFilterQuality.Medium);
        // No filtering on the way up turns each small pixel into a hard-edged square instead of a
        // smooth gradient.
        using var big = small.Resize(new SKImageInfo(img.Width, img.Height, SKColorType.Bgra8888, SKAlphaType.Premul),
            SKFilterQuality.None);
        return FromSkia(big);
    }

    public static CapturedImage Blur(CapturedImage img, double sigma)
    {
        using var src = ToSkia(img);
        using var surface = SKSurface.Create(new SKImageInfo(img.Width, img.Height, SKColorType.Bgra8888, SKAlphaType.Premul));
        // Clamp tiling repeats the edge pixels, so the borders do not fade toward the transparent
        // background.
        using var paint = new SKPaint { ImageFilter = SKImageFilter.CreateBlur((float)sigma, (float)sigma, SKShaderTileMode.Clamp) };
        surface.Canvas.Clear(SKColors.Transparent);
        surface.Canvas.DrawBitmap(src, 0, 0, paint);
        // Pending drawing is flushed so the snapshot holds the blurred pixels.
        surface.Canvas.Flush();
        using var snap = surface.Snapshot();
        using var bmp = SKBitmap.FromImage(snap);
        return FromSkia(bmp);
    }

    /// <summary>Loads a library thumbnail downsized to <paramref name="width"/> px.</summary>
    public static Bitmap? LoadThumbnail(string path, int width)
    {
        try
        {
            using var fs = File.OpenRead(path);
            return Bitmap.DecodeToWidth(fs, width, BitmapInterpolationMode.MediumQuality);
        }
        catch
        {
            // Any failure to open or decode yields null, so the caller shows no thumbnail instead
            // of handling an exception.
            return null;
        }
    }
}
