using System.Text.Json;
using System.Text.Json.Nodes;

namespace Ralnelor.Core.Model;

/// <summary>
/// One division of a pack. Name, Type, ParentId, StartDate and EndDate summarise History. The
/// "summary" rule reports them when they disagree with it, and its fix rewrites them from History.
/// </summary>
public sealed class Division {
  public string Id { get; set; } = "";
  public string Name { get; set; } = "";
  /// <summary>Resolved against DivisionTypes.</summary>
  public string Type { get; set; } = "";
  public string? ParentId { get; set; }
  public string? StartDate { get; set; }
  public string? EndDate { get; set; }
  public string? Notes { get; set; }
  public Coordinates? Coordinates { get; set; }

  /// <summary>
  /// The id of a geometry defined elsewhere in the pack, for editors that draw boundaries. Mutually
  /// exclusive with Geometry.
  /// </summary>
  public string? GeometryRef { get; set; }

  /// <summary>
  /// An inline GeoJSON geometry (a Polygon or MultiPolygon object), for editors that draw
  /// boundaries. Mutually exclusive with GeometryRef.
  /// </summary>
  public JsonElement? Geometry { get; set; }

  /// <summary>
  /// Members this version of the app does not understand, kept exactly as found so a newer edit
  /// survives a round trip through an older app.
  /// </summary>
  public ExtraProperties Extra { get; } = [];

  public List<TemporalRecord> History { get; set; } = [];
  public List<DivisionEvent> Events { get; set; } = [];
  public List<AlternativeName> AlternativeNames { get; set; } = [];
  /// <summary>
  /// Only a null end date counts as current. Any string, even one that fails the date check, makes
  /// this false.
  /// </summary>
  public bool IsCurrent => EndDate is null;
}

/// <summary>
/// One dated version of a division: its name, type, parent and what it lay within.
/// </summary>
public sealed class TemporalRecord {
  /// <summary>
  /// Written yyyy-MM-dd and required by the "dates" rule. Periods are ordered by ordinal string
  /// comparison, which matches date order only in that format.
  /// </summary>
  public string StartDate { get; set; } = "";
  // null means still current.
  public string? EndDate { get; set; }
  public string Name { get; set; } = "";
  /// <summary>Resolved against DivisionTypes.</summary>
  public string Type { get; set; } = "";
  /// <summary>
  /// Ids of divisions this version lay within. Each one is checked as a reference.
  /// </summary>
  public List<string> Within { get; set; } = [];
  /// <summary>
  /// The parent this version of the division declared. HasParentId tells a declared parent, "" included,
  /// from none at all.
  /// </summary>
  public string? ParentId { get; set; }
  /// <summary>True when the pack declared a parent for this record, "" included. Set by the loader.</summary>
  public bool HasParentId { get; set; }
  public string? Notes { get; set; }

  /// <summary>Unknown members, kept verbatim. See Division.Extra.</summary>
  public ExtraProperties Extra { get; } = [];
}

public sealed class DivisionEvent {
  public string Date { get; set; } = "";
  /// <summary>
  /// Validation requires a known event type. An "established" event must fall on a day some period,
  /// or the summary, starts.
  /// </summary>
  public string Type { get; set; } = "established";
  /// <summary>
  /// Predecessors. An entry is either a local id or a "CC:&lt;id&gt;" link to another country's
  /// pack. A division listed here should list this one in its ToIds.
  /// </summary>
  public List<string> FromIds { get; set; } = [];
  /// <summary>
  /// Successors. A division listed here should list this one in its FromIds.
  /// </summary>
  public List<string> ToIds { get; set; } = [];
  public string? Notes { get; set; }

  /// <summary>Unknown members, kept verbatim. See Division.Extra.</summary>
  public ExtraProperties Extra { get; } = [];
}

public sealed class AlternativeName {
  public string Name { get; set; } = "";
  public string? Language { get; set; }
  public string? Notes { get; set; }

  /// <summary>Unknown members, kept verbatim. See Division.Extra.</summary>
  public ExtraProperties Extra { get; } = [];
}

/// <summary>
/// The bounds are inclusive, so (90, -180) is valid and (90.1, 0) is not. NaN fails every
/// comparison, so it is never valid.
/// </summary>
public sealed record Coordinates(double Lat, double Lng) {
  public bool IsValid => Lat is >= -90 and <= 90 && Lng is >= -180 and <= 180;
}

/// <summary>One pack's coverage row: from when it holds every division of a type.</summary>
public sealed class CoverageEntry {
  public string Type { get; set; } = "";
  /// <summary>
  /// A required yyyy-MM-dd date. Type must be a known type id, or the "type-list" rule reports it.
  /// </summary>
  public string CompleteFrom { get; set; } = "";

  /// <summary>Unknown members, kept verbatim. See Division.Extra.</summary>
  public ExtraProperties Extra { get; } = [];
}

public sealed class UnionEntry {
  public List<string> With { get; set; } = [];
  public string StartDate { get; set; } = "";
  // null end date = the union still exists
  public string? EndDate { get; set; }

  /// <summary>Unknown members, kept verbatim. See Division.Extra.</summary>
  public ExtraProperties Extra { get; } = [];
}

/// <summary>
/// One DivisionTypes row. Ids are the stable names divisions carry; labels are what a screen shows.
/// </summary>
public sealed class DivisionTypeEntry {
  public string Id { get; set; } = "";
  public string Label { get; set; } = "";
  /// <summary>
  /// A pack entry that gives no level gets 1.
  /// </summary>
  public int Level { get; set; } = 1;
  // English is advisory only: a screen may show it next to the label. null or empty means none.
  public string? English { get; set; }
  public bool Historical { get; set; }
  // Tier/order vocabulary (e.g. "Principality", "Empire").
  public string? Hierarchy { get; set; }
  /// <summary>
  /// Clone copies this list, so an entry carried forward can change its words without touching the
  /// source.
  /// </summary>
  public List<string> Words { get; set; } = [];
  // true = shown by default; false = hidden by default (never deleted). Null means the pack gave no value.
  public bool? Shown { get; set; }

  /// <summary>
  /// Members this version of the app does not understand — the per-entry case of Division.Extra.
  /// </summary>
  public ExtraProperties Extra { get; set; } = new();

  /// <summary>A copy, extra members included — an entry carried forward must not share a column object.</summary>
  public DivisionTypeEntry Clone() => new() {
    Id = Id, Label = Label, English = English, Level = Level, Historical = Historical, Hierarchy = Hierarchy,
    Words = [.. Words], Shown = Shown, Extra = Extra.Clone(),
  };

  /// <summary>"Label (English)", or the label alone when there is no distinct English.</summary>
  public string DisplayName => !string.IsNullOrEmpty(English) && English != Label
    ? Label + " (" + English + ")"
    : Label;
}
