using Ralnelor.Core.Model;

namespace Ralnelor.Core.Editing;

/// <summary>
/// Bulk edits to a <see cref="Model.PlacePack"/> that keep its references consistent.
/// </summary>
public static class PackEdits
{
    /// <summary>Everything in <paramref name="pack"/> that names division <paramref name="id"/>.</summary>
    public static IReadOnlyList<DivisionReference> ReferencesTo(PlacePack pack, string id)
    {
        var refs = new List<DivisionReference>();
        foreach (var d in pack.Divisions)
        {
            if (d.ParentId == id) refs.Add(new DivisionReference(d, ReferenceKind.Parent, "parent"));
            foreach (var rec in d.History)
            {
                if (rec.HasParentId && rec.ParentId == id)
                    refs.Add(new DivisionReference(d, ReferenceKind.PeriodParent, $"parent {IsoDate.Span(rec.StartDate, rec.EndDate)}"));
                if (rec.Within.Contains(id))
                    refs.Add(new DivisionReference(d, ReferenceKind.Within, $"within {IsoDate.Span(rec.StartDate, rec.EndDate)}"));
            }
            foreach (var ev in d.Events)
            {
                if (ev.FromIds.Contains(id))
                    refs.Add(new DivisionReference(d, ReferenceKind.EventFrom, $"{EventTypes.Label(ev.Type).ToLowerInvariant()} {ev.Date} (from)"));
                if (ev.ToIds.Contains(id))
                    refs.Add(new DivisionReference(d, ReferenceKind.EventTo, $"{EventTypes.Label(ev.Type).ToLowerInvariant()} {ev.Date} (to)"));
            }
        }
        return refs;
    }

    /// <summary>
    /// Rename a division id across the pack, returning how many references changed.
    /// </summary>
    public static int RenameDivision(PlacePack pack, Division division, string newId)
    {
        // The division's own Id changes last and isn't counted. References are renamed even when
        // another division still carries the old id.
        var oldId = division.Id;
        // Same id: nothing is touched and 0 is returned.
        if (oldId == newId) return 0;
        var changed = 0;
        foreach (var d in pack.Divisions)
        {
            // The loop includes the renamed division itself, so a self-reference is renamed too.
            if (d.ParentId == oldId) { d.ParentId = newId; changed++; }
            foreach (var rec in d.History)
            {
                if (rec.HasParentId && rec.ParentId == oldId) { rec.ParentId = newId; changed++; }
                // Every occurrence counts separately, so a duplicated id in one list adds 2.
                changed += Replace(rec.Within, oldId, newId);
            }
            foreach (var ev in d.Events)
                changed += Replace(ev.FromIds, oldId, newId) + Replace(ev.ToIds, oldId, newId);
        }
        division.Id = newId;
        return changed;
    }

    /// <summary>
    /// Remove a division, optionally clearing the links that point at it.
    /// Links are kept while another division still carries the same id.
    /// </summary>
    public static void DeleteDivision(PlacePack pack, Division division, bool removeReferences)
    {
        // Removed first, so the check below sees only the remaining divisions.
        pack.Divisions.Remove(division);
        if (!removeReferences) return;

        var id = division.Id;
        // Another division with the same id still answers these links, so they are all kept.
        if (pack.Divisions.Any(d => d.Id == id)) return;
        foreach (var d in pack.Divisions)
        {
            if (d.ParentId == id) d.ParentId = null;
            foreach (var rec in d.History)
            {
                if (rec.HasParentId && rec.ParentId == id) rec.ParentId = null;
                rec.Within.RemoveAll(w => w == id);
            }
            foreach (var ev in d.Events)
            {
                ev.FromIds.RemoveAll(x => x == id);
                ev.ToIds.RemoveAll(x => x == id);
            }
        }
    }

    /// <summary>
    /// Fill the metadata from the history: name and type from the latest period, start from the earliest,
    /// end from the latest end (none while a period is open), parent from the latest period that sets one.
    /// </summary>
    public static bool SyncFromHistory(Division d)
    {
        if (d.History.Count == 0) return false;
        // Ordinal order of ISO strings is date order ("1917-12-06" before "1920"). OrderBy is
        // stable, so equal starts keep their history order.
        var records = d.History.OrderBy(r => r.StartDate, StringComparer.Ordinal).ToList();
        var latest = records[^1];
        // An empty or missing earliest start keeps the current StartDate.
        var startDate = records[0].StartDate is { Length: > 0 } s ? s : d.StartDate;
        // Any period with an empty or missing end means the division is still open, so there is no
        // end.
        var endDate = records.Any(r => string.IsNullOrEmpty(r.EndDate)) ? null : records.Select(r => r.EndDate).Max(StringComparer.Ordinal);
        var parentId = d.ParentId;
        // Walk back from the latest period. If none sets a parent, the current ParentId stays.
        for (var i = records.Count - 1; i >= 0; i--)
        {
            if (!records[i].HasParentId) continue;
            parentId = records[i].ParentId;
            break;
        }
        // Compared before assigning, so the result says whether anything actually changed.
        var changed = d.Name != latest.Name || d.Type != latest.Type ||
                      d.StartDate != startDate || d.EndDate != endDate || d.ParentId != parentId;
        d.Name = latest.Name;
        d.Type = latest.Type;
        d.StartDate = startDate;
        d.EndDate = endDate;
        d.ParentId = parentId;
        return changed;
    }

    /// <summary>Whether the metadata still matches its own history (so re-deriving it would change nothing).</summary>
    public static bool MatchesHistory(Division d)
    {
        if (d.History.Count == 0) return true;
        // A copy, so the real division is never written. History is shared, but SyncFromHistory
        // only reads it.
        var probe = new Division { Name = d.Name, Type = d.Type, StartDate = d.StartDate, EndDate = d.EndDate, ParentId = d.ParentId, History = d.History };
        return !SyncFromHistory(probe);
    }

    /// <summary>Sort the periods and events by their ISO date. Returns whether anything moved.</summary>
    public static bool SortByDate(Division d)
    {
        // Stable sort: equal dates keep their order, so a second call reports no move.
        var records = d.History.OrderBy(r => r.StartDate, StringComparer.Ordinal).ToList();
        var events = d.Events.OrderBy(e => e.Date, StringComparer.Ordinal).ToList();
        var changed = !records.SequenceEqual(d.History) || !events.SequenceEqual(d.Events);
        d.History = records;
        d.Events = events;
        return changed;
    }

    /// <summary>A new division with a unique, readable id — and, when it starts somewhere, its creation on record.</summary>
    public static Division NewDivision(PlacePack pack, IReadOnlyList<DivisionTypeEntry> types,
                                       string name, string typeId, string? parentId, string? startDate)
    {
        // Null when typeId isn't listed; the id then falls back to typeId itself.
        var type = types.FirstOrDefault(t => t.Id == typeId);
        var id = Slug.Unique(Slug.DivisionId(pack.Id, type, typeId, name),
                             x => pack.Divisions.Any(d => d.Id == x));
        // An empty start is stored as null. Without a start there is no history or event.
        var d = new Division { Id = id, Name = name, Type = typeId, ParentId = parentId, StartDate = string.IsNullOrEmpty(startDate) ? null : startDate };
        if (!string.IsNullOrEmpty(startDate))
        {
            // HasParentId is set only when a parent was given.
            d.History.Add(new TemporalRecord { StartDate = startDate!, Name = name, Type = typeId, ParentId = parentId, HasParentId = parentId != null });
            d.Events.Add(new DivisionEvent { Date = startDate!, Type = "established" });
        }
        return d;
    }

    /// <summary>A stub division for an id that something references but the pack doesn't define.</summary>
    public static Division CreateMissing(PlacePack pack, IReadOnlyList<DivisionTypeEntry> types, string id)
    {
        // Pack id "Finland" gives prefix "finland-", so "finland-county-turku" leaves tail
        // "county-turku".
        var prefix = Slug.Make(pack.Id) + '-';
        var tail = id.StartsWith(prefix, StringComparison.Ordinal) ? id[prefix.Length..] : id;
        // With no matching designator, the type stays empty and the whole tail becomes the name.
        var type = "";
        var remainder = tail;
        // Longest type designator first — otherwise a "county" would read "county-turku" as a county named "turku".
        foreach (var (key, t) in types.SelectMany(entry => new[] { Slug.Make(entry.English), Slug.Make(entry.Label), Slug.Make(entry.Id) }
                                                      .Where(k => k.Length > 0)
                                                      .Distinct()
                                                      .Select(k => (k, entry)))
                                      .OrderByDescending(p => p.k.Length))
        {
            // The key must be followed by '-', so a tail that is just "county" has no name part
            // and no type.
            if (!tail.StartsWith(key + '-', StringComparison.Ordinal)) continue;
            type = t.Id;
            remainder = tail[(key.Length + 1)..];
            break;
        }
        // RemoveEmptyEntries keeps w non-empty, so w[0] is valid. "turku" becomes "Turku", and
        // "new-york" becomes "New York".
        var name = string.Join(' ', remainder.Split('-', StringSplitOptions.RemoveEmptyEntries)
                                             .Select(w => char.ToUpperInvariant(w[0]) + w[1..]));
        var stub = new Division { Id = id, Name = name, Type = type };
        pack.Divisions.Add(stub);
        return stub;
    }

    /// <summary>
    /// Give <paramref name="other"/> its event for the change <paramref name="source"/> names in
    /// <paramref name="sourceEvent"/>: a "merger" or "established" for a successor, an "absorbed", "annexed",
    /// "boundary-change" or "split" for a predecessor.
    /// </summary>
    public static void AddCounterpart(Division source, DivisionEvent sourceEvent, Division other, bool otherIsSuccessor)
    {
        if (otherIsSuccessor)
        {
            // A starting event on the same date takes the source into its FromIds instead of
            // gaining a second event.
            var existing = other.Events.FirstOrDefault(e => e.Date == sourceEvent.Date && EventTypes.Starts(e.Type));
            if (existing != null) { AddOnce(existing.FromIds, source.Id); return; }
            // A source absorbed into, or merged into, the successor is a merger there. Anything
            // else established it.
            var type = sourceEvent.Type is "absorbed" or "merger" ? "merger" : "established";
            other.Events.Add(new DivisionEvent { Date = sourceEvent.Date, Type = type, FromIds = [source.Id] });
        }
        else
        {
            var existing = other.Events.FirstOrDefault(e => e.Date == sourceEvent.Date && EventTypes.Ends(e.Type));
            if (existing != null) { AddOnce(existing.ToIds, source.Id); return; }
            // Mirror of the source's type. Anything unlisted reads as the predecessor having
            // split.
            var type = sourceEvent.Type switch { "merger" => "absorbed", "annexed" => "annexed", "boundary-change" => "boundary-change", _ => "split" };
            other.Events.Add(new DivisionEvent { Date = sourceEvent.Date, Type = type, ToIds = [source.Id] });
        }
        // Only reached when an event was added. This also reorders other's history.
        SortByDate(other);
    }

    /// <summary>Chain of parents above <paramref name="division"/>, nearest first.</summary>
    public static IEnumerable<string> Ancestors(IReadOnlyDictionary<string, Division> byId, Division division)
    {
        // The division's own id is seeded, so a cycle back to it, or any repeated id, ends the
        // walk.
        var seen = new HashSet<string> { division.Id };
        var current = division.ParentId;
        while (!string.IsNullOrEmpty(current) && seen.Add(current!))
        {
            yield return current!;
            // A parent id absent from byId is still yielded, and then the chain stops.
            current = byId.TryGetValue(current!, out var p) ? p.ParentId : null;
        }
    }

    /// <summary>Divisions by id, first occurrence kept when one is duplicated.</summary>
    public static Dictionary<string, Division> Index(PlacePack pack)
    {
        var byId = new Dictionary<string, Division>(pack.Divisions.Count, StringComparer.Ordinal);
        // TryAdd ignores later duplicates.
        foreach (var d in pack.Divisions) byId.TryAdd(d.Id, d);
        return byId;
    }

    private static void AddOnce(List<string> ids, string id) { if (!ids.Contains(id)) ids.Add(id); }
    private static int Replace(List<string> ids, string oldId, string newId)
    {
        var n = 0;
        for (var i = 0; i < ids.Count; i++) if (ids[i] == oldId) { ids[i] = newId; n++; }
        return n;
    }
}
