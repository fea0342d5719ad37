namespace Ralnelor.Core.Editing;

/// <summary>One span drawn in the timeline. End is exclusive; a null End is a mandate that is
/// still running, drawn out to today — it never carries (0299 §6.1).</summary>
public sealed record TimelineBar(DateOnly Start, DateOnly? End, string Label, string TypeId, string? DivisionId);

/// <summary>One instant drawn above the timeline.</summary>
public sealed record TimelineMarker(DateOnly Date, string Label, string EventType);

/// <summary>One lane of the timeline — a division under its hierarchy, or a virtual lane for
/// undivided jurisdictionships (0299 §6.1, a virtual lane).</summary>
public sealed record TimelineLane(TimelineLaneKind Kind, string Label, string? DivisionId, IReadOnlyList<TimelineBar> Bars);
