using Dorverex.Core.Annotations;
using Dorverex.Core.Geometry;

namespace Dorverex.Core.ZoomIt;

/// <summary>How the shot is shown: screen = image × Level + (Ox, Oy), all in image pixels.</summary>
public readonly record struct ZoomView(double Level, double Ox, double Oy)
{
    public static readonly ZoomView Identity = new(1, 0, 0);
}

/// <summary>A width and height in image pixels.</summary>
public readonly record struct Size2(double W, double H);

/// <summary>The pure arithmetic of the ZoomIt overlay.</summary>
public static class ZoomMath
{
    /// <summary>The zoom steps the wheel and the arrow keys walk through.</summary>
    public static readonly IReadOnlyList<double> Levels = [1.25, 1.5, 2, 2.5, 3, 4, 5, 6, 8];

    /// <summary>Ease-out cubic on 0..1: fast start, gentle landing.</summary>
    public static double Ease(double t)
    {
        t = Math.Clamp(t, 0, 1);
        return 1 - Math.Pow(1 - t, 3);
    }

    /// <summary>
    /// The view at <paramref name="level"/> that pans with the pointer: the image point under the
    /// pointer is the one at the same place unzoomed, so the screen's edges reach the image's edges.
    /// </summary>
    public static ZoomView Follow(double level, Pt pointer, Size2 size) =>
        Clamp(new ZoomView(level, -pointer.X * (level - 1), -pointer.Y * (level - 1)), size);

    /// <summary>The view at <paramref name="level"/> that keeps the image point under the cursor in place.</summary>
    public static ZoomView Rezoom(ZoomView from, double level, Pt cursor, Size2 size)
    {
        var img = ToImage(from, cursor);
        return Clamp(new ZoomView(level, cursor.X - img.X * level, cursor.Y - img.Y * level), size);
    }

    /// <summary>The next step up (dir &gt; 0) or down; the same level at either end.</summary>
    public static double NextLevel(double level, int dir) => dir > 0
        ? Levels.Where(l => l > level + 1e-9).DefaultIfEmpty(level).First()
        : Levels.Where(l => l < level - 1e-9).DefaultIfEmpty(level).Last();

    /// <summary>One step of <paramref name="step"/> in the direction's sign, kept within min..max.</summary>
    public static double StepValue(double value, int dir, double min, double max, double step) =>
        Math.Clamp(value + Math.Sign(dir) * step, min, max);

    /// <summary>The image point shown at a screen point.</summary>
    public static Pt ToImage(ZoomView view, Pt screen) =>
        new((screen.X - view.Ox) / view.Level, (screen.Y - view.Oy) / view.Level);

    /// <summary>The arrowhead at B of the line A→B: its tip and the two back corners.</summary>
    public static (Pt Tip, Pt Left, Pt Right) ArrowHead(Pt a, Pt b, double width)
    {
        var d = b - a;
        var len = d.Length;
        var dir = len > 0 ? d / len : new Pt(1, 0);
        // The head grows with the stroke but never reaches back past the line's start.
        var length = Math.Max(12, width * 3.5);
        if (len > 0) length = Math.Min(length, len);
        var half = length * 0.6;
        var back = b - dir * length;
        var normal = new Pt(-dir.Y, dir.X);
        return (b, back + normal * half, back - normal * half);
    }

    /// <summary>Keeps a zoomed view covering the screen: no empty band past the image's edges.</summary>
    private static ZoomView Clamp(ZoomView v, Size2 size) => v with
    {
        Ox = Math.Clamp(v.Ox, Math.Min(0, size.W * (1 - v.Level)), 0),
        Oy = Math.Clamp(v.Oy, Math.Min(0, size.H * (1 - v.Level)), 0),
    };
}

/// <summary>The ZoomIt pen: a colour, or the highlighter in that colour, or the blur pen.</summary>
public readonly record struct PenState(PenColor Color, bool Highlight, bool Blur)
{
    public static readonly PenState Default = new(PenColor.Red, false, false);

    public string Hex => Color switch
    {
        PenColor.Green => MarkColors.Green,
        PenColor.Blue => MarkColors.Blue,
        PenColor.Yellow => MarkColors.Yellow,
        PenColor.Orange => MarkColors.Orange,
        PenColor.Pink => MarkColors.Pink,
        _ => MarkColors.Red,
    };
}

/// <summary>The draw-mode keys of zoomit.hint.draw.</summary>
public static class PenKeys
{
    /// <summary>
    /// R G B Y O P pick a colour, with Shift the highlighter in it; X the blur pen. Null for any
    /// other key.
    /// </summary>
    public static PenState? ForKey(char key, bool shift, PenState current)
    {
        PenColor? color = char.ToUpperInvariant(key) switch
        {
            'R' => PenColor.Red,
            'G' => PenColor.Green,
            'B' => PenColor.Blue,
            'Y' => PenColor.Yellow,
            'O' => PenColor.Orange,
            'P' => PenColor.Pink,
            _ => null,
        };
        if (color is { } c) return new PenState(c, shift, false);
        return char.ToUpperInvariant(key) == 'X' ? current with { Highlight = false, Blur = true } : null;
    }

    /// <summary>Shift a line, Ctrl a rectangle, Tab an ellipse, Ctrl+Shift an arrow, else freehand.</summary>
    public static StrokeShape ShapeFor(bool shift, bool ctrl, bool tab) => (shift, ctrl) switch
    {
        (true, true) => StrokeShape.Arrow,
        (false, true) => StrokeShape.Rect,
        (true, false) => StrokeShape.Line,
        _ => tab ? StrokeShape.Ellipse : StrokeShape.Pen,
    };
}
