/*
 * These tests drive the main window's view model and the capture window on Avalonia's headless
 * platform, then read the results back from AppServices.Settings, the saved settings file and
 * rendered pixels. Settings live in shared static state, so each test first sets what it relies
 * on, either through TestApp.FreshCaptureFolder or through AppServices.Update. The language test
 * switches back to English at its end so that later tests compare against English strings.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Dorverex.App.Services;
using Dorverex.App.ViewModels;
using Dorverex.App.Views;

namespace Dorverex.App.Tests;

public class MainWindowViewModelTests
{
    [AvaloniaFact]
    public void Panel_commands_change_the_saved_settings()
    {
        TestApp.FreshCaptureFolder();
        var vm = new MainWindowViewModel();

        // The mode string is stored as Mode and also drives IsWindow, IsRegion and ModeHint, which
        // are asserted below.
        vm.SelectModeCommand.Execute("window");
        // Index 2 in the delay list is stored as 5 seconds, as the tuple below checks.
        vm.DelayIndex = 2;
        vm.IncludeCursor = true;
        vm.OpenInEditor = false;
        vm.ZoomItEnabled = false;

        var s = AppServices.Settings;
        Assert.Equal(("window", 5, true, false, false), (s.Mode, s.DelaySeconds, s.IncludeCursor, s.OpenEditor, s.ZoomItEnabled));
        Assert.True(vm.IsWindow);
        Assert.False(vm.IsRegion);
        // The hint is compared with the localized text for the current language, not with a fixed
        // string.
        Assert.Equal(Dorverex.Core.I18n.Loc.T("capture.hint.window"), vm.ModeHint);
        // Saved to the data folder, so a restart reads the same choices back.
        var saved = Dorverex.Core.Settings.SettingsStore.Load(Path.Combine(AppPaths.DataFolder, "settings.json"), new());
        Assert.Equal(("window", 5), (saved.Mode, saved.DelaySeconds));
    }

    [AvaloniaFact]
    public void A_skins_accent_gradient_runs_across_the_whole_control()
    {
        // The theme is saved first and then applied with systemDark set, so the resource lookup
        // below finds aurora's brush.
        AppServices.Update(s => s with { Theme = "aurora" });
        SkinManager.Apply(AppServices.Settings.Theme, systemDark: true);
        var bar = new Border { Width = 200, Height = 10, Background = (Avalonia.Media.IBrush)Application.Current!.FindResource("SkinAccentGradientBrush")! };
        var w = new Window { Width = 200, Height = 10, Content = bar };
        w.Show();
        using var png = new MemoryStream();
        // The frame is rendered through Skia, as TestApp sets up, and written as a PNG so its
        // pixels can be decoded.
        w.CaptureRenderedFrame()!.Save(png);
        w.Close();

        // Aurora's stops run #3BC77A, #3EC4B0, #B5E26A from the left edge to the right.
        var img = ImageCodec.DecodePng(png.ToArray());
        (int R, int G, int B) At(int x) => (img.Bgra[5 * img.Stride + x * 4 + 2], img.Bgra[5 * img.Stride + x * 4 + 1], img.Bgra[5 * img.Stride + x * 4]);
        // At reads row 5 of the BGRA buffer, with red at offset +2. Near the left edge (x 2) red
        // is near 0x3B, in the middle (x 100) blue is near #3EC4B0's 0xB0, and near the right edge
        // (x 197) red is near 0xB5.
        Assert.InRange(At(2).R, 0x3B, 0x45);
        Assert.InRange(At(100).B, 0xA8, 0xB8);
        Assert.InRange(At(197).R, 0xAB, 0xB5);
    }

    [AvaloniaFact]
    public void A_click_on_the_chosen_mode_keeps_it_checked_and_a_language_switch_keeps_the_delay()
    {
        TestApp.FreshCaptureFolder();
        // Region mode is already chosen, so the click below lands on a button that is checked
        // already, and a delay of 0 maps to the "off" entry.
        AppServices.Update(s => s with { Mode = "region", DelaySeconds = 0, Language = "en" });
        var w = new CaptureWindow();
        w.Show();
        // Runs queued dispatcher work so that layout and bindings are done before the visual tree
        // is searched.
        Dispatcher.UIThread.RunJobs();
        // The first radio button with the "mode" class is taken to be the region button.
        var region = w.GetVisualDescendants().OfType<RadioButton>().First(b => b.Classes.Contains("mode"));
        var delay = w.GetVisualDescendants().OfType<ComboBox>().First();

        // MouseDown takes window coordinates, so the button's centre is translated into the
        // window's space.
        var at = region.TranslatePoint(new Point(region.Bounds.Width / 2, region.Bounds.Height / 2), w)!.Value;
        w.MouseDown(at, MouseButton.Left);
        w.MouseUp(at, MouseButton.Left);
        Dispatcher.UIThread.RunJobs();
        // Clicking the selected mode again must not clear the selection.
        Assert.True(region.IsChecked);

        AppServices.Update(s => s with { Language = "hu" });
        Dispatcher.UIThread.RunJobs();
        // The delay items are rebuilt in Hungarian, so the expected "off" text is read after the
        // switch in the same language.
        Assert.Equal(Dorverex.Core.I18n.Loc.T("common.off"), delay.SelectedItem);
        w.Close();
        // Restores English for the tests that follow.
        AppServices.Update(s => s with { Language = "en" });
    }
}
