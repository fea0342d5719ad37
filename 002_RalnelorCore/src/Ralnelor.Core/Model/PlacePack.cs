using System.Text.Json;

namespace Ralnelor.Core.Model;

/// <summary>
/// One country's place pack: the country's historical division structure, with every key of
/// its file.
/// </summary>
public sealed class PlacePack
{
    /// <summary>JSON Schema the file declares (<c>$schema</c>), may be null/empty.</summary>
    public string? SchemaRef { get; set; }

    /// <summary>Stable pack identifier (usually the country code); may be blank.</summary>
    public string Id { get; set; } = "";

    /// <summary>ISO 3166-1 alpha-2 code of the country this pack adds.</summary>
    public string Country { get; set; } = "";

    /// <summary>Pack revision in semver form (canonically <c>0.1.0</c>).</summary>
    public string Version { get; set; } = "0.1.0";

    /// <summary>The pack schema version (<c>x.y</c>) the file declares; schema 1 packs declared none at all.</summary>
    public string? SchemaVersion { get; set; } = "3.0";

    /// <summary>
    /// Plain optional texts; null when the file lacks them.
    /// </summary>
    public string? Description { get; set; }
    public string? Attribution { get; set; }

    /// <summary>Country-wide alternative names.</summary>
    public List<AlternativeName> AlternativeNames { get; set; } = new();

    /// <summary>What each pack division type means; empty when the key is present but empty.</summary>
    public List<DivisionTypeEntry>? DivisionTypes { get; set; }

    /// <summary>What the pack's divisions cover.</summary>
    public List<CoverageEntry> Coverage { get; set; } = new();

    /// <summary>Unions of divisions among themselves.</summary>
    public List<UnionEntry> Unions { get; set; } = new();

    /// <summary>
    /// Null when the key is absent or null; otherwise lat and lng are both present.
    /// </summary>
    public Coordinates? Coordinates { get; set; }

    /// <summary>Path to geometry kept outside the pack, relative to it.</summary>
    public string? GeometryRef { get; set; }

    /// <summary>Geometry the pack embeds: a GeoJSON object for a <c>Feature</c> or <c>FeatureCollection</c>; absent as <c>null</c>.</summary>
    public JsonElement? Geometry { get; set; }

    /// <summary>Reference to an SVG for the country's flag; may be null/empty.</summary>
    public string? FlagRef { get; set; }

    /// <summary>Reference to an SVG for the country's coat of arms; may be null/empty.</summary>
    public string? CoatOfArmsRef { get; set; }

    /// <summary>
    /// PackReader replaces the defaults above: a missing version reads as "" and a missing
    /// schemaVersion as null. Those defaults therefore hold only for packs made in code.
    /// </summary>
    public List<Division> Divisions { get; set; } = new();

    /// <summary>
    /// Unknown top-level keys, kept in file order so they can be carried through unchanged.
    /// </summary>
    public ExtraProperties Extra { get; } = new();
}

/// <summary>
/// Order-preserving passthrough of members this library doesn't model.
/// </summary>
public sealed class ExtraProperties : List<KeyValuePair<string, JsonElement>>
{
    public ExtraProperties Clone()
    {
        var copy = new ExtraProperties();
        // A shallow copy: the pairs are copied, but each JsonElement still refers to the same
        // underlying document.
        copy.AddRange(this);
        return copy;
    }
}
