/*
 * Mirrors the application settings into bindable properties for a settings screen and writes each
 * user edit back as a record-copy change passed to AppServices.Update. Load copies a settings
 * snapshot into the properties while _syncing is set, so the generated change hooks fire but Apply
 * drops them instead of saving. Each later edit runs a hook that builds a `with` copy of the
 * settings holding one changed field. When settings change or the language changes, the work is
 * posted to the UI thread and either reloads every value or only re-translates the dropdown
 * labels.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dorverex.App.Services;
using Dorverex.Core.I18n;
using Dorverex.Core.Settings;

namespace Dorverex.App.ViewModels;

public sealed partial class SettingsViewModel : ObservableObject
{
    /// <summary>
    /// The order of these arrays is the order of the matching option lists, so a selected index is
    /// also an index into the array; the hooks below hard-code their lengths (6, 3, 2).
    /// </summary>
    private static readonly string[] Themes = ["aurora", "dark", "light", "system", "winamp", "matrix"];
    private static readonly string[] Languages = ["auto", "hu", "en"];
    private static readonly string[] Formats = ["png", "jpeg"];
    private static readonly string[] Presets = ["printscreen", "snagit", "custom"];

    /// <summary>
    /// Set while Load or RebuildLists assigns properties so Apply ignores those assignments;
    /// without it, loading would write every field back as a separate update.
    /// </summary>
    private bool _syncing;

    public SettingsViewModel()
    {
        // Runs before the event handlers are attached, so the first fill of the properties cannot
        // be raised by them.
        Load(AppServices.Settings);
        // Dispatcher.UIThread.Post queues the handler on the UI thread, so the bound properties
        // are only touched there, whichever thread raised the event.
        Core.I18n.Loc.Instance.PropertyChanged += (_, _) => Dispatcher.UIThread.Post(RebuildLists);
        AppServices.SettingsChanged += s => Dispatcher.UIThread.Post(() => Load(s));
    }

    [ObservableProperty] private int _themeIndex;
    [ObservableProperty] private int _languageIndex;
    [ObservableProperty] private string _captureFolder = "";
    [ObservableProperty] private int _formatIndex;
    [ObservableProperty] private int _jpegQuality = 90;
    [ObservableProperty] private bool _showTray = true;
    [ObservableProperty] private bool _zoomItEnabled = true;
    [ObservableProperty] private bool _replaceSnippingTool = true;
    public bool IsWindows => AppPaths.IsWindows;
    [ObservableProperty] private int _breakMinutes = 10;
    [ObservableProperty] private string _hotkeyCapture = "";
    [ObservableProperty] private string _hotkeyWindow = "";
    [ObservableProperty] private string _hotkeyFullscreen = "";
    [ObservableProperty] private string _hotkeyZoom = "";
    [ObservableProperty] private string _hotkeyDraw = "";
    [ObservableProperty] private string _hotkeyBreak = "";
    [ObservableProperty] private string _problem = "";
    [ObservableProperty] private IReadOnlyList<string> _themeOptions = [];
    [ObservableProperty] private IReadOnlyList<string> _languageOptions = [];
    [ObservableProperty] private IReadOnlyList<string> _formatOptions = [];
    [ObservableProperty] private IReadOnlyList<string> _presetOptions = [];
    [ObservableProperty] private int _presetIndex;
    [ObservableProperty] private bool _startWithSystem;
    [ObservableProperty] private bool _copyToClipboard = true;
    [ObservableProperty] private bool _openEditor = true;
    [ObservableProperty] private bool _autoCheckUpdates = true;
    [ObservableProperty] private string _startupLabel = "";
    [ObservableProperty] private string _startupHint = "";
    public bool StartupSupported => Autostart.IsSupported;
    public UpdateService Update => AppServices.Updates;
    public bool IsJpeg => FormatIndex == 1;
    public string VersionText => Loc.F("settings.version", ("v", AppServices.Version));

    // A nyelv váltásakor a legördülők feliratai fordítódnak újra csak.
    private void RebuildLists()
    {
        _syncing = true;
        try
        {
            // The indices are kept and written back after the lists are replaced, under _syncing,
            // so the selection stays on the same entry without saving anything.
            var ti = ThemeIndex; var li = LanguageIndex; var fi = FormatIndex; var pi = PresetIndex;
            ThemeOptions = Themes.Select(x => Loc.T("settings.theme." + x)).ToList();
            LanguageOptions = Languages.Select(x => Loc.T("settings.language." + x)).ToList();
            FormatOptions = new[] { "PNG", "JPEG" };
            PresetOptions = Presets.Select(x => Loc.T("settings.preset." + x)).ToList();
            ThemeIndex = ti; LanguageIndex = li; FormatIndex = fi; PresetIndex = pi;
            StartupLabel = Loc.T(AppPaths.IsMac ? "settings.startup.mac" : "settings.startup.windows");
            StartupHint = Loc.T("settings.startupHint");
            OnPropertyChanged(nameof(VersionText));
        }
        finally { _syncing = false; }
    }

    private void Load(AppSettings s)
    {
        _syncing = true;
        try
        {
            // The option lists are filled before the indices below, so each index refers to an
            // already populated list.
            ThemeOptions = Themes.Select(x => Loc.T("settings.theme." + x)).ToList();
            LanguageOptions = Languages.Select(x => Loc.T("settings.language." + x)).ToList();
            FormatOptions = new[] { "PNG", "JPEG" };
            PresetOptions = Presets.Select(x => Loc.T("settings.preset." + x)).ToList();
            // An unknown stored value gives -1 from IndexOf, which Math.Max turns into the first
            // entry, e.g. an unknown preset name selects "printscreen".
            PresetIndex = Math.Max(0, Array.IndexOf(Presets, s.HotkeyPreset));
            StartWithSystem = s.StartWithSystem;
            CopyToClipboard = s.CopyToClipboard;
            OpenEditor = s.OpenEditor;
            AutoCheckUpdates = s.AutoCheckUpdates;
            StartupLabel = Loc.T(AppPaths.IsMac ? "settings.startup.mac" : "settings.startup.windows");
            StartupHint = Loc.T("settings.startupHint");

            // Same fallback: an unrecognised theme name gives -1 and shows as "aurora", the first
            // entry.
            ThemeIndex = Math.Max(0, Array.IndexOf(Themes, s.Theme));
            LanguageIndex = Math.Max(0, Array.IndexOf(Languages, s.Language));
            CaptureFolder = s.CaptureFolder;
            FormatIndex = Math.Max(0, Array.IndexOf(Formats, s.Format));
            JpegQuality = s.JpegQuality;
            ShowTray = s.ShowTray;
            ZoomItEnabled = s.ZoomItEnabled;
            ReplaceSnippingTool = s.ReplaceSnippingTool;
            BreakMinutes = s.BreakMinutes;
            HotkeyCapture = s.Hotkeys.Capture;
            HotkeyWindow = s.Hotkeys.Window;
            HotkeyFullscreen = s.Hotkeys.Fullscreen;
            HotkeyZoom = s.Hotkeys.Zoom;
            HotkeyDraw = s.Hotkeys.Draw;
            HotkeyBreak = s.Hotkeys.Break;
            // An empty problem list clears the message; otherwise the entries are joined, e.g. two
            // entries "A" and "B" become "A, B" in the translated text.
            Problem = AppServices.HotkeyProblems.Count == 0
                ? ""
                : Loc.F("capture.hotkeyTaken", ("key", string.Join(", ", AppServices.HotkeyProblems)));
        }
        finally { _syncing = false; }
    }

    private void Apply(Func<AppSettings, AppSettings> change)
    {
        // Drops changes caused by Load or RebuildLists, so only user edits reach the settings
        // service.
        if (_syncing)
        {
            return;
        }
        AppServices.Update(change);
    }

    private void ApplyCaptureChord(Func<HotkeySettings, HotkeySettings> change)
    {
        // Editing the capture, window or fullscreen chord also switches the preset to "custom",
        // since the chords no longer match a named preset; the zoom, draw and break hooks below
        // keep the preset as it is.
        Apply(s => s with { HotkeyPreset = "custom", Hotkeys = change(s.Hotkeys) });
    }

    public void SetFolder(string folder)
    {
        // The property is set directly, and the setting is then saved through Apply. This saves
        // the value, as CaptureFolder has no change hook of its own.
        CaptureFolder = folder;
        Apply(s => s with { CaptureFolder = folder });
    }

    [RelayCommand]
    private void OpenFolder() => Shell.RevealInFolder(Path.Combine(CaptureFolder, "."));

    partial void OnThemeIndexChanged(int value)
    {
        // An index outside 0..5, such as -1 for no selection, is not saved.
        if (value is >= 0 and < 6)
        {
            Apply(s => s with { Theme = Themes[value] });
        }
    }

    partial void OnLanguageIndexChanged(int value)
    {
        if (value is >= 0 and < 3)
        {
            Apply(s => s with { Language = Languages[value] });
        }
    }

    partial void OnFormatIndexChanged(int value)
    {
        // IsJpeg is recalculated from FormatIndex, so it is notified on every change, including
        // indices that are not saved.
        OnPropertyChanged(nameof(IsJpeg));
        if (value is >= 0 and < 2)
        {
            Apply(s => s with { Format = Formats[value] });
        }
    }

    /// <summary>
    /// Only the saved value is clamped to 10..100 (e.g. 150 saves as 100, 5 as 10); the property
    /// itself keeps what was entered.
    /// </summary>
    partial void OnJpegQualityChanged(int value) => Apply(s => s with { JpegQuality = Math.Clamp(value, 10, 100) });
    partial void OnShowTrayChanged(bool value) => Apply(s => s with { ShowTray = value });
    partial void OnZoomItEnabledChanged(bool value) => Apply(s => s with { ZoomItEnabled = value });
    partial void OnReplaceSnippingToolChanged(bool value) => Apply(s => s with { ReplaceSnippingTool = value });
    /// <summary>
    /// The saved break length is kept within 1..120 minutes, e.g. 0 saves as 1 and 500 as 120.
    /// </summary>
    partial void OnBreakMinutesChanged(int value) => Apply(s => s with { BreakMinutes = Math.Clamp(value, 1, 120) });
    partial void OnHotkeyCaptureChanged(string value) => ApplyCaptureChord(h => h with { Capture = value });
    partial void OnHotkeyWindowChanged(string value) => ApplyCaptureChord(h => h with { Window = value });
    partial void OnHotkeyFullscreenChanged(string value) => ApplyCaptureChord(h => h with { Fullscreen = value });
    partial void OnHotkeyZoomChanged(string value) => Apply(s => s with { Hotkeys = s.Hotkeys with { Zoom = value } });
    partial void OnHotkeyDrawChanged(string value) => Apply(s => s with { Hotkeys = s.Hotkeys with { Draw = value } });
    partial void OnHotkeyBreakChanged(string value) => Apply(s => s with { Hotkeys = s.Hotkeys with { Break = value } });

    partial void OnPresetIndexChanged(int value)
    {
        // Rejects -1 and other out-of-range indices before they are used as an array index.
        if (value < 0 || value >= Presets.Length)
        {
            return;
        }
        var preset = Presets[value];
        // "custom" only records the preset name and keeps the current hotkeys; any other preset
        // replaces all hotkeys with that preset's set for the current platform (the macOS flag is
        // passed in).
        Apply(s => preset == "custom"
            ? s with { HotkeyPreset = preset }
            : s with { HotkeyPreset = preset, Hotkeys = s.Hotkeys.WithPreset(preset, AppPaths.IsMac) });
    }

    /// <summary>
    /// The remaining toggles copy their value into the matching settings field unchanged.
    /// </summary>
    partial void OnStartWithSystemChanged(bool value) => Apply(s => s with { StartWithSystem = value });
    partial void OnCopyToClipboardChanged(bool value) => Apply(s => s with { CopyToClipboard = value });
    partial void OnOpenEditorChanged(bool value) => Apply(s => s with { OpenEditor = value });
    partial void OnAutoCheckUpdatesChanged(bool value) => Apply(s => s with { AutoCheckUpdates = value });
}
