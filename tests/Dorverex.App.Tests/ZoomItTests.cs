using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Dorverex.App.Controls;
using Dorverex.App.Services;
using Dorverex.App.Views;
using Dorverex.Core.Capture;

namespace Dorverex.App.Tests;

/// <summary>The ZoomIt surface and break view driven by keys and the mouse, seen through what they save and show.</summary>
public class ZoomItTests
{
    private const int W = 240, H = 160;

    /// <summary>Red channel x, green channel y: a saved pixel tells which image point it shows.</summary>
    private static CapturedImage Ramp() => Shot((x, y) => ((byte)x, (byte)y, 128));

    /// <summary>2 px black and white squares: blur turns them grey.</summary>
    private static CapturedImage Checker() => Shot((x, y) => (x / 2 + y / 2) % 2 == 0 ? ((byte)0, (byte)0, (byte)0) : ((byte)255, (byte)255, (byte)255));

    private static CapturedImage Shot(Func<int, int, (byte R, byte G, byte B)> rgb)
    {
        var px = new byte[W * H * 4];
        for (var y = 0; y < H; y++)
            for (var x = 0; x < W; x++)
            {
                var (r, g, b) = rgb(x, y);
                (px[(y * W + x) * 4], px[(y * W + x) * 4 + 1], px[(y * W + x) * 4 + 2], px[(y * W + x) * 4 + 3]) = (b, g, r, 255);
            }
        return new CapturedImage(W, H, px);
    }

    /// <summary>The surface in a window, its keys wired as ZoomItWindow wires them; started before
    /// it has a window when <paramref name="startFirst"/>.</summary>
    private static Window Open(CapturedImage shot, ZoomItMode mode, Point pointer, bool startFirst = false)
    {
        var surface = new ZoomItSurface(shot, W, H);
        if (startFirst) surface.Start(mode, pointer);
        var window = new Window { Width = W, Height = H, Content = surface };
        window.AddHandler(InputElement.KeyDownEvent, (_, e) => surface.HandleKey(e), Avalonia.Interactivity.RoutingStrategies.Tunnel);
        window.KeyUp += (_, e) => surface.HandleKeyUp(e);
        window.TextInput += (_, e) => surface.HandleText(e.Text);
        window.Show();
        surface.Focus();
        if (!startFirst) surface.Start(mode, pointer);
        Settle();
        return window;
    }

    /// <summary>Lets the zoom animation run to its end.</summary>
    private static void Settle()
    {
        for (var i = 0; i < 30; i++)
        {
            AvaloniaHeadlessPlatform.ForceRenderTimerTick();
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(10);
        }
    }

    private static void Key(Window w, PhysicalKey key, RawInputModifiers mods = RawInputModifiers.None) => w.KeyPressQwerty(key, mods);

    /// <summary>Ctrl+S, then the PNG it wrote into the capture folder.</summary>
    private static CapturedImage Save(Window window, string folder)
    {
        var before = Directory.Exists(folder) ? Directory.GetFiles(folder, "*.png") : [];
        Key(window, PhysicalKey.S, RawInputModifiers.Control);
        var added = Directory.GetFiles(folder, "*.png").Except(before).ToArray();
        Assert.Single(added);
        return ImageCodec.Load(added[0]);
    }

    private static (int R, int G, int B) At(CapturedImage img, int x, int y)
    {
        var i = y * img.Stride + x * 4;
        return (img.Bgra[i + 2], img.Bgra[i + 1], img.Bgra[i]);
    }

    private static void Drag(Window w, RawInputModifiers mods, params Point[] path)
    {
        w.MouseMove(path[0], mods);
        w.MouseDown(path[0], MouseButton.Left, mods);
        foreach (var p in path.Skip(1)) w.MouseMove(p, mods | RawInputModifiers.LeftMouseButton);
        w.MouseUp(path[^1], MouseButton.Left, mods);
    }

    [AvaloniaFact]
    public void Zoom_follows_the_pointer_the_wheel_and_arrows_change_the_level_and_a_right_click_pans_again()
    {
        var folder = TestApp.FreshCaptureFolder();
        var window = Open(Ramp(), ZoomItMode.Zoom, new Point(120, 80));

        // Level 2 around the centre: the screen's x 0..200 shows image x 60..160.
        var shot = Save(window, folder);
        Assert.Equal((W, H), (shot.Width, shot.Height));
        Assert.InRange(At(shot, 0, 80).R, 59, 61);
        Assert.InRange(At(shot, 200, 80).R, 159, 161);

        window.MouseWheel(new Point(120, 80), new Vector(0, 1));
        Settle();
        // Level 2.5: x 0..200 shows 72..152.
        shot = Save(window, folder);
        Assert.InRange(At(shot, 0, 80).R, 71, 73);
        Assert.InRange(At(shot, 200, 80).R, 151, 153);

        // Two quick presses: the second steps on from where the first is heading.
        Key(window, PhysicalKey.ArrowDown);
        Key(window, PhysicalKey.ArrowDown);
        Settle();
        // Level 1.5: x 0..200 shows 40..173.
        shot = Save(window, folder);
        Assert.InRange(At(shot, 0, 80).R, 39, 41);
        Assert.InRange(At(shot, 200, 80).R, 172, 174);

        // A left drag draws on the zoomed image and holds the view still, so later pointer moves
        // leave it where it is.
        Drag(window, RawInputModifiers.None, new Point(120, 80), new Point(120, 120));
        window.MouseMove(new Point(230, 150));
        Settle();
        shot = Save(window, folder);
        Assert.InRange(At(shot, 0, 80).R, 39, 41);
        Assert.Equal((255, 59, 48), At(shot, 120, 100));

        // A right click goes back to panning: the pointer at the corner shows the image's corner.
        window.MouseDown(new Point(230, 150), MouseButton.Right);
        window.MouseUp(new Point(230, 150), MouseButton.Right);
        window.MouseMove(new Point(0, 0));
        Settle();
        shot = Save(window, folder);
        Assert.InRange(At(shot, 0, 0).R, 0, 1);
        Assert.InRange(At(shot, 200, 0).R, 132, 134);
    }

    [AvaloniaFact]
    public void A_zoom_started_with_no_window_yet_ends_at_its_level()
    {
        var folder = TestApp.FreshCaptureFolder();
        var window = Open(Ramp(), ZoomItMode.Zoom, new Point(120, 80), startFirst: true);
        // Level 2 around the centre, as when started in its window.
        var shot = Save(window, folder);
        Assert.InRange(At(shot, 0, 80).R, 59, 61);
    }

    // The drag runs (40,40) → (40,120) → (160,120): freehand follows it, a line and an arrow join
    // its ends, a rectangle and an ellipse span them.
    [AvaloniaTheory]
    [InlineData("R", RawInputModifiers.None, "40,80 #FF3B30|100,80 bg")]
    [InlineData("G", RawInputModifiers.Shift, "100,80 #34C759|40,80 bg")]
    [InlineData("B", RawInputModifiers.Control, "40,80 #0A84FF|100,40 #0A84FF|40,40 #0A84FF|100,80 bg")]
    [InlineData("Y Tab", RawInputModifiers.None, "40,80 #FFCC00|100,40 #FFCC00|40,40 bg|100,80 bg")]
    [InlineData("O", RawInputModifiers.Control | RawInputModifiers.Shift, "100,80 #FF9500|143,114 #FF9500|40,80 bg")]
    [InlineData("Shift+P", RawInputModifiers.None, "40,80 highlight #FF2D92|100,80 bg")]
    [InlineData("X", RawInputModifiers.None, "40,80 grey|100,80 bg")]
    [InlineData("X", RawInputModifiers.Control, "100,80 grey|30,80 bg")]
    public void Pen_keys_and_modifiers_pick_the_colour_and_shape(string keys, RawInputModifiers mods, string expect)
    {
        var folder = TestApp.FreshCaptureFolder();
        var window = Open(Checker(), ZoomItMode.Draw, new Point(10, 10));
        foreach (var k in keys.Split(' '))
        {
            if (k == "Tab") Key(window, PhysicalKey.Tab);
            else Key(window, Enum.Parse<PhysicalKey>(k[^1..]), k.StartsWith("Shift+") ? RawInputModifiers.Shift : RawInputModifiers.None);
        }
        // KeyPressQwerty also releases the key; Tab is pressed again and held through the drag.
        if (keys.Contains("Tab")) window.KeyPress(Avalonia.Input.Key.Tab, RawInputModifiers.None, PhysicalKey.Tab, null);

        Drag(window, mods, new Point(40, 40), new Point(40, 120), new Point(160, 120));
        var shot = Save(window, folder);

        foreach (var check in expect.Split('|'))
        {
            var parts = check.Split(' ');
            var xy = parts[0].Split(',').Select(int.Parse).ToArray();
            var (r, g, b) = At(shot, xy[0], xy[1]);
            var backdrop = (xy[0] / 2 + xy[1] / 2) % 2 == 0 ? 0 : 255;
            switch (parts[1])
            {
                case "bg": Assert.Equal((backdrop, backdrop, backdrop), (r, g, b)); break;
                case "grey": Assert.All(new[] { r, g, b }, c => Assert.InRange(c, 64, 192)); break;
                default:
                    var hex = Avalonia.Media.Color.Parse(parts[^1]);
                    // The highlighter lays the colour at 40 % over the shot.
                    var a = parts[1] == "highlight" ? 0.4 : 1;
                    int Mix(byte c) => (int)Math.Round(c * a + backdrop * (1 - a));
                    Assert.InRange(r, Mix(hex.R) - 2, Mix(hex.R) + 2);
                    Assert.InRange(g, Mix(hex.G) - 2, Mix(hex.G) + 2);
                    Assert.InRange(b, Mix(hex.B) - 2, Mix(hex.B) + 2);
                    break;
            }
        }
    }

    [AvaloniaFact]
    public void Undo_clear_boards_and_typing_change_the_saved_image()
    {
        var folder = TestApp.FreshCaptureFolder();
        var window = Open(Checker(), ZoomItMode.Draw, new Point(10, 10));
        Drag(window, RawInputModifiers.None, new Point(40, 40), new Point(40, 120));
        Drag(window, RawInputModifiers.None, new Point(100, 40), new Point(100, 120));
        var red = (255, 59, 48);

        Key(window, PhysicalKey.Z, RawInputModifiers.Control);
        var shot = Save(window, folder);
        Assert.Equal(red, At(shot, 40, 80));
        Assert.NotEqual(red, At(shot, 100, 80));

        Key(window, PhysicalKey.E);
        Assert.NotEqual(red, At(Save(window, folder), 40, 80));

        Key(window, PhysicalKey.K);
        Assert.Equal((0, 0, 0), At(Save(window, folder), 2, 0));
        Key(window, PhysicalKey.W);
        Assert.Equal((255, 255, 255), At(Save(window, folder), 0, 0));
        Key(window, PhysicalKey.W);
        Assert.Equal((0, 0, 0), At(Save(window, folder), 0, 0));

        // T types at the pointer until Esc; the text is drawn in the pen colour.
        Key(window, PhysicalKey.G);
        window.MouseMove(new Point(20, 20));
        Key(window, PhysicalKey.T);
        // As on X11 and Windows, a key press brings its text only when it was left unhandled.
        var handled = false;
        window.AddHandler(InputElement.KeyDownEvent, (_, e) => handled = e.Handled, handledEventsToo: true);
        foreach (var _ in "HHHH")
        {
            Key(window, PhysicalKey.H);
            if (!handled) window.KeyTextInput("H");
        }
        Key(window, PhysicalKey.Escape);
        shot = Save(window, folder);
        var green = Enumerable.Range(20, 100).SelectMany(x => Enumerable.Range(20, 40).Select(y => At(shot, x, y)))
            .Count(c => c == (52, 199, 89));
        Assert.True(green > 100, $"{green} green pixels");
    }

    [AvaloniaFact]
    public void Break_counts_down_arrows_change_the_minutes_and_space_pauses()
    {
        var view = new BreakView();
        var window = new Window { Width = 800, Height = 600, Content = view };
        window.AddHandler(InputElement.KeyDownEvent, (_, e) => view.HandleKey(e), Avalonia.Interactivity.RoutingStrategies.Tunnel);
        window.Show();
        view.Focus();
        var digits = view.GetVisualDescendants().OfType<LedDigits>().Single();

        view.Start(5);
        Assert.Equal("05:00", digits.Text);
        Key(window, PhysicalKey.ArrowUp);
        Assert.Equal("06:00", digits.Text);
        Key(window, PhysicalKey.ArrowDown);
        Key(window, PhysicalKey.ArrowDown);
        Assert.Equal("04:00", digits.Text);

        Wait(1.3);
        Assert.Equal("03:59", digits.Text);
        Key(window, PhysicalKey.Space);
        Wait(1.3);
        Assert.Equal("03:59", digits.Text);
        Assert.True(digits.DesiredSize.Width > digits.Size * 2, "five LED cells are wider than two digits");
    }

    private static void Wait(double seconds)
    {
        var frame = new DispatcherFrame();
        DispatcherTimer.RunOnce(() => frame.Continue = false, TimeSpan.FromSeconds(seconds), DispatcherPriority.Background);
        Dispatcher.UIThread.PushFrame(frame);
    }
}
