using System.Collections.ObjectModel;
using System.ComponentModel;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dorverex.App.Services;
using Dorverex.App.Views;
using Dorverex.Core.I18n;
using Dorverex.Core.Settings;

namespace Dorverex.App.ViewModels;

/// <summary>The capture panel: capture mode and options, the ZoomIt tools, recent captures and the update banner.</summary>
public sealed partial class MainWindowViewModel : ObservableObject
{
    /// <summary>The delays the panel offers, in seconds.</summary>
    private static readonly int[] Delays = [0, 3, 5, 10];

    public MainWindowViewModel()
    {
        // The settings, the language and the update state can all change from elsewhere (tray,
        // settings window, a background check); every panel value is derived from them.
        AppServices.SettingsChanged += _ => Dispatcher.UIThread.Post(Refresh);
        Loc.Instance.PropertyChanged += (_, _) => Dispatcher.UIThread.Post(Refresh);
        AppServices.Updates.PropertyChanged += (_, _) => Dispatcher.UIThread.Post(Refresh);
        AppServices.Capture.CaptureAdded += _ => Dispatcher.UIThread.Post(RefreshRecent);
        RefreshRecent();
    }

    private static AppSettings S => AppServices.Settings;
    private static UpdateService U => AppServices.Updates;

    private bool _relabeling;

    /// <summary>Re-reads every derived value.</summary>
    private void Refresh()
    {
        // New delay labels reset the combo box's selection, and a binding passes on only a changed
        // value: the selection is cleared before the labels change, so the index read after selects.
        _relabeling = true;
        OnPropertyChanged(nameof(DelayIndex));
        OnPropertyChanged(nameof(DelayLabels));
        _relabeling = false;
        OnPropertyChanged(new PropertyChangedEventArgs(string.Empty));
    }

    private static void Update(Func<AppSettings, AppSettings> change) => AppServices.Update(change);

    // ---- mode and options ---------------------------------------------------

    public bool IsRegion => S.Mode == "region";
    public bool IsWindow => S.Mode == "window";
    public bool IsScreen => S.Mode == "screen";
    public string ModeHint => Loc.T("capture.hint." + S.Mode);

    [RelayCommand]
    private void SelectMode(string mode) => Update(s => s with { Mode = mode });

    public IReadOnlyList<string> DelayLabels =>
        Delays.Select(d => d == 0 ? Loc.T("common.off") : Loc.F("common.seconds", ("n", d))).ToList();

    public int DelayIndex
    {
        get => _relabeling ? -1 : Math.Max(0, Array.IndexOf(Delays, S.DelaySeconds));
        set { if (value >= 0 && value < Delays.Length) Update(s => s with { DelaySeconds = Delays[value] }); }
    }

    public bool IncludeCursor { get => S.IncludeCursor; set => Update(s => s with { IncludeCursor = value }); }
    public bool CopyToClipboard { get => S.CopyToClipboard; set => Update(s => s with { CopyToClipboard = value }); }
    public bool OpenInEditor { get => S.OpenEditor; set => Update(s => s with { OpenEditor = value }); }

    /// <summary>The shortcut of the selected mode.</summary>
    public string HotkeySummary => AppServices.DisplayHotkey(S.Mode switch
    {
        "window" => S.Hotkeys.Window,
        "screen" => S.Hotkeys.Fullscreen,
        _ => S.Hotkeys.Capture,
    });

    // ---- capture --------------------------------------------------------------

    [ObservableProperty] private string _countdownText = "";
    [ObservableProperty] private bool _isCountingDown;

    /// <summary>Captures in the selected mode; during a delay the countdown runs beside the coordinator's wait.</summary>
    [RelayCommand]
    private async Task Capture()
    {
        var capture = AppServices.Capture.CaptureAsync(S.Mode);
        for (var n = S.DelaySeconds; n > 0 && !capture.IsCompleted; n--)
        {
            IsCountingDown = true;
            CountdownText = Loc.F("capture.countdown", ("n", n));
            await Task.WhenAny(capture, Task.Delay(1000));
        }
        IsCountingDown = false;
        await capture;
    }

    // ---- ZoomIt -------------------------------------------------------------

    public bool ZoomItEnabled { get => S.ZoomItEnabled; set => Update(s => s with { ZoomItEnabled = value }); }
    public string TogglePrimary => AppServices.DisplayHotkey(S.Hotkeys.Zoom);
    public string DrawPrimary => AppServices.DisplayHotkey(S.Hotkeys.Draw);
    public string TimerPrimary => AppServices.DisplayHotkey(S.Hotkeys.Break);

    /// <summary>The break-timer commands the panel's keys reach.</summary>
    public ZoomItCommands ZoomIt { get; } = new();

    [RelayCommand]
    private Task ZoomItToggle() => OpenZoomIt(ZoomItMode.Zoom);

    [RelayCommand]
    private Task ZoomItDraw() => OpenZoomIt(ZoomItMode.Draw);

    [RelayCommand]
    private Task ZoomItTimer() => OpenZoomIt(ZoomItMode.Break);

    /// <summary>The panel steps aside so the frozen shot shows the screen, and comes back when the overlay closes.</summary>
    private static async Task OpenZoomIt(ZoomItMode mode)
    {
        AppServices.HideForCapture();
        await Task.Delay(250);
        ZoomItWindow.Activate(mode);
        if (AppServices.Desktop.Windows.OfType<ZoomItWindow>().FirstOrDefault() is { } overlay)
            overlay.Closed += (_, _) => AppServices.RestoreAfterCapture();
        else
            AppServices.RestoreAfterCapture();
    }

    // ---- windows and recent captures ----------------------------------------

    [RelayCommand]
    private static void OpenEditor() => AppServices.ShowEditor();

    [RelayCommand]
    private static void OpenSettings() => AppServices.ShowSettings(AppServices.Desktop.MainWindow);

    public ObservableCollection<RecentItem> RecentWithThumbs { get; } = [];
    public bool HasRecentCaptures => RecentWithThumbs.Count > 0;

    public void RefreshRecent()
    {
        RecentWithThumbs.Clear();
        foreach (var item in RecentItem.Load(AppServices.Store, 12)) RecentWithThumbs.Add(item);
        OnPropertyChanged(nameof(HasRecentCaptures));
    }

    [RelayCommand]
    private static void OpenRecent(RecentItem item) => AppServices.ShowEditor(item.Path);

    // ---- update banner --------------------------------------------------------

    public bool ShowCaptureUpdateBanner => U.ShowBanner;
    public bool CaptureUpdateReady => U.IsReady;
    public string CaptureUpdateTitle => U.BannerTitle;
    public string CaptureUpdateMessage => U.BannerMessage;
    public double CaptureUpdateProgress => U.Progress;
    public bool CaptureUpdateDownloading => U.IsDownloading;
    public string CaptureUpdateStatus => U.BannerStatus;
    public bool HasCaptureUpdateStatus => U.BannerStatus.Length > 0;
    public string CaptureUpdateError => U.BannerError;
    public bool HasCaptureUpdateError => U.BannerError.Length > 0;
    public bool CaptureUpdateNeeded => U.HasOffer && !U.IsReady && !U.IsDownloading;

    [RelayCommand]
    private static Task CaptureUpdateNow() => U.UpdateNow();

    [RelayCommand]
    private static Task CaptureUpdateRestart() => U.RestartNow();

    [RelayCommand]
    private static void CaptureUpdateDismiss() => U.Later();
}

/// <summary>ZoomIt actions of the panel: Ctrl+P pauses or resumes a running break, as Space does.</summary>
public sealed partial class ZoomItCommands : ObservableObject
{
    [RelayCommand(CanExecute = nameof(CanPause))]
    private Task Pause()
    {
        ZoomItWindow.TogglePause();
        return Task.CompletedTask;
    }

    private static bool CanPause() => ZoomItWindow.IsBreakRunning;
}
