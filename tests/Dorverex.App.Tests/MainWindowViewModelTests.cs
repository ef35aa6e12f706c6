using Avalonia.Headless.XUnit;
using Dorverex.App.Services;
using Dorverex.App.ViewModels;

namespace Dorverex.App.Tests;

public class MainWindowViewModelTests
{
    [AvaloniaFact]
    public void Panel_commands_change_the_saved_settings()
    {
        TestApp.FreshCaptureFolder();
        var vm = new MainWindowViewModel();

        vm.SelectModeCommand.Execute("window");
        vm.DelayIndex = 2;
        vm.IncludeCursor = true;
        vm.OpenInEditor = false;
        vm.ZoomItEnabled = false;

        var s = AppServices.Settings;
        Assert.Equal(("window", 5, true, false, false), (s.Mode, s.DelaySeconds, s.IncludeCursor, s.OpenEditor, s.ZoomItEnabled));
        Assert.True(vm.IsWindow);
        Assert.False(vm.IsRegion);
        Assert.Equal(Dorverex.Core.I18n.Loc.T("capture.hint.window"), vm.DefaultEffectsSummary);
        // Saved to the data folder, so a restart reads the same choices back.
        var saved = Dorverex.Core.Settings.SettingsStore.Load(Path.Combine(AppPaths.DataFolder, "settings.json"), new());
        Assert.Equal(("window", 5), (saved.Mode, saved.DelaySeconds));
    }
}
