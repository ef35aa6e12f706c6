/*
 * Shows a captured screen bitmap and lets the user either draw, move and resize a rectangle or, in
 * window mode, pick the top-level window under the pointer, then reports the choice to the shared
 * RegionSession. The pointer handlers and HandleKey change the box mostly through SetBox, which
 * clamps it, raises BoxChanged and requests a redraw. Render reads the box, drag state, pointer
 * position and hovered window to paint the scrim, frame, handles, size label and loupe. Results
 * leave through ToPx, which maps logical coordinates relative to this screen into global physical
 * pixels.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Immutable;
using Dorverex.App.Services;
using Dorverex.Core.Capture;
using Dorverex.Core.Geometry;
using Dorverex.Core.I18n;

namespace Dorverex.App.Views;

/// <summary>
/// 区域选择画布：抓屏缩略图 + 半透明蒙层 + 框选框 + 放大镜；
/// window 模式下是整窗枪（命中项高亮，单击确认）。
/// 公开 <see cref="Box"/>（当前框，逻辑坐标，相对本屏左上角）供操作栏读，
/// 以及 <see cref="Preview"/> 供直接设框预览（不退出选择）。
/// 坐标契约：拿到的整数框 = 逻辑坐标 × UnitsPerLogical，取整。
/// </summary>
internal sealed class RegionSurface : Control
{
    /// <summary>
    /// New grows a box from the press point, Move shifts the box captured at press, and Resize
    /// moves the edges named by _handle.
    /// </summary>
    private enum Drag { None, New, Move, Resize }
    /// <summary>
    /// Minimum width and height in logical units; smaller boxes are not confirmed and are dropped
    /// after a New drag.
    /// </summary>
    private const double MinSize = 4;
    /// <summary>
    /// HandlePos and the resize step only test whether a name contains n, s, e or w, so "n" moves
    /// just the top edge and "se" moves the right and bottom edges.
    /// </summary>
    private static readonly string[] Handles = { "nw", "n", "ne", "e", "se", "s", "sw", "w" };

    private readonly RegionSession _session;
    private readonly ScreenInfo _screen;
    private readonly Bitmap _shot;
    private readonly double _unitsPerLogical;
    /// <summary>
    /// Built once in the constructor in session.Windows order, without windows whose converted
    /// width or height is not positive; the hover lookup takes the first containing rectangle, so
    /// list order decides between overlapping windows.
    /// </summary>
    private readonly List<(WindowInfo W, Rect R)> _windows;
    private Rect? _box;
    private Drag _drag = Drag.None;
    /// <summary>
    /// Press-time snapshots: Move and Resize apply the total pointer offset from _dragStart to
    /// _boxStart rather than adding per-move deltas.
    /// </summary>
    private Point _dragStart;
    private Rect _boxStart;
    private string _handle = "";
    /// <summary>
    /// Last pointer position, used by the crosshair and loupe.
    /// </summary>
    private Point _pointer;
    private bool _pointerInside;
    private (WindowInfo W, Rect R)? _hover;

    /// <summary>框变了（拖完/键盘微调/顶层判定）——操作栏的显示与位置靠这个。</summary>
    public event Action? BoxChanged;

    public RegionSurface(RegionSession session, ScreenInfo screen, Bitmap shot, double unitsPerLogical)
    {
        _session = session;
        _screen = screen;
        _shot = shot;
        _unitsPerLogical = unitsPerLogical;
        Focusable = true;
        Cursor = new Cursor(session.WindowMode ? StandardCursorType.Hand : StandardCursorType.Cross);
        // 顶层窗口命中表：全局物理坐标 → 相对本屏逻辑坐标。
        _windows = session.Windows
            .Select(w => (w, new Rect(
                (w.BoundsPx.X - screen.BoundsPx.X) / unitsPerLogical,
                (w.BoundsPx.Y - screen.BoundsPx.Y) / unitsPerLogical,
                w.BoundsPx.W / unitsPerLogical,
                w.BoundsPx.H / unitsPerLogical)))
            .Where(x => x.Item2.Width > 0 && x.Item2.Height > 0)
            .ToList();
    }

    /// <summary>当前框（逻辑坐标，相对本屏左上角）。null = 还没框。</summary>
    public Rect? Box => _box;

    /// <summary>预览：直接设框，不退出选择。</summary>
    internal void Preview(Rect box)
    {
        // Unlike SetBox, the box is stored exactly as given, without clamping to the control
        // bounds.
        _box = box;
        BoxChanged?.Invoke();
        InvalidateVisual();
    }

    /// <summary>是否正在拖动（新建/移动/拖角）。</summary>
    public bool Dragging => _drag != Drag.None;

    /// <summary>
    /// Example: screen origin X 1920 and 1.5 units per logical unit turn logical X 100, width 200
    /// into physical X 2070, width 300.
    /// </summary>
    private Box ToPx(Rect r) => new(
        _screen.BoundsPx.X + r.X * _unitsPerLogical,
        _screen.BoundsPx.Y + r.Y * _unitsPerLogical,
        r.Width * _unitsPerLogical,
        r.Height * _unitsPerLogical);

    /// <summary>确认当前框（回车）。选择结束后忽略。</summary>
    public void Confirm()
    {
        // Repeated Enter or double clicks after the session has finished do nothing here.
        if (_session.IsDone) return;
        // A box below MinSize on either side is ignored and the session stays open.
        if (_box is { } b && b.Width >= MinSize && b.Height >= MinSize)
            _session.Complete(new RegionPick(_screen, ToPx(b).Round()));
    }

    /// <summary>空格或 Ctrl+Shift+F：把这块屏幕整个发出去。</summary>
    private void ConfirmScreen() =>
        _session.Complete(new RegionPick(_screen, _screen.BoundsPx));

    /// <summary>键盘：Esc 取消、回车确认、方向键微调。</summary>
    public void HandleKey(KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Escape:
                _session.Cancel();
                break;
            case Key.Enter:
                // With a hovered window, Enter picks that window and passes null for the
                // rectangle; otherwise it confirms the drawn box.
                if (_session.WindowMode && _hover is { } h)
                    _session.Complete(new RegionPick(_screen, null, h.W));
                else
                    Confirm();
                break;
            case Key.Space:
            // HasFlag with the combined flags needs both Control and Shift held; extra modifiers
            // do not stop the match.
            case Key.F when e.KeyModifiers.HasFlag(KeyModifiers.Control | KeyModifiers.Shift):
                ConfirmScreen();
                break;
            // Arrow keys act only when a box exists; otherwise they fall through unhandled by any
            // case.
            case Key.Left or Key.Right or Key.Up or Key.Down when _box is { } cur:
                int step = e.KeyModifiers.HasFlag(KeyModifiers.Shift) ? 10 : 1;
                var d = e.Key switch
                {
                    Key.Left => new Vector(-step, 0),
                    Key.Right => new Vector(step, 0),
                    Key.Up => new Vector(0, -step),
                    _ => new Vector(0, step),
                };
                // SetBox clamps the moved box, so nudging at an edge stops there instead of
                // shrinking the box.
                SetBox(cur.Translate(d));
                break;
        }
        // Every key is marked handled, including ones no case matched.
        e.Handled = true;
    }

    private void SetBox(Rect? box)
    {
        _box = box is { } b ? ClampToBounds(b) : null;
        BoxChanged?.Invoke();
        InvalidateVisual();
    }

    private Rect ClampToBounds(Rect r)
    {
        // 框可以覆盖整个屏幕；位置夹到边界内。
        double x = Math.Clamp(r.X, 0, Math.Max(0, Bounds.Width - r.Width));
        // Example: control width 1920, box width 300 at X 1700 clamps X to 1620; a box wider than
        // the control gets an upper limit of 0, so X becomes 0.
        double y = Math.Clamp(r.Y, 0, Math.Max(0, Bounds.Height - r.Height));
        // Width and height are capped to the control size after the position is clamped.
        return new Rect(x, y, Math.Min(r.Width, Bounds.Width), Math.Min(r.Height, Bounds.Height));
    }

    private static Point HandlePos(Rect b, string h)
    {
        // Corner handles sit on both edges; middle handles sit at the centre of the other axis.
        double x = h.Contains('w') ? b.X : h.Contains('e') ? b.Right : b.Center.X;
        double y = h.Contains('n') ? b.Y : h.Contains('s') ? b.Bottom : b.Center.Y;
        return new Point(x, y);
    }

    private string HandleAt(Point p)
    {
        if (_box is not { } b) return "";
        foreach (var h in Handles)
            if (Point.Distance(HandlePos(b, h), p) <= 9) return h;
        return "";
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        Focus();
        var props = e.GetCurrentPoint(this).Properties;
        // The first right click clears an existing box; a right click with no box cancels the
        // session.
        if (props.IsRightButtonPressed)
        {
            if (_box is not null) SetBox(null);
            else _session.Cancel();
            return;
        }
        if (!props.IsLeftButtonPressed) return;
        var p = e.GetCurrentPoint(this).Position;

        // In window mode a left click only picks the hovered window; there is no capture or drag.
        if (_session.WindowMode)
        {
            if (_hover is { } h)
                _session.Complete(new RegionPick(_screen, null, h.W));
            return;
        }

        // Capture keeps move and release events coming here when the pointer leaves the control
        // mid-drag.
        e.Pointer.Capture(this);
        _dragStart = p;
        string handle = HandleAt(p);
        // Handles are checked before the inside test, so pressing a handle resizes rather than
        // moves.
        if (handle.Length > 0 && _box is { } cur)
        {
            _drag = Drag.Resize;
            _handle = handle;
            _boxStart = cur;
        }
        else if (_box is { } b && b.Contains(p))
        {
            if (e.ClickCount == 2) { Confirm(); return; }
            _drag = Drag.Move;
            _boxStart = b;
        }
        else
        {
            _drag = Drag.New;
            // Starts from a zero-size box at the press point; SetBox raises BoxChanged too, so it
            // fires twice on this path.
            SetBox(new Rect(p, new Size(0, 0)));
        }
        BoxChanged?.Invoke();
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        var p = e.GetPosition(this);
        _pointer = p;
        _pointerInside = true;

        if (_session.WindowMode)
        {
            // 没命中给 null，InvalidateVisual 才能把高亮清掉。
            var hover = _windows.FirstOrDefault(w => w.R.Contains(p));
            // Tuples compare by value; with no hit, FirstOrDefault returns the default tuple whose
            // W is null, which becomes a null hover.
            if (!Equals(hover, _hover))
            {
                _hover = hover.W is null ? null : hover;
                InvalidateVisual();
            }
            return;
        }

        switch (_drag)
        {
            case Drag.New:
                // Normalize lets the drag go up or left of the start point, and the intersection
                // keeps the box inside the control.
                SetBox(new Rect(_dragStart, p).Normalize().Intersect(new Rect(Bounds.Size)));
                break;
            case Drag.Move:
                SetBox(_boxStart.Translate(p - _dragStart));
                break;
            case Drag.Resize:
                // Example: handle "se", start box (100,100,200,100) and offset (30,-20) give right
                // 330, bottom 180, so box (100,100,230,80); crossing the opposite edge flips
                // through Normalize.
                var d = p - _dragStart;
                double x = _boxStart.X, y = _boxStart.Y, right = _boxStart.Right, bottom = _boxStart.Bottom;
                if (_handle.Contains('w')) x += d.X;
                if (_handle.Contains('e')) right += d.X;
                if (_handle.Contains('n')) y += d.Y;
                if (_handle.Contains('s')) bottom += d.Y;
                SetBox(new Rect(new Point(x, y), new Point(right, bottom)).Normalize().Intersect(new Rect(Bounds.Size)));
                break;
            default:
            {
                // With no drag, the cursor shape reflects the handle or box under the pointer.
                var h = HandleAt(p);
                Cursor = new Cursor(h switch
                {
                    "nw" or "se" => StandardCursorType.TopLeftCorner,
                    "ne" or "sw" => StandardCursorType.TopRightCorner,
                    "n" or "s" => StandardCursorType.SizeNorthSouth,
                    "e" or "w" => StandardCursorType.SizeWestEast,
                    _ when _box is { } b && b.Contains(p) => StandardCursorType.SizeAll,
                    _ => StandardCursorType.Cross,
                });
                InvalidateVisual();   // 悬停/放大镜要重画
                break;
            }
        }
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        var was = _drag;
        _drag = Drag.None;
        // Only a New drag is discarded when too small; moves and resizes keep whatever size
        // results.
        if (was == Drag.New && _box is { } b && (b.Width < MinSize || b.Height < MinSize))
            SetBox(null);
        BoxChanged?.Invoke();
        InvalidateVisual();
    }

    protected override void OnPointerExited(PointerEventArgs e)
    {
        base.OnPointerExited(e);
        _pointerInside = false;
        InvalidateVisual();
    }

    public override void Render(DrawingContext ctx)
    {
        var full = new Rect(Bounds.Size);
        // The source rectangle is the whole bitmap in pixels, stretched to the control's logical
        // size.
        ctx.DrawImage(_shot, new Rect(0, 0, _shot.PixelSize.Width, _shot.PixelSize.Height), full);

        var scrim = new ImmutableSolidColorBrush(Color.Parse(SkinManager.Current.Scrim), 0.5);
        var accent = this.FindResource("SkinAccentBrush") as IBrush ?? Brushes.DodgerBlue;
        var accentBright = this.FindResource("SkinAccentBrightBrush") as IBrush ?? Brushes.White;
        var label = new ImmutableSolidColorBrush(Color.Parse(SkinManager.Current.Overlay), 0.9);

        if (_session.WindowMode)
        {
            // Window mode dims everything and then redraws only the hovered window's area from the
            // bitmap, undimmed.
            ctx.FillRectangle(scrim, full);
            if (_hover is { } h)
            {
                // 命中窗口：显示原图（亮一点）+ 高亮描边 + 应用名与尺寸。
                var rect = h.R.Intersect(full);
                // The logical rectangle is scaled by bitmap size over control size to find the
                // matching bitmap pixels.
                ctx.DrawImage(_shot,
                    new Rect(rect.X * _shot.PixelSize.Width / full.Width, rect.Y * _shot.PixelSize.Height / full.Height,
                        rect.Width * _shot.PixelSize.Width / full.Width, rect.Height * _shot.PixelSize.Height / full.Height),
                    rect);
                ctx.DrawRectangle(null, new Pen(accentBright, 3), rect);
                DrawLabel(ctx, $"{h.W.Title}  ·  {h.W.BoundsPx.W:0} × {h.W.BoundsPx.H:0}",
                    new Point(rect.X + 8, rect.Y + 8), label, SkinManager.OverlayFont);
            }
            else
            {
                DrawHint(ctx, Loc.T("window.hint"), Loc.T("window.keys"), label);
            }
            return;
        }

        // A zero-width or zero-height box, as right after a press, falls to the full-scrim hint
        // branch.
        if (_box is { Width: > 0, Height: > 0 } b)
        {
            // Four strips above, below, left and right of the box leave it undimmed; Math.Max
            // stops negative sizes when the box reaches an edge.
            ctx.FillRectangle(scrim, new Rect(0, 0, full.Width, b.Y));
            ctx.FillRectangle(scrim, new Rect(0, b.Bottom, full.Width, Math.Max(0, full.Height - b.Bottom)));
            ctx.FillRectangle(scrim, new Rect(0, b.Y, b.X, b.Height));
            ctx.FillRectangle(scrim, new Rect(b.Right, b.Y, Math.Max(0, full.Width - b.Right), b.Height));
            ctx.DrawRectangle(null, new Pen(accentBright, 2), b);
            foreach (var h in Handles)
            {
                var p = HandlePos(b, h);
                ctx.DrawRectangle(Brushes.White, new Pen(accent, 2), new RoundedRect(new Rect(p.X - 6, p.Y - 6, 12, 12), 3));
            }

            // The label shows the same rounded physical size that Confirm would send.
            var px = ToPx(b).Round();
            string size = $"{px.W:0} × {px.H:0}";
            // The size label goes 30 units above the box, or 8 below it when that would leave the
            // top edge.
            var at = new Point(b.X, b.Y - 30 < 0 ? b.Bottom + 8 : b.Y - 30);
            DrawLabel(ctx, size, at, label, SkinManager.OverlayMonoFont);
            // While a box exists, the loupe appears only during a drag with the pointer inside.
            if (_drag != Drag.None && _pointerInside)
                DrawLoupe(ctx, full);
        }
        else
        {
            ctx.FillRectangle(scrim, full);
            DrawHint(ctx, Loc.T("region.hint"), Loc.T("region.keys"), label);
            if (_pointerInside)
            {
                // 十字辅助线 + 放大镜（hover 即显示像素级指示）。
                var cross = new Pen(new ImmutableSolidColorBrush(Colors.White, 0.5), 1);
                ctx.DrawLine(cross, new Point(0, _pointer.Y), new Point(full.Width, _pointer.Y));
                ctx.DrawLine(cross, new Point(_pointer.X, 0), new Point(_pointer.X, full.Height));
                DrawLoupe(ctx, full);
            }
        }
    }

    /// <summary>放大镜：光标处 22×22 逻辑像素（源图放大 6 倍）+ 物理坐标。</summary>
    private void DrawLoupe(DrawingContext ctx, Rect full)
    {
        // A half-size of 11 gives a 22-unit source square drawn into 132 units, a sixfold zoom.
        const double half = 11, size = 132;
        double sx = _shot.PixelSize.Width / full.Width;                 // 物理像素 / 逻辑
        double sy = _shot.PixelSize.Height / full.Height;
        // Source square centred on the pointer in bitmap pixels; with sx 2 and pointer (100,50) it
        // is (178,78,44,44).
        var src = new Rect(_pointer.X * sx - half * sx, _pointer.Y * sy - half * sy,
            half * 2 * sx, half * 2 * sy);
        // The loupe sits 24 units right of and below the pointer, flipping left or up when it
        // would overflow that side.
        double x = _pointer.X + 24 + size > full.Width ? _pointer.X - 24 - size : _pointer.X + 24;
        double y = _pointer.Y + 24 + size > full.Height ? _pointer.Y - 24 - size : _pointer.Y + 24;
        var dst = new Rect(x, y, size, size);
        using (ctx.PushClip(new RoundedRect(dst, 8)))
        {
            ctx.FillRectangle(Brushes.Black, dst);
            // Nearest-neighbour sampling keeps each source pixel a sharp block at 6× zoom.
            using (ctx.PushRenderOptions(new RenderOptions { BitmapInterpolationMode = BitmapInterpolationMode.None }))
                ctx.DrawImage(_shot, src, dst);
            // 十字准星。
            var pen = new Pen(new ImmutableSolidColorBrush(Colors.White, 0.7), 1);
            ctx.DrawLine(pen, new Point(dst.X, dst.Center.Y), new Point(dst.Right, dst.Center.Y));
            ctx.DrawLine(pen, new Point(dst.Center.X, dst.Y), new Point(dst.Center.X, dst.Bottom));
        }
        ctx.DrawRectangle(null, new Pen(new ImmutableSolidColorBrush(Colors.White, 0.85), 1.5), new RoundedRect(dst, 8));
        // The zero-size rectangle converts the pointer alone to global physical pixel coordinates.
        var p = ToPx(new Rect(_pointer, new Size(0, 0))).Round();
        DrawLabel(ctx, $"{p.X:0}, {p.Y:0}", new Point(dst.X, dst.Bottom + 6),
            new ImmutableSolidColorBrush(Color.Parse(SkinManager.Current.Overlay), 0.9), SkinManager.OverlayMonoFont);
    }

    private static void DrawLabel(DrawingContext ctx, string text, Point at, IBrush background, FontFamily font)
    {
        var ft = new FormattedText(text, System.Globalization.CultureInfo.CurrentUICulture,
            FlowDirection.LeftToRight, new Typeface(font, weight: SkinManager.OverlayWeight), 12, Brushes.White);
        // Text is padded by 8 horizontally and 3 vertically inside a rounded background.
        var bg = new Rect(at.X, at.Y, ft.WidthIncludingTrailingWhitespace + 16, ft.Height + 6);
        ctx.DrawRectangle(background, null, new RoundedRect(bg, 6));
        ctx.DrawText(ft, new Point(at.X + 8, at.Y + 3));
    }

    private void DrawHint(DrawingContext ctx, string title, string keys, IBrush background)
    {
        var t1 = new FormattedText(title, System.Globalization.CultureInfo.CurrentUICulture,
            FlowDirection.LeftToRight, new Typeface(SkinManager.OverlayFont, weight: SkinManager.OverlayWeight), 18, Brushes.White);
        var t2 = new FormattedText(keys, System.Globalization.CultureInfo.CurrentUICulture,
            FlowDirection.LeftToRight, new Typeface(SkinManager.OverlayFont), 13, new ImmutableSolidColorBrush(Colors.White, 0.7));
        // The hint box is the wider line plus 44 units, centred horizontally, with its middle at
        // 40% of the control height.
        double w = Math.Max(t1.Width, t2.Width) + 44, h = t1.Height + t2.Height + 30;
        var bg = new Rect((Bounds.Width - w) / 2, Bounds.Height * 0.4 - h / 2, w, h);
        ctx.DrawRectangle(background, null, new RoundedRect(bg, 12));
        ctx.DrawText(t1, new Point(bg.X + (w - t1.Width) / 2, bg.Y + 14));
        // The second line starts 4 units below the first.
        ctx.DrawText(t2, new Point(bg.X + (w - t2.Width) / 2, bg.Y + 14 + t1.Height + 4));
    }
}
