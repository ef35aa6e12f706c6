/*
 * Enum options for blur and text styling, a fixed palette of hex color strings, and a magnifier
 * annotation whose Box is its on-canvas bounds while Source marks the region it enlarges. Moving
 * the magnifier offsets both rectangles together so the zoomed content follows it, but resizing
 * through WithBounds changes only Box, so the source region stays where it was.
 */
using System.Text.Json.Serialization;
using Dorverex.Core.Geometry;

namespace Dorverex.Core.Annotations;

public enum BlurStyle { Pixelate, Blur }

public enum TextAlign { Left, Center, Right }
public enum TextBackground { None, Solid, Outline }

/// <summary>
/// Default palette for annotation colors.
/// </summary>
public static class MarkColors
{
    public const string Red = "#FF3B30";
    public const string Orange = "#FF9500";
    public const string Yellow = "#FFCC00";
    public const string Green = "#34C759";
    public const string Teal = "#00B7C3";
    public const string Blue = "#0A84FF";
    public const string Violet = "#8E5CF7";
    public const string Pink = "#FF2D92";
    public const string White = "#FFFFFF";
    public const string Black = "#000000";

    /// <summary>
    /// The ten palette constants in declaration order, so index 0 is Red and index 9 is Black.
    /// </summary>
    public static readonly IReadOnlyList<string> All =
    [
        Red, Orange, Yellow, Green, Teal, Blue, Violet, Pink, White, Black
    ];
}

/// <summary>
/// Zoom-around-point target (Flameshot's magnifier): the pixels of <see cref="Source"/>
/// are shown enlarged inside <see cref="Box"/>.
/// </summary>
public sealed record MagnifierAnnotation : Annotation
{
    public Box Source { get; init; }
    public Box Box { get; init; }
    public double Factor { get; init; } = 2;

    /// <summary>
    /// Bounds only mirrors Box, so it is left out of the JSON to avoid storing the same rectangle
    /// twice.
    /// </summary>
    [JsonIgnore] public override Box Bounds => Box;

    public override Annotation Translate(double dx, double dy) =>
        this with { Box = Box.Offset(dx, dy), Source = Source.Offset(dx, dy) };

    public override Annotation WithBounds(Box bounds) => this with { Box = bounds };
}
