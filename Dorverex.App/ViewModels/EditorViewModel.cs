/*
 * Holds the state of an image annotation editor: the loaded pixels and their display bitmap, an
 * undoable history of immutable Document values, the selection, the active tool and the style
 * options for new marks. Edits go through Push, or through Amend during a drag followed by Commit.
 * Push records history, notifies bindings, raises Invalidated for the canvas and restarts a 700 ms
 * debounce timer that writes the annotations to a sidecar file beside the image. Style properties
 * work in both directions: selecting a mark copies its styles into them under the
 * _syncingSelection guard, and changing them while a mark is selected pushes a restyled copy.
 * Open, Load and Close swap the whole per-image state, and opening another capture first settles
 * pending text and sidecar writes.
 */
using System.Collections.ObjectModel;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dorverex.Core;
using Dorverex.Core.Annotations;
using Dorverex.Core.Capture;
using Dorverex.Core.Geometry;
using Dorverex.Core.I18n;
using Dorverex.Core.Library;
using Dorverex.App.Platform;
using Dorverex.App.Rendering;
using Dorverex.App.Services;

namespace Dorverex.App.ViewModels;

/// <summary>The whole annotation-editor state: the captured pixels, the
/// mutable document above them, history, and the tools.</summary>
public sealed partial class EditorViewModel : ObservableObject
{
    /// <summary>
    /// Refilled from the store by RefreshRecent, with IsCurrent marking the capture that is open.
    /// </summary>
    public ObservableCollection<RecentItem> Recent { get; } = new();
    /// <summary>
    /// One swatch per palette colour; OnColorChanged keeps IsSelected on the swatches whose hex
    /// matches Color, and red starts selected to match Color's default.
    /// </summary>
    public IReadOnlyList<SwatchItem> Swatches { get; } = MarkColors.All
        .Select(h => new SwatchItem(h) { IsSelected = h == MarkColors.Red }).ToList();

    /// <summary>
    /// Display bitmap built from Pixels; HasImage reads it, and Load and Close dispose the old one
    /// before replacing it.
    /// </summary>
    [ObservableProperty] private Bitmap? image;
    /// <summary>
    /// Null when nothing is open or a document was loaded without a path; the sidecar path and each
    /// recent item's IsCurrent flag are derived from it.
    /// </summary>
    [ObservableProperty] private string? imagePath;
    [ObservableProperty] private string title = "";
    [ObservableProperty] private string sizeText = "";
    [ObservableProperty] private string status = "";
    /// <summary>
    /// The zoom commands never set this directly; they ask the view through ZoomRequested and the
    /// view writes back the scale it applies.
    /// </summary>
    [ObservableProperty] private double zoom = 1.0;

    [ObservableProperty] private EditorTool tool = EditorTool.Select;
    /// <summary>
    /// An id rather than an object reference, so the selection survives history steps that replace
    /// the mark with a new record; Selected resolves it against the current document.
    /// </summary>
    [ObservableProperty] private Guid? selectedId;
    /// <summary>
    /// Crop rectangle being dragged before ApplyCrop writes it into the document; leaving the crop
    /// tool clears it.
    /// </summary>
    [ObservableProperty] private Box? pendingCrop;
    /// <summary>
    /// Id of the mark whose text is open for inline editing; EditingText holds the unsaved text
    /// until EndTextEdit.
    /// </summary>
    [ObservableProperty] private Guid? editingId;

    // — the pen/brush used for *new* marks. Changing it while something is
    // selected restyles that object (see UpdateSelected).
    [ObservableProperty] private string color = MarkColors.Red;
    /// <summary>
    /// When applied to a selected mark, OnStrokeWidthChanged clamps this to 1–60.
    /// </summary>
    [ObservableProperty] private double strokeWidth = 4;
    [ObservableProperty] private double opacity = 1;
    [ObservableProperty] private double fontSize = 24;
    [ObservableProperty] private bool bold = true;
    [ObservableProperty] private bool fillEnabled;
    /// <summary>
    /// Cast to TextBackground; restyling a selected text clamps it to 0–2.
    /// </summary>
    [ObservableProperty] private int textBackgroundIndex;
    /// <summary>
    /// Cast to BlurStyle; restyling a selected blur clamps it to 0–1.
    /// </summary>
    [ObservableProperty] private int blurStyleIndex;
    /// <summary>
    /// Restyling a selected blur clamps this to 2–64.
    /// </summary>
    [ObservableProperty] private int blurStrength = 12;
    [ObservableProperty] private double stepSize = 36;
    /// <summary>
    /// Remagnify clamps this to 1.5–8 when it is applied to a selected magnifier.
    /// </summary>
    [ObservableProperty] private double magnifierFactor = 2;
    [ObservableProperty] private bool arrowHead = true;
    [ObservableProperty] private double cornerRadius = 4;
    /// <summary>
    /// Number the next step mark receives; Load and Push keep it at the document's NextStepNumber,
    /// except while a selected step shows and edits its own number.
    /// </summary>
    [ObservableProperty] private int stepNumber = 1;
    [ObservableProperty] private string editingText = "";

    /// <summary>
    /// Null before the first load and after Close; every history-dependent member checks for that.
    /// </summary>
    private History<Document>? _history;
    /// <summary>
    /// Each change restarts this timer, so the sidecar is written 700 ms after the last edit of a
    /// burst; while it runs, IsEnabled also signals edits not yet on disk.
    /// </summary>
    private readonly DispatcherTimer _autosave;
    /// <summary>
    /// Clears Status three seconds after the most recent Flash.
    /// </summary>
    private readonly DispatcherTimer _statusTimer;
    /// <summary>
    /// True while SyncFromSelection writes the style properties, so their change handlers do not
    /// push those same values back as a new history entry.
    /// </summary>
    private bool _syncingSelection;

    /// <summary>
    /// Raised whenever the canvas must redraw.
    /// </summary>
    public event Action? Invalidated;
    /// <summary>
    /// Requests to the view, which owns the viewport and works out the fit or applies the requested
    /// zoom.
    /// </summary>
    public event Action? FitRequested;
    public event Action<double>? ZoomRequested;

    public EditorViewModel()
    {
        // The handler stops the timer before saving, so the save runs once per burst of edits
        // rather than every 700 ms.
        _autosave = new DispatcherTimer(TimeSpan.FromMilliseconds(700), DispatcherPriority.Background,
            (_, _) => { _autosave.Stop(); SaveSidecar(); });
        _statusTimer = new DispatcherTimer(TimeSpan.FromSeconds(3), DispatcherPriority.Background,
            (_, _) => { _statusTimer.Stop(); Status = ""; });
        // This constructor starts a timer at once; both run only when an edit or a message starts
        // them, or a fresh editor would report its marks saved.
        _autosave.Stop();
        _statusTimer.Stop();
        // The capture event may be raised off the UI thread, so the refresh is posted to the
        // dispatcher before the bound collection is touched.
        AppServices.Capture.CaptureAdded += _ => Dispatcher.UIThread.Post(RefreshRecent);
        RefreshRecent();
    }

    /// <summary>
    /// Null when no image is open.
    /// </summary>
    public Document? Document => _history?.Current;
    public CapturedImage? Pixels { get; private set; }
    public EffectCache? Effects { get; private set; }
    public bool HasImage => Image != null;
    public bool CanUndo => _history?.CanUndo == true;
    public bool CanRedo => _history?.CanRedo == true;
    /// <summary>
    /// Looked up on every read, so it yields null once the id no longer exists in the current
    /// document.
    /// </summary>
    public Annotation? Selected => SelectedId is { } id ? Document?.Find(id) : null;

    /// <summary>
    /// For example, Zoom 1.25 shows "125%".
    /// </summary>
    public string ZoomText => $"{Math.Round(Zoom * 100)}%";

    /// <summary>
    /// The crop lives in the document, so applying or clearing it is undoable like any mark.
    /// </summary>
    public bool HasCrop => Document?.Crop != null;
    /// <summary>The crop panel shows while cropping or while a crop is applied.</summary>
    public bool ShowCrop => Tool == EditorTool.Crop || HasCrop;
    public bool HasPendingCrop => PendingCrop != null;
    public bool IsEditingText => EditingId != null;

    // What the options dock should show: the selection's styles while it exists,
    // otherwise whatever the active tool would create.
    public bool HasSelection => Selected != null;

    /// <summary>
    /// The selection's type wins over the tool: with a text mark selected the stroke options hide,
    /// while with the Rect tool and nothing selected they show.
    /// </summary>
    public bool ShowStroke => Selected is not null
        ? Selected is not (TextAnnotation or StepAnnotation or BlurAnnotation or HighlightAnnotation)
        : Tool is not (EditorTool.Highlight or EditorTool.Text or EditorTool.Step or EditorTool.Blur or EditorTool.Crop);
    public bool ShowFill => Selected is RectAnnotation or EllipseAnnotation ||
                            (Selected == null && Tool is EditorTool.Rect or EditorTool.Ellipse);
    public bool ShowText => Selected is TextAnnotation or CalloutAnnotation ||
                            (Selected == null && Tool is EditorTool.Text or EditorTool.Callout);
    public bool ShowTextBackground => Selected is TextAnnotation || (Selected == null && Tool == EditorTool.Text);
    public bool ShowBlur => Selected is BlurAnnotation || (Selected == null && Tool == EditorTool.Blur);
    public bool ShowStep => Selected is StepAnnotation || (Selected == null && Tool == EditorTool.Step);
    public bool ShowMagnifier => Selected is MagnifierAnnotation || (Selected == null && Tool == EditorTool.Magnifier);
    public bool ShowArrow => Selected is LineAnnotation || (Selected == null && Tool is EditorTool.Arrow or EditorTool.Line);
    public bool ShowCorner => Selected is RectAnnotation || (Selected == null && Tool == EditorTool.Rect);
    /// <summary>
    /// Opacity hides only for the crop tool with nothing selected.
    /// </summary>
    public bool ShowOpacity => Selected != null || Tool != EditorTool.Crop;

    /// <summary>
    /// Shared refresh after document changes; the command notifications make the Undo and Redo
    /// buttons re-read CanUndo and CanRedo.
    /// </summary>
    private void Invalidate()
    {
        Invalidated?.Invoke();
        OnPropertyChanged(nameof(CanUndo));
        OnPropertyChanged(nameof(CanRedo));
        OnPropertyChanged(nameof(HasCrop));
        OnPropertyChanged(nameof(ShowCrop));
        UndoCommand.NotifyCanExecuteChanged();
        RedoCommand.NotifyCanExecuteChanged();
    }

    // — loading ————————————————————————————————————————————————————————————

    public void Open(string imagePath)
    {
        // The capture being left keeps its edits.
        CommitPending();
        // Any failure here is reported in the status line, and because Load runs only on success,
        // the previously open capture stays in place.
        try
        {
            var pixels = ImageCodec.Load(imagePath);
            // The sidecar holds the annotations as JSON beside the image.
            var sidecar = CaptureStore.SidecarFor(imagePath);
            Document doc;
            if (File.Exists(sidecar))
            {
                try
                {
                    // Width and height come from the decoded pixels, not the stored JSON, so the
                    // document always matches the image that was actually loaded.
                    doc = DocumentJson.Deserialize(File.ReadAllText(sidecar)).Doc
                        with { Width = pixels.Width, Height = pixels.Height };
                }
                catch
                {
                    // A corrupt sidecar must not lock the user out of the capture.
                    doc = Document.Empty(pixels.Width, pixels.Height);
                }
            }
            else
                doc = Document.Empty(pixels.Width, pixels.Height);
            Load(pixels, doc, imagePath);
        }
        catch (Exception e) { Flash(Loc.F("common.error", ("error", e.Message))); }
    }

    /// <summary>
    /// Swaps every per-image object at once; callers pass the document to start the history from
    /// and the path to save it against.
    /// </summary>
    private void Load(CapturedImage pixels, Document doc, string? path)
    {
        // The outgoing effect cache and bitmap are disposed here because their references are
        // overwritten just below.
        Effects?.Dispose();
        Image?.Dispose();
        Pixels = pixels;
        Effects = new EffectCache(pixels);
        Image = ImageCodec.ToAvalonia(pixels);
        ImagePath = path;
        Title = path == null ? "" : Path.GetFileNameWithoutExtension(path);
        SizeText = Loc.F("editor.size", ("w", pixels.Width), ("h", pixels.Height));
        // Each opened capture starts a fresh history, so undo never crosses into another image;
        // it keeps at most 200 undo steps.
        _history = new History<Document>(doc, 200);
        // Selection, crop and text-edit state hold ids from the previous document, so they are
        // reset.
        SelectedId = null;
        PendingCrop = null;
        EditingId = null;
        // Step numbering continues from the steps the loaded document already contains.
        StepNumber = doc.NextStepNumber;
        OnPropertyChanged(nameof(HasImage));
        OnPropertyChanged(nameof(Document));
        // Marks which recent entry is now open.
        foreach (var item in Recent) item.IsCurrent = item.Path == path;
        Invalidate();
        // A newly loaded image is fitted to the view.
        FitRequested?.Invoke();
    }

    // — history ————————————————————————————————————————————————————————————

    /// <summary>Apply a change and record it as one history entry.</summary>
    public void Push(Document doc)
    {
        // With no image open the change is dropped.
        if (_history == null) return;
        _history.Push(doc);
        // Keeps the next step number in step with the document after adds, deletes and duplicates;
        // while a step is selected the number is that step's own, which a change would renumber.
        if (Selected is not StepAnnotation) StepNumber = doc.NextStepNumber;
        // Selected is raised again because the selected mark may now be a new record with the same
        // id.
        OnPropertyChanged(nameof(Document));
        OnPropertyChanged(nameof(Selected));
        Invalidate();
        // Stop then Start restarts the 700 ms debounce from this edit.
        _autosave.Stop();
        _autosave.Start();
    }

    /// <summary>Replace the live document without recording (mid-drag preview).</summary>
    public void Amend(Document doc)
    {
        // Neither recorded nor autosaved: the timer is not restarted, so a drag only becomes
        // saveable when Commit pushes it.
        _history?.Amend(doc);
        OnPropertyChanged(nameof(Document));
        // Only the canvas redraws; undo availability is refreshed when Commit pushes the result.
        Invalidated?.Invoke();
    }

    /// <summary>Commit a preview: roll the live document back to <paramref name="before"/>
    /// and push the previewed value, so a whole drag is one history entry.</summary>
    public void Commit(Document before)
    {
        if (_history == null) return;
        var after = _history.Current;
        // When the drag changed nothing, the current value is still the before instance and no
        // empty entry is recorded.
        if (ReferenceEquals(after, before)) return;
        // Restoring the start value first makes history see one step from before to after, so a
        // drag of many Amend frames undoes in a single step back to where it began.
        _history.Amend(before);
        Push(after);
    }

    [RelayCommand(CanExecute = nameof(CanUndo))]
    private void Undo()
    {
        // An open inline edit is closed and committed before the history moves.
        EndTextEdit(commit: true);
        _history?.Undo();
        AfterHistoryJump();
    }

    [RelayCommand(CanExecute = nameof(CanRedo))]
    private void Redo()
    {
        // As with Undo, inline editing ends before the history moves.
        EndTextEdit(commit: true);
        _history?.Redo();
        AfterHistoryJump();
    }

    /// <summary>
    /// Shared follow-up to undo and redo: fix up the selection, copy the selection's styles into
    /// the options, refresh, and restart autosave because the document now differs from the
    /// sidecar.
    /// </summary>
    private void AfterHistoryJump()
    {
        // For example, undoing the creation of the selected mark removes it, so the selection is
        // cleared.
        if (SelectedId is { } id && Document?.Find(id) == null) SelectedId = null;
        OnPropertyChanged(nameof(Document));
        OnPropertyChanged(nameof(Selected));
        SyncFromSelection();
        Invalidate();
        _autosave.Stop();
        _autosave.Start();
    }

    // — selection & tool state —————————————————————————————————————————————

    private void NotifyPanels()
    {
        // Each derived panel property depends on Selected and Tool, so all of them are raised
        // together.
        foreach (string p in new[] { nameof(Selected), nameof(HasSelection), nameof(ShowStroke),
            nameof(ShowFill), nameof(ShowText), nameof(ShowTextBackground), nameof(ShowBlur),
            nameof(ShowStep), nameof(ShowMagnifier), nameof(ShowArrow), nameof(ShowCorner),
            nameof(ShowCrop), nameof(ShowOpacity) })
            OnPropertyChanged(p);
        Invalidated?.Invoke();
    }

    /// <summary>
    /// ZoomText is derived from Zoom, so bindings are told it changed too.
    /// </summary>
    partial void OnZoomChanged(double value) => OnPropertyChanged(nameof(ZoomText));

    // Selecting an annotation shows its properties in the inspector.
    partial void OnSelectedIdChanged(Guid? value)
    {
        SyncFromSelection();
        NotifyPanels();
    }

    partial void OnToolChanged(EditorTool value)
    {
        // Picking a drawing tool clears the selection, so the options dock shows that tool's
        // values.
        if (value != EditorTool.Select) SelectedId = null;
        // Leaving the crop tool drops a crop that was dragged but not applied.
        if (value != EditorTool.Crop) PendingCrop = null;
        NotifyPanels();
    }

    partial void OnPendingCropChanged(Box? value)
    {
        OnPropertyChanged(nameof(HasPendingCrop));
        OnPropertyChanged(nameof(ShowCrop));
        Invalidated?.Invoke();
    }

    partial void OnEditingIdChanged(Guid? value) => OnPropertyChanged(nameof(IsEditingText));

    partial void OnColorChanged(string value)
    {
        // Case-insensitive, so "#ff0000" and "#FF0000" select the same swatch.
        foreach (var swatch in Swatches)
            swatch.IsSelected = string.Equals(swatch.Hex, value, StringComparison.OrdinalIgnoreCase);
        // With a selection this pushes a recoloured copy; with none, UpdateSelected returns and
        // the value only styles the next mark.
        UpdateSelected(a => a with { Color = value });
    }

    partial void OnStrokeWidthChanged(double value) =>
        UpdateSelected(a => a with { Width = Math.Clamp(value, 1.0, 60.0) });

    partial void OnOpacityChanged(double value) =>
        UpdateSelected(a => a with { Opacity = Math.Clamp(value, 0.05, 1.0) });

    partial void OnFontSizeChanged(double value) => UpdateSelected(a => a switch
    {
        TextAnnotation t => t with { FontSize = Math.Clamp(value, 8.0, 200.0) },
        CalloutAnnotation c => c with { FontSize = Math.Clamp(value, 8.0, 200.0) },
        _ => a,
    });

    partial void OnBoldChanged(bool value) =>
        UpdateSelected(a => a is TextAnnotation t ? t with { Bold = value } : a);

    /// <summary>
    /// Fill reuses the mark's own stroke colour; switching it off sets Fill to null.
    /// </summary>
    partial void OnFillEnabledChanged(bool value) => UpdateSelected(a => a switch
    {
        RectAnnotation r => r with { Fill = value ? r.Color : null },
        EllipseAnnotation e => e with { Fill = value ? e.Color : null },
        _ => a,
    });

    partial void OnTextBackgroundIndexChanged(int value) =>
        UpdateSelected(a => a is TextAnnotation t ? t with { Background = (TextBackground)Math.Clamp(value, 0, 2) } : a);

    partial void OnBlurStyleIndexChanged(int value) =>
        UpdateSelected(a => a is BlurAnnotation b ? b with { Style = (BlurStyle)Math.Clamp(value, 0, 1) } : a);

    partial void OnBlurStrengthChanged(int value) =>
        UpdateSelected(a => a is BlurAnnotation b ? b with { Strength = Math.Clamp(value, 2, 64) } : a);

    partial void OnStepSizeChanged(double value) =>
        UpdateSelected(a => a is StepAnnotation s ? s with { Size = Math.Clamp(value, 16.0, 200.0) } : a);

    /// <summary>
    /// The magnifier's display box is resized along with the factor, via Remagnify.
    /// </summary>
    partial void OnMagnifierFactorChanged(double value) =>
        UpdateSelected(a => a is MagnifierAnnotation m ? Remagnify(m, value) : a);

    partial void OnArrowHeadChanged(bool value) =>
        UpdateSelected(a => a is LineAnnotation l ? l with { Arrow = value } : a);

    partial void OnCornerRadiusChanged(double value) =>
        UpdateSelected(a => a is RectAnnotation r ? r with { CornerRadius = Math.Clamp(value, 0.0, 60.0) } : a);

    /// <summary>
    /// Step numbers are kept at 1 or above.
    /// </summary>
    partial void OnStepNumberChanged(int value) =>
        UpdateSelected(a => a is StepAnnotation s ? s with { Number = Math.Max(1, value) } : a);

    /// <summary>Copies the selection's properties into the tool options so the
    /// panels show what is being edited. Suppressed while applying them back.</summary>
    private void SyncFromSelection()
    {
        // With nothing selected the options keep the tool's values.
        if (Selected is not { } a) return;
        _syncingSelection = true;
        try
        {
            // Each assignment fires its change handler, which returns at once because the guard is
            // set.
            Color = a.Color;
            StrokeWidth = a.Width;
            Opacity = a.Opacity;
            // Only properties the selected type carries are copied; the others keep their last
            // tool values.
            switch (a)
            {
                case TextAnnotation t:
                    FontSize = t.FontSize; Bold = t.Bold;
                    TextBackgroundIndex = (int)t.Background;
                    break;
                case CalloutAnnotation c: FontSize = c.FontSize; break;
                case RectAnnotation r: FillEnabled = r.Fill != null; CornerRadius = r.CornerRadius; break;
                case EllipseAnnotation e: FillEnabled = e.Fill != null; break;
                case BlurAnnotation bl: BlurStyleIndex = (int)bl.Style; BlurStrength = bl.Strength; break;
                case StepAnnotation s: StepSize = s.Size; StepNumber = s.Number; break;
                case MagnifierAnnotation m: MagnifierFactor = m.Factor; break;
                case LineAnnotation l: ArrowHead = l.Arrow; break;
            }
        }
        finally { _syncingSelection = false; }
    }

    /// <summary>Apply a style change to the selection, or — when nothing is
    /// selected — keep it for the next object the active tool creates.</summary>
    private void UpdateSelected(Func<Annotation, Annotation> change)
    {
        // Returns early during sync, with no selection or with no document, so in those cases
        // changes only affect new marks.
        if (_syncingSelection || Selected is not { } a || Document == null) return;
        var next = change(a);
        // Records are compared by value, so setting a style to the value the mark already has,
        // such as its own colour, adds no history entry.
        if (Equals(next, a)) return;
        Push(Document.Replace(next));
    }

    /// <summary>Keep a magnifier's crop in sync with its zoom factor.</summary>
    private static MagnifierAnnotation Remagnify(MagnifierAnnotation m, double factor)
    {
        // For example, a 100×50 source at factor 3 gets a 300×150 box with the same top-left
        // corner.
        factor = Math.Clamp(factor, 1.5, 8);
        return m with
        {
            Factor = factor,
            Box = new Box(m.Box.X, m.Box.Y, m.Source.W * factor, m.Source.H * factor),
        };
    }

    [RelayCommand]
    private void SetTool(string name) => Tool = Enum.Parse<EditorTool>(name);

    [RelayCommand]
    private void SetColor(string hex) => Color = hex;

    /// <summary>Build a new annotation from a drag gesture in image pixels.
    /// Returns null for tools that do not draw marks.</summary>
    public Annotation? CreateMark(Pt a, Pt b)
    {
        // Shape tools use the box spanned by the two drag points, while line tools keep the points
        // themselves, so the arrow direction follows the drag.
        var box = Box.FromPoints(a, b);
        // Tools that draw nothing, such as Select and Crop, return null. The callout tail sits a
        // quarter of the way across and 30 px below the box, or 0.6 of its height if that is
        // larger: a box 100 high puts the tail 60 px down. The magnifier's box is placed 20 px
        // right of its source and scaled by the factor.
        return Tool switch
        {
            EditorTool.Arrow => new LineAnnotation { A = a, B = b, Arrow = ArrowHead,
                Color = Color, Width = StrokeWidth, Opacity = Opacity },
            EditorTool.Line => new LineAnnotation { A = a, B = b, Arrow = false,
                Color = Color, Width = StrokeWidth, Opacity = Opacity },
            EditorTool.Rect => new RectAnnotation { Box = box,
                Fill = FillEnabled ? Color : null, CornerRadius = CornerRadius,
                Color = Color, Width = StrokeWidth, Opacity = Opacity },
            EditorTool.Ellipse => new EllipseAnnotation { Box = box,
                Fill = FillEnabled ? Color : null, Color = Color, Width = StrokeWidth, Opacity = Opacity },
            EditorTool.Pen => new PenAnnotation
            {
                Points = new[] { a, b }, Color = Color, Width = StrokeWidth, Opacity = Opacity,
            },
            // The highlighter is a translucent pen and keeps its own colour.
            EditorTool.Highlighter => new PenAnnotation
            {
                Points = new[] { a, b }, Highlight = true,
                Color = Color == MarkColors.Red ? MarkColors.Yellow : Color,
                Width = StrokeWidth, Opacity = Opacity,
            },
            EditorTool.Highlight => new HighlightAnnotation { Box = box,
                Color = Color == MarkColors.Red ? MarkColors.Yellow : Color, Opacity = 0.45 },
            EditorTool.Text => new TextAnnotation { Box = box, Text = "",
                FontSize = FontSize, Bold = Bold, Background = (TextBackground)TextBackgroundIndex,
                Color = Color, Width = 0, Opacity = Opacity },
            EditorTool.Callout => new CalloutAnnotation
            {
                Box = box, Tail = new Pt(box.X + box.W * 0.25, box.Bottom + Math.Max(30, box.H * 0.6)),
                Text = "", FontSize = FontSize,
                Color = Color, Width = Math.Max(2, StrokeWidth / 2), Opacity = Opacity,
            },
            EditorTool.Step => new StepAnnotation { Center = b, Number = StepNumber, Size = StepSize,
                Color = Color, Opacity = Opacity },
            EditorTool.Blur => new BlurAnnotation { Box = box, Style = (BlurStyle)BlurStyleIndex,
                Strength = BlurStrength, Width = 0 },
            EditorTool.Magnifier => new MagnifierAnnotation
            {
                Source = box,
                Box = new Box(box.Right + 20, box.Y, box.W * MagnifierFactor, box.H * MagnifierFactor),
                Factor = MagnifierFactor,
                Color = Color, Width = Math.Max(2, StrokeWidth / 2), Opacity = Opacity,
            },
            _ => null!,
        };
    }

    // — object commands ————————————————————————————————————————————————————

    [RelayCommand]
    private void Delete()
    {
        // Both a document and a selection are needed.
        if (Document is null || SelectedId is not { } id) return;
        // Inline editing is cleared so the text editor is no longer tied to a mark that is about
        // to be removed.
        EditingId = null;
        Push(Document.Remove(id));
        SelectedId = null;
    }

    [RelayCommand]
    private void Duplicate()
    {
        if (Document is null || Selected is not { } a) return;
        // Offset by 20 px each way so the copy is visible beside the original, and given a fresh
        // id so the two can be selected apart.
        var copy = a.Translate(20, 20).WithNewId();
        // A steps copy must not share a number with the original.
        if (copy is StepAnnotation s) copy = s with { Number = Document.NextStepNumber };
        Push(Document.Add(copy));
        // The copy becomes the selection, so further edits apply to it.
        SelectedId = copy.Id;
    }

    [RelayCommand]
    private void ToFront()
    { if (Document is { } d && SelectedId is { } id) Push(d.BringToFront(id)); }

    [RelayCommand]
    private void ToBack()
    { if (Document is { } d && SelectedId is { } id) Push(d.SendToBack(id)); }

    [RelayCommand]
    private void ApplyCrop()
    {
        if (Document is null || PendingCrop is not { } crop) return;
        // The crop becomes part of the document, so it can be undone.
        Push(Document.WithCrop(crop));
        PendingCrop = null;
        // Switching to Select also clears PendingCrop through OnToolChanged.
        Tool = EditorTool.Select;
    }

    [RelayCommand]
    private void ClearCrop()
    {
        PendingCrop = null;
        // Pushes only when a crop is applied, so clearing with no crop adds no empty entry.
        if (Document?.Crop != null) Push(Document.WithCrop(null));
    }

    [RelayCommand]
    private void Deselect()
    {
        // Each call peels off one layer: first a pending crop, then the selection, and finally the
        // tool goes back to Select.
        EndTextEdit(commit: true);
        if (PendingCrop is not null) { PendingCrop = null; return; }
        if (SelectedId is not null) { SelectedId = null; return; }
        Tool = EditorTool.Select;
    }

    // — viewport ———————————————————————————————————————————————————————————

    [RelayCommand] private void Fit() => FitRequested?.Invoke();
    /// <summary>
    /// Steps by 1.25: from 100%, zoom in asks for 125% and zoom out asks for 80%.
    /// </summary>
    [RelayCommand]
    private void ZoomIn() => ZoomRequested?.Invoke(Zoom * 1.25);
    [RelayCommand]
    private void ZoomOut() => ZoomRequested?.Invoke(Zoom / 1.25);
    [RelayCommand]
    private void ActualSize() => ZoomRequested?.Invoke(1.0);

    /// <summary>Arrow keys nudge the selection; the view owns the key handling.</summary>
    public void Nudge(double dx, double dy)
    {
        if (Document is null || Selected is not { } a) return;
        // Each nudge is its own history entry.
        Push(Document.Replace(a.Translate(dx, dy)));
    }

    // — inline text editing ————————————————————————————————————————————————

    public void BeginTextEdit(Guid id)
    {
        var a = Document?.Find(id);
        // Only marks that report HasText can be edited inline.
        if (a == null || !a.HasText) return;
        SelectedId = id;
        EditingText = a is TextAnnotation t ? t.Text
                    : a is CalloutAnnotation c ? c.Text
                    : "";
        // EditingId is set last, so anything reacting to IsEditingText already sees the loaded
        // text.
        EditingId = id;
    }

    public void EndTextEdit(bool commit = true)
    {
        // Does nothing when no edit is open, so Undo, Flatten and Deselect can call it freely.
        if (EditingId is not { } id || Document == null) return;
        // Cleared before any push, so the pushes below run with editing already ended.
        EditingId = null;
        if (Document.Find(id) is not { } a) return;
        if (commit)
        {
            // Trailing whitespace is dropped; "Hi \n" becomes "Hi".
            var text = EditingText.TrimEnd();
            Annotation updated = a switch
            {
                TextAnnotation t => t with { Text = text },
                CalloutAnnotation c => c with { Text = text },
                _ => a,
            };
            // Empty text removes the mark, so placing a text box and typing nothing leaves nothing
            // behind.
            if (text.Length == 0)
            {
                Push(Document.Remove(id));
                SelectedId = null;
            }
            else if (!Equals(updated, a)) Push(Document.Replace(updated));
        }
        // Redraws even when the edit was cancelled, so the canvas reflects that editing has ended.
        Invalidated?.Invoke();
    }

    // — autosave & files ———————————————————————————————————————

    /// <summary>True when committing a capture would actually change its
    /// files — i.e. there are edits the user would lose by not saving.</summary>
    public bool HasUnsavedWork =>
        Document != null && (IsEditingText || _autosave.IsEnabled);

    /// <summary>Settle everything a capture may be about to throw away:
    /// commit an open inline edit (the debounced push) and write the
    /// sidecar right away, so the capture being exited keeps its edits.</summary>
    public void CommitPending()
    {
        // The inline edit is committed first, because its push restarts the timer that the next
        // check reads.
        if (IsEditingText) EndTextEdit(commit: true);
        // If the timer is not running, the sidecar already matches the document.
        if (!_autosave.IsEnabled) return;
        _autosave.Stop();
        SaveSidecar();
    }

    /// <summary>The bundle carries the file name but never an absolute path.</summary>
    private void SaveSidecar()
    {
        // A document loaded without a path has nowhere to save.
        if (Document == null || ImagePath == null) return;
        try
        {
            var path = CaptureStore.SidecarFor(ImagePath);
            // A document with no marks and no crop removes its sidecar, so a capture whose marks
            // were all deleted reopens clean.
            if (Document.Annotations.Count == 0 && Document.Crop == null)
            {
                if (File.Exists(path)) File.Delete(path);
            }
            else
                File.WriteAllText(path, DocumentJson.Serialize(Document, Path.GetFileName(ImagePath)));
            // The same message confirms both a write and a delete.
            Flash(Loc.T("editor.autosaved"));
        }
        catch (Exception e) { Flash(Loc.F("common.error", ("error", e.Message))); }
    }

    /// <summary>Bake the current document into pixels (Rendering.Exporter).
    /// Null when there is no image to flatten.</summary>
    public (CapturedImage pixels, byte[] png)? Flatten()
    {
        if (Document is null || Image is null) return null;
        // Inline text still being typed is committed so it appears in the output.
        EndTextEdit(commit: true);
        return Exporter.Flatten(Document, Image, Effects);
    }

    [RelayCommand]
    private void CopyImage()
    {
        try
        {
            // Nothing is copied when there is no image.
            if (Flatten() is not { } f) return;
            PlatformServices.SetClipboardImage(f.pixels, f.png);
            Flash(Loc.T("common.copied"));
        }
        catch (Exception e) { Flash(Loc.F("common.error", ("error", e.Message))); }
    }

    public void SaveFlattened(string path, string format, int jpegQuality)
    {
        if (Flatten() is not { } f) return;
        // Any format other than "jpeg" writes the PNG bytes from Flatten.
        var data = format == "jpeg" ? ImageCodec.EncodeJpeg(f.pixels, jpegQuality) : f.png;
        // Unlike CopyImage, write errors are not caught here and reach the caller.
        File.WriteAllBytes(path, data);
        Flash(Loc.T("common.saved"));
    }

    [RelayCommand]
    private void RevealInFolder() { if (ImagePath != null) Shell.RevealInFolder(ImagePath); }

    /// <summary>Delete the current capture's image, sidecar and thumbnail.</summary>
    public void DeleteCurrentCapture()
    {
        if (ImagePath == null) return;
        // The entry pairs the image with the sidecar the store finds for it.
        var entry = new CaptureEntry(ImagePath, CaptureStore.FindSidecar(ImagePath), DateTime.Now);
        AppServices.Store.Delete(entry);
        // Close runs after the delete and stops the autosave timer, so no sidecar is rewritten for
        // the removed image.
        Close();
        RefreshRecent();
    }

    public void Close()
    {
        // A pending debounced save is dropped rather than written.
        _autosave.Stop();
        Effects?.Dispose();
        Effects = null;
        Image?.Dispose();
        Image = null;
        Pixels = null;
        ImagePath = null;
        Title = "";
        SizeText = "";
        // With history gone, Document becomes null and CanUndo and CanRedo turn false.
        _history = null;
        SelectedId = null;
        PendingCrop = null;
        EditingId = null;
        OnPropertyChanged(nameof(HasImage));
        OnPropertyChanged(nameof(Document));
        foreach (var item in Recent) item.IsCurrent = false;
        // The canvas redraws empty and the undo and redo buttons are disabled.
        Invalidate();
    }

    // — status & recents ———————————————————————————————————————————————————

    public void Flash(string message)
    {
        // Every message restarts the three-second timer, so the latest one stays visible for the
        // full time.
        Status = message;
        _statusTimer.Stop();
        _statusTimer.Start();
    }

    public void RefreshRecent()
    {
        // The collection is rebuilt from the store on every refresh.
        Recent.Clear();
        foreach (var item in RecentItem.Load(AppServices.Store, 40))
        {
            // Marks the entry for the capture that is open.
            item.IsCurrent = item.Path == ImagePath;
            Recent.Add(item);
        }
    }

    [RelayCommand]
    private void OpenRecent(RecentItem item) => Open(item.Path);
}
