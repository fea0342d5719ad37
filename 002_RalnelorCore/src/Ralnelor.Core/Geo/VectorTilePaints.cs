namespace Ralnelor.Core.Geo;

/// <summary>
/// The visible geometry of a vector tile, grouped by how it is painted rather than by the MVT layer it
/// came from.
/// </summary>
/// <remarks>
/// A paint is the drawing's unit, so a clip is a path per paint, and one paint can draw from features of
/// several layers.
/// </remarks>
public sealed class VectorTilePaints
{
    /// <summary>The paints that carry geometry, in draw and clip order.</summary>
    public IEnumerable<MapPaint> Paints => _parts.Keys.Order();

    /// <summary>The geometry painted <paramref name="paint"/>, in paint units.</summary>
    /// <remarks>
    /// Whole parts: a polygon is its outer ring then its holes, a line is one stroke, and a point
    /// feature contributes one part per point - so the list is the drawing's path list, count included.
    /// </remarks>
    public IReadOnlyList<int[]> Parts(MapPaint paint)
        => _parts.TryGetValue(paint, out var parts) ? parts : [];

    /// <summary>Every vertex kept across the parts, the cost a drawing's flattening pass scales with.</summary>
    public int PointCount { get; private set; }

    /// <summary>The labelled places, in feature order within their layer.</summary>
    public List<MapLabel> Labels { get; } = [];

    /// <summary>
    /// Extent is the coordinate range the parts are measured in.
    /// </summary>
    internal VectorTilePaints(int extent)
    {
        Extent = extent;
    }

    public int Extent { get; }

    internal void Add(MapPaint paint, IReadOnlyList<int[]> parts, int tolerance)
    {
        if (!_parts.TryGetValue(paint, out var list))
        {
            _parts[paint] = list = [];
        }

        // Fills are rings and strokes are open lines. This decides both the minimum length and
        // whether small rings are rejected.
        var ring = !VectorMapStyle.IsLine(paint);
        foreach (var part in parts)
        {
            var simplified = tolerance > 0 ? Simplified(part, tolerance, ring) : part;

            // A ring needs three vertices and a line two; anything shorter draws nothing.
            var minimum = ring ? 6 : 4;
            // This also drops the empty array that Simplified returns for a ring smaller than the
            // tolerance.
            if (simplified.Length < minimum)
            {
                continue;
            }

            list.Add(simplified);
            // Parts hold x, y pairs, so a part of 8 ints adds 4 vertices.
            PointCount += simplified.Length / 2;
        }

        if (list.Count == 0)
        {
            // A paint left with no parts is removed, so Paints lists only paints that carry
            // geometry.
            _parts.Remove(paint);
        }
    }

    /// <summary>The part with the vertices that lie within the tolerance of the last kept one removed.</summary>
    /// <remarks>
    /// <para>
    /// Greedy distance thinning: a vertex is kept once the last kept one is at least <c>tolerance</c> units
    /// away, and the endpoints always are. The reference vertex is the last *kept* one, not the last one
    /// seen, so a run of short steps cannot drift away unnoticed.
    /// </para>
    /// <para>
    /// <c>ring</c> parts are rejected whole when their bounding box is under the tolerance in both axes, and
    /// an empty part is returned so that <see cref="Add"/> adds nothing to the part list.
    /// </para>
    /// </remarks>
    internal static int[] Simplified(int[] part, int tolerance, bool ring)
    {
        // Two vertices or fewer are returned untouched, since there is nothing between the
        // endpoints to thin.
        if (part.Length <= 4)
        {
            return part;
        }

        // Distances are compared squared and in long, so large coordinates cannot overflow int.
        // With tolerance 2 along (0,0),(1,0),(2,0),(3,0): (1,0) is 1 away squared, under 4, and is
        // dropped. (2,0) is 4 away and is kept. (3,0) is kept because it is the last vertex.
        var threshold = (long)tolerance * tolerance;
        var kept = new List<int>(part.Length) { part[0], part[1] };

        var minX = part[0];
        var maxX = part[0];
        var minY = part[1];
        var maxY = part[1];

        // The bounding box spans every vertex, including the dropped ones.
        for (var i = 2; i < part.Length; i += 2)
        {
            var x = part[i];
            var y = part[i + 1];
            minX = Math.Min(minX, x);
            maxX = Math.Max(maxX, x);
            minY = Math.Min(minY, y);
            maxY = Math.Max(maxY, y);

            long dx = x - kept[^2];
            long dy = y - kept[^1];
            if (dx * dx + dy * dy >= threshold || i == part.Length - 2)
            {
                kept.Add(x);
                kept.Add(y);
            }
        }

        if (ring && maxX - minX < tolerance && maxY - minY < tolerance)
        {
            return [];
        }

        // When nothing was dropped, the input array itself is returned.
        return kept.Count == part.Length ? part : kept.ToArray();
    }

    private readonly Dictionary<MapPaint, List<int[]>> _parts = [];
}
