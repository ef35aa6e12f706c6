/*
 * Drives the region overlay and the capture pipeline on Avalonia's headless platform. The overlay
 * tests build a screen, a fresh RegionSession and a blank captured image, then feed mouse and key
 * input and read the picked desktop box from the session's result. The last test calls FinishAsync
 * twice, with and without an annotation document, and checks the files written to the capture
 * folder and the order of the CaptureAdded events.
 */
using Avalonia;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Dorverex.App.Services;
using Dorverex.App.Views;
using Dorverex.Core.Annotations;
using Dorverex.Core.Capture;
using Dorverex.Core.Geometry;
using Dorverex.Core.Library;

namespace Dorverex.App.Tests;

public class CaptureTests
{
    /// <summary>
    /// A drag on the overlay of a display at (100, 50) with two pixels a unit: the drag from
    /// (10, 20) to (60, 45) units is the desktop box (120, 90) 100×50; Space sends the whole
    /// display (region.keys), Esc cancels.
    /// </summary>
    [AvaloniaTheory]
    [InlineData(Key.Enter, "(120, 90, 100x50)")]
    [InlineData(Key.Space, "(100, 50, 400x300)")]
    [InlineData(Key.Escape, null)]
    public void Region_overlay_picks_in_desktop_pixels(Key key, string? expected)
    {
        var screen = new ScreenInfo(0, "test", new Box(100, 50, 400, 300), 2, true);
        var session = new RegionSession(false, []);
        var overlay = new RegionSelectWindow(session, screen, new CapturedImage(400, 300, new byte[400 * 300 * 4]));
        overlay.Show();

        overlay.MouseDown(new Point(10, 20), MouseButton.Left);
        overlay.MouseMove(new Point(60, 45));
        overlay.MouseUp(new Point(60, 45), MouseButton.Left);
        // The drag alone does not finish the session; only the key that follows decides between
        // the box, the whole display and cancel.
        Assert.False(session.IsDone);
        overlay.KeyPress(key, RawInputModifiers.None);

        Assert.True(session.IsDone);
        // Escape leaves a null result, so the null-conditional chain yields null and matches the
        // null InlineData.
        Assert.Equal(expected, session.Task.Result?.RegionPx?.ToString());
        overlay.Close();
    }

    [AvaloniaFact]
    public void A_box_drawn_to_the_right_edge_can_still_be_nudged()
    {
        var screen = new ScreenInfo(0, "test", new Box(0, 0, 400, 300), 1, true);
        var session = new RegionSession(false, []);
        var overlay = new RegionSelectWindow(session, screen, new CapturedImage(400, 300, new byte[400 * 300 * 4]));
        overlay.Show();

        // At one pixel a unit, the drag from (300, 100) to (400, 200) is a 100×100 box whose right
        // side lies on the display's right edge at x = 400.
        overlay.MouseDown(new Point(300, 100), MouseButton.Left);
        overlay.MouseMove(new Point(400, 200));
        overlay.MouseUp(new Point(400, 200), MouseButton.Left);
        // The action bar is placed again for the moved box.
        overlay.KeyPress(Key.Left, RawInputModifiers.None);
        overlay.KeyPress(Key.Enter, RawInputModifiers.None);

        // Left moves the box one pixel, from x = 300 to 299, and Enter sends the moved box.
        Assert.Equal("(299, 100, 100x100)", session.Task.Result?.RegionPx?.ToString());
        overlay.Close();
    }

    [AvaloniaFact]
    public async Task FinishAsync_saves_the_png_and_the_document_beside_it()
    {
        var folder = TestApp.FreshCaptureFolder();
        // Editor opening and clipboard copy are switched off so FinishAsync only writes files and
        // raises its event.
        AppServices.Update(s => s with { OpenEditor = false, CopyToClipboard = false });
        // 3×2 pixels × 4 bytes = 24 bytes; every fourth byte is alpha 255 and the rest are i × 10,
        // at most 220. With fully opaque pixels the PNG decodes back to the same bytes.
        var bgra = Enumerable.Range(0, 3 * 2 * 4).Select(i => (byte)(i % 4 == 3 ? 255 : i * 10)).ToArray();
        var image = new CapturedImage(3, 2, bgra);
        var added = new List<string>();
        AppServices.Capture.CaptureAdded += added.Add;

        var plain = await AppServices.Capture.FinishAsync(image, null);
        var annotated = await AppServices.Capture.FinishAsync(image, Document.Empty(3, 2));
        AppServices.Editor?.Close();
        AppServices.Capture.CaptureAdded -= added.Add;

        Assert.Equal([plain, annotated], added);
        Assert.All(added, p => Assert.Equal(folder, Path.GetDirectoryName(p)));
        Assert.Equal(bgra, ImageCodec.DecodePng(File.ReadAllBytes(plain)).Bgra);
        // A capture finished without a document gets a PNG and no sidecar.
        Assert.Null(CaptureStore.FindSidecar(plain));
        // The sidecar names its own PNG, not the first one of the same second.
        var (doc, imageName) = DocumentJson.Deserialize(File.ReadAllText(CaptureStore.SidecarFor(annotated)));
        Assert.Equal((3, 2, Path.GetFileName(annotated)), (doc.Width, doc.Height, imageName));
    }
}
