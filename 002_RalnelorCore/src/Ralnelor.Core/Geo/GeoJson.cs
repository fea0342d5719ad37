/*
 * Reads and writes GeoJSON using System.Text.Json alone. GeometryOf unwraps a Feature or
 * FeatureCollection down to one geometry, merging several collection members into a
 * GeometryCollection made by Build; ReadFile parses a file leniently and hands its root to
 * GeometryOf. Lines walks a geometry through Collect and Line into (longitude, latitude) runs,
 * which PointCount sums and Bounds folds into a box. FeatureCollection wraps a geometry with its
 * id and name as indented text.
 */
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using Ralnelor.Core.Model;

namespace Ralnelor.Core.Geo;

/// <summary>
/// Shapes in packs are ordinary GeoJSON: a Feature, a FeatureCollection or a bare geometry.
/// Ralnelor reads whatever it is handed.
/// </summary>
public static class GeoJson
{
    /// <summary>The geometry in a GeoJSON value, whatever wrapper it arrived in.</summary>
    public static JsonElement? GeometryOf(JsonElement root)
    {
        // Anything that is not an object with a string type yields null, so arrays, primitives and
        // untyped objects stop here.
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("type", out var type)
            || type.ValueKind != JsonValueKind.String) return null;
        switch (type.GetString())
        {
            case "Feature":
                // The geometry is cloned because it belongs to the caller's document, which may be
                // disposed after this returns.
                return root.TryGetProperty("geometry", out var g) && g.ValueKind == JsonValueKind.Object
                    ? g.Clone() : null;
            case "FeatureCollection":
                if (!root.TryGetProperty("features", out var features) || features.ValueKind != JsonValueKind.Array)
                    return null;
                // Features whose geometry is missing, null or not an object are dropped silently:
                // three features with one null geometry yield a two-member GeometryCollection.
                var geometries = features.EnumerateArray()
                    .Select(f => f.TryGetProperty("geometry", out var x) && x.ValueKind == JsonValueKind.Object
                        ? x : (JsonElement?)null)
                    .Where(x => x.HasValue)
                    .Select(x => x.Value)
                    .ToList();
                if (geometries.Count == 0) return null;
                if (geometries.Count == 1) return geometries[0].Clone();
                // Several shapes: keep them together as one GeometryCollection.
                return Build(w =>
                {
                    w.WriteStartObject();
                    w.WriteString("type", "GeometryCollection");
                    w.WritePropertyName("geometries");
                    w.WriteStartArray();
                    foreach (var geometry in geometries) geometry.WriteTo(w);
                    w.WriteEndArray();
                    w.WriteEndObject();
                });
            default:
                // Any other type, a bare geometry included, passes through as a copy without a
                // check that the type is a known GeoJSON one.
                return root.Clone();
        }
    }

    public static JsonElement? ReadFile(string path)
    {
        using var stream = File.OpenRead(path);
        // Trailing commas and comments are tolerated. A missing file or malformed JSON throws;
        // null comes back only when GeometryOf finds no geometry.
        using var document = JsonDocument.Parse(stream, new JsonDocumentOptions
        {
            AllowTrailingCommas = true,
            CommentHandling = JsonCommentHandling.Skip
        });
        return GeometryOf(document.RootElement);
    }

    /// <summary>The geometry wrapped as a feature, with the id and name carried along, ready to write out.</summary>
    public static string FeatureCollection(JsonElement geometry, string id, string name)
    {
        // Relaxed escaping keeps names such as Län or Città readable instead of turning them into
        // escape sequences.
        var options = new JsonWriterOptions
        {
            Indented = true,
            IndentSize = 2,
            NewLine = "\n",
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        };
        using var stream = new MemoryStream();
        // The writer is disposed, and so flushed, before ToArray reads the stream; reading inside
        // this block could miss buffered bytes.
        using (var w = new Utf8JsonWriter(stream, options))
        {
            w.WriteStartObject();
            w.WriteString("type", "FeatureCollection");
            w.WritePropertyName("features");
            w.WriteStartArray();
            w.WriteStartObject();
            w.WriteString("type", "Feature");
            w.WritePropertyName("properties");
            w.WriteStartObject();
            w.WriteString("id", id);
            w.WriteString("name", name);
            w.WriteEndObject();
            w.WritePropertyName("geometry");
            geometry.WriteTo(w);
            w.WriteEndObject();
            w.WriteEndArray();
            w.WriteEndObject();
        }
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    /// <summary>
    /// Every coordinate run in a geometry, ring by ring, as (longitude, latitude).
    /// </summary>
    public static List<List<(double lng, double lat)>> Lines(JsonElement geometry)
    {
        var lines = new List<List<(double, double)>>();
        Collect(geometry, lines);
        return lines;
    }

    /// <summary>
    /// Counts every position, so a closed ring's repeated first point counts twice, and positions
    /// that Line skipped are not counted.
    /// </summary>
    public static int PointCount(JsonElement geometry) => Lines(geometry).Sum(l => l.Count);

    public static (double west, double south, double east, double north)? Bounds(
        IEnumerable<List<(double lng, double lat)>> lines, Coordinates? point = null)
    {
        double west = double.MaxValue, south = double.MaxValue, east = double.MinValue, north = double.MinValue;
        var any = false;
        void Add(double lng, double lat)
        {
            any = true;
            west = Math.Min(west, lng); south = Math.Min(south, lat);
            east = Math.Max(east, lng); north = Math.Max(north, lat);
        }
        // The optional point widens the box along with the lines. A line from (10, 59) to (11, 60)
        // plus the point (12, 58) gives west 10, south 58, east 12 and north 60; with no positions
        // at all, the result is null.
        foreach (var (lng, lat) in lines.SelectMany(l => l).Concat(
            point is null ? [] : [(point.Lng, point.Lat)]))
        {
            Add(lng, lat);
        }
        return any ? (west, south, east, north) : null;
    }

    private static void Collect(JsonElement g, List<List<(double, double)>> lines)
    {
        if (g.ValueKind != JsonValueKind.Object || !g.TryGetProperty("type", out var type)) return;
        var kind = type.GetString();
        // Members are walked recursively, so nested collections flatten into one list.
        if (kind == "GeometryCollection")
        {
            if (g.TryGetProperty("geometries", out var inner) && inner.ValueKind == JsonValueKind.Array)
                foreach (var child in inner.EnumerateArray()) Collect(child, lines);
            return;
        }
        if (!g.TryGetProperty("coordinates", out var c) || c.ValueKind != JsonValueKind.Array) return;
        // Point and MultiPoint add nothing here, so a point-only geometry gives no lines and no
        // bounds.
        switch (kind)
        {
            case "LineString": lines.Add(Line(c)); break;
            // Each polygon ring, outer or hole, becomes its own run, and the rings are not told
            // apart.
            case "Polygon": case "MultiLineString":
                lines.AddRange(c.EnumerateArray().Select(Line)); break;
            case "MultiPolygon":
                foreach (var polygon in c.EnumerateArray())
                    lines.AddRange(polygon.EnumerateArray().Select(Line));
                break;
        }
    }

    private static List<(double, double)> Line(JsonElement points)
    {
        var line = new List<(double, double)>();
        if (points.ValueKind != JsonValueKind.Array) return line;
        foreach (var point in points.EnumerateArray())
        {
            // Positions with fewer than two numbers are skipped, and extra values such as altitude
            // are ignored.
            if (point.ValueKind == JsonValueKind.Array && point.GetArrayLength() >= 2
                && point[0].ValueKind == JsonValueKind.Number && point[1].ValueKind == JsonValueKind.Number)
                line.Add((point[0].GetDouble(), point[1].GetDouble()));
        }
        return line;
    }

    /// <summary>
    /// Writes JSON into memory and parses it back, so that a hand-built value becomes a JsonElement
    /// that is independent of any live document.
    /// </summary>
    private static JsonElement Build(Action<Utf8JsonWriter> write)
    {
        using var stream = new MemoryStream();
        using (var w = new Utf8JsonWriter(stream)) write(w);
        using var doc = JsonDocument.Parse(stream.ToArray());
        return doc.RootElement.Clone();   // the document is disposed on return
    }
}
