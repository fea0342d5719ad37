namespace Ralnelor.Core.Geo;

// What each layer and property of the Protomaps basemap schema (v4) is worth
// drawing, and how heavy a line or an outline is to asked zoom. The schema is
// Protomaps'; which of its kinds are drawn, and from which zoom, is decided here.
public static class VectorMapStyle
{
    /// <summary>
    /// Layers outside this set are skipped whole, including their labels.
    /// </summary>
    public static readonly IReadOnlySet<string> Layers = new HashSet<string>(StringComparer.Ordinal)
    {
        "earth", "landcover", "landuse", "water", "buildings",
        "roads", "boundaries", "places",
    };

    // Lines are strokes; the rest are fills.
    public static bool IsLine(MapPaint paint) => paint >= MapPaint.River;

    // A tile's paints, sorted: the tile reader's reading of a tile, with the
    // schema's layers, properties and thresholds applied, and the labels of
    // its layers. zoom is where the picture is drawn.
    public static VectorTilePaints Sort(
        VectorTile tile, int zoom, int tolerance = 0, string nameKey = "name")
    {
        // Every layer is drawn at the first layer's extent. A tile with no layers falls back to
        // 4096.
        var result = new VectorTilePaints(tile.Layers.Count > 0 ? tile.Layers[0].Extent : 4096);
        foreach (var layer in tile.Layers)
        {
            if (!Layers.Contains(layer.Name))
            {
                continue;
            }

            // Labels are read before the paint filter, so a place feature yields a label even
            // though it is never painted.
            result.Labels.AddRange(MapLabelReader.Read(layer, nameKey));

            // Keys are looked up once per layer, because each layer has its own key table.
            var kindKey = layer.KeyIndex("kind");
            var detailKey = layer.KeyIndex("kind_detail");
            var tunnelKey = layer.KeyIndex("is_tunnel");
            foreach (var feature in layer.Features)
            {
                var kind = feature.TryGet(kindKey, out var value) ? value.Text : null;
                var detail = feature.TryGet(detailKey, out value) ? value.ToString() : null;
                // Only a true boolean marks a tunnel. An integer 1 under is_tunnel does not.
                var underground = feature.TryGet(tunnelKey, out value) && value.Kind == VectorValueKind.Boolean && value.Integer != 0;
                // A paint is dropped when the geometry does not suit it: fills take only polygons
                // and strokes only lines.
                if (PaintOf(layer.Name, kind, detail, underground, feature.Kind, zoom) is not { } paint
                    || (IsLine(paint) ? feature.Kind != VectorGeometryKind.Line : feature.Kind != VectorGeometryKind.Polygon))
                {
                    continue;
                }

                // A tolerance of 0 keeps every vertex.
                result.Add(paint, feature.Parts, tolerance);
            }
        }

        return result;
    }

    // What a feature of a layer, and the feature's own kind, value and geometry,
    // is drawn in at a zoom (null: is not drawn). A stream, ditch or drain reads
    // as a line only from z12; water otherwise as a river line or a polygon; a
    // building not below z13; region borders from z4. Protomaps v4.
    public static MapPaint? PaintOf(
        string layer, string? kind, string? detail, bool tunnel, VectorGeometryKind geometry, int zoom) => layer switch
        {
            "earth" => MapPaint.Land,
            "water" when geometry == VectorGeometryKind.Line => kind switch
            {
                "river" or "canal" => MapPaint.River,
                "stream" or "ditch" or "drain" when zoom >= 12 => MapPaint.Stream,
                _ => null,
            },
            "water" when geometry == VectorGeometryKind.Polygon => MapPaint.Water,
            "landcover" => Landscape(kind),
            "landuse" => Landscape(kind),
            "buildings" when kind == "building" && zoom >= 13 => MapPaint.Building,
            "roads" => Way(kind, detail, tunnel, zoom),
            "boundaries" => kind switch
            {
                "country" => MapPaint.CountryBorder,
                "region" when zoom >= 4 => MapPaint.RegionBorder,
                _ => null,
            },
            _ => null,
        };

    // How a paint is drawn at zoom, fractional zoom in between: its width in
    // tile pixels, interpolated between its stops, a casing either side, and
    // whether it is dashed.
    public static MapLine Line(MapPaint paint, double zoom)
    {
        // Widths hold at the end stops. A river at zoom 8 lies halfway between (7, .7) and (9, 1),
        // so it is .85 wide.
        var width = paint switch
        {
            MapPaint.River => Between(zoom, (7, .7), (9, 1), (12, 2), (15, 3), (17, 5)),
            MapPaint.Stream => Between(zoom, (12, .6), (15, 1), (17, 1.5)),
            MapPaint.Tunnel => Between(zoom, (10, .6), (15, 1), (17, 1.5)),
            MapPaint.Path => Between(zoom, (14, .6), (16, 1), (17, 1.5)),
            MapPaint.Ferry => Between(zoom, (8, .7), (13, 1), (17, 1.5)),
            MapPaint.Rail => Between(zoom, (9, .6), (12, .9), (15, 1.4), (17, 2)),
            MapPaint.RoadMinor => Between(zoom, (12, .6), (13, 1.2), (14, 2.2), (15, 3.5), (17, 8)),
            MapPaint.RoadMajor => Between(zoom, (7, .6), (10, 1.2), (12, 2), (13, 3), (15, 5.5), (17, 11)),
            MapPaint.Highway => Between(zoom, (5, .8), (8, 1.4), (11, 2.4), (13, 4), (15, 7), (17, 14)),
            MapPaint.RegionBorder => 0.8,
            _ => 1.6, // any other country border
        };

        // A casing goes under the roads, once they are broad enough to carry
        // one; all other lines carry none.
        var casing = paint is MapPaint.RoadMinor or MapPaint.RoadMajor or MapPaint.Highway
            ? width >= 1.2 ? width + 1.5 : 0
            : 0;

        // Tunnels, paths, ferries and region borders are dashed, the rest solid.
        return new(width, casing, paint is MapPaint.Tunnel or MapPaint.Path or MapPaint.Ferry or MapPaint.RegionBorder);
    }

    // A width interpolated along these stops, and not beyond either end.
    static double Between(double zoom, params ReadOnlySpan<(double Zoom, double Width)> stops)
    {
        // Stops must be in ascending zoom. A zoom at or below the first stop gets that stop's
        // width.
        if (zoom <= stops[0].Zoom)
        {
            return stops[0].Width;
        }

        for (var i = 1; i < stops.Length; i++)
        {
            if (zoom <= stops[i].Zoom)
            {
                var (z0, w0) = stops[i - 1];
                var (z1, w1) = stops[i];
                // Here zoom is above z0, because the previous stop did not return. So z1 > z0, and
                // the division never divides by zero, even with repeated stops.
                return w0 + (w1 - w0) * (zoom - z0) / (z1 - z0);
            }
        }

        // Past the last stop the width stays at its end value.
        return stops[^1].Width;
    }

    // Roads by class in a road layer; under ground, only highways, major roads
    // and rail, from z10, as tunnels; driveways, drive-throughs, parking aisles,
    // sidewalks and crossings not at all; service roads from z14; and each
    // class has the zoom it first appears at. Protomaps v4.
    static MapPaint? Way(string? kind, string? detail, bool tunnel, int zoom) => tunnel switch
    {
        true when (kind is "highway" or "major_road" or "rail") && zoom >= 10 => MapPaint.Tunnel,
        true => null,
        _ => kind switch
        {
            "highway" => MapPaint.Highway,
            "minor_road" when detail is "driveway" or "drive-through" or "parking_aisle" => null,
            "major_road" when zoom >= 7 => MapPaint.RoadMajor,
            "minor_road" when detail == "service" => zoom >= 14 ? MapPaint.RoadMinor : null,
            "minor_road" or "other" when zoom >= 12 => MapPaint.RoadMinor,
            "path" when detail is "sidewalk" or "crossing" => null,
            "path" when zoom >= 14 => MapPaint.Path,
            "rail" when detail is null or "rail" or "narrow_gauge" && zoom >= 9 => MapPaint.Rail,
            "rail" when detail is "tram" or "light_rail" or "subway" && zoom >= 13 => MapPaint.Rail,
            "ferry" when zoom >= 8 => MapPaint.Ferry,
            _ => null,
        },
    };

    // A land use, by metadata.md's LandcoverKind / LanduseKind enums, into
    // the surface under them (null: not drawn).
    static MapPaint? Landscape(string? kind) => kind switch
    {
        "farmland" or "farmyard" or "vineyard" or "orchard" or "allotments" or "plant_nursery" => MapPaint.Farmland,
        "cemetery" or "dog_park" or "wetland" or "playground" or "village_green" or "grass" or "pitch" or "heath"
            or "scrub" or "grassland" or "meadow" or "garden" or "park" or "golf_course"
            or "recreation_ground" => MapPaint.Grass,
        "forest" or "wood" => MapPaint.Forest,
        "hospital" or "military" or "airfield" or "railway" or "college" or "urban_area"
            or "commercial" or "industrial" or "university" or "aerodrome" or "retail"
            or "school" or "residential" or "kindergarten" => MapPaint.Urban,
        "scree" or "beach" or "bare_rock" or "barren" or "quarry" or "sand" => MapPaint.Sand,
        "glacier" or "ice" => MapPaint.Ice,
        _ => null,
    };
}
