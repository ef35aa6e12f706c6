using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using Dorverex.Core.Capture;

namespace Dorverex.App.Platform.Windows;

/// <summary>
/// Global hotkeys. Ordinary chords go through RegisterHotKey on a dedicated
/// thread with its own message pump. PrintScreen and Win+key chords can't —
/// the shell owns them — so those are matched in a WH_KEYBOARD_LL hook on the
/// same thread. Callbacks are posted to the Avalonia UI thread.
/// </summary>
internal sealed class Win32Hotkeys : IHotkeyService, IDisposable
{
    private const uint VK_SNAPSHOT = 0x2C;

    /// <summary>
    /// LLKHF_INJECTED-tagged events are normally skipped so our own synthetic
    /// SendInput calls can't retrigger us. JALBETIA_HOTKEYS_ACCEPT_INJECTED=1
    /// disables the filter, so hooked hotkeys can be driven by synthetic input.
    /// </summary>
    private static readonly bool AcceptInjected =
        Environment.GetEnvironmentVariable("JALBETIA_HOTKEYS_ACCEPT_INJECTED") == "1";

    private readonly Thread _thread;
    private Win32.LowLevelKeyboardProc? _hookProc; // pinned: the delegate must outlive the hook
    private nint _hook;
    private uint _threadId;
    private bool _disposed;
    private readonly ManualResetEventSlim _ready = new();

    // Hook-thread work queue (RegisterHotKey/SetWindowsHookEx must run there).
    private readonly ConcurrentQueue<(Action Work, TaskCompletionSource<bool> Done)> _requests = new();

    // id -> registration. WM_HOTKEY carries an int, so we hand Windows a numeric
    // id and map it back.
    private readonly Dictionary<string, int> _ids = new();
    private readonly Dictionary<int, Action> _callbacks = new();
    private int _nextId = 1;

    // Chords owned by the low-level hook (PrintScreen can't be a system hotkey;
    // Win+key is eaten by the shell before WM_HOTKEY is posted). id → matcher.
    private readonly Dictionary<string, HookedChord> _hooked = new();
    private readonly HashSet<uint> _swallowedDown = new(); // vk codes whose keyDown we ate

    public Win32Hotkeys()
    {
        _thread = new Thread(Loop) { IsBackground = true, Name = "PelnoRio hotkeys" };
        _thread.Start();
        // Blocks until the loop thread has stored its id and owns a queue, so the first
        // PostThreadMessageW has a valid target.
        _ready.Wait();
    }

    // The hook pump. RegisterHotKey must be called from the thread whose message
    // loop receives WM_HOTKEY, so all our work runs here too.
    private void Loop()
    {
        _threadId = Win32.GetCurrentThreadId();
        // PostThreadMessageW fails for a thread without a message queue; this call creates one
        // before _ready is set.
        Win32.PeekMessageW(out _, nint.Zero, Win32.WM_APP, Win32.WM_APP, Win32.PM_NOREMOVE); // force a queue
        _ready.Set();

        // GetMessageW returns 0 on WM_QUIT and -1 on error; either ends the loop.
        while (Win32.GetMessageW(out var msg, nint.Zero, 0, 0) > 0)
        {
            if (msg.message == Win32.WM_HOTKEY)
            {
                Action? cb;
                // WM_HOTKEY's wParam is the numeric id passed to RegisterHotKey.
                lock (_callbacks) _callbacks.TryGetValue(msg.wParam.ToInt32(), out cb);
                if (cb is not null) Dispatcher.UIThread.Post(cb);
                continue;
            }
            // WM_APP only wakes the loop. The queue is drained completely, so several requests
            // covered by one post all run.
            if (msg.message != Win32.WM_APP) continue;
            while (_requests.TryDequeue(out var req))
            {
                try { req.Work(); req.Done.TrySetResult(true); }
                catch (Exception e) { req.Done.TrySetException(e); }
            }
        }

        // The hook is removed on the thread that installed it.
        if (_hook != 0) Win32.UnhookWindowsHookEx(_hook);
    }

    /// <summary>Run <paramref name="work"/> on the hook thread (RegisterHotKey/SetWindowsHookEx need it there).</summary>
    private bool RunOnLoop(Func<bool> work)
    {
        // Waits at most 3 s. The result is read after that wait, so work not yet finished is
        // reported as false.
        var tcs = new TaskCompletionSource<bool>();
        bool ok = false;
        _requests.Enqueue((() => ok = work(), tcs));
        Win32.PostThreadMessageW(_threadId, Win32.WM_APP, 0, 0);
        tcs.Task.Wait(TimeSpan.FromSeconds(3));
        return ok;
    }

    // ---- IHotkeyService ----------------------------------------------------

    public bool Register(string id, Hotkey hotkey, Action callback)
    {
        if (_disposed) return false;
        // Registering an existing id replaces its previous binding.
        Unregister(id);

        uint vk = VirtualKey(hotkey.Key);
        if (vk == 0) return false;

        uint mods = 0;
        if (hotkey.Modifiers.HasFlag(HotkeyModifiers.Ctrl)) mods |= Win32.MOD_CONTROL;
        if (hotkey.Modifiers.HasFlag(HotkeyModifiers.Shift)) mods |= Win32.MOD_SHIFT;
        if (hotkey.Modifiers.HasFlag(HotkeyModifiers.Alt)) mods |= Win32.MOD_ALT;
        if (hotkey.Modifiers.HasFlag(HotkeyModifiers.Win)) mods |= Win32.MOD_WIN;

        // PrintScreen and Win+key cannot go through RegisterHotKey: the shell owns
        // PrintScreen (no WM_HOTKEY at all) and eats Win+key before posting
        // WM_HOTKEY (RegisterHotKey still "succeeds", the hotkey just never
        // fires). Both go through the low-level keyboard hook instead.
        if (vk == VK_SNAPSHOT || (mods & Win32.MOD_WIN) != 0)
        {
            // The chord is stored before the hook is installed, and removed again if installation
            // fails.
            lock (_hooked) _hooked[id] = new HookedChord(vk, mods, callback);
            if (RunOnLoop(EnsureHook)) return true;
            lock (_hooked) _hooked.Remove(id);
            return false;
        }

        // Numeric ids start at 1 and are never reused.
        int numeric = _nextId++;
        // MOD_NOREPEAT makes a held chord fire once, not on every auto-repeat.
        if (!RunOnLoop(() => Win32.RegisterHotKey(nint.Zero, numeric, mods | Win32.MOD_NOREPEAT, vk)))
            return false;

        lock (_callbacks) _callbacks[numeric] = callback;
        _ids[id] = numeric;
        return true;
    }

    public void Unregister(string id)
    {
        bool removed;
        lock (_hooked) removed = _hooked.Remove(id);
        // Hooked ids and RegisterHotKey ids are kept separately; a hooked id never has a numeric
        // registration.
        if (removed) { RunOnLoop(ReleaseHookIfUnused); return; }

        if (!_ids.Remove(id, out int numeric)) return;
        lock (_callbacks) _callbacks.Remove(numeric);
        RunOnLoop(() => Win32.UnregisterHotKey(nint.Zero, numeric));
    }

    public void UnregisterAll()
    {
        // Keys are copied first because Unregister removes entries from these dictionaries.
        foreach (var id in _ids.Keys.ToList()) Unregister(id);
        List<string> hooked;
        lock (_hooked) hooked = _hooked.Keys.ToList();
        foreach (var id in hooked) Unregister(id);
    }

    public void Dispose()
    {
        if (_disposed) return;
        UnregisterAll();
        // WM_QUIT ends the loop, which then removes the hook if it is still installed.
        _disposed = true;
        Win32.PostThreadMessageW(_threadId, Win32.WM_QUIT, 0, 0);
    }

    // ---- low-level hook (PrintScreen, Win+key) -----------------------------

    private sealed record HookedChord(uint Vk, uint Mods, Action Callback);

    private bool EnsureHook()
    {
        if (_hook != 0) return true;
        // The field keeps the delegate alive while the native hook uses it. ??= reuses the same
        // delegate when the hook is reinstalled.
        _hookProc ??= HookProc;
        _hook = Win32.SetWindowsHookExW(Win32.WH_KEYBOARD_LL, _hookProc,
                                        Win32.GetModuleHandleW(null), 0);
        return _hook != 0;
    }

    private bool ReleaseHookIfUnused()
    {
        bool any;
        lock (_hooked) any = _hooked.Count > 0;
        if (any || _hook == 0) return true;
        Win32.UnhookWindowsHookEx(_hook);
        _hook = 0;
        // Cleared so that no key record outlives the hook that made it.
        _swallowedDown.Clear();
        return true;
    }

    private nint HookProc(int nCode, nint wParam, nint lParam)
    {
        // A negative nCode must be passed on without processing.
        if (nCode >= 0)
        {
            uint msg = (uint)wParam.ToInt64();
            var kb = Marshal.PtrToStructure<Win32.KBDLLHOOKSTRUCT>(lParam);
            bool down = msg == Win32.WM_KEYDOWN || msg == Win32.WM_SYSKEYDOWN;
            bool up   = msg == Win32.WM_KEYUP   || msg == Win32.WM_SYSKEYUP;

            // Our own SendInput (suppressing the Start menu) is tagged
            // LLKHF_INJECTED — skip those unless AcceptInjected is set. The
            // marker key it sends (0xE8) is never matched either.
            bool injected = (kb.flags & Win32.LLKHF_INJECTED) != 0;
            // The marker key is excluded even when injected input is accepted, so the start-menu
            // tap never matches a chord.
            if ((!injected || AcceptInjected) && kb.vkCode != 0xE8 && (down || up))
            {
                // The keyUp of a key whose keyDown we swallowed is swallowed too;
                // auto-repeat keyDowns are swallowed without firing again.
                bool swallowed = up && _swallowedDown.Remove(kb.vkCode);
                // Returning nonzero keeps the key from reaching other applications.
                if (swallowed) return 1;

                var hit = down ? Match(kb.vkCode) : null;
                if (hit is not null)
                {
                    // Add fails for an auto-repeat keyDown, so the callback fires once per
                    // physical press while every repeat is still swallowed.
                    if (_swallowedDown.Add(kb.vkCode))
                        Dispatcher.UIThread.Post(hit.Callback);
                    // For Win chords, inject a quiet marker-key tap so Windows
                    // doesn't treat the Win release as opening the Start menu.
                    if ((hit.Mods & Win32.MOD_WIN) != 0) SuppressStartMenu();
                    return 1;
                }
            }
        }
        return Win32.CallNextHookEx(_hook, nCode, wParam, lParam);
    }

    /// <summary>
    /// Which hooked chord (if any) matches this VK with the live modifier state?
    /// </summary>
    private HookedChord? Match(uint vk)
    {
        uint mods = 0;
        if (Down(Win32.VK_CONTROL)) mods |= Win32.MOD_CONTROL;
        if (Down(Win32.VK_SHIFT))   mods |= Win32.MOD_SHIFT;
        if (Down(Win32.VK_MENU))    mods |= Win32.MOD_ALT;
        // Either Win key counts as the Win modifier.
        if (Down(Win32.VK_LWIN) || Down(Win32.VK_RWIN)) mods |= Win32.MOD_WIN;

        lock (_hooked)
            return _hooked.Values.FirstOrDefault(c => c.Vk == vk && c.Mods == mods);
    }

    /// <summary>
    /// The high bit means the key is down right now.
    /// </summary>
    private static bool Down(int vk) => (Win32.GetAsyncKeyState(vk) & 0x8000) != 0;

    /// <summary>
    /// Synthesize a tap of an unassigned key while Win is held, so releasing
    /// Win isn't taken as a lone Win press — stops the Start menu popping up
    /// after Win+key chords.
    /// </summary>
    private static void SuppressStartMenu()
    {
        const ushort VK_MARKER = 0xE8;   // unassigned virtual key — pure marker, no side effects
        var inputs = new Win32.INPUT[]
        {
            new() { type = Win32.INPUT_KEYBOARD, ki = new Win32.KEYBDINPUT { wVk = VK_MARKER } },
            new() { type = Win32.INPUT_KEYBOARD, ki = new Win32.KEYBDINPUT { wVk = VK_MARKER, dwFlags = Win32.KEYEVENTF_KEYUP } },
        };
        Win32.SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<Win32.INPUT>());
    }

    // ---- string -> virtual key ---------------------------------------------

    internal static uint VirtualKey(string key)
    {
        // Single letter / number: VK_A..VK_Z == 'A'..'Z', VK_0..VK_9 == '0'..'9'.
        if (key.Length == 1)
        {
            char ch = char.ToUpperInvariant(key[0]);
            // The character's code is the VK code, e.g. 'a' becomes 0x41.
            if (ch is >= 'A' and <= 'Z' or >= '0' and <= '9') return ch;
        }
        // Accepts "F1" to "F24" in either case, e.g. "f5" becomes 0x74. "F0" and "F25" fall
        // through and become 0.
        if ((key.Length == 2 || key.Length == 3) && (key[0] is 'F' or 'f')
            && int.TryParse(key[1..], out int f) && f is >= 1 and <= 24)
            return (uint)(0x70 + f - 1); // VK_F1..VK_F24

        // Name matching is case-sensitive: "escape" maps to 0.
        return key switch
        {
            "PrintScreen" => VK_SNAPSHOT,
            "Escape"   => 0x1B,
            "Space"    => 0x20,
            "Enter"    => 0x0D,
            "Tab"      => 0x09,
            "Insert"   => 0x2D,
            "Delete"   => 0x2E,
            "Home"     => 0x24,
            "End"      => 0x23,
            "PageUp"   => 0x21,
            "PageDown" => 0x22,
            "Up"       => 0x26,
            "Down"     => 0x28,
            "Left"     => 0x25,
            "Right"    => 0x27,
            _          => 0, // unknown key -> caller rejects the shortcut
        };
    }
}
