using Dorverex.Core.Annotations;
using Dorverex.Core.Geometry;

namespace Dorverex.Tests;

public class DocumentTests
{
    [Fact]
    public void Add_appends_on_top_and_Replace_swaps_in_place_or_appends_an_unknown_id()
    {
        var a = new RectAnnotation { Box = new Box(0, 0, 10, 10) };
        var b = new StepAnnotation { Center = new Pt(5, 5) };
        var doc = Document.Empty(100, 100).Add(a).Add(b);
        Assert.Equal([a.Id, b.Id], doc.Annotations.Select(x => x.Id));

        var moved = a with { Box = new Box(20, 20, 10, 10) };
        var replaced = doc.Replace(moved);
        Assert.Equal([moved, b], replaced.Annotations);
        Assert.Equal(a, doc.Annotations[0]); // the old snapshot is untouched

        var fresh = new RectAnnotation();
        Assert.Equal([moved, b, fresh], replaced.Replace(fresh).Annotations);
    }

    // The document starts with a crop of (10, 10, 20x20) on a 100x80 image.
    [Theory]
    [InlineData(60, 50, -40, -30, 20, 20, 40, 30)]                  // normalized
    [InlineData(-10, -10, 50, 50, 0, 0, 40, 40)]                    // clipped to the image
    [InlineData(10.4, 10.6, 20.2, 20.2, 10, 11, 21, 20)]            // edges rounded
    [InlineData(-5, -5, 200, 200, null, null, null, null)]          // whole image: no crop
    [InlineData(50, 50, 0.3, 10, 10, 10, 20, 20)]                   // under a pixel: ignored
    public void WithCrop_normalizes_clips_and_rounds(double x, double y, double w, double h,
        int? ex, int? ey, int? ew, int? eh)
    {
        var doc = Document.Empty(100, 80).WithCrop(new Box(10, 10, 20, 20));
        var cropped = doc.WithCrop(new Box(x, y, w, h));
        Box? expected = ex is null ? null : new Box(ex.Value, ey!.Value, ew!.Value, eh!.Value);
        Assert.Equal(expected, cropped.Crop);
        Assert.Null(cropped.WithCrop(null).Crop);
    }

    [Fact]
    public void Json_round_trip_keeps_every_annotation_kind_and_the_crop()
    {
        var pen = new PenAnnotation
        {
            Points = [new Pt(1, 2), new Pt(3.5, 4.25), new Pt(10, 0)], Highlight = true, Blur = true,
            Color = MarkColors.Green, Width = 7.5, Opacity = 0.4,
        };
        Annotation[] originals =
        [
            pen,
            new LineAnnotation { A = new Pt(1, 1), B = new Pt(50, 60.5), Arrow = false, Color = MarkColors.Blue },
            new RectAnnotation { Box = new Box(1, 2, 3, 4), Fill = MarkColors.Yellow, CornerRadius = 0 },
            new EllipseAnnotation { Box = new Box(5, 6, 70, 80), Fill = null, Width = 2 },
            new HighlightAnnotation { Box = new Box(0, 0, 20, 10), Opacity = 0.5 },
            new TextAnnotation
            {
                Box = new Box(10, 10, 100, 30), Text = "Hello \"world\"\nő", FontSize = 18, Bold = false,
                Background = TextBackground.Outline, BackgroundColor = MarkColors.White, Align = TextAlign.Right,
            },
            new CalloutAnnotation
            {
                Box = new Box(30, 30, 80, 40), Tail = new Pt(5, 90), Text = "look", FontSize = 14,
                Fill = MarkColors.Black, TextColor = MarkColors.Pink,
            },
            new StepAnnotation { Center = new Pt(40, 40), Number = 7, Size = 24 },
            new BlurAnnotation { Box = new Box(1, 1, 30, 30), Style = BlurStyle.Blur, Strength = 5 },
            new MagnifierAnnotation { Source = new Box(2, 2, 10, 10), Box = new Box(50, 50, 40, 40), Factor = 4 },
        ];
        var doc = new Document(300, 200, [.. originals]).WithCrop(new Box(10, 20, 150, 100));

        var (back, image) = DocumentJson.Deserialize(DocumentJson.Serialize(doc, "shot.png"));

        Assert.Equal("shot.png", image);
        Assert.Equal((300, 200, new Box(10, 20, 150, 100)), (back.Width, back.Height, back.Crop));
        Assert.Equal(originals.Length, back.Annotations.Count);
        var penBack = Assert.IsType<PenAnnotation>(back.Annotations[0]);
        Assert.True(pen.Points.SequenceEqual(penBack.Points));
        Assert.Equal(pen, penBack with { Points = pen.Points });
        Assert.Equal(originals.Skip(1), back.Annotations.Skip(1));
    }
}
