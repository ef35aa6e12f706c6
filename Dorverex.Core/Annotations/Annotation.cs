using System.Text.Json.Serialization;
using Dorverex.Core.Geometry;

namespace Dorverex.Core.Annotations;

/// <summary>
/// A mark drawn over a captured image.
///
/// Equatable on value, serialized as its concrete kind. Coordinates are in
/// image-pixel space, so an annotation means the same thing at any zoom;
/// Color is "#RRGGBB", Width in image pixels, Opacity 0..1.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "kind")]
[JsonDerivedType(typeof(PenAnnotation), "pen")]
[JsonDerivedType(typeof(LineAnnotation), "line")]
[JsonDerivedType(typeof(RectAnnotation), "rect")]
[JsonDerivedType(typeof(EllipseAnnotation), "ellipse")]
[JsonDerivedType(typeof(HighlightAnnotation), "highlight")]
[JsonDerivedType(typeof(TextAnnotation), "text")]
[JsonDerivedType(typeof(CalloutAnnotation), "callout")]
[JsonDerivedType(typeof(StepAnnotation), "step")]
[JsonDerivedType(typeof(BlurAnnotation), "blur")]
[JsonDerivedType(typeof(MagnifierAnnotation), "magnifier")]
public abstract record Annotation
{
    /// <summary>
    /// Each new instance gets a fresh Id; a record `with` copy keeps it unless WithNewId is used.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    public string Color { get; init; } = MarkColors.Red;
    public double Width { get; init; } = 4;
    public double Opacity { get; init; } = 1;

    [JsonIgnore]
    public abstract Box Bounds { get; }

    public abstract Annotation Translate(double dx, double dy);

    /// <summary>Whether the editor may stretch the mark to a new box.</summary>
    [JsonIgnore]
    public virtual bool Resizable => true;

    /// <summary>Whether the kind carries text the editor should let you retype.</summary>
    [JsonIgnore]
    public virtual bool HasText => false;

    /// <summary>The kind redrawn to fill <paramref name="bounds"/>; itself if not resizable.</summary>
    public virtual Annotation WithBounds(Box bounds) => this;

    /// <summary>A duplicate, so copies edited apart share nothing.</summary>
    public Annotation WithNewId() => this with { Id = Guid.NewGuid() };
}

/// <summary>A freehand stroke through the image's points.</summary>
public sealed record PenAnnotation : Annotation
{
    public IReadOnlyList<Pt> Points { get; init; } = [];
    /// <summary>Render a translucent marker band rather than a round pen.</summary>
    public bool Highlight { get; init; }
    /// <summary>
    /// Points is an IReadOnlyList, so record equality compares the list reference, not its points.
    /// </summary>
    public bool Blur { get; init; }

    [JsonIgnore]
    public override Box Bounds
    {
        get
        {
            // An empty stroke has no extent; the Min/Max seeds below would otherwise give an
            // inverted box.
            if (Points.Count == 0) return Box.Empty;
            double x = double.MaxValue, y = double.MaxValue, r = double.MinValue, b = double.MinValue;
            foreach (var p in Points)
            {
                x = Math.Min(x, p.X); y = Math.Min(y, p.Y);
                r = Math.Max(r, p.X); b = Math.Max(b, p.Y);
            }
            return new Box(x, y, r - x, b - y);
        }
    }

    /// <summary>
    /// Points are copied into a new list, so the original stroke is not changed.
    /// </summary>
    public override Annotation Translate(double dx, double dy) =>
        this with { Points = Points.Select(p => new Pt(p.X + dx, p.Y + dy)).ToList() };

    // Every point is scaled from the old box into the new one; a flat
    // dimension keeps its scale.
    public override Annotation WithBounds(Box bounds)
    {
        var old = Bounds;
        // A zero-width stroke such as a vertical line keeps scale 1, so it moves to bounds.X with
        // the same width and is not divided by zero.
        var sx = old.W > 0 ? bounds.W / old.W : 1;
        var sy = old.H > 0 ? bounds.H / old.H : 1;
        return this with
        {
            Points = Points.Select(p => new Pt(bounds.X + (p.X - old.X) * sx, bounds.Y + (p.Y - old.Y) * sy)).ToList()
        };
    }
}

/// <summary>A straight segment, optionally with an arrowhead.</summary>
public sealed record LineAnnotation : Annotation
{
    public Pt A { get; init; }
    public Pt B { get; init; }
    /// <summary>
    /// New lines default to an arrow; JSON without "arrow" also gets true.
    /// </summary>
    public bool Arrow { get; init; } = true;

    [JsonIgnore]
    public override Box Bounds => Box.FromPoints(A, B);

    public override Annotation Translate(double dx, double dy) =>
        this with { A = new Pt(A.X + dx, A.Y + dy), B = new Pt(B.X + dx, B.Y + dy) };

    // The drag handles stay box-shaped, so a stretched line's ends follow
    // that box's corners proportionally: a diagonal stays a diagonal rather
    // than collapsing onto one of its own points.
    public override Annotation WithBounds(Box bounds)
    {
        var old = Bounds;
        // A flat dimension puts both ends at the new box's left or top edge rather than dividing
        // by zero; a horizontal line keeps zero height.
        Pt Map(Pt p) => new(
            old.W > 0 ? bounds.X + (p.X - old.X) / old.W * bounds.W : bounds.X,
            old.H > 0 ? bounds.Y + (p.Y - old.Y) / old.H * bounds.H : bounds.Y);
        return this with { A = Map(A), B = Map(B) };
    }
}
