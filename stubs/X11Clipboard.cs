// Stand-in, not the real thing: the program is written for the Windows (CF_DIB and "PNG") and macOS
// (NSPasteboard) clipboards. On any other OS the image goes through Avalonia's clipboard.
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Threading;
using Dorverex.App.Services;

namespace Dorverex.App.Platform.X11;

/// <summary>Offers a PNG as image/png on the clipboard through Avalonia, which serves it to other X clients.</summary>
internal static class X11Clipboard
{
    private static readonly DataFormat<byte[]> Png = DataFormat.CreateBytesPlatformFormat("image/png");

    public static void SetImage(byte[] png) => Dispatcher.UIThread.Post(async () =>
    {
        // Any of the app's windows reaches the clipboard, shown or hidden; with none open (tray
        // only) a window made for it and never shown, as the clipboard belongs to the platform.
        var scratch = AppServices.Desktop?.Windows.FirstOrDefault() is null ? new Window() : null;
        try
        {
            var clipboard = (scratch ?? AppServices.Desktop!.Windows[0]).Clipboard;
            if (clipboard is not null) await clipboard.SetValueAsync(Png, png);
        }
        catch (Exception ex) { UpdateLog.Write("clipboard: " + ex.Message); }
        finally { scratch?.Close(); }
    });
}
