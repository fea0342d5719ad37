/*
 * Checks UndoHistory, which starts from a snapshot of the pack and records a new state at each
 * Commit that changes something. Undo and Redo return the restored pack, or null at either end.
 * UndoDescription and RedoDescription name the step each one would reverse. Each test gets a fresh
 * pack and history.
 */
using Ralnelor.Core.Editing;
using Ralnelor.Core.Model;

namespace Ralnelor.Core.Tests;

public class UndoHistoryTests
{
    private readonly PlacePack _pack = Packs.Valid();
    private readonly UndoHistory _history;

    public UndoHistoryTests() => _history = new UndoHistory(_pack);

    /// <summary>
    /// Changes the live pack, then commits it, and asserts that the commit was recorded.
    /// </summary>
    private void Rename(string name, string description)
    {
        _pack.Divisions[0].Name = name;
        Assert.True(_history.Commit(_pack, description));
    }

    [Fact]
    public void UndoAndRedo_RestoreEachCommittedState()
    {
        Rename("One", "first");
        Rename("Two", "second");

        Assert.Equal("One", _history.Undo()!.Divisions[0].Name);
        Assert.Equal("A", _history.Undo()!.Divisions[0].Name);
        // Undo past the first snapshot gives null.
        Assert.Null(_history.Undo());
        Assert.Equal("One", _history.Redo()!.Divisions[0].Name);
        Assert.Equal("Two", _history.Redo()!.Divisions[0].Name);
        Assert.Null(_history.Redo());
    }

    [Fact]
    public void Commit_OfAnUnchangedPackDoesNothingAndKeepsRedo()
    {
        Rename("One", "first");
        var undone = _history.Undo()!;

        // Committing a pack equal to the current state returns false and leaves the redo step in
        // place.
        Assert.False(_history.Commit(undone, "nothing"));
        Assert.True(_history.CanRedo);
    }

    [Fact]
    public void Commit_OfAChangeClearsRedo()
    {
        Rename("One", "first");
        _history.Undo();
        // A real change made after an undo drops the step that could have been redone.
        Rename("Other", "second");

        Assert.False(_history.CanRedo);
        Assert.Equal("second", _history.UndoDescription);
    }

    [Fact]
    public void Descriptions_NameTheActionUndoOrRedoWouldReverse()
    {
        Rename("One", "first");
        Rename("Two", "second");
        Assert.Equal("second", _history.UndoDescription);

        _history.Undo();
        Assert.Equal("first", _history.UndoDescription);
        Assert.Equal("second", _history.RedoDescription);

        _history.Undo();
        Assert.Equal("first", _history.RedoDescription);

        _history.Redo();
        Assert.Equal("first", _history.UndoDescription);
        Assert.Equal("second", _history.RedoDescription);
    }

    [Fact]
    public void History_KeepsTheLatest200Steps()
    {
        // After 201 commits the oldest step is gone: undo goes back only as far as "Name 1", and
        // the starting name "A" can no longer be reached.
        for (var i = 1; i <= 201; i++)
            Rename("Name " + i, "step " + i);

        var undone = 0;
        while (_history.Undo() is { } pack)
        {
            undone++;
            Assert.Equal("Name " + (201 - undone), pack.Divisions[0].Name);
        }
        Assert.Equal(200, undone);
    }
}
