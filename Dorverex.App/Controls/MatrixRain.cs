using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using Dorverex.App.Services;
using Dorverex.Core.Skins;

namespace Dorverex.App.Controls;

/// <summary>
/// Falling glyph columns behind a window's content, drawn only while the matrix skin is active.
/// </summary>
public sealed class MatrixRain : Control
{
    public static readonly StyledProperty<double> RainOpacityProperty =
        AvaloniaProperty.Register<MatrixRain, double>(nameof(RainOpacity), 0.2);

    private const double Cell = 16;
    private const string Glyphs = "01ｱｲｳｴｵｶｷｸｹｺｻｼｽｾｿﾀﾁﾂﾃﾄ0123456789";
    private readonly DispatcherTimer _timer;
    private readonly Random _random = new();
    private double[] _heads = [];

    public MatrixRain()
    {
        IsHitTestVisible = false;
        // Not the constructor that takes the callback: that one starts the timer before any skin is known.
        _timer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(80) };
        _timer.Tick += (_, _) => Step();
        AttachedToVisualTree += (_, _) => { SkinManager.Changed += OnSkinChanged; OnSkinChanged(); };
        DetachedFromVisualTree += (_, _) => { SkinManager.Changed -= OnSkinChanged; _timer.Stop(); };
    }

    public double RainOpacity
    {
        get => GetValue(RainOpacityProperty);
        set => SetValue(RainOpacityProperty, value);
    }

    private static bool Active => SkinManager.Current.Id == SkinId.Matrix;

    private void OnSkinChanged()
    {
        if (Active) _timer.Start();
        else _timer.Stop();
        InvalidateVisual();
    }

    private void Step()
    {
        var columns = (int)(Bounds.Width / Cell) + 1;
        if (_heads.Length != columns)
            _heads = Enumerable.Range(0, columns).Select(_ => -_random.NextDouble() * Bounds.Height).ToArray();
        for (var i = 0; i < _heads.Length; i++)
        {
            _heads[i] += Cell * (0.5 + _random.NextDouble());
            // A column that left the bottom starts again somewhere above the top.
            if (_heads[i] - Cell * 12 > Bounds.Height) _heads[i] = -_random.NextDouble() * Bounds.Height / 2;
        }
        InvalidateVisual();
    }

    public override void Render(DrawingContext context)
    {
        if (!Active) return;
        var color = Color.Parse(SkinManager.Current.Accent);
        var face = new Typeface(FontFamily.Parse(SkinManager.Current.FontFamily));
        using var _ = context.PushOpacity(RainOpacity);
        for (var i = 0; i < _heads.Length; i++)
        {
            // The head is brightest; the twelve glyphs of its trail fade out above it.
            for (var k = 0; k < 12; k++)
            {
                var y = _heads[i] - k * Cell;
                if (y < -Cell || y > Bounds.Height) continue;
                var glyph = Glyphs[(int)((i * 7 + y / Cell) % Glyphs.Length + Glyphs.Length) % Glyphs.Length].ToString();
                var brush = new SolidColorBrush(color, 1 - k / 12.0);
                var text = new FormattedText(glyph, System.Globalization.CultureInfo.InvariantCulture,
                    FlowDirection.LeftToRight, face, Cell - 2, brush);
                context.DrawText(text, new Point(i * Cell, y));
            }
        }
    }
}
