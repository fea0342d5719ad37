/*
 * Exercises PackEdits on packs built from the shared Packs fixtures. It covers finding and
 * rewriting every reference to a division id and deleting with optional cleanup. It also covers
 * copying a division's summary fields from its history, adding the mirror event to another
 * division, creating new and stub divisions with free ids, and walking ancestors without looping
 * forever.
 */
using Ralnelor.Core.Editing;
using Ralnelor.Core.Model;

namespace Ralnelor.Core.Tests;

public class PackEditsTests
{
    /// <summary>"x", named once in each of the five places a division can be referenced.</summary>
    private static PlacePack Referenced()
    {
        // The valid pack already holds no-county-a and no-municipality-b, which is why they lead
        // the ids checked after a rename.
        var pack = Packs.Valid();
        pack.Divisions.AddRange(
        [
            new Division { Id = "x" },
            new Division
            {
                Id = "child", ParentId = "x",
                History = [Packs.Period("1900-01-01", null, "C", "kommune", "x")],
            },
            new Division
            {
                Id = "other",
                History = [new TemporalRecord { StartDate = "1900-01-01", Within = ["x", "no-county-a"] }],
                Events = [new DivisionEvent { Date = "1950-01-01", Type = "merger", FromIds = ["x"], ToIds = ["x"] }],
            },
        ]);
        return pack;
    }

    [Fact]
    public void ReferencesTo_FindsEveryKindOfReference()
    {
        // Exactly one reference of each kind, in this order: parent, period parent, within, event
        // from, event to.
        var refs = PackEdits.ReferencesTo(Referenced(), "x");

        Assert.Equal(
            [ReferenceKind.Parent, ReferenceKind.PeriodParent, ReferenceKind.Within, ReferenceKind.EventFrom, ReferenceKind.EventTo],
            refs.Select(r => r.Kind));
    }

    [Fact]
    public void RenameDivision_RewritesEveryReference()
    {
        var pack = Referenced();

        // Returns how many references it rewrote; the renamed division keeps its place in the
        // list.
        var changed = PackEdits.RenameDivision(pack, pack.Get("x"), "y");

        Assert.Equal(5, changed);
        Assert.Empty(PackEdits.ReferencesTo(pack, "x"));
        Assert.Equal(5, PackEdits.ReferencesTo(pack, "y").Count);
        Assert.Equal(["no-county-a", "no-municipality-b", "y", "child", "other"], pack.Divisions.Select(d => d.Id));
    }

    [Theory]
    [InlineData(false, false, 5)]
    [InlineData(true, false, 0)]
    [InlineData(true, true, 5)] // another division still carries the id
    public void DeleteDivision_ClearsReferencesOnlyWhenAskedAndTheIdIsGone(bool removeReferences, bool duplicate, int remaining)
    {
        // When another division still carries id x, its references stay even if removal is asked
        // for. The unrelated within entry no-county-a is never touched.
        var pack = Referenced();
        if (duplicate) pack.Divisions.Add(new Division { Id = "x" });

        PackEdits.DeleteDivision(pack, pack.Divisions.First(d => d.Id == "x"), removeReferences);

        Assert.Equal(remaining, PackEdits.ReferencesTo(pack, "x").Count);
        Assert.Contains("no-county-a", pack.Get("other").History[0].Within);
    }

    [Fact]
    public void SyncFromHistory_TakesEachFieldFromTheRightPeriod()
    {
        // The summary fields start stale, and the history is listed newest first.
        var d = new Division
        {
            Name = "Stale", Type = "stale", ParentId = "stale",
            History =
            [
                Packs.Period("1950-01-01", null, "New", "kommune"),
                Packs.Period("1900-01-01", "1949-12-31", "Old", "fylke", "p"),
            ],
        };

        Assert.True(PackEdits.SyncFromHistory(d));
        // Name and type come from the latest period. The parent comes from the older period, since
        // the newer one names none. StartDate is the earliest start and EndDate the latest end,
        // where null means still open. A second sync changes nothing and returns false.
        Assert.Equal(("New", "kommune", "1900-01-01", null, "p"), (d.Name, d.Type, d.StartDate, d.EndDate, d.ParentId));
        Assert.True(PackEdits.MatchesHistory(d));
        Assert.False(PackEdits.SyncFromHistory(d));

        // Closing the latest period makes the summary stale again, and the next sync copies that
        // end date.
        d.History[0].EndDate = "1990-12-31";
        Assert.False(PackEdits.MatchesHistory(d));
        PackEdits.SyncFromHistory(d);
        Assert.Equal("1990-12-31", d.EndDate);
    }

    /// <summary>
    /// absorbed↔merger and split↔established swap, while annexed and boundary-change map to
    /// themselves. otherIsSuccessor puts the source id in FromIds when true, or in ToIds when
    /// false.
    /// </summary>
    [Theory]
    [InlineData("absorbed", true, "merger")]
    [InlineData("split", true, "established")]
    [InlineData("merger", false, "absorbed")]
    [InlineData("annexed", false, "annexed")]
    [InlineData("boundary-change", false, "boundary-change")]
    [InlineData("established", false, "split")]
    public void AddCounterpart_GivesTheOtherDivisionTheMatchingEvent(string sourceType, bool otherIsSuccessor, string expected)
    {
        var source = new Division { Id = "s" };
        var change = new DivisionEvent { Date = "1950-01-01", Type = sourceType };
        var other = new Division { Id = "o", Events = [new DivisionEvent { Date = "2000-01-01", Type = "renamed" }] };

        PackEdits.AddCounterpart(source, change, other, otherIsSuccessor);

        // The new 1950 event is inserted before the existing 2000 one, so events stay in date
        // order.
        var added = other.Events[0]; // sorted in before the later event
        Assert.Equal(("1950-01-01", expected), (added.Date, added.Type));
        Assert.Equal(["s"], otherIsSuccessor ? added.FromIds : added.ToIds);
    }

    [Fact]
    public void AddCounterpart_JoinsAnExistingEventOfThatDayOnce()
    {
        var other = new Division { Id = "o", Events = [new DivisionEvent { Date = "1950-01-01", Type = "merger", FromIds = ["a"] }] };
        var change = new DivisionEvent { Date = "1950-01-01", Type = "absorbed" };

        // Two identical calls join the existing merger of that day and add "s" only once.
        PackEdits.AddCounterpart(new Division { Id = "s" }, change, other, otherIsSuccessor: true);
        PackEdits.AddCounterpart(new Division { Id = "s" }, change, other, otherIsSuccessor: true);

        Assert.Equal(["a", "s"], Assert.Single(other.Events).FromIds);
    }

    [Fact]
    public void NewDivision_GetsAFreeReadableIdAndItsCreationOnRecord()
    {
        var pack = Packs.Valid();

        // The id is built from country, type and name, giving no-county-a. It gets -2 because that
        // id is taken. A start date yields one period and an "established" event, and without one
        // there is no history.
        var d = PackEdits.NewDivision(pack, pack.DivisionTypes!, "A", "fylke", "p", "1950-01-01");

        Assert.Equal("no-county-a-2", d.Id);
        var period = Assert.Single(d.History);
        Assert.Equal(("1950-01-01", "A", "fylke", "p", true), (period.StartDate, period.Name, period.Type, period.ParentId, period.HasParentId));
        Assert.Equal(("1950-01-01", "established"), (d.Events[0].Date, d.Events[0].Type));
        Assert.Empty(PackEdits.NewDivision(pack, pack.DivisionTypes!, "B", "fylke", null, null).History);
    }

    /// <summary>
    /// The longer designator wins, so "county-borough" beats "county". The rest of the id, split on
    /// hyphens and capitalised, becomes the name. With no known designator the type is empty and
    /// the whole id is the name.
    /// </summary>
    [Theory]
    [InlineData("no-county-borough-turku-vest", "borough", "Turku Vest")] // the longer designator wins
    [InlineData("no-county-oslo", "fylke", "Oslo")]
    [InlineData("no-kommune-bergen", "kommune", "Bergen")]
    [InlineData("elsewhere-place", "", "Elsewhere Place")]
    public void CreateMissing_ReadsTypeAndNameFromTheId(string id, string type, string name)
    {
        var pack = Packs.Valid();
        var types = Packs.Types().Append(new DivisionTypeEntry { Id = "borough", Label = "County borough" }).ToList();

        var stub = PackEdits.CreateMissing(pack, types, id);

        // The stub is appended to the end of the pack's divisions.
        Assert.Same(stub, pack.Divisions[^1]);
        Assert.Equal((id, type, name), (stub.Id, stub.Type, stub.Name));
    }

    [Fact]
    public void Ancestors_StopAtALoop()
    {
        var pack = new PlacePack
        {
            Divisions = [new Division { Id = "a", ParentId = "b" }, new Division { Id = "b", ParentId = "c" }, new Division { Id = "c", ParentId = "a" }],
        };

        // The parents run a→b→c→a, so the walk lists b and c and stops before coming back to a.
        Assert.Equal(["b", "c"], PackEdits.Ancestors(PackEdits.Index(pack), pack.Divisions[0]));
    }
}
