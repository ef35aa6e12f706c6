/*
 * Registers system-wide hotkeys with Carbon and runs their callbacks on the Avalonia UI thread.
 * The constructor installs one application-level handler for hot-key-pressed events. Register
 * turns a Hotkey into a Mac key code and modifier mask, registers it under a fresh numeric id, and
 * records the callback. When a key fires, OnEvent reads that id back from the event and posts the
 * matching callback. Dispose unregisters every key, then removes the handler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Avalonia.Threading;
using Dorverex.Core.Capture;

namespace Dorverex.App.Platform.Mac;

/// <summary>
/// Global hotkeys via Carbon RegisterEventHotKey — no Accessibility or Input
/// Monitoring permission needed (unlike NSEvent global monitors or CGEventTap).
/// </summary>
internal sealed class MacHotkeys : IHotkeyService, IDisposable
{
    const uint Signature = 0x43505452; // 'CPTR'

    /// <summary>
    /// Maps the caller's string id to the Carbon id and to the handle that UnregisterEventHotKey
    /// needs.
    /// </summary>
    readonly Dictionary<string, (uint Id, nint Ref)> _hotkeys = new();
    readonly Dictionary<uint, Action> _callbacks = new();
    /// <summary>
    /// Held in a field so the delegate passed to native code is not garbage-collected while Carbon
    /// can still call it.
    /// </summary>
    readonly CG.EventHandlerProc _handler;
    nint _handlerRef;
    uint _nextId = 1;

    public MacHotkeys()
    {
        _handler = OnEvent;
        var spec = new CG.EventTypeSpec
        {
            EventClass = CG.KEventClassKeyboard,
            EventKind = CG.KEventHotKeyPressed
        };
        CG.InstallEventHandler(CG.GetApplicationEventTarget(), _handler, 1, ref spec, 0, out _handlerRef);
    }

    int OnEvent(nint callRef, nint evt, nint userData)
    {
        // Events whose signature differs, or whose id has no callback, are ignored; the handler
        // returns 0 either way.
        if (CG.GetEventParameter(evt, CG.KEventParamDirectObject, CG.TypeEventHotKeyID, 0, (uint)Marshal.SizeOf<CG.EventHotKeyID>(), 0, out var id) == 0
            && id.Signature == Signature && _callbacks.TryGetValue(id.Id, out var cb))
            Dispatcher.UIThread.Post(cb);
        return 0;
    }

    public bool Register(string id, Hotkey hotkey, Action callback)
    {
        // Re-registering an id replaces the old key, and the old key stays removed even if this
        // call then returns false.
        Unregister(id);
        var code = KeyCode(hotkey.Key);
        if (code == uint.MaxValue)
            return false;

        // Ctrl maps to the Command key and Win to Control, so Ctrl+Shift+S registers as
        // Command+Shift+S.
        uint mods = 0;
        if (hotkey.Modifiers.HasFlag(HotkeyModifiers.Ctrl)) mods |= CG.CmdKey;
        if (hotkey.Modifiers.HasFlag(HotkeyModifiers.Shift)) mods |= CG.ShiftKey;
        if (hotkey.Modifiers.HasFlag(HotkeyModifiers.Alt)) mods |= CG.OptionKey;
        if (hotkey.Modifiers.HasFlag(HotkeyModifiers.Win)) mods |= CG.ControlKey;

        var hotkeyId = _nextId++;
        var status = CG.RegisterEventHotKey(code, mods, new CG.EventHotKeyID { Signature = Signature, Id = hotkeyId },
            CG.GetApplicationEventTarget(), 0, out var hotkeyRef);
        if (status != 0)
            return false;

        _hotkeys[id] = (hotkeyId, hotkeyRef);
        _callbacks[hotkeyId] = callback;
        return true;
    }

    public void Unregister(string id)
    {
        if (!_hotkeys.Remove(id, out var entry))
            return;
        _callbacks.Remove(entry.Id);
        CG.UnregisterEventHotKey(entry.Ref);
    }

    public void UnregisterAll()
    {
        // The keys are copied first because Unregister removes entries from the dictionary being
        // enumerated.
        foreach (var id in _hotkeys.Keys.ToList())
            Unregister(id);
    }

    public void Dispose()
    {
        UnregisterAll();
        CG.RemoveEventHandler(_handlerRef);
    }

    internal static uint KeyCode(string key)
    {
        // Single characters match case-insensitively, so 'a' and 'A' both give 0. Any key not
        // listed yields uint.MaxValue, which Register rejects.
        if (key.Length == 1)
        {
            return char.ToUpperInvariant(key[0]) switch
            {
                'A' => 0, 'S' => 1, 'D' => 2, 'F' => 3, 'H' => 4, 'G' => 5, 'Z' => 6, 'X' => 7,
                'C' => 8, 'V' => 9, 'B' => 11, 'Q' => 12, 'W' => 13, 'E' => 14, 'R' => 15, 'Y' => 16,
                'T' => 17, '1' => 18, '2' => 19, '3' => 20, '4' => 21, '6' => 22, '5' => 23, '9' => 25,
                '7' => 26, '8' => 28, '0' => 29, 'O' => 31, 'U' => 32, 'I' => 34, 'P' => 35, 'L' => 37,
                'J' => 38, 'K' => 40, 'N' => 45, 'M' => 46,
                _ => uint.MaxValue
            };
        }
        return key switch
        {
            "F1" => 122, "F2" => 120, "F3" => 99, "F4" => 118, "F5" => 96, "F6" => 97,
            "F7" => 98, "F8" => 100, "F9" => 101, "F10" => 109, "F11" => 103, "F12" => 111,
            "F13" => 105, "F14" => 107, "F15" => 113,
            "PrintScreen" => 105,
            "Escape" => 53, "Space" => 49, "Enter" => 36, "Tab" => 48, "Delete" => 117,
            "Home" => 115, "End" => 119, "PageUp" => 116, "PageDown" => 121,
            "Up" => 126, "Down" => 125, "Left" => 123, "Right" => 124, "Insert" => 114,
            _ => uint.MaxValue
        };
    }
}
