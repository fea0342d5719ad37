/*
 * Shared helpers for the tests. TempFolder gives each test its own directory, deleted on Dispose,
 * and Packs builds small place packs whose summaries agree with their history. Proto writes
 * protocol-buffer fields by hand, and Mvt uses it to build vector-tile value messages,
 * command-encoded geometry and layers, so the reader and style tests can feed exact bytes. A Layer
 * collects features together with its shared key and value tables, and Tile wraps the layers into
 * the final byte array.
 */
using System.Text;
using Ralnelor.Core.Model;

namespace Ralnelor.Core.Tests;

/// <summary>A folder of its own under the system temp folder, deleted with everything in it.</summary>
public sealed class TempFolder : IDisposable
{
    /// <summary>
    /// The GUID in "N" format makes each folder name unique per instance, so parallel tests never
    /// share a folder; the folder exists as soon as the object does.
    /// </summary>
    public string Path { get; } =
        Directory.CreateDirectory(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ralnelor-tests-" + Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>
    /// Only combines the folder path with the name; nothing is created or written.
    /// </summary>
    public string File(string name) => System.IO.Path.Combine(Path, name);

    public string Write(string name, string text)
    {
        var path = File(name);
        // Creates any subfolders named in the path first, such as "tools" for a file written to
        // "tools/placepack.cs".
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        System.IO.File.WriteAllText(path, text);
        return path;
    }

    public void Dispose()
    {
        // The check lets Dispose run a second time, or after a test has already removed the
        // folder, without throwing.
        if (Directory.Exists(Path))
            Directory.Delete(Path, recursive: true);
    }
}

/// <summary>Small packs for the tests: a valid two-division pack, and divisions whose summary matches their history.</summary>
public static class Packs
{
    /// <summary>
    /// Returns a new list on every call, so packs built from it never share one list.
    /// </summary>
    public static List<DivisionTypeEntry> Types() =>
    [
        new() { Id = "fylke", Label = "Fylke", English = "County", Level = 1 },
        new() { Id = "kommune", Label = "Kommune", English = "Municipality", Level = 2 },
    ];

    /// <summary>NO with a county "no-county-a" and a municipality "no-municipality-b" under it, both established in 1900.</summary>
    public static PlacePack Valid() => new()
    {
        Id = "NO",
        Country = "Norway",
        Version = "1.0.0",
        DivisionTypes = Types(),
        Divisions =
        [
            Division("no-county-a", "A", "fylke", null, "1900-01-01"),
            Division("no-municipality-b", "B", "kommune", "no-county-a", "1900-01-01"),
        ],
    };

    /// <summary>A division with one period and an "established" event, its summary in line with both.</summary>
    public static Division Division(string id, string name, string type, string? parentId, string start, string? end = null) => new()
    {
        Id = id,
        Name = name,
        Type = type,
        ParentId = parentId,
        StartDate = start,
        EndDate = end,
        History = [Period(start, end, name, type, parentId)],
        Events = [new DivisionEvent { Date = start, Type = "established" }],
    };

    /// <summary>
    /// HasParentId is set exactly when a parent id is given.
    /// </summary>
    public static TemporalRecord Period(string start, string? end, string name, string type, string? parentId = null) => new()
    {
        StartDate = start, EndDate = end, Name = name, Type = type, ParentId = parentId, HasParentId = parentId is not null,
    };

    /// <summary>
    /// Single throws when the id is absent or appears more than once.
    /// </summary>
    public static Division Get(this PlacePack pack, string id) => pack.Divisions.Single(d => d.Id == id);
}

/// <summary>A protocol-buffers writer, enough to hand-encode vector tiles.</summary>
public sealed class Proto
{
    /// <summary>
    /// Bytes pile up in call order; each public writer appends one field and returns this, so calls
    /// can be chained.
    /// </summary>
    private readonly List<byte> _bytes = [];

    /// <summary>
    /// Wire type 0 is a varint, wire type 5 a four-byte fixed field and wire type 1 an eight-byte
    /// one.
    /// </summary>
    public Proto Varint(int field, ulong value) { Key(field, 0); Raw(value); return this; }
    public Proto Fixed32(int field, uint value) { Key(field, 5); _bytes.AddRange(BitConverter.GetBytes(value)); return this; }
    public Proto Fixed64(int field, ulong value) { Key(field, 1); _bytes.AddRange(BitConverter.GetBytes(value)); return this; }
    public Proto Text(int field, string value) => Bytes(field, Encoding.UTF8.GetBytes(value));
    public Proto Message(int field, Proto message) => Bytes(field, message.ToArray());

    /// <summary>
    /// Writes all the values as varints inside one length-delimited field, which is how vector
    /// tiles store tags and geometry.
    /// </summary>
    public Proto Packed(int field, IEnumerable<uint> values)
    {
        var inner = new Proto();
        foreach (var v in values) inner.Raw(v);
        return Bytes(field, inner.ToArray());
    }

    /// <summary>
    /// Wire type 2: the key, then the length as a varint, then the raw bytes.
    /// </summary>
    public Proto Bytes(int field, byte[] value)
    {
        Key(field, 2);
        Raw((ulong)value.Length);
        _bytes.AddRange(value);
        return this;
    }

    public byte[] ToArray() => [.. _bytes];

    /// <summary>
    /// A key is the field number shifted left by 3 with the wire type in the low bits; field 3 with
    /// wire type 2 gives 26.
    /// </summary>
    private void Key(int field, int wire) => Raw((ulong)(field << 3 | wire));

    /// <summary>
    /// Base-128 varint: seven bits per byte, lowest group first, with the top bit set on every byte
    /// but the last; 300 becomes 0xAC 0x02.
    /// </summary>
    private void Raw(ulong value)
    {
        while (value >= 0x80) { _bytes.Add((byte)(value | 0x80)); value >>= 7; }
        _bytes.Add((byte)value);
    }
}

/// <summary>Builds Mapbox vector tiles: layers of features with tags and command-encoded geometry.</summary>
public static class Mvt
{
    /// <summary>
    /// Value messages use fields 1 to 7 for string, float, double, int, uint, sint and bool.
    /// </summary>
    public static Proto Text(string s) => new Proto().Text(1, s);
    public static Proto Float(float f) => new Proto().Fixed32(2, BitConverter.SingleToUInt32Bits(f));
    public static Proto Double(double d) => new Proto().Fixed64(3, BitConverter.DoubleToUInt64Bits(d));
    /// <summary>
    /// A negative number cast to ulong becomes a large value, so -3 is written as a ten-byte
    /// varint.
    /// </summary>
    public static Proto Int(long n) => new Proto().Varint(4, (ulong)n);
    public static Proto UInt(ulong n) => new Proto().Varint(5, n);
    /// <summary>
    /// Zigzag for 64 bits maps -1 to 1, 1 to 2 and -5 to 9, so small negative numbers stay short.
    /// </summary>
    public static Proto SInt(long n) => new Proto().Varint(6, (ulong)((n << 1) ^ (n >> 63)));
    public static Proto Bool(bool b) => new Proto().Varint(7, b ? 1UL : 0);

    public static byte[] Tile(params Layer[] layers)
    {
        var tile = new Proto();
        // Each layer is stored as a nested message in tile field 3.
        foreach (var layer in layers) tile.Message(3, layer.ToProto());
        return tile.ToArray();
    }

    /// <summary>
    /// A command integer keeps the count above the low three bits and the command id in them:
    /// MoveTo is 1, LineTo 2 and ClosePath 7, so Command(2, 3) is 26.
    /// </summary>
    private static uint Command(int op, int count) => (uint)(count << 3 | op);
    private static uint Zig(int n) => (uint)((n << 1) ^ (n >> 31));

    /// <summary>One MoveTo per point.</summary>
    public static uint[] Points(params (int X, int Y)[] points)
    {
        var result = new List<uint> { Command(1, points.Length) };
        var (x, y) = (0, 0);
        // Coordinates are zigzagged deltas from the previous point, starting at 0,0; the points
        // (5,6) and (7,8) give 17, 10, 12, 4, 4.
        foreach (var p in points) { result.Add(Zig(p.X - x)); result.Add(Zig(p.Y - y)); (x, y) = p; }
        return [.. result];
    }

    /// <summary>Lines (one MoveTo, then LineTo for the rest) or, with <paramref name="close"/>, polygon rings ending in ClosePath.</summary>
    public static uint[] Path(bool close, params (int X, int Y)[][] parts)
    {
        var result = new List<uint>();
        // The cursor carries over from part to part, so a part's first MoveTo is measured from the
        // end of the previous part.
        var (x, y) = (0, 0);
        foreach (var part in parts)
        {
            for (var i = 0; i < part.Length; i++)
            {
                if (i == 0) result.Add(Command(1, 1));
                // A single LineTo covers all the remaining points of a part, so a part with only
                // one point gets none.
                if (i == 1) result.Add(Command(2, part.Length - 1));
                result.Add(Zig(part[i].X - x));
                result.Add(Zig(part[i].Y - y));
                (x, y) = part[i];
            }
            // ClosePath follows every part when closing, and the first point of a ring is not
            // repeated at its end.
            if (close) result.Add(Command(7, 1));
        }
        return [.. result];
    }

    public static uint[] Line(params (int X, int Y)[] points) => Path(false, points);
    public static uint[] Square(int x, int y, int size) => Path(true, [(x, y), (x + size, y), (x + size, y + size), (x, y + size)]);

    /// <summary>
    /// With a null extent, field 5 is left out and readers use their default.
    /// </summary>
    public sealed class Layer(string name, int? extent = null)
    {
        /// <summary>
        /// Keys are stored once each, but values are added for every tag with no merging, so each
        /// tag gets its own value index.
        /// </summary>
        private readonly List<string> _keys = [];
        private readonly List<Proto> _values = [];
        private readonly List<Proto> _features = [];

        /// <summary>A feature; a tag value is a string, bool, long, double or a ready-made value message.</summary>
        public Layer Feature(int kind, uint[] geometry, params (string Key, object Value)[] tags)
        {
            var tagIndexes = new List<uint>();
            foreach (var (key, value) in tags)
            {
                if (!_keys.Contains(key)) _keys.Add(key);
                _values.Add(value switch
                {
                    Proto p => p,
                    string s => Text(s),
                    bool b => Bool(b),
                    int or long => SInt(Convert.ToInt64(value)),
                    double d => Double(d),
                    _ => throw new ArgumentException("No tile value for " + value.GetType()),
                });
                // Tags are written as pairs: the key's index, then the value's index.
                tagIndexes.Add((uint)_keys.IndexOf(key));
                tagIndexes.Add((uint)_values.Count - 1);
            }
            var feature = new Proto();
            // A feature with no tags has no tags field at all.
            if (tagIndexes.Count > 0) feature.Packed(2, tagIndexes);
            feature.Varint(3, (ulong)kind).Packed(4, geometry);
            _features.Add(feature);
            return this;
        }

        public Layer Point(int x, int y, params (string Key, object Value)[] tags) => Feature(1, Points((x, y)), tags);

        public Proto ToProto()
        {
            // Version 2 in field 15 and the name in field 1 come first, then features (2), keys
            // (3), values (4) and the optional extent (5).
            var layer = new Proto().Varint(15, 2).Text(1, name);
            foreach (var f in _features) layer.Message(2, f);
            foreach (var k in _keys) layer.Text(3, k);
            foreach (var v in _values) layer.Message(4, v);
            if (extent is { } e) layer.Varint(5, (ulong)e);
            return layer;
        }
    }
}
