using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Styling;
using Dorverex.App.Rendering;
using Dorverex.Core.Skins;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dorverex.App.Services;

public static class SkinManager
{
    // === Live overlay style — changes with the active skin ======================
    // The overlay text (region picker labels, ZoomIt HUD) is drawn
    // in the theme's own typeface. These hold resolved Avalonia objects so the
    // drawing path does zero string parsing.
    public static SkinPalette Current { get; private set; } = SkinPalette.Dark;
    public static Avalonia.Media.FontFamily OverlayFont { get; private set; } = AnnotationRenderer.TextFont;
    public static Avalonia.Media.FontFamily OverlayMonoFont { get; private set; } = AnnotationRenderer.TextFont;

    /// <summary>Aurora's overlay text uses the medium weight; every other skin
    /// uses the semi-bold weight.</summary>
    public static Avalonia.Media.FontWeight OverlayWeight =>
        Current.Id == SkinId.Aurora ? FontWeight.Medium : FontWeight.DemiBold;

    /// <summary>
    /// Weak references so tracking a window for reskinning does not keep it alive after it is gone.
    /// </summary>
    static readonly List<WeakReference<Window>> _windows = [];

    public static event Action? Changed;

    /// <summary>
    /// Rebuild the brush set for the user's theme preference and swap it in.
    /// Because every control binds via DynamicResource, live rebinding is instant
    /// and needs no restart.
    /// </summary>
    public static void Apply(string themePreference, bool systemDark)
    {
        Application? app = Application.Current;

        var id = SkinPalette.Resolve(themePreference, systemDark);
        SkinPalette p = SkinPalette.For(id);
        // Current is set before ApplyClasses runs below, since the classes read it.
        Current = p;
        // Only Aurora draws overlay text in its own typeface; every other skin keeps the renderer's
        // default text font.
        OverlayFont = p.Id == SkinId.Aurora ? Avalonia.Media.FontFamily.Parse(p.FontFamily) : AnnotationRenderer.TextFont;
        // With no mono family, mono overlay text falls back to the overlay font just chosen, not
        // the renderer default.
        OverlayMonoFont = p.MonoFontFamily is { } m ? Avalonia.Media.FontFamily.Parse(m) : OverlayFont;

        ResourceDictionary dict = Build(p);

        // Swap (rather than mutate) so stale brushes held by late bindings can't linger.
        if (_current is not null)
            app!.Resources.MergedDictionaries.Remove(_current);
        // Application.Current must already exist here; app is dereferenced without a null check.
        app!.Resources.MergedDictionaries.Add(dict);
        _current = dict;

        // Keeps the Fluent light or dark base in step with the palette, so stock resources the
        // dictionary does not override match the skin.
        app.RequestedThemeVariant = p.IsDark ? ThemeVariant.Dark : ThemeVariant.Light;

        // Re-evaluate the per-skin classes on every live window.
        foreach (WeakReference<Window> wr in _windows.ToList())
        {
            if (wr.TryGetTarget(out Window? w))
                ApplyClasses(w);
            else
                _windows.Remove(wr);
        }

        // Raised last, after resources, variant and window classes are all updated, so handlers
        // see the new Current and fonts.
        Changed?.Invoke();
    }

    /// <summary>Mark a window with its skin so the per-skin style classes apply.</summary>
    public static void Attach(Window window)
    {
        ApplyClasses(window);
        _windows.Add(new WeakReference<Window>(window));
        // Closing drops this window and prunes any entries whose targets were already collected,
        // so the list does not grow with closed windows.
        window.Closed += (_, _) => _windows.RemoveAll(wr => !wr.TryGetTarget(out Window? w) || w == window);
    }

    /// <summary>
    /// Sets each skin class on or off, so switching skins clears the classes of the previous one;
    /// skin-light can combine with any skin class.
    /// </summary>
    static void ApplyClasses(Window w)
    {
        w.Classes.Set("skin-winamp", Current.Id == SkinId.Winamp);
        w.Classes.Set("skin-matrix", Current.Id == SkinId.Matrix);
        w.Classes.Set("skin-aurora", Current.Id == SkinId.Aurora);
        w.Classes.Set("skin-light", !Current.IsDark);
    }

    static ResourceDictionary? _current;

    public static Color Parse(string hex) => Color.Parse(hex);

    public static Color Mix(Color c, Color with, double amount)
    {
        // Linear blend per channel: amount 0 keeps c, 1 gives with; e.g. R 200 toward 255 at 0.2
        // is 200 + 55*0.2 = 211. Alpha always stays c's. Amounts outside 0..1 can push the sum
        // past the byte range before the cast.
        byte L(byte a, byte b) => (byte)Math.Round(a + ((b - a) * amount));
        return new Color(c.A, L(c.R, with.R), L(c.G, with.G), L(c.B, with.B));
    }

    static ResourceDictionary Build(SkinPalette p)
    {
        ResourceDictionary d = [];

        // Each palette entry yields two keys, e.g. "SkinAccent" gives "SkinAccentColor" and
        // "SkinAccentBrush". Color.Parse throws on a malformed hex string.
        void Set(string key, string hex)
        {
            Color c = Color.Parse(hex);
            d[key + "Color"] = c;
            d[key + "Brush"] = new SolidColorBrush(c);
        }

        // Stores a brush under the exact key given, with no suffix, for overriding stock Fluent
        // keys.
        void Brush(string key, Color c) => d[key] = new SolidColorBrush(c);

        // Raw colours, each also as a brush.
        Set("SkinWindow", p.Window);
        Set("SkinChrome", p.Chrome);
        Set("SkinPanel", p.Panel);
        Set("SkinStage", p.Stage);
        Set("SkinTrack", p.Track);
        Set("SkinText", p.Text);
        Set("SkinTextMuted", p.TextMuted);
        Set("SkinStroke", p.Stroke);
        Set("SkinAccent", p.Accent);
        Set("SkinAccentBright", p.AccentBright);
        Set("SkinAccentWash", p.AccentWash);
        Set("SkinOnAccent", p.OnAccent);
        Set("SkinRecord", p.Record);
        Set("SkinRecordHover", p.RecordHover);
        Set("SkinLed", p.Led);
        Set("SkinAccentHover", p.AccentHover ?? p.AccentBright);

        // A gradient needs at least two stops; with none or one, the bright accent is used as a
        // solid brush so the key always exists.
        if (p.AccentGradient is { Count: > 1 } g)
        {
            LinearGradientBrush grad = new()
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(1, 0, RelativeUnit.Relative),
            };
            for (int i = 0; i < g.Count; i++)
                grad.GradientStops.Add(new GradientStop(Color.Parse(g[i]), i / (double)(g.Count - 1)));
            d["SkinAccentGradientBrush"] = grad;
        }
        else
        {
            d["SkinAccentGradientBrush"] = new SolidColorBrush(Color.Parse(p.AccentBright));
        }

        d["SkinFont"] = Avalonia.Media.FontFamily.Parse(p.FontFamily);
        d["SkinMonoFont"] = Avalonia.Media.FontFamily.Parse(p.MonoFontFamily ?? p.FontFamily);
        d["SkinRadius"] = new CornerRadius(p.CornerRadius);
        // Large and bar radii scale from the base: a radius of 4 gives 8 and 16.
        d["SkinRadiusLarge"] = new CornerRadius(p.CornerRadius * 2);
        d["SkinRadiusBar"] = new CornerRadius(p.CornerRadius * 4);

        d["SkinShadow"] = p.HardShadows
            ? BoxShadows.Parse("4 4 0 0 #A6000000")          // hard drop shadow
            : BoxShadows.Parse("0 8 24 0 #66000000");        // soft lift

        // === Restyle the Fluent system resources the native controls key off ===
        // AccentButton / ToggleButton / ToggleSwitch / Slider / the ring and focus
        // highlight all bind to these, so re-pointing them re-tints every control
        // without touching a single call site.
        Color acc = Color.Parse(p.Accent);
        Color bright = Color.Parse(p.AccentBright);
        Color onA = Color.Parse(p.OnAccent);
        // An explicit hover colour wins; otherwise the accent is lightened 12% on dark skins and
        // 10% on light ones.
        Color hover = p.AccentHover is { } h ? Color.Parse(h) : p.IsDark ? Mix(acc, Colors.White, 0.12) : Mix(acc, Colors.White, 0.10);
        Color press = Mix(acc, Colors.Black, 0.15);

        // The Fluent accent palette itself — every other stock control resolves
        // through this, so overriding it recolours controls whose own brush keys
        // are internal and unreachable from XAML.
        d["SystemAccentColor"] = acc;
        // Light steps mix toward white and dark steps toward black in 20% increments, up to 60%.
        d["SystemAccentColorLight1"] = Mix(acc, Colors.White, 0.2);
        d["SystemAccentColorLight2"] = Mix(acc, Colors.White, 0.4);
        d["SystemAccentColorLight3"] = Mix(acc, Colors.White, 0.6);
        d["SystemAccentColorDark1"] = Mix(acc, Colors.Black, 0.2);
        d["SystemAccentColorDark2"] = Mix(acc, Colors.Black, 0.4);
        d["SystemAccentColorDark3"] = Mix(acc, Colors.Black, 0.6);

        foreach (string k in new[]
        {
            "AccentButtonBackground",          // resting
            "ToggleButtonBackgroundChecked",
            "ToggleSwitchFillOn", "ToggleSwitchStrokeOn",
            "SliderTrackValueFill", "SliderThumbBackground",
            "CheckBoxCheckBackgroundFillChecked", "CheckBoxCheckBackgroundStrokeChecked",
            "RadioButtonOuterEllipseCheckedFill", "RadioButtonOuterEllipseCheckedStroke",
            "SystemControlHighlightAccentBrush",   // ring-light + focus-visual primary ring
            "TextControlBorderBrushFocused",       // focused-input + tab-indicator stroke
            "TabItemHeaderSelectedPipeFill",       // selected-tab underline bar
            "ProgressBarForeground",               // progress-bar fill
            "ProgressBarIndicatorBackground",      // progress-ring arc
            "AccentButtonBorderBrush",             // resting accent-button border
            "ToggleButtonBorderBrushChecked",
        })
            Brush(k, acc);

        foreach (string k in new[]
        {
            "AccentButtonBackgroundPointerOver", "ToggleButtonBackgroundCheckedPointerOver",
            "ToggleSwitchFillOnPointerOver", "ToggleSwitchStrokeOnPointerOver",
            "SliderTrackValueFillPointerOver", "SliderThumbBackgroundPointerOver",
            "CheckBoxCheckBackgroundFillCheckedPointerOver",
            "RadioButtonOuterEllipseCheckedFillPointerOver",
            "AccentButtonBorderBrushPointerOver",  // hovered accent-button border
        })
            Brush(k, hover);
        foreach (string k in new[]
        {
            "AccentButtonBackgroundPressed", "ToggleButtonBackgroundCheckedPressed",
            "ToggleSwitchFillOnPressed", "ToggleSwitchStrokeOnPressed",
            "SliderTrackValueFillPressed", "SliderThumbBackgroundPressed",
            "CheckBoxCheckBackgroundFillCheckedPressed", "RadioButtonOuterEllipseCheckedFillPressed",
            "AccentButtonBorderBrushPressed",      // pressed accent-button border
        })
            Brush(k, press);

        // Glyph colour on an accent surface (check marks, ToggleButton text).
        foreach (string k in new[]
        {
            "AccentButtonForeground", "AccentButtonForegroundPointerOver",
            "AccentButtonForegroundPressed", "ToggleButtonForegroundChecked",
            "ToggleButtonForegroundCheckedPointerOver", "ToggleButtonForegroundCheckedPressed",
        })
            Brush(k, onA);

        // Text selection — a half-transparent accent wash so a selected value
        // isn't the stock blue.
        d["TextControlSelectionHighlightColor"] = new SolidColorBrush(Color.FromArgb(128, acc.R, acc.G, acc.B));

        // List selection: a persistent accent wash instead of the stock blue highlight.
        Brush("SystemControlHighlightListAccentLowBrush", Color.Parse(p.AccentWash));
        Brush("SystemControlHighlightListAccentMediumBrush", Color.Parse(p.AccentWash));
        Brush("SystemControlHighlightListAccentHighBrush", Color.Parse(p.AccentWash));
        // The strong neutral and accent highlights, recoloured to the palette.
        Brush("SystemControlHighlightAltBaseHighBrush", Color.Parse(p.Text));
        Brush("SystemControlHighlightAltAccentBrush", bright);

        // The winamp, matrix and aurora skins re-point the stock fill, border and
        // text resources to their own palette; every other skin keeps the stock fills.
        if (p.Id is SkinId.Winamp or SkinId.Matrix or SkinId.Aurora)
            {
            Color pnl = Color.Parse(p.Panel);
            Color chr = Color.Parse(p.Chrome);
            Color brd = Color.Parse(p.Stroke);
            Color txt = Color.Parse(p.Text);
            // Hovered fills lighten the panel by 5% on Aurora and 8% on the others.
            Color fillHover = Mix(pnl, Colors.White, p.Id == SkinId.Aurora ? 0.05 : 0.08);
            Color fillPress = Mix(pnl, Colors.Black, 0.15);
            Color fieldBg = p.Id == SkinId.Winamp ? Color.Parse("#0A0A10")
                : p.Id == SkinId.Aurora ? chr
                : Color.Parse("#020402");
            // Matrix uses the stroke colour as the frame unchanged; Aurora lightens it by 6% and
            // Winamp by 25%.
            Color frameBrd = p.Id == SkinId.Matrix ? brd : Mix(brd, Colors.White, p.Id == SkinId.Aurora ? 0.06 : 0.25);

            // Button fills, toggle hosts, the combo box, flyouts and the
            // ToggleSwitch's *off* state all read as fills, not surface text.
            foreach (string k in new[] { "ButtonBackground", "ToggleButtonBackground",
                "ComboBoxBackground", "FlyoutPresenterBackground",
                "MenuFlyoutPresenterBackground", "ComboBoxDropDownBackground",
                "ToggleSwitchFillOff", "SliderTrackFill", "ScrollBarThumbFill" })
                Brush(k, pnl);
            foreach (string k in new[] { "ButtonBackgroundPointerOver", "ToggleButtonBackgroundPointerOver",
                "ComboBoxBackgroundPointerOver", "ToggleSwitchFillOffPointerOver",
                "SliderTrackFillPointerOver", "ScrollBarThumbFillPointerOver" })
                Brush(k, fillHover);
            foreach (string k in new[] { "ButtonBackgroundPressed", "ToggleButtonBackgroundPressed",
                "ComboBoxBackgroundPressed", "ToggleSwitchFillOffPressed" })
                Brush(k, fillPress);

            // Text fields use their own field fill so inputs stand out against cards.
            foreach (string k in new[] { "TextControlBackground", "TextControlBackgroundPointerOver",
                "TextControlBackgroundFocused" })
                Brush(k, fieldBg);

            // Every button / toggle-host / input / flyout border takes the frame rule.
            foreach (string k in new[] { "ButtonBorderBrush", "ButtonBorderBrushPointerOver",
                "ButtonBorderBrushPressed", "ToggleButtonBorderBrush",
                "ToggleButtonBorderBrushPointerOver", "ToggleButtonBorderBrushPressed",
                "TextControlBorderBrush", "TextControlBorderBrushPointerOver",
                "ComboBoxBorderBrush", "ComboBoxBorderBrushPointerOver",
                "ComboBoxDropDownBorderBrush", "FlyoutBorderThemeBrush",
                "MenuFlyoutPresenterBorderBrush", "ToggleSwitchStrokeOff",
                "ToggleSwitchStrokeOffPointerOver" })
                Brush(k, frameBrd);

            // Button / toggle / input / combo labels read in the theme's text colour.
            foreach (string k in new[] { "ButtonForeground", "ButtonForegroundPointerOver",
                "ButtonForegroundPressed", "ToggleButtonForeground",
                "ToggleButtonForegroundPointerOver", "ToggleButtonForegroundPressed",
                "TextControlForeground", "TextControlForegroundPointerOver",
                "TextControlForegroundFocused", "ComboBoxForeground",
                "ComboBoxForegroundPointerOver", "ComboBoxForegroundPressed",
                "ToggleSwitchContentForeground", "CheckBoxForegroundUnchecked",
                "CheckBoxForegroundChecked", "RadioButtonForeground",
                "SystemControlForegroundBaseHighBrush" })
                Brush(k, txt);

            // The ToggleSwitch's off-state knob: the accent on matrix, the theme's
            // text colour elsewhere.
            Brush("ToggleSwitchKnobFillOff", p.Id == SkinId.Matrix ? Color.Parse(p.Accent) : txt);

            // Aurora: muted off-state toggle, chrome host and a bright focus ring.
            if (p.Id == SkinId.Aurora)
                {
                // Aurora's muted stroke, knob and chrome fill replace values set a few lines
                // above; moving this block earlier would let those generic values win.
                Color muted = Color.Parse(p.TextMuted);
                // The toggle's resting rim and knob take the muted ink; its host
                // takes the chrome fill.
                foreach (string k in new[] { "ToggleSwitchStrokeOff",
                    "ToggleSwitchStrokeOffPointerOver", "ToggleSwitchKnobFillOff",
                    "ToggleSwitchKnobFillOffPointerOver" })
                    Brush(k, muted);
                Brush("ToggleSwitchFillOff", chr);
                    Brush("SystemControlFocusVisualPrimaryBrush", bright);
                Brush("SystemControlFocusVisualSecondaryBrush", Color.Parse(p.Window));
            }

            // The alt-high background follows the chrome colour.
            Brush("SystemControlBackgroundAltHighBrush", chr);
        }

        // A new dictionary on every call, so brushes from the previous skin are never shared with
        // the new one.
        return d;
    }
}
