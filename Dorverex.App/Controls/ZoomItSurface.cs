/*
 * Runs a full-screen zoom-and-annotate session over one captured image. The frozen screenshot is
 * drawn through a zoom view made of a level and an offset, while strokes, shapes and text are
 * stored in image pixels so they stay pinned to the picture as the view moves. Pointer positions
 * go from logical DIPs to image-sized canvas pixels through _k, then through the current view into
 * image coordinates before they become annotations. The view either eases between zoom levels over
 * 180 ms or glides toward a target view, and both are driven by animation frames requested from
 * the top level. The host calls Start, forwards keys through HandleKey, HandleKeyUp and
 * HandleText, and closes the surface when ExitRequested fires, because the surface only raises
 * that event.
 */
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Dorverex.App.Platform;
using Dorverex.App.Rendering;
using Dorverex.App.Services;
using Dorverex.App.Views;
using Dorverex.Core.Annotations;
using Dorverex.Core.Capture;
using Dorverex.Core.Geometry;
using Dorverex.Core.I18n;
using Dorverex.Core.Skins;
using Dorverex.Core.ZoomIt;

namespace Dorverex.App.Controls;

/// <summary>
/// ZoomIt session: frozen screenshot panned/zoomed and annotated on the same
/// surface. Pressing the active mode's hotkey again, Esc or a right click ends
/// the session.
/// </summary>
public sealed partial class ZoomItSurface : Control
{
    /// <summary>
    /// Source capture: it fixes the canvas size, and ToEditor passes it on unchanged.
    /// </summary>
    private readonly CapturedImage _shot;
    /// <summary>
    /// Avalonia bitmap of the capture, drawn as the background and handed to AnnotationRenderer;
    /// the detach handler disposes it together with _effects.
    /// </summary>
    private readonly Bitmap _image;
    private readonly EffectCache _effects;
    /// <summary>
    /// Example: a 3840-px-wide capture on a 1920-DIP-wide surface gives _k = 2, so the pointer at
    /// DIP (100, 50) becomes canvas point (200, 100).
    /// </summary>
    private readonly double _k;                 // image px per logical DIP
    /// <summary>
    /// Image bounds passed to ZoomMath.Follow and Rezoom when a view is computed.
    /// </summary>
    private readonly Size2 _size;
    private double ImgW => _shot.Width;
    private double ImgH => _shot.Height;
    /// <summary>
    /// Blinks the caret every 530 ms, but only while typing.
    /// </summary>
    private readonly DispatcherTimer _caretTimer;
    /// <summary>
    /// One-shot timer that clears the status note 2.5 s after Note last restarted it.
    /// </summary>
    private readonly DispatcherTimer _noteTimer;

    /// <summary>
    /// Zoom lets the view follow the pointer with no drawing; ZoomDraw is zoomed with the view
    /// frozen for drawing; Draw is unzoomed; Type is text entry, zoomed or not according to
    /// _zoomed.
    /// </summary>
    private enum UiMode
    {
        Zoom,
        ZoomDraw,
        Draw,
        Type
    }

    private UiMode _mode = UiMode.Draw;
    /// <summary>
    /// Kept apart from _mode because Type and ZoomDraw both keep the zoom; while it is false Space
    /// ignores _view.
    /// </summary>
    private bool _zoomed;
    /// <summary>
    /// Stays false during the first Switch made by Start, so the Draw hotkey that opens a session
    /// does not close it at once.
    /// </summary>
    private bool _started;

    /// <summary>
    /// _view is what is drawn and _target is where smoothing heads; AnimStep sets both together.
    /// </summary>
    private ZoomView _view = ZoomView.Identity;
    private ZoomView _target = ZoomView.Identity;
    /// <summary>
    /// While true, pointer moves in Zoom mode retarget the view; drawing, typing or picking a pen
    /// clears it.
    /// </summary>
    private bool _follow = true;
    /// <summary>
    /// Smoothing time constant: at 60 fps, weight = 1 - e^(-0.0167/0.045) ≈ 0.31, so each frame
    /// closes about 31% of the remaining gap.
    /// </summary>
    private const double PanSmoothingSeconds = 0.045;

    /// <summary>
    /// Committed annotations in image pixels; Ctrl+Z removes the last one and E clears them all.
    /// </summary>
    private readonly List<Annotation> _marks = new();
    /// <summary>
    /// Shape being dragged; it is drawn live and moves to _marks on pointer release.
    /// </summary>
    private Annotation? _current;
    /// <summary>
    /// Fixed corner in image pixels for rect, ellipse and blur boxes while dragging.
    /// </summary>
    private Pt _strokeStart;
    private PenState _pen = PenState.Default;
    private double _width = 5;       // image px (main width, pre 2.5x boost)
    private double _fontSize = 36;   // image px, stored full
    /// <summary>
    /// Text being typed; CommitText adds it to _marks.
    /// </summary>
    private TextAnnotation? _typing;
    private TextAlign _align = TextAlign.Left;
    /// <summary>
    /// Null shows the screenshot; "white" or "black" replaces it with a plain fill of that colour.
    /// </summary>
    private string? _board;
    /// <summary>
    /// Set while Tab is held; PenKeys.ShapeFor reads it to pick the stroke shape.
    /// </summary>
    private bool _tabDown;
    /// <summary>
    /// Pointer in canvas pixels (logical position times _k), before the view is applied.
    /// </summary>
    private Pt _pointer;
    private bool _pointerVisible;
    private bool _caretOn = true;
    private string _note = "";
    /// <summary>
    /// Zoom levels at the start and end of the running animation.
    /// </summary>
    private double _animFrom, _animTo;
    /// <summary>
    /// Null until the first frame of an animation fixes its start time.
    /// </summary>
    private TimeSpan? _animStart;
    private bool _animating;
    private ZoomView _animStartView;
    private Pt _animCursor;
    private bool _animFollow;
    /// <summary>
    /// Ensures at most one animation-frame callback is pending at a time.
    /// </summary>
    private bool _frameRequested;
    /// <summary>
    /// Null while idle, so the first frame after a pause assumes 1/60 s instead of the whole idle
    /// gap.
    /// </summary>
    private TimeSpan? _lastFrame;

    public event Action? ExitRequested;

    public ZoomItSurface(CapturedImage shot, double logicalWidth, double logicalHeight)
    {
        _shot = shot;
        _image = ImageCodec.ToAvalonia(shot);
        _effects = new EffectCache(shot);
        // Example of the scale: a 2560-px capture on a 1280-DIP surface gives _k = 2.
        _k = shot.Width / logicalWidth;
        _size = new Size2(shot.Width, shot.Height);
        Focusable = true;
        ClipToBounds = true;

        _caretTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(530), DispatcherPriority.Background,
            (_, _) =>
            {
                if (_mode == UiMode.Type)
                {
                    _caretOn = !_caretOn;
                    InvalidateVisual();
                }
            });

        _noteTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(2500), DispatcherPriority.Background,
            (_, _) =>
            {
                _noteTimer.Stop();
                _note = "";
                InvalidateVisual();
            });
        _caretTimer.Start();
        // Timers and both bitmaps live only as long as the control is attached.
        DetachedFromVisualTree += (_, _) =>
        {
            _caretTimer.Stop();
            _noteTimer.Stop();
            _effects.Dispose();
            _image.Dispose();
        };
    }

    /// <summary>
    /// View used for mapping and drawing; it is identity whenever zoom is off, even if _view still
    /// holds old values.
    /// </summary>
    private ZoomView Space => _zoomed ? _view : ZoomView.Identity;

    // ---- input mapping ----------------------------------------------------

    private Pt Canvas(Point logical) => new(logical.X * _k, logical.Y * _k);

    // ---- external control (hotkey midstream) -------------------------------

    public void Start(ZoomItMode mode, Point cursorLogical)
    {
        // The cursor is recorded first because the Zoom case centres its zoom animation on
        // _pointer.
        _pointer = Canvas(cursorLogical);
        _pointerVisible = true;
        _started = false;
        Switch(mode);
        _started = true;
    }

    public void Switch(ZoomItMode mode)
    {
        // The hotkey of the mode already active ends the session; any other hotkey switches mode
        // and commits pending text first.
        switch (mode)
        {
            case ZoomItMode.Zoom:
                // Zoom pressed again while zoomed and in Zoom or ZoomDraw ends the session instead
                // of zooming again.
                if (_zoomed && _mode is UiMode.Zoom or UiMode.ZoomDraw)
                {
                    Exit();
                    return;
                }

                CommitText();
                _zoomed = true;
                _follow = true;
                SetMode(UiMode.Zoom);
                // Animates from level 1 to level 2 around the live pointer, so the picture grows
                // in place under the cursor.
                Animate(1, 2, _pointer, follow: true);
                break;

            case ZoomItMode.Draw:
                if (_started && !_zoomed && _mode == UiMode.Draw)
                {
                    Exit();
                    return;
                }
                CommitText();
                _zoomed = false;
                _view = _target = ZoomView.Identity;
                SetMode(UiMode.Draw);
                break;

            case ZoomItMode.Type:
                // Typing keeps the current zoom; only an unzoomed session resets the view.
                if (!_zoomed) _view = _target = ZoomView.Identity;
                SetMode(UiMode.Draw);
                StartTyping(TextAlign.Left);
                break;
        }
        UpdateCursor();
        InvalidateVisual();
    }

    private void SetMode(UiMode mode)
    {
        _mode = mode;
        UpdateCursor();
    }

    /// <summary>
    /// The system cursor is hidden while drawing because Paint draws the pen ring itself.
    /// </summary>
    private void UpdateCursor() => Cursor = new Cursor(_mode switch
    {
        UiMode.Draw or UiMode.ZoomDraw => StandardCursorType.None,
        UiMode.Type => StandardCursorType.Ibeam,
        _ => StandardCursorType.Arrow
    });

    private void Exit() => ExitRequested?.Invoke();

    private void Note(string text)
    {
        _note = text;
        _noteTimer.Stop();
        // Restarting the timer gives each new note the full 2.5 s.
        _noteTimer.Start();
        InvalidateVisual();
    }

    private void Animate(double from, double to, Pt cursor, bool follow)
    {
        _animFrom = from;
        _animTo = to;
        _animCursor = cursor;
        _animFollow = follow;
        // Clearing the start lets the first frame's timestamp become time zero, and the view
        // captured here is the base for Rezoom when following is off.
        _animStart = null;
        _animStartView = _view;
        _animating = true;
        RequestFrame();
    }

    /// <summary>Advances the endpoint animation; returns true while it is still running.</summary>
    private bool AnimStep(TimeSpan now)
    {
        _animStart ??= now;
        // Progress over 180 ms: at 90 ms t = 0.5, and the level becomes from + (to - from) *
        // Ease(0.5).
        var t = Math.Min(1, (now - _animStart.Value).TotalMilliseconds / 180);
        var lv = _animFrom + (_animTo - _animFrom) * ZoomMath.Ease(t);
        // Following reads the live _pointer, so the zoom keeps tracking the cursor during the
        // animation; otherwise it zooms about the fixed cursor recorded when it began.
        _view = _target = _animFollow
            ? ZoomMath.Follow(lv, _pointer, _size)
            : ZoomMath.Rezoom(_animStartView, lv, _animCursor, _size);
        if (t >= 1)
        {
            _animating = false;
            return false;
        }
        return true;
    }

    private void RequestFrame()
    {
        // A frame is already pending, and OnFrame re-requests it while anything still moves.
        if (_frameRequested) return;
        var top = TopLevel.GetTopLevel(this);
        if (top is null)
        {
            // Without a top level no frame callback will come, so a timestamp a day past the start
            // (zero if no frame has fixed one yet) finishes any running animation at once and the
            // view snaps to its target.
            if (_animating) AnimStep((_animStart ??= TimeSpan.Zero) + TimeSpan.FromDays(1));
            _view = _target;
            InvalidateVisual();
            return;
        }
        _frameRequested = true;
        top.RequestAnimationFrame(OnFrame);
    }

    private void OnFrame(TimeSpan now)
    {
        _frameRequested = false;
        // Gaps are clamped to 0–0.1 s so a stalled frame cannot jump the view.
        var elapsed = _lastFrame is { } last
            ? Math.Clamp((now - last).TotalSeconds, 0, 0.1)
            : 1.0 / 60.0;
        _lastFrame = now;

        bool moving;
        if (_animating)
        {
            moving = AnimStep(now);
        }
        else
        {
            // Exponential smoothing keeps following the latest cursor position
            // without inheriting the zoom/restore easing curve.
            var weight = 1 - Math.Exp(-elapsed / PanSmoothingSeconds);
            _view = new ZoomView(
                _view.Level + (_target.Level - _view.Level) * weight,
                _view.Ox + (_target.Ox - _view.Ox) * weight,
                _view.Oy + (_target.Oy - _view.Oy) * weight);
            // Movement stops once both offsets are within 0.25 px and the level within 0.0001; the
            // view then snaps exactly to its target.
            moving = Math.Abs(_target.Ox - _view.Ox) > .25
                     || Math.Abs(_target.Oy - _view.Oy) > .25
                     || Math.Abs(_target.Level - _view.Level) > .0001;
            if (!moving) _view = _target;
        }
        InvalidateVisual();
        if (moving)
            RequestFrame();
        else
            _lastFrame = null;
    }

    /// <summary>
    /// Chooses the cheaper bitmap interpolation while the view changes.
    /// </summary>
    private bool Moving => _animating || _view != _target;

    private void ZoomBy(int dir)
    {
        // A step during a running zoom goes on from the level that zoom is heading for, so quick
        // wheel notches each count.
        var from = _animating ? _animTo : _view.Level;
        // At a level limit NextLevel returns the same value and the step is dropped.
        var next = ZoomMath.NextLevel(from, dir);
        if (next == from) return;
        // The animation still starts from the level shown now, so there is no visible jump.
        Animate(_view.Level, next, _pointer, _follow);
    }

    // ---- keyboard ---------------------------------------------------------

    public void HandleKeyUp(KeyEventArgs e)
    {
        if (e.Key == Key.Tab) _tabDown = false;
    }

    public void HandleKey(KeyEventArgs e)
    {
        // Meta is treated like Control so the same shortcuts work with either modifier.
        var ctrl = e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Meta);
        var shift = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
        // Keys are marked handled so nothing reaches other handlers while the surface is open;
        // typing hands text keys back (TypeKey).
        e.Handled = true;

        // Tab is checked before typing so a held Tab selects shapes in every mode.
        if (e.Key == Key.Tab)
        {
            _tabDown = true;
            return;
        }
        // While typing, all other keys go to TypeKey, so Escape there commits the text rather than
        // closing the session.
        if (_mode == UiMode.Type)
        {
            TypeKey(e, ctrl);
            return;
        }

        switch (e.Key)
        {
            case Key.Escape:
                Exit();
                return;
            case Key.Z when ctrl:
                if (_marks.Count > 0) _marks.RemoveAt(_marks.Count - 1);
                InvalidateVisual();
                return;
            case Key.C when ctrl:
                Copy();
                return;
            case Key.S when ctrl:
                Save();
                return;
            case Key.E when ctrl:
                _ = ToEditor();
                return;
            case Key.Up:
            case Key.Down:
            {
                var dir = e.Key == Key.Up ? 1 : -1;
                // Arrow keys zoom only in Zoom mode; in other modes they change the pen width.
                if (_mode == UiMode.Zoom) ZoomBy(dir);
                else SetWidth(dir);
                return;
            }
        }

        // The single-letter keys below act only without Ctrl or Alt; Shift is allowed and picks
        // right alignment or a pen variant.
        if (ctrl || e.KeyModifiers.HasFlag(KeyModifiers.Alt)) return;

        switch (e.Key)
        {
            case Key.E:
                _marks.Clear();
                InvalidateVisual();
                return;
            // When zoomed, W and K fall through to the pen lookup below instead of toggling the
            // board.
            case Key.W or Key.K:
                if (!_zoomed)
                {
                    var board = e.Key == Key.W ? "white" : "black";
                    _board = _board == board ? null : board;
                    InvalidateVisual();
                    return;
                }
                break;
            case Key.T:
                StartTyping(shift ? TextAlign.Right : TextAlign.Left);
                return;
        }

        var name = e.Key.ToString();
        // Only keys whose Key name is one character reach the pen table, which gets the current
        // pen so it can derive the new one from it.
        if (name.Length == 1 && PenKeys.ForKey(name[0], shift, _pen) is { } pen)
        {
            _pen = pen;
            // Picking a pen in Zoom mode freezes the view where it is and switches to drawing.
            if (_mode == UiMode.Zoom)
            {
                _follow = false; _target = _view;
                SetMode(UiMode.ZoomDraw);
            }
            InvalidateVisual();
        }
    }

    // ---- text typing ------------------------------------------------------

    private void TypeKey(KeyEventArgs e, bool ctrl)
    {
        if (_typing is null) return;
        switch (e.Key)
        {
            case Key.Escape:
                CommitText();
                // Leaving text returns to the drawing mode that matches the zoom state.
                SetMode(_zoomed ? UiMode.ZoomDraw : UiMode.Draw);
                InvalidateVisual();
                return;
            case Key.Up:
            case Key.Down:
                SetFontSize(e.Key == Key.Up ? 1 : -1);
                return;
            case Key.Enter:
                // Enter adds a line break; CommitText later drops trailing breaks.
                _typing = _typing with { Text = _typing.Text + "\n" };
                InvalidateVisual();
                return;
            case Key.Back:
                if (_typing.Text.Length > 0)
                    _typing = _typing with { Text = _typing.Text[..^1] };
                InvalidateVisual();
                return;
            default:
                // Left unhandled: the platform sends a key's text as TextInput (HandleText) only
                // when nobody handled the key press.
                e.Handled = false;
                return;
        }
    }

    public void HandleText(string? text)
    {
        if (_mode != UiMode.Type || _typing is null || string.IsNullOrEmpty(text)) return;
        // Text containing control characters is dropped; Enter and Backspace are handled in
        // TypeKey.
        if (text.Any(char.IsControl)) return;
        _typing = _typing with { Text = _typing.Text + text };
        // The caret is shown right after each input so it does not blink off while typing.
        _caretOn = true;
        InvalidateVisual();
    }

    private void SetWidth(int dir)
    {
        // The width steps within the bounds given to ZoomMath.StepValue: 1 to 40 in steps of 1.
        _width = ZoomMath.StepValue(_width, dir, 1, 40, 1);
        InvalidateVisual();
    }

    private void SetFontSize(int dir)
    {
        _fontSize = ZoomMath.StepValue(_fontSize, dir, 12, 200, 4);
        if (_typing is not null)
            _typing = _typing with { FontSize = _fontSize * _k / Space.Level };
        InvalidateVisual();
    }

    private void StartTyping(TextAlign align)
    {
        CommitText();
        _align = align;
        var img = ZoomMath.ToImage(Space, _pointer);
        // Example: _fontSize 36, _k 2 and level 2 give 36 image px, so the text appears 36 canvas
        // px tall.
        var size = _fontSize * _k / Space.Level; // always click at the same apparent size
        // Left-aligned boxes run from the pointer to the image's right edge and right-aligned
        // boxes from the left edge to the pointer, each at least 40 px wide and 1.25 lines tall.
        var box = align == TextAlign.Left
            ? new Box(img.X, img.Y, Math.Max(40, ImgW - img.X), size * 1.25)
            : new Box(0, img.Y, Math.Max(40, img.X), size * 1.25);
        _typing = new TextAnnotation
        {
            Box = box, Text = "", FontSize = size, Bold = true, Align = align,
            Color = _pen.Hex, Width = 0
        };
        // Typing freezes the view so the text box stays under the spot where it was placed.
        _follow = false;
        _target = _view;
        _caretOn = true;
        SetMode(UiMode.Type);
        InvalidateVisual();
    }

    private void CommitText()
    {
        var t = _typing;
        _typing = null;
        // Empty or whitespace-only text is dropped and adds no mark.
        if (t is null || t.Text.Trim().Length == 0) return;
        // Box bottom tracks the real text height so the editor selection matches.
        var lines = t.Text.Split('\n').Length;
        // Lines are counted before trailing breaks are trimmed: "a\nb\n" at font 36 gives 3 lines
        // and H = 140.4.
        _marks.Add(t with { Text = t.Text.TrimEnd('\n'), Box = t.Box with { H = lines * t.FontSize * 1.3 } });
    }

    // ---- pointer ------------------------------------------------------------

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        // Focus lets key input reach the surface after a click.
        Focus();
        var point = e.GetCurrentPoint(this);
        var screen = Canvas(point.Position);
        _pointer = screen;
        if (point.Properties.IsRightButtonPressed)
        {
            RightClick();
            return;
        }
        if (!point.Properties.IsLeftButtonPressed) return;

        // Capture keeps moves and the release coming to this control when the drag leaves its
        // bounds.
        e.Pointer.Capture(this);

        if (_mode == UiMode.Type)
        {
            // A click while typing commits the text and starts a new box at the click with the
            // same alignment.
            var align = _align;
            CommitText();
            StartTyping(align);
            return;
        }

        // Clicking in Zoom mode freezes the view and starts drawing.
        if (_mode == UiMode.Zoom)
        {
            _follow = false;
            _target = _view;
            SetMode(UiMode.ZoomDraw);
        }

        var ctrl = e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Meta);
        var shape = PenKeys.ShapeFor(e.KeyModifiers.HasFlag(KeyModifiers.Shift), ctrl, _tabDown);
        var start = ZoomMath.ToImage(Space, screen);
        _strokeStart = start;
        // The width is scaled to appear the same on screen: _width 5, _k 2 and level 4 give 2.5
        // image px, which is 10 canvas px, or 5 DIPs.
        var width = _width * _k / Space.Level;
        // With the blur pen, a line becomes a blurred freehand stroke from two points and a
        // rectangle becomes a pixelate box.
        _current = shape switch
        {
            StrokeShape.Line => _pen.Blur
                ? new PenAnnotation { Points = [start, start], Blur = true, Width = width, Color = _pen.Hex }
                : new LineAnnotation { A = start, B = start, Arrow = false, Width = width, Color = _pen.Hex, Opacity = _pen.Highlight ? AnnotationRenderer.HighlighterAlpha : 1 },
            StrokeShape.Arrow => new LineAnnotation { A = start, B = start, Arrow = true, Width = width, Color = _pen.Hex, Opacity = _pen.Highlight ? AnnotationRenderer.HighlighterAlpha : 1 },
            StrokeShape.Rect => _pen.Blur
                ? new BlurAnnotation { Box = new Box(start.X, start.Y, 0, 0), Style = BlurStyle.Pixelate, Strength = 12, Width = 0 }
                : new RectAnnotation { Box = new Box(start.X, start.Y, 0, 0), CornerRadius = 0, Width = width, Color = _pen.Hex, Fill = _pen.Highlight ? _pen.Hex : null, Opacity = _pen.Highlight ? AnnotationRenderer.HighlighterAlpha : 1 },
            StrokeShape.Ellipse => new EllipseAnnotation { Box = new Box(start.X, start.Y, 0, 0), Width = width, Color = _pen.Hex, Fill = _pen.Highlight ? _pen.Hex : null, Opacity = _pen.Highlight ? AnnotationRenderer.HighlighterAlpha : 1 },
            _ => new PenAnnotation { Points = [start, start], Highlight = _pen.Highlight, Blur = _pen.Blur, Width = width, Color = _pen.Hex }
        };
        InvalidateVisual();
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        var screen = Canvas(e.GetPosition(this));
        _pointer = screen;
        _pointerVisible = true;

        if (_current is not null)
        {
            var img = ZoomMath.ToImage(Space, screen);
            // Freehand strokes append each point; lines move their end point; boxes are rebuilt
            // from the anchor and the pointer.
            _current = _current switch
            {
                PenAnnotation pen => pen with { Points = [.. pen.Points, img] },
                LineAnnotation line => line with { B = img },
                RectAnnotation rect => rect with { Box = Box.FromPoints(_strokeStart, img) },
                EllipseAnnotation ellipse => ellipse with { Box = Box.FromPoints(_strokeStart, img) },
                BlurAnnotation blur => blur with { Box = Box.FromPoints(_strokeStart, img) },
                _ => _current
            };
        }
        else if (_mode == UiMode.Zoom && _follow)
        {
            // While the zoom animation runs it follows _pointer by itself, so only the target
            // moves here.
            if (!_animating)
                _target = ZoomMath.Follow(_target.Level, screen, _size);
            RequestFrame();
            // Returns without invalidating because the requested frame redraws.
            return; // draw follows the pointer
        }

        InvalidateVisual();
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        // Any started shape is kept, even one made by a click with no movement.
        if (_current is null) return;
        _marks.Add(_current);
        _current = null;
        InvalidateVisual();
    }

    protected override void OnPointerExited(PointerEventArgs e)
    {
        base.OnPointerExited(e);
        _pointerVisible = false;
        InvalidateVisual();
    }

    private void RightClick()
    {
        switch (_mode)
        {
            // Right click in ZoomDraw drops the stroke in progress and lets the view follow the
            // pointer again.
            case UiMode.ZoomDraw:
                _current = null;
                _follow = true;
                SetMode(UiMode.Zoom);
                InvalidateVisual();
                break;
            case UiMode.Type:
                CommitText();
                SetMode(_zoomed ? UiMode.ZoomDraw : UiMode.Draw);
                InvalidateVisual();
                break;
            // In Zoom and Draw mode a right click ends the session.
            default:
                Exit();
                break;
        }
    }

    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        base.OnPointerWheelChanged(e);
        e.Handled = true;
        var dir = e.Delta.Y > 0 ? 1 : -1;
        var ctrl = e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Meta);
        // While typing, only Ctrl with the wheel changes the font size; the plain wheel does
        // nothing.
        if (_mode == UiMode.Type)
        {
            if (ctrl) SetFontSize(dir);
            return;
        }
        // The wheel zooms only when zoomed and without Ctrl; otherwise it changes the pen width.
        if (ctrl || !_zoomed) SetWidth(dir);
        else ZoomBy(dir);
    }

    // ---- commit actions -----------------------------------------------------

    private byte[] Compose()
    {
        // At 96 DPI one drawing unit is one image pixel, so the export keeps the capture's full
        // resolution.
        var bitmap = new RenderTargetBitmap(new PixelSize((int)ImgW, (int)ImgH), new Vector(96, 96));
        using (var ctx = bitmap.CreateDrawingContext())
            Paint(ctx, ui: false);
        var png = Exporter.ToPng(bitmap);
        bitmap.Dispose();
        return png;
    }

    private void Copy()
    {
        try
        {
            var png = Compose();
            // The clipboard gets both the decoded image and the PNG bytes.
            PlatformServices.SetClipboardImage(ImageCodec.DecodePng(png), png);
            Note(Loc.T("zoomit.copied"));
        }
        catch (Exception ex) { Note(Loc.F("common.error", ("error", ex.Message))); }
    }

    private void Save()
    {
        try
        {
            // The file is named by the store from the current local time.
            var path = AppServices.Store.NewImagePath(DateTime.Now, ".png");
            File.WriteAllBytes(path, Compose());
            Note(Loc.F("zoomit.saved", ("file", Path.GetFileName(path))));
        }
        catch (Exception ex) { Note(Loc.F("common.error", ("error", ex.Message))); }
    }

    private async Task ToEditor()
    {
        // Committing first includes pending text, but a shape still being dragged is not included.
        CommitText();
        var doc = new Document((int)ImgW, (int)ImgH, System.Collections.Immutable.ImmutableList.Create(_marks.ToArray()));
        // Exit is raised before the hand-off so the session closes without waiting; failures go
        // only to standard error.
        Exit();
        try { await AppServices.Capture.FinishAsync(_shot, doc); }
        catch (Exception ex) { Console.Error.WriteLine(ex); }
    }

    // ---- rendering ----------------------------------------------------------

    public override void Render(DrawingContext ctx)
    {
        // The black fill shows wherever the zoomed image does not cover the surface.
        ctx.FillRectangle(Brushes.Black, new Rect(Bounds.Size));
        // Scaling by 1/_k turns canvas pixels back into DIPs; the HUD is drawn afterwards in DIPs.
        using (ctx.PushTransform(Matrix.CreateScale(1 / _k, 1 / _k)))
            Paint(ctx, ui: true);
        DrawHud(ctx);
    }

    private void Paint(DrawingContext ctx, bool ui)
    {
        var full = new Rect(0, 0, ImgW, ImgH);

        if (_board is not null)
        {
            ctx.FillRectangle(_board == "white" ? Brushes.White : Brushes.Black, full);
        }
        else
        {
            var v = Space;
            var quality = Moving ? BitmapInterpolationMode.MediumQuality : BitmapInterpolationMode.HighQuality;
            using (ctx.PushRenderOptions(new RenderOptions { BitmapInterpolationMode = quality }))
            {
                // The visible image area is found by inverting screen = image * Level + O: at
                // level 2 with Ox = -960, src starts at x 480 and spans ImgW/2 px.
                var src = new Rect(-v.Ox / v.Level, -v.Oy / v.Level, ImgW / v.Level, ImgH / v.Level)
                    .Intersect(full);
                var dst = new Rect(src.X * v.Level + v.Ox, src.Y * v.Level + v.Oy,
                    src.Width * v.Level, src.Height * v.Level);
                // An empty intersection skips the draw, since no part of the image is on screen.
                if (src.Width > 0 && src.Height > 0)
                    ctx.DrawImage(_image, src, dst);
            }
        }

        var vs = Space;
        // Annotations use the same view matrix as the image, so they stay pinned to it.
        using (ctx.PushTransform(new Matrix(vs.Level, 0, 0, vs.Level, vs.Ox, vs.Oy)))
        {
            foreach (var mark in _marks) AnnotationRenderer.Draw(ctx, mark, _image, _effects);
            if (_current is not null) AnnotationRenderer.Draw(ctx, _current, _image, _effects);
            if (_typing is not null)
            {
                AnnotationRenderer.Draw(ctx, _typing, _image, _effects);
                if (ui && _caretOn) DrawCaret(ctx, _typing);
            }
        }

        // The pen ring is drawn outside the view transform, so its size on screen does not change
        // with zoom.
        if (ui && _pointerVisible && _mode is UiMode.Draw or UiMode.ZoomDraw)
            DrawPenCursor(ctx);
    }

    private static void DrawCaret(DrawingContext ctx, TextAnnotation t)
    {
        var lines = t.Text.Split('\n');
        // The caret sits after the last line's width; a line height from "Ag" covers ascenders and
        // descenders.
        var lastWidth = AnnotationRenderer.Format(lines[^1], t.FontSize, true, Brushes.White, 0, TextAlign.Left).WidthIncludingTrailingWhitespace;
        var lineH = AnnotationRenderer.Format("Ag", t.FontSize, true, Brushes.White, 0, TextAlign.Left).Height;
        // Right-aligned text puts the caret just inside the right edge, one caret width
        // (FontSize/16, at least 2) in.
        var x = t.Align == TextAlign.Left ? t.Box.X + lastWidth : t.Box.Right - lastWidth - Math.Max(2, t.FontSize / 16);
        var y = t.Box.Y + (lines.Length - 1) * lineH;
        ctx.FillRectangle(AnnotationRenderer.BrushFor(t.Color),
            new Rect(x, y, Math.Max(2, t.FontSize / 16), lineH));
    }

    private void DrawPenCursor(DrawingContext ctx)
    {
        // Ring radius: half the apparent width plus 1.5*_k; with _width 5 and _k 1 this gives 4,
        // with the white halo at 5.5.
        var main = (_pen.Highlight ? _width * AnnotationRenderer.HighlighterWidth : _width) * _k / 2 + 1.5 * _k;
        var c = new Point(_pointer.X, _pointer.Y);
        // ZoomIt indicator: white halo, then a ring in the pen colour.
        ctx.DrawEllipse(null, new Pen(new ImmutableSolidColorBrush(Colors.White, .9), 2 * _k), c, main + 1.5 * _k, main + 1.5 * _k);
        // The blur pen uses a fixed grey ring because it has no stroke colour.
        ctx.DrawEllipse(null, new Pen(_pen.Blur ? AnnotationRenderer.BrushFor("#8A8FA3") : AnnotationRenderer.BrushFor(_pen.Hex), 2 * _k), c, main, main);
        ctx.DrawEllipse(new ImmutableSolidColorBrush(Colors.White, .9), null, c, 1.2 * _k, 1.2 * _k);
    }

    private void DrawHud(DrawingContext ctx)
    {
        // ZoomDraw shares the draw texts.
        var mode = _mode switch { UiMode.Zoom => "zoom", UiMode.Type => "type", _ => "draw" };
        var title = Loc.T("zoomit.mode." + mode);
        var hint = Loc.T("zoomit.hint." + mode);
        var skin = SkinManager.Current;
        var classic = skin.Id == SkinId.Winamp;
        var overlayFace = new Typeface(SkinManager.OverlayFont);
        var overlayBold = new Typeface(SkinManager.OverlayFont, weight: SkinManager.OverlayWeight);
        var header = new FormattedText(title, System.Globalization.CultureInfo.CurrentUICulture,
            FlowDirection.LeftToRight, overlayBold, 13, Brushes.White);
        var detail = new FormattedText(hint, System.Globalization.CultureInfo.CurrentUICulture,
            FlowDirection.LeftToRight, overlayFace, 12, new ImmutableSolidColorBrush(Colors.White, .75))
        { MaxTextWidth = Math.Max(200, Bounds.Width - 200) };
        // The hint card is at least 40 DIPs narrower than the surface and at most 32 wider than its text.
        var width = Math.Min(Bounds.Width - 40, Math.Max(header.Width, detail.Width) + 32);
        var height = header.Height + detail.Height + 18;
        var card = new Rect((Bounds.Width - width) / 2, Bounds.Height - height - 16, width, height);

        using (ctx.PushOpacity(.78))
        {
            ctx.DrawRectangle(new ImmutableSolidColorBrush(Color.Parse(skin.Overlay)),
                classic ? new Pen(new ImmutableSolidColorBrush(Color.Parse(skin.Stroke)), 1) : null,
                new RoundedRect(card, classic ? 14 : 10));
            ctx.DrawText(header, new Point(card.X + 16, card.Y + 8));
            ctx.DrawText(detail, new Point(card.X + 16, card.Y + 8 + header.Height + 2));
        }

        // The note pill sits centred, 28 DIPs above the hint card.
        if (_note.Length > 0)
        {
            var note = new FormattedText(_note, System.Globalization.CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight, overlayBold, 14, Brushes.White);
            var c = new Rect((Bounds.Width - note.Width - 32) / 2, card.Y - note.Height - 28,
                note.Width + 32, note.Height + 14);
            ctx.DrawRectangle(new ImmutableSolidColorBrush(Color.Parse(classic ? skin.Accent : "#4554DE"), .95),
                null, new RoundedRect(c, classic ? c.Height / 2 : 8));
            ctx.DrawText(note, new Point(c.X + 16, c.Y + 7));
        }
    }
}
