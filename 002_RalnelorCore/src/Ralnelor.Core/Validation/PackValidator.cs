/*
 * Validates one place pack against the fixed table of named rules and returns every finding as a
 * ValidationIssue carrying the rule id, a severity, a message, the division id (null for
 * pack-level findings) and sometimes a fix. Validate builds a Run that indexes the divisions by id
 * and gathers the known type ids, then Check walks the pack details, the ids, each division with
 * its history and events, and last the parent chains. Every finding goes through Add, which drops
 * disabled rules and takes the rule's default severity unless the caller overrides it. Fixes are
 * delegates that look their divisions up again by id in the pack they are handed.
 */
using System.Text.RegularExpressions;

namespace Ralnelor.Core.Validation;

using Catalog;
using Editing;
using Model;

/// <summary>
/// Checks a pack by rules. Each rule has an id, a severity and a description; a rule
/// can be switched off by name. One warning for most things would hide the error
/// we need, so findings say which rule raised them and whether it matters.
/// </summary>
public static partial class PackValidator
{
    /// <summary>
    /// Add looks up each finding's default severity here, so every rule id passed to Add must have
    /// an entry, or Rule throws. Severity is only a default: some checks pass their own, such as an
    /// unknown event type reported as an error under the warning rule "events".
    /// </summary>
    public static IReadOnlyList<ValidationRule> Rules { get; } =
    [
        new("pack", "Pack details", "The pack has a two-letter country code, a country name and a version like 1.0.0.", Severity.Error),
        new("ids", "Division ids", "Every division has an id, and no two share one.", Severity.Error),
        new("required", "Names and types", "Every division and period has a name and a type.", Severity.Error),
        new("dates", "Date format", "Dates are written yyyy-MM-dd and are real days.", Severity.Error),
        new("references", "References", "Parents, within lists and event links name divisions that exist. Events may name a division of another country's pack beside this one, as SE:<id>.", Severity.Error),
        new("parent-loop", "Parent loops", "No division is its own ancestor.", Severity.Error),
        new("types", "Known types", "Divisions and periods use types the pack (or its overlay, or the country defaults) defines.", Severity.Error),
        new("periods", "History periods", "Periods end after they start, do not overlap and are in order.", Severity.Error),
        new("summary", "Summary matches history", "A division's name, type, parent and lifespan agree with its history.", Severity.Warning),
        new("events", "Event types and dates", "Events have a known type, and a division is established when it starts.", Severity.Warning),
        new("coordinates", "Coordinates", "Latitude is -90 to 90 and longitude -180 to 180.", Severity.Error),
        new("languages", "Language tags", "Other names have language tags like nb, se or smj.", Severity.Warning),
        new("type-list", "Type list", "The pack's own types have ids and labels, once each; coverage names known types.", Severity.Error),
        new("text", "Damaged text", "No text holds the replacement character (�) left by a wrong encoding.", Severity.Warning),
        new("event-links", "Linked events", "When an event names another division, that division has an event naming this one back.", Severity.Hint),
    ];

    /// <summary>
    /// Compares ids with ordinal equality. First throws InvalidOperationException when no rule has
    /// the id, so an unknown id fails loudly rather than yielding a null rule.
    /// </summary>
    public static ValidationRule Rule(string id) => Rules.First(r => r.Id == id);

    /// <param name="typeSource">Where the pack's types come from — the pack's
    /// own list, an overlay's override, or the country defaults. A type missing
    /// from it is an error in packs that list their types, and a warning where
    /// nothing says which types a country has.</param>
    public static List<ValidationIssue> Validate(
        PlacePack pack, IReadOnlyList<DivisionTypeEntry> types, TypeSource typeSource,
        IReadOnlySet<string>? disabled = null,
        IReadOnlyDictionary<string, Dictionary<string, Division>>? otherPacks = null)
    {
        // Null optional arguments become empty collections, so the run never has to test them for
        // null. An empty disabled set keeps every rule on, and an empty map of other packs makes
        // every cross-country event link a hint that it was not checked.
        var run = new Run(pack, types, typeSource, disabled ?? new HashSet<string>(),
            otherPacks ?? new Dictionary<string, Dictionary<string, Division>>());
        // A Run is used for one pass only: Issues fills up during Check and is returned as it
        // stands.
        run.Check();
        return run.Issues;
    }

    /// <summary>One validation of one pack.</summary>
    private sealed class Run(
        PlacePack pack, IReadOnlyList<DivisionTypeEntry> types,
        TypeSource typeSource, IReadOnlySet<string> disabled,
        IReadOnlyDictionary<string, Dictionary<string, Division>> otherPacks)
    {
        /// <summary>
        /// Issues appear in the order the checks run, not grouped by rule or severity.
        /// </summary>
        public List<ValidationIssue> Issues { get; } = [];

        // The run's inputs, for parameters that do not change mid-run.
        private readonly PlacePack _pack = pack;
        private readonly IReadOnlyList<DivisionTypeEntry> _types = types;
        private readonly TypeSource _typeSource = typeSource;
        private readonly IReadOnlySet<string> _disabled = disabled;
        private readonly IReadOnlyDictionary<string, Dictionary<string, Division>> _otherPacks = otherPacks;
        /// <summary>
        /// Used by Reference to resolve local ids and by CheckLoops to follow parent chains.
        /// </summary>
        private readonly Dictionary<string, Division> _byId = PackEdits.Index(pack);
        /// <summary>
        /// An empty set here makes CheckType accept any type, but the coverage check in CheckPack
        /// has no such exemption and reports every coverage entry when the set is empty.
        /// </summary>
        private readonly HashSet<string> _typeIds = types.Select(t => t.Id).ToHashSet(StringComparer.Ordinal);

        public void Check()
        {
            // Pack-level checks come first, then ids, then each division in pack order, then
            // loops. The order only shapes the order of Issues, since no check reads another's
            // results.
            CheckPack();
            CheckIds();
            foreach (var division in _pack.Divisions)
            {
                CheckDivision(division);
            }
            CheckLoops();
        }

        private void Add(string rule, string message, string? divisionId, IssueFix? fix = null, Severity? severity = null)
        {
            // The disabled test comes before the rule lookup, so a disabled rule costs nothing
            // beyond the check that found it.
            if (_disabled.Contains(rule))
            {
                return;
            }
            Issues.Add(new ValidationIssue(rule, severity ?? PackValidator.Rule(rule).Severity, message, divisionId, fix));
        }

        private void CheckPack()
        {
            // The pattern needs exactly two ASCII capitals: "NO" passes, while "no" and "NOR"
            // fail.
            if (!CountryCode().IsMatch(_pack.Id))
            {
                Add("pack", "The pack's id should be a two-letter country code in capitals (ISO 3166-1), like NO.", null);
            }
            if (string.IsNullOrWhiteSpace(_pack.Country))
            {
                Add("pack", "The pack has no country name.", null);
            }
            // Three dot-separated digit runs: "1.0.0" and "10.2.33" pass, "1.0" and "1.0.0-beta"
            // fail.
            if (!SemVer().IsMatch(_pack.Version))
            {
                Add("pack", $"The version \"{_pack.Version}\" should be three numbers like 1.0.0.", null);
            }
            // The schema version is optional and is only checked when present, as two numbers like
            // "2.1".
            if (_pack.SchemaVersion is { } schema && !SchemaVersion().IsMatch(schema))
            {
                Add("pack", $"The schema version \"{schema}\" should be two numbers like 2.1.", null);
            }
            // Null coordinates match no pattern and pass, so only coordinates that are present and
            // out of range are reported.
            if (_pack.Coordinates is { IsValid: false })
            {
                Add("coordinates", "The pack's coordinates are outside the range of latitude and longitude.", null);
            }
            CheckNames(_pack.AlternativeNames, null);
            Text(_pack.Description, null, "description");
            foreach (var union in _pack.Unions)
            {
                // A union must have a start date, while its end may be empty.
                Date(union.StartDate, null, "a union's start", required: true);
                Date(union.EndDate, null, "a union's end", required: false);
            }
            // Own type list: ids and labels, no repeats. Which types a division
            // may use is checked where the string is met.
            if (_pack.DivisionTypes is { } own)
            {
                // Ids are grouped with ordinal equality. An id listed three times gives one issue
                // saying it is defined 3 times, not one per copy.
                foreach (var dup in own.GroupBy(t => t.Id).Where(g => g.Count() > 1))
                {
                    Add("type-list", $"The type id \"{dup.Key}\" is defined {dup.Count()} times.", null);
                }
                foreach (var entry in own.Where(t => string.IsNullOrWhiteSpace(t.Id) || string.IsNullOrWhiteSpace(t.Label)))
                {
                    // The message names the first thing missing: an entry with id "county" and no
                    // label gives "A type has no label (county).", and an entry with no id gives
                    // "A type has no id."
                    Add("type-list", "A type has no " + (string.IsNullOrWhiteSpace(entry.Id) ? "id" : "label")
                        + (entry.Id.Length > 0 ? $" ({entry.Id})" : "") + ".", null);
                }
            }
            foreach (var cov in _pack.Coverage)
            {
                // Coverage dates are required. The type is checked against the merged type list
                // the run was given, not only the pack's own list.
                Date(cov.CompleteFrom, null, $"the coverage of {cov.Type}", required: true);
                if (!_typeIds.Contains(cov.Type))
                {
                    Add("type-list", $"Coverage is given for \"{cov.Type}\", which is not a known type.", null);
                }
            }
        }

        private void CheckIds()
        {
            // Empty ids are kept out of the grouping so that divisions without ids are not also
            // reported as sharing the id "". The next loop reports those one by one.
            foreach (var group in _pack.Divisions.Where(d => d.Id.Length > 0).GroupBy(d => d.Id).Where(g => g.Count() > 1))
            {
                Add("ids", $"{group.Count()} divisions share the id \"{group.Key}\".", group.Key);
            }
            foreach (var division in _pack.Divisions.Where(d => string.IsNullOrWhiteSpace(d.Id)))
            {
                // The division's own blank id is passed as divisionId, so such an issue cannot
                // point to one division by id, and the message names the division instead.
                Add("ids", $"The division \"{division.Name}\" has no id.", division.Id);
            }
        }

        private void CheckDivision(Division d)
        {
            var id = d.Id;
            if (string.IsNullOrWhiteSpace(d.Name))
            {
                Add("required", "The division has no name.", id);
            }
            // The type is only checked against the known types when it is present, so a missing
            // type gives one issue and not two.
            if (string.IsNullOrWhiteSpace(d.Type))
            {
                Add("required", "The division has no type.", id);
            }
            else
            {
                CheckType(d.Type, id, "");
            }

            Date(d.StartDate, id, "the start", required: false);
            Date(d.EndDate, id, "the end", required: false);
            // Because valid dates are zero-padded yyyy-MM-dd, ordinal string order is date order:
            // "1837-12-31" sorts before "1838-01-01". Both dates must be valid, and a division
            // that starts and ends on the same day passes.
            if (IsoDate.IsValid(d.StartDate) && IsoDate.IsValid(d.EndDate) && string.CompareOrdinal(d.EndDate, d.StartDate) < 0)
            {
                Add("periods", $"The division ends ({d.EndDate}) before it starts ({d.StartDate}).", id);
            }
            // Reference returns nothing and reports nothing for an empty parent, so a division
            // with no parent is treated as top-level.
            Reference(d.ParentId, id, "Its parent");

            Text(d.Name, id, "name");
            Text(d.Notes, id, "notes");
            CheckNames(d.AlternativeNames, id);
            if (d.Coordinates is { IsValid: false })
            {
                Add("coordinates", "Its coordinates are outside the range of latitude and longitude.", id);
            }
            CheckHistory(d);
            CheckEvents(d);
        }

        private void CheckHistory(Division d)
        {
            var id = d.Id;

            foreach (var r in d.History)
            {
                // The span is only used to name the period in messages.
                var span = IsoDate.Span(r.StartDate, r.EndDate);
                if (string.IsNullOrWhiteSpace(r.Name))
                {
                    Add("required", $"The period {span} has no name.", id);
                }
                if (string.IsNullOrWhiteSpace(r.Type))
                {
                    Add("required", $"The period {span} has no type.", id);
                }
                else
                {
                    CheckType(r.Type, id, $" in the period {span}");
                }
                // Unlike the division's own start date, a period must have a start.
                Date(r.StartDate, id, $"the start of the period \"{r.Name}\"", required: true);
                Date(r.EndDate, id, $"the end of the period \"{r.Name}\"", required: false);
                if (IsoDate.IsValid(r.StartDate) && IsoDate.IsValid(r.EndDate) && string.CompareOrdinal(r.EndDate, r.StartDate) < 0)
                {
                    Add("periods", $"The period \"{r.Name}\" ends ({r.EndDate}) before it starts ({r.StartDate}).", id);
                }
                // The parent is only checked when the period records one, so a period without one
                // is not reported as naming an empty parent.
                if (r.HasParentId)
                {
                    Reference(r.ParentId, id, $"The parent in the period {span}");
                }
                foreach (var other in r.Within)
                {
                    Reference(other, id, $"\"Within\" in the period {span}");
                }
                Text(r.Name, id, "a period's name");
                Text(r.Notes, id, "a period's notes");
            }

            // Compares the raw start strings in their stored order, including invalid or empty
            // ones (an empty start sorts first). It stops at the first pair out of order, so a
            // list gives at most one such issue, carrying one sort fix.
            for (var i = 1; i < d.History.Count; i++)
            {
                var prev = d.History[i - 1];
                if (string.CompareOrdinal(d.History[i].StartDate, prev.StartDate) < 0)
                {
                    Add("periods", "The periods are not in order of their start.", id,
                        new IssueFix("Sort by date", p => Find(p, id) is { } x && PackEdits.SortByDate(x)));
                    break;
                }
            }
            // Overlap is judged on a sorted copy of the periods with valid starts, so it reports
            // real overlaps even when the periods are stored out of order.
            var dated = d.History.Where(r => IsoDate.IsValid(r.StartDate)).OrderBy(r => r.StartDate, StringComparer.Ordinal).ToList();
            for (var i = 1; i < dated.Count; i++)
            {
                var prev = dated[i - 1];
                var cur = dated[i];
                // An end date counts as the period's last day. A period ending 1919-12-31 overlaps
                // one starting 1919-12-31 but not one starting 1920-01-01, and a period with no
                // end overlaps every later period.
                if (string.IsNullOrEmpty(prev.EndDate) || string.CompareOrdinal(cur.StartDate, prev.EndDate) <= 0)
                {
                    var what = string.IsNullOrEmpty(prev.EndDate) ? "has no end" : $"ends {prev.EndDate}";
                    // With cur starting 1919-12-31 the fix offers to end prev on 1919-12-30. When
                    // PreviousDay returns null, the issue is still reported but without a fix.
                    var dayBefore = IsoDate.PreviousDay(cur.StartDate);
                    Add("periods", $"Periods overlap: \"{prev.Name}\" {what}, but \"{cur.Name}\" starts {cur.StartDate}.", id,
                        dayBefore is null ? null :
                        new IssueFix($"End \"{prev.Name}\" on {dayBefore}", p =>
                        {
                            var x = Find(p, id);
                            // The record is found again in the edited pack by start date and name,
                            // taking the first match. The fix returns false when the division or
                            // the period is gone.
                            var r = x?.History.FirstOrDefault(r => r.StartDate == prev.StartDate && r.Name == prev.Name);
                            if (r is null) return false;
                            r.EndDate = dayBefore;
                            // The summary fields are refreshed after the end date changes so that
                            // they follow the history.
                            PackEdits.SyncFromHistory(Find(p, id)!);
                            return true;
                        }));
                }
            }

            // The comparison only runs when there is history to compare against.
            if (d.History.Count > 0 && !PackEdits.MatchesHistory(d))
            {
                // Say which fields drifted rather than phrasing the issue first
                // and reporting separately. Every conflicting field is updated
                // by the one fix below, so one suggestion is what a user needs.
                var probe = new Division
                {
                    Name = d.Name, Type = d.Type, StartDate = d.StartDate,
                    EndDate = d.EndDate, ParentId = d.ParentId,
                    History = d.History
                };
                PackEdits.SyncFromHistory(probe);
                var drifted = new List<string>();
                // Each differing field adds the value the history gives, for example: The history
                // says name "X", end none (still exists).
                if (probe.Name != d.Name) drifted.Add($"name \"{probe.Name}\"");
                if (probe.Type != d.Type) drifted.Add($"type {probe.Type}");
                if (probe.StartDate != d.StartDate) drifted.Add($"start {probe.StartDate ?? "none"}");
                if (probe.EndDate != d.EndDate) drifted.Add($"end {probe.EndDate ?? "none (still exists)"}");
                if (probe.ParentId != d.ParentId) drifted.Add($"parent {probe.ParentId ?? "none"}");
                Add("summary",
                    "The history says " + string.Join(", ", drifted) + ".", id,
                    new IssueFix("Update from history", p => Find(p, id) is { } x && PackEdits.SyncFromHistory(x)));
            }
        }

        private void CheckEvents(Division d)
        {
            var id = d.Id;
            foreach (var e in d.Events)
            {
                // An event must have a date. The event type's label, lowercased, names the event
                // in the message.
                Date(e.Date, id, $"the {EventTypes.Label(e.Type).ToLowerInvariant()} event", required: true);
                if (!EventTypes.IsKnown(e.Type))
                {
                    // Under the rule "events" this finding is raised as an error, above the rule's
                    // default warning.
                    Add("events", $"The event type \"{e.Type}\" is not one the schema allows.", id, null, Severity.Error);
                }
                Text(e.Notes, id, "an event's notes");
                foreach (var other in e.FromIds)
                {
                    // A link in the other-country form goes to Link. Any other id must resolve in
                    // this pack before Counterpart checks for an event naming this division back.
                    if (PackLink.TryParse(other, out var country, out var otherId))
                    {
                        Link(d, e, other, country, otherId, otherIsSuccessor: false);
                    }
                    else if (Reference(other, id, $"The {EventTypes.Label(e.Type).ToLowerInvariant()} event of {e.Date} (from)") is { } them)
                    {
                        Counterpart(d, e, them, otherIsSuccessor: false);
                    }
                }
                foreach (var other in e.ToIds)
                {
                    if (PackLink.TryParse(other, out var country, out var otherId))
                    {
                        Link(d, e, other, country, otherId, otherIsSuccessor: true);
                    }
                    else if (Reference(other, id, $"The {EventTypes.Label(e.Type).ToLowerInvariant()} event of {e.Date} (to)") is { } them)
                    {
                        Counterpart(d, e, them, otherIsSuccessor: true);
                    }
                }
            }

            // The division's own start date counts as a period start, and empty starts are left
            // out. Example: an "established" event on 1838-01-01 passes if any period, or the
            // division, starts that day.
            var periodStarts = d.History.Select(r => r.StartDate)
                .Append(d.StartDate).Where(s => !string.IsNullOrEmpty(s)).ToHashSet();
            foreach (var e in d.Events.Where(e => e.Type == "established" && IsoDate.IsValid(e.Date)))
            {
                // A division with no start dates at all is not checked, since there is nothing to
                // match the event against.
                if (periodStarts.Count > 0 && !periodStarts.Contains(e.Date))
                {
                    Add("events", $"It is established on {e.Date}, but no period starts that day.", id);
                }
            }
        }

        /// <summary>An event naming a division of another country's present pack. When its country is beside ours, the link is checked from both sides: the other division should name the event back.</summary>
        private void Link(Division source, DivisionEvent e, string target, string country, string otherId, bool otherIsSuccessor)
        {
            // For example "The merged event of 1919-12-31 (to)", where the word in brackets says
            // which list of the event named the target.
            var what = $"The {EventTypes.Label(e.Type).ToLowerInvariant()} event of {e.Date} ({(otherIsSuccessor ? "to" : "from")})";
            var sourceId = source.Id;
            if (country == _pack.Id)
            {
                // The fix finds the first event with the same date and type, replaces the first
                // occurrence of the target in the matching list with the bare id, and returns
                // true. It returns false when the event or the entry is gone.
                Add("references", $"{what} names \"{target}\", a division of this pack: write \"{otherId}\" alone.", sourceId,
                    new IssueFix($"Write \"{otherId}\"", p => Find(p, sourceId)?.Events
                        .FirstOrDefault(x => x.Date == e.Date && x.Type == e.Type) is { } x
                        && (otherIsSuccessor ? x.ToIds : x.FromIds) is { } list
                        && list.IndexOf(target) is var i && i >= 0 && (list[i] = otherId, true).Item2));
                return;
            }
            if (!_otherPacks.TryGetValue(country, out var other))
            {
                // Without the other country's pack this is only a hint, and nothing further is
                // checked.
                Add("references", $"{what} names \"{target}\" in the {country} pack, which is not beside this one, so it is not checked.", sourceId, null, Severity.Hint);
                return;
            }
            if (!other.TryGetValue(otherId, out var there))
            {
                // The pack is present but has no division with that id, which is a warning, not an
                // error.
                Add("references", $"{what} names \"{target}\", which is not in the {country} pack.", sourceId, null, Severity.Warning);
                return;
            }
            // Any event on the other division that names this one back in the opposite list
            // counts; its date and type are not compared.
            var back = PackLink.Make(_pack.Id, sourceId);
            var named = otherIsSuccessor
                ? there.Events.Any(x => x.FromIds.Contains(back))
                : there.Events.Any(x => x.ToIds.Contains(back));
            if (!named)
            {
                var their = otherIsSuccessor ? "came after it" : "came before it";
                // There is no fix here, because the missing event belongs to the other country's
                // pack.
                Add("event-links", $"{there.Name} ({target}) {their} ({EventTypes.Label(e.Type).ToLowerInvariant()}, {e.Date}), but has no event naming {back} back: add it in the {country} pack.", sourceId);
            }
        }

        /// <summary>An event naming another division of the same pack must be matched by one on that division.</summary>
        private void Counterpart(Division source, DivisionEvent e, Division other, bool otherIsSuccessor)
        {
            // Checking the disabled set here skips the search of the other division's events. A
            // division naming itself in its own event is never asked to name itself back.
            if (_disabled.Contains("event-links") || ReferenceEquals(other, source))
            {
                return;
            }
            // Like Link, this accepts any event on the other division that lists the source in the
            // opposite direction, whatever its date or type.
            var named = otherIsSuccessor
                ? other.Events.Any(x => x.FromIds.Contains(source.Id))
                : other.Events.Any(x => x.ToIds.Contains(source.Id));
            if (named)
            {
                return;
            }
            // The fix keeps only these ids and values, so it can find the divisions again in
            // whatever pack it is given.
            var sourceId = source.Id;
            var otherId = other.Id;
            var date = e.Date;
            var type = e.Type;
            var their = otherIsSuccessor ? "came after it" : "came before it";
            Add("event-links", $"{other.Name} ({otherId}) {their} ({EventTypes.Label(type).ToLowerInvariant()}, {date}), but has no event naming {source.Name} back.", sourceId, new IssueFix($"Add the matching event to {other.Name}",
                    p =>
                    {
                        // The fix only applies while both divisions exist and the source still has
                        // an event with the same date and type that names the other division in
                        // the same direction. Otherwise it returns false and changes nothing.
                        if (Find(p, sourceId) is not { } a || Find(p, otherId) is not { } b
                            || a.Events.FirstOrDefault(x => x.Date == date && x.Type == type
                                && (otherIsSuccessor ? x.ToIds : x.FromIds).Contains(otherId)) is not { } match)
                        {
                            return false;
                        }
                        PackEdits.AddCounterpart(a, match, b, otherIsSuccessor);
                        return true;
                    }));
        }

        private void CheckType(string type, string? divisionId, string where)
        {
            // With no known types at all, any type is accepted.
            if (_typeIds.Count == 0 || _typeIds.Contains(type))
            {
                return;
            }
            // A list that says which types a country has makes a missing one an
            // error; where nothing says, any type may be fine.
            var severity = _typeSource is TypeSource.Pack or TypeSource.SolnolioOverlay
                        or TypeSource.JoinedPack ? Severity.Error : Severity.Warning;
            var listedIn = _typeSource switch
            {
                TypeSource.Pack => "the pack's types",
                TypeSource.SolnolioOverlay => "the types of the overlay beside the pack",
                TypeSource.JoinedPack => "the types of the country's pack this file is joined to",
                _ => "the default types for the country",
            };
            Add("types", $"The type \"{type}\"{where} is not among {listedIn}.", divisionId, null, severity);
        }

        /// <summary>Checks a reference and returns its target, or null where the target is missing (the fix there is to create it). Another country's pack can only be named by an event: a division of another country is someone else's to name.</summary>
        private Division? Reference(string? target, string? divisionId, string what)
        {
            // An empty target yields null without an issue, which is what lets parents be
            // optional.
            if (string.IsNullOrEmpty(target))
            {
                return null;
            }
            if (_byId.TryGetValue(target, out var there))
            {
                return there;
            }
            // The other-country form is accepted only in events. Anywhere else it is reported and
            // resolves to nothing.
            if (PackLink.IsLink(target))
            {
                Add("references", $"{what} names \"{target}\", a division of another country's pack: only events can name those.", divisionId);
                return null;
            }
            // Existing ids are looked up first, so a division whose id is "SE" resolves normally.
            // Only an unknown target of two capitals gets this message.
            if (CountryCode().IsMatch(target))
            {
                Add("references", $"{what} names \"{target}\", which looks like a country code: name a division, of this pack or of {target}'s as {target}:<its id>.", divisionId);
                return null;
            }
            // The fix creates the missing division using the run's type list and returns false if
            // a division with that id already exists in the edited pack.
            Add("references", $"{what} names \"{target}\", which is not in the pack.", divisionId,
                new IssueFix($"Create \"{target}\"", p =>
                {
                    if (p.Divisions.Any(x => x.Id == target)) return false;
                    PackEdits.CreateMissing(p, _types, target);
                    return true;
                }));
            return null;
        }

        private void Date(string? value, string? divisionId, string what, bool required)
        {
            // An empty value is a finding only when the date is required. Capital turns "the
            // start" into "The start" for the message.
            if (string.IsNullOrEmpty(value))
            {
                if (required)
                {
                    Add("dates", $"{Capital(what)} has no date.", divisionId);
                }
                return;
            }
            // Only the written form and whether the day is real are checked here. Order between
            // dates is checked by the callers.
            if (!IsoDate.IsValid(value))
            {
                Add("dates", $"{Capital(what)} \"{value}\" is not a date written yyyy-MM-dd.", divisionId);
            }
        }

        private void CheckNames(List<AlternativeName> names, string? divisionId)
        {
            foreach (var n in names)
            {
                if (string.IsNullOrWhiteSpace(n.Name))
                {
                    // An empty alternative name is raised as a warning, below the error default of
                    // "required".
                    Add("required", "Another name is empty.", divisionId, null, Severity.Warning);
                }
                // The tag is optional. Two or three lowercase letters, then subtags of 2 to 8
                // letters or digits: "nb", "smj" and "se-Latn" pass, while "NB" and "nb_NO" fail.
                if (!string.IsNullOrEmpty(n.Language) && !LanguageTag().IsMatch(n.Language))
                {
                    Add("languages", $"\"{n.Language}\" (for {n.Name}) is not a language tag like nb, se or smj.", divisionId);
                }
                Text(n.Name, divisionId, "another name");
            }
        }

        private void Text(string? value, string? divisionId, string what)
        {
            // Looks for the replacement character U+FFFD in a text that is present. A null text is
            // skipped.
            if (value is not null && value.Contains('�'))
            {
                Add("text", $"The {what} has a damaged character (�): \"{Excerpt(value)}\".", divisionId);
            }
        }

        private void CheckLoops()
        {
            // The early return avoids walking every parent chain when the rule is off.
            if (_disabled.Contains("parent-loop"))
            {
                return;
            }
            // A loop is reported once, from the division the loop is found at.
            // References to ids that are not there are Reference's business;
            // here they just end the walk up the chain.
            var reported = new HashSet<string>(StringComparer.Ordinal);
            foreach (var start in _pack.Divisions)
            {
                // The walk stops at an empty parent or at an id not in _byId.
                var path = new List<string> { start.Id };
                var current = start.ParentId;
                while (!string.IsNullOrEmpty(current) && _byId.TryGetValue(current, out var node))
                {
                    // A chain that returns to its start is a loop through the start, and a
                    // division that is its own parent gives "A → A".
                    if (current == start.Id)
                    {
                        // Report a loop once: only from a division with no
                        // member already reported.
                        if (path.All(reported.Add))
                        {
                            Add("parent-loop", $"Parents go round in a loop: {string.Join(" → ", path.Append(start.Id))}.",
                                start.Id);
                        }
                        break;
                    }
                    // The chain has entered a loop that does not pass through start, for example C
                    // → A → B → A. That loop is reported from one of its own members.
                    if (path.Contains(current))
                    {
                        break;
                    }
                    path.Add(current);
                    current = node.ParentId;
                }
            }
        }

        /// <summary>
        /// Takes up to 20 characters before the first U+FFFD and at most 40 in all, marking cut
        /// ends with an ellipsis. With a length of 100 and U+FFFD at 50, it returns "…" plus
        /// characters 30 to 69 plus "…". A 10-character text comes back whole.
        /// </summary>
        private static string Excerpt(string value)
        {
            var i = value.IndexOf('�');
            var start = Math.Max(0, i - 20);
            var len = Math.Min(value.Length - start, 40);
            return (start > 0 ? "…" : "") + value.Substring(start, len) + (start + 40 < value.Length ? "…" : "");
        }

        /// <summary>
        /// An empty string is returned as it is, because the first character does not exist.
        /// </summary>
        private static string Capital(string s) => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];

        /// <summary>
        /// Fixes run against a pack that may have changed since the check, so divisions are found
        /// again by id, and null means the division is gone.
        /// </summary>
        private static Division? Find(PlacePack p, string id) => p.Divisions.FirstOrDefault(x => x.Id == id);
    }

    /// <summary>
    /// Exactly two ASCII capital letters.
    /// </summary>
    [GeneratedRegex("^[A-Z]{2}$")]
    private static partial Regex CountryCode();

    /// <summary>
    /// Three dot-separated runs of digits.
    /// </summary>
    [GeneratedRegex(@"^\d+\.\d+\.\d+$")]
    private static partial Regex SemVer();

    /// <summary>
    /// Two dot-separated runs of digits.
    /// </summary>
    [GeneratedRegex(@"^\d+\.\d+$")]
    private static partial Regex SchemaVersion();

    /// <summary>
    /// Two or three lowercase letters, then any number of subtags of 2 to 8 letters or digits, each
    /// after a hyphen.
    /// </summary>
    [GeneratedRegex(@"^[a-z]{2,3}(-[A-Za-z0-9]{2,8})*$")]
    private static partial Regex LanguageTag();
}
