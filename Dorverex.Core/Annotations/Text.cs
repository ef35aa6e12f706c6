/*
 * Text boxes and callouts hold a Box plus text settings and report HasText. The step badge keeps a
 * center and a size and rebuilds its bounds from them. Every move or resize returns a new copy
 * through a with-expression instead of changing the record.
 */
using System.Text.Json.Serialization;
using Dorverex.Core.Geometry;

namespace Dorverex.Core.Annotations;

/// <summary>Free text with optional background pill.</summary>
public sealed record TextAnnotation : Annotation
{
    public Box Box { get; init; }
    public string Text { get; init; } = "";
    public double FontSize { get; init; } = 24;
    public bool Bold { get; init; } = true;
    public TextBackground Background { get; init; }
    public string? BackgroundColor { get; init; } = "#1A1A20";
    public TextAlign Align { get; init; }

    [JsonIgnore] public override Box Bounds => Box;
    [JsonIgnore] public override bool HasText => true;

    public override Annotation Translate(double dx, double dy) => this with { Box = Box.Offset(dx, dy) };
    public override Annotation WithBounds(Box bounds) => this with { Box = bounds };
}

/// <summary>
/// Speech balloon: a rounded body with a tail pointing at a spot on the canvas. The body is
/// the transformable box; the tail is the handle you drag.
/// </summary>
public sealed record CalloutAnnotation : Annotation
{
    public Box Box { get; init; }
    public Pt Tail { get; init; }
    public string Text { get; init; } = "";
    public double FontSize { get; init; } = 20;
    public string? Fill { get; init; } = MarkColors.White;
    public string? TextColor { get; init; } = "#1B1B22";

    [JsonIgnore] public override Box Bounds => Box;
    [JsonIgnore] public override bool HasText => true;

    /// <summary>
    /// The tail moves with the body here. WithBounds below leaves Tail unchanged, so resizing the
    /// body keeps the tail pointing at the same canvas spot.
    /// </summary>
    public override Annotation Translate(double dx, double dy) =>
        this with { Box = Box.Offset(dx, dy), Tail = new(Tail.X + dx, Tail.Y + dy) };
    public override Annotation WithBounds(Box bounds) => this with { Box = bounds };
}

/// <summary>Numbered badge (counter tool).</summary>
public sealed record StepAnnotation : Annotation
{
    public Pt Center { get; init; }
    public int Number { get; init; } = 1;
    public double Size { get; init; } = 36;

    /// <summary>
    /// Bounds is derived, not stored: it is a Size-by-Size box centered on Center, which is why it
    /// is excluded from JSON.
    /// </summary>
    [JsonIgnore] public override Box Bounds => Box.FromCenter(Center, Size, Size);
    [JsonIgnore] public override bool Resizable => false;

    public override Annotation Translate(double dx, double dy) =>
        this with { Center = new(Center.X + dx, Center.Y + dy) };

    /// <summary>
    /// Fitting the badge to a box centers it there and takes the shorter side, floored at 12. A 50
    /// by 30 box gives Size 30, and an 8 by 40 box gives 12.
    /// </summary>
    public override Annotation WithBounds(Box bounds) => this with
    {
        Center = bounds.Center,
        Size = Math.Max(12, Math.Min(bounds.W, bounds.H)),
    };
}
