using Dorverex.Core.Capture;
using Dorverex.Core.Geometry;

namespace Dorverex.Tests;

public class CaptureTests
{
    [Theory]
    [InlineData("Ctrl+Shift+C", HotkeyModifiers.Ctrl | HotkeyModifiers.Shift, "C", "Ctrl+Shift+C")]
    [InlineData("shift+f13", HotkeyModifiers.Shift, "f13", "Shift+f13")]           // modifier case-insensitive, long key kept
    [InlineData(" ctrl + ALT + win + x ", HotkeyModifiers.Ctrl | HotkeyModifiers.Alt | HotkeyModifiers.Win, "X", "Ctrl+Alt+Win+X")]
    public void Hotkey_Parse_reads_modifiers_and_key_and_ToString_round_trips(string text, HotkeyModifiers mods, string key, string shown)
    {
        var hotkey = Hotkey.Parse(text);
        Assert.Equal(new Hotkey(mods, key), hotkey);
        Assert.Equal(shown, hotkey!.ToString());
        Assert.Equal(hotkey, Hotkey.Parse(shown));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("Ctrl+Shift")]  // no key
    [InlineData("Ctrl+")]
    [InlineData("A+Ctrl")]      // modifier after the key
    public void Hotkey_Parse_rejects_blank_and_invalid_text(string? text) => Assert.Null(Hotkey.Parse(text));

    // Pixel (x, y) of the synthetic image is B=x, G=y, R=7, A=255; this is the region (x0, y0, w x h) of it.
    private static byte[] Pixels(int x0, int y0, int w, int h)
    {
        var bytes = new byte[w * h * 4];
        for (int i = 0; i < w * h; i++)
            (bytes[i * 4], bytes[i * 4 + 1], bytes[i * 4 + 2], bytes[i * 4 + 3]) = ((byte)(x0 + i % w), (byte)(y0 + i / w), 7, 255);
        return bytes;
    }

    [Theory]
    [InlineData(2.4, 0.6, 10, 10, 2, 1, 2, 2)]   // rounded, then clipped at the right and bottom
    [InlineData(3, 3, -2, -2, 1, 1, 2, 2)]       // negative size normalized
    [InlineData(-5, -5, 6, 7, 0, 0, 1, 2)]       // clipped at the left and top
    public void CapturedImage_Crop_returns_the_pixels_inside_the_clipped_box(double x, double y, double w, double h,
        int ex, int ey, int ew, int eh)
    {
        var crop = new CapturedImage(4, 3, Pixels(0, 0, 4, 3)).Crop(new Box(x, y, w, h));

        Assert.Equal((ew, eh), (crop.Width, crop.Height));
        Assert.Equal(Pixels(ex, ey, ew, eh), crop.Bgra);
    }
}
