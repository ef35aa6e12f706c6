using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using Dorverex.App.Platform;
using Dorverex.App.Views;
using Dorverex.Core.Annotations;
using Dorverex.Core.Capture;
using Dorverex.Core.Geometry;
using Dorverex.Core.I18n;
using Dorverex.Core.Library;

namespace Dorverex.App.Services;

public sealed class CaptureCoordinator
{
    bool _busy;
    RegionSession? _session;

    /// <summary>Cancels an in-flight region pick. Safe to call where there is no pick.</summary>
    public void CancelPick() => _session?.Cancel();

    /// <summary>The live pick session, or null when no pick is running.</summary>
    public RegionSession? CurrentSession => _session;

    public event Action<string>? CaptureAdded;
    public event Action<string>? Failed;

    public bool IsBusy => _busy;

    public async Task CaptureAsync(string mode)
    {
        // A second request while one is running is dropped, not queued; the flag is cleared only
        // in the finally block.
        if (_busy) return;
        _busy = true;
        var settings = AppServices.Settings;
        var platform = AppServices.Platform;
        try
        {
            if (!platform.IsSupported) throw new PlatformNotSupportedException("Capturing is only available on Windows and macOS.");

            // The delay runs before the windows hide, so the panel can show its countdown.
            if (settings.DelaySeconds > 0) await Task.Delay(settings.DelaySeconds * 1000);
            AppServices.HideForCapture();
            // Gives the hidden windows time to leave the screen before the grab; macOS is given a
            // longer wait.
            await Task.Delay(AppPaths.IsMac ? 350 : 250);

            var screens = platform.GetScreens();
            if (screens.Count == 0) throw new InvalidOperationException("No display found.");

            CapturedImage? result = null;
            if (mode == "screen")
            {
                var cursor = platform.GetCursorPx();
                // The screen under the cursor is captured, falling back to the first display when
                // the cursor lies on none.
                var screen = screens.FirstOrDefault(s => s.BoundsPx.Contains(cursor)) ?? screens[0];
                result = platform.CaptureRect(screen.BoundsPx, settings.IncludeCursor);
            }
            else
            {
                // One screenshot per display, taken up front; the crop is then geometry.
                var shots = screens.Select(s => (screen: s,
                    image: platform.CaptureRect(s.BoundsPx, settings.IncludeCursor))).ToList();
                // Windows are only listed for the window mode.
                var windows = mode == "window" ? platform.GetWindows() : [];
                var session = new RegionSession(mode == "window", windows);
                _session = session;

                // One overlay per display, all shown together.
                var overlays = shots.Select(x => new RegionSelectWindow(session, x.screen, x.image)).ToList();
                foreach (var o in overlays) o.Show();

                // The one on the cursor's screen is made the active window.
                var cursorPx = platform.GetCursorPx();
                (overlays.FirstOrDefault(o => o.Screen.BoundsPx.Contains(cursorPx)) ?? overlays[0]).Activate();

                var pick = await session.Task;
                // Cleared before the overlays close, so CancelPick after this point has no session
                // to act on.
                _session = null;
                foreach (var o in overlays) o.Close();
                // A null pick means the user cancelled; returning still runs the finally block,
                // which restores the app.
                if (pick == null) return;

                if (pick.Window != null)
                {
                    // Window capture reads the live screen, so the overlay must be gone before it
                    // runs.
                    await Task.Delay(120);   // let the overlay close
                    result = platform.CaptureWindow(pick.Window, settings.IncludeCursor);
                }
                else if (pick.RegionPx is { } r)
                {
                    // The region is cropped from the shot taken before the overlays appeared, so
                    // the overlays never end up in the result.
                    var shot = shots.First(x => x.screen.Index == pick.Screen.Index);
                    // Capture pixels per display point; for example a 3840 px wide shot of a 1920
                    // px wide screen gives 2.0, so the region moves from desktop pixels into the
                    // shot's own pixels.
                    double scale = shot.image.Width / shot.screen.BoundsPx.W;
                    var inShot = new Box((r.X - shot.screen.BoundsPx.X) * scale,
                                         (r.Y - shot.screen.BoundsPx.Y) * scale, r.W * scale, r.H * scale);
                    result = shot.image.Crop(inShot);
                }
            }
            if (result == null) return;
            await FinishAsync(result, null);
        }
        catch (Exception ex)
        {
            // On macOS a failure mentioning permission is shown as the screen-recording permission
            // message rather than the raw error.
            var msg = AppPaths.IsMac && ex.Message.Contains("permission", StringComparison.OrdinalIgnoreCase)
                ? Loc.T("capture.macPermission")
                : Loc.F("capture.failed", ("error", ex.Message));
            Failed?.Invoke(msg);
        }
        finally
        {
            _busy = false;
            // Runs on success, cancel and failure alike, so the app always comes back after
            // hiding.
            AppServices.RestoreAfterCapture();
        }
    }

    /// <summary>Saves the capture and notifies listeners. Optionally writes the editor document beside the PNG.</summary>
    public async Task<string> FinishAsync(CapturedImage image, Document? document)
    {
        var settings = AppServices.Settings;
        var store = AppServices.Store;
        var path = store.NewImagePath(DateTime.Now, ".png");
        var png = ImageCodec.EncodePng(image);
        // The PNG is written first; the sidecar and the clipboard both depend on a saved path.
        await File.WriteAllBytesAsync(path, png);

        if (document != null)
        {
            var json = DocumentJson.Serialize(document, Path.GetFileName(path));
            // The sidecar is given the PNG's file name so the document can find its image.
            await File.WriteAllTextAsync(CaptureStore.SidecarFor(path), json);
        }

        if (settings.CopyToClipboard)
        {
            try { PlatformServices.SetClipboardImage(image, png); }
            catch (Exception) { /* clipboard can be unavailable (e.g. headless); saving still succeeded */ }
        }

        // Listeners and the editor touch UI state, so they run on the UI thread whatever thread
        // the save ended on.
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            CaptureAdded?.Invoke(path);
            // The editor opens whenever a document came with the image, even if the setting is
            // off.
            if (settings.OpenEditor || document != null) AppServices.ShowEditor(path);
        });
        return path;
    }
}
