using System.IO.Compression;
using Ralnelor.Core.IO;
using Ralnelor.Core.Model;

namespace Ralnelor.Core.Editing;

/// <summary>
/// Undo and redo over whole packs, one gzipped snapshot per reversible action.
/// </summary>
public sealed class UndoHistory
{
    private Step _current;
    private readonly LinkedList<Step> _undo = [];
    private readonly Stack<Step> _redo = new();

    public UndoHistory(PlacePack pack)
    {
        // The initial step carries no description and can never be undone, since the undo list
        // starts empty.
        _current = new Step(Pack(pack), "");
        Bytes = _current.Data;
    }

    /// <summary>The pack at the current point in the history.</summary>
    public byte[] Bytes { get; private set; }

    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;

    /// <summary>
    /// An empty description reads as null.
    /// </summary>
    public string? UndoDescription => _undo.Last?.Value.Description is { Length: > 0 } d ? d : null;
    public string? RedoDescription => _redo.TryPeek(out var s) && s.Description.Length > 0 ? s.Description : null;

    /// <summary>
    /// Snapshot the pack under the given description. Nothing happens, and false is returned, when the pack
    /// didn't change, so the redo stack is kept.
    /// </summary>
    public bool Commit(PlacePack pack, string description)
    {
        var data = Pack(pack);
        // The compressed bytes are compared, so an unchanged pack is detected only when writing it
        // yields identical output.
        if (data.AsSpan().SequenceEqual(_current.Data)) return false;
        // The step being left is relabelled with the action that leaves it, so UndoDescription
        // names what Undo reverses.
        _undo.AddLast(_current with { Description = description });
        // At most 200 undo steps are kept; the oldest is dropped.
        if (_undo.Count > 200) _undo.RemoveFirst();
        // A new action invalidates anything that could be redone.
        _redo.Clear();
        _current = new Step(data, description);
        Bytes = data;
        return true;
    }

    public PlacePack? Undo()
    {
        if (_undo.Last is not { } node) return null;
        _undo.RemoveLast();
        // The redo entry carries the undone action's name, so RedoDescription names what Redo
        // reapplies.
        _redo.Push(_current with { Description = node.Value.Description });
        _current = node.Value;
        Bytes = _current.Data;
        return Unpack(_current.Data);
    }

    public PlacePack? Redo()
    {
        if (!_redo.TryPop(out var next)) return null;
        _undo.AddLast(_current with { Description = next.Description });
        _current = next;
        Bytes = _current.Data;
        return Unpack(_current.Data);
    }

    /// <summary>
    /// The pack gzipped — the form the undo snapshots are kept in.
    /// </summary>
    public static byte[] Pack(PlacePack pack)
    {
        using var memory = new MemoryStream();
        // The gzip stream is disposed before ToArray so its trailer is written. leaveOpen keeps
        // memory readable.
        using (var gz = new GZipStream(memory, CompressionLevel.Fastest, leaveOpen: true))
            PackWriter.Write(pack, gz);
        return memory.ToArray();
    }

    private static PlacePack Unpack(byte[] data)
    {
        using var gz = new GZipStream(new MemoryStream(data), CompressionMode.Decompress);
        using var memory = new MemoryStream();
        gz.CopyTo(memory);
        // Rewind, because CopyTo left the position at the end.
        memory.Position = 0;
        return PackReader.Read(memory);
    }

    private sealed record Step(byte[] Data, string Description);
}
