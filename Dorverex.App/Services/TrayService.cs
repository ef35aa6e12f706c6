using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using Avalonia.Platform;
using Dorverex.Core.Branding;
using Dorverex.Core.I18n;
using Dorverex.Core.Settings;
using Dorverex.App.Views;

namespace Dorverex.App.Services;

/// <summary>
/// The native tray icon with its context menu - replaces the WinForms NotifyIcon. The OS
/// draws the menu, so it carries the system look and a screen reader reads it like any other
/// menu.
///
/// <para>The menu is rebuilt on each <see cref="Update"/> because its checkmarks (ZoomIt) and
/// labels (hotkeys, language) are captured at construction.</para>
/// </summary>
public sealed class TrayService : IDisposable
{
    /// <summary>
    /// Null whenever the tray is hidden, so Update and Dispose both use null as "nothing to tear
    /// down".
    /// </summary>
    private TrayIcon? _icon;

    /// <summary>
    /// Create the tray icon once the native application is running (it does nothing before
    /// <see cref="App.OnFrameworkInitializationCompleted"/>).
    /// </summary>
    public void Update()
    {
        Avalonia.Application? app = Avalonia.Application.Current;
        if (!AppServices.Settings.ShowTray)
        {
            if (_icon != null)
            {
                // Unregistering before disposing keeps the application from holding a disposed
                // icon in its list.
                TrayIcon.SetIcons(app, null);
                _icon.Dispose();
                _icon = null;
            }
            return;
        }

        // The icon is created once and kept; later calls only swap its menu, so the tray entry
        // does not flicker or duplicate.
        if (_icon == null)
        {
            _icon = new TrayIcon
            {
                Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://JalbetiaSnap/Assets/tray.png"))),
                ToolTipText = $"PelnoRio {AppServices.Version}",
            };
            _icon.Clicked += (_, _) => AppServices.ShowCapturePanel();
            TrayIcon.SetIcons(app, [_icon]);
        }

        // Replaced on every call because labels, hotkeys and the ZoomIt checkmark are read only
        // while the menu is built.
        _icon.Menu = BuildMenu();
    }

    /// <summary>The menu, built from the current state. Avalonia mnemonics are <c>_</c>.</summary>
    private static NativeMenu BuildMenu()
    {
        HotkeySettings hotkeys = AppServices.Settings.Hotkeys;
        NativeMenu menu = new();

        UpdateService? updates = AppServices.Updates;
        // The offer entry goes first and only while an offer exists; a null service counts as no
        // offer.
        if (updates?.HasOffer == true)
        {
            menu.Add(Item(updates.TrayLabel, () =>
            {
                // The panel is shown before the update starts so the update has a visible window
                // to report in.
                AppServices.ShowCapturePanel();
                updates.UpdateNow();
            }));
            menu.Add(new NativeMenuItemSeparator());
        }

        menu.Add(Item(Loc.T("tray.open"), () => AppServices.ShowCapturePanel()));

        menu.Add(new NativeMenuItemSeparator());
        menu.Add(Item(Loc.T("tray.capture") + "\t" + AppServices.DisplayHotkey(hotkeys.Capture),
            () => AppServices.Capture.CaptureAsync("region")));
        menu.Add(Item(Loc.T("tray.window") + "\t" + AppServices.DisplayHotkey(hotkeys.Window),
            () => AppServices.Capture.CaptureAsync("window")));
        menu.Add(Item(Loc.T("tray.screen") + "\t" + AppServices.DisplayHotkey(hotkeys.Fullscreen),
            () => AppServices.Capture.CaptureAsync("screen")));

        menu.Add(new NativeMenuItemSeparator());
        NativeMenuItem zoomIt = new(Loc.T("settings.zoomit"))
        {
            ToggleType = NativeMenuItemToggleType.CheckBox,
            IsChecked = AppServices.Settings.ZoomItEnabled,
        };
        // Only the setting changes here; the checkmark follows when the menu is rebuilt from the
        // new settings.
        zoomIt.Click += (_, _) => AppServices.Update(s => s with { ZoomItEnabled = !s.ZoomItEnabled });
        menu.Add(zoomIt);
        // Hidden while ZoomIt is off rather than greyed: the tray's job is to get a job done,
        // and a disabled mode entry invites the question of what switches it on. Turning the
        // checkbox back on brings them straight back; nothing about the session changes.
        if (AppServices.Settings.ZoomItEnabled)
        {
            menu.Add(Item(Loc.T("tray.zoom") + "\t" + AppServices.DisplayHotkey(hotkeys.Zoom),
                () => ZoomItWindow.Activate(ZoomItMode.Zoom)));
            menu.Add(Item(Loc.T("tray.draw") + "\t" + AppServices.DisplayHotkey(hotkeys.Draw),
                () => ZoomItWindow.Activate(ZoomItMode.Draw)));
            menu.Add(Item(Loc.T("tray.break") + "\t" + AppServices.DisplayHotkey(hotkeys.Break),
                () => ZoomItWindow.Activate(ZoomItMode.Break)));
        }

        menu.Add(new NativeMenuItemSeparator());
        menu.Add(Item(Loc.T("common.settings"), () => AppServices.ShowSettings()));
        menu.Add(Item(Loc.T("update.check"), () =>
        {
            AppServices.ShowSettings();
            // Settings opens first so a manual check has somewhere to show its result.
            updates?.CheckAsync(manual: true);
        }));
        menu.Add(Item(Loc.T("common.quit"), () => AppServices.Quit()));
        return menu;
    }

    /// <summary>
    /// Wraps an action as a click handler so each entry needs one line.
    /// </summary>
    private static NativeMenuItem Item(string header, Action action)
    {
        NativeMenuItem item = new(header);
        item.Click += (_, _) => action();
        return item;
    }

    public void Dispose()
    {
        if (_icon == null)
        {
            return;
        }
        try
        {
            // Same order as in Update: unregister, then dispose.
            TrayIcon.SetIcons(Avalonia.Application.Current, null);
            _icon.Dispose();
        }
        catch
        {
            // Shutdown: the icon is gone either way, and nothing else holds it.
        }
        // Cleared even if disposal threw, so a second Dispose returns early.
        _icon = null;
    }
}
