/*
 * Defines an immutable 2D vector value with component-wise addition and subtraction, scaling,
 * Euclidean length and distance, rounding, and short text output.
 */
namespace Dorverex.Core.Geometry;

/// <summary>A 2D point or size.</summary>
public readonly record struct Pt(double X, double Y)
{
    public static readonly Pt Zero = new(0, 0);

    public static Pt operator +(Pt a, Pt b) => new(a.X + b.X, a.Y + b.Y);
    public static Pt operator -(Pt a, Pt b) => new(a.X - b.X, a.Y - b.Y);
    public static Pt operator *(Pt a, double k) => new(a.X * k, a.Y * k);
    public static Pt operator /(Pt a, double k) => new(a.X / k, a.Y / k);

    /// <summary>
    /// Euclidean length: for (3, 4) the squares sum to 25, giving 5.
    /// </summary>
    public double Length => System.Math.Sqrt(X * X + Y * Y);
    public double DistanceTo(Pt other) => (this - other).Length;

    /// <summary>Both coordinates rounded to the nearest whole value.</summary>
    public Pt Round() => new(System.Math.Round(X), System.Math.Round(Y));

    /// <summary>
    /// Shows at most two decimals and drops trailing zeros, so (1.234, 5) prints as (1.23, 5).
    /// </summary>
    public override string ToString() => $"({X:0.##}, {Y:0.##})";
}
