/*
 * Three box-based shape records share one pattern. The Box is their only geometry, and Bounds
 * simply mirrors it. Translate returns a copy with the box offset, and WithBounds returns a copy
 * with the box replaced, leaving fill and corner radius untouched.
 */
using System.Text.Json.Serialization;
using Dorverex.Core.Geometry;

namespace Dorverex.Core.Annotations;

/// <summary>A rectangle, optionally filled, optionally rounded.</summary>
public sealed record RectAnnotation : Annotation
{
    public Box Box { get; init; }
    public string? Fill { get; init; }
    public double CornerRadius { get; init; } = 4;

    /// <summary>
    /// Bounds is kept out of JSON because it only echoes Box, so serialized data holds the geometry
    /// once.
    /// </summary>
    [JsonIgnore] public override Box Bounds => Box;
    public override Annotation Translate(double dx, double dy) => this with { Box = Box.Offset(dx, dy) };
    public override Annotation WithBounds(Box bounds) => this with { Box = bounds };
}

/// <summary>An ellipse inscribed in its box, optionally filled.</summary>
public sealed record EllipseAnnotation : Annotation
{
    public Box Box { get; init; }
    public string? Fill { get; init; }
    [JsonIgnore] public override Box Bounds => Box;
    public override Annotation Translate(double dx, double dy) => this with { Box = Box.Offset(dx, dy) };
    public override Annotation WithBounds(Box bounds) => this with { Box = bounds };
}

/// <summary>
/// Highlight: a marker rectangle over a region.
/// </summary>
public sealed record HighlightAnnotation : Annotation
{
    public Box Box { get; init; }
    [JsonIgnore] public override Box Bounds => Box;
    public override Annotation Translate(double dx, double dy) => this with { Box = Box.Offset(dx, dy) };
    public override Annotation WithBounds(Box bounds) => this with { Box = bounds };
}
