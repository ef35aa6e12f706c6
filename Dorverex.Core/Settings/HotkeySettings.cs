namespace Dorverex.Core.Settings;

/// <summary>
/// Global capture shortcuts. Strings are "+"-joined key combos.
/// </summary>
public sealed record HotkeySettings
{
    /// <summary>Region capture.</summary>
    public string Capture { get; init; } = "";
    /// <summary>Window capture.</summary>
    public string Window { get; init; } = "";
    /// <summary>Fullscreen capture.</summary>
    public string Fullscreen { get; init; } = "";
    /// <summary>Zoom shortcut.</summary>
    public string Zoom { get; init; } = "Ctrl+1";
    /// <summary>Draw shortcut.</summary>
    public string Draw { get; init; } = "Ctrl+2";
    /// <summary>Break shortcut.</summary>
    public string Break { get; init; } = "Ctrl+3";

    /// <summary>Capture shortcuts of the platform's default preset.</summary>
    public static HotkeySettings DefaultsFor(bool mac) => Preset(DefaultPreset(mac), mac);

    /// <summary>"snagit" on macOS, "printscreen" elsewhere.</summary>
    public static string DefaultPreset(bool mac) => mac ? "snagit" : "printscreen";

    /// <summary>Capture shortcuts for a named preset; unknown names give the PrintScreen layout.</summary>
    public static HotkeySettings Preset(string preset, bool mac) => preset switch
    {
        "snagit" => new HotkeySettings { Capture = "Ctrl+Shift+C", Window = "Ctrl+Shift+W", Fullscreen = "Ctrl+Shift+F" },
        "printscreen" when mac => new HotkeySettings { Capture = "F13", Window = "Shift+F13", Fullscreen = "Ctrl+F13" },
        _ => new HotkeySettings { Capture = "PrintScreen", Window = "Shift+PrintScreen", Fullscreen = "Ctrl+PrintScreen" },
    };

    /// <summary>Copy with the capture shortcuts replaced by those of a preset.</summary>
    public HotkeySettings WithPreset(string preset, bool mac)
    {
        // The platform flag only changes the result for "printscreen", where macOS gets F13 keys.
        // Any name other than "snagit" falls through to the PrintScreen layout.
        var p = Preset(preset, mac);
        // Only the three capture shortcuts are replaced. Zoom, Draw and Break keep whatever values
        // this instance already had.
        return this with { Capture = p.Capture, Window = p.Window, Fullscreen = p.Fullscreen };
    }

    /// <summary>
    /// An explicit parameterless constructor leaves all six shortcuts at their initializers, with
    /// the capture keys empty until a preset fills them.
    /// </summary>
    public HotkeySettings() { }
}
