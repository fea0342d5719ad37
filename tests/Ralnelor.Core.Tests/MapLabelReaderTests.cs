/*
 * Encodes small vector tile layers with the Mvt helper, decodes them through VectorTileReader,
 * then checks MapLabelReader. It covers mapping a UI language to a name key, preferring the
 * language's name, taking min_zoom and sort_key from features, sorting kinds into MapLabelKind,
 * and the defaults used when a feature gives none.
 */
using Ralnelor.Core.Geo;

namespace Ralnelor.Core.Tests;

public class MapLabelReaderTests
{
    /// <summary>
    /// Encodes and then decodes, so each test goes through the real tile reader and reads the first
    /// layer.
    /// </summary>
    private static List<MapLabel> Read(Mvt.Layer layer, string nameKey = "name")
        => [.. MapLabelReader.Read(VectorTileReader.Read(Mvt.Tile(layer)).Layers[0], nameKey)];

    /// <summary>
    /// Empty gives the plain key. nb and nn both map to name:no, zh_TW maps to name:zh-Hans, and
    /// any other region is dropped and the code lower-cased.
    /// </summary>
    [Theory]
    [InlineData("", "name")]
    [InlineData("nb-NO", "name:no")]
    [InlineData("nn", "name:no")]
    [InlineData("zh_TW", "name:zh-Hans")]
    [InlineData("DE-at", "name:de")]
    public void NameKey_IsTheDocumentsKeyForALanguage(string language, string key)
        => Assert.Equal(key, MapLabelReader.NameKey(language));

    [Fact]
    public void Read_PrefersTheLanguageAndTheDocumentsOwnZoomAndRank()
    {
        // Trondheim takes its German name, zoom 4.5 and sort key 7. Hamar's empty German name
        // falls back to "name", with default zoom 10 and rank 500000. The nameless point and the
        // line give no label.
        var labels = Read(new Mvt.Layer("places")
            .Point(10, 20, ("kind", "locality"), ("kind_detail", "city"), ("name", "Trondheim"), ("name:de", "Drontheim"), ("min_zoom", 4.5), ("sort_key", 7))
            .Point(30, 40, ("kind", "locality"), ("kind_detail", "town"), ("name", "Hamar"), ("name:de", ""))
            .Point(1, 1, ("kind", "locality"))
            .Feature(2, Mvt.Line((0, 0), (1, 1)), ("kind", "locality"), ("name", "A line")),
            "name:de");

        Assert.Equal(
            [new MapLabel("Drontheim", MapLabelKind.City, 4.5, 7, 10, 20), new MapLabel("Hamar", MapLabelKind.Town, 10, 500_000, 30, 40)],
            labels);
    }

    /// <summary>
    /// In places, a locality's detail picks the kind, and a locality without detail is a Hamlet.
    /// Everything in water is Water, earth only yields Island, and other layers give null.
    /// </summary>
    [Theory]
    [InlineData("places", "country", null, MapLabelKind.Country)]
    [InlineData("places", "region", null, MapLabelKind.Region)]
    [InlineData("places", "locality", "village", MapLabelKind.Village)]
    [InlineData("places", "locality", null, MapLabelKind.Hamlet)]
    [InlineData("places", "macrohood", null, MapLabelKind.Neighbourhood)]
    [InlineData("water", "anything", null, MapLabelKind.Water)]
    [InlineData("earth", "island", null, MapLabelKind.Island)]
    [InlineData("earth", "land", null, null)]
    [InlineData("roads", "highway", null, null)]
    public void KindOf_SortsPlacesIntoTheCuratedCategories(string layer, string kind, string? detail, MapLabelKind? expected)
        => Assert.Equal(expected, MapLabelReader.KindOf(layer, kind, detail));

    /// <summary>
    /// Oceans get a rank far below lakes, and islands show from zoom 12.
    /// </summary>
    [Theory]
    [InlineData("water", "ocean", 10, -1_500_000)]
    [InlineData("water", "lake", 10, 0)]
    [InlineData("earth", "island", 12, 500_000)]
    public void Read_GivesDefaultsWhereTheDocumentHasNone(string layer, string kind, double minZoom, long rank)
    {
        var label = Assert.Single(Read(new Mvt.Layer(layer).Point(0, 0, ("kind", kind), ("name", "N"))));

        Assert.Equal((minZoom, rank), (label.MinZoom, label.Rank));
    }
}
