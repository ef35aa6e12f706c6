/*
 * Geometry for selecting and editing annotations on the canvas. Handles lists the grab points for
 * each annotation kind and HandleAt returns the first one within tolerance of a point. Hits
 * decides whether a point touches an annotation and is what Document.TopmostAt calls. Drag turns a
 * pointer delta on a handle into a new annotation, either moving an endpoint, tail or source
 * directly or rebuilding the bounds box and passing it to WithBounds.
 */
using Dorverex.Core.Geometry;

namespace Dorverex.Core.Annotations;

/// <summary>
/// A and B are line endpoints, Tail is the callout pointer, Source is the magnifier's source
/// center, and Move translates the whole annotation.
/// </summary>
public enum Handle { None, Move, NW, N, NE, E, SE, S, SW, W, A, B, Tail, Source }

public static class HitTest
{
    public const double HandleRadius = 6;

    /// <summary>Selection handles for an annotation (bounds corners + edge mids for box kinds).</summary>
    public static IReadOnlyList<(Handle Handle, Pt Point)> Handles(Annotation a)
    {
        // Kind checks come before the Resizable test, so lines, callouts and magnifiers get
        // handles whatever Resizable says.
        if (a is LineAnnotation l) return [(Handle.A, l.A), (Handle.B, l.B)];
        if (a is StepAnnotation) return Array.Empty<(Handle, Pt)>();
        if (a is CalloutAnnotation co) return [.. BoxHandles(co.Box), (Handle.Tail, co.Tail)];
        if (a is MagnifierAnnotation m) return [.. BoxHandles(m.Box), (Handle.Source, m.Source.Center)];
        if (!a.Resizable) return new List<(Handle, Pt)>();
        return BoxHandles(a.Bounds);
    }

    private static List<(Handle, Pt)> BoxHandles(Box b) =>
    [
        (Handle.NW, b.TopLeft), (Handle.N, new Pt(b.Center.X, b.Y)), (Handle.NE, b.TopRight), (Handle.E, new Pt(b.Right, b.Center.Y)),
        (Handle.SE, b.BottomRight), (Handle.S, new Pt(b.Center.X, b.Bottom)), (Handle.SW, b.BottomLeft), (Handle.W, new Pt(b.X, b.Center.Y)),
    ];

    public static Handle HandleAt(Annotation a, Pt p, double tolerance)
    {
        // Handles are tried in list order, so on a tiny box where several overlap, corners win
        // over edge midpoints and box handles win over Tail or Source.
        foreach (var (h, pt) in Handles(a))
            if (pt.DistanceTo(p) <= tolerance) return h;
        return Handle.None;
    }

    /// <summary>Precise-ish hit test (stroke layer ignores fill, so hollow shapes pass through).</summary>
    public static bool Hits(Annotation a, Pt p, double tolerance)
    {
        // Half the stroke width is added so the whole painted thickness counts: width 4 and
        // tolerance 3 give a band of 5.
        var w = tolerance + a.Width / 2;
        switch (a)
        {
            case LineAnnotation l:
                return DistanceToSegment(p, l.A, l.B) <= w;
            case PenAnnotation pe:
                if (pe.Points.Count == 0) return false;
                // A highlighter stroke is treated as 2.5 times wider, so width 8 hits within
                // tolerance plus 10.
                var pw = pe.Highlight ? pe.Width * 2.5 : pe.Width;
                // A one-point stroke is tested as a dot around that point.
                if (pe.Points.Count == 1) return pe.Points[0].DistanceTo(p) <= tolerance + pw / 2;
                for (int i = 1; i < pe.Points.Count; i++)
                    if (DistanceToSegment(p, pe.Points[i - 1], pe.Points[i]) <= tolerance + pw / 2) return true;
                return false;
            case StepAnnotation s:
                return s.Center.DistanceTo(p) <= s.Size / 2 + tolerance;
            // Only unfilled ellipses take this path; a filled one falls through to the
            // bounding-box test in default.
            case EllipseAnnotation e when e.Fill is null:
                if (OnEllipseEdge(e.Box, p, w)) return true;
                // Tiny ellipse (W or H < 48): hollow would be unhittable, so allow interior pick.
                return e.Box.Inflate(tolerance).Contains(p) && InsideEllipse(e.Box, p) && (e.Box.W < 48 || e.Box.H < 48);
            case RectAnnotation { Fill: null } r:
            {
                // For a 100x100 box with w 5 the band is 110x110 and the inner box 90x90, so the
                // center misses; a 20x20 box has a 10x10 inner box, so its interior counts.
                var band = r.Box.Inflate(w);
                var inner = r.Box.Inflate(-w);
                // Tiny rect (inner < 24 px): hollow would be unhittable, so allow interior pick.
                return band.Contains(p) && (!inner.Contains(p) || inner.W < 24 || inner.H < 24);
            }
            case CalloutAnnotation c:
                // The tail tip is small, so it gets twice the tolerance.
                return c.Box.Inflate(tolerance).Contains(p) || c.Tail.DistanceTo(p) <= tolerance * 2;
            default:
                return a.Bounds.Inflate(tolerance).Contains(p);
        }
    }

    /// <summary>Apply a handle drag, given the resizing delta. Shift = keep aspect (shape kinds).</summary>
    public static Annotation Drag(Annotation original, Handle handle, Pt delta, bool keepAspect = false)
    {
        if (handle == Handle.None) return original;
        if (handle == Handle.Move) return original.Translate(delta.X, delta.Y);
        if (handle == Handle.A && original is LineAnnotation la) return la with { A = la.A + delta };
        if (handle == Handle.B && original is LineAnnotation lb) return lb with { B = lb.B + delta };
        if (handle == Handle.Tail && original is CalloutAnnotation ca) return ca with { Tail = ca.Tail + delta };
        if (handle == Handle.Source && original is MagnifierAnnotation ma) return ma with { Source = ma.Source.Offset(delta) };

        // Box handles move only the edges they name, so N changes just the top and SE changes the
        // right and bottom.
        var b = original.Bounds;
        double x = b.X, y = b.Y, r = b.Right, btm = b.Bottom;
        // capture base for aspect lock
        if (handle is Handle.NW or Handle.SW or Handle.W) x += delta.X;
        if (handle is Handle.NE or Handle.SE or Handle.E) r += delta.X;
        if (handle is Handle.NW or Handle.NE or Handle.N) y += delta.Y;
        if (handle is Handle.SW or Handle.SE or Handle.S) btm += delta.Y;
        var nb = Box.FromPoints(new Pt(x, y), new Pt(r, btm));
        // Skipped when the base box has zero width or height, since the aspect ratio would divide
        // by zero.
        if (keepAspect && b is { W: > 0, H: > 0 })
        {
            var ar = b.W / b.H; // base aspect
            // The larger of the two sizes wins: base 200x100 dragged to 150x90 becomes 180x90.
            // West and north handles grow from the right and bottom edges, which stay put.
            var w = Math.Max(nb.W, nb.H * ar);
            nb = new Box(handle is Handle.NW or Handle.SW or Handle.W ? nb.Right - w : nb.X,
                handle is Handle.NW or Handle.NE or Handle.N ? nb.Bottom - w / ar : nb.Y, w, w / ar);
        }
        return original.WithBounds(nb.WithMinSize(2));
    }

    /// <summary>
    /// Projects p onto the segment, clamps the position to the segment's ends, and measures to that
    /// point; a zero-length segment falls back to plain point distance. For a(0,0), b(10,0),
    /// p(15,3), t is 1.5, clamped to 1, giving a distance of about 5.83.
    /// </summary>
    public static double DistanceToSegment(Pt p, Pt a, Pt b)
    {
        var ab = b - a;
        double len2 = ab.X * ab.X + ab.Y * ab.Y;
        if (len2 == 0) return p.DistanceTo(a);
        double t = Math.Clamp(((p.X - a.X) * ab.X + (p.Y - a.Y) * ab.Y) / len2, 0, 1);
        return p.DistanceTo(new Pt(a.X + ab.X * t, a.Y + ab.Y * t));
    }

    // ---- ellipse geometry ----

    private static bool InsideEllipse(Box b, Pt p)
    {
        // A degenerate box contains no points.
        if (b.W <= 0 || b.H <= 0) return false;
        // Scales the point so the ellipse becomes a unit circle; the box center gives 0 and any
        // point on the outline gives 1.
        double nx = (p.X - b.Center.X) / (b.W / 2), ny = (p.Y - b.Center.Y) / (b.H / 2);
        return nx * nx + ny * ny <= 1;
    }

    /// <summary>
    /// A ring reaching t on either side of the outline; when the box is no bigger than 2t in some
    /// direction there is no inner ellipse and the whole outer shape counts as edge.
    /// </summary>
    private static bool OnEllipseEdge(Box b, Pt p, double t)
    {
        bool inOuter = InsideEllipse(b.Inflate(t), p);
        bool inInner = b.W > 2 * t && b.H > 2 * t && InsideEllipse(b.Inflate(-t), p);
        return inOuter && !inInner;
    }
}
