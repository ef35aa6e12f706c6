/*
 * Runs scripted end-to-end sessions of the app and writes screenshots and logs into a smoke folder
 * under the data folder. The value of DORVEREX_SMOKE picks the script. "aurora", "capture",
 * "update" and "settings" each run a short script and then quit. Any other value runs the long
 * sequence: theme sweeps, region, window and screen captures, annotation editing, saves,
 * undo/redo, crop and ZoomIt modes. Images come from two helpers that log their own failures, so
 * one bad image does not end the run: Shot grabs the first screen and RenderWindow renders a
 * single window's content. Steps are paced by fixed delays rather than by completion signals.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.VisualTree;
using Dorverex.App.ViewModels;
using Dorverex.App.Views;
using Dorverex.Core.Annotations;
using Dorverex.Core.Capture;
using Dorverex.Core.Geometry;
using Dorverex.Core.Library;
using SkiaSharp;

namespace Dorverex.App.Services;

/// <summary>DORVEREX_SMOKE environment hooks that run a scripted capture + editor session,
/// writing results to the smoke folder under the data folder.</summary>
internal static class SmokeTest
{
    /// <summary>
    /// True for any non-empty value; RunAsync then compares the exact value to choose a script, and
    /// unmatched values fall through to the long sequence.
    /// </summary>
    public static bool Enabled => !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DORVEREX_SMOKE"));

    /// <summary>
    /// Recomputed from AppPaths.DataFolder on every access; RunAsync creates the directory before
    /// anything writes into it.
    /// </summary>
    private static string Dir => Path.Combine(AppPaths.DataFolder, "smoke");

    public static async Task RunAsync()
    {
        var log = new List<string>();
        Directory.CreateDirectory(Dir);
        // Each call rewrites the whole smoke.log from the in-memory list, so the file on disk
        // always holds every line logged so far, in order.
        void Info(string s) { log.Add($"{DateTime.Now:HH:mm:ss.fff} {s}"); File.WriteAllLines(Path.Combine(Dir, "smoke.log"), log); }

        try
        {
            if (Environment.GetEnvironmentVariable("DORVEREX_SMOKE") == "aurora")
            {
                // The aurora shots use their own logging callback, and this branch quits without
                // reaching the "quit" check at the end.
                await AuroraShotsAsync(Info);
                await Task.Delay(300);
                AppServices.Quit();
                return;
            }

            if (Environment.GetEnvironmentVariable("DORVEREX_SMOKE") == "capture")
            {
                await Task.Delay(900);   // let the platform tray and autostart settle
                // TrySetResult rather than SetResult, because the EditorShown event may fire again
                // later and completing the task twice would throw.
                var openedSource = new TaskCompletionSource();
                void OnEditorShown() => openedSource.TrySetResult();
                AppServices.EditorShown += OnEditorShown;
                var stopwatch = System.Diagnostics.Stopwatch.StartNew();
                var finished = AppServices.Capture.CaptureAsync("screen");
                // Races the editor against an 8 s timeout; comparing the winner with the editor
                // task records whether the editor appeared in time. The capture task is still
                // awaited afterwards either way.
                var winner = await Task.WhenAny(openedSource.Task, Task.Delay(8000));
                Info($"editor shown: {winner == openedSource.Task} after {stopwatch.ElapsedMilliseconds} ms (open editor option: {AppServices.Settings.OpenEditor})");
                await finished;
                Info($"capture finished after {stopwatch.ElapsedMilliseconds} ms; copy option: {AppServices.Settings.CopyToClipboard}");
                await Task.Delay(500);
                AppServices.Quit();
                return;
            }

            if (Environment.GetEnvironmentVariable("DORVEREX_SMOKE") == "update")
            {
                await Task.Delay(900);   // let the tray and autostart settle a little
                await AppServices.Updates.CheckAsync(true);
                Info($"update check: {AppServices.Updates.CheckStatus} (running {AppServices.Version}, manifest {AppServices.Updates.ManifestUri})");
                // With no update on offer the run ends here. Otherwise the capture panel is
                // rendered so the banner is captured, the update is started, and the banner's
                // error and status are logged once UpdateNow returns.
                if (!AppServices.Updates.HasOffer)
                {
                    AppServices.Quit();
                    return;
                }
                var panel = AppServices.ShowCapturePanel();
                RenderWindow(panel, "update-banner");
                await AppServices.Updates.UpdateNow();
                Info("update stopped: " + AppServices.Updates.BannerError + " " + AppServices.Updates.BannerStatus);
                AppServices.Quit();
                return;
            }

            if (Environment.GetEnvironmentVariable("DORVEREX_SMOKE") == "settings")
            {
                await Task.Delay(900);   // let the tray and autostart settle a little
                AppServices.ShowSettings();
                AppServices.ShowEditor();
                await Task.Delay(1200);
                Shot("settings");
                foreach (var window in AppServices.Desktop.Windows)
                    RenderWindow(window, window is SettingsWindow ? "settings-window" : window is EditorWindow ? "editor-window" : "panel-window");
                Info("settings shot");
                // The && short-circuits, so the Windows-only PrintScreen query runs only when
                // AppPaths.IsWindows is true.
                Info($"hotkey problems: [{string.Join("; ", AppServices.HotkeyProblems)}] printscreen routed to snipping tool: {AppPaths.IsWindows && Dorverex.App.Platform.Windows.PrintScreenKey.IsRoutedToSnippingTool()}");
                await Task.Delay(200);
                AppServices.Quit();
                return;
            }

            await Task.Delay(1500);   // let the platform tray and autostart settle first
            Shot("panel-aurora");
            // Each theme change gets 700 ms to restyle the UI before its shot. The sweep then
            // returns to aurora so the later steps run under that theme.
            foreach (var theme in new[] { "dark", "winamp", "matrix", "light" })
            {
                AppServices.Update(s => s with { Theme = theme });
                await Task.Delay(700);
                Shot("panel-" + theme);
            }
            AppServices.Update(s => s with { Theme = "aurora" });
            await Task.Delay(400);
            AppServices.ShowSettings();
            await Task.Delay(900);
            Shot("settings");

            // Not awaited yet, so the picker stays open for the shot. CancelPick ends the session,
            // and only then is the task awaited.
            var region = AppServices.Capture.CaptureAsync("region");     // opens the region picker
            await Task.Delay(1500);
            Shot("region-picker");
            AppServices.Capture.CancelPick();
            await region;
            Info("region picker shown and cancelled");

            // Scripted pick: 640x360 region offset 100,120 on the first screen
            var screen = AppServices.Platform.GetScreens()[0];
            region = AppServices.Capture.CaptureAsync("region");
            await Task.Delay(1200);
            // Completes the session directly instead of using the mouse. The box is 640x360 pixels
            // at an offset of 100,120 from the screen's top-left; on a screen at 0,0 it spans
            // 100–740 by 120–480. If no session is current, nothing is completed.
            AppServices.Capture.CurrentSession?.Complete(new RegionPick(screen, new Box(screen.BoundsPx.X + 100, screen.BoundsPx.Y + 120, 640, 360), null));
            await region;
            await Task.Delay(800);
            Info($"region pick -> {AppServices.Editor?.ViewModel.Document?.Width}x{AppServices.Editor?.ViewModel.Document?.Height} (expected 640x360)");

            // Window picker mode
            region = AppServices.Capture.CaptureAsync("window");
            await Task.Delay(1200);
            Shot("window-picker");
            var session = AppServices.Capture.CurrentSession;
            // Takes the first listed window larger than 300x200 pixels. If none qualifies the
            // session is cancelled, and the next log line reports whatever document the editor
            // already holds.
            var pickWindow = session?.Windows.FirstOrDefault(w => w.BoundsPx.W > 300 && w.BoundsPx.H > 200);
            Info($"window picker: {session?.Windows.Count} windows; picking '{pickWindow?.Title}' ({pickWindow?.App}) {pickWindow?.BoundsPx}");
            if (pickWindow is not null) session!.Complete(new RegionPick(screen, null, pickWindow));
            else session?.Cancel();
            await region;
            await Task.Delay(800);
            Info($"window pick -> {AppServices.Editor?.ViewModel.Document?.Width}x{AppServices.Editor?.ViewModel.Document?.Height}");
            Shot("editor-window-capture");

            // Fresh full-screen capture for annotation editing
            await AppServices.Capture.CaptureAsync("screen");
            await Task.Delay(1200);
            // From here on, a missing editor or document throws. The catch block then logs FAILED
            // with the exception, and all later steps are skipped.
            var editor = AppServices.Editor ?? throw new InvalidOperationException("The editor did not open.");
            var vm = editor.ViewModel;
            var document = vm.Document ?? throw new InvalidOperationException("No document.");
            Info($"captured {document.Width}x{document.Height} -> {vm.ImagePath}");

            // Every annotation is placed by fractions of the image size, so the layout scales to
            // any screen. On 1920x1080 the first line runs from (192,216) to (576,378). The first
            // pen stroke has 40 points, stepping w*0.005 right along a sine wave of amplitude
            // h*0.02. The second stroke is a two-point highlighter.
            var w = document.Width; var h = document.Height;
            var doc = document
                .Add(new LineAnnotation { A = new Pt(w * 0.1, h * 0.2), B = new Pt(w * 0.3, h * 0.35), Width = 8 })
                .Add(new RectAnnotation { Box = new Box(w * 0.35, h * 0.15, w * 0.25, h * 0.2), Width = 6, Color = "#0A84FF" })
                .Add(new EllipseAnnotation { Box = new Box(w * 0.65, h * 0.15, w * 0.2, h * 0.2), Width = 6, Color = "#34C759" })
                .Add(new HighlightAnnotation { Box = new Box(w * 0.1, h * 0.45, w * 0.3, h * 0.06), Color = "#FFCC00", Opacity = 0.45 })
                .Add(new TextAnnotation { Box = new Box(w * 0.45, h * 0.45, w * 0.4, h * 0.1), Text = "PelnoRio smoke test – szöveg", FontSize = h * 0.04, Background = TextBackground.Solid, Color = "#FFFFFF" })
                .Add(new CalloutAnnotation { Box = new Box(w * 0.1, h * 0.6, w * 0.25, h * 0.12), Tail = new Pt(w * 0.4, h * 0.8), Text = "Buborék", FontSize = h * 0.03 })
                .Add(new StepAnnotation { Center = new Pt(w * 0.5, h * 0.7), Number = 1, Size = h * 0.06 })
                .Add(new StepAnnotation { Center = new Pt(w * 0.56, h * 0.7), Number = 2, Size = h * 0.06, Color = "#0A84FF" })
                .Add(new BlurAnnotation { Box = new Box(w * 0.65, h * 0.6, w * 0.15, h * 0.15), Strength = 16, Style = BlurStyle.Blur })
                .Add(new BlurAnnotation { Box = new Box(w * 0.82, h * 0.6, w * 0.12, h * 0.15), Strength = 20, Style = BlurStyle.Pixelate })
                .Add(new MagnifierAnnotation { Source = new Box(w * 0.45, h * 0.82, w * 0.08, h * 0.06), Box = new Box(w * 0.56, h * 0.8, w * 0.16, h * 0.12), Factor = 2, Color = "#FF9500" })
                .Add(new PenAnnotation { Points = Enumerable.Range(0, 40).Select(i => new Pt(w * 0.1 + i * w * 0.005, h * 0.9 + Math.Sin(i / 3.0) * h * 0.02)).ToList(), Width = 6, Color = "#FF2D92" })
                .Add(new PenAnnotation { Points = new[] { new Pt(w * 0.35, h * 0.92), new Pt(w * 0.42, h * 0.9) }, Width = 6, Color = "#00B7C3", Highlight = true });
            // The chained document is pushed as one editor state, and the annotation at index 1 is
            // then selected before the editor shot.
            vm.Push(doc);
            vm.SelectedId = doc.Annotations[1].Id;
            await Task.Delay(600);
            Shot("editor");

            // Saves a PNG at quality 90 and a JPEG at quality 85. The 1200 ms wait gives the
            // sidecar autosave time to write before its file is checked next to the image path.
            vm.SaveFlattened(Path.Combine(Dir, "flattened.png"), "png", 90);
            vm.SaveFlattened(Path.Combine(Dir, "flattened.jpg"), "jpeg", 85);
            Info("flattened saved; sidecar autosave pending");
            await Task.Delay(1200);
            Info($"sidecar exists: {File.Exists(CaptureStore.SidecarFor(vm.ImagePath))}");

            // Logs the annotation count after an undo and again after a redo, so the two counts
            // show what one undo step removed and whether redo restored it.
            vm.UndoCommand.Execute(null);
            Info($"undo -> {vm.Document!.Annotations.Count} marks; redo");
            vm.RedoCommand.Execute(null);
            Info($"redo -> {vm.Document!.Annotations.Count} marks");

            // The crop box is 90% by 85% of the uncropped size, starting at 5%,10%; on 1920x1080
            // that is Box(96,108,1728,918). The tool is switched to Crop before the box is set and
            // applied.
            vm.Tool = EditorTool.Crop;
            vm.PendingCrop = new Box(w * 0.05, h * 0.1, w * 0.9, h * 0.85);
            await Task.Delay(300);
            Shot("editor-crop");
            vm.ApplyCropCommand.Execute(null);
            await Task.Delay(300);
            Info($"crop applied: {vm.Document!.Crop}");
            // This save goes to a separate file, so the earlier flattened images keep the
            // uncropped result for comparison.
            vm.SaveFlattened(Path.Combine(Dir, "flattened-cropped.png"), "png", 90);

            // Theme sweep of the editor
            AppServices.Update(s => s with { Theme = "winamp" });
            await Task.Delay(700);
            Shot("editor-winamp");
            AppServices.Update(s => s with { Theme = "matrix" });
            await Task.Delay(700);
            Shot("editor-matrix");
            AppServices.Update(s => s with { Theme = "aurora" });
            await Task.Delay(400);

            // Each ZoomIt mode is opened, given time to draw, shot and closed before the next one
            // opens.
            ZoomItWindow.Activate(ZoomItMode.Zoom);
            await Task.Delay(900);
            Shot("zoomit-zoom");
            ZoomItWindow.CloseIfOpen();
            await Task.Delay(400);

            ZoomItWindow.Activate(ZoomItMode.Draw);
            await Task.Delay(700);
            Shot("zoomit-draw");
            ZoomItWindow.CloseIfOpen();
            await Task.Delay(400);

            ZoomItWindow.Activate(ZoomItMode.Break);
            await Task.Delay(900);
            Shot("zoomit-break");
            ZoomItWindow.CloseIfOpen();
            Info("OK");
        }
        catch (Exception exception)
        {
            // The full exception, including the stack trace, goes into smoke.log; execution
            // continues to the quit check below.
            Info($"FAILED: {exception}");
        }

        // Only the value "quit" closes the app after the long sequence; any other value leaves the
        // app running.
        if (Environment.GetEnvironmentVariable("DORVEREX_SMOKE") == "quit")
        {
            await Task.Delay(300);
            AppServices.Quit();
        }
    }

    /// <summary>Opens the windows for the theme-variant screenshots: panel, settings,
    /// editor, region picker and ZoomIt modes.</summary>
    private static async Task AuroraShotsAsync(Action<string> log)
    {
        // DORVEREX_SMOKE_THEME picks the theme for these shots. When it is unset or empty, aurora
        // is used.
        var requestedTheme = Environment.GetEnvironmentVariable("DORVEREX_SMOKE_THEME");
        // The chosen theme is applied before any window opens, and every shot in this script uses
        // it.
        var theme = string.IsNullOrEmpty(requestedTheme) ? "aurora" : requestedTheme;
        AppServices.Update(s => s with { Theme = theme });
        await Task.Delay(900);
        // The hotkey problem list is emptied before the update check and the window renders that
        // follow.
        AppServices.HotkeyProblems.Clear();
        await AppServices.Updates.CheckAsync(true);
        log("update check: " + AppServices.Updates.CheckStatus);

        var panel = AppServices.ShowCapturePanel();
        await Task.Delay(700);
        RenderWindow(panel, "capture-panel");
        AppServices.ShowSettings();
        await Task.Delay(900);
        // First() throws if the settings window has not appeared; the exception aborts these shots
        // and is logged by RunAsync.
        var settings = AppServices.Desktop.Windows.OfType<SettingsWindow>().First();
        RenderWindow(settings, "settings");
        // Scroll to the end of the settings
        if (FindScroller(settings) is { } scroller) { scroller.ScrollToEnd(); await Task.Delay(400); RenderWindow(settings, "settings-updates"); }
        settings.Close();

        // The demo background is sized to the primary screen's pixel bounds, so the picker and
        // ZoomIt windows cover the screen with it.
        var screen = AppServices.Platform.GetScreens().First(s => s.IsPrimary);
        var demo = DemoDesktop((int)screen.BoundsPx.W, (int)screen.BoundsPx.H);

        // Editor on a crop of the demo desktop
        var path = AppServices.Store.NewImagePath(DateTime.Now, ".png");
        // A crop of 60% by 62% at 8%,10% of the demo desktop is written as a new PNG in the store
        // and opened in the editor; on 1920x1080 that crop is 1152x669.6 at 153.6,108.
        File.WriteAllBytes(path, ImageCodec.EncodePng(demo.Crop(new Box(screen.BoundsPx.W * 0.08, screen.BoundsPx.H * 0.1, screen.BoundsPx.W * 0.6, screen.BoundsPx.H * 0.62))));
        var editor = AppServices.ShowEditor(path);
        await Task.Delay(900);
        var vm = editor.ViewModel;
        var document = vm.Document;
        // If the editor loaded no document, the editor is rendered without annotations.
        if (document is not null)
        {
            var w = document.Width; var h = document.Height;
            document = document
                .Add(new LineAnnotation { A = new Pt(w * 0.62, h * 0.18), B = new Pt(w * 0.4, h * 0.36), Width = 7, Color = "#34C759" })
                .Add(new RectAnnotation { Box = new Box(w * 0.08, h * 0.42, w * 0.38, h * 0.3), Width = 5, Color = "#34C759" })
                .Add(new TextAnnotation { Box = new Box(w * 0.55, h * 0.52, w * 0.38, h * 0.1), Text = "Ship it in 1.0", FontSize = h * 0.045, Background = TextBackground.Solid, Color = "#FFFFFF" })
                .Add(new StepAnnotation { Center = new Pt(w * 0.5, h * 0.8), Number = 1, Size = h * 0.07, Color = "#34C759" });
            vm.Push(document);
            vm.SelectedId = document.Annotations[1].Id;
        }
        await Task.Delay(700);
        RenderWindow(editor, "editor");

        // Region picker with a selection band drawn
        var session = new RegionSession(false, Array.Empty<WindowInfo>());
        // The picker is built directly over the demo image with a fresh session rather than
        // through a capture. PreviewSelection draws a band covering 36% by 34% of the window at
        // 30%,28%. The session is cancelled before the window closes.
        var picker = new RegionSelectWindow(session, screen, demo);
        picker.Show();
        await Task.Delay(700);
        picker.PreviewSelection(new Avalonia.Rect(picker.Width * 0.3, picker.Height * 0.28, picker.Width * 0.36, picker.Height * 0.34));
        await Task.Delay(400);
        RenderWindow(picker, "region-picker");
        session.Cancel();
        picker.Close();

        // ZoomIt modes, over the same background
        ZoomItWindow.Activate(ZoomItMode.Draw, demo);
        await Task.Delay(900);
        if (AppServices.Desktop.Windows.OfType<ZoomItWindow>().FirstOrDefault() is { } zoomWindow)
            RenderWindow(zoomWindow, "zoomit-draw");
        ZoomItWindow.Activate(ZoomItMode.Break, demo);
        await Task.Delay(1200);
        if (AppServices.Desktop.Windows.OfType<ZoomItWindow>().FirstOrDefault() is { } breakWindow)
            RenderWindow(breakWindow, "zoomit-break");
        ZoomItWindow.CloseIfOpen();
        log("aurora shots OK");
    }

    /// <summary>
    /// Returns null when the window has no ScrollViewer; otherwise returns the first one the
    /// visual-descendant walk meets.
    /// </summary>
    private static Avalonia.Controls.ScrollViewer? FindScroller(Window window)
        => window.GetVisualDescendants().OfType<Avalonia.Controls.ScrollViewer>().FirstOrDefault();

    /// <summary>
    /// Paints a fake desktop: a diagonal three-color gradient with two mock application windows,
    /// returned as a CapturedImage for the editor, picker and ZoomIt shots.
    /// </summary>
    private static CapturedImage DemoDesktop(int width, int height)
    {
        using var bitmap = new SKBitmap(width, height, SKColorType.Rgba8888, SKAlphaType.Premul);
        using var canvas = new SKCanvas(bitmap);
        using (var paint = new SKPaint
        {
            Shader = SKShader.CreateLinearGradient(new SKPoint(0, 0), new SKPoint(width, height),
                new[] { SKColor.Parse("#1D3B53"), SKColor.Parse("#3C5A72"), SKColor.Parse("#8AA6B8") }, SKShaderTileMode.Clamp)
        })
            canvas.DrawRect(0, 0, width, height, paint);
        // Draws one mock window with a blurred shadow offset by (6,14), a light frame, and a title
        // bar. The bar is a plain rect from y+10 plus a rounded 30-pixel rect, so only its top
        // corners are rounded. Below it come an accent bar, eight text lines and a tinted side
        // panel.
        void AppWindow(float x, float y, float w, float h, string accent)
        {
            using (var shadow = new SKPaint { Color = new SKColor(0, 0, 0, 70), MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, 18) })
                canvas.DrawRoundRect(x + 6, y + 14, w, h, 10, 10, shadow);
            using var frame = new SKPaint { Color = SKColor.Parse("#F7F8FA"), IsAntialias = true };
            canvas.DrawRoundRect(x, y, w, h, 10, 10, frame);
            using var bar = new SKPaint { Color = SKColor.Parse("#E6E9EE"), IsAntialias = true };
            canvas.DrawRect(x, y + 10, w, 34, bar);
            canvas.DrawRoundRect(x, y, w, 30, 10, 10, bar);
            using var chart = new SKPaint { Color = SKColor.Parse(accent), IsAntialias = true };
            canvas.DrawRoundRect(x + 24, y + 70, w * 0.35f, 22, 6, 6, chart);
            using var line = new SKPaint { Color = SKColor.Parse("#CBD2DB"), IsAntialias = true };
            // Line widths vary as w*(0.5 + (i*37 % 40)/100): i=0 gives 0.5w, i=1 gives 0.87w, i=2
            // gives 0.84w and i=3 gives 0.81w, so every width stays between 0.5w and 0.89w.
            for (var i = 0; i < 8; i++) canvas.DrawRoundRect(x + 24, y + 120 + i * 34, w * (0.5f + (i * 37 % 40) / 100f), 12, 6, 6, line);
            using var area = new SKPaint { Color = SKColor.Parse(accent).WithAlpha(60), IsAntialias = true };
            canvas.DrawRoundRect(x + w * 0.62f, y + 120, w * 0.32f, h * 0.45f, 10, 10, area);
        }
        // Both mock windows are placed by fractions of the image size, and the second overlaps the
        // first's lower-right corner.
        AppWindow(width * 0.1f, height * 0.12f, width * 0.55f, height * 0.6f, "#2F6FEB");
        AppWindow(width * 0.5f, height * 0.38f, width * 0.4f, height * 0.5f, "#E8743B");
        return ImageCodec.FromSkia(bitmap);
    }

    private static void RenderWindow(Window window, string name)
    {
        try
        {
            // Renders the window content at render scaling; a content panel without a
            // background borrows the window's background while it is rendered.
            if (window.Content is not Visual content || content.Bounds.Width <= 0)
            {
                File.AppendAllText(Path.Combine(Dir, "render.log"), $"render {name} skipped: no laid-out content\n");
                return;
            }
            // The bitmap size in pixels is the logical bounds times the render scaling. For
            // example, 800x600 content at a scaling of 1.5 gives a 1200x900 bitmap at 144 DPI.
            var scale = window.RenderScaling;
            var bitmap = new RenderTargetBitmap(new PixelSize((int)(content.Bounds.Width * scale), (int)(content.Bounds.Height * scale)),
                new Vector(96 * scale, 96 * scale));
            var panel = content as Avalonia.Controls.Panel;
            // The window background is copied in only when the panel has none. ClearValue
            // afterwards returns the property to its unset state rather than to a stored value.
            var patched = panel is not null && panel.Background is null && window.Background is not null;
            if (patched) panel!.Background = window.Background;
            bitmap.Render(content);
            if (patched) panel!.ClearValue(Avalonia.Controls.Panel.BackgroundProperty);
            bitmap.Save(Path.Combine(Dir, name + ".png"));
            bitmap.Dispose();
        }
        catch (Exception exception)
        {
            File.AppendAllText(Path.Combine(Dir, "render.log"), $"render {name} failed: {exception.Message}\n");
        }
    }

    /// <summary>
    /// Unlike RenderWindow, the image shows everything on the screen, including other apps' windows
    /// and overlays.
    /// </summary>
    private static void Shot(string name)
    {
        try
        {
            // Captures the first screen only. Failures go to shot.log, and the run continues.
            var screen = AppServices.Platform.GetScreens()[0];
            var image = AppServices.Platform.CaptureRect(screen.BoundsPx, false);
            File.WriteAllBytes(Path.Combine(Dir, name + ".png"), ImageCodec.EncodePng(image));
        }
        catch (Exception exception)
        {
            File.AppendAllText(Path.Combine(Dir, "shot.log"), $"shot {name} failed: {exception.Message}\n");
        }
    }
}
