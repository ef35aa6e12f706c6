using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Dorverex.App.Services;
using Dorverex.Core.Library;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Dorverex.App.ViewModels;

/// <summary>One capture in the recent panel: thumbnail + label from its stored entry.</summary>
public sealed partial class RecentItem : ObservableObject
{
    public RecentItem(CaptureEntry entry)
    {
        Entry = entry;
        // A null name shows as an empty label.
        Label = entry.Name ?? "";
        // Fire-and-forget: the constructor returns before the thumbnail exists, so Thumb stays
        // null until the background load finishes.
        _ = LoadThumbAsync();
    }

    public CaptureEntry Entry { get; }
    public string Path => Entry.ImagePath;
    public string Label { get; }

    [ObservableProperty] private Bitmap? _thumb;

    /// <summary>True when this is the capture currently open in the editor.</summary>
    [ObservableProperty] private bool _isCurrent;

    private async Task LoadThumbAsync()
    {
        var bmp = await Task.Run(() => ImageCodec.LoadThumbnail(Entry.ImagePath, 240));
        // Thumb raises change notifications bound by the UI, so it is set on the UI thread.
        await Dispatcher.UIThread.InvokeAsync(() => Thumb = bmp);
    }

    /// <summary>
    /// Keeps store.List() order; max 0 gives an empty list.
    /// </summary>
    public static List<RecentItem> Load(CaptureStore store, int max = 40)
        => store.List().Take(max).Select(e => new RecentItem(e)).ToList();
}
