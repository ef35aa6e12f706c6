/*
 * Draws an annotated document onto an Avalonia DrawingContext in document (image pixel)
 * coordinates. DrawAll walks the annotations in list order and Draw sends each one to a per-kind
 * helper, so later annotations paint over earlier ones. The helpers share a brush cache keyed by
 * colour string and the TextFont stack, and most push the annotation's opacity for the length of
 * their draw. Blur effects read full-size processed bitmaps from an EffectCache and the magnifier
 * reads the source bitmap. When either is null, blur areas become a gray placeholder, blurred pen
 * strokes draw as ordinary strokes, and the magnifier shows only its frames.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Imaging;
using Dorverex.Core.Annotations;
using Dorverex.Core.Geometry;
using Dorverex.Core.ZoomIt;

namespace Dorverex.App.Rendering;

public static class AnnotationRenderer
{
    /// <summary>
    /// Width multiplier for pen strokes with Highlight set, so a width of 4 becomes 10.
    /// </summary>
    public const double HighlighterWidth = 2.5;
    /// <summary>
    /// Fixed opacity for highlighter pen strokes, used in place of the stroke's own Opacity;
    /// DrawCallout also reuses it as its padding factor.
    /// </summary>
    public const double HighlighterAlpha = 0.4;

    /// <summary>
    /// UI font stack: Segoe UI / SF Pro Text first, then close fallbacks.
    /// Every text render site uses this so the canvas preview and the flattened
    /// export render the same glyphs.
    /// </summary>
    public static readonly FontFamily TextFont =
        FontFamily.Parse("Segoe UI, SF Pro Text, Inter, Helvetica Neue, Arial, sans-serif");

    /// <summary>
    /// Keyed by the exact string, so differently cased spellings of one colour get separate
    /// brushes; a string Color.Parse rejects throws before anything is stored.
    /// </summary>
    private static readonly Dictionary<string, IBrush> BrushCache = new();
    /// <summary>
    /// The assignment expression both stores the new brush and yields it, so a miss costs one parse
    /// and every later call is a lookup.
    /// </summary>
    public static IBrush BrushFor(string hex) =>
        BrushCache.TryGetValue(hex, out IBrush? b) ? b : BrushCache[hex] = new ImmutableSolidColorBrush(Color.Parse(hex));

    public static Rect ToRect(Box b) => new(b.X, b.Y, b.W, b.H);
    public static Point ToPoint(Pt p) => new(p.X, p.Y);

    /// <summary>Draws the whole document in its own coordinate space (caller applies the transform).</summary>
    public static void DrawAll(DrawingContext ctx, Document doc, Bitmap? image, EffectCache? effects)
    {
        // List order is paint order: each annotation is drawn over all earlier ones.
        foreach (Annotation a in doc.Annotations) Draw(ctx, a, image, effects);
    }

    public static void Draw(DrawingContext ctx, Annotation a, Bitmap? image, EffectCache? effects)
    {
        // Annotation kinds with no case here are skipped without drawing anything.
        switch (a)
        {
            case PenAnnotation p: DrawPen(ctx, p, effects); break;
            case LineAnnotation l: DrawLine(ctx, l); break;
            case RectAnnotation r: DrawRect(ctx, r); break;
            case EllipseAnnotation e: DrawEllipse(ctx, e); break;
            case HighlightAnnotation h: DrawHighlight(ctx, h); break;
            case TextAnnotation t: DrawText(ctx, t); break;
            case CalloutAnnotation c: DrawCallout(ctx, c); break;
            case StepAnnotation s: DrawStep(ctx, s); break;
            case BlurAnnotation b: DrawBlur(ctx, b, effects); break;
            case MagnifierAnnotation m: DrawMagnifier(ctx, m, image); break;
        }
    }

    // ---------- pen: smoothed polyline stroke with opaque overlap ----------

    /// <summary>Midpoint-quadratic smoothed path through the sampled points.</summary>
    public static StreamGeometry PenPath(IReadOnlyList<Pt> points)
    {
        // Each interior sample is a Bezier control point and each midpoint between neighbours is
        // an endpoint, so the curve passes through the first point, the midpoints and the last
        // point but only bends toward the interior samples. With P0..P3 it goes P0, quad via P1 to
        // mid(P1,P2), quad via P2 to mid(P2,P3), then a line to P3.
        var geo = new StreamGeometry();
        using (StreamGeometryContext c = geo.Open())
        {
            // Returning inside the using still disposes the context, leaving an empty but closed
            // geometry.
            if (points.Count == 0) return geo;
            c.BeginFigure(ToPoint(points[0]), false);
            // With one or two points there is nothing to smooth; a single point yields a
            // zero-length line.
            if (points.Count < 3)
                c.LineTo(ToPoint(points[points.Count - 1]));
            else
            {
                for (int i = 1; i < points.Count - 1; i++)
                {
                    Point mid = new((points[i].X + points[i + 1].X) / 2, (points[i].Y + points[i + 1].Y) / 2);
                    c.QuadraticBezierTo(ToPoint(points[i]), mid);
                }
                c.LineTo(ToPoint(points[points.Count - 1]));
            }
            // Left open so the stroke is not joined back to its start.
            c.EndFigure(false);
        }
        return geo;
    }

    private static void DrawPen(DrawingContext ctx, PenAnnotation p, EffectCache? effects)
    {
        if (p.Points.Count == 0) return;
        // Stroke width is computed first because both the widened clip and the single-point dot
        // depend on it.
        double width = p.Highlight ? p.Width * HighlighterWidth : p.Width;
        StreamGeometry path = PenPath(p.Points);
        var pen = new Pen(BrushFor(p.Color), width,
            lineCap: PenLineCap.Round, lineJoin: PenLineJoin.Round);

        if (p.Blur && effects != null)
        {
            // Widening turns the stroke into its filled outline, so the clip covers exactly the
            // pixels the stroke would paint. Drawing the whole blurred image under that clip makes
            // only the stroked area show blurred pixels. This branch pushes no opacity.
            Geometry stroked = path.GetWidenedGeometry(pen);
            using DrawingContext.PushedState clip = ctx.PushGeometryClip(stroked);
            // Strength 12 is fixed here, so this shares its cache entry with any blur annotation
            // of strength 12.
            Bitmap src = effects.Get(BlurStyle.Blur, 12);
            ctx.DrawImage(src, new Rect(0, 0, src.PixelSize.Width, src.PixelSize.Height));
            return;
        }

        // Highlighter strokes ignore the stroke's own Opacity.
        double alpha = p.Highlight ? HighlighterAlpha : p.Opacity;
        using DrawingContext.PushedState op = ctx.PushOpacity(alpha);
        // A single sample makes a degenerate path, so a filled dot of diameter width is drawn
        // instead.
        if (p.Points.Count == 1)
            ctx.DrawEllipse(BrushFor(p.Color), null, ToPoint(p.Points[0]), width / 2, width / 2);
        else
            ctx.DrawGeometry(null, pen, path);
    }

    // ---------- line / arrow ----------

    private static void DrawLine(DrawingContext ctx, LineAnnotation l)
    {
        IBrush brush = BrushFor(l.Color);
        var pen = new Pen(brush, l.Width, lineCap: PenLineCap.Round, lineJoin: PenLineJoin.Miter);
        using DrawingContext.PushedState op = ctx.PushOpacity(l.Opacity);
        if (l.Arrow)
        {
            (Pt tip, Pt left, Pt right) = ZoomMath.ArrowHead(l.A, l.B, l.Width);
            // Midpoint of the two base corners of the arrowhead triangle returned by ArrowHead.
            Pt baseMid = new((left.X + right.X) / 2, (left.Y + right.Y) / 2);
            // Line ends at the arrow base so the heads stay pointed AND opaque
            // (a transparent-overlap arrow would double-draw where line meets head).
            ctx.DrawLine(pen, ToPoint(l.A), ToPoint(baseMid));
            // The head is filled only, with no pen, so its tip keeps the exact triangle shape.
            ctx.DrawGeometry(brush, null, Polygon(tip, left, right));
        }
        else
        {
            ctx.DrawLine(pen, ToPoint(l.A), ToPoint(l.B));
        }
    }

    /// <summary>
    /// Builds one closed, filled figure. At least one point is required, since points[0] is read
    /// unconditionally.
    /// </summary>
    public static StreamGeometry Polygon(params Pt[] points)
    {
        var g = new StreamGeometry();
        using (StreamGeometryContext c = g.Open())
        {
            c.BeginFigure(ToPoint(points[0]), true);
            for (int i = 1; i < points.Length; i++) c.LineTo(ToPoint(points[i]));
            c.EndFigure(true);
        }
        return g;
    }

    // ---------- shapes ----------

    private static void DrawRect(DrawingContext ctx, RectAnnotation r)
    {
        var pen = new Pen(BrushFor(r.Color), r.Width, lineJoin: PenLineJoin.Round);
        using DrawingContext.PushedState op = ctx.PushOpacity(r.Opacity);
        // A null Fill draws only the outline.
        ctx.DrawRectangle(r.Fill is null ? null : BrushFor(r.Fill), pen,
            new RoundedRect(ToRect(r.Box), r.CornerRadius));
    }

    private static void DrawEllipse(DrawingContext ctx, EllipseAnnotation e)
    {
        var pen = new Pen(BrushFor(e.Color), e.Width, lineJoin: PenLineJoin.Miter);
        using DrawingContext.PushedState op = ctx.PushOpacity(e.Opacity);
        // Centred on the box with semi-axes of half its width and height, so the ellipse is
        // inscribed in the box.
        ctx.DrawEllipse(e.Fill is null ? null : BrushFor(e.Fill), pen, ToPoint(e.Box.Center), e.Box.W / 2, e.Box.H / 2);
    }

    private static void DrawHighlight(DrawingContext ctx, HighlightAnnotation h)
    {
        using DrawingContext.PushedState op = ctx.PushOpacity(Math.Min(h.Opacity, 0.6));
        ctx.FillRectangle(BrushFor(h.Color), ToRect(h.Box));
    }

    // ---------- text ----------

    public static FormattedText Format(string text, double size, bool bold, IBrush brush, double maxWidth, TextAlign align)
    {
        // Empty text is formatted as a single space, so callers still get a one-line layout to
        // measure and draw.
        var ft = new FormattedText(
            text.Length == 0 ? " " : text,
            System.Globalization.CultureInfo.CurrentUICulture,
            FlowDirection.LeftToRight,
            new Typeface(TextFont, weight: bold ? FontWeight.SemiBold : FontWeight.Normal),
            size, brush)
        {
            TextAlignment = align switch { TextAlign.Center => TextAlignment.Center, TextAlign.Right => TextAlignment.Right, _ => TextAlignment.Left },
        };
        // A maxWidth of zero or less leaves width unbounded, with no wrapping, which the step
        // badge relies on.
        if (maxWidth > 0) ft.MaxTextWidth = maxWidth;
        return ft;
    }

    private static void DrawText(DrawingContext ctx, TextAnnotation t)
    {
        // Padding applies only when there is a background: at 20 pt it is 6 on each side, so the
        // wrap width is the box width minus 12.
        double pad = t.Background == TextBackground.None ? 0 : t.FontSize * 0.3;
        Box b = t.Box;
        IBrush brush = BrushFor(t.Color);
        // The wrap width is floored at 1 so a box narrower than its padding still gives a positive
        // width.
        FormattedText ft = Format(t.Text, t.FontSize, t.Bold, brush, Math.Max(1, b.W - pad * 2), t.Align);
        Point origin = new(b.X + pad, b.Y + pad);

        using DrawingContext.PushedState op = ctx.PushOpacity(t.Opacity);
        switch (t.Background)
        {
            case TextBackground.Solid:
                // The solid background fills the whole box, and the padded text sits inside it.
                ctx.DrawRectangle(BrushFor(t.BackgroundColor), null, new RoundedRect(ToRect(b), 4));
                break;
            case TextBackground.Outline:
                // Outline = the text drawn in the background color at eight
                // offsets (four cardinal + four diagonal) behind the text.
                FormattedText bg = Format(t.Text, t.FontSize, t.Bold, BrushFor(t.BackgroundColor), Math.Max(1, b.W - pad * 2), t.Align);
                // The outline offset grows with font size but never drops below 1.5: 14 pt gives
                // 1.5 from the floor, 28 pt gives 2.
                double d = Math.Max(1.5, t.FontSize / 14);
                foreach ((double dx, double dy) in new[]
                {
                    (-d, 0), (d, 0), (0, -d), (0, d),
                    (-d, -d), (d, -d), (-d, d), (d, d),
                })
                    ctx.DrawText(bg, origin + new Vector(dx, dy));
                break;
            // Covers None and any other background value.
            default:
                // Light drop shadow keeps any colored text legible on any bitmap.
                FormattedText shadow = Format(t.Text, t.FontSize, t.Bold, new ImmutableSolidColorBrush(Colors.Black, 0.55), Math.Max(1, b.W), t.Align);
                // The shadow is offset down-right by 4% and 6% of the font size, so 20 pt gives
                // (0.8, 1.2).
                ctx.DrawText(shadow, origin + new Vector(t.FontSize * 0.04, t.FontSize * 0.06));
                break;
        }
        // The main text is drawn last so it sits over the outline, shadow or fill.
        ctx.DrawText(ft, origin);
    }

    // ---------- callout: rounded balloon + tail toward the tail point ----------

    public static StreamGeometry CalloutPath(Box box, Pt tail)
    {
        var g = new StreamGeometry();
        using (StreamGeometryContext c = g.Open())
        {
            // The corner radius r and the tail's half-base both cap at a quarter of the shorter
            // side, so a 200×40 box gets r = 10 and half = 10.
            double r = Math.Min(10, Math.Min(box.W, box.H) / 4);
            Pt center = box.Center;
            double half = Math.Min(14, Math.Min(box.W, box.H) / 4);
            // Tail direction measured from the box centre.
            double tx = tail.X - center.X, ty = tail.Y - center.Y;
            // The tail leaves from the left/right edge when its direction is more
            // horizontal than the box's aspect; otherwise from the top/bottom edge.
            bool horizontalEdges = Math.Abs(tx) * box.H > Math.Abs(ty) * box.W;

            // The outline runs clockwise from just right of the top-left corner: top, right,
            // bottom and left edges, each followed by a corner arc. At most one edge gets the
            // spike, and a tail inside the box gives a plain rounded rectangle.
            c.BeginFigure(new Point(box.X + r, box.Y), true);
            // top
            if (!horizontalEdges && ty < 0 && !box.Contains(tail))
                TailAlong(c, new Pt(box.X + r, box.Y), new Pt(box.Right - r, box.Y), tail, half);
            else
                c.LineTo(new Point(box.Right - r, box.Y));
            c.ArcTo(new Point(box.Right, box.Y + r), new Size(r, r), 0, false, SweepDirection.Clockwise);
            // right
            if (horizontalEdges && tx > 0 && !box.Contains(tail))
                TailAlong(c, new Pt(box.Right, box.Y + r), new Pt(box.Right, box.Bottom - r), tail, half);
            else
                c.LineTo(new Point(box.Right, box.Bottom - r));
            c.ArcTo(new Point(box.Right - r, box.Bottom), new Size(r, r), 0, false, SweepDirection.Clockwise);
            // bottom
            if (!horizontalEdges && ty > 0 && !box.Contains(tail))
                TailAlong(c, new Pt(box.Right - r, box.Bottom), new Pt(box.X + r, box.Bottom), tail, half);
            else
                c.LineTo(new Point(box.X + r, box.Bottom));
            c.ArcTo(new Point(box.X, box.Bottom - r), new Size(r, r), 0, false, SweepDirection.Clockwise);
            // left
            if (horizontalEdges && tx < 0 && !box.Contains(tail))
                TailAlong(c, new Pt(box.X, box.Bottom - r), new Pt(box.X, box.Y + r), tail, half);
            else
                c.LineTo(new Point(box.X, box.Y + r));
            c.ArcTo(new Point(box.X + r, box.Y), new Size(r, r), 0, false, SweepDirection.Clockwise);
            c.EndFigure(true);
        }
        return g;
    }

    /// <summary>Adds a tail spike on edge segment a→b toward tail, entering/exiting the edge.</summary>
    private static void TailAlong(StreamGeometryContext c, Pt a, Pt b, Pt tail, double half)
    {
        // Edge vector from a to b; the spike base is placed along it.
        Pt d = b - a;
        double len = d.Length;
        // Edges too short to hold a base of 2×half plus a margin stay straight.
        if (len < half * 2 + 2) { c.LineTo(ToPoint(b)); return; }
        Pt unit = d / len;
        // The tail is projected onto the edge and clamped so the spike base stays 1 unit inside
        // the edge. For a 100-long edge with half = 10, the centre lies in [11, 89].
        double proj = Math.Clamp((tail.X - a.X) * unit.X + (tail.Y - a.Y) * unit.Y, half + 1, len - half - 1);
        Pt mid = a + unit * proj;
        // Leaves the edge at one base corner, goes out to the tail point, returns at the other
        // corner, then finishes the edge.
        c.LineTo(ToPoint(mid - unit * half));
        c.LineTo(ToPoint(tail));
        c.LineTo(ToPoint(mid + unit * half));
        c.LineTo(ToPoint(b));
    }

    private static void DrawCallout(DrawingContext ctx, CalloutAnnotation cl)
    {
        StreamGeometry path = CalloutPath(cl.Box, cl.Tail);
        var pen = new Pen(BrushFor(cl.Color), cl.Width, lineJoin: PenLineJoin.Round);
        using DrawingContext.PushedState op = ctx.PushOpacity(cl.Opacity);
        // The balloon is filled with Fill and stroked with Color; callout text is always bold and
        // centred.
        ctx.DrawGeometry(BrushFor(cl.Fill), pen, path);
        // Padding works out to 0.4 × font size.
        double pad = cl.FontSize * HighlighterAlpha;
        FormattedText ft = Format(cl.Text, cl.FontSize, true, BrushFor(cl.TextColor), Math.Max(1, cl.Box.W - pad * 2), TextAlign.Center);
        // Text is centred vertically but never starts above the padding; text taller than the box
        // starts at the padding and runs past the bottom.
        double y = cl.Box.Y + Math.Max(pad, (cl.Box.H - ft.Height) / 2);
        ctx.DrawText(ft, new Point(cl.Box.X + pad, y));
    }

    // ---------- step badge ----------

    private static void DrawStep(DrawingContext ctx, StepAnnotation s)
    {
        double rad = s.Size / 2;
        using DrawingContext.PushedState op = ctx.PushOpacity(s.Opacity);
        // The badge is a filled circle of diameter Size with a white ring at least 1.5 wide. With
        // Size 36, rad is 18 and the ring is 2.
        ctx.DrawEllipse(BrushFor(s.Color), new Pen(Brushes.White, Math.Max(1.5, s.Size / 18), lineJoin: PenLineJoin.Miter), ToPoint(s.Center), rad, rad);
        // Invariant culture keeps digits culture-neutral. The font is 0.55 × Size, and centring
        // uses the measured text width and height.
        FormattedText ft = Format(s.Number.ToString(System.Globalization.CultureInfo.InvariantCulture), s.Size * 0.55, true, Brushes.White, 0, TextAlign.Center);
        ctx.DrawText(ft, new Point(s.Center.X - ft.Width / 2, s.Center.Y - ft.Height / 2));
    }

    // ---------- blur / pixelate ----------

    private static void DrawBlur(DrawingContext ctx, BlurAnnotation b, EffectCache? effects)
    {
        Rect r = ToRect(b.Box);
        // Without an effect cache the region is covered with translucent gray.
        if (effects is null)
        {
            ctx.FillRectangle(new ImmutableSolidColorBrush(Colors.Gray, 0.6), r);
            return;
        }
        Bitmap src = effects.Get(b.Style, b.Strength);
        using DrawingContext.PushedState clip = ctx.PushClip(r);
        // Source is the full-image-size processed bitmap; drawing it 1:1 in image
        // space means only the clipped region shows the processed pixels.
        ctx.DrawImage(src, new Rect(0, 0, src.PixelSize.Width, src.PixelSize.Height));
    }

    // ---------- magnifier ----------

    private static void DrawMagnifier(DrawingContext ctx, MagnifierAnnotation m, Bitmap? image)
    {
        Rect dest = ToRect(m.Box);
        var border = new Pen(BrushFor(m.Color), m.Width, lineJoin: PenLineJoin.Miter);
        using DrawingContext.PushedState op = ctx.PushOpacity(m.Opacity);
        if (image is not null)
        {
            // The source rectangle is clipped to the image bounds before sampling; a region wholly
            // outside the image leaves only the white fill.
            Rect source = ToRect(m.Source).Intersect(new Rect(0, 0, image.PixelSize.Width, image.PixelSize.Height));
            using (DrawingContext.PushedState clip = ctx.PushClip(new RoundedRect(dest, 6)))
            {
                // The white underlay shows wherever the scaled source does not reach.
                ctx.FillRectangle(Brushes.White, dest);
                if (source.Width > 0 && source.Height > 0)
                    ctx.DrawImage(image, source, dest);
            }
        }
        // The border is drawn after the clip is released so its full stroke width stays visible.
        ctx.DrawRectangle(null, border, new RoundedRect(dest, 6));
        // Dashed source-region marker.
        ctx.DrawRectangle(null,
            new Pen(BrushFor(m.Color), Math.Max(1, m.Width / 2), new DashStyle(new double[] { 3, 3 }, 0)),
            ToRect(m.Source));
    }
}
