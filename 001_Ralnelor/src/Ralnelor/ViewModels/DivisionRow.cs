using System.Linq;
using Avalonia;
using CommunityToolkit.Mvvm.ComponentModel;
using Ralnelor.Core.Editing;
using Ralnelor.Core.Model;

namespace Ralnelor.ViewModels;

/// <summary>One division: its range, its place in the tree, and whether anything in it asks to be looked at.</summary>
public sealed class DivisionRow : ObservableObject
{
    private readonly PackDocument document;
    private readonly DivisionsViewModel page;

    public DivisionRow(Division division, PackDocument document, DivisionsViewModel page)
    {
        this.document = document;
        this.page = page;
        Division = division;
    }

    public Division Division { get; }

    /// <summary>An unnamed division is shown as <c>(no name)</c>.</summary>
    public string Name => string.IsNullOrWhiteSpace(Division.Name) ? "(no name)" : Division.Name;
    public string Id => Division.Id;
    public bool ShowsId => page.ShowIds;
    public string Details => document.TypeLabel(Division.Type) + " · " + IsoDate.Span(Division.StartDate, Division.EndDate);
    public bool IsHistorical => !Division.IsCurrent;

    /// <summary>How many divisions hold this one, all the way up.</summary>
    public int Depth { get; set; }

    /// <summary>Pushes the name in, one step per rung of the tree, so the hierarchy
    /// reads without a line drawn between rows.</summary>
    public Thickness Indent => new(Depth * 18, 0, 0, 0);

    public bool InTree { get; set; }
    public bool HasChildren { get; set; }
    public bool IsOpen { get; set; }
    public string ToggleLabel => IsOpen ? "Hide the divisions within " + Name : "Show the divisions within " + Name;
    public bool HasError { get; private set; }
    public bool HasWarning { get; private set; }

    /// <summary>Call when the validation run changes, so the markers track it.</summary>
    public void Refresh()
    {
        var issues = document.IssuesByDivision[Division.Id].ToList();
        HasError = issues.Any(i => i.Severity == Core.Validation.Severity.Error);
        // A warning marker shows only when there is no error, so a row carries at most one marker.
        HasWarning = !HasError && issues.Any(i => i.Severity == Core.Validation.Severity.Warning);
        // An empty name tells bindings that every property changed, so they re-read all of them.
        // Depth, InTree, HasChildren, IsOpen, the markers and ShowsId raise no notice of their
        // own, so their new values appear only after this call.
        OnPropertyChanged(string.Empty);
    }
}
