using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dorverex.App.Views;
using Dorverex.Core.I18n;
using Dorverex.Core.Settings;
using Dorverex.Core.Updates;

namespace Dorverex.App.Services;

/// <summary>
/// The self-update: checks the release manifest (by hand, and every six hours while automatic
/// checks are on), offers a newer build in the tray, the settings and the capture panel's banner,
/// downloads and verifies it, and installs it - an archive through the <c>--apply-update</c>
/// helper, an installer by running it, and on macOS by showing the zip in Finder.
/// </summary>
public sealed partial class UpdateService : ObservableObject
{
    private static readonly TimeSpan CheckInterval = TimeSpan.FromHours(6);
    private static readonly HttpClient Http = new();

    /// <summary>The executable the helper starts again; the apphost beside the dll off Windows.</summary>
    private static string ExeName => AppPaths.IsWindows ? "JalbetiaSnap.exe" : "JalbetiaSnap";

    private readonly UpdateSnooze _snooze = new();
    private DispatcherTimer? _timer;
    private Task? _check;
    private bool _installing;

    /// <summary>The verified download, kept while <see cref="IsReady"/> waits for the restart.</summary>
    private string? _verified;

    public Uri ManifestUri { get; } = UpdateFinder.ManifestLocation(Environment.GetEnvironmentVariable(UpdateFinder.ManifestOverrideVariable));

    [ObservableProperty] private bool _isChecking;
    [ObservableProperty] private string _checkStatus = "";
    [ObservableProperty] private string _statusText = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowBanner), nameof(CanInstall))]
    private bool _isDownloading;

    [ObservableProperty] private double _progress;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowBanner), nameof(CanInstall), nameof(InstallLabel))]
    private bool _isReady;

    [ObservableProperty] private string _bannerStatus = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowBanner))]
    private string _bannerError = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasOffer), nameof(ShowBanner), nameof(TrayLabel), nameof(BannerTitle),
        nameof(BannerMessage), nameof(CanInstall))]
    private UpdateOffer? _offer;

    /// <summary>An offer the user has not put off with Later: what the tray and the banner show.</summary>
    public bool HasOffer => Offer is not null && !_snooze.IsSnoozed(Offer.Version);

    public bool ShowBanner => HasOffer || IsDownloading || IsReady || BannerError.Length > 0;
    public string TrayLabel => Loc.F("update.tray", ("v", Offer?.Version.ToString() ?? ""));
    public string BannerTitle => Loc.F("update.available", ("v", Offer?.Version.ToString() ?? ""));
    public string BannerMessage => Offer?.Notes ?? Loc.T("update.notifyBody");

    /// <summary>Settings installs a snoozed version too: a check there is an explicit request.</summary>
    public bool CanInstall => IsReady || (Offer is not null && !IsDownloading && !_installing);

    public string InstallLabel => Loc.T(IsReady ? "update.restart" : "update.now");

    /// <summary>Once, at start: the helper's outcome, then the automatic checks.</summary>
    public void Start(string[] args)
    {
        if (args.Contains("--updated") || args.Contains("--update-failed"))
        {
            var updated = args.Contains("--updated");
            var note = updated ? Loc.F("update.updated", ("v", AppServices.Version))
                : Loc.F("update.rolledBack", ("log", UpdateLog.Path));
            UpdateLog.Write(updated ? $"started after the update, running {AppServices.Version}" : "started after a failed update");
            StatusText = note;
            // The helper is done with the staging folder and the download.
            try { Directory.Delete(WorkFolder, recursive: true); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            Dispatcher.UIThread.Post(() => _ = InfoAsync(note), DispatcherPriority.Background);
        }
        ScheduleChecks(AppServices.Settings);
        AppServices.SettingsChanged += ScheduleChecks;
    }

    /// <summary>Runs the 6-hour timer while automatic checks are on; switching them on checks now.</summary>
    private void ScheduleChecks(AppSettings settings)
    {
        if (settings.AutoCheckUpdates == (_timer is not null)) return;
        if (!settings.AutoCheckUpdates)
        {
            _timer!.Stop();
            _timer = null;
            return;
        }
        _timer = new DispatcherTimer { Interval = CheckInterval };
        _timer.Tick += (_, _) => _ = CheckAsync(false);
        _timer.Start();
        _ = CheckAsync(false);
    }

    [RelayCommand]
    private Task Check() => CheckAsync(true);

    /// <summary>Reads the manifest and sets the offer; a check already running is joined, not repeated.</summary>
    public Task CheckAsync(bool manual)
    {
        if (_check is { IsCompleted: false }) return _check;
        return _check = RunCheckAsync(manual);
    }

    private async Task RunCheckAsync(bool manual)
    {
        IsChecking = true;
        SetCheckStatus(Loc.T("update.checking"));
        try
        {
            var manifest = await UpdateFinder.LoadAsync(Http, ManifestUri);
            var current = SemVersion.Parse(AppServices.Version);
            var (os, arch) = UpdateFinder.CurrentPlatform();
            var offer = UpdateFinder.Find(manifest, ManifestUri, current, os, arch, installed: InstallState.IsInstalled);
            // A download in hand stays the offer until it is installed or dropped.
            var idle = !IsDownloading && !IsReady && !_installing;
            // A fresh answer replaces what the last attempt left in the banner.
            if (idle) (Offer, BannerError) = (offer, "");
            if (offer is not null)
            {
                SetCheckStatus(BannerTitle);
                if (idle) BannerStatus = BannerTitle;
            }
            else if (UpdateFinder.NewerRelease(manifest, current) is { } newer)
                SetCheckStatus(Loc.F("update.noBuild", ("v", newer.Version), ("platform", $"{os}-{arch}")));
            else
                SetCheckStatus(Loc.F("update.upToDate", ("v", AppServices.Version)));
            UpdateLog.Write($"check ({(manual ? "manual" : "automatic")}, {ManifestUri}): {CheckStatus}");
        }
        catch (Exception ex)
        {
            SetCheckStatus(Loc.F("update.checkFailed", ("error", ex.Message)));
            UpdateLog.Write($"check failed ({ManifestUri}): {ex}");
        }
        finally
        {
            IsChecking = false;
        }
    }

    /// <summary>The check's outcome is also the settings line, unless an update is under way.</summary>
    private void SetCheckStatus(string text)
    {
        CheckStatus = text;
        if (!IsDownloading && !IsReady && !_installing) StatusText = text;
    }

    /// <summary>Settings' button: installs the offer, or restarts into the one that is ready.</summary>
    [RelayCommand]
    private Task Install() => IsReady ? RestartNow() : UpdateNow();

    /// <summary>Downloads and verifies the offer, then installs it unless a capture or ZoomIt is under way.</summary>
    public async Task UpdateNow()
    {
        if (Offer is not { } offer || IsDownloading || IsReady || _installing) return;
        BannerError = "";
        Directory.CreateDirectory(WorkFolder);
        var name = Path.GetFileName(offer.File.Name.Length > 0 ? offer.File.Name : offer.Url.LocalPath);
        var file = Path.Combine(WorkFolder, name);
        Progress = 0;
        IsDownloading = true;
        try
        {
            UpdateLog.Write($"downloading {offer.Version} from {offer.Url}");
            await DownloadAsync(offer, file);
            IsDownloading = false;
            SetProgressStatus(Loc.T("update.verifying"));
            // Nothing is unpacked or started before the bytes are the published ones.
            if (await Task.Run(() => Mismatch(file, offer.File)) is { } mismatch)
            {
                File.Delete(file);
                Fail(mismatch);
                return;
            }
        }
        catch (Exception ex)
        {
            IsDownloading = false;
            try { File.Delete(file); } catch (Exception ex2) when (ex2 is IOException or UnauthorizedAccessException) { }
            Fail(Loc.F("update.failed", ("error", ex.Message)), ex.ToString());
            return;
        }
        UpdateLog.Write($"verified {file} ({offer.File.Size} bytes)");
        _verified = file;
        if (AppServices.Capture.IsBusy || ZoomItWindow.IsOpen)
        {
            IsReady = true;
            SetProgressStatus(Loc.T("update.ready"));
            return;
        }
        await InstallAsync(offer, file);
    }

    /// <summary>Installs the download that waited for a capture or ZoomIt session.</summary>
    public async Task RestartNow()
    {
        if (!IsReady || Offer is not { } offer || _verified is not { } file) return;
        IsReady = false;
        await InstallAsync(offer, file);
    }

    /// <summary>Puts this version off for the rest of the session; a newer one is still offered.</summary>
    public void Later()
    {
        if (Offer is { } offer) _snooze.Snooze(offer.Version);
        IsReady = false;
        BannerError = "";
        BannerStatus = "";
        OnPropertyChanged(nameof(HasOffer));
        OnPropertyChanged(nameof(ShowBanner));
    }

    /// <summary>Where downloads and unpacked updates wait, in the data folder.</summary>
    private static string WorkFolder => Path.Combine(AppPaths.DataFolder, "update");

    /// <summary>Copies the offer's bytes from http(s) or a file into <paramref name="file"/>, with progress.</summary>
    private async Task DownloadAsync(UpdateOffer offer, string file)
    {
        await using var target = File.Create(file);
        if (offer.Url.IsFile)
        {
            await using var source = File.OpenRead(offer.Url.LocalPath);
            await CopyAsync(source, target, offer.File.Size);
            return;
        }
        using var response = await Http.GetAsync(offer.Url, HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();
        await using var body = await response.Content.ReadAsStreamAsync();
        await CopyAsync(body, target, response.Content.Headers.ContentLength ?? offer.File.Size);
    }

    private async Task CopyAsync(Stream source, Stream target, long total)
    {
        var buffer = new byte[81920];
        long done = 0;
        var shown = -1;
        int read;
        while ((read = await source.ReadAsync(buffer)) > 0)
        {
            await target.WriteAsync(buffer.AsMemory(0, read));
            done += read;
            var percent = total > 0 ? (int)Math.Min(100, done * 100 / total) : 0;
            if (percent == shown) continue;
            shown = percent;
            Progress = percent;
            SetProgressStatus(Loc.F("update.downloading", ("p", percent)));
        }
    }

    /// <summary>The damage message, or null when the size and the SHA-256 are the published ones.</summary>
    private static string? Mismatch(string file, ReleaseFile expected)
    {
        var size = new FileInfo(file).Length;
        if (size != expected.Size)
            return Loc.F("update.sizeMismatch", ("expected", expected.Size), ("actual", size));
        using var stream = File.OpenRead(file);
        var hash = Convert.ToHexStringLower(SHA256.HashData(stream));
        return string.Equals(hash, expected.Sha256.Trim(), StringComparison.OrdinalIgnoreCase)
            ? null : Loc.T("update.hashMismatch");
    }

    /// <summary>The verified file goes in: Finder on macOS, the installer, or the archive through the helper.</summary>
    private async Task InstallAsync(UpdateOffer offer, string file)
    {
        if (AppPaths.IsMac)
        {
            Shell.RevealInFolder(file);
            var note = Loc.F("update.mac", ("v", offer.Version));
            SetProgressStatus(note);
            await InfoAsync(note);
            return;
        }
        if (!await ConfirmBusyEditorAsync())
        {
            // The verified download waits for the user's restart instead.
            IsReady = true;
            SetProgressStatus(Loc.T("update.ready"));
            return;
        }
        _installing = true;
        OnPropertyChanged(nameof(CanInstall));
        try
        {
            if (offer.IsSetup)
            {
                UpdateLog.Write($"running the installer {file}");
                SetProgressStatus(Loc.T("update.installing"));
                Process.Start(new ProcessStartInfo(file, "/SILENT /SUPPRESSMSGBOXES /NORESTART") { UseShellExecute = true });
                AppServices.Quit();
                return;
            }
            if (await Task.Run(() => Unpack(file)) is not { } source)
            {
                Fail(Loc.F("update.badPackage", ("exe", ExeName)));
                return;
            }
            var target = Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory);
            if (!IsWritable(target))
            {
                Shell.RevealInFolder(file);
                Fail(Loc.F("update.notWritable", ("folder", target)));
                return;
            }
            SetProgressStatus(Loc.T("update.installing"));
            StartHelper(new UpdateApplyRequest(Environment.ProcessId, source, target, ExeName));
            AppServices.Quit();
        }
        catch (Exception ex)
        {
            Fail(Loc.F("update.failed", ("error", ex.Message)), ex.ToString());
        }
        finally
        {
            _installing = false;
            OnPropertyChanged(nameof(CanInstall));
        }
    }

    /// <summary>Unsaved editor work is the user's call; yes saves it before the app goes.</summary>
    private static async Task<bool> ConfirmBusyEditorAsync()
    {
        if (AppServices.Editor is not { } editor || !editor.ViewModel.HasUnsavedWork) return true;
        if (!await ConfirmDialog.ShowAsync(editor, Loc.T("update.confirmBusy"), Loc.T("update.confirmRestart")))
            return false;
        editor.ViewModel.CommitPending();
        return true;
    }

    /// <summary>
    /// Unpacks the archive into a fresh staging folder; the folder holding the executable (the
    /// root, or a single top folder) is what the helper copies, and null means no executable.
    /// </summary>
    private static string? Unpack(string archive)
    {
        var staging = Path.Combine(WorkFolder, "staging");
        if (Directory.Exists(staging)) Directory.Delete(staging, recursive: true);
        ZipFile.ExtractToDirectory(archive, staging);
        var dirs = Directory.GetDirectories(staging);
        var source = File.Exists(Path.Combine(staging, ExeName)) ? staging
            : dirs.Length == 1 && File.Exists(Path.Combine(dirs[0], ExeName)) ? dirs[0] : null;
        UpdateLog.Write(source is null ? $"{archive} has no {ExeName}" : $"unpacked {archive} into {source}");
        if (source is null) Directory.Delete(staging, recursive: true);
        return source;
    }

    private static bool IsWritable(string folder)
    {
        var probe = Path.Combine(folder, $".update-probe-{Environment.ProcessId}");
        try
        {
            File.WriteAllText(probe, "");
            File.Delete(probe);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            UpdateLog.Write($"{folder} is not writable: {ex.Message}");
            return false;
        }
    }

    /// <summary>Starts this program as the helper; run through the dotnet host, the dll goes first.</summary>
    private static void StartHelper(UpdateApplyRequest request)
    {
        var host = Environment.ProcessPath ?? Path.Combine(request.TargetDir, ExeName);
        var psi = new ProcessStartInfo(host) { UseShellExecute = false, WorkingDirectory = Path.GetTempPath() };
        if (Path.GetFileNameWithoutExtension(host) == "dotnet")
            psi.ArgumentList.Add(typeof(UpdateService).Assembly.Location);
        foreach (var arg in request.ToArgs()) psi.ArgumentList.Add(arg);
        UpdateLog.Write($"starting the helper: {host} {string.Join(' ', psi.ArgumentList)}");
        using var _ = Process.Start(psi) ?? throw new InvalidOperationException($"{host} did not start");
    }

    /// <summary>Download, verify and install progress: the banner's status line and the settings line.</summary>
    private void SetProgressStatus(string text)
    {
        BannerStatus = text;
        StatusText = text;
    }

    private void Fail(string message, string? detail = null)
    {
        UpdateLog.Write("update stopped: " + (detail ?? message));
        BannerStatus = "";
        BannerError = message;
        StatusText = message;
    }

    /// <summary>A note over the capture panel (or any open window); with none open, the settings line carries it.</summary>
    private static Task InfoAsync(string message)
    {
        var owner = AppServices.Desktop?.MainWindow is { IsVisible: true } panel ? panel
            : AppServices.Desktop?.Windows.FirstOrDefault(w => w.IsVisible);
        return owner is null ? Task.CompletedTask : ConfirmDialog.InfoAsync(owner, message);
    }
}
