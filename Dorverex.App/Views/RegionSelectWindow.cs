using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Dorverex.App.Platform.Windows;
using Dorverex.App.Services;
using Dorverex.Core.Capture;
using Dorverex.Core.I18n;
using Dorverex.Core.Skins;

namespace Dorverex.App.Views;

public sealed class RegionSelectWindow : Window
{
    readonly RegionSession _session;
    readonly RegionSurface _surface;
    readonly Border _actions;
    public ScreenInfo Screen { get; }

    public RegionSelectWindow(RegionSession session, ScreenInfo screen, CapturedImage shot)
    {
        _session = session;
        Screen = screen;
        // On macOS the window is sized in Dips regardless of the screen's scale.
        double sc = AppPaths.IsMac ? 1.0 : screen.Scale;

        SystemDecorations = SystemDecorations.None;
        WindowStartupLocation = WindowStartupLocation.Manual;
        ShowInTaskbar = false;
        Topmost = true;
        CanResize = false;
        ShowActivated = true;
        Background = Brushes.Black;

        // Position is in physical pixels while Width and Height are divided by sc into Dips.
        Position = new PixelPoint((int)Math.Round(screen.BoundsPx.X), (int)Math.Round(screen.BoundsPx.Y));
        Width = screen.BoundsPx.W / sc;
        Height = screen.BoundsPx.H / sc;
        Title = "PelnoRio";

        _surface = new RegionSurface(session, screen, ImageCodec.ToAvalonia(shot), sc);
        _surface.BoxChanged += UpdateActions;

        // Action bar (confirm / cancel) — shown once a selection exists.
        var ok = new Button { Content = Loc.T("region.confirm"), Classes = { "accent" }, Height = 32 };
        ok.Click += (_, _) => _surface.Confirm();
        var cancel = new Button { Content = Loc.T("common.cancel"), Height = 32 };
        cancel.Click += (_, _) => session.Cancel();
        _actions = new Border
        {
            Background = new SolidColorBrush(Color.Parse(SkinManager.Current.Overlay), 0.94),
            BorderBrush = new SolidColorBrush(Color.Parse(SkinManager.Current.Stroke), 1),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(SkinManager.Current.Id == SkinId.Aurora ? 22 : 8),
            Padding = new Thickness(6),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            IsVisible = false
        };
        _actions.Child = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Children = { ok, cancel }
        };

        var root = new Panel
        {
            Classes = { "root" },
            Children = { _surface, _actions }
        };
        Content = root;
        SkinManager.Attach(this);

        // Focus goes to the surface only after opening, once the window can take it.
        Opened += (_, _) =>
        {
            Activate();
            Dorverex.App.Platform.Windows.Foreground.Take(this);
            _surface.Focus();
        };
        KeyDown += (_, e) => _surface.HandleKey(e);
        // A press that ends the pick closes this window before its release arrives; the press's
        // pointer capture would outlive the window and swallow the app's next click.
        PointerPressed += (_, e) => { if (session.IsDone) e.Pointer.Capture(null); };
        Deactivated += (_, _) =>
        {
        };
    }

    internal void PreviewSelection(Rect box)
    {
        _surface.Preview(box);
    }

    void UpdateActions()
    {
        Rect? box = _surface.Box;
        // Hidden while dragging, so the bar never follows the pointer mid-drag; it reappears when
        // the surface raises BoxChanged after the drag.
        if (box is null || _surface.Dragging) { _actions.IsVisible = false; return; }
        _actions.IsVisible = true;
        // Measured before layout runs, so DesiredSize is valid in this same call; an infinite size
        // gives the bar its natural width and height. DesiredSize includes the margin of the last
        // placement, which is taken off again.
        _actions.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        double w = _actions.DesiredSize.Width - _actions.Margin.Left, h = _actions.DesiredSize.Height - _actions.Margin.Top;
        // Right-aligns the bar with the selection's right edge, kept 4 Dips inside the window.
        // Clamp throws if max < min, so the window must be at least w + 8 wide.
        double x = Math.Clamp(box.Value.Right - w, 4, Width - w - 4);
        double y = box.Value.Bottom + 8;
        // If the bar would run past the bottom edge it flips above the selection; Max keeps it at
        // least 4 Dips from the top even when the selection touches it.
        if (y + h > Height - 4) y = Math.Max(4, box.Value.Y - h - 8);
        // Placement uses the margin because the bar is aligned top-left in the root panel.
        _actions.Margin = new Thickness(x, y, 0, 0);
    }
}
