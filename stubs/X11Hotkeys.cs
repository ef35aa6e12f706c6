// Stand-in, not the real thing: the program is written for the Windows (RegisterHotKey, keyboard
// hook) and macOS (Carbon) desktops. On any other OS this grabs its global shortcuts on the X display.
using System.Collections.Concurrent;
using Dorverex.Core.Capture;

namespace Dorverex.App.Platform.X11;

/// <summary>
/// Global shortcuts as passive key grabs on the root window. One thread owns the grabbing
/// connection: it reads the key events, calls the callbacks, and does the grabs asked of it,
/// woken by a message sent over a second connection.
/// </summary>
internal sealed class X11Hotkeys : IHotkeyService
{
    /// <summary>A grab is for an exact modifier state, so each chord is grabbed with Caps Lock and Num Lock on and off.</summary>
    private static readonly uint[] LockVariants = [0, Xlib.LockMask, Xlib.Mod2Mask, Xlib.LockMask | Xlib.Mod2Mask];
    private const uint ChordMask = Xlib.ShiftMask | Xlib.ControlMask | Xlib.Mod1Mask | Xlib.Mod4Mask;

    private sealed record Grab(int Keycode, uint Mods, Action Callback);

    // Touched on the reader thread only.
    private readonly Dictionary<string, Grab> _grabs = [];
    private readonly HashSet<uint> _down = [];

    private readonly object _gate = new();
    private readonly ConcurrentQueue<Action> _work = new();
    private nint _display, _poke, _root, _wake;
    private bool _started, _disposed;

    public bool Register(string id, Hotkey hotkey, Action callback)
    {
        if (KeysymName(hotkey.Key) is not { } name) return false;
        uint mods = 0;
        if (hotkey.Modifiers.HasFlag(HotkeyModifiers.Ctrl)) mods |= Xlib.ControlMask;
        if (hotkey.Modifiers.HasFlag(HotkeyModifiers.Shift)) mods |= Xlib.ShiftMask;
        if (hotkey.Modifiers.HasFlag(HotkeyModifiers.Alt)) mods |= Xlib.Mod1Mask;
        if (hotkey.Modifiers.HasFlag(HotkeyModifiers.Win)) mods |= Xlib.Mod4Mask;

        bool ok = false;
        RunOnReader(() =>
        {
            Remove(id);
            int keycode = Xlib.XKeysymToKeycode(_display, Xlib.XStringToKeysym(name));
            if (keycode == 0) return;
            Xlib.TakeError(_display);
            foreach (var v in LockVariants)
                Xlib.XGrabKey(_display, keycode, mods | v, _root, false, Xlib.GrabModeAsync, Xlib.GrabModeAsync);
            // A chord another client holds answers BadAccess, which arrives only once the server
            // has seen the grabs.
            Xlib.XSync(_display, false);
            if (Xlib.TakeError(_display) != 0) { Ungrab(keycode, mods); return; }
            _grabs[id] = new Grab(keycode, mods, callback);
            ok = true;
        });
        return ok;
    }

    public void Unregister(string id) => RunOnReader(() => Remove(id));

    public void UnregisterAll() => RunOnReader(() => { foreach (var id in _grabs.Keys.ToList()) Remove(id); });

    public void Dispose()
    {
        UnregisterAll();
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            if (_poke == 0) return;
            // The reader sees the flag on this wake-up, then closes its connection.
            Poke();
            Xlib.Close(_poke);
        }
    }

    /// <summary>Runs the work on the reader thread and waits for it (3 s at most); false without a display.</summary>
    private bool RunOnReader(Action work)
    {
        var done = new ManualResetEventSlim();
        lock (_gate)
        {
            if (_disposed || !Start()) return false;
            _work.Enqueue(() => { try { work(); } finally { done.Set(); } });
            Poke();
        }
        return done.Wait(TimeSpan.FromSeconds(3));
    }

    /// <summary>Opens both connections and starts the reader on first use.</summary>
    private bool Start()
    {
        if (_started) return _poke != 0;
        _started = true;
        _display = Xlib.Open();
        if (_display == 0) return false;
        _poke = Xlib.Open();
        if (_poke == 0) { Xlib.Close(_display); return false; }
        _root = Xlib.XDefaultRootWindow(_display);
        // An unmapped window of the reader's connection: a message sent to it with no event mask
        // goes to that connection alone.
        _wake = Xlib.XCreateSimpleWindow(_display, _root, 0, 0, 1, 1, 0, 0, 0);
        // A held key then repeats presses without releases, so a held chord fires once.
        Xlib.XkbSetDetectableAutoRepeat(_display, true, out _);
        Xlib.XSync(_display, false);
        new Thread(Read) { IsBackground = true, Name = "X11 hotkeys" }.Start();
        return true;
    }

    private void Poke()
    {
        var ev = new Xlib.XEvent { type = Xlib.ClientMessage, window = _wake, format = 32 };
        Xlib.XSendEvent(_poke, _wake, false, 0, ref ev);
        Xlib.XFlush(_poke);
    }

    private void Read()
    {
        while (true)
        {
            Xlib.XNextEvent(_display, out var ev);
            if (ev.type == Xlib.ClientMessage)
            {
                while (_work.TryDequeue(out var work)) work();
                lock (_gate) if (_disposed) break;
            }
            else if (ev.type == Xlib.KeyRelease) _down.Remove(ev.keycode);
            else if (ev.type == Xlib.KeyPress && _down.Add(ev.keycode))
                _grabs.Values.FirstOrDefault(g => g.Keycode == ev.keycode && g.Mods == (ev.state & ChordMask))?.Callback();
        }
        Xlib.XDestroyWindow(_display, _wake);
        Xlib.Close(_display);
    }

    private void Remove(string id)
    {
        if (_grabs.Remove(id, out var grab)) Ungrab(grab.Keycode, grab.Mods);
    }

    private void Ungrab(int keycode, uint mods)
    {
        foreach (var v in LockVariants) Xlib.XUngrabKey(_display, keycode, mods | v, _root);
        Xlib.XFlush(_display);
    }

    /// <summary>The X keysym name of a settings key name ("C", "F13", "PrintScreen"); null for an unknown key.</summary>
    private static string? KeysymName(string key)
    {
        if (key.Length == 1 && char.IsAsciiLetterOrDigit(key[0])) return key.ToLowerInvariant();
        if (key.Length is 2 or 3 && key[0] is 'F' or 'f' && int.TryParse(key[1..], out int f) && f is >= 1 and <= 24)
            return "F" + f;
        return key switch
        {
            "PrintScreen" => "Print",
            "Escape" or "Tab" or "Insert" or "Delete" or "Home" or "End" or "Up" or "Down" or "Left" or "Right" => key,
            "Space" => "space",
            "Enter" => "Return",
            "PageUp" => "Prior",
            "PageDown" => "Next",
            _ => null,
        };
    }
}
