/*
 * Checks Slug's helpers. Make folds accented and special letters to lowercase ASCII words joined
 * by hyphens. DivisionId builds an id from the pack id, the division type and the name. Unique
 * appends the smallest numeric suffix not yet taken.
 */
using Ralnelor.Core.Editing;
using Ralnelor.Core.Model;

namespace Ralnelor.Core.Tests;

public class SlugTests
{
    [Theory]
    [InlineData("Sør-Trøndelag", "sor-trondelag")]
    [InlineData("Þórshöfn", "thorshofn")]
    [InlineData("Œuilly  (Marne)", "oeuilly-marne")]
    [InlineData("  12. Bezirk ", "12-bezirk")]
    [InlineData(" ", "")]
    public void Make_GivesLowercaseAsciiWordsJoinedByHyphens(string text, string slug)
        => Assert.Equal(slug, Slug.Make(text));

    [Theory]
    [InlineData("County", "Fylke", "no-county-ostre-toten")]
    [InlineData(null, "Fylke", "no-fylke-ostre-toten")]
    public void DivisionId_NamesPackTypeAndDivision(string? english, string label, string expected)
    {
        var type = new DivisionTypeEntry { Id = "fylke-id", Label = label, English = english };

        // The English type name wins and the Label is used when English is null; with no type
        // entry at all, the raw type id "fylke-id" goes into the id.
        Assert.Equal(expected, Slug.DivisionId("NO", type, "fylke-id", "Østre Toten"));
        Assert.Equal("no-fylke-id-toten", Slug.DivisionId("NO", null, "fylke-id", "Toten"));
    }

    [Fact]
    public void Unique_AddsTheSmallestFreeSuffix()
    {
        var taken = new HashSet<string> { "a", "a-2", "a-4" };

        // "a" and "a-2" are taken, so "a-3" is the first free one, even though "a-4" is taken as
        // well; a free base such as "b" comes back unchanged.
        Assert.Equal("a-3", Slug.Unique("a", taken.Contains));
        Assert.Equal("b", Slug.Unique("b", taken.Contains));
    }
}
