// SKELETON: the ZoomIt issue fills this in.
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Dorverex.App.Controls;

public sealed class LedDigits : Control
{
    public static readonly StyledProperty<IBrush?> ForegroundProperty =
        AvaloniaProperty.Register<LedDigits, IBrush?>(nameof(Foreground));
    public double Size { get; set; }
    public string Text { get; set; } = "";
    public IBrush? Foreground { get => GetValue(ForegroundProperty); set => SetValue(ForegroundProperty, value); }
}
