/*
 * Decodes a compact binary base map into land, lake and border shapes in world coordinates. Read
 * copies the stream into memory, checks the header, then walks category, shape, ring and point
 * blocks in order. Counts are varints and coordinates are zigzag deltas in hundredths of a degree,
 * each projected through WebMercator.ToWorld while the shape's bounds are gathered.
 */
namespace Ralnelor.Core.Geo;

/// <summary>One shape's rings, kept with their bounds in world coordinates.</summary>
public sealed record BaseMapShape(IReadOnlyList<double[]> Rings, WorldRect Bounds);

/// <summary>
/// The small built-in base map, stored as hundredths of a degree and decoded once.
/// </summary>
public sealed class BaseMap
{
    private BaseMap(IReadOnlyList<BaseMapShape> land, IReadOnlyList<BaseMapShape> lakes,
        IReadOnlyList<BaseMapShape> borders)
    {
        Land = land;
        Lakes = lakes;
        Borders = borders;
    }

    /// <summary>Land areas.</summary>
    public IReadOnlyList<BaseMapShape> Land { get; }

    /// <summary>Inland waters.</summary>
    public IReadOnlyList<BaseMapShape> Lakes { get; }

    /// <summary>Country boundaries.</summary>
    public IReadOnlyList<BaseMapShape> Borders { get; }

    public static BaseMap Read(Stream stream)
    {
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        var data = memory.ToArray();
        // The first six bytes must hold the four-byte signature and format byte 1, so byte 5, the
        // category count, is always present.
        if (data.Length < 6 || data[0] != 'A' || data[1] != 'E' || data[2] != 'M' || data[3] != 'P'
            || data[4] != 1)
            throw new InvalidDataException("Not an Solnolio base map.");

        var at = 5;
        var categoryCount = data[at++];
        // Slots 0, 1 and 2 become Land, Lakes and Borders, and several categories of the same kind
        // append to one list.
        var grouped = new[] { new List<BaseMapShape>(), new List<BaseMapShape>(), new List<BaseMapShape>() };
        for (var category = 0; category < categoryCount; category++)
        {
            var kind = Byte(data, ref at);
            var shapeCount = (int)Varint(data, ref at);
            // Unknown kinds are still decoded so the read position moves past them, but into a
            // list that is then dropped.
            var destination = kind < grouped.Length ? grouped[kind] : new List<BaseMapShape>();
            for (var shape = 0; shape < shapeCount; shape++)
            {
                var ringCount = (int)Varint(data, ref at);
                var rings = new List<double[]>(ringCount);
                // Bounds start inverted so the first point sets them, and a shape with no points
                // keeps left 1 and right 0.
                double left = 1, top = 1, right = 0, bottom = 0;
                for (var ringIndex = 0; ringIndex < ringCount; ringIndex++)
                {
                    var pointCount = (int)Varint(data, ref at);
                    var ring = new double[pointCount * 2];
                    // Deltas restart from zero at each ring, so stored deltas 4510 then -5 give
                    // latitudes 45.10 and 45.05 degrees.
                    long latitude = 0, longitude = 0;
                    for (var point = 0; point < pointCount; point++)
                    {
                        latitude += Unzig(Varint(data, ref at));
                        longitude += Unzig(Varint(data, ref at));
                        var world = WebMercator.ToWorld(new GeoPoint(latitude / 100d, longitude / 100d));
                        ring[point * 2] = world.X;
                        ring[point * 2 + 1] = world.Y;
                        left = Math.Min(left, world.X);
                        right = Math.Max(right, world.X);
                        top = Math.Min(top, world.Y);
                        bottom = Math.Max(bottom, world.Y);
                    }
                    rings.Add(ring);
                }
                destination.Add(new BaseMapShape(rings, new WorldRect(left, top, right, bottom)));
            }
        }
        return new BaseMap(grouped[0], grouped[1], grouped[2]);
    }

    /// <summary>
    /// Every varint reads through this check, so a truncated file raises InvalidDataException
    /// instead of an index error.
    /// </summary>
    private static byte Byte(byte[] data, ref int at)
    {
        if (at >= data.Length) throw new InvalidDataException("The base map ends too early.");
        return data[at++];
    }

    /// <summary>
    /// Takes seven bits per byte, lowest group first, while the high bit is set, so 0xAC 0x02 gives
    /// 44 + 2 × 128 = 300; a tenth byte that still asks for more is rejected.
    /// </summary>
    private static ulong Varint(byte[] data, ref int at)
    {
        ulong value = 0;
        for (var shift = 0; shift < 64; shift += 7)
        {
            var next = Byte(data, ref at);
            value |= (ulong)(next & 0x7f) << shift;
            if ((next & 0x80) == 0) return value;
        }
        throw new InvalidDataException("A number in the base map is too long.");
    }

    // The unsigned shift keeps the top bit from spreading as a sign.
    private static long Unzig(ulong value) => (long)(value >> 1) ^ -(long)(value & 1);

    /// <summary>
    /// Shared instance whose three lists hold no shapes.
    /// </summary>
    public static BaseMap Empty { get; } = new(Array.Empty<BaseMapShape>(),
        Array.Empty<BaseMapShape>(), Array.Empty<BaseMapShape>());
}
