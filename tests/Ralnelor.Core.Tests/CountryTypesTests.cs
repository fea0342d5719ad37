/*
 * Checks how CountryTypes picks a division type table. The order is the pack's own list, then an
 * overlay, then a joined pack's list, then a built-in country table, then the generic one, and
 * absent or empty lists are passed over. It also checks that For hands out copies and how Grouped
 * orders types for display.
 */
using Ralnelor.Core.Catalog;
using Ralnelor.Core.Model;

namespace Ralnelor.Core.Tests;

public class CountryTypesTests
{
    /// <summary>
    /// Builds count entries that share one id. A negative count gives null, so the theory can tell
    /// an absent list from an empty one.
    /// </summary>
    private static List<DivisionTypeEntry>? List(int count, string id) =>
        count < 0 ? null : [.. Enumerable.Repeat(new DivisionTypeEntry { Id = id, Label = id }, count)];

    // A count of -1 is no list at all, 0 a list given empty.
    [Theory]
    [InlineData(1, 1, 1, "NO", TypeSource.Pack, "own")]
    [InlineData(0, 1, 1, "NO", TypeSource.SolnolioOverlay, "overlay")]
    [InlineData(-1, 0, 1, "NO", TypeSource.JoinedPack, "joined")]
    [InlineData(-1, -1, 0, "NO", TypeSource.Country, "fylke")]
    [InlineData(-1, -1, -1, "XX", TypeSource.Generic, "region")]
    public void Resolve_TakesTheFirstNonEmptyTableInPrecedence(int own, int overlay, int joined, string packId, TypeSource source, string firstId)
    {
        var pack = new PlacePack { Id = packId, DivisionTypes = List(own, "own") };

        // Resolve returns both the table and which source it came from.
        var (types, from) = CountryTypes.Resolve(pack, List(overlay, "overlay"), List(joined, "joined"));

        Assert.Equal(source, from);
        Assert.Equal(firstId, types[0].Id);
    }

    [Fact]
    public void For_GivesFreshCopiesOfTheCountrysTable()
    {
        // The returned entry is changed here, yet a lookup with the code in another case still
        // sees the built-in label. So For ignores case and does not hand out its stored entries.
        CountryTypes.For("se")[0].Label = "changed";

        Assert.Equal("Län", CountryTypes.For("SE")[0].Label);
        // A code with no table of its own falls back to the generic table.
        Assert.Equal(CountryTypes.Generic.Select(t => t.Id), CountryTypes.For("XX").Select(t => t.Id));
    }

    [Fact]
    public void Grouped_ListsLiveLevelsTopDownThenHistorical()
    {
        DivisionTypeEntry T(string id, int level, bool historical = false) => new() { Id = id, Level = level, Historical = historical };

        // Level 0 is shown as "Traditional" and comes first, then live levels ascending.
        // Historical types go last whatever their level.
        var groups = CountryTypes.Grouped([T("old", 1, true), T("b", 2), T("a", 1), T("t", 0)]);

        Assert.Equal(
            [("Traditional", "t"), ("Level 1 (top)", "a"), ("Level 2", "b"), ("Historical", "old")],
            groups.Select(g => (g.Group, g.Type.Id)));
    }
}
