using Dorverex.Core.Annotations;

namespace Dorverex.Tests;

public class HistoryTests
{
    private sealed class Snap(string name)
    {
        public override string ToString() => name;
    }

    private static readonly Snap A = new("a"), B = new("b"), C = new("c"), D = new("d");

    [Fact]
    public void Undo_and_redo_walk_the_snapshots_and_a_new_push_clears_redo()
    {
        var h = new History<Snap>(A);
        h.Push(B);
        h.Push(C);
        h.Push(C); // same snapshot: no step

        Assert.Same(B, h.Undo());
        Assert.Same(A, h.Undo());
        Assert.Null(h.Undo());
        Assert.Same(A, h.Current);
        Assert.Same(B, h.Redo());
        Assert.True(h.CanRedo);

        h.Push(D);
        Assert.False(h.CanRedo);
        Assert.Null(h.Redo());
        Assert.Same(B, h.Undo());
    }

    [Fact]
    public void Amend_during_a_drag_makes_the_whole_drag_one_undo_step()
    {
        var h = new History<Snap>(A);
        var changes = 0;
        h.Changed += () => changes++;
        h.Push(B);   // drag start
        h.Amend(C);  // drag moves
        h.Amend(D);
        Assert.Same(D, h.Current);
        Assert.Equal(3, changes);

        Assert.Same(A, h.Undo());
        Assert.False(h.CanUndo);
        Assert.Same(D, h.Redo());
    }

    [Fact]
    public void Limit_drops_the_oldest_snapshot()
    {
        var h = new History<Snap>(A, limit: 2);
        h.Push(B);
        h.Push(C);
        h.Push(D);
        Assert.Same(C, h.Undo());
        Assert.Same(B, h.Undo());
        Assert.Null(h.Undo());
    }
}
