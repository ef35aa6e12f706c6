using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Dorverex.App.Rendering;
using Dorverex.App.Services;
using Dorverex.App.ViewModels;
using Dorverex.Core.Annotations;
using Dorverex.Core.Geometry;

namespace Dorverex.App.Controls;

/// <summary>
/// The editor's drawing surface: the capture and its marks at the current zoom and pan, the
/// selection's handles and the crop, drawn through the same renderer as the export. Pointer
/// gestures become document changes on <see cref="ViewModel"/>; a whole drag is one undo step.
/// </summary>
public sealed class EditorCanvas : Control
{
    private const double MinZoom = 0.05;
    private const double MaxZoom = 16;
    // Room kept around the image when it is fitted or panned to an edge.
    private const double Padding = 16;
    // A press that moves less than this (view pixels) is a click, not a drag.
    private const double DragThreshold = 3;

    private static readonly IBrush Dim = new ImmutableSolidColorBrush(Colors.Black, 0.55);
    private static readonly IPen CropPen = new ImmutablePen(Brushes.White, 1, new ImmutableDashStyle(new double[] { 4, 3 }, 0));
    private static readonly IPen AppliedCropPen = new ImmutablePen(Brushes.White, 1);

    private enum Gesture { None, Drag, Draw, Pen, Crop }

    private EditorViewModel? _vm;
    private Vector _offset;          // view position of the image's top-left corner
    private bool _fitMode = true;    // refit on resize until the user picks a zoom

    private Gesture _gesture;
    private Document? _before;       // the document when the gesture began: Commit's roll-back point
    private Annotation? _original;   // the mark being dragged, or the one being drawn
    private Handle _handle;
    private Pt _start;
    private Point _startView;
    private Point _lastView;
    private bool _moved;
    private readonly List<Pt> _points = new();

    public EditorCanvas()
    {
        Focusable = true;
        ClipToBounds = true;
    }

    /// <summary>The editor state drawn and changed here. Set after construction, so its events
    /// are hooked in the setter.</summary>
    public EditorViewModel? ViewModel
    {
        get => _vm;
        set
        {
            if (_vm != null)
            {
                _vm.Invalidated -= InvalidateVisual;
                _vm.FitRequested -= Fit;
                _vm.ZoomRequested -= ZoomAroundCenter;
                _vm.PropertyChanged -= OnViewModelPropertyChanged;
            }
            _vm = value;
            if (_vm != null)
            {
                _vm.Invalidated += InvalidateVisual;
                _vm.FitRequested += Fit;
                _vm.ZoomRequested += ZoomAroundCenter;
                _vm.PropertyChanged += OnViewModelPropertyChanged;
            }
            Fit();
        }
    }

    /// <summary>View pixels per image pixel.</summary>
    public double Zoom { get; private set; } = 1;

    /// <summary>An image-space box in this control's coordinates.</summary>
    public Rect ToView(Box b) => new(b.X * Zoom + _offset.X, b.Y * Zoom + _offset.Y, b.W * Zoom, b.H * Zoom);

    private Point ToView(Pt p) => new(p.X * Zoom + _offset.X, p.Y * Zoom + _offset.Y);

    private Pt ToImage(Point v) => new((v.X - _offset.X) / Zoom, (v.Y - _offset.Y) / Zoom);

    private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Drawing tools show a crosshair; Select keeps the arrow.
        if (e.PropertyName == nameof(EditorViewModel.Tool))
            Cursor = _vm?.Tool == EditorTool.Select ? Cursor.Default : new Cursor(StandardCursorType.Cross);
    }

    // — viewport ———————————————————————————————————————————————————————————

    private void Fit()
    {
        _fitMode = true;
        if (_vm?.Document is not { } doc || Bounds.Width <= 0 || Bounds.Height <= 0)
        {
            InvalidateVisual();
            return;
        }
        // Never enlarges past 100 %, so a small capture stays pixel-sharp.
        double z = Math.Min(1, Math.Min((Bounds.Width - 2 * Padding) / doc.Width, (Bounds.Height - 2 * Padding) / doc.Height));
        SetView(z, ViewCenter, new Pt(doc.Width / 2.0, doc.Height / 2.0));
    }

    private void ZoomAroundCenter(double zoom)
    {
        _fitMode = false;
        SetView(zoom, ViewCenter, ToImage(ViewCenter));
    }

    private Point ViewCenter => new Rect(Bounds.Size).Center;

    /// <summary>Zoom so that image point <paramref name="at"/> sits under view point
    /// <paramref name="anchor"/>, then keep the image in view.</summary>
    private void SetView(double zoom, Point anchor, Pt at)
    {
        Zoom = Math.Clamp(zoom, MinZoom, MaxZoom);
        _offset = new Vector(anchor.X - at.X * Zoom, anchor.Y - at.Y * Zoom);
        if (_vm?.Document is { } doc)
            _offset = new Vector(Confine(_offset.X, doc.Width * Zoom, Bounds.Width),
                                 Confine(_offset.Y, doc.Height * Zoom, Bounds.Height));
        if (_vm != null) _vm.Zoom = Zoom;
        InvalidateVisual();
    }

    // An image smaller than the view is centred; a larger one may not leave more than the padding
    // empty at either edge.
    private static double Confine(double offset, double extent, double view) =>
        extent + 2 * Padding <= view ? (view - extent) / 2 : Math.Clamp(offset, view - extent - Padding, Padding);

    protected override void OnSizeChanged(SizeChangedEventArgs e)
    {
        base.OnSizeChanged(e);
        if (_fitMode) Fit();
        else SetView(Zoom, default, ToImage(default));
    }

    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        base.OnPointerWheelChanged(e);
        if (_vm?.Document is null) return;
        // The wheel zooms around the pointer: one notch is a factor of 1.25.
        _fitMode = false;
        Point at = e.GetPosition(this);
        SetView(Zoom * Math.Pow(1.25, e.Delta.Y), at, ToImage(at));
        e.Handled = true;
    }

    // — drawing ————————————————————————————————————————————————————————————

    public override void Render(DrawingContext ctx)
    {
        // A transparent fill makes the whole surface hit-testable, not only where something is drawn.
        ctx.FillRectangle(Brushes.Transparent, new Rect(Bounds.Size));
        if (_vm?.Document is not { } doc || _vm.Image is not { } image) return;

        using (ctx.PushTransform(Matrix.CreateScale(Zoom, Zoom) * Matrix.CreateTranslation(_offset)))
        {
            ctx.DrawImage(image, new Rect(0, 0, image.PixelSize.Width, image.PixelSize.Height));
            AnnotationRenderer.DrawAll(ctx, doc, image, _vm.Effects);
        }

        // The crop being dragged shows instead of the applied one.
        if (_vm.PendingCrop is { } pending) DrawCrop(ctx, doc, pending, CropPen);
        else if (doc.Crop is not null) DrawCrop(ctx, doc, doc.OutputBounds, AppliedCropPen);

        if (_vm.Selected is { } selected) DrawSelection(ctx, selected);
    }

    private void DrawCrop(DrawingContext ctx, Document doc, Box crop, IPen pen)
    {
        Rect inside = ToView(crop);
        // Everything outside the crop is dimmed.
        ctx.DrawGeometry(Dim, null, new CombinedGeometry(GeometryCombineMode.Exclude,
            new RectangleGeometry(ToView(new Box(0, 0, doc.Width, doc.Height))), new RectangleGeometry(inside)));
        ctx.DrawRectangle(null, pen, inside);
    }

    private void DrawSelection(DrawingContext ctx, Annotation a)
    {
        IBrush accent = AnnotationRenderer.BrushFor(SkinManager.Current.Accent);
        // Lines show only their end handles; a box around a diagonal would mislead.
        if (a is not LineAnnotation)
            ctx.DrawRectangle(null, new Pen(accent, 1, new DashStyle(new double[] { 4, 3 }, 0)), ToView(a.Bounds).Inflate(2));
        var handlePen = new Pen(accent, 1.5);
        foreach (var (_, pt) in HitTest.Handles(a))
            ctx.DrawEllipse(Brushes.White, handlePen, ToView(pt), HitTest.HandleRadius - 1, HitTest.HandleRadius - 1);
    }

    // — pointer ————————————————————————————————————————————————————————————

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        if (_vm == null || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        // A press outside the open text box only ends the edit (taking the focus ends it too).
        bool editing = _vm.IsEditingText;
        Focus();
        e.Handled = true;
        if (editing)
        {
            _vm.EndTextEdit();
            return;
        }
        if (_vm.Document is not { } doc) return;

        _startView = _lastView = e.GetPosition(this);
        _start = ToImage(_startView);
        _before = doc;
        _moved = false;

        switch (_vm.Tool)
        {
            case EditorTool.Select:
            {
                // Handles are drawn at a fixed view size, so the tolerance is in view pixels.
                double tolerance = HitTest.HandleRadius / Zoom;
                Annotation? target = null;
                Handle handle = Handle.None;
                if (_vm.Selected is { } selected && (handle = HitTest.HandleAt(selected, _start, tolerance)) != Handle.None)
                    target = selected;
                else if (doc.TopmostAt(_start, tolerance) is { } hit)
                    (target, handle) = (hit, Handle.Move);
                if (target == null)
                {
                    _vm.SelectedId = null;
                    return;
                }
                if (e.ClickCount == 2 && target.HasText)
                {
                    _vm.BeginTextEdit(target.Id);
                    return;
                }
                _vm.SelectedId = target.Id;
                (_original, _handle) = (target, handle);
                Begin(Gesture.Drag, e);
                break;
            }
            case EditorTool.Crop:
                _start = Confine(_start, doc);
                Begin(Gesture.Crop, e);
                break;
            case EditorTool.Step:
                // A step badge is placed by a click; there is nothing to drag out.
                if (_vm.CreateMark(_start, _start) is { } step) _vm.Push(doc.Add(step));
                break;
            case EditorTool.Pen or EditorTool.Highlighter:
                if (_vm.CreateMark(_start, _start) is not { } stroke) return;
                _points.Clear();
                _points.Add(_start);
                _original = stroke;
                _vm.Amend(doc.Add(stroke));
                Begin(Gesture.Pen, e);
                break;
            default:
                if (_vm.CreateMark(_start, _start) is not { } made) return;
                _original = made;
                _vm.Amend(doc.Add(made));
                Begin(Gesture.Draw, e);
                break;
        }
    }

    private void Begin(Gesture gesture, PointerPressedEventArgs e)
    {
        _gesture = gesture;
        e.Pointer.Capture(this);
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (_gesture == Gesture.None || _vm == null || _before == null) return;
        Point view = _lastView = e.GetPosition(this);
        _moved |= Point.Distance(view, _startView) >= DragThreshold;
        Pt p = ToImage(view);
        switch (_gesture)
        {
            case Gesture.Drag when _moved:
                bool shift = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
                _vm.Amend(_before.Replace(HitTest.Drag(_original!, _handle, p - _start, shift)));
                break;
            case Gesture.Pen:
                _points.Add(p);
                _vm.Amend(_before.Replace(((PenAnnotation)_original!) with { Points = _points.ToArray() }));
                break;
            case Gesture.Draw when _moved:
                if (_vm.CreateMark(_start, p) is { } made) _vm.Amend(_before.Replace(made with { Id = _original!.Id }));
                break;
            case Gesture.Crop when _moved:
                _vm.PendingCrop = Box.FromPoints(_start, Confine(p, _before));
                break;
        }
        e.Handled = true;
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        if (_gesture == Gesture.None) return;
        Finish(ToImage(e.GetPosition(this)));
        e.Pointer.Capture(null);
        e.Handled = true;
    }

    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
    {
        base.OnPointerCaptureLost(e);
        // A drag cut short (the window lost the pointer) ends where the pointer was last seen.
        if (_gesture != Gesture.None) Finish(ToImage(_lastView));
    }

    /// <summary>Ends the gesture: the live preview becomes one history entry.</summary>
    private void Finish(Pt end)
    {
        var gesture = _gesture;
        _gesture = Gesture.None;
        if (_vm == null || _before == null) return;
        switch (gesture)
        {
            case Gesture.Drag or Gesture.Pen:
                _vm.Commit(_before);
                break;
            case Gesture.Draw when _original is TextAnnotation or CalloutAnnotation:
            {
                // A click or a small drag still gets a box that holds a line of text.
                double lines = _original is TextAnnotation ? 1.6 : 2.4;
                Box box = _moved ? Box.FromPoints(_start, end) : new Box(_start.X, _start.Y, 0, 0);
                var corner = new Pt(box.X + Math.Max(box.W, _vm.FontSize * 8), box.Y + Math.Max(box.H, _vm.FontSize * lines));
                if (_vm.CreateMark(box.TopLeft, corner) is not { } made) return;
                made = made with { Id = _original!.Id };
                _vm.Amend(_before.Replace(made));
                _vm.Commit(_before);
                _vm.BeginTextEdit(made.Id);
                break;
            }
            case Gesture.Draw:
                // A click without a drag leaves no empty shape behind.
                if (!_moved) _vm.Amend(_before);
                _vm.Commit(_before);
                break;
        }
        _original = null;
        _before = null;
    }

    private static Pt Confine(Pt p, Document doc) =>
        new(Math.Clamp(p.X, 0, doc.Width), Math.Clamp(p.Y, 0, doc.Height));
}
