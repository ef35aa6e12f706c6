/*
 * Hosts the image editor: a view model, a canvas bound to it, and a text box laid over the canvas
 * for in-place text editing. When the view model's IsEditingText changes, the overlay is placed
 * over the edited annotation and focused. A 60 ms background timer then keeps it aligned with the
 * canvas. Ending the edit stops the timer and gives focus back to the canvas. Window-level keys
 * map to view-model commands and tool choices, except while a text or numeric input has focus.
 * File open, save-as and delete go through platform pickers and the confirm dialog. On close,
 * pending edits are committed before the view model is closed.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Dorverex.App.Services;
using Dorverex.App.Controls;
using Dorverex.App.ViewModels;
using Dorverex.Core.Annotations;
using Dorverex.Core.I18n;
using Dorverex.Core.Settings;
using Avalonia.Threading;

namespace Dorverex.App.Views;

// The image editor.
public partial class EditorWindow : Window
{
    private readonly EditorViewModel _vm = new();
    private readonly DispatcherTimer _editorPlacement;

    public EditorWindow()
    {
        InitializeComponent();
        DataContext = _vm;
        SkinManager.Attach(this);
        Canvas.ViewModel = _vm;
        // This DispatcherTimer constructor starts the timer at once, so it is stopped on the next
        // line. It only runs while text is being edited.
        _editorPlacement = new DispatcherTimer(TimeSpan.FromMilliseconds(60), DispatcherPriority.Background, (_, _) => PlaceTextEditor());
        _editorPlacement.Stop();
        _vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(_vm.IsEditingText))
                OnEditingChanged();
        };
        // Clicking away from the overlay ends the edit, the same as Escape or Ctrl+Enter.
        TextEditor.LostFocus += (_, _) => { if (_vm.IsEditingText) _vm.EndTextEdit(); };
        // Tunnelling, so Ctrl+Enter reaches the handler before the multi-line text box takes it
        // as a new line.
        TextEditor.AddHandler(KeyDownEvent, OnTextEditorKeyDown, RoutingStrategies.Tunnel);
        KeyDown += OnWindowKeyDown;
        Opened += (_, _) => Canvas.Focus();
        // CommitPending runs before Close, so an unfinished edit is kept rather than dropped.
        Closed += (_, _) => { _vm.CommitPending(); _vm.Close(); };
    }

    public EditorViewModel ViewModel => _vm;

    public void Open(string imagePath)
    {
        _vm.Open(imagePath);
        // Focus goes back to the canvas so single-key tool shortcuts work right after opening.
        Canvas.Focus();
    }

    private void OnEditingChanged()
    {
        if (_vm.IsEditingText)
        {
            PlaceTextEditor();
            _editorPlacement.Start();
            // Posting defers focus until the overlay has been shown and laid out. SelectAll means
            // typing replaces the existing text.
            Dispatcher.UIThread.Post(() =>
            {
                TextEditor.Focus();
                TextEditor.SelectAll();
            });
        }
        else
        {
            _editorPlacement.Stop();
            Canvas.Focus();
        }
    }

    private void PlaceTextEditor()
    {
        // Returns quietly if nothing is being edited or the edited item is no longer in the
        // document.
        if (_vm.EditingId is not { } id || _vm.Document?.Find(id) is not { } item) return;
        Avalonia.Rect rect = Canvas.ToView(item.Bounds);
        // The view rect is clamped so the box stays usable. A rect at (-15, 40) of 80×20 gives
        // margin (0, 40), width 120 and height 32.
        TextEditor.Margin = new Avalonia.Thickness(Math.Max(0, rect.X), Math.Max(0, rect.Y), 0, 0);
        TextEditor.Width = Math.Max(120, rect.Width);
        TextEditor.Height = Math.Max(32, rect.Height);
        // Only text and callout annotations carry a font size. Other items use 16, which is then
        // scaled by zoom with a floor of 10. For example, 16 at zoom 0.5 gives 8, which is raised
        // to 10.
        double size = item is TextAnnotation text ? text.FontSize : item is CalloutAnnotation callout ? callout.FontSize : 16;
        TextEditor.FontSize = Math.Max(10, size * Canvas.Zoom);
    }

    private void OnTextEditorKeyDown(object? sender, KeyEventArgs e)
    {
        // Both Escape and Ctrl/Cmd+Enter end the edit and mark the key handled. Plain Enter still
        // reaches the text box as a new line.
        if (e.Key == Key.Escape)
        {
            _vm.EndTextEdit();
            e.Handled = true;
        }
        else if (e.Key == Key.Enter && (e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Meta)))
        {
            _vm.EndTextEdit();
            e.Handled = true;
        }
    }

    private void OnWindowKeyDown(object? sender, KeyEventArgs e)
    {
        IInputElement? focused = FocusManager?.GetFocusedElement();
        // Keys typed into inputs must not trigger tools or deletion.
        if (focused is TextBox or NumericUpDown) return;

        // Meta counts as Ctrl so Cmd shortcuts also work.
        bool ctrl = e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Meta);
        bool shift = e.KeyModifiers.HasFlag(KeyModifiers.Shift);

        if (ctrl)
        {
            switch (e.Key)
            {
                // This case must stay before the plain Z case, or Ctrl+Shift+Z would undo instead
                // of redo.
                case Key.Z when shift: _vm.RedoCommand.Execute(null); break;
                case Key.Z: _vm.UndoCommand.Execute(null); break;
                case Key.Y: _vm.RedoCommand.Execute(null); break;
                case Key.C: _vm.CopyImageCommand.Execute(null); break;
                case Key.S: _ = SaveAsAsync(); break;
                case Key.O: _ = OpenFileAsync(); break;
                case Key.D: _vm.DuplicateCommand.Execute(null); break;
                case Key.Add or Key.OemPlus: _vm.ZoomInCommand.Execute(null); break;
                case Key.Subtract or Key.OemMinus: _vm.ZoomOutCommand.Execute(null); break;
                case Key.D0 or Key.NumPad0: _vm.FitCommand.Execute(null); break;
                case Key.D1 or Key.NumPad1: _vm.ActualSizeCommand.Execute(null); break;
                // Unmatched Ctrl combinations return without setting Handled, so other handlers
                // still see them.
                default: return;
            }
            e.Handled = true;
            return;
        }

        switch (e.Key)
        {
            case Key.Delete or Key.Back: _vm.DeleteCommand.Execute(null); break;
            case Key.Escape: _vm.DeselectCommand.Execute(null); break;
            // Enter is taken only while a crop is pending; otherwise it falls to default and stays
            // unhandled.
            case Key.Enter when _vm.HasPendingCrop: _vm.ApplyCropCommand.Execute(null); break;
            // Holding Shift moves the selection by 10 units per step instead of 1.
            case Key.Left: _vm.Nudge(shift ? -10 : -1, 0); break;
            case Key.Right: _vm.Nudge(shift ? 10 : 1, 0); break;
            case Key.Up: _vm.Nudge(0, shift ? -10 : -1); break;
            case Key.Down: _vm.Nudge(0, shift ? 10 : 1); break;
            case Key.V: _vm.Tool = EditorTool.Select; break;
            case Key.A: _vm.Tool = EditorTool.Arrow; break;
            case Key.L: _vm.Tool = EditorTool.Line; break;
            case Key.R: _vm.Tool = EditorTool.Rect; break;
            case Key.E: _vm.Tool = EditorTool.Ellipse; break;
            case Key.P: _vm.Tool = EditorTool.Pen; break;
            // H picks one highlight tool and Shift+H the other.
            case Key.H: _vm.Tool = shift ? EditorTool.Highlighter : EditorTool.Highlight; break;
            case Key.T: _vm.Tool = EditorTool.Text; break;
            // Plain C picks the callout tool, while Ctrl+C was already handled as copy above.
            case Key.C: _vm.Tool = EditorTool.Callout; break;
            case Key.N: _vm.Tool = EditorTool.Step; break;
            case Key.B: _vm.Tool = EditorTool.Blur; break;
            case Key.M: _vm.Tool = EditorTool.Magnifier; break;
            case Key.X: _vm.Tool = EditorTool.Crop; break;
            default: return;
        }
        e.Handled = true;
    }

    private void OnCaptureClick(object? sender, RoutedEventArgs e)
    {
        // The capture is not awaited and uses the mode currently in settings.
        _ = AppServices.Capture.CaptureAsync(AppServices.Settings.Mode);
    }

    private void OnSettingsClick(object? sender, RoutedEventArgs e)
    {
        AppServices.ShowSettings(this);
    }

    private void OnOpenFileClick(object? sender, RoutedEventArgs e) => _ = OpenFileAsync();

    private void OnSaveAsClick(object? sender, RoutedEventArgs e) => _ = SaveAsAsync();

    private void OnDeleteCaptureClick(object? sender, RoutedEventArgs e) => _ = DeleteAsync();

    private async Task OpenFileAsync()
    {
        IReadOnlyList<IStorageFile> files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            AllowMultiple = false,
            FileTypeFilter = [FilePickerFileTypes.ImagePng, FilePickerFileTypes.ImageJpg, FilePickerFileTypes.ImageAll]
        });
        // A cancelled picker or a non-local file gives null, and then nothing is opened.
        string? path = files.FirstOrDefault()?.TryGetLocalPath();
        if (path != null)
            _vm.Open(path);
    }

    private async Task SaveAsAsync()
    {
        if (!_vm.HasImage) return;
        AppSettings settings = AppServices.Settings;
        FilePickerFileType jpeg = new("JPEG") { Patterns = ["*.jpg", "*.jpeg"], MimeTypes = ["image/jpeg"] };
        FilePickerFileType png = FilePickerFileTypes.ImagePng;
        // The settings' format decides the suggested extension and which file type is listed
        // first.
        string? path = (await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            SuggestedFileName = _vm.Title + (settings.Format == "jpeg" ? ".jpg" : ".png"),
            DefaultExtension = settings.Format == "jpeg" ? "jpg" : "png",
            FileTypeChoices = settings.Format == "jpeg" ? [jpeg, png] : [png, jpeg],
            ShowOverwritePrompt = true
        }))?.TryGetLocalPath();
        if (path == null) return;
        string ext = Path.GetExtension(path).ToLowerInvariant();
        // The format comes from the final extension, not the picker choice. "a.JPEG" saves as
        // jpeg, and any other extension, such as ".bmp", saves as png.
        string format = ext is ".jpg" or ".jpeg" ? "jpeg" : "png";
        try
        {
            _vm.SaveFlattened(path, format, settings.JpegQuality);
        }
        catch (Exception ex)
        {
            // Save failures appear as a flash message instead of propagating, since callers
            // discard this task.
            _vm.Flash(Loc.F("common.error", ("error", ex.Message)));
        }
    }

    private async Task DeleteAsync()
    {
        // Only an image that has a path on disk can be deleted; the user must confirm first.
        if (_vm.ImagePath == null) return;
        bool yes = await ConfirmDialog.ShowAsync(this, Loc.F("editor.deleteConfirm", ("name", _vm.Title)), Loc.T("common.delete"));
        if (yes) _vm.DeleteCurrentCapture();
    }
}
