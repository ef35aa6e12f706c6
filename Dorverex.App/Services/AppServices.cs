using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform;
using Avalonia.Threading;
using Dorverex.App.Platform;
using Dorverex.App.Views;
using Dorverex.Core.Branding;
using Dorverex.Core.Capture;
using Dorverex.Core.I18n;
using Dorverex.Core.Library;
using Dorverex.Core.Settings;

namespace Dorverex.App.Services;

/// <summary>
/// The hub every window and service reaches: the settings and their live effects, the capture
/// store and platform, the open windows, the tray and the global shortcuts.
/// </summary>
public static class AppServices
{
    private static readonly TrayService Tray = new();
    private static IHotkeyService? _hotkeys;
    private static readonly List<Window> HiddenForCapture = [];

    public static AppSettings Settings { get; private set; } = new();
    public static event Action<AppSettings>? SettingsChanged;

    public static CaptureStore Store { get; private set; } = new(".");
    public static CaptureCoordinator Capture { get; } = new();
    public static ICapturePlatform Platform { get; } = PlatformServices.CreateCapture();
    public static UpdateService Updates { get; } = new();
    public static IClassicDesktopStyleApplicationLifetime Desktop { get; private set; } = null!;

    /// <summary>The running build's version, from the app's &lt;Version&gt;.</summary>
    public static string Version { get; } = typeof(AppServices).Assembly.GetName().Version is { } v
        ? $"{v.Major}.{v.Minor}.{v.Build}" : "0.0.0";

    public static EditorWindow? Editor { get; private set; }
    public static event Action? EditorShown;

    /// <summary>The shortcuts that could not be registered, as shown to the user.</summary>
    public static List<string> HotkeyProblems { get; } = [];

    private static string SettingsPath => Path.Combine(AppPaths.DataFolder, "settings.json");

    /// <summary>The start sequence, once Avalonia runs.</summary>
    public static void Start(IClassicDesktopStyleApplicationLifetime desktop)
    {
        Desktop = desktop;
        desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        var defaults = new AppSettings
        {
            CaptureFolder = LegacyMigration.DefaultCaptureFolder(PicturesFolder, Directory.Exists),
            Hotkeys = HotkeySettings.DefaultsFor(AppPaths.IsMac),
            HotkeyPreset = HotkeySettings.DefaultPreset(AppPaths.IsMac),
            // A first run's settings are already current; saved as 0, a "dark" chosen now would
            // be taken for the pre-upgrade dark and turned into aurora at the next start.
            SettingsVersion = SettingsStore.CurrentVersion,
        };
        var loaded = SettingsStore.Load(SettingsPath, defaults);
        Settings = loaded with { CaptureFolder = ResolveCaptureFolder(loaded.CaptureFolder) };
        Apply(null, Settings);

        var args = desktop.Args ?? [];
        if (!args.Contains(LegacyMigration.MinimizedArg)) ShowCapturePanel();
        // The tray menu is built once per Update; an offer appearing or snoozed rebuilds it.
        Updates.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(UpdateService.HasOffer)) Tray.Update(); };
        Updates.Start(args);
        if (SmokeTest.Enabled) Dispatcher.UIThread.Post(() => _ = SmokeTest.RunAsync());
    }

    /// <summary>Changes the settings: saves them, applies what changed, and tells the listeners.</summary>
    public static void Update(Func<AppSettings, AppSettings> change)
    {
        var old = Settings;
        var next = change(old);
        if (next == old) return;
        Settings = next;
        try { SettingsStore.Save(SettingsPath, next); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            UpdateLog.Write("settings: not saved: " + ex.Message);
        }
        Apply(old, next);
        SettingsChanged?.Invoke(next);
    }

    /// <summary>Puts the settings into effect; with no old settings, all of them.</summary>
    private static void Apply(AppSettings? old, AppSettings s)
    {
        if (old?.Theme != s.Theme)
            SkinManager.Apply(s.Theme, Application.Current?.PlatformSettings?.GetColorValues().ThemeVariant == PlatformThemeVariant.Dark);
        if (old?.Language != s.Language) Loc.Instance.Language = Loc.Resolve(s.Language);
        if (old?.CaptureFolder != s.CaptureFolder) Store = new CaptureStore(s.CaptureFolder);
        if (old is null || old.Hotkeys != s.Hotkeys || old.ZoomItEnabled != s.ZoomItEnabled
            || old.ReplaceSnippingTool != s.ReplaceSnippingTool)
            RegisterHotkeys();
        if (old is not null && old.StartWithSystem != s.StartWithSystem) Autostart.Apply(s.StartWithSystem);
        Tray.Update();
    }

    private static string PicturesFolder =>
        Environment.GetFolderPath(Environment.SpecialFolder.MyPictures, Environment.SpecialFolderOption.DoNotVerify);

    /// <summary>The stored capture folder, moved off the old build's default and out of the old data folder.</summary>
    private static string ResolveCaptureFolder(string stored)
    {
        var folder = LegacyMigration.AdoptCaptureFolder(stored, PicturesFolder, Directory.Exists);
        return LegacyMigration.RebaseIntoNewDataFolder(folder, LegacyMigration.LegacyDataFolder(AppPaths.AppDataParent), AppPaths.DataFolder);
    }

    /// <summary>Registers the capture shortcuts and, while ZoomIt is on, its three; each refusal is a problem.</summary>
    private static void RegisterHotkeys()
    {
        _hotkeys ??= PlatformServices.CreateHotkeys();
        _hotkeys.UnregisterAll();
        HotkeyProblems.Clear();
        var h = Settings.Hotkeys;
        Register("capture", h.Capture, () => _ = Capture.CaptureAsync("region"));
        Register("window", h.Window, () => _ = Capture.CaptureAsync("window"));
        Register("fullscreen", h.Fullscreen, () => _ = Capture.CaptureAsync("screen"));
        if (Settings.ZoomItEnabled)
        {
            Register("zoom", h.Zoom, () => ZoomItWindow.Activate(ZoomItMode.Zoom));
            Register("draw", h.Draw, () => ZoomItWindow.Activate(ZoomItMode.Draw));
            Register("break", h.Break, () => ZoomItWindow.Activate(ZoomItMode.Break));
        }
        if (AppPaths.IsWindows && Settings.ReplaceSnippingTool)
            Register("snip", "Win+Shift+S", () => _ = Capture.CaptureAsync("region"));
    }

    private static void Register(string id, string chord, Action action)
    {
        if (string.IsNullOrWhiteSpace(chord)) return;
        // Platform services may call back off the UI thread; the actions open windows.
        if (Hotkey.Parse(chord) is not { } hotkey || !_hotkeys!.Register(id, hotkey, () => Dispatcher.UIThread.Post(action)))
            HotkeyProblems.Add(DisplayHotkey(chord));
    }

    /// <summary>A shortcut as the platform writes it: macOS shows its modifier symbols.</summary>
    public static string DisplayHotkey(string chord)
    {
        if (!AppPaths.IsMac || Hotkey.Parse(chord) is not { } hotkey) return chord;
        var mods = hotkey.Modifiers;
        return (mods.HasFlag(HotkeyModifiers.Win) ? "⌃" : "") + (mods.HasFlag(HotkeyModifiers.Alt) ? "⌥" : "")
            + (mods.HasFlag(HotkeyModifiers.Shift) ? "⇧" : "") + (mods.HasFlag(HotkeyModifiers.Ctrl) ? "⌘" : "") + hotkey.Key;
    }

    // ---- windows ------------------------------------------------------------

    public static CaptureWindow ShowCapturePanel()
    {
        if (Desktop.MainWindow is not CaptureWindow panel)
            Desktop.MainWindow = panel = new CaptureWindow();
        panel.Show();
        if (panel.WindowState == WindowState.Minimized) panel.WindowState = WindowState.Normal;
        panel.Activate();
        return panel;
    }

    public static EditorWindow ShowEditor(string? path = null)
    {
        if (Editor is null)
        {
            var editor = new EditorWindow();
            editor.Closed += (_, _) => { if (ReferenceEquals(Editor, editor)) Editor = null; };
            Editor = editor;
        }
        Editor.Show();
        Editor.Activate();
        if (path is not null) Editor.Open(path);
        EditorShown?.Invoke();
        return Editor;
    }

    public static void ShowSettings(Window? owner = null)
    {
        if (Desktop.Windows.OfType<SettingsWindow>().FirstOrDefault() is { } open)
        {
            open.Activate();
            return;
        }
        var settings = new SettingsWindow();
        if (owner is { IsVisible: true }) settings.Show(owner);
        else settings.Show();
    }

    /// <summary>Hides the app's windows so a capture does not show them.</summary>
    public static void HideForCapture()
    {
        foreach (var window in Desktop.Windows.Where(w => w.IsVisible && w is not (RegionSelectWindow or ZoomItWindow)).ToList())
        {
            HiddenForCapture.Add(window);
            window.Hide();
        }
    }

    public static void RestoreAfterCapture()
    {
        foreach (var window in HiddenForCapture) window.Show();
        HiddenForCapture.Clear();
    }

    /// <summary>
    /// The user closed the capture panel: with a tray icon it only hides (true cancels the close);
    /// without one there is nothing left to bring it back, so the app quits.
    /// </summary>
    public static bool CapturePanelCloseRequested()
    {
        if (Settings.ShowTray)
        {
            Desktop.MainWindow?.Hide();
            return true;
        }
        Quit();
        return false;
    }

    public static void Quit()
    {
        Editor?.ViewModel.CommitPending();
        _hotkeys?.Dispose();
        Tray.Dispose();
        Desktop.Shutdown();
    }
}
