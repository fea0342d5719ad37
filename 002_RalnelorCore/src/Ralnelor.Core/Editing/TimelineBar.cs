namespace Ralnelor.Core.Editing;

/// <summary>One span drawn in the timeline. End is its last day; a null End is a span that is
/// still running, drawn out to today.</summary>
public sealed record TimelineBar(DateOnly Start, DateOnly? End, string Label, string TypeId, string? DivisionId);

/// <summary>One instant drawn above the timeline.</summary>
public sealed record TimelineMarker(DateOnly Date, string Label, string EventType);

/// <summary>One lane of the timeline — the division itself, a parent, or one that came before
/// or after it.</summary>
public sealed record TimelineLane(TimelineLaneKind Kind, string Label, string? DivisionId, IReadOnlyList<TimelineBar> Bars);
