/*
 * Checks VectorMapStyle. PaintOf maps a feature's layer, kind, detail, tunnel flag, geometry and
 * zoom to a MapPaint, or to null when the feature is not drawn. Line gives a paint's width, casing
 * and dashes at a zoom. Sort turns a decoded tile into geometry grouped by paint, plus labels, and
 * thins the vertices. The tiles are built with Mvt and decoded by VectorTileReader, so Sort gets
 * real decoded input.
 */
using Ralnelor.Core.Geo;
using static Ralnelor.Core.Geo.MapPaint;
using static Ralnelor.Core.Geo.VectorGeometryKind;

namespace Ralnelor.Core.Tests;

public class VectorMapStyleTests
{
    /// <summary>
    /// Paired rows bracket the zoom thresholds: ditches show as Stream from 12, buildings from 13,
    /// rail tunnels from 10, service roads from 14 and region borders from 4; parking aisles,
    /// crossings, a tunnelled minor road at 15, parking areas and cafe points are never drawn.
    /// </summary>
    [Theory]
    [InlineData("earth", null, null, false, Polygon, 0, Land)]
    [InlineData("water", "canal", null, false, Line, 0, River)]
    [InlineData("water", "ditch", null, false, Line, 11, null)]
    [InlineData("water", "ditch", null, false, Line, 12, MapPaint.Stream)]
    [InlineData("water", "lake", null, false, Polygon, 0, Water)]
    [InlineData("landuse", "orchard", null, false, Polygon, 0, Farmland)]
    [InlineData("landcover", "heath", null, false, Polygon, 0, Grass)]
    [InlineData("landcover", "wood", null, false, Polygon, 0, Forest)]
    [InlineData("landuse", "school", null, false, Polygon, 0, Urban)]
    [InlineData("landcover", "bare_rock", null, false, Polygon, 0, Sand)]
    [InlineData("landcover", "glacier", null, false, Polygon, 0, Ice)]
    [InlineData("landuse", "parking", null, false, Polygon, 0, null)]
    [InlineData("buildings", "building", null, false, Polygon, 12, null)]
    [InlineData("buildings", "building", null, false, Polygon, 13, Building)]
    [InlineData("roads", "highway", null, false, Line, 0, Highway)]
    [InlineData("roads", "rail", null, true, Line, 9, null)]
    [InlineData("roads", "rail", null, true, Line, 10, Tunnel)]
    [InlineData("roads", "minor_road", null, true, Line, 15, null)]
    [InlineData("roads", "major_road", null, false, Line, 7, RoadMajor)]
    [InlineData("roads", "minor_road", "parking_aisle", false, Line, 15, null)]
    [InlineData("roads", "minor_road", "service", false, Line, 13, null)]
    [InlineData("roads", "minor_road", "service", false, Line, 14, RoadMinor)]
    [InlineData("roads", "other", null, false, Line, 12, RoadMinor)]
    [InlineData("roads", "path", "crossing", false, Line, 16, null)]
    [InlineData("roads", "path", null, false, Line, 14, MapPaint.Path)]
    [InlineData("roads", "rail", "narrow_gauge", false, Line, 9, Rail)]
    [InlineData("roads", "rail", "subway", false, Line, 13, Rail)]
    [InlineData("roads", "ferry", null, false, Line, 8, Ferry)]
    [InlineData("boundaries", "country", null, false, Line, 0, CountryBorder)]
    [InlineData("boundaries", "region", null, false, Line, 3, null)]
    [InlineData("boundaries", "region", null, false, Line, 4, RegionBorder)]
    [InlineData("pois", "cafe", null, false, Point, 15, null)]
    public void PaintOf_FollowsTheSchemasKindsAndZooms(string layer, string? kind, string? detail, bool tunnel, VectorGeometryKind geometry, int zoom, MapPaint? paint)
        => Assert.Equal(paint, VectorMapStyle.PaintOf(layer, kind, detail, tunnel, geometry, zoom));

    /// <summary>
    /// Widths are interpolated between zoom stops and held at the first or last stop outside them;
    /// a river at 8 gives 0.85, and a casing of 0 means the line has none.
    /// </summary>
    [Theory]
    [InlineData(River, 8, 0.85, 0, false)] // between stops
    [InlineData(River, 3, 0.7, 0, false)] // before the first
    [InlineData(River, 20, 5, 0, false)] // after the last
    [InlineData(Highway, 5, 0.8, 0, false)] // too thin for a casing
    [InlineData(Highway, 13, 4, 5.5, false)]
    [InlineData(MapPaint.Path, 16, 1, 0, true)]
    [InlineData(RegionBorder, 10, 0.8, 0, true)]
    [InlineData(CountryBorder, 10, 1.6, 0, false)]
    public void Line_GivesWidthCasingAndDashesAtAZoom(MapPaint paint, double zoom, double width, double casing, bool dashed)
    {
        var line = VectorMapStyle.Line(paint, zoom);

        Assert.Equal(width, line.Width, 9);
        Assert.Equal(casing, line.Casing, 9);
        Assert.Equal(dashed, line.Dashed);
    }

    [Fact]
    public void Sort_GroupsDrawableGeometryByPaintAndCollectsLabels()
    {
        var river = Mvt.Line((0, 0), (50, 50));
        // Sort should drop the two-vertex ring, the polygon in the roads layer and everything in
        // the pois layer; the named lake point adds only a label, and earth with no kind still
        // paints Land.
        var tile = VectorTileReader.Read(Mvt.Tile(
            new Mvt.Layer("water", extent: 1024)
                .Feature(2, river, ("kind", "river"))
                .Feature(3, Mvt.Square(0, 0, 100), ("kind", "lake"))
                .Feature(3, Mvt.Path(true, [(0, 0), (5, 5)]), ("kind", "lake")) // two vertices draw nothing
                .Point(10, 10, ("kind", "lake"), ("name", "Mjøsa")),
            new Mvt.Layer("roads").Feature(3, Mvt.Square(0, 0, 10), ("kind", "highway")), // a road must be a line
            new Mvt.Layer("pois").Feature(3, Mvt.Square(0, 0, 10), ("kind", "lake"), ("name", "Nowhere")),
            new Mvt.Layer("earth").Feature(3, Mvt.Square(0, 0, 4096))));

        var paints = VectorMapStyle.Sort(tile, zoom: 10);

        // Sort reports the water layer's extent of 1024, even though the earth layer has no extent
        // of its own.
        Assert.Equal(1024, paints.Extent);
        // Paints come out in drawing order, so Land is first even though the earth layer is last
        // in the tile.
        Assert.Equal([Land, Water, River], paints.Paints);
        // Each part is a flat list of x and y values.
        Assert.Equal([[0, 0, 50, 50]], paints.Parts(River));
        Assert.Single(paints.Parts(Water));
        Assert.Empty(paints.Parts(Highway));
        // Only the lake point becomes a label; the pois feature named "Nowhere" does not.
        Assert.Equal(["Mjøsa"], paints.Labels.Select(l => l.Text));
    }

    [Fact]
    public void Sort_ThinsVerticesWithinTheToleranceAndDropsTinyRings()
    {
        // The water squares carry no kind tag and still paint as Water; the 2-unit squares are the
        // tiny rings that should be dropped.
        var tile = VectorTileReader.Read(Mvt.Tile(new Mvt.Layer("water")
            .Feature(2, Mvt.Line((0, 0), (1, 0), (2, 0), (3, 0), (10, 0), (11, 0)), ("kind", "river"))
            .Feature(3, Mvt.Square(0, 0, 2))
            .Feature(3, Mvt.Square(0, 0, 100)),
            new Mvt.Layer("landcover").Feature(3, Mvt.Square(0, 0, 2), ("kind", "wood"))));

        // With tolerance 3, (1,0) and (2,0) lie closer than 3 to (0,0) and are dropped, while
        // (3,0) at exactly 3 and the end point (11,0) stay.
        var paints = VectorMapStyle.Sort(tile, zoom: 10, tolerance: 3);

        Assert.Equal([[0, 0, 3, 0, 10, 0, 11, 0]], paints.Parts(River));
        Assert.Equal([[0, 0, 100, 0, 100, 100, 0, 100]], paints.Parts(Water));
        // PointCount counts the vertices left after thinning: four on the river and four on the
        // big ring.
        Assert.Equal(8, paints.PointCount);
        Assert.Equal([Water, River], paints.Paints); // the tiny wood left nothing to paint
    }
}
