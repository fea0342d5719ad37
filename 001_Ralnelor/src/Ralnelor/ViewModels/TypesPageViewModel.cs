using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Ralnelor.Core.Catalog;
using Ralnelor.Core.Model;

namespace Ralnelor.ViewModels;

/// <summary>
/// The types of a pack: what each one is called, how high it sits and which words speak of
/// it, along with the pack's coverage and unions. The types are read from the pack and
/// written back into it, or left alone when the pack has no types of its own and Ættir's
/// compiler uses types from elsewhere.
/// </summary>
public sealed partial class TypesPageViewModel : ObservableObject
{
    private readonly PackDocument _document;
    private readonly IEditorHost _host;

    public ObservableCollection<TypeRow> Types { get; } = [];
    public ObservableCollection<CoverageRow> Coverage { get; } = [];
    public ObservableCollection<UnionRow> Unions { get; } = [];

    [ObservableProperty]
    public partial IReadOnlyList<UnknownType> UnknownTypes { get; private set; } = [];

    public TypesPageViewModel(PackDocument document, IEditorHost host)
    {
        _document = document;
        _host = host;
        _document.Replaced += Rebuild;
        // A commit only recounts uses; the rows are rebuilt only when the document is replaced or
        // this page changes the lists.
        _document.Committed += RefreshUsage;
        Rebuild();
    }

    private PlacePack Pack => _document.Pack;

    public bool HasOwnTypes => Pack.DivisionTypes is { Count: > 0 };

    /// <summary>
    /// Where the types shown on this page come from, said plainly: the pack's own, or those
    /// of the overlay beside it, or of the country pack this file joins.
    /// </summary>
    public string SourceText => _document.TypeSource switch
    {
        TypeSource.Pack => $"The pack has its own types. Ættir's compiler uses them; an overlay beside the pack ({Pack.Id}.overlay.json) would add to or replace them.",
        TypeSource.SolnolioOverlay => $"The pack has no types of its own, so the types of the overlay beside it ({Pack.Id}.overlay.json) apply: they are what Ættir's compiler checks the pack against.",
        TypeSource.JoinedPack => $"This file has no types of its own, so the types of {Pack.Id}.json apply: Ættir's compiler joins this file to that pack and checks it against them.",
        TypeSource.Country => $"The pack has no types of its own. Staðr suggests the usual types for {Pack.Country}, but Ættir needs the types in the pack (or in an overlay beside it).",
        _ => "The pack has no types of its own. Staðr suggests a general list, but Ættir needs the types in the pack (or in an overlay beside it).",
    };

    /// <summary>What the copy button beside the list says, which depends on whose types they are.</summary>
    public string CopyText => _document.TypeSource switch
    {
        TypeSource.SolnolioOverlay => "Copy the overlay's types into the pack",
        TypeSource.JoinedPack => $"Copy {Pack.Id}.json's types into this file",
        _ => "Copy these types into the pack",
    };

    public bool HasUnknownTypes => UnknownTypes.Count > 0;
    public IReadOnlyList<TypeChoice> TypeChoices => _document.TypeChoices;

    /// <summary>
    /// Copies the list in use (the overlay's or the country pack's as well as the pack's own)
    /// into the pack, so that it and Ættir's compiler use it rather than ones they provide.
    /// </summary>
    [RelayCommand]
    private void CopyTypes()
    {
        // Entries are cloned rather than shared with the list they come from.
        Pack.DivisionTypes = _document.Types.Select(t => t.Clone()).ToList();
        _document.Commit("Copied the types into the pack");
        Rebuild();
    }

    [RelayCommand]
    private void AddType()
    {
        // Starting a new list by hand, when the types are the overlay's or the country pack's,
        // begins it with the list in use rather than with an empty one.
        Pack.DivisionTypes ??= _document.Types.Select(t => t.Clone()).ToList();
        Pack.DivisionTypes.Add(new DivisionTypeEntry { Id = "", Label = "", Level = 2 });
        _document.Commit("Added a type");
        Rebuild();
    }

    [RelayCommand]
    private void AddUnknown(UnknownType unknown)
    {
        if (Pack.DivisionTypes is null)
        {
            Pack.DivisionTypes = _document.Types.Select(t => t.Clone()).ToList();
        }
        Pack.DivisionTypes.Add(
            new DivisionTypeEntry
            {
                Id = unknown.Id,
                Label = char.ToUpperInvariant(unknown.Id[0]) + unknown.Id[1..],
                Level = 2,
            });
        _document.Commit($"Added the type {unknown.Id}");
        Rebuild();
    }

    public void RemoveType(TypeRow row)
    {
        Pack.DivisionTypes?.Remove(row.Entry);
        // An emptied list goes back to null, so the types in use show again and the next add
        // starts from them through the null check.
        if (Pack.DivisionTypes is { Count: 0 })
        {
            Pack.DivisionTypes = null;
        }
        _document.Commit($"Removed the type {row.Entry.Id}");
        Rebuild();
    }

    /// <summary>
    /// Renames a type and follows it through the pack, so the division that used it (now or
    /// earlier) and every place in the pack that offered it follow the new name rather than
    /// being left naming a type that no longer exists. A rename into an id already in use is
    /// refused, since the two would then be one type the places cannot tell apart.
    /// </summary>
    public void RenameType(TypeRow row, string newId)
    {
        var oldId = row.Entry.Id;
        // A refused rename (empty, unchanged, or an id another entry of the pack's own list
        // already has) leaves the entry alone and re-raises every property of the row, so the
        // edited field shows the old id again.
        if (newId.Length == 0 || newId == oldId || Pack.DivisionTypes?.Any(t => !ReferenceEquals(t, row.Entry) && t.Id == newId) is true)
        {
            row.Refresh();
            return;
        }

        var moved = 0;
        // A type added by hand starts with an empty id, and nothing can use an empty id, so naming
        // it for the first time follows nothing through the divisions; the commit then reads
        // "Named a type".
        if (oldId.Length > 0)
        {
            foreach (var division in Pack.Divisions)
            {
                if (division.Type == oldId)
                {
                    division.Type = newId;
                    moved++;
                }
                foreach (var record in division.History.Where(r => r.Type == oldId))
                {
                    record.Type = newId;
                    moved++;
                }
            }
            // Coverage follows the new name too, but it is not counted in the uses given in the
            // commit message.
            foreach (var coverage in Pack.Coverage.Where(c => c.Type == oldId))
            {
                coverage.Type = newId;
            }
        }
        row.Entry.Id = newId;
        _document.Commit(moved > 0
            ? $"Renamed the type {oldId} to {newId} ({moved} uses)"
            : $"Named a type {newId}");
        _document.Refresh();
        Rebuild();
    }

    [RelayCommand]
    private void AddCoverage()
    {
        // New coverage starts with the first type in use, or an empty type when there are none.
        Pack.Coverage.Add(new CoverageEntry { Type = _document.Types.FirstOrDefault()?.Id ?? "" });
        _document.Commit("Added coverage");
        Rebuild();
    }

    public void RemoveCoverage(CoverageRow row)
    {
        Pack.Coverage.Remove(row.Entry);
        _document.Commit("Removed coverage");
        Rebuild();
    }

    [RelayCommand]
    private void AddUnion()
    {
        Pack.Unions.Add(new UnionEntry());
        _document.Commit("Added a union");
        Rebuild();
    }

    public void RemoveUnion(UnionRow row)
    {
        Pack.Unions.Remove(row.Entry);
        _document.Commit("Removed a union");
        Rebuild();
    }

    public PackDocument Document => _document;

    private void Rebuild()
    {
        Types.Clear();
        // An empty own list counts as none, the same test as HasOwnTypes, so the rows shown and
        // their editability agree.
        var types = Pack.DivisionTypes is { Count: > 0 } own ? own : _document.Types;
        foreach (var entry in types)
        {
            // Every row gets the same editability; it can only change through an add or remove,
            // and those rebuild all the rows.
            Types.Add(new TypeRow(this, entry, HasOwnTypes));
        }
        Coverage.Clear();
        foreach (var entry in Pack.Coverage)
        {
            Coverage.Add(new CoverageRow(this, entry));
        }
        Unions.Clear();
        foreach (var entry in Pack.Unions)
        {
            Unions.Add(new UnionRow(this, entry));
        }
        RefreshUsage();
        // An empty property name tells the bindings that every property may have changed.
        OnPropertyChanged(string.Empty);
    }

    /// <summary>
    /// Counts how many places use each type, each type on its own row and the ids the pack
    /// uses without declaring them.
    /// </summary>
    private void RefreshUsage()
    {
        // Each division counts once for its current type and once for each history record, so a
        // division of type "parish" with records "parish" and "county" gives parish 2 and county
        // 1. Empty types are skipped, so an unknown id is never empty.
        var uses = Pack.Divisions
            .SelectMany(d => d.History.Select(r => r.Type).Append(d.Type))
            .Where(t => t.Length > 0)
            .GroupBy(t => t)
            .ToDictionary(g => g.Key, g => g.Count());
        foreach (var row in Types)
        {
            row.Uses = uses.GetValueOrDefault(row.Entry.Id);
        }
        // Ids are checked against the list in use, not only the pack's own, so types from an
        // overlay or joined pack are not reported as unknown.
        var known = _document.Types.Select(t => t.Id).ToHashSet();
        UnknownTypes = uses.Where(u => !known.Contains(u.Key))
            .Select(u => new UnknownType(u.Key, u.Value))
            .OrderBy(u => u.Id)
            .ToList();
        OnPropertyChanged(nameof(HasUnknownTypes));
        OnPropertyChanged(nameof(SourceText));
        OnPropertyChanged(nameof(CopyText));
        OnPropertyChanged(nameof(HasOwnTypes));
        OnPropertyChanged(nameof(TypeChoices));
    }

    // The document outlives the page, so its handlers must be let go of when the page closes.
    public void Detach()
    {
        _document.Replaced -= Rebuild;
        _document.Committed -= RefreshUsage;
    }
}

public sealed record UnknownType(string Id, int Uses)
{
    public string Text => $"\"{Id}\" is used {Uses} times but is not a known type.";
}

public sealed partial class TypeRow : ObservableObject
{
    private readonly TypesPageViewModel _page;

    public TypeRow(TypesPageViewModel page, DivisionTypeEntry entry, bool editable)
    {
        _page = page;
        Entry = entry;
        IsEditable = editable;
    }

    public DivisionTypeEntry Entry { get; }

    /// <summary>
    /// Whether this list is the pack's own and so may be edited; when it belongs to the
    /// overlay beside the pack or to the country pack (see <see cref="PackDocument"/>) the
    /// rows are shown as what Ættir's compiler will use, untouched.
    /// </summary>
    public bool IsEditable { get; }
    public bool IsBuiltIn => !IsEditable;

    /// <summary>How many places use this type, shown beside it so the ones nothing uses show.</summary>
    [ObservableProperty]
    private int uses;

    /// <summary>
    /// UsesText is derived from Uses, so it has to be raised with it.
    /// </summary>
    partial void OnUsesChanged(int value) => OnPropertyChanged(nameof(UsesText));

    public string UsesText => Uses == 0 ? "unused" : $"used {Uses}×";

    public string Id
    {
        get => Entry.Id;
        // An id of only spaces trims to empty and is refused by the rename.
        set => _page.RenameType(this, value.Trim());
    }

    public string Label
    {
        get => Entry.Label;
        set
        {
            Entry.Label = value;
            _page.Document.Edited($"Changed the label of the type {Entry.Id}");
        }
    }

    public string? English
    {
        get => Entry.English;
        set
        {
            // A blank English name is stored as null rather than as spaces.
            Entry.English = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
            _page.Document.Edited($"Changed the English name of the type {Entry.Id}");
        }
    }

    /// <summary>How high the type sits.</summary>
    public decimal? Level
    {
        get => Entry.Level;
        set
        {
            // An empty level becomes 0, and the cast drops any fraction, so 2.7 becomes 2.
            Entry.Level = (int)(value ?? 0);
            _page.Document.Edited($"Changed the level of the type {Entry.Id}");
        }
    }

    public bool Historical
    {
        get => Entry.Historical;
        set
        {
            Entry.Historical = value;
            _page.Document.Edited($"Changed whether the type {Entry.Id} is historical");
        }
    }

    /// <summary>
    /// Whether the type belongs to the church hierarchy rather than the civil one.
    /// </summary>
    public bool IsChurch
    {
        get => Entry.Hierarchy == "church";
        set
        {
            // Null stands for the civil hierarchy.
            Entry.Hierarchy = value ? "church" : null;
            _page.Document.Edited($"Changed the hierarchy of the type {Entry.Id}");
        }
    }

    /// <summary>
    /// Whether the type is shown in places; it is unless the entry says otherwise.
    /// </summary>
    public bool Shown
    {
        get => Entry.Shown ?? true;
        set
        {
            // Only false is written; being shown is stored as null, the same as an entry that
            // never said.
            Entry.Shown = value ? null : false;
            _page.Document.Edited($"Changed whether the type {Entry.Id} is shown in places");
        }
    }

    public string Words
    {
        get => string.Join(", ", Entry.Words);
        set
        {
            // Splits on commas, trims each word and drops empty ones, so "a, ,b" becomes two
            // words.
            Entry.Words = value.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).ToList();
            _page.Document.Edited($"Changed the words for the type {Entry.Id}");
        }
    }

    [RelayCommand]
    private void Remove() => _page.RemoveType(this);

    public void Refresh() => OnPropertyChanged(string.Empty);
}

/// <summary>One coverage entry: from which date the pack holds every division of a type.</summary>
public sealed partial class CoverageRow(TypesPageViewModel page, CoverageEntry entry) : ObservableObject
{
    public CoverageEntry Entry { get; } = entry;

    /// <summary>The types to choose from, shown as TypeChoiceTemplate shows them.</summary>
    public IReadOnlyList<TypeChoice> TypeChoices => page.TypeChoices;

    public TypeChoice? Type
    {
        // Null when the entry's type is not among the choices.
        get => TypeChoices.FirstOrDefault(c => c.Id == Entry.Type);
        set
        {
            // Clearing the selection or choosing the same type records no edit.
            if (value is null || value.Id == Entry.Type) return;
            Entry.Type = value.Id;
            page.Document.Edited($"Changed the coverage of {value.Id}");
        }
    }

    public string From
    {
        get => Entry.CompleteFrom;
        set
        {
            Entry.CompleteFrom = DateText.Required(value, isEnd: false);
            page.Document.Edited($"Changed when {Entry.Type} is complete from");
            // The validity shown beside the date is worked out again after each change.
            OnPropertyChanged(nameof(FromInvalid));
        }
    }

    public bool FromInvalid => DateText.IsBad(Entry.CompleteFrom);

    [RelayCommand]
    private void Remove() => page.RemoveCoverage(this);
}

/// <summary>One union the country was in: with whom, from and to.</summary>
public sealed partial class UnionRow(TypesPageViewModel page, UnionEntry entry) : ObservableObject
{
    public UnionEntry Entry { get; } = entry;

    /// <summary>The countries of the union, as codes separated by commas.</summary>
    public string With
    {
        get => string.Join(", ", Entry.With);
        set
        {
            Entry.With = value.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).ToList();
            page.Document.Edited("Changed a union");
        }
    }

    public string From
    {
        get => Entry.StartDate;
        set
        {
            Entry.StartDate = DateText.Required(value, isEnd: false);
            page.Document.Edited("Changed when a union started");
        }
    }

    public string? To
    {
        get => Entry.EndDate;
        set
        {
            // A null end date is passed on as empty text.
            Entry.EndDate = DateText.Optional(value ?? "", isEnd: true);
            page.Document.Edited("Changed when a union ended");
        }
    }

    [RelayCommand]
    private void Remove() => page.RemoveUnion(this);
}
