using Dorverex.Core.Annotations;
using Dorverex.Core.Geometry;

namespace Dorverex.Tests;

public class HitTestTests
{
    private const double Tol = 3; // with Width 4 the stroke band reaches 5 px either side of the edge

    [Theory]
    [InlineData(200, 100, 204.9, 50, true)] // just outside, inside the band
    [InlineData(200, 100, 100, 50, false)]  // interior of a big hollow rect
    [InlineData(200, 100, 210, 50, false)]  // beyond the band
    [InlineData(20, 20, 10, 10, true)]      // a tiny rect is picked by its interior
    public void Hollow_rect_hits_on_its_stroke_only(double w, double h, double px, double py, bool hit) =>
        Assert.Equal(hit, HitTest.Hits(new RectAnnotation { Box = new Box(0, 0, w, h), Width = 4 }, new Pt(px, py), Tol));

    [Fact]
    public void Filled_rect_hits_its_interior() =>
        Assert.True(HitTest.Hits(new RectAnnotation { Box = new Box(0, 0, 200, 100), Fill = "#000000" }, new Pt(100, 50), Tol));

    [Theory]
    [InlineData(50, 5, true)]
    [InlineData(104, 4, false)]  // distance to the endpoint √32 > 5
    public void Line_hits_within_tolerance_plus_half_width_of_the_segment(double px, double py, bool hit) =>
        Assert.Equal(hit, HitTest.Hits(new LineAnnotation { A = new Pt(0, 0), B = new Pt(100, 0), Width = 4 }, new Pt(px, py), Tol));

    [Fact]
    public void TopmostAt_picks_the_last_drawn_of_overlapping_marks()
    {
        var bottom = new RectAnnotation { Box = new Box(0, 0, 100, 100), Fill = "#000000" };
        var top = new RectAnnotation { Box = new Box(50, 50, 100, 100), Fill = "#FFFFFF" };
        var doc = Document.Empty(300, 300).Add(bottom).Add(top);

        Assert.Same(top, doc.TopmostAt(new Pt(75, 75), Tol));
        Assert.Same(bottom, doc.TopmostAt(new Pt(20, 20), Tol));
        Assert.Null(doc.TopmostAt(new Pt(250, 20), Tol));
        Assert.Same(bottom, doc.BringToFront(bottom.Id).TopmostAt(new Pt(75, 75), Tol));
    }

    // Base box: (0, 0, 200x100).
    [Theory]
    [InlineData(Handle.NW, 10, 10, false, 10, 10, 190, 90)]
    [InlineData(Handle.E, 30, 99, false, 0, 0, 230, 100)]          // an edge handle moves one side only
    [InlineData(Handle.SE, -250, -150, false, -50, -50, 50, 50)]   // dragged past the opposite corner: flipped
    [InlineData(Handle.SE, -50, -10, true, 0, 0, 180, 90)]         // aspect 2:1 kept, the larger side wins
    [InlineData(Handle.NW, 50, 10, true, 20, 10, 180, 90)]         // aspect kept, the far corner stays put
    [InlineData(Handle.SE, -200, -100, false, 0, 0, 2, 2)]         // collapsed: minimum size
    [InlineData(Handle.Move, 5, -5, false, 5, -5, 200, 100)]
    public void Drag_resizes_or_moves_the_box(Handle handle, double dx, double dy, bool keepAspect,
        double x, double y, double w, double h)
    {
        var original = new RectAnnotation { Box = new Box(0, 0, 200, 100) };
        var dragged = HitTest.Drag(original, handle, new Pt(dx, dy), keepAspect);
        Assert.Equal(new Box(x, y, w, h), dragged.Bounds);
        Assert.Equal(original.Id, dragged.Id);
    }

    [Fact]
    public void Drag_of_a_line_endpoint_moves_only_that_end()
    {
        var line = new LineAnnotation { A = new Pt(0, 0), B = new Pt(10, 10) };
        var a = Assert.IsType<LineAnnotation>(HitTest.Drag(line, Handle.A, new Pt(5, -5)));
        var b = Assert.IsType<LineAnnotation>(HitTest.Drag(line, Handle.B, new Pt(5, -5)));
        Assert.Equal((new Pt(5, -5), new Pt(10, 10)), (a.A, a.B));
        Assert.Equal((new Pt(0, 0), new Pt(15, 5)), (b.A, b.B));
        Assert.Equal(Handle.B, HitTest.HandleAt(line, new Pt(11, 9), HitTest.HandleRadius));
    }
}
