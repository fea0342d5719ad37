/*
 * Checks that MapLabelPlacer.Place returns the indices of the candidates it keeps. Of two
 * overlapping labels, the lower rank stays. Any label touching an obstacle is dropped whatever its
 * rank, and a gap setting widens the collision test.
 */
using Ralnelor.Core.Geo;
using Candidate = Ralnelor.Core.Geo.MapLabelPlacer.Candidate;

namespace Ralnelor.Core.Tests;

public class MapLabelPlacerTests
{
    /// <summary>
    /// Every candidate is a 10 by 10 box from its top-left corner.
    /// </summary>
    private static Candidate Box(double left, double top, long rank = 0) => new(left, top, left + 10, top + 10, rank);

    [Fact]
    public void Place_KeepsTheBetterRankedOfTwoThatCross()
    {
        // Boxes 0 and 1 overlap, and rank 1 beats rank 5, so the lower rank wins. Box 2 collides
        // with nothing.
        var kept = MapLabelPlacer.Place([Box(0, 0, rank: 5), Box(5, 5, rank: 1), Box(100, 0, rank: 3)], []);

        Assert.Equal([1, 2], kept);
    }

    [Fact]
    public void Place_DropsALabelOnAnObstacleWhateverItsRank()
    {
        var kept = MapLabelPlacer.Place([Box(0, 0, rank: -100), Box(50, 0)], [Box(5, 5), Box(6, 6)]);

        Assert.Equal([1], kept);
    }

    /// <summary>
    /// The boxes are 2 apart (one ends at 10, the next starts at 12). A gap of 3 makes them collide
    /// and the rank 0 box stays, while a gap of 1 keeps both.
    /// </summary>
    [Theory]
    [InlineData(3.0, new[] { 0 })]
    [InlineData(1.0, new[] { 0, 1 })]
    public void Place_KeepsAGapBetweenLabels(double gap, int[] expected)
        => Assert.Equal(expected, MapLabelPlacer.Place([Box(0, 0), Box(12, 0, rank: 1)], [], gap));
}
