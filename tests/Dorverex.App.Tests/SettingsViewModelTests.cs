/*
 * These tests drive SettingsViewModel, SettingsWindow and HotkeyBox, and check every change both
 * in AppServices.Settings and in the settings.json written to the data folder. Fresh resets the
 * shared settings to known values (English, the custom layout with the Custom chords) and drains
 * queued dispatcher work before it builds a view model. The tests then either set view model
 * properties and read back what was saved, or change settings from outside and check that the view
 * model reloads them after Dispatcher.UIThread.RunJobs.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Dorverex.App.Controls;
using Dorverex.App.Services;
using Dorverex.App.ViewModels;
using Dorverex.App.Views;
using Dorverex.Core.I18n;
using Dorverex.Core.Settings;

namespace Dorverex.App.Tests;

public class SettingsViewModelTests
{
    /// <summary>
    /// None of these chords matches a layout's Ctrl+Shift capture chords, so a layout's overwrite
    /// is visible, and the Alt chords show whether zoom, draw and break were left alone.
    /// </summary>
    private static readonly HotkeySettings Custom = new()
    {
        Capture = "Ctrl+Q", Window = "Ctrl+W", Fullscreen = "Ctrl+E", Zoom = "Alt+1", Draw = "Alt+2", Break = "Alt+3",
    };

    /// <summary>Known settings for each test, and a view model loaded from them.</summary>
    private static SettingsViewModel Fresh()
    {
        // A new AppSettings is built instead of a with-copy, so every other field returns to its
        // default. Only CaptureFolder is carried over, which keeps each test's temporary folder in
        // use.
        AppServices.Update(s => new AppSettings
        {
            CaptureFolder = s.CaptureFolder, Language = "en", Hotkeys = Custom, HotkeyPreset = "custom", SettingsVersion = 1,
        });
        // Lets any reload queued by the update run before the view model reads the settings.
        Dispatcher.UIThread.RunJobs();
        return new SettingsViewModel();
    }

    /// <summary>
    /// Each row gives an index and the value expected to be stored. For example, theme 4 is winamp
    /// and preset 1 is snagit. A theme index of -1 leaves the theme that Fresh's defaults give,
    /// aurora.
    /// </summary>
    [AvaloniaTheory]
    [InlineData("theme", 4, "winamp")]
    // A cleared selection's -1 saves nothing.
    [InlineData("theme", -1, "aurora")]
    [InlineData("language", 1, "hu")]
    [InlineData("format", 1, "jpeg")]
    [InlineData("preset", 1, "snagit")]
    public void An_index_saves_its_setting_and_one_out_of_range_is_ignored(string row, int index, string saved)
    {
        var vm = Fresh();
        switch (row)
        {
            case "theme": vm.ThemeIndex = index; break;
            case "language": vm.LanguageIndex = index; break;
            case "format": vm.FormatIndex = index; break;
            // The default branch covers the "preset" row.
            default: vm.PresetIndex = index; break;
        }
        // Reads the same field from any AppSettings, so the in-memory copy and the copy reloaded
        // from disk are checked the same way.
        Func<AppSettings, string> read = s => row switch { "theme" => s.Theme, "language" => s.Language, "format" => s.Format, _ => s.HotkeyPreset };
        Assert.Equal(saved, read(AppServices.Settings));
        Assert.Equal(saved, read(SettingsStore.Load(Path.Combine(AppPaths.DataFolder, "settings.json"), new())));
        // The language row switches to Hungarian, so English is restored for later tests.
        AppServices.Update(s => s with { Language = "en" });
    }

    /// <summary>
    /// Each row tests one bound. A JPEG quality of 5 is raised to 10, and 500 break minutes are
    /// lowered to 120.
    /// </summary>
    [AvaloniaTheory]
    [InlineData("jpeg", 5, 10)]
    [InlineData("break", 500, 120)]
    public void Jpeg_quality_and_break_minutes_are_clamped_when_saved(string row, int typed, int saved)
    {
        var vm = Fresh();
        if (row == "jpeg") vm.JpegQuality = typed; else vm.BreakMinutes = typed;
        // This is checked right after the set, so the clamp happens when the value is saved.
        Assert.Equal(saved, row == "jpeg" ? AppServices.Settings.JpegQuality : AppServices.Settings.BreakMinutes);
        // The reload after the save shows the stored value.
        Dispatcher.UIThread.RunJobs();
        // After the queued reload runs, the view model's own property shows the clamped value too.
        Assert.Equal(saved, row == "jpeg" ? vm.JpegQuality : vm.BreakMinutes);
    }

    /// <summary>
    /// Preset index 1 is snagit. Editing the capture chord turns the layout to "custom", while
    /// editing the zoom chord keeps "snagit".
    /// </summary>
    [AvaloniaTheory]
    [InlineData("capture", "custom")]
    [InlineData("zoom", "snagit")]
    public void Only_a_capture_chord_edit_switches_the_layout_to_custom(string row, string preset)
    {
        var vm = Fresh();
        vm.PresetIndex = 1;
        // Lets the reload queued by the layout change run before the chord edit.
        Dispatcher.UIThread.RunJobs();
        if (row == "capture") vm.HotkeyCapture = "Ctrl+Alt+K"; else vm.HotkeyZoom = "Ctrl+Alt+K";
        var s = AppServices.Settings;
        Assert.Equal(preset, s.HotkeyPreset);
        Assert.Equal("Ctrl+Alt+K", row == "capture" ? s.Hotkeys.Capture : s.Hotkeys.Zoom);
    }

    [AvaloniaFact]
    public void A_layout_overwrites_the_three_capture_chords_only()
    {
        var vm = Fresh();
        vm.PresetIndex = 1;
        // Layout 1 replaces only Capture, Window and Fullscreen; Zoom, Draw and Break keep
        // Custom's Alt chords.
        Assert.Equal(Custom with { Capture = "Ctrl+Shift+C", Window = "Ctrl+Shift+W", Fullscreen = "Ctrl+Shift+F" }, AppServices.Settings.Hotkeys);
        vm.PresetIndex = 2;
        // Index 2 is custom. Choosing it stores the name but keeps the chords that snagit wrote.
        Assert.Equal(("custom", "Ctrl+Shift+C"), (AppServices.Settings.HotkeyPreset, AppServices.Settings.Hotkeys.Capture));
        // The boxes show the layout's chords, and the refused ones are named (the stand-in refuses all).
        Dispatcher.UIThread.RunJobs();
        Assert.Equal("Ctrl+Shift+C", vm.HotkeyCapture);
        // Problem is empty when AppServices reports no hotkey problems. Otherwise it is
        // capture.hotkeyTaken with the refused chords joined by commas.
        Assert.Equal(AppServices.HotkeyProblems.Count == 0 ? "" : Loc.F("capture.hotkeyTaken", ("key", string.Join(", ", AppServices.HotkeyProblems))), vm.Problem);
    }

    [AvaloniaFact]
    public void A_reload_shows_outside_changes_without_saving_them_back()
    {
        var vm = Fresh();
        var changes = 0;
        // Counts SettingsChanged events. The handler is removed in finally because AppServices is
        // shared by every test.
        Action<AppSettings> count = _ => changes++;
        AppServices.SettingsChanged += count;
        try
        {
            // A capture chord and a layout that disagree: a reload that saved back would turn it custom.
            AppServices.Update(s => s with { Theme = "matrix", JpegQuality = 70, HotkeyPreset = "snagit", Hotkeys = Custom with { Capture = "Ctrl+K" } });
            // A snapshot, compared later by record equality to show the reload wrote nothing back.
            var expected = AppServices.Settings;
            Dispatcher.UIThread.RunJobs();
            // Theme matrix is index 5 and preset snagit is index 1. The capture chord Ctrl+K is
            // shown even though it differs from snagit's.
            Assert.Equal((5, 70, "Ctrl+K", 1), (vm.ThemeIndex, vm.JpegQuality, vm.HotkeyCapture, vm.PresetIndex));
            Assert.Equal(expected, AppServices.Settings);
            // The only change counted is this test's own Update.
            Assert.Equal(1, changes);
        }
        finally { AppServices.SettingsChanged -= count; }
    }

    [AvaloniaFact]
    public void A_language_change_relabels_the_window_and_keeps_its_selections()
    {
        // Fresh is called here only to reset the settings. The window builds its own view model.
        Fresh();
        AppServices.Update(s => s with { Theme = "winamp", HotkeyPreset = "snagit" });
        var window = new SettingsWindow();
        window.Show();
        var vm = (SettingsViewModel)window.DataContext!;
        // The combo boxes are collected before the language switch, so the same controls are
        // checked afterwards.
        var boxes = window.GetVisualDescendants().OfType<ComboBox>().ToList();
        try
        {
            vm.LanguageIndex = 1;
            Dispatcher.UIThread.RunJobs();
            Assert.Equal(Strings.Hu["settings.preset.custom"], vm.PresetOptions[2]);
            Assert.Equal(Strings.Hu["settings.theme.winamp"], vm.ThemeOptions[4]);
            // Theme 4 (winamp), language 1 (hu), format 0 (png) and preset 1 (snagit) remain
            // selected after the option lists are rebuilt.
            Assert.Equal(new[] { 4, 1, 0, 1 }, boxes.Select(b => b.SelectedIndex).ToArray());
            Assert.Equal(("winamp", "hu", "png", "snagit"), (AppServices.Settings.Theme, AppServices.Settings.Language, AppServices.Settings.Format, AppServices.Settings.HotkeyPreset));
        }
        finally
        {
            window.Close();
            // Restores English even when an assert fails.
            AppServices.Update(s => s with { Language = "en" });
        }
    }

    /// <summary>
    /// Modifiers are written before the key, D1 shows as "1" and Meta as "Win". A plain letter
    /// leaves the chord as it was, Backspace clears it, and Escape keeps "Ctrl+1".
    /// </summary>
    [AvaloniaTheory]
    [InlineData(Key.C, RawInputModifiers.Control | RawInputModifiers.Shift, "Ctrl+Shift+C")]
    [InlineData(Key.D1, RawInputModifiers.Alt | RawInputModifiers.Meta, "Alt+Win+1")]
    [InlineData(Key.Print, RawInputModifiers.None, "PrintScreen")]
    [InlineData(Key.A, RawInputModifiers.None, "Ctrl+1")]
    [InlineData(Key.Back, RawInputModifiers.None, "")]
    [InlineData(Key.Escape, RawInputModifiers.None, "Ctrl+1")]
    public void A_hotkey_box_takes_the_chord_pressed_after_a_click(Key key, RawInputModifiers mods, string hotkey)
    {
        var box = new HotkeyBox { Hotkey = "Ctrl+1" };
        var window = new Window { Content = box, Width = 300, Height = 100 };
        window.Show();
        // Forces layout so that Bounds are measured before the centre point is computed.
        window.UpdateLayout();
        var center = box.TranslatePoint(new(box.Bounds.Width / 2, box.Bounds.Height / 2), window)!.Value;
        // The click comes first, so the key press that follows is taken as the new chord.
        window.MouseDown(center, MouseButton.Left);
        window.MouseUp(center, MouseButton.Left);
        window.KeyPress(key, mods, PhysicalKey.None, null);
        Assert.Equal(hotkey, box.Hotkey);
        window.Close();
    }
}
