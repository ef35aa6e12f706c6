using Dorverex.Core.Geometry;
using Dorverex.Core.ZoomIt;

namespace Dorverex.Tests;

public class ZoomItTests
{
    private static readonly Size2 Screen = new(800, 600);

    [Fact]
    public void ToImage_inverts_the_view() =>
        Assert.Equal(new Pt(200, 120), ZoomMath.ToImage(new ZoomView(2, -100, -40), new Pt(300, 200)));

    [Theory]
    [InlineData(400, 300, -400, -300)]
    [InlineData(-100, 900, 0, -600)]  // pointer off screen: clamped so no band past the image shows
    public void Follow_pans_with_the_pointer_and_keeps_the_image_covering_the_screen(double px, double py, double ox, double oy)
    {
        var view = ZoomMath.Follow(2, new Pt(px, py), Screen);

        Assert.Equal(new ZoomView(2, ox, oy), view);
        var topLeft = ZoomMath.ToImage(view, new Pt(0, 0));
        var bottomRight = ZoomMath.ToImage(view, new Pt(800, 600));
        Assert.True(topLeft.X >= 0 && topLeft.Y >= 0 && bottomRight.X <= 800 && bottomRight.Y <= 600);
    }

    [Theory]
    [InlineData(0, 0)]
    [InlineData(800, 600)]
    public void Follow_shows_the_image_corner_under_a_pointer_at_the_screen_corner(double px, double py)
    {
        var corner = new Pt(px, py);
        Assert.Equal(corner, ZoomMath.ToImage(ZoomMath.Follow(3, corner, Screen), corner));
    }

    [Theory]
    [InlineData(4, 450, 350)]  // the image point under the cursor stays put
    [InlineData(1, 500, 400)]  // back to 1x: clamped to the unzoomed view
    public void Rezoom_keeps_the_image_point_under_the_cursor(double level, double ix, double iy)
    {
        var from = new ZoomView(2, -400, -300);
        var cursor = new Pt(500, 400);
        Assert.Equal(new Pt(450, 350), ZoomMath.ToImage(from, cursor));

        var view = ZoomMath.Rezoom(from, level, cursor, Screen);

        Assert.Equal(level, view.Level);
        Assert.Equal(new Pt(ix, iy), ZoomMath.ToImage(view, cursor));
    }

    [Theory]
    [InlineData(2, 1, 2.5)]
    [InlineData(2, -1, 1.5)]
    [InlineData(8, 1, 8)]        // top end
    [InlineData(1.25, -1, 1.25)] // bottom end
    public void NextLevel_walks_the_steps_and_stops_at_both_ends(double level, int dir, double expected) =>
        Assert.Equal(expected, ZoomMath.NextLevel(level, dir));

    /// <summary>
    /// With min 0, max 10 and step 2: 5 - 2 = 3, 9 + 2 clamps to 10, and 1 - 2 clamps to 0.
    /// </summary>
    [Theory]
    [InlineData(5, -3, 3)]  // only the sign of dir counts
    [InlineData(9, 1, 10)]
    [InlineData(1, -1, 0)]
    public void StepValue_steps_and_clamps(double value, int dir, double expected) =>
        Assert.Equal(expected, ZoomMath.StepValue(value, dir, 0, 10, 2));

    /// <summary>
    /// The length is max(3.5 * width, 12), capped at the line length. The base spans 1.2 * length.
    /// </summary>
    [Theory]
    [InlineData(100, 0, 4, 14)]   // 3.5 x width
    [InlineData(30, 40, 1, 12)]   // at least 12
    [InlineData(5, 0, 4, 5)]      // never longer than the line
    public void ArrowHead_has_its_tip_at_B_and_a_symmetric_base(double bx, double by, double width, double length)
    {
        var b = new Pt(bx, by);
        var (tip, left, right) = ZoomMath.ArrowHead(new Pt(0, 0), b, width);

        Assert.Equal(b, tip);
        var dir = b / b.Length;
        var mid = (left + right) / 2;
        Assert.Equal(0, mid.DistanceTo(b - dir * length), 9);
        Assert.Equal(length * 1.2, left.DistanceTo(right), 9);
        var side = left - right;
        Assert.Equal(0, side.X * dir.X + side.Y * dir.Y, 9); // base perpendicular to the line
    }

    [Theory]
    [InlineData('r', false, PenColor.Red, false, false)]
    [InlineData('y', true, PenColor.Yellow, true, false)]  // Shift: highlighter
    [InlineData('x', false, PenColor.Orange, false, true)] // blur pen keeps the colour
    [InlineData('z', false, null, false, false)]
    public void PenKeys_ForKey_picks_colour_highlighter_or_blur(char key, bool shift, PenColor? color, bool highlight, bool blur)
    {
        var current = new PenState(PenColor.Orange, Highlight: true, Blur: true);
        PenState? expected = color is { } c ? new PenState(c, highlight, blur) : null;
        Assert.Equal(expected, PenKeys.ForKey(key, shift, current));
    }

    [Theory]
    [InlineData(false, false, false, StrokeShape.Pen)]
    [InlineData(true, false, false, StrokeShape.Line)]
    [InlineData(false, true, true, StrokeShape.Rect)]
    [InlineData(false, false, true, StrokeShape.Ellipse)]
    [InlineData(true, true, false, StrokeShape.Arrow)]
    public void PenKeys_ShapeFor_maps_the_modifiers(bool shift, bool ctrl, bool tab, StrokeShape shape) =>
        Assert.Equal(shape, PenKeys.ShapeFor(shift, ctrl, tab));
}
