/*
 * Drives the editor window by mouse, keys and wheel on the headless platform, each test on its own
 * fresh 400×300 capture. OpenCapture writes the PNG, opens it in a shown window and flushes the
 * dispatcher. At converts image coordinates through the canvas's current view into window
 * coordinates, so Drag lands on the same image points at any zoom. Assertions then read the view
 * model's document, selection, crop and undo history, or the files saved beside the capture.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Dorverex.App.Controls;
using Dorverex.App.Services;
using Dorverex.App.ViewModels;
using Dorverex.App.Views;
using Dorverex.Core.Annotations;
using Dorverex.Core.Capture;
using Dorverex.Core.Geometry;
using Dorverex.Core.Library;

namespace Dorverex.App.Tests;

/// <summary>The editor window driven by mouse and keys on the headless platform.</summary>
public class EditorTests
{
    /// <summary>A 400×300 grey capture in a fresh capture folder, open in a shown editor (at 100 %).</summary>
    private static (EditorWindow Window, EditorViewModel Vm, string Path) OpenCapture()
    {
        var folder = TestApp.FreshCaptureFolder();
        Directory.CreateDirectory(folder);
        var path = System.IO.Path.Combine(folder, "shot.png");
        var bgra = new byte[400 * 300 * 4];
        // Each byte is 128, alpha included.
        for (int i = 0; i < bgra.Length; i++) bgra[i] = 128;
        File.WriteAllBytes(path, ImageCodec.EncodePng(new CapturedImage(400, 300, bgra)));
        var window = new EditorWindow();
        window.Show();
        window.Open(path);
        // Runs the work queued by Open and showing the window, so the canvas view is ready before
        // At maps any point.
        Dispatcher.UIThread.RunJobs();
        return (window, window.ViewModel, path);
    }

    private static EditorCanvas Canvas(EditorWindow w) => w.FindControl<EditorCanvas>("Canvas")!;

    /// <summary>An image point in window coordinates.</summary>
    private static Point At(EditorWindow w, double x, double y) =>
        Canvas(w).TranslatePoint(Canvas(w).ToView(new Box(x, y, 0, 0)).TopLeft, w)!.Value;

    /// <summary>
    /// A press, a move to the midpoint, a move to the end and a release; with equal ends it is a
    /// plain click.
    /// </summary>
    private static void Drag(EditorWindow w, Pt a, Pt b, RawInputModifiers mods = RawInputModifiers.None)
    {
        w.MouseDown(At(w, a.X, a.Y), MouseButton.Left, mods);
        w.MouseMove(At(w, (a.X + b.X) / 2, (a.Y + b.Y) / 2), mods);
        w.MouseMove(At(w, b.X, b.Y), mods);
        w.MouseUp(At(w, b.X, b.Y), MouseButton.Left, mods);
        Dispatcher.UIThread.RunJobs();
    }

    [AvaloniaTheory]
    [InlineData("Rect", 80.0, typeof(RectAnnotation))]
    [InlineData("Pen", 80.0, typeof(PenAnnotation))]
    [InlineData("Step", 0.0, typeof(StepAnnotation))]
    // A click with a shape tool leaves no empty shape.
    [InlineData("Ellipse", 0.0, null)]
    public void A_tool_draws_its_mark_by_mouse_as_one_undo_step(string tool, double distance, Type? kind)
    {
        var (w, vm, _) = OpenCapture();
        vm.SetToolCommand.Execute(tool);

        // With distance 80 the drag ends at (180, 140); with 0 it is a click at (100, 100).
        Drag(w, new Pt(100, 100), new Pt(100 + distance, 100 + distance / 2));

        Assert.Equal(kind, vm.Document!.Annotations.SingleOrDefault()?.GetType());
        // An Ellipse click adds no mark and leaves nothing to undo.
        if (kind == null) { Assert.False(vm.CanUndo); return; }
        // Inflate(1) gives a unit of slack so the end point counts as inside the mark's bounds.
        Assert.True(vm.Document.Annotations[0].Bounds.Inflate(1).Contains(new Pt(100 + distance, 100 + distance / 2)));
        vm.UndoCommand.Execute(null);
        Assert.Empty(vm.Document!.Annotations);
    }

    [AvaloniaFact]
    public void Select_moves_and_resizes_a_mark_each_as_one_undo_step()
    {
        var (w, vm, _) = OpenCapture();
        var rect = new RectAnnotation { Box = new Box(50, 50, 100, 80), Fill = "#0A84FF" };
        vm.Push(vm.Document!.Add(rect));

        // The press at (100, 90) falls inside the box (50, 50)–(150, 130), so the drag selects and
        // moves it by (50, 30) to (100, 80).
        Drag(w, new Pt(100, 90), new Pt(150, 120));
        Assert.Equal(rect.Id, vm.SelectedId);
        Assert.Equal(new Box(100, 80, 100, 80), vm.Document!.Find(rect.Id)!.Bounds);

        // The south-east handle of the moved box.
        Drag(w, new Pt(200, 160), new Pt(240, 180));
        // The handle sits at (100 + 100, 80 + 80) = (200, 160); dragging it by (40, 20) makes the
        // box 140×100.
        Assert.Equal(new Box(100, 80, 140, 100), vm.Document!.Find(rect.Id)!.Bounds);

        // The first undo takes back the resize, the second the move; redo applies the move again.
        vm.UndoCommand.Execute(null);
        Assert.Equal(new Box(100, 80, 100, 80), vm.Document!.Find(rect.Id)!.Bounds);
        vm.UndoCommand.Execute(null);
        Assert.Equal(rect.Box, vm.Document!.Find(rect.Id)!.Bounds);
        vm.RedoCommand.Execute(null);
        Assert.Equal(new Box(100, 80, 100, 80), vm.Document!.Find(rect.Id)!.Bounds);

        // Restyling the selection changes the mark.
        vm.SetColorCommand.Execute(MarkColors.Green);
        Assert.Equal(MarkColors.Green, vm.Document!.Find(rect.Id)!.Color);
    }

    [AvaloniaFact]
    public void A_selected_step_keeps_its_number_when_moved_and_takes_a_typed_one()
    {
        var (w, vm, _) = OpenCapture();
        // N and a click place a step at (100, 100); V and a click on that point select it, so the
        // arrow key acts on it.
        w.KeyPress(Key.N, RawInputModifiers.None, PhysicalKey.N, null);
        Drag(w, new Pt(100, 100), new Pt(100, 100));
        w.KeyPress(Key.V, RawInputModifiers.None, PhysicalKey.V, null);
        Drag(w, new Pt(100, 100), new Pt(100, 100));

        w.KeyPress(Key.Right, RawInputModifiers.None, PhysicalKey.ArrowRight, null);

        var step = Assert.IsType<StepAnnotation>(Assert.Single(vm.Document!.Annotations));
        // The arrow moves the step one unit right and leaves its number 1.
        Assert.Equal((1, new Pt(101, 100)), (step.Number, step.Center));
        vm.StepNumber = 5;
        Assert.Equal(5, Assert.IsType<StepAnnotation>(vm.Document!.Annotations[0]).Number);
    }

    [AvaloniaFact]
    public void Opening_another_capture_keeps_the_text_being_typed_in_the_one_left()
    {
        var (w, vm, path) = OpenCapture();
        var other = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(path)!, "other.png");
        // A second capture in the same folder; RefreshRecent then lists it among the recent
        // captures.
        File.Copy(path, other);
        vm.RefreshRecent();
        vm.SetToolCommand.Execute("Text");
        Drag(w, new Pt(60, 60), new Pt(60, 60));
        // The text is still being typed, not yet committed, when the other capture is opened.
        w.KeyTextInput("Note");

        vm.OpenRecentCommand.Execute(vm.Recent.First(r => r.Path == other));

        Assert.Equal(other, vm.ImagePath);
        // The capture left behind has its sidecar written with the typed text as its single mark.
        var (doc, _) = DocumentJson.Deserialize(File.ReadAllText(CaptureStore.SidecarFor(path)));
        Assert.Equal("Note", Assert.IsType<TextAnnotation>(Assert.Single(doc.Annotations)).Text);
    }

    [AvaloniaFact]
    public void Text_is_typed_into_a_new_box_and_a_double_click_edits_it_again()
    {
        var (w, vm, _) = OpenCapture();
        vm.SetToolCommand.Execute("Text");
        // A click with the Text tool opens a new box for typing at once.
        Drag(w, new Pt(60, 60), new Pt(60, 60));
        Assert.True(vm.IsEditingText);

        w.KeyTextInput("Hello");
        // Ctrl+Enter ends the editing and keeps the typed text as the mark.
        w.KeyPress(Key.Enter, RawInputModifiers.Control, PhysicalKey.Enter, null);
        Dispatcher.UIThread.RunJobs();

        var text = Assert.IsType<TextAnnotation>(Assert.Single(vm.Document!.Annotations));
        Assert.Equal("Hello", text.Text);
        Assert.False(vm.IsEditingText);

        vm.SetToolCommand.Execute("Select");
        var inside = At(w, text.Box.Center.X, text.Box.Center.Y);
        // Two press-release pairs on the same point make the double click that reopens the box for
        // editing.
        w.MouseDown(inside, MouseButton.Left);
        w.MouseUp(inside, MouseButton.Left);
        w.MouseDown(inside, MouseButton.Left);
        w.MouseUp(inside, MouseButton.Left);
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(text.Id, vm.EditingId);
        Assert.Equal("Hello", vm.EditingText);
    }

    [AvaloniaFact]
    public void Crop_applies_and_clears_and_the_saved_image_is_flattened()
    {
        var (w, vm, path) = OpenCapture();
        // A filled red box from (100, 100) to (140, 140), wholly inside the crop drawn next.
        vm.Push(vm.Document!.Add(new RectAnnotation { Box = new Box(100, 100, 40, 40), Fill = "#FF0000", Color = "#FF0000" }));
        vm.SetToolCommand.Execute("Crop");
        Drag(w, new Pt(50, 40), new Pt(250, 190));
        // The drag from (50, 40) to (250, 190) becomes a pending crop of 200×150 that is only
        // applied by ApplyCrop.
        Assert.Equal(new Box(50, 40, 200, 150), vm.PendingCrop);

        vm.ApplyCropCommand.Execute(null);
        Assert.Equal(new Box(50, 40, 200, 150), vm.Document!.Crop);

        var png = path + ".out.png";
        var jpg = path + ".out.jpg";
        vm.SaveFlattened(png, "png", 90);
        vm.SaveFlattened(jpg, "jpeg", 90);
        var saved = ImageCodec.Load(png);
        Assert.Equal((200, 150), (saved.Width, saved.Height));
        Assert.Equal((200, 150), (ImageCodec.Load(jpg).Width, ImageCodec.Load(jpg).Height));
        // The red mark at image (120, 120) lands at (70, 80) of the crop; BGRA order.
        int i = (80 * 200 + 70) * 4;
        Assert.Equal((0, 0, 255), (saved.Bgra[i], saved.Bgra[i + 1], saved.Bgra[i + 2]));

        vm.ClearCropCommand.Execute(null);
        vm.SaveFlattened(png, "png", 90);
        Assert.Equal(400, ImageCodec.Load(png).Width);
        // Clearing the crop is an undo step of its own, so undo brings the crop back.
        vm.UndoCommand.Execute(null);
        Assert.NotNull(vm.Document!.Crop);
    }

    [AvaloniaFact]
    public void Reopening_restores_the_marks_and_delete_removes_image_and_sidecar()
    {
        var (w, vm, path) = OpenCapture();
        vm.SetToolCommand.Execute("Arrow");
        // The Arrow tool's drag makes a line mark from (20, 20) to (120, 90).
        Drag(w, new Pt(20, 20), new Pt(120, 90));
        // Closed at once, before the 700 ms autosave: the close writes the sidecar.
        w.Close();

        var again = new EditorWindow();
        again.Show();
        again.Open(path);
        // Nothing is waiting to be saved in a capture just opened.
        Assert.False(again.ViewModel.HasUnsavedWork);
        var line = Assert.IsType<LineAnnotation>(Assert.Single(again.ViewModel.Document!.Annotations));
        Assert.Equal((new Pt(20, 20), new Pt(120, 90)), (line.A, line.B));

        var sidecar = CaptureStore.SidecarFor(path);
        Assert.True(File.Exists(sidecar));
        // Deleting removes the PNG and its sidecar and leaves the editor with no image.
        again.ViewModel.DeleteCurrentCapture();
        Assert.False(File.Exists(path));
        Assert.False(File.Exists(sidecar));
        Assert.False(again.ViewModel.HasImage);
    }

    [AvaloniaFact]
    public void The_wheel_zooms_around_the_pointer_and_fit_returns()
    {
        var (w, vm, _) = OpenCapture();
        var under = At(w, 300, 200);
        // A wheel delta of 8 steps the zoom eight times by 1.25, from 1 to about 5.96.
        w.MouseWheel(under, new Vector(0, 8));
        Dispatcher.UIThread.RunJobs();

        Assert.Equal(Math.Pow(1.25, 8), vm.Zoom, 3);
        // The image point under the pointer stays at the same window position after zooming.
        Assert.Equal(under.X, At(w, 300, 200).X, 3);
        Assert.Equal(under.Y, At(w, 300, 200).Y, 3);
        vm.FitCommand.Execute(null);
        // For this 400×300 capture, fitting brings the canvas back to zoom 1.
        Assert.Equal(1, Canvas(w).Zoom);
    }
}
