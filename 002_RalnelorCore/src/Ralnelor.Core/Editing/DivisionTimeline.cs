using Ralnelor.Core.Model;

namespace Ralnelor.Core.Editing;

/// <summary>
/// Everything the stepped relationship timeline needs to be drawn: the lanes, the event
/// markers and the date range they cover.
/// </summary>
public sealed record TimelineModel
{
    /// <summary>The bands: the division itself, then its parents, predecessors and successors.</summary>
    public IReadOnlyList<TimelineLane> Lanes { get; }
    /// <summary>Vertical ticks across the chart, one per dated event of the division.</summary>
    public IReadOnlyList<TimelineMarker> Markers { get; }
    /// <summary>Left edge of the visible time range.</summary>
    public DateOnly From { get; }
    /// <summary>Right edge of the visible time range.</summary>
    public DateOnly To { get; }

    /// <summary>Creates a model with the lanes and markers given, over the date range given.</summary>
    public TimelineModel(
        IReadOnlyList<TimelineLane> lanes,
        IReadOnlyList<TimelineMarker> markers,
        DateOnly from,
        DateOnly to)
    {
        Lanes = lanes;
        Markers = markers;
        From = from;
        To = to;
    }

    /// <summary>A model with nothing on it.</summary>
    public static TimelineModel Empty { get; } = new(
        Array.Empty<TimelineLane>(),
        Array.Empty<TimelineMarker>(),
        DateOnly.FromDateTime(DateTime.Today),
        DateOnly.FromDateTime(DateTime.Today));
}

/// <summary>
/// Builds the data behind the stepped relationship timeline for a division, walking the
/// parent/history chain (what it sat within) and the event edges (what it previously was /
/// became).
/// </summary>
public static class DivisionTimeline
{
    /// <summary>
    /// Builds the timeline for <paramref name="division"/> from its own parent/history chain
    /// and the events connecting it to other divisions.
    /// </summary>
    public static TimelineModel Build(
        PlacePack pack,
        Division division,
        IReadOnlyDictionary<string, Division> byId,
        DateOnly today)
    {
        // The division's own lane always comes first, even when nothing else is found.
        var lanes = new List<TimelineLane>
        {
            new(TimelineLaneKind.Self, division.Name, division.Id, Bars(division)),
        };

        var parentBars = new List<TimelineBar>();
        // With no history, the division's ParentId is used. With history, the parent is picked up
        // record by record.
        string? parentId = division.History.Count == 0 ? division.ParentId : null;
        // Start dates are ordered as strings. For ISO dates of the same shape, ordinal order is
        // date order.
        foreach (TemporalRecord r in division.History.OrderBy(r => r.StartDate, StringComparer.Ordinal))
        {
            // A record that names a parent sets it for itself and for later records that name
            // none. Only the earliest record falls back to the division's ParentId.
            if (r.HasParentId)
            {
                parentId = r.ParentId;
            }
            else if (parentId is null && ReferenceEquals(r, division.History.OrderBy(x => x.StartDate, StringComparer.Ordinal).First()))
            {
                parentId = division.ParentId;
            }

            // A record with no parent known yet gives no bar.
            if (parentId is null)
            {
                continue;
            }

            // A record whose start cannot be parsed is skipped. A missing or unparseable end
            // leaves the bar open.
            if (IsoDate.Parse(r.StartDate) is not { } start)
            {
                continue;
            }

            // An id missing from byId is shown as the raw id, with no type.
            string label = byId.TryGetValue(parentId, out Division? p) ? p.Name : parentId;
            parentBars.Add(new TimelineBar(
                start,
                IsoDate.Parse(r.EndDate),
                label,
                p?.Type,
                parentId));
        }

        // With no history, one bar covers the division's own span under its ParentId.
        if (division.History.Count == 0 && parentId is not null && IsoDate.Parse(division.StartDate) is { } pStart)
        {
            string plabel = byId.TryGetValue(parentId, out Division? pp) ? pp.Name : parentId;
            parentBars.Add(new TimelineBar(
                pStart,
                IsoDate.Parse(division.EndDate),
                plabel,
                pp?.Type,
                parentId));
        }

        if (parentBars.Count > 0)
        {
            // Touching bars for the same parent are joined before the lane is added.
            lanes.Add(new TimelineLane(TimelineLaneKind.Parent, "Within", null, Merge(parentBars)));
        }

        var before = new List<string>();
        var after = new List<string>();
        foreach (DivisionEvent e in division.Events)
        {
            before.AddRange(e.FromIds);
            after.AddRange(e.ToIds);
        }

        foreach (Division other in pack.Divisions)
        {
            if (ReferenceEquals(other, division))
            {
                continue;
            }

            foreach (DivisionEvent e in other.Events)
            {
                if (e.ToIds.Contains(division.Id))
                {
                    before.Add(other.Id);
                }

                if (e.FromIds.Contains(division.Id))
                {
                    after.Add(other.Id);
                }
            }
        }

        // Ids missing from byId are dropped. A division that is both before and after appears only
        // once, as Before, and the division itself is never listed.
        foreach (string id in before.Distinct().Where(id => id != division.Id))
        {
            if (byId.TryGetValue(id, out Division? d))
            {
                lanes.Add(new TimelineLane(TimelineLaneKind.Before, d.Name, d.Id, Bars(d)));
            }
        }

        foreach (string id in after.Distinct().Where(id => id != division.Id && !before.Contains(id)))
        {
            if (byId.TryGetValue(id, out Division? d))
            {
                lanes.Add(new TimelineLane(TimelineLaneKind.After, d.Name, d.Id, Bars(d)));
            }
        }

        // Only events with a parseable date become markers, ordered by date.
        List<TimelineMarker> markers = division.Events
            .Select(e => IsoDate.Parse(e.Date) is { } d
                ? new TimelineMarker(d, EventTypes.Label(e.Type), e.Type)
                : null)
            .OfType<TimelineMarker>()
            .OrderBy(m => m.Date)
            .ToList();

        // Open bars count as running to today, so the range reaches today.
        List<DateOnly> datesInRange = lanes
            .SelectMany(l => l.Bars)
            .SelectMany(b => new[] { b.Start, b.End ?? today })
            .Concat(markers.Select(m => m.Date))
            .ToList();

        // With no dates at all, the range is today to today.
        if (datesInRange.Count == 0)
        {
            return new TimelineModel(lanes, markers, today, today);
        }

        return new TimelineModel(lanes, markers, datesInRange.Min(), datesInRange.Max());
    }

    private static List<TimelineBar> Bars(Division d)
    {
        var bars = new List<TimelineBar>();
        foreach (TemporalRecord r in d.History.OrderBy(r => r.StartDate, StringComparer.Ordinal))
        {
            if (IsoDate.Parse(r.StartDate) is { } s)
            {
                bars.Add(new TimelineBar(
                    s,
                    IsoDate.Parse(r.EndDate),
                    r.Name,
                    r.Type,
                    d.Id));
            }
        }

        // Used only when no history record has a parseable start.
        if (bars.Count == 0 && IsoDate.Parse(d.StartDate) is { } start)
        {
            bars.Add(new TimelineBar(start, IsoDate.Parse(d.EndDate), d.Name, d.Type, d.Id));
        }

        return bars;
    }

    /// <summary>
    /// Joins neighbouring bars for the same division where one ends the day before the next starts.
    /// For example, 1900-01-01 to 1949-12-31 followed by 1950-01-01 to 1970-12-31 becomes
    /// 1900-01-01 to 1970-12-31. Only bars next to each other in list order join. A gap, an overlap
    /// or an open end keeps the bars separate.
    /// </summary>
    private static List<TimelineBar> Merge(List<TimelineBar> bars)
    {
        var merged = new List<TimelineBar>();
        foreach (TimelineBar b in bars)
        {
            if (merged.Count > 0 && merged[^1] is { } prev && prev.DivisionId == b.DivisionId
                && prev.End is { } prevEnd
                && prevEnd.AddDays(1) == b.Start)
            {
                merged[^1] = prev with { End = b.End };
                continue;
            }

            merged.Add(b);
        }

        return merged;
    }
}
