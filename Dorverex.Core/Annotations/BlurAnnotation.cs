/*
 * A blur region is a single box: moving offsets it, resizing replaces it, and Bounds reports it,
 * with Style and Strength (default 12) carried unchanged into each copy.
 */
using System.Text.Json.Serialization;
using Dorverex.Core.Geometry;

namespace Dorverex.Core.Annotations;

/// <summary>
/// Blur/pixelate over a region.
/// </summary>
public sealed record BlurAnnotation : Annotation
{
    public Box Box { get; init; }
    public BlurStyle Style { get; init; }
    public int Strength { get; init; } = 12;

    [JsonIgnore] public override Box Bounds => Box;
    public override Annotation Translate(double dx, double dy) => this with { Box = Box.Offset(dx, dy) };
    public override Annotation WithBounds(Box bounds) => this with { Box = bounds };
}
