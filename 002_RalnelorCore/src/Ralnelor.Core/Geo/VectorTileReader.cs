/*
 * Decodes a vector tile from raw bytes into layers, each with its name, extent, key and value
 * tables, and features with decoded geometry rings. Read walks the top-level message and passes
 * each layer field to ReadLayer. ReadLayer reads a layer twice: first for its name and extent, so
 * keepLayer can reject it cheaply, then for features, keys and values. ProtoReader is a cursor
 * over one span of bytes. Each nested message gets a new reader over the slice returned by Bytes,
 * so readers never share a position. Malformed input throws InvalidDataException from the reader
 * or from ReadGeometry.
 */
using System.Buffers.Binary;
using System.Text;

namespace Ralnelor.Core.Geo;

/// <summary>Reads the Mapbox Vector Tile format: protocol buffers holding features in integer
/// coordinates between 0 and the layer's extent.</summary>
public static class VectorTileReader
{
    /// <summary>
    /// A null keepLayer keeps every layer. Top-level fields other than 3 with wire type 2 are
    /// skipped.
    /// </summary>
    public static VectorTile Read(ReadOnlySpan<byte> data, Func<string, bool>? keepLayer = null)
    {
        var layers = new List<VectorTileLayer>();
        var reader = new ProtoReader(data);
        while (reader.Next(out var field, out var wire))
        {
            if (field == 3 && wire == 2)
            {
                var layer = ReadLayer(reader.Bytes(), keepLayer);
                if (layer is not null)
                    layers.Add(layer);
            }
            else reader.Skip(wire);
        }
        return new VectorTile(layers);
    }

    private static VectorTileLayer? ReadLayer(ReadOnlySpan<byte> data, Func<string, bool>? keepLayer)
    {
        var name = "";
        // The extent is 4096 when field 5 is absent. The clamp turns 0 into 1 and caps larger
        // values at int.MaxValue.
        var extent = 4096;
        var reader = new ProtoReader(data);

        // Pass 1: the name and extent, so that an unwanted layer is dropped before its
        // features are decoded.
        while (reader.Next(out var field, out var wire))
        {
            // If the name field repeats, the last one wins.
            if (field == 1 && wire == 2) name = Encoding.UTF8.GetString(reader.Bytes());
            else if (field == 5 && wire == 0) extent = (int)Math.Clamp(reader.Varint(), 1, int.MaxValue);
            else reader.Skip(wire);
        }
        if (keepLayer is not null && !keepLayer(name))
            return null;

        var keys = new List<string>();
        var values = new List<VectorTileValue>();
        var features = new List<VectorTileFeature>();
        // A new reader over the same span starts the second pass from the layer's first byte.
        reader = new ProtoReader(data);
        while (reader.Next(out var field, out var wire))
        {
            switch (field, wire)
            {
                case (2, 2): features.Add(ReadFeature(reader.Bytes())); break;
                case (3, 2): keys.Add(Encoding.UTF8.GetString(reader.Bytes())); break;
                case (4, 2): values.Add(ReadValue(reader.Bytes())); break;
                default: reader.Skip(wire); break;
            }
        }
        // Feature tags stay as raw indices into the keys and values arrays; they are not resolved
        // into pairs here.
        return new VectorTileLayer(name, extent, keys.ToArray(), values.ToArray(), features.ToArray());
    }

    private static VectorTileFeature ReadFeature(ReadOnlySpan<byte> data)
    {
        // The id stays null when field 1 is absent.
        ulong? id = null;
        var kind = VectorGeometryKind.Unknown;
        var tags = new List<uint>();
        var geometry = new List<uint>();
        var reader = new ProtoReader(data);
        while (reader.Next(out var field, out var wire))
        {
            switch (field, wire)
            {
                case (1, 0): id = reader.Varint(); break;
                // Tags arrive packed or one at a time; Packed skips any other wire type.
                case (2, _): reader.Packed(wire, tags); break;
                case (3, 0):
                    var rawKind = reader.Varint();
                    // Raw values 0 to 3 map directly onto the enum; anything above, such as 5,
                    // becomes Unknown.
                    kind = rawKind > 3 ? VectorGeometryKind.Unknown : (VectorGeometryKind)rawKind;
                    break;
                case (4, _): reader.Packed(wire, geometry); break;
                default: reader.Skip(wire); break;
            }
        }
        return new VectorTileFeature(id, kind, tags.ToArray(), ReadGeometry(geometry, kind));
    }

    private static VectorTileValue ReadValue(ReadOnlySpan<byte> data)
    {
        // If no value field is present, the result is empty text.
        var value = new VectorTileValue(VectorValueKind.Text, "", 0, 0);
        var reader = new ProtoReader(data);
        while (reader.Next(out var field, out var wire))
        {
            // Each recognised field replaces the value, so the last one wins. Field 6 is zigzag
            // encoded; field 7 becomes 1 or 0.
            value = (field, wire) switch
            {
                (1, 2) => new VectorTileValue(VectorValueKind.Text, Encoding.UTF8.GetString(reader.Bytes()), 0, 0),
                (2, 5) => new VectorTileValue(VectorValueKind.Number, null, BitConverter.Int32BitsToSingle((int)reader.Fixed32()), 0),
                (3, 1) => new VectorTileValue(VectorValueKind.Number, null, BitConverter.Int64BitsToDouble((long)reader.Fixed64()), 0),
                (4, 0) => new VectorTileValue(VectorValueKind.Integer, null, 0, (long)reader.Varint()),
                (5, 0) => new VectorTileValue(VectorValueKind.Integer, null, 0, (long)reader.Varint()),
                (6, 0) => new VectorTileValue(VectorValueKind.Integer, null, 0, ProtoReader.Unzig(reader.Varint())),
                (7, 0) => new VectorTileValue(VectorValueKind.Boolean, null, 0, reader.Varint() != 0 ? 1 : 0),
                _ => Skipped(ref reader, wire, value),
            };
        }
        return value;
    }

    /// <summary>
    /// Lets the switch expression skip an unknown field while keeping the value read so far.
    /// </summary>
    private static VectorTileValue Skipped(ref ProtoReader reader, int wire, VectorTileValue value)
    {
        reader.Skip(wire);
        return value;
    }

    /// <summary>A geometry is a sequence of commands: MoveTo, LineTo and ClosePath, each
    /// repeated by its count, the coordinates zigzag varints relative to the previous one.</summary>
    private static List<int[]> ReadGeometry(List<uint> commands, VectorGeometryKind kind)
    {
        var rings = new List<int[]>();
        var ring = new List<int>();
        // The cursor carries over between commands and rings, so each delta is relative to the
        // previous point, even across a MoveTo.
        int x = 0, y = 0;
        for (var i = 0; i < commands.Count;)
        {
            var command = commands[i++];
            // The low three bits hold the command and the rest hold the repeat count. For example,
            // 9 becomes MoveTo once, and 18 becomes LineTo twice.
            var op = command & 7;
            var count = (int)(command >> 3);
            // ClosePath has no parameters. The ring is kept open, and closing it is left to the
            // ring's reader.
            if (op == 7) continue; // ClosePath
            // Anything other than MoveTo, LineTo or ClosePath, or a count needing more values than
            // remain, throws. The long arithmetic stops a huge count from overflowing int.
            if (op is < 1 or > 2 || i + 2L * count > commands.Count)
                throw new InvalidDataException("A vector tile has a geometry it cannot read.");
            for (var n = 0; n < count; n++)
            {
                // Each parameter is a zigzag delta: 3 decodes to -2 and 4 to +2.
                x += ProtoReader.Unzig32(commands[i++]);
                y += ProtoReader.Unzig32(commands[i++]);
                if (op == 1 && ring.Count > 0) // MoveTo starts a new ring
                {
                    rings.Add(ring.ToArray());
                    ring.Clear();
                }
                ring.Add(x);
                ring.Add(y);
                // Each point of a multipoint is its own geometry.
                if (kind == VectorGeometryKind.Point)
                {
                    // A point feature gets one array per point, so a multipoint becomes several
                    // single-point rings.
                    rings.Add(ring.ToArray());
                    ring.Clear();
                }
            }
        }
        // Flushes the last ring, which no later MoveTo closed.
        if (ring.Count > 0) rings.Add(ring.ToArray());
        return rings;
    }
}

/// <summary>A minimal protocol-buffers reader over one message's bytes: varints, the three wire
/// types the tile format uses, and packed repeated fields.</summary>
internal ref struct ProtoReader
{
    private readonly ReadOnlySpan<byte> _data;
    private int _at;

    public ProtoReader(ReadOnlySpan<byte> data) => _data = data;

    /// <summary>Reads the next field's key; false at the end of the message.</summary>
    public bool Next(out int field, out int wire)
    {
        field = wire = 0;
        if (_at >= _data.Length) return false;
        var key = Varint();
        // The key packs field and wire type: 0x1A (26) gives field 3 with wire type 2.
        field = (int)(key >> 3);
        wire = (int)(key & 7);
        return true;
    }

    /// <summary>
    /// Takes seven bits per byte, low group first, while the high bit is set. For example, 0xAC
    /// 0x02 gives 44 + 2×128 = 300. After ten bytes without an end byte it throws.
    /// </summary>
    public ulong Varint()
    {
        ulong value = 0;
        for (var shift = 0; shift < 64; shift += 7)
        {
            // Take throws if the data ends before the varint's last byte.
            var b = Take(1)[0];
            value |= (ulong)(b & 0x7F) << shift;
            if (b < 0x80) return value;
        }
        throw new InvalidDataException("A vector tile has a number it cannot read.");
    }

    /// <summary>A length-delimited field: a varint length, then that many bytes.</summary>
    public ReadOnlySpan<byte> Bytes()
    {
        var length = Varint();
        // The comparison is done as ulong so a length beyond int range is caught before the cast.
        if (length > (ulong)(_data.Length - _at))
            throw new InvalidDataException("A vector tile ends inside a field.");
        return Take((int)length);
    }

    /// <summary>A repeated uint32 field, packed (wire type 2) or one value at a time (wire type 0).</summary>
    public void Packed(int wire, List<uint> into)
    {
        if (wire == 0)
        {
            into.Add((uint)Varint());
            return;
        }
        if (wire != 2)
        {
            Skip(wire);
            return;
        }
        // A packed field is its own length-delimited slice, read to its end with a separate
        // reader. Each varint is truncated to uint.
        var packed = new ProtoReader(Bytes());
        while (packed._at < packed._data.Length)
            into.Add((uint)packed.Varint());
    }

    public ReadOnlySpan<byte> Take(int count)
    {
        if (count > _data.Length - _at)
            throw new InvalidDataException("A vector tile ends inside a field.");
        // Returns a slice of the original span without copying, and advances the cursor.
        var taken = _data.Slice(_at, count);
        _at += count;
        return taken;
    }

    public uint Fixed32() => BinaryPrimitives.ReadUInt32LittleEndian(Take(4));
    public ulong Fixed64() => BinaryPrimitives.ReadUInt64LittleEndian(Take(8));

    /// <summary>
    /// Wire types 3 and 4, and any unknown type, cannot be skipped and throw.
    /// </summary>
    public void Skip(int wire)
    {
        switch (wire)
        {
            case 0: Varint(); break;
            case 1: Take(8); break;
            case 2: Bytes(); break;
            case 5: Take(4); break;
            default: throw new InvalidDataException("A vector tile has a field it cannot read.");
        }
    }

    /// <summary>
    /// Zigzag decoding: 0 gives 0, 1 gives -1, 2 gives 1, and 3 gives -2.
    /// </summary>
    public static long Unzig(ulong value) => (long)(value >> 1) ^ -(long)(value & 1);
    public static int Unzig32(uint value) => (int)(value >> 1) ^ -(int)(value & 1);
}
