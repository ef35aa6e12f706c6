// SKELETON: the self-update issue fills this in.
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dorverex.Core.Updates;

namespace Dorverex.App.Services;

public sealed partial class UpdateService : ObservableObject
{
    public Uri ManifestUri { get; } = UpdateFinder.ManifestLocation(Environment.GetEnvironmentVariable(UpdateFinder.ManifestOverrideVariable));

    [ObservableProperty] private bool _isChecking;
    [ObservableProperty] private string _checkStatus = "";
    [ObservableProperty] private string _statusText = "";
    [ObservableProperty] private bool _isDownloading;
    [ObservableProperty] private double _progress;
    [ObservableProperty] private bool _isReady;
    [ObservableProperty] private string _bannerStatus = "";
    [ObservableProperty] private string _bannerError = "";
    [ObservableProperty] private UpdateOffer? _offer;

    public bool HasOffer => Offer is not null;
    public bool ShowBanner => false;
    public string TrayLabel => "";
    public string BannerTitle => "";
    public string BannerMessage => "";
    public bool CanInstall => false;
    public string InstallLabel => "";

    public void Start(string[] args) { }

    [RelayCommand]
    private Task Check() => CheckAsync(true);

    public Task CheckAsync(bool manual) => Task.CompletedTask;

    [RelayCommand]
    private Task Install() => UpdateNow();

    public Task UpdateNow() => Task.CompletedTask;

    public Task RestartNow() => Task.CompletedTask;

    public void Later() { }
}
