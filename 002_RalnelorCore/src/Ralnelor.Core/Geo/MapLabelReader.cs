namespace Ralnelor.Core.Geo;

/// <summary>The place names in one decoded tile, read out of the Protomaps basemap.</summary>
/// <remarks>
/// The kind, rank, and first zoom of a place are the feature's own <c>kind</c>, <c>sort_key</c>, and
/// <c>min_zoom</c>; a default stands in only where the feature leaves one out.
/// </remarks>
public static class MapLabelReader
{
    /// <summary>
    /// Only the primary subtag counts: "pt-BR" and "pt_PT" both give "name:pt", and a null or empty
    /// language gives plain "name".
    /// </summary>
    public static string NameKey(string language)
    {
        var primary = (language ?? "").Split(['-', '_'])[0].ToLowerInvariant();

        // Every Chinese variant, "zh-Hant" included, maps to the simplified name.
        return primary switch
        {
            "" => "name",

            // Norwegian has no separate name: both bokmal and nynorsk codes name `name:no`.
            "nb" or "nn" or "no" => "name:no",

            "zh" => "name:zh-Hans",

            _ => $"name:{primary}",
        };
    }

    public static IEnumerable<MapLabel> Read(VectorTileLayer layer, string nameKey)
    {
        // Only these three layers carry labels, and any other yields nothing.
        if (layer.Name is not ("places" or "water" or "earth"))
        {
            yield break;
        }

        var kindKey = layer.KeyIndex("kind");
        var detailKey = layer.KeyIndex("kind_detail");
        var localKey = layer.KeyIndex("name");
        var languageKey = layer.KeyIndex(nameKey);
        var minZoomKey = layer.KeyIndex("min_zoom");
        var rankKey = layer.KeyIndex("sort_key");

        foreach (var feature in layer.Features)
        {
            // Only point features with at least one position can be labels.
            if (feature.Kind != VectorGeometryKind.Point || feature.Parts.Count == 0)
            {
                continue;
            }

            // The language first, then the local spelling.
            var name = feature.TryGet(languageKey, out var named) && !string.IsNullOrEmpty(named.Text)
                ? named.Text
                : feature.TryGet(localKey, out var local) && !string.IsNullOrEmpty(local.Text)
                    ? local.Text
                    : null;

            var kind = feature.TryGet(kindKey, out var kindValue) ? kindValue.Text : null;
            var detail = feature.TryGet(detailKey, out var detailValue) ? detailValue.ToString() : null;

            // A feature with no name under either key, or with a kind outside the curated
            // categories, is skipped.
            if (name is null || KindOf(layer.Name, kind, detail) is not { } category)
            {
                continue;
            }

            var minZoom = feature.TryGet(minZoomKey, out var minZoomValue) && minZoomValue.AsNumber is { } wanted
                ? wanted
                : DefaultMinZoom(category);

            // The defaults apply only when sort_key is absent or not a number.
            var rank = feature.TryGet(rankKey, out var rankValue) && rankValue.AsNumber is { } order
                ? (long)order
                : DefaultRank(category, kind);

            // A point feature's first part is its position.
            var point = feature.Parts[0];
            // The position is in the tile's integer units, not in pixels.
            yield return new MapLabel(name, category, minZoom, rank, point[0], point[1]);
        }
    }

    /// <summary>Which of the curated categories a feature is, or <c>null</c> for one outside
    /// them.</summary>
    public static MapLabelKind? KindOf(string layer, string? kind, string? detail) => (layer, kind) switch
    {
        ("places", "country") => MapLabelKind.Country,
        ("places", "region") => MapLabelKind.Region,

        ("places", "locality") => detail switch
        {
            "city" => MapLabelKind.City,
            "town" => MapLabelKind.Town,
            "village" => MapLabelKind.Village,
            _ => MapLabelKind.Hamlet,
        },

        ("places", "macrohood" or "neighbourhood") => MapLabelKind.Neighbourhood,

        ("water", _) => MapLabelKind.Water,
        ("earth", "island") => MapLabelKind.Island,

        _ => null,
    };

    /// <summary>
    /// Islands default to zoom 12 and every other category to 10.
    /// </summary>
    private static double DefaultMinZoom(MapLabelKind kind) => kind switch
    {
        MapLabelKind.Island => 12,
        _ => 10,
    };

    /// <summary>
    /// Lower ranks are placed first by MapLabelPlacer.Place, so the most negative default wins
    /// space.
    /// </summary>
    private static long DefaultRank(MapLabelKind label, string? kind) => label switch
    {
        // Without a rank of their own, seas and oceans come before other water, and water before
        // every other place.
        MapLabelKind.Water => kind is "sea" or "ocean" ? -1_500_000 : 0,
        _ => 500_000,
    };
}
