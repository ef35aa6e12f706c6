using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Dorverex.App.Controls;

/// <summary>
/// A clock face such as "05:00" drawn as seven-segment LEDs: each digit lights its segments in
/// <see cref="Foreground"/> over dim unlit ones, and ':' is two dots.
/// </summary>
public sealed class LedDigits : Control
{
    public static readonly StyledProperty<IBrush?> ForegroundProperty =
        AvaloniaProperty.Register<LedDigits, IBrush?>(nameof(Foreground));

    /// <summary>The height of a digit in DIPs.</summary>
    public static readonly StyledProperty<double> SizeProperty =
        AvaloniaProperty.Register<LedDigits, double>(nameof(Size), 48);

    public static readonly StyledProperty<string> TextProperty =
        AvaloniaProperty.Register<LedDigits, string>(nameof(Text), "");

    // Proportions of the digit height: cell widths, the gap between cells and the bar thickness.
    private const double DigitWidth = 0.55, ColonWidth = 0.25, Gap = 0.12, Bar = 0.11;
    // Unlit segments stay faintly visible, as on a real LED panel.
    private const double OffOpacity = 0.12;

    // Segments a..g per digit as bits: a top, b top right, c bottom right, d bottom,
    // e bottom left, f top left, g middle.
    private static readonly int[] Masks =
    [
        0b0111111, 0b0000110, 0b1011011, 0b1001111, 0b1100110,
        0b1101101, 0b1111101, 0b0000111, 0b1111111, 0b1101111,
    ];

    static LedDigits()
    {
        AffectsMeasure<LedDigits>(SizeProperty, TextProperty);
        AffectsRender<LedDigits>(SizeProperty, TextProperty, ForegroundProperty);
    }

    public double Size { get => GetValue(SizeProperty); set => SetValue(SizeProperty, value); }
    public string Text { get => GetValue(TextProperty); set => SetValue(TextProperty, value); }
    public IBrush? Foreground { get => GetValue(ForegroundProperty); set => SetValue(ForegroundProperty, value); }

    private static double CellWidth(char c) => c == ':' ? ColonWidth : DigitWidth;

    protected override Size MeasureOverride(Size availableSize)
    {
        var text = Text ?? "";
        if (text.Length == 0) return default;
        var width = text.Sum(CellWidth) + Gap * (text.Length - 1);
        return new Size(width * Size, Size);
    }

    public override void Render(DrawingContext ctx)
    {
        var text = Text ?? "";
        var h = Size;
        var brush = Foreground ?? Brushes.White;
        var x = 0.0;
        foreach (var c in text)
        {
            if (c == ':')
            {
                // Two square dots at a third and two thirds of the height, centred in the cell.
                var t = Bar * h;
                var cx = x + ColonWidth * h / 2;
                ctx.FillRectangle(brush, new Rect(cx - t / 2, h * 0.33 - t / 2, t, t));
                ctx.FillRectangle(brush, new Rect(cx - t / 2, h * 0.67 - t / 2, t, t));
            }
            else
            {
                // Anything but a digit shows an unlit cell.
                var mask = c is >= '0' and <= '9' ? Masks[c - '0'] : 0;
                DrawDigit(ctx, brush, x, h, mask);
            }
            x += (CellWidth(c) + Gap) * h;
        }
    }

    private static void DrawDigit(DrawingContext ctx, IBrush brush, double x, double h, int mask)
    {
        var w = DigitWidth * h;
        var t = Bar * h;
        var left = x + t / 2;
        var right = x + w - t / 2;
        double top = t / 2, mid = h / 2, bottom = h - t / 2;
        var segments = new[]
        {
            Horizontal(left, right, top, t),       // a
            Vertical(right, top, mid, t),          // b
            Vertical(right, mid, bottom, t),       // c
            Horizontal(left, right, bottom, t),    // d
            Vertical(left, mid, bottom, t),        // e
            Vertical(left, top, mid, t),           // f
            Horizontal(left, right, mid, t),       // g
        };
        for (var i = 0; i < segments.Length; i++)
        {
            if ((mask & (1 << i)) != 0)
            {
                ctx.DrawGeometry(brush, null, segments[i]);
            }
            else
            {
                using (ctx.PushOpacity(OffOpacity))
                    ctx.DrawGeometry(brush, null, segments[i]);
            }
        }
    }

    // A bar with pointed ends, so neighbouring segments meet at a bevel with a hairline gap.
    private static Geometry Horizontal(double x0, double x1, double y, double t)
    {
        var g = t * 0.15;
        return Polygon(new(x0 + g, y), new(x0 + g + t / 2, y - t / 2), new(x1 - g - t / 2, y - t / 2),
            new(x1 - g, y), new(x1 - g - t / 2, y + t / 2), new(x0 + g + t / 2, y + t / 2));
    }

    private static Geometry Vertical(double x, double y0, double y1, double t)
    {
        var g = t * 0.15;
        return Polygon(new(x, y0 + g), new(x + t / 2, y0 + g + t / 2), new(x + t / 2, y1 - g - t / 2),
            new(x, y1 - g), new(x - t / 2, y1 - g - t / 2), new(x - t / 2, y0 + g + t / 2));
    }

    private static Geometry Polygon(params Point[] points)
    {
        var geometry = new StreamGeometry();
        using var c = geometry.Open();
        c.BeginFigure(points[0], isFilled: true);
        for (var i = 1; i < points.Length; i++) c.LineTo(points[i]);
        c.EndFigure(isClosed: true);
        return geometry;
    }
}
