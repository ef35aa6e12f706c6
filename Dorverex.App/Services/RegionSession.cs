using Dorverex.Core.Capture;
using Dorverex.Core.Geometry;

namespace Dorverex.App.Services;

/// <summary>What the user picked: a region of a screen in desktop pixels, or a window.</summary>
public sealed record RegionPick(ScreenInfo Screen, Box? RegionPx, WindowInfo? Window = null);

/// <summary>
/// One region or window pick shared by the overlays of every display: the first to complete or
/// cancel ends it for all.
/// </summary>
public sealed class RegionSession(bool windowMode, IReadOnlyList<WindowInfo> windows)
{
    private readonly TaskCompletionSource<RegionPick?> _result = new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>Picking a window rather than dragging a region.</summary>
    public bool WindowMode { get; } = windowMode;
    public IReadOnlyList<WindowInfo> Windows { get; } = windows;

    /// <summary>The pick, or null when cancelled.</summary>
    public Task<RegionPick?> Task => _result.Task;
    public bool IsDone => _result.Task.IsCompleted;

    public void Complete(RegionPick pick) => _result.TrySetResult(pick);
    public void Cancel() => _result.TrySetResult(null);
}
