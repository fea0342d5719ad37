/*
 * Builds base map byte streams by hand and checks that BaseMap.Read decodes them into land, lake
 * and border shapes in Web Mercator world coordinates. It also checks that the reader passes over
 * a category kind it does not know, and throws InvalidDataException on a wrong magic, a wrong
 * version or a stream cut short. Map is the encoder the tests rely on. World sends expected
 * latitude and longitude pairs through WebMercator, so expectations match the reader's output
 * exactly.
 */
using Ralnelor.Core.Geo;

namespace Ralnelor.Core.Tests;

public class BaseMapTests
{
    /// <summary>The base map format: "AEMP", version 1, a category count, then per category its kind and
    /// shapes; per shape its rings; per ring its points as zigzag varint deltas of latitude then longitude,
    /// in hundredths of a degree.</summary>
    private static byte[] Map(params (byte Kind, (int Lat, int Lon)[][][] Shapes)[] categories)
    {
        // The header is the four magic letters, version byte 1, then the category count as one
        // byte, so this helper can hold at most 255 categories.
        var bytes = new List<byte> { (byte)'A', (byte)'E', (byte)'M', (byte)'P', 1, (byte)categories.Length };
        void Varint(ulong v)
        {
            // Seven bits per byte, lowest first, with the high bit set on every byte but the last;
            // 300 becomes 0xAC then 0x02.
            for (; v >= 0x80; v >>= 7) bytes.Add((byte)(v | 0x80));
            bytes.Add((byte)v);
        }
        // Zigzag folds signed values into unsigned ones so small negatives stay short: 0→0, -1→1,
        // 1→2, -2→3. n >> 63 is all ones for a negative n.
        void Zigzag(long n) => Varint((ulong)((n << 1) ^ (n >> 63)));

        foreach (var (kind, shapes) in categories)
        {
            bytes.Add(kind);
            Varint((ulong)shapes.Length);
            foreach (var rings in shapes)
            {
                Varint((ulong)rings.Length);
                foreach (var ring in rings)
                {
                    Varint((ulong)ring.Length);
                    // Deltas restart from (0, 0) for each ring, so a ring's first point is written
                    // as its absolute value. (6000, 1000) then (7125, 2550) are written as 6000,
                    // 1000, 1125, 1550.
                    var (lat, lon) = (0, 0);
                    foreach (var p in ring)
                    {
                        Zigzag(p.Lat - lat);
                        Zigzag(p.Lon - lon);
                        (lat, lon) = p;
                    }
                }
            }
        }
        return [.. bytes];
    }

    /// <summary>
    /// Flattens each point into its world X then Y, the layout a decoded ring is compared against.
    /// </summary>
    private static double[] World(params (double Lat, double Lon)[] points) =>
        [.. points.SelectMany(p => WebMercator.ToWorld(new GeoPoint(p.Lat, p.Lon)) is var w ? new[] { w.X, w.Y } : [])];

    [Fact]
    public void Read_DecodesEachCategoryIntoWorldCoordinates()
    {
        // Kinds 0, 1 and 2 are expected in Land, Lakes and Borders. Values are hundredths of a
        // degree, so 7125 stands for 71.25°.
        var data = Map(
            (0, [[[(6000, 1000), (7125, 2550), (-3350, -7060)]]]),
            (1, [[[(6100, 1050)]], [[(6200, 1060)], [(6300, 1070)]]]),
            (9, [[[(1, 1)]]]), // a kind this reader does not know
            (2, [[[(5500, 800), (5510, 810)]]]));

        var map = BaseMap.Read(new MemoryStream(data));

        var land = Assert.Single(map.Land);
        Assert.Equal(World((60, 10), (71.25, 25.5), (-33.5, -70.6)), land.Rings[0]);
        var north = WebMercator.ToWorld(new GeoPoint(71.25, 25.5));
        var south = WebMercator.ToWorld(new GeoPoint(-33.5, -70.6));
        // Left comes from the westernmost point and top from the northernmost point's Y, so world
        // Y grows southward.
        Assert.Equal(new WorldRect(south.X, north.Y, north.X, south.Y), land.Bounds);
        // The lake category holds two shapes: one with one ring and one with two.
        Assert.Equal([1, 2], map.Lakes.Select(s => s.Rings.Count));
        Assert.Equal(World((55, 8), (55.1, 8.1)), Assert.Single(map.Borders).Rings[0]);
    }

    [Theory]
    [InlineData("not a map")]
    [InlineData("version 2")]
    [InlineData("cut short")]
    public void Read_RejectsWhatIsNotAWholeBaseMap(string how)
    {
        var data = Map((0, [[[(6000, 1000), (6100, 1100)]]]));
        // "not a map" replaces the first magic byte, "version 2" overwrites byte 4, and the
        // default drops the last two bytes, cutting off the final point.
        data = how switch
        {
            "not a map" => [(byte)'P', .. data[1..]],
            "version 2" => [.. data[..4], 2, .. data[5..]],
            _ => data[..^2],
        };

        Assert.Throws<InvalidDataException>(() => BaseMap.Read(new MemoryStream(data)));
    }
}
