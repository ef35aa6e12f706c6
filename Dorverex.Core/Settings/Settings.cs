/*
 * Stores user preferences as indented JSON and reads them back with fallbacks. Load reads the
 * file, fills blank hotkeys and a blank capture folder from the caller's defaults record, then
 * runs Upgrade. A missing file, a null result or any exception inside the try returns defaults.
 * Save writes a temporary file and moves it over the target.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dorverex.Core.Settings;

/// <summary>All user preferences (the "settings hub"): capture, theme, language, folder, and hotkeys.</summary>
public sealed record AppSettings
{
    /// <summary>
    /// Loc.Resolve turns this into a concrete language, and any value other than "hu" or "en", not
    /// only "auto", follows the current UI culture.
    /// </summary>
    public string Language { get; init; } = "auto"; // "auto" | "en" | "hu"
    public string Theme { get; init; } = "aurora";
    public string CaptureFolder { get; init; } = "";
    public int DelaySeconds { get; init; } = 0;
    public bool IncludeCursor { get; init; } = false;
    public bool CopyToClipboard { get; init; } = true;
    public bool OpenEditor { get; init; } = true;
    public string Format { get; init; } = "png";
    public int JpegQuality { get; init; } = 90;
    public string Mode { get; init; } = "region";
    public bool ShowTray { get; init; } = true;
    public bool ZoomItEnabled { get; init; } = true;
    public int BreakMinutes { get; init; } = 10;
    public HotkeySettings Hotkeys { get; init; } = new();
    public string HotkeyPreset { get; init; } = "printscreen";
    public bool StartWithSystem { get; init; } = false;
    public bool WelcomeSeen { get; init; } = false;
    public bool AutoCheckUpdates { get; init; } = true;
    public string UpdateNotifiedVersion { get; init; } = "";
    public bool ReplaceSnippingTool { get; init; } = true;
    /// <summary>Schema version: 0 = pre-upgrade (written before this field), 1 = migrated.</summary>
    public int SettingsVersion { get; init; } = 0;
}

/// <summary>Loads / saves <see cref="AppSettings"/> as JSON.</summary>
public static class SettingsStore
{
    public const int CurrentVersion = 1;

    /// <summary>
    /// Case-insensitive names let "language" bind to Language, and properties absent from the JSON
    /// keep their initializer values above.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
        PropertyNameCaseInsensitive = true,
    };

    public static AppSettings Load(string path, AppSettings defaults)
    {
        try
        {
            if (!File.Exists(path)) return defaults;
            var loaded = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path), Options);
            if (loaded == null) return defaults;
            var hk = loaded.Hotkeys;
            // keep missing hotkeys safe so an empty/odd settings file never disables a shortcut
            hk = hk with
            {
                Capture = string.IsNullOrWhiteSpace(hk.Capture) ? defaults.Hotkeys.Capture : hk.Capture,
                Window = string.IsNullOrWhiteSpace(hk.Window) ? defaults.Hotkeys.Window : hk.Window,
                Fullscreen = string.IsNullOrWhiteSpace(hk.Fullscreen) ? defaults.Hotkeys.Fullscreen : hk.Fullscreen,
                Zoom = string.IsNullOrWhiteSpace(hk.Zoom) ? defaults.Hotkeys.Zoom : hk.Zoom,
                Draw = string.IsNullOrWhiteSpace(hk.Draw) ? defaults.Hotkeys.Draw : hk.Draw,
                Break = string.IsNullOrWhiteSpace(hk.Break) ? defaults.Hotkeys.Break : hk.Break,
            };
            // Upgrade runs before CaptureFolder and Hotkeys are replaced, so an empty or
            // whitespace folder in the file becomes defaults.CaptureFolder.
            return Upgrade(loaded) with
            {
                CaptureFolder = string.IsNullOrWhiteSpace(loaded.CaptureFolder) ? defaults.CaptureFolder : loaded.CaptureFolder,
                Hotkeys = hk,
            };
        }
        catch
        {
            // A corrupt file loses every stored value, not just the bad ones, because the whole
            // defaults record comes back.
            return defaults;
        }
    }

    /// <summary>Idempotent pre-v1 upgrade, keyed on <see cref="AppSettings.SettingsVersion"/>.</summary>
    public static AppSettings Upgrade(AppSettings s)
    {
        // The early return makes repeated calls leave the record unchanged, so every load can run
        // Upgrade.
        if (s.SettingsVersion >= CurrentVersion) return s;
        // Only "dark" is rewritten: {Theme:"dark", SettingsVersion:0} becomes "aurora" at version
        // 1, while "light" at version 0 only gets the version bump.
        var theme = s.SettingsVersion < CurrentVersion && s.Theme == "dark" ? "aurora" : s.Theme;
        return s with { Theme = theme, SettingsVersion = CurrentVersion };
    }

    public static void Save(string path, AppSettings settings)
    {
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        // Moving a finished temp file over the path keeps the earlier settings intact if writing
        // fails partway; unlike Load, Save lets exceptions through.
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(settings, Options));
        File.Move(tmp, path, overwrite: true);
    }
}
