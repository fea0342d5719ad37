namespace Ralnelor.Core.Geo;

// How a line is drawn at one zoom: a line of such a width, a casing when it
// has one, dashed or drawn solid.
public readonly record struct MapLine(double Width, double Casing, bool Dashed);

// A vector tile (a Mapbox .mvt), read: named layers of features, each a kind
// and its parts, with tagged properties.
//
// A property's value, which its own kind tells: text, a number (64-bit
// float), an integer (64-bit, signed) or a boolean.
public readonly record struct VectorTileValue(VectorValueKind Kind, string? Text, double Number, long Integer)
{
    // The value as a number (null: not a number).
    public double? AsNumber => Kind switch
    {
        VectorValueKind.Number => Number,
        VectorValueKind.Integer => Integer,
        _ => null,
    };

    // The value as text (a number as read, a boolean as "true" or "false").
    public override string ToString() => Kind switch
    {
        VectorValueKind.Text => Text ?? "",
        VectorValueKind.Number => Number.ToString(System.Globalization.CultureInfo.InvariantCulture),
        VectorValueKind.Boolean => Integer != 0 ? "true" : "false",
        _ => Integer.ToString(System.Globalization.CultureInfo.InvariantCulture),
    };
}

public sealed class VectorTile
{
    public VectorTile(IReadOnlyList<VectorTileLayer> layers) => Layers = layers;

    public IReadOnlyList<VectorTileLayer> Layers { get; }
}

public sealed class VectorTileLayer
{
    readonly Dictionary<string, int> _keyIndex;
    readonly IReadOnlyList<string> _keys;

    internal VectorTileLayer(string name, int extent, string[] keys, VectorTileValue[] values, VectorTileFeature[] features)
    {
        Name = name;
        Extent = extent;
        _keys = keys;
        Values = values;
        Features = features;
        // Keys are compared ordinally, so matching is case-sensitive and culture-free.
        _keyIndex = new(keys.Length, StringComparer.Ordinal);
        for (var i = 0; i < keys.Length; i++)
        {
            // When a key repeats, the first index is kept, so KeyIndex never returns a later
            // duplicate.
            _keyIndex.TryAdd(keys[i], i);
        }

        foreach (var feature in features)
        {
            // TryGet needs this back-reference to turn value indices into values. A feature passed
            // to a second layer points to that later layer.
            feature.Layer = this;
        }
    }

    public string Name { get; }

    public int Extent { get; }

    public IReadOnlyList<VectorTileValue> Values { get; }

    public IReadOnlyList<VectorTileFeature> Features { get; }

    // The index of a property key (-1: absent), for cheap matching while
    // reading many features.
    public int KeyIndex(string key) => _keyIndex.TryGetValue(key, out var i) ? i : -1;
}

public sealed class VectorTileFeature
{
    readonly uint[] _tags;
    readonly ulong? _id;

    internal VectorTileFeature(ulong? id, VectorGeometryKind kind, uint[] tags, IReadOnlyList<int[]> parts)
    {
        _id = id;
        Kind = kind;
        _tags = tags;
        Parts = parts;
    }

    public VectorGeometryKind Kind { get; }

    // The feature's parts, as the tile reader gives them: lines, or the
    // rings of polygons.
    public IReadOnlyList<int[]> Parts { get; }

    // The layer the feature is in (null: the feature was never added to one,
    // only possible for a feature not produced by the reader).
    public VectorTileLayer? Layer { get; internal set; }

    // This feature's value under a key of its layer, false when it has none --
    // a feature carries few properties, so its own short scan of them.
    public bool TryGet(int keyIndex, out VectorTileValue value)
    {
        // A negative index, as KeyIndex gives for an absent key, returns false without scanning.
        if (keyIndex >= 0)
        {
            // Tags are key-index/value-index pairs. A trailing unpaired tag is ignored.
            for (var i = 0; i + 1 < _tags.Length; i += 2)
            {
                // The first pair with this key and an in-range value index wins. A pair whose
                // value index is past Values is skipped, and the scan goes on. This requires Layer
                // to be set.
                if (_tags[i] == keyIndex && _tags[i + 1] < Layer!.Values.Count)
                {
                    value = Layer.Values[(int)_tags[i + 1]];
                    return true;
                }
            }
        }

        value = default;
        return false;
    }
}
