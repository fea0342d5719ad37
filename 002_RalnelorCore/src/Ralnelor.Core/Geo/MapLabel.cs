namespace Ralnelor.Core.Geo;

/// <summary>A name to place on the map image, with the zoom range it is wanted at.</summary>
/// <remarks>
/// <c>Text</c> is the feature's name for the place in the language asked for, <c>MinZoom</c> is the
/// zoom where the feature's own <c>min_zoom</c> says the place is wanted, and <c>Rank</c>, the
/// feature's own <c>sort_key</c>, decides who keeps the space when two cannot fit.
/// </remarks>
public sealed record MapLabel(
    string Text,
    MapLabelKind Kind,
    double MinZoom,
    long Rank,
    int X,
    int Y);

/// <summary>Where a candidate label falls, and whether it crosses another.</summary>
public static class MapLabelPlacer
{
    /// <summary>The candidates that may be drawn, in the given order of precedence.</summary>
    /// <remarks>
    /// <c>candidates</c> are taken in rank order, lowest first, by a greedy pass. <c>obstacles</c> are
    /// fixed priors: drawn objects the label must not cross but which are never tested against each
    /// other and never removed. <c>gap</c> is the clear margin kept between kept labels.
    /// </remarks>
    public static List<int> Place(
        IReadOnlyList<Candidate> candidates,
        IReadOnlyList<Candidate> obstacles,
        double gap = 3.0)
    {
        // OrderBy is a stable sort, so candidates of equal rank keep their input order. The lowest
        // rank claims space first.
        var order = Enumerable.Range(0, candidates.Count)
            .OrderBy(i => candidates[i].Rank)
            .ToList();

        var kept = new List<int>();
        foreach (var i in order)
        {
            var candidate = candidates[i];
            var clear = true;

            // An obstacle never moves, so a candidate that touches one is dropped.
            foreach (var obstacle in obstacles)
            {
                // Obstacles are tested with no margin, so a label may sit right up against one.
                if (candidate.Overlaps(in obstacle, 0))
                {
                    clear = false;
                    break;
                }
            }

            // Labels meet with a margin, so a kept one cannot be pressed against another.
            for (var k = 0; clear && k < kept.Count; k++)
            {
                var other = candidates[kept[k]];
                clear = !candidate.Overlaps(in other, gap);
            }

            if (clear)
            {
                // The result holds indices into candidates, in rank order rather than input order.
                kept.Add(i);
            }
        }

        return kept;
    }

    public readonly record struct Candidate(
        double Left,
        double Top,
        double Right,
        double Bottom,
        long Rank)
    {
        /// <summary>
        /// The comparisons are strict, so at gap 0 two boxes that only share an edge do not
        /// overlap. With gap 3, a left edge of 10 against a right edge of 8 counts as overlapping,
        /// since 7 &lt; 8.
        /// </summary>
        public bool Overlaps(in Candidate other, double gap)
            => Left - gap < other.Right && other.Left - gap < Right
                && Top - gap < other.Bottom && other.Top - gap < Bottom;
    }
}
