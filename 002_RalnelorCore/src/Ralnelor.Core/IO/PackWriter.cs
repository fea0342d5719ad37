/*
 * Serialises a PlacePack to JSON through Utf8JsonWriter in a fixed key order, either indented or
 * compact. ToJson, ToBytes and WriteFile all end in Write, which passes the pack to WritePack and
 * the per-type writers below. Helpers decide when a key is left out: empty lists and empty
 * optional strings are skipped, while nullable keys are always written, as null when empty. Each
 * object ends with its Extra entries copied verbatim, so unknown fields survive a round trip.
 */
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using Ralnelor.Core.Model;

namespace Ralnelor.Core.IO;

/// <summary>
/// Writes a place pack back to disk as readable JSON, field by field. Nothing is dropped:
/// anything Ralnelor does not recognise is written out again at the end of the object it was found in.
/// </summary>
public static class PackWriter
{
    /// <summary>
    /// Both option sets use the same relaxed encoder, so indented and compact output differ only in
    /// whitespace and line breaks.
    /// </summary>
    private static readonly JsonWriterOptions Indented = new()
    {
        Indented = true,
        IndentSize = 2,
        NewLine = "\n",
        // Keep accented place names readable in the files instead of \u00E9 escapes.
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    private static readonly JsonWriterOptions Compact = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    /// <summary>
    /// Always the indented form, decoded from the UTF-8 bytes that ToBytes produces.
    /// </summary>
    public static string ToJson(PlacePack pack) => Encoding.UTF8.GetString(ToBytes(pack, indented: true));

    public static byte[] ToBytes(PlacePack pack, bool indented)
    {
        using var stream = new MemoryStream();
        // Write disposes its Utf8JsonWriter before returning, which flushes the buffered JSON into
        // the stream before ToArray reads it.
        Write(pack, stream, indented);
        return stream.ToArray();
    }

    public static void Write(PlacePack pack, Stream stream, bool indented = true)
    {
        // Disposing the writer when Write returns flushes it, but the stream itself stays open and
        // belongs to the caller.
        using var writer = new Utf8JsonWriter(stream, indented ? Indented : Compact);
        WritePack(writer, pack);
    }

    /// <summary>Writes through a temporary file so a crash cannot leave a half-written pack.</summary>
    public static void WriteFile(PlacePack pack, string path)
    {
        var directory = Path.GetDirectoryName(Path.GetFullPath(path))!;
        Directory.CreateDirectory(directory);
        // The temporary file sits in the target directory, so for pack.json it is
        // .pack.json.saving beside it.
        var temporary = Path.Combine(directory, "." + Path.GetFileName(path) + ".saving");
        // The stream is closed at the end of this statement, before the move, so the file is
        // complete and no longer held open when it replaces the target.
        using (var stream = File.Create(temporary))
            Write(pack, stream, indented: true);
        // An existing pack is replaced here; a failed write throws before this line and leaves the
        // old file untouched, though the temporary file may remain.
        File.Move(temporary, path, overwrite: true);
    }

    // ---- structure ----------------------------------------------------------------

    private static void WritePack(Utf8JsonWriter w, PlacePack pack)
    {
        w.WriteStartObject();
        Optional(w, "$schema", pack.SchemaRef);
        w.WriteString("id", pack.Id);
        w.WriteString("country", pack.Country);
        w.WriteString("version", pack.Version);
        Optional(w, "schemaVersion", pack.SchemaVersion);
        Optional(w, "description", pack.Description);
        Optional(w, "attribution", pack.Attribution);
        Items(w, "alternativeNames", pack.AlternativeNames, WriteName);

        // A null list omits the key, but a present one is written even when empty, unlike the
        // Items lists, which vanish when empty.
        if (pack.DivisionTypes is { } types)
        {
            w.WritePropertyName("divisionTypes");
            w.WriteStartArray();
            foreach (var t in types) WriteType(w, t);
            w.WriteEndArray();
        }

        Items(w, "coverage", pack.Coverage, WriteCoverage);
        Items(w, "unions", pack.Unions, WriteUnion);
        WriteCoordinates(w, pack.Coordinates);
        Optional(w, "geometryRef", pack.GeometryRef);
        WriteGeometry(w, pack.Geometry);
        Optional(w, "flagRef", pack.FlagRef);
        Optional(w, "coatOfArmsRef", pack.CoatOfArmsRef);

        // The divisions key is always written, as an empty array when the pack has none.
        w.WritePropertyName("divisions");
        w.WriteStartArray();
        foreach (var division in pack.Divisions) WriteDivision(w, division);
        w.WriteEndArray();

        // Unrecognised properties follow every known key, so they always close the object.
        Extra(w, pack.Extra);
        w.WriteEndObject();
    }

    private static void WriteDivision(Utf8JsonWriter w, Division d)
    {
        w.WriteStartObject();
        w.WriteString("id", d.Id);
        w.WriteString("name", d.Name);
        w.WriteString("type", d.Type);
        // These three keys appear on every division, so a division without a parent writes
        // parentId as null.
        Nullable(w, "parentId", d.ParentId);
        Nullable(w, "startDate", d.StartDate);
        Nullable(w, "endDate", d.EndDate);
        Items(w, "history", d.History, WriteRecord);
        Items(w, "events", d.Events, WriteEvent);
        Items(w, "alternativeNames", d.AlternativeNames, WriteName);
        Optional(w, "notes", d.Notes);
        WriteCoordinates(w, d.Coordinates);
        Optional(w, "geometryRef", d.GeometryRef);
        WriteGeometry(w, d.Geometry);
        Extra(w, d.Extra);
        w.WriteEndObject();
    }

    private static void WriteRecord(Utf8JsonWriter w, TemporalRecord r)
    {
        w.WriteStartObject();
        w.WriteString("startDate", r.StartDate);
        Nullable(w, "endDate", r.EndDate);
        w.WriteString("name", r.Name);
        w.WriteString("type", r.Type);
        // The parent key is written exactly when it was given.
        if (r.HasParentId) Nullable(w, "parentId", r.ParentId);
        Strings(w, "within", r.Within);
        Optional(w, "notes", r.Notes);
        Extra(w, r.Extra);
        w.WriteEndObject();
    }

    private static void WriteEvent(Utf8JsonWriter w, DivisionEvent e)
    {
        w.WriteStartObject();
        w.WriteString("date", e.Date);
        w.WriteString("type", e.Type);
        Strings(w, "fromIds", e.FromIds);
        Strings(w, "toIds", e.ToIds);
        Optional(w, "notes", e.Notes);
        Extra(w, e.Extra);
        w.WriteEndObject();
    }

    private static void WriteName(Utf8JsonWriter w, AlternativeName n)
    {
        w.WriteStartObject();
        w.WriteString("name", n.Name);
        Optional(w, "language", n.Language);
        Optional(w, "notes", n.Notes);
        Extra(w, n.Extra);
        w.WriteEndObject();
    }

    private static void WriteType(Utf8JsonWriter w, DivisionTypeEntry t)
    {
        w.WriteStartObject();
        w.WriteString("id", t.Id);
        w.WriteString("label", t.Label);
        Optional(w, "english", t.English);
        // The level is always written, including 0.
        w.WriteNumber("level", t.Level);
        if (t.Historical) w.WriteBoolean("historical", true);   // false is the default
        Optional(w, "hierarchy", t.Hierarchy);
        Strings(w, "words", t.Words);
        if (t.Shown is { } shown) w.WriteBoolean("shown", shown);   // written only when set
        Extra(w, t.Extra);
        w.WriteEndObject();
    }

    private static void WriteCoverage(Utf8JsonWriter w, CoverageEntry c)
    {
        w.WriteStartObject();
        w.WriteString("type", c.Type);
        w.WriteString("completeFrom", c.CompleteFrom);
        Extra(w, c.Extra);
        w.WriteEndObject();
    }

    private static void WriteUnion(Utf8JsonWriter w, UnionEntry u)
    {
        w.WriteStartObject();
        // The with key is written even when there are no partners, giving an empty array.
        w.WritePropertyName("with");
        w.WriteStartArray();
        foreach (var partner in u.With) w.WriteStringValue(partner);
        w.WriteEndArray();
        w.WriteString("startDate", u.StartDate);
        Nullable(w, "endDate", u.EndDate);
        Extra(w, u.Extra);
        w.WriteEndObject();
    }

    // ---- small pieces -------------------------------------------------------------

    private static void WriteCoordinates(Utf8JsonWriter w, Coordinates? c)
    {
        if (c is null) return;
        w.WritePropertyName("coordinates");
        w.WriteStartObject();
        w.WriteNumber("lat", c.Lat);
        w.WriteNumber("lng", c.Lng);
        w.WriteEndObject();
    }

    private static void WriteGeometry(Utf8JsonWriter w, JsonElement? geometry)
    {
        // The stored geometry element is copied as it is, with no check of its contents.
        if (geometry is not { } g) return;
        w.WritePropertyName("geometry");
        g.WriteTo(w);
    }

    /// <summary>
    /// An empty list writes nothing, not even the key; otherwise the key is followed by one array
    /// entry per item through the given writer.
    /// </summary>
    private static void Items<T>(Utf8JsonWriter w, string name, List<T> items, Action<Utf8JsonWriter, T> write)
    {
        if (items.Count == 0) return;
        w.WritePropertyName(name);
        w.WriteStartArray();
        foreach (var item in items) write(w, item);
        w.WriteEndArray();
    }

    private static void Strings(Utf8JsonWriter w, string name, List<string> values)
    {
        if (values.Count == 0) return;
        w.WritePropertyName(name);
        w.WriteStartArray();
        foreach (var value in values) w.WriteStringValue(value);
        w.WriteEndArray();
    }

    // Empty values are omitted rather than written as "".
    private static void Optional(Utf8JsonWriter w, string name, string? value)
    {
        if (!string.IsNullOrEmpty(value)) w.WriteString(name, value);
    }

    // Nullable-valued keys are always written; null and the empty string both become null.
    private static void Nullable(Utf8JsonWriter w, string name, string? value)
    {
        if (string.IsNullOrEmpty(value)) w.WriteNull(name);
        else w.WriteString(name, value);
    }

    /// <summary>
    /// Each stored name and JsonElement is copied raw, in the order ExtraProperties enumerates
    /// them, after the object's known keys.
    /// </summary>
    private static void Extra(Utf8JsonWriter w, ExtraProperties extra)
    {
        foreach (var (name, value) in extra) { w.WritePropertyName(name); value.WriteTo(w); }
    }
}
