namespace Dorverex.Core.Annotations;

/// <summary>Snapshot-based undo/redo (documents are immutable, so a snapshot is just a reference).</summary>
/// <remarks>Amend replaces the current snapshot WITHOUT pushing an undo step — used by drag-update so a whole drag is one step.</remarks>
public sealed class History<T>(T initial, int limit = 200) where T : class
{
    private readonly List<T> _undo = [];
    private readonly Stack<T> _redo = new();

    public T Current { get; private set; } = initial;
    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;
    public event Action? Changed;

    public void Push(T next)
    {
        // Same reference means no change, so no undo step and no Changed event.
        if (ReferenceEquals(next, Current)) return;
        _undo.Add(Current);
        // Drops the oldest snapshot once more than limit are kept; that is why _undo is a List
        // rather than a Stack.
        if (_undo.Count > limit) _undo.RemoveAt(0);
        // Any new edit discards the redo branch.
        _redo.Clear();
        Current = next;
        Changed?.Invoke();
    }

    public void Amend(T next)
    {
        if (ReferenceEquals(next, Current)) return;
        // Leaves _undo and _redo untouched, so undo after a drag returns to the state before the
        // drag began.
        Current = next;
        Changed?.Invoke();
    }

    public T? Undo()
    {
        if (_undo.Count == 0) return null;
        _redo.Push(Current);
        // Takes the newest snapshot from the end of the list, mirroring Push.
        Current = _undo[^1];
        _undo.RemoveAt(_undo.Count - 1);
        Changed?.Invoke();
        return Current;
    }

    public T? Redo()
    {
        if (_redo.Count == 0) return null;
        _undo.Add(Current);
        Current = _redo.Pop();
        Changed?.Invoke();
        return Current;
    }

    /// <summary>Clears undo and redo and starts over from <paramref name="initial"/>.</summary>
    public void Reset(T initial)
    {
        _undo.Clear();
        _redo.Clear();
        Current = initial;
        Changed?.Invoke();
    }
}
