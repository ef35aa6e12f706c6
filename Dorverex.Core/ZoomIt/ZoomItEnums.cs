/*
 * Six pen colors and five stroke shapes, each defaulting to its first member.
 */
namespace Dorverex.Core.ZoomIt;

public enum PenColor { Red, Green, Blue, Yellow, Orange, Pink }

public enum StrokeShape { Pen, Line, Rect, Ellipse, Arrow }
