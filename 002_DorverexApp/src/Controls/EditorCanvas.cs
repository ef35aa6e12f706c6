// SKELETON: the editor issue fills this in.
using Avalonia;
using Avalonia.Controls;
using Dorverex.App.ViewModels;
using Dorverex.Core.Geometry;

namespace Dorverex.App.Controls;

public sealed class EditorCanvas : Control
{
    public EditorViewModel? ViewModel { get; set; }
    public double Zoom { get; private set; } = 1;
    public Rect ToView(Box b) => new(b.X * Zoom, b.Y * Zoom, b.W * Zoom, b.H * Zoom);
}
