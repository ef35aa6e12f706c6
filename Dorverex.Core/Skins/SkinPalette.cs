/*
 * Defines skin palettes as immutable records of color, font and style tokens, with five fixed
 * instances and two lookups. A caller first turns a theme setting string into a SkinId with
 * Resolve, then turns that SkinId into a palette with For; both lookups fall back to Dark for any
 * value they don't list. Light is copied from Dark with a with-expression, so every token it
 * doesn't override is shared with Dark.
 */
using System.Collections.Generic;

namespace Dorverex.Core.Skins;

/// <summary>
/// A complete set of color tokens for one skin.
/// </summary>
public sealed record SkinPalette(
    SkinId Id, bool IsDark,
    string Window, string Chrome, string Panel,
    string Stage, string Track,
    string Text, string TextMuted, string Stroke,
    string Accent, string AccentBright,
    string AccentWash, string OnAccent,
    string Record, string RecordHover, string Led,
    string FontFamily,
    double CornerRadius, bool Bevels, bool LedDigits,
    bool Scanlines, bool HardShadows)
{
    /// <summary>
    /// Init-only tokens outside the constructor keep these defaults unless a palette sets them; of
    /// the five palettes only Aurora sets Overlay and Scrim, and Light inherits Dark's values
    /// through its with-expression.
    /// </summary>
    public string Overlay { get; init; } = "#121218";
    public string Scrim { get; init; } = "#06060A";
    /// <summary>
    /// Only Aurora sets AccentHover, AccentGradient and MonoFontFamily, so they are null on every
    /// other palette and readers must handle null.
    /// </summary>
    public string? AccentHover { get; init; }
    public IReadOnlyList<string>? AccentGradient { get; init; }
    public string? MonoFontFamily { get; init; }

    // Named palettes, one per skin.
    public static readonly SkinPalette Dark = new(
        Id: SkinId.Dark, IsDark: true,
        Window: "#101014", Chrome: "#15151A", Panel: "#1A1A20",
        Stage: "#0D0D11", Track: "#141419",
        Text: "#F2F2F6", TextMuted: "#9A9AAB", Stroke: "#2A2A33",
        Accent: "#4554DE", AccentBright: "#7D95FF",
        AccentWash: "#474554DE", OnAccent: "#FFFFFF",
        Record: "#D13438", RecordHover: "#BC2F32", Led: "#7D95FF",
        FontFamily: "Segoe UI Variable Text, Segoe UI, SF Pro Text, Inter, sans-serif",
        CornerRadius: 4, Bevels: false, LedDigits: false,
        Scanlines: false, HardShadows: false);
    /// <summary>
    /// Static initializers run in textual order, so Dark must stay declared above Light; otherwise
    /// Dark would still be null here and the with-expression would throw. Light keeps Dark's
    /// Accent, OnAccent, Record, RecordHover, FontFamily, CornerRadius and style flags.
    /// </summary>
    public static readonly SkinPalette Light = Dark with
    {
        Id = SkinId.Light, IsDark = false,
        Window = "#F6F6F9", Chrome = "#EDEDF2", Panel = "#FAFAFC",
        Stage = "#E6E6EC", Track = "#F1F1F5",
        Text = "#1B1B22", TextMuted = "#5C5C6B", Stroke = "#D6D6DE",
        AccentBright = "#4554DE", AccentWash = "#334554DE", Led = "#4554DE",
    };
    public static readonly SkinPalette Winamp = new(
        Id: SkinId.Winamp, IsDark: true,
        Window: "#1C1C2C", Chrome: "#1E1E30", Panel: "#2A2A3C",
        Stage: "#000000", Track: "#0A0A10",
        Text: "#E8E8F2", TextMuted: "#9E9EB6", Stroke: "#000000",
        Accent: "#28CB30", AccentBright: "#55F05B",
        AccentWash: "#3838E23F", OnAccent: "#06200A",
        Record: "#D13438", RecordHover: "#BC2F32", Led: "#33FF33",
        FontFamily: "Segoe UI, SF Pro Text, Inter, sans-serif",
        CornerRadius: 0, Bevels: true, LedDigits: true,
        Scanlines: false, HardShadows: true);
    public static readonly SkinPalette Matrix = new(
        Id: SkinId.Matrix, IsDark: true,
        Window: "#000000", Chrome: "#040704", Panel: "#0A140B",
        Stage: "#000000", Track: "#030603",
        Text: "#B6FFC4", TextMuted: "#4FA85F", Stroke: "#0D4A1D",
        Accent: "#00FF41", AccentBright: "#7DFF9A",
        AccentWash: "#3300FF41", OnAccent: "#001A06",
        Record: "#D13438", RecordHover: "#BC2F32", Led: "#00FF41",
        FontFamily: "Cascadia Mono, Consolas, SF Mono, Menlo, monospace",
        CornerRadius: 0, Bevels: false, LedDigits: true,
        Scanlines: true, HardShadows: true);
    /// <summary>
    /// Aurora is the only palette that uses the init block after the positional constructor, which
    /// adds the five optional tokens.
    /// </summary>
    public static readonly SkinPalette Aurora = new(
        Id: SkinId.Aurora, IsDark: true,
        Window: "#050806", Chrome: "#0A0E0B", Panel: "#0F1511",
        Stage: "#030504", Track: "#0A0E0B",
        Text: "#F1F5F2", TextMuted: "#8F9C93", Stroke: "#1E2620",
        Accent: "#08875A", AccentBright: "#3BC77A",
        AccentWash: "#2E3BC77A", OnAccent: "#FFFFFF",
        Record: "#D13438", RecordHover: "#BC2F32", Led: "#3BC77A",
        FontFamily: "avares://JalbetiaSnap/Assets/Fonts#Geist, Segoe UI Variable Text, Segoe UI, SF Pro Text, Inter, sans-serif",
        CornerRadius: 6, Bevels: false, LedDigits: false,
        Scanlines: false, HardShadows: false)
    {
        Overlay = "#0A0E0B",
        Scrim = "#050806",
        AccentHover = "#0A9A67",
        AccentGradient = ["#3BC77A", "#3EC4B0", "#B5E26A"],
        MonoFontFamily = "avares://JalbetiaSnap/Assets/Fonts#Geist Mono, Cascadia Mono, Consolas, SF Mono, Menlo, monospace",
    };

    /// <summary>
    /// SkinId.Dark has no arm of its own and, like any unlisted value, reaches the discard arm. For
    /// example, Resolve("system", false) gives SkinId.Light, and For(SkinId.Light) returns Light.
    /// </summary>
    public static SkinPalette For(SkinId id) => id switch
    {
        SkinId.Light => Light,
        SkinId.Winamp => Winamp,
        SkinId.Matrix => Matrix,
        SkinId.Aurora => Aurora,
        _ => Dark,
    };

    /// <summary>
    /// Maps the theme setting string to a skin. "system" follows the OS
    /// light/dark preference. Unknown themes fall back to Dark.
    /// </summary>
    public static SkinId Resolve(string? theme, bool systemDark) => theme switch
    {
        "light" => SkinId.Light,
        "system" => systemDark ? SkinId.Dark : SkinId.Light,
        "winamp" => SkinId.Winamp,
        "matrix" => SkinId.Matrix,
        "aurora" => SkinId.Aurora,
        _ => SkinId.Dark,
    };
}
