/*
 * Checks PackValidator against Packs.Valid and a table of single breakages, each expected to raise
 * issues under one rule and severity only. It also checks that the fix attached to an issue mends
 * it and that a parent loop is reported once. Further cases cover how the severity of an unknown
 * type depends on where the type list came from, links into packs beside being checked from both
 * ends, and disabled rules staying silent.
 */
using Ralnelor.Core.Catalog;
using Ralnelor.Core.Model;
using Ralnelor.Core.Validation;

namespace Ralnelor.Core.Tests;

public class PackValidatorTests
{
    private const string A = "no-county-a";
    private const string B = "no-municipality-b";

    /// <summary>
    /// Uses the pack's own types, or an empty list when it has none. Defaults are types from the
    /// pack, no disabled rules and no other packs.
    /// </summary>
    private static List<ValidationIssue> Validate(PlacePack pack, TypeSource source = TypeSource.Pack,
        IReadOnlySet<string>? disabled = null, IReadOnlyDictionary<string, Dictionary<string, Division>>? otherPacks = null)
        => PackValidator.Validate(pack, pack.DivisionTypes ?? [], source, disabled, otherPacks);

    /// <summary>
    /// Sets the parent both in the summary and in the first period, so the summary rule does not
    /// fire too.
    /// </summary>
    private static void SetParent(Division d, string parent) => (d.ParentId, d.History[0].ParentId, d.History[0].HasParentId) = (parent, parent, true);

    /// <summary>
    /// Adds an event to A on 1950-01-01 pointing at the given ids.
    /// </summary>
    private static void Event(PlacePack p, string type, params string[] toIds) =>
        p.Get(A).Events.Add(new DivisionEvent { Date = "1950-01-01", Type = type, ToIds = [.. toIds] });

    /// <summary>One way to break the valid pack per finding, with the rule and severity it is reported under.</summary>
    private static readonly Dictionary<string, (string Rule, Severity Severity, Action<PlacePack> Break)> Breaks = new()
    {
        ["pack id"] = ("pack", Severity.Error, p => p.Id = "Norway"),
        ["country"] = ("pack", Severity.Error, p => p.Country = " "),
        ["version"] = ("pack", Severity.Error, p => p.Version = "1.0"),
        ["schema version"] = ("pack", Severity.Error, p => p.SchemaVersion = "3"),
        ["shared id"] = ("ids", Severity.Error, p => p.Divisions.Add(Packs.Division(A, "A2", "fylke", null, "1900-01-01"))),
        ["no id"] = ("ids", Severity.Error, p => p.Get(B).Id = ""),
        ["no name"] = ("required", Severity.Error, p => p.Get(A).Name = p.Get(A).History[0].Name = ""),
        ["no type"] = ("required", Severity.Error, p => p.Get(A).Type = p.Get(A).History[0].Type = ""),
        ["other name empty"] = ("required", Severity.Warning, p => p.Get(A).AlternativeNames.Add(new AlternativeName())),
        ["date format"] = ("dates", Severity.Error, p => p.Get(A).Events[0].Date = "1900-1-1"),
        ["date missing"] = ("dates", Severity.Error, p => p.Get(A).History[0].StartDate = ""),
        ["missing parent"] = ("references", Severity.Error, p => SetParent(p.Get(B), "nowhere")),
        ["linked parent"] = ("references", Severity.Error, p => SetParent(p.Get(B), "SE:x")),
        ["country code parent"] = ("references", Severity.Error, p => SetParent(p.Get(B), "SE")),
        ["own pack link"] = ("references", Severity.Error, p => Event(p, "absorbed", "NO:" + B)),
        ["pack not beside"] = ("references", Severity.Hint, p => Event(p, "absorbed", "SE:x")),
        ["unknown type"] = ("types", Severity.Error, p => p.Get(A).Type = p.Get(A).History[0].Type = "amt"),
        ["ends before start"] = ("periods", Severity.Error, p => p.Get(A).EndDate = p.Get(A).History[0].EndDate = "1899-12-31"),
        ["periods out of order"] = ("periods", Severity.Error, p =>
        {
            // The two periods no longer overlap. Putting the later one first reverses the
            // start-date order the periods rule expects.
            p.Get(A).History[0].EndDate = "1949-12-31";
            p.Get(A).History.Insert(0, Packs.Period("1950-01-01", null, "A", "fylke"));
        }),
        ["periods overlap"] = ("periods", Severity.Error, p => p.Get(A).History.Insert(1, Packs.Period("1950-01-01", null, "A", "fylke"))),
        ["summary"] = ("summary", Severity.Warning, p => p.Get(A).Name = "Stale"),
        ["unknown event type"] = ("events", Severity.Error, p => Event(p, "exploded")),
        ["established off a period"] = ("events", Severity.Warning, p => p.Get(A).Events[0].Date = "1901-01-01"),
        ["coordinates"] = ("coordinates", Severity.Error, p => p.Get(A).Coordinates = new Coordinates(91, 0)),
        ["language"] = ("languages", Severity.Warning, p => p.Get(A).AlternativeNames.Add(new AlternativeName { Name = "A", Language = "Norwegian" })),
        ["type defined twice"] = ("type-list", Severity.Error, p => p.DivisionTypes!.Add(new DivisionTypeEntry { Id = "fylke", Label = "Fylke" })),
        ["type without label"] = ("type-list", Severity.Error, p => p.DivisionTypes!.Add(new DivisionTypeEntry { Id = "amt" })),
        ["coverage of unknown type"] = ("type-list", Severity.Error, p => p.Coverage.Add(new CoverageEntry { Type = "amt", CompleteFrom = "1900-01-01" })),
        ["damaged text"] = ("text", Severity.Warning, p => p.Get(A).Notes = "Tr\uFFFDndelag"),
        ["missing counterpart"] = ("event-links", Severity.Hint, p => Event(p, "absorbed", B)),
    };

    /// <summary>
    /// Each break becomes its own theory case.
    /// </summary>
    public static TheoryData<string> Cases => [.. Breaks.Keys];

    /// <summary>
    /// Starts from a fresh valid pack each time, so one break cannot leak into another case.
    /// </summary>
    private static PlacePack Broken(string how)
    {
        var pack = Packs.Valid();
        Breaks[how].Break(pack);
        return pack;
    }

    [Fact]
    public void AValidPackHasNoIssues() => Assert.Empty(Validate(Packs.Valid()));

    [Theory]
    [MemberData(nameof(Cases))]
    public void EachRule_ReportsWhatBreaksIt(string how)
    {
        var (rule, severity, _) = Breaks[how];
        var issues = Validate(Broken(how));

        Assert.NotEmpty(issues);
        // Every issue must carry the break's rule and severity, so each break may trigger nothing
        // else.
        Assert.All(issues, i => Assert.Equal((rule, severity), (i.RuleId, i.Severity)));
    }

    [Theory]
    [InlineData("periods out of order", "periods")]
    [InlineData("summary", "summary")]
    [InlineData("missing parent", "references")]
    [InlineData("own pack link", "references")]
    [InlineData("missing counterpart", "event-links")]
    public void Fix_MendsItsFinding(string how, string rule)
    {
        var pack = Broken(how);
        // Takes the fix of the first issue under that rule; applying it must report a change.
        var fix = Validate(pack).First(i => i.RuleId == rule).Fix!;

        Assert.True(fix.Apply(pack));

        Assert.DoesNotContain(Validate(pack), i => i.RuleId == rule);
    }

    [Fact]
    public void Fix_OfAnOverlapEndsTheEarlierPeriodTheDayBefore()
    {
        var pack = Broken("periods overlap");

        // The overlap raises a single issue. Its fix ends the earlier period on 1949-12-31, the
        // day before the later one starts.
        Assert.True(Validate(pack).Single().Fix!.Apply(pack));

        Assert.Equal("1949-12-31", pack.Get(A).History[0].EndDate);
        Assert.DoesNotContain(Validate(pack), i => i.RuleId == "periods");
    }

    [Fact]
    public void ParentLoop_IsReportedOnce()
    {
        var pack = Packs.Valid();
        SetParent(pack.Get(A), B);

        // A single issue is expected, under parent-loop.
        var loop = Assert.Single(Validate(pack));
        Assert.Equal("parent-loop", loop.RuleId);
    }

    [Theory]
    [InlineData(TypeSource.SolnolioOverlay, Severity.Error)]
    [InlineData(TypeSource.JoinedPack, Severity.Error)]
    [InlineData(TypeSource.Country, Severity.Warning)]
    [InlineData(TypeSource.Generic, Severity.Warning)]
    public void UnknownType_IsAnErrorOnlyWhereAListSaysWhichTypesTheCountryHas(TypeSource source, Severity severity)
    {
        // With a list from an overlay or a joined pack an unknown type is an error, while the
        // built-in country or generic tables only warn.
        var issues = Validate(Broken("unknown type"), source);

        Assert.NotEmpty(issues);
        Assert.All(issues, i => Assert.Equal(("types", severity), (i.RuleId, i.Severity)));
    }

    [Fact]
    public void Types_AreNotCheckedWithoutATypeList()
    {
        var pack = Broken("unknown type");
        // With no type list the helper passes an empty one, and no type issue appears at all.
        pack.DivisionTypes = null;

        Assert.Empty(Validate(pack));
    }

    [Theory]
    [InlineData(false, false, "references", Severity.Warning)] // not in the other pack
    [InlineData(true, false, "event-links", Severity.Hint)] // there, but not naming us back
    [InlineData(true, true, null, null)]
    public void LinkToAPackBeside_IsCheckedFromBothSides(bool exists, bool namesBack, string? rule, Severity? severity)
    {
        // A holds an absorbed event to SE:x. If x is missing there, a references warning is
        // expected. If x exists without a merger naming NO:A back, an event-links hint is
        // expected. With both in place, there are no issues.
        var pack = Broken("pack not beside");
        var there = new Division { Id = "x", Name = "X" };
        if (namesBack) there.Events.Add(new DivisionEvent { Date = "1950-01-01", Type = "merger", FromIds = ["NO:" + A] });
        var other = exists ? new Dictionary<string, Division> { ["x"] = there } : [];

        var issues = Validate(pack, otherPacks: new Dictionary<string, Dictionary<string, Division>> { ["SE"] = other });

        if (rule is null) Assert.Empty(issues);
        else Assert.Equal((rule, severity!.Value), (Assert.Single(issues).RuleId, issues[0].Severity));
    }

    [Theory]
    [InlineData("summary", "summary")]
    [InlineData("missing counterpart", "event-links")]
    public void DisabledRule_ReportsNothing(string how, string rule)
        => Assert.Empty(Validate(Broken(how), disabled: new HashSet<string> { rule }));
}
