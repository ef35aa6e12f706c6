using System.Text.Json.Serialization;

namespace Dorverex.Core.Geometry;

/// <summary>An axis-aligned rectangle: top-left corner plus width and height.</summary>
public readonly record struct Box(double X, double Y, double W, double H)
{
    public static readonly Box Empty = new(0, 0, 0, 0);

    [JsonIgnore] public double Right => X + W;
    [JsonIgnore] public double Bottom => Y + H;
    [JsonIgnore] public Pt Center => new(X + W / 2, Y + H / 2);
    [JsonIgnore] public Pt TopLeft => new(X, Y);
    [JsonIgnore] public Pt TopRight => new(Right, Y);
    [JsonIgnore] public Pt BottomLeft => new(X, Bottom);
    [JsonIgnore] public Pt BottomRight => new(Right, Bottom);

    /// <summary>The box spanned by two corners, in any order.</summary>
    public static Box FromPoints(Pt a, Pt b) =>
        new(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Abs(b.X - a.X), Math.Abs(b.Y - a.Y));

    public static Box FromCenter(Pt center, double w, double h) => new(center.X - w / 2, center.Y - h / 2, w, h);

    public Box Offset(double dx, double dy) => this with { X = X + dx, Y = Y + dy };
    public Box Offset(Pt delta) => Offset(delta.X, delta.Y);

    /// <summary>The same area with a non-negative width and height.</summary>
    public Box Normalized() => FromPoints(TopLeft, BottomRight);

    /// <summary>The overlap of the two boxes; <see cref="Empty"/> when they do not overlap.</summary>
    public Box Intersect(Box other)
    {
        double x = Math.Max(X, other.X), y = Math.Max(Y, other.Y);
        double r = Math.Min(Right, other.Right), b = Math.Min(Bottom, other.Bottom);
        return r > x && b > y ? new Box(x, y, r - x, b - y) : Empty;
    }

    /// <summary>Edges rounded to whole pixels.</summary>
    public Box Round()
    {
        double x = Math.Round(X), y = Math.Round(Y);
        return new Box(x, y, Math.Round(Right) - x, Math.Round(Bottom) - y);
    }

    /// <summary>Grows every edge outward by d; a negative d shrinks it.</summary>
    public Box Inflate(double d) => new(X - d, Y - d, W + 2 * d, H + 2 * d);

    /// <summary>Whether the point lies inside or on the edge.</summary>
    public bool Contains(Pt p) => p.X >= X && p.X <= Right && p.Y >= Y && p.Y <= Bottom;

    /// <summary>At least m wide and high, growing right and down.</summary>
    public Box WithMinSize(double m) => this with { W = Math.Max(W, m), H = Math.Max(H, m) };

    public override string ToString() => $"({X:0.##}, {Y:0.##}, {W:0.##}x{H:0.##})";
}
