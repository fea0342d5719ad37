namespace Ralnelor.Core.Model;

/// <summary>
/// The division-event types a pack's events carry in their <c>type</c> field.
/// </summary>
public static class EventTypes
{
    /// <summary>
    /// Every known event type: its wire name, the label shown for it and a short explanation.
    /// </summary>
    public static IReadOnlyList<EventTypeInfo> All { get; } =
    [
        new("established",  "Established",     "The division came into existence. From: what it was made from, if anything."),
        new("merger",       "Merger",          "Several divisions were joined. From: the ones joined; To: the result."),
        new("split",        "Split",           "A division was split up. From: the one split; To: the parts."),
        new("absorbed",     "Absorbed",        "This division was taken into another. To: the one that took it in."),
        new("annexed",      "Annexed",         "Part of a division was moved to another. From: where it came from; To: where it went."),
        new("boundary-change", "Boundary change", "The boundary moved with no change of structure (Ættir ignores it)."),
        new("transferred",  "Transferred",     "Moved to a different parent."),
        new("dissolved",    "Dissolved",       "Ceased to exist. To: its successors, if any."),
        new("renamed",      "Renamed",         "A significant change of name (Ættir reads names from the history)."),
        new("status-change","Status change",   "The administrative status changed (Ættir reads types from the history)."),
    ];

    /// <summary>
    /// Exact, case-sensitive match against the wire names: "Merger" is not known.
    /// </summary>
    public static bool IsKnown(string type) => All.Any(t => t.Id == type);
    /// <summary>
    /// An unknown type shows as its raw wire name rather than as nothing.
    /// </summary>
    public static string Label(string type) => All.FirstOrDefault(t => t.Id == type)?.Label ?? type;

    /// <summary>Does the event end the division it is listed on?</summary>
    public static bool Ends(string type) =>
        type is "absorbed" or "dissolved" or "split" or "merger" or "annexed";

    /// <summary>Does it start one?</summary>
    public static bool Starts(string type) =>
        type is "established" or "merger" or "split";
}

/// <param name="Id">The wire name: what the event's <c>type</c> field carries.</param>
/// <param name="Label">What the editor shows for it.</param>
/// <param name="Description">A short explanation of the type.</param>
public sealed record EventTypeInfo(string Id, string Label, string Description);
