/*
 * Flattens a document into a single image. Render draws the base bitmap and every annotation
 * through AnnotationRenderer onto an off-screen bitmap cropped to the output bounds. ToPng encodes
 * it, and Flatten chains both and returns the PNG bytes with a decoded copy.
 */
using System;
using System.IO;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Dorverex.App.Services;
using Dorverex.Core.Annotations;
using Dorverex.Core.Capture;

namespace Dorverex.App.Rendering;

public static class Exporter
{
    /// <summary>Renders the document over its output bounds through the same renderer as the editor.</summary>
    public static RenderTargetBitmap Render(Document doc, Bitmap image, EffectCache effects)
    {
        Core.Geometry.Box ob = doc.OutputBounds;
        // Bounds are rounded to whole pixels and kept at least 1×1; 96 DPI makes one document unit
        // equal one pixel.
        var size = new PixelSize(Math.Max(1, (int)Math.Round(ob.W)), Math.Max(1, (int)Math.Round(ob.H)));
        var target = new RenderTargetBitmap(size, new Vector(96, 96));
        using DrawingContext ctx = target.CreateDrawingContext();
        using DrawingContext.PushedState _ = ctx.PushTransform(Matrix.CreateTranslation(-ob.X, -ob.Y));
        ctx.DrawImage(image, new Rect(0, 0, image.PixelSize.Width, image.PixelSize.Height));
        AnnotationRenderer.DrawAll(ctx, doc, image, effects);
        // The using-declared transform and context are disposed as the method returns, which
        // finishes drawing before the caller reads the bitmap.
        return target;
    }

    public static byte[] ToPng(Bitmap bitmap)
    {
        using var ms = new MemoryStream();
        bitmap.Save(ms);
        return ms.ToArray();
    }

    /// <summary>PNG result + its CapturedImage.</summary>
    public static (CapturedImage Captured, byte[] Png) Flatten(Document doc, Bitmap image, EffectCache effects)
    {
        using RenderTargetBitmap rendered = Render(doc, image, effects);
        byte[] png = ToPng(rendered);
        // The returned image is decoded from the PNG bytes, so it does not depend on the disposed
        // rendered bitmap.
        return (ImageCodec.DecodePng(png), png);
    }
}
