/*
 * Turns pack JSON into a PlacePack model, failing loudly with PackFormatException instead of
 * guessing. The stream is parsed once into a JsonDocument, then the root object's members are
 * walked in file order, each known key going to a small reader (divisions, history records,
 * events, names, types, coverage, unions, coordinates). Those readers share the kind-checking
 * helpers String, Bool, Int, Number, Object and List, which throw with a slash path to the
 * offending value. Keys the model doesn't know are cloned into the owning object's Extra list in
 * file order, so they aren't lost on read.
 */
using System.Text.Json;
using Ralnelor.Core.Model;

namespace Ralnelor.Core.IO;

/// <summary>Reads a place pack from its JSON, checking the shape strictly so a broken save shows up rather than passing as a pack.</summary>
public static class PackReader
{
    // Checks parse leniently (comments and trailing commas allowed); the shape is checked below.
    private static readonly JsonDocumentOptions Options = new()
        { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true, MaxDepth = 256 };

    /// <summary>
    /// The stream is disposed once Read returns, because the parse has finished by then. A missing
    /// or locked file surfaces as the IOException or UnauthorizedAccessException that File.OpenRead
    /// throws, not as a PackFormatException.
    /// </summary>
    public static PlacePack ReadFile(string path)
    {
        using var stream = File.OpenRead(path);
        return Read(stream);
    }

    public static PlacePack Read(Stream stream)
    {
        JsonDocument doc;
        try
        {
            // Any JsonException is rewrapped, including one for nesting deeper than the MaxDepth
            // of 256, so callers have one exception type for a bad file.
            doc = JsonDocument.Parse(stream, Options);
        }
        catch (JsonException ex)
        {
            throw new PackFormatException("The file is not valid JSON: " + ex.Message, ex);
        }
        // The document is disposed after reading, so any JsonElement the model keeps past this
        // point must be a Clone(), as Geometry and every Extra entry are.
        using (doc)
            return Read(doc.RootElement);
    }

    /// <summary>Whether a JSON file is a place pack (it's an object with a <c>divisions</c> list) — a quick look, not the full check.</summary>
    public static bool LooksLikePack(JsonElement root) =>
        root.ValueKind == JsonValueKind.Object && root.TryGetProperty("divisions", out var d)
        && d.ValueKind == JsonValueKind.Array;

    private static PlacePack Read(JsonElement root)
    {
        // Checked before any member is read, so a file without a divisions array gets this message
        // rather than an error from some unrelated key.
        if (!LooksLikePack(root))
            throw new PackFormatException("The file is not a place pack: it has no list of divisions.");

        // These override the model's own defaults: a file with no schemaVersion reads as null
        // rather than the model default, and a file with no version reads as "" rather than the
        // model default.
        var pack = new PlacePack { SchemaVersion = null, Version = "" }; // version is required; a missing one reads as empty
        foreach (var p in root.EnumerateObject())
        {
            // The base of every error path; a bad date in the first history record of the fourth
            // division reports as "/divisions/3/history/0/startDate".
            var at = "/" + p.Name;
            switch (p.Name)
            {
                case "$schema": pack.SchemaRef = String(p.Value, at); break;
                case "id": pack.Id = String(p.Value, at) ?? ""; break;
                case "country": pack.Country = String(p.Value, at) ?? ""; break;
                case "version": pack.Version = String(p.Value, at) ?? ""; break; // required; absence reads as ""
                case "schemaVersion": pack.SchemaVersion = String(p.Value, at); break;
                case "description": pack.Description = String(p.Value, at); break;
                case "attribution": pack.Attribution = String(p.Value, at); break;
                case "alternativeNames": pack.AlternativeNames = List(p.Value, at, ReadName); break;
                case "divisionTypes":
                    // Null is checked here because List would turn it into an empty list; this way
                    // an explicit null and an absent key both leave DivisionTypes null, while []
                    // gives an empty list.
                    pack.DivisionTypes = p.Value.ValueKind == JsonValueKind.Null ? null : List(p.Value, at, ReadType);
                    break;
                case "coverage": pack.Coverage = List(p.Value, at, ReadCoverage); break;
                case "unions": pack.Unions = List(p.Value, at, ReadUnion); break;
                case "coordinates": pack.Coordinates = ReadCoordinates(p.Value, at); break;
                case "geometryRef": pack.GeometryRef = String(p.Value, at); break;
                case "geometry": pack.Geometry = Geometry(p.Value); break;
                case "flagRef": pack.FlagRef = String(p.Value, at); break;
                case "coatOfArmsRef": pack.CoatOfArmsRef = String(p.Value, at); break;
                case "divisions": pack.Divisions = List(p.Value, at, ReadDivision); break;
                // Unknown members are cloned because the document is disposed when reading ends.
                default: pack.Extra.Add(new KeyValuePair<string, JsonElement>(p.Name, p.Value.Clone())); break;
            }
        }
        return pack;
    }

    /// <summary>
    /// Each array item must be an object, or Object throws; keys that are absent simply leave the
    /// new Division's own values in place.
    /// </summary>
    private static Division ReadDivision(JsonElement e, string at)
    {
        var d = new Division();
        foreach (var p in Object(e, at).EnumerateObject())
        {
            var property = at + "/" + p.Name;
            switch (p.Name)
            {
                case "id": d.Id = String(p.Value, property) ?? ""; break;
                case "name": d.Name = String(p.Value, property) ?? ""; break;
                case "type": d.Type = String(p.Value, property) ?? ""; break; // required; absence reads as ""
                case "parentId": d.ParentId = String(p.Value, property); break;
                case "startDate": d.StartDate = String(p.Value, property); break;
                case "endDate": d.EndDate = String(p.Value, property); break;
                case "history": d.History = List(p.Value, property, ReadRecord); break;
                case "events": d.Events = List(p.Value, property, ReadEvent); break;
                case "alternativeNames": d.AlternativeNames = List(p.Value, property, ReadName); break;
                case "notes": d.Notes = String(p.Value, property); break;
                case "coordinates": d.Coordinates = ReadCoordinates(p.Value, property); break;
                case "geometryRef": d.GeometryRef = String(p.Value, property); break;
                case "geometry": d.Geometry = Geometry(p.Value); break;
                default: d.Extra.Add(new KeyValuePair<string, JsonElement>(p.Name, p.Value.Clone())); break;
            }
        }
        return d;
    }

    private static TemporalRecord ReadRecord(JsonElement e, string at)
    {
        var r = new TemporalRecord();
        foreach (var p in Object(e, at).EnumerateObject())
        {
            var property = at + "/" + p.Name;
            switch (p.Name)
            {
                case "startDate": r.StartDate = String(p.Value, property) ?? ""; break;
                case "endDate": r.EndDate = String(p.Value, property); break;
                case "name": r.Name = String(p.Value, property) ?? ""; break;
                case "type": r.Type = String(p.Value, property) ?? ""; break;
                // HasParentId is set even when the value is null, so "parentId": null stays
                // distinguishable from a record with no parentId key at all.
                case "parentId": r.ParentId = String(p.Value, property); r.HasParentId = true; break;
                case "within": r.Within = Strings(p.Value, property); break;
                case "notes": r.Notes = String(p.Value, property); break;
                default: r.Extra.Add(new KeyValuePair<string, JsonElement>(p.Name, p.Value.Clone())); break;
            }
        }
        return r;
    }

    private static DivisionEvent ReadEvent(JsonElement e, string at)
    {
        var ev = new DivisionEvent();
        foreach (var p in Object(e, at).EnumerateObject())
        {
            var property = at + "/" + p.Name;
            switch (p.Name)
            {
                case "date": ev.Date = String(p.Value, property) ?? ""; break;
                case "type": ev.Type = String(p.Value, property) ?? ""; break;
                case "fromIds": ev.FromIds = Strings(p.Value, property); break;
                case "toIds": ev.ToIds = Strings(p.Value, property); break;
                case "notes": ev.Notes = String(p.Value, property); break;
                default: ev.Extra.Add(new KeyValuePair<string, JsonElement>(p.Name, p.Value.Clone())); break;
            }
        }
        return ev;
    }

    private static AlternativeName ReadName(JsonElement e, string at)
    {
        var n = new AlternativeName();
        foreach (var p in Object(e, at).EnumerateObject())
        {
            var property = at + "/" + p.Name;
            switch (p.Name)
            {
                case "name": n.Name = String(p.Value, property) ?? ""; break;
                case "language": n.Language = String(p.Value, property); break;
                case "notes": n.Notes = String(p.Value, property); break;
                default: n.Extra.Add(new KeyValuePair<string, JsonElement>(p.Name, p.Value.Clone())); break;
            }
        }
        return n;
    }

    private static DivisionTypeEntry ReadType(JsonElement e, string at)
    {
        var t = new DivisionTypeEntry();
        foreach (var p in Object(e, at).EnumerateObject())
        {
            var property = at + "/" + p.Name;
            switch (p.Name)
            {
                case "id": t.Id = String(p.Value, property) ?? ""; break;
                case "label": t.Label = String(p.Value, property) ?? ""; break;
                case "english": t.English = String(p.Value, property); break;
                // Level rejects fractions and out-of-range numbers, as Int shows.
                case "level": t.Level = Int(p.Value, property); break;
                // A null historical reads as false, while a null shown below stays null.
                case "historical": t.Historical = Bool(p.Value, property) ?? false; break;
                case "hierarchy": t.Hierarchy = String(p.Value, property); break;
                case "words": t.Words = Strings(p.Value, property); break;
                case "shown": t.Shown = Bool(p.Value, property); break;
                default: t.Extra.Add(new KeyValuePair<string, JsonElement>(p.Name, p.Value.Clone())); break;
            }
        }
        return t;
    }

    private static CoverageEntry ReadCoverage(JsonElement e, string at)
    {
        var c = new CoverageEntry();
        foreach (var p in Object(e, at).EnumerateObject())
        {
            var property = at + "/" + p.Name;
            switch (p.Name)
            {
                case "type": c.Type = String(p.Value, property) ?? ""; break;
                case "completeFrom": c.CompleteFrom = String(p.Value, property) ?? ""; break;
                default: c.Extra.Add(new KeyValuePair<string, JsonElement>(p.Name, p.Value.Clone())); break;
            }
        }
        return c;
    }

    private static UnionEntry ReadUnion(JsonElement e, string at)
    {
        var u = new UnionEntry();
        foreach (var p in Object(e, at).EnumerateObject())
        {
            var property = at + "/" + p.Name;
            switch (p.Name)
            {
                case "with": u.With = Strings(p.Value, property); break;
                case "startDate": u.StartDate = String(p.Value, property) ?? ""; break;
                case "endDate": u.EndDate = String(p.Value, property); break;
                default: u.Extra.Add(new KeyValuePair<string, JsonElement>(p.Name, p.Value.Clone())); break;
            }
        }
        return u;
    }

    /// <summary>
    /// Null coordinates read as null; any object must carry both lat and lng as numbers, and any
    /// other members of it are not read.
    /// </summary>
    private static Coordinates? ReadCoordinates(JsonElement e, string at)
    {
        if (e.ValueKind == JsonValueKind.Null) return null;
        // Called only for its kind check; the returned element is the same one already in hand.
        Object(e, at);
        if (!e.TryGetProperty("lat", out var lat) || !e.TryGetProperty("lng", out var lng))
            throw new PackFormatException(at + ": coordinates need both lat and lng.");
        return new Coordinates(Number(lat, at + "/lat"), Number(lng, at + "/lng"));
    }

    /// <summary>
    /// Geometry is cloned as it stands, whatever its kind, with no check of its GeoJSON shape; only
    /// null is turned into an absent value.
    /// </summary>
    private static JsonElement? Geometry(JsonElement e) => e.ValueKind == JsonValueKind.Null ? null : e.Clone();

    private static JsonElement Object(JsonElement e, string at)
    {
        if (e.ValueKind != JsonValueKind.Object) throw new PackFormatException(at + ": expected an object, found " + Kind(e) + ".");
        return e;
    }

    /// <summary>
    /// Generic list reader used by every array key; read gets each item with its index appended to
    /// the path, such as "/unions/2".
    /// </summary>
    private static List<T> List<T>(JsonElement e, string at, Func<JsonElement, string, T> read)
    {
        // A null list reads as empty, so list properties other than divisionTypes never end up
        // null.
        if (e.ValueKind == JsonValueKind.Null) return new List<T>();
        if (e.ValueKind != JsonValueKind.Array) throw new PackFormatException(at + ": expected a list, found " + Kind(e) + ".");
        var result = new List<T>(e.GetArrayLength());
        var i = 0;
        foreach (var item in e.EnumerateArray()) result.Add(read(item, at + "/" + i++));
        return result;
    }

    /// <summary>
    /// A null inside a string list becomes "", keeping the list the same length as the JSON array.
    /// </summary>
    private static List<string> Strings(JsonElement e, string at) =>
        List(e, at, (item, path) => String(item, path) ?? "");

    /// <summary>
    /// Null stays null here; callers that need a non-null value add ?? "" themselves, which is how
    /// a required field absent or null reads as empty text.
    /// </summary>
    private static string? String(JsonElement e, string at) => e.ValueKind switch
    {
        JsonValueKind.String => e.GetString(),
        JsonValueKind.Null => null,
        _ => throw new PackFormatException(at + ": expected text, found " + Kind(e) + "."),
    };

    private static bool? Bool(JsonElement e, string at) => e.ValueKind switch
    {
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        JsonValueKind.Null => null,
        _ => throw new PackFormatException(at + ": expected true or false, found " + Kind(e) + "."),
    };

    /// <summary>
    /// Only a JSON number is accepted; a numeric string such as "55.6" is rejected.
    /// </summary>
    private static double Number(JsonElement e, string at)
    {
        if (e.ValueKind != JsonValueKind.Number) throw new PackFormatException(at + ": expected a number, found " + Kind(e) + ".");
        return e.GetDouble();
    }

    /// <summary>A whole number that fits in 32 bits.</summary>
    private static int Int(JsonElement e, string at)
    {
        // TryGetInt32 fails for 2.5 or 3000000000, so both throw, with the raw text in the
        // message, e.g. "/divisionTypes/0/level: expected a whole number, found a number 2.5."; a
        // string "2" reports as found text "2".
        if (e.ValueKind == JsonValueKind.Number && e.TryGetInt32(out var n)) return n;
        throw new PackFormatException(
            $"{at}: expected a whole number, found {Kind(e)} {e.GetRawText()}.");
    }

    /// <summary>
    /// Describes a value's kind for error messages; "nothing" covers only the undefined kind, which
    /// a parsed document doesn't hand these readers for a present member.
    /// </summary>
    private static string Kind(JsonElement e) => e.ValueKind switch
    {
        JsonValueKind.Object => "an object",
        JsonValueKind.Array => "a list",
        JsonValueKind.String => "text",
        JsonValueKind.Number => "a number",
        JsonValueKind.True or JsonValueKind.False => "true/false",
        JsonValueKind.Null => "null",
        _ => "nothing",
    };
}

/// <summary>Thrown when a file is not a pack or misrepresents what the tools understand of one.</summary>
public sealed class PackFormatException : Exception
{
    /// <summary>
    /// The inner exception carries the JsonException when the cause was a parse failure; shape
    /// errors have none.
    /// </summary>
    public PackFormatException(string message, Exception? inner = null) : base(message, inner) { }
}
