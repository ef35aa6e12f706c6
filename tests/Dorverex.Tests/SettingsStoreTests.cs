using Dorverex.Core.Settings;

namespace Dorverex.Tests;

public class SettingsStoreTests : TempFolder
{
    private static readonly AppSettings Defaults = new()
    {
        CaptureFolder = "/pictures/Jalbetia Snap",
        Hotkeys = HotkeySettings.DefaultsFor(mac: false),
        SettingsVersion = SettingsStore.CurrentVersion,
    };

    [Fact]
    public void Save_then_Load_round_trips_every_setting()
    {
        var settings = new AppSettings
        {
            Language = "hu", Theme = "dark", CaptureFolder = "/shots", DelaySeconds = 3, IncludeCursor = true,
            CopyToClipboard = false, OpenEditor = false, Format = "jpg", JpegQuality = 70, Mode = "window",
            ShowTray = false, ZoomItEnabled = false, BreakMinutes = 5, HotkeyPreset = "snagit",
            Hotkeys = HotkeySettings.Preset("snagit", mac: false) with { Zoom = "Alt+Z", Draw = "Alt+D", Break = "Alt+B" },
            StartWithSystem = true, WelcomeSeen = true, AutoCheckUpdates = false, UpdateNotifiedVersion = "1.2.3",
            ReplaceSnippingTool = false, SettingsVersion = 1,
        };
        var path = P("sub/settings.json");

        SettingsStore.Save(path, settings);
        SettingsStore.Save(path, settings); // overwriting an existing file works too

        Assert.Equal(settings, SettingsStore.Load(path, Defaults));
        Assert.False(File.Exists(path + ".tmp"));
    }

    [Theory]
    [InlineData(null)]          // no file
    [InlineData("null")]
    [InlineData("{\"Hotkeys\": null}")]
    public void An_unusable_file_gives_the_defaults(string? content)
    {
        var path = content is null ? P("missing.json") : Write("settings.json", content);
        Assert.Same(Defaults, SettingsStore.Load(path, Defaults));
    }

    [Fact]
    public void A_partial_file_keeps_the_defaults_for_blank_hotkeys_and_capture_folder()
    {
        var path = Write("settings.json",
            """{ "theme": "light", "CaptureFolder": " ", "Hotkeys": { "Capture": "Ctrl+F1", "Window": "" } }""");

        var loaded = SettingsStore.Load(path, Defaults);

        Assert.Equal("light", loaded.Theme);
        Assert.Equal(Defaults.CaptureFolder, loaded.CaptureFolder);
        Assert.Equal(Defaults.Hotkeys with { Capture = "Ctrl+F1" }, loaded.Hotkeys);
    }

    [Theory]
    [InlineData("""{ "Theme": "dark" }""", "aurora")]                       // pre-version dark -> aurora
    [InlineData("""{ "Theme": "dark", "SettingsVersion": 1 }""", "dark")]   // chosen after versioning
    [InlineData("""{ "Theme": "light" }""", "light")]
    public void Load_upgrades_a_pre_version_file_once(string json, string theme)
    {
        var loaded = SettingsStore.Load(Write("settings.json", json), Defaults);
        Assert.Equal((theme, SettingsStore.CurrentVersion), (loaded.Theme, loaded.SettingsVersion));
        Assert.Equal(loaded, SettingsStore.Upgrade(loaded));
    }
}
