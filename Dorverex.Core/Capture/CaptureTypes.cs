using Dorverex.Core.Geometry;

namespace Dorverex.Core.Capture;

/// <summary>One display, its bounds in desktop pixels and its scale (pixels per logical unit).</summary>
public sealed record ScreenInfo(int Index, string DisplayName, Box BoundsPx, double Scale, bool IsPrimary)
{
    /// <summary>The OS's own handle for the display (HMONITOR, CGDirectDisplayID, X screen).</summary>
    public long PlatformId { get; init; }
}

/// <summary>A top-level window, its bounds in desktop pixels.</summary>
public sealed record WindowInfo(long Handle, string Title, string App, Box BoundsPx);

/// <summary>Captured pixels: top-down BGRA, 4 bytes a pixel, no row padding.</summary>
public sealed record CapturedImage(int Width, int Height, byte[] Bgra)
{
    public int Stride => Width * 4;

    /// <summary>The pixels inside the box, rounded to whole pixels and clipped to the image.</summary>
    public CapturedImage Crop(Box box)
    {
        var b = box.Normalized().Round().Intersect(new Box(0, 0, Width, Height));
        int x = (int)b.X, y = (int)b.Y, w = (int)b.W, h = (int)b.H;
        var bytes = new byte[w * h * 4];
        for (int row = 0; row < h; row++)
            Buffer.BlockCopy(Bgra, (y + row) * Stride + x * 4, bytes, row * w * 4, w * 4);
        return new CapturedImage(w, h, bytes);
    }
}

/// <summary>A global shortcut: modifiers plus one key name ("C", "F13", "PrintScreen").</summary>
public sealed record Hotkey(HotkeyModifiers Modifiers, string Key)
{
    /// <summary>
    /// Reads the settings' "Ctrl+Shift+C" form. Modifier names are case-insensitive; a single
    /// letter key is upper-cased. Null for a blank string, an unknown modifier or no key.
    /// </summary>
    public static Hotkey? Parse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var mods = HotkeyModifiers.None;
        string? key = null;
        foreach (var raw in text.Split('+'))
        {
            var part = raw.Trim();
            if (part.Length == 0 || key is not null) return null;
            HotkeyModifiers? mod = part.ToLowerInvariant() switch
            {
                "ctrl" => HotkeyModifiers.Ctrl,
                "shift" => HotkeyModifiers.Shift,
                "alt" => HotkeyModifiers.Alt,
                "win" => HotkeyModifiers.Win,
                _ => null,
            };
            if (mod is { } m) mods |= m;
            else key = part.Length == 1 ? part.ToUpperInvariant() : part;
        }
        return key is null ? null : new Hotkey(mods, key);
    }

    public override string ToString()
    {
        var parts = new List<string>();
        foreach (var m in new[] { HotkeyModifiers.Ctrl, HotkeyModifiers.Shift, HotkeyModifiers.Alt, HotkeyModifiers.Win })
            if (Modifiers.HasFlag(m)) parts.Add(m.ToString());
        parts.Add(Key);
        return string.Join("+", parts);
    }
}
