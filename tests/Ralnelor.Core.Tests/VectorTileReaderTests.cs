/*
 * Checks VectorTileReader against tiles written byte by byte with Proto and Mvt. It covers all
 * seven value encodings and the decoding of geometry into absolute coordinates. It also covers
 * skipping unknown fields and unwanted layers, and throwing InvalidDataException on damaged input.
 */
using Ralnelor.Core.Geo;

namespace Ralnelor.Core.Tests;

public class VectorTileReaderTests
{
    [Fact]
    public void Read_DecodesEveryValueKind()
    {
        var tile = Mvt.Tile(new Mvt.Layer("places").Point(1, 2,
            ("text", Mvt.Text("Tromsø")), ("float", Mvt.Float(1.5f)), ("double", Mvt.Double(2.25)),
            ("int", Mvt.Int(-3)), ("uint", Mvt.UInt(4)), ("sint", Mvt.SInt(-5)), ("bool", Mvt.Bool(true))));

        var layer = VectorTileReader.Read(tile).Layers.Single();
        var feature = layer.Features.Single();
        // Looks up the key's index in the layer, then that tag on the feature; a key the layer
        // lacks gives "none".
        string Value(string key) => feature.TryGet(layer.KeyIndex(key), out var v) ? $"{v.Kind} {v}" : "none";

        // Float and double both read as Number, and int, uint and sint all read as Integer.
        Assert.Equal(
            ["Text Tromsø", "Number 1.5", "Number 2.25", "Integer -3", "Integer 4", "Integer -5", "Boolean true", "none"],
            new[] { "text", "float", "double", "int", "uint", "sint", "bool", "absent" }.Select(Value));
    }

    [Fact]
    public void Read_DecodesGeometryIntoPartsOfAbsoluteCoordinates()
    {
        var tile = Mvt.Tile(
            new Mvt.Layer("shapes", extent: 512)
                .Feature(1, Mvt.Points((5, 6), (7, 8)))
                .Feature(2, Mvt.Line((1, 1), (4, 5), (2, 9)))
                .Feature(3, Mvt.Path(true, [(0, 0), (10, 0), (10, 10)], [(2, 2), (3, 2), (3, 3)])),
            new Mvt.Layer("empty"));

        var layers = VectorTileReader.Read(tile).Layers;

        // A layer written without an extent reads as 4096.
        Assert.Equal([("shapes", 512), ("empty", 4096)], layers.Select(l => (l.Name, l.Extent)));
        var features = layers[0].Features;
        Assert.Equal([VectorGeometryKind.Point, VectorGeometryKind.Line, VectorGeometryKind.Polygon], features.Select(f => f.Kind));
        // Each point becomes its own part, each polygon ring is a part, and ClosePath adds no
        // closing vertex.
        Assert.Equal([[5, 6], [7, 8]], features[0].Parts);
        Assert.Equal([[1, 1, 4, 5, 2, 9]], features[1].Parts);
        Assert.Equal([[0, 0, 10, 0, 10, 10], [2, 2, 3, 2, 3, 3]], features[2].Parts);
    }

    [Fact]
    public void Read_SkipsUnknownFieldsAndLayersNotAskedFor()
    {
        // Fields 9, 10 and 11 are not tile fields; one of each wire type (varint, 64-bit, 32-bit)
        // checks that the reader can skip them.
        var tile = new Proto()
            .Varint(9, 1).Fixed64(10, 0).Fixed32(11, 0)
            .Message(3, new Mvt.Layer("keep").Point(1, 1).ToProto())
            .Message(3, new Mvt.Layer("drop").Point(1, 1).ToProto())
            .ToArray();

        // The predicate picks layers by name, so only "keep" is decoded.
        Assert.Equal(["keep"], VectorTileReader.Read(tile, name => name == "keep").Layers.Select(l => l.Name));
    }

    private static readonly Dictionary<string, Func<byte[]>> Damaged = new()
    {
        ["cut short"] = () => Mvt.Tile(new Mvt.Layer("a").Point(1, 1, ("name", "x")))[..^3],
        ["unknown command"] = () => Mvt.Tile(new Mvt.Layer("a").Feature(2, [3 << 3 | 3, 2, 2])),
        ["too few coordinates"] = () => Mvt.Tile(new Mvt.Layer("a").Feature(2, [2 << 3 | 1, 2, 2])),
    };

    [Theory]
    [InlineData("cut short")]
    [InlineData("unknown command")]
    [InlineData("too few coordinates")]
    public void Read_RejectsADamagedTile(string how)
        => Assert.Throws<InvalidDataException>(() => VectorTileReader.Read(Damaged[how]()));
}
