using Avalonia.Controls;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Ralnelor.Core.Editing;
using Ralnelor.Core.Model;
using Ralnelor.Core.Settings;
using Ralnelor.Core.Validation;
using System.Collections.ObjectModel;

namespace Ralnelor.ViewModels;

/// <summary>The list-and-editor view of a pack: its divisions on a split, a shared
/// filter bar, and on the right the editor for whatever is selected.</summary>
public sealed partial class DivisionsViewModel : ObservableObject
{
    private readonly PackDocument _document;
    private readonly IEditorHost _host;
    // Set while the filter controls are being filled in from a new pack or left behind when
    // one closes; otherwise each change rebuilds the list that owns the search box.
    private bool _refreshing;
    // The path whose remembered tree state is loaded; reopening the same path keeps what
    // is already there.
    private string? _openStatePath;
    private readonly HashSet<Division> _new = [];
    // One row object is kept per division so its expanded state survives the rows being rebuilt.
    private readonly Dictionary<Division, DivisionRow> _rows = [];

    public ObservableCollection<DivisionRow> Rows { get; } = [];

    public DivisionsViewModel(PackDocument document, IEditorHost host)
    {
        _document = document;
        _host = host;
        // When a stored value differs from the default, its change handler runs here as well: it
        // writes the same setting back and refreshes before the filters exist.
        AsTree = host.Settings.ListAsTree;
        ShowIds = host.Settings.ListShowsIds;
        // Detach undoes these two subscriptions.
        _document.Committed += OnCommitted;
        _document.Replaced += OnReplaced;
        ReadOpenState();
        // Before RefreshList: the filters must hold their "all" options first.
        RebuildFilters();
        RefreshList();
        ShowSaved();
    }

    /// <summary>Opens the editor on a division, rebuilding the list or clearing a filter if
    /// that is what it takes.</summary>
    public void Select(string id)
    {
        if (!_document.ById.TryGetValue(id, out Division? division))
        {
            _host.Notify($"{id} is not in the pack.");
            return;
        }
        // Filters are cleared first, since ShowsTree depends on them. Only then can it be known
        // whether the tree hides the row under a closed ancestor.
        if (!Rows.Any(r => r.Division == division))
            ClearFilters();
        if (ShowsTree && !Rows.Any(r => r.Division == division))
        {
            foreach (string ancestor in PackEdits.Ancestors(_document.ById, division))
                SetOpen(ancestor, true);
            RefreshList();
        }
        SelectedRow = Rows.FirstOrDefault(r => r.Division == division);
    }

    // A division is open unless the list starts collapsed; the toggled set holds the
    // exceptions to that default.
    private bool IsOpen(string id) => _openState.Collapsed == _toggled.Contains(id);

    // What is remembered for the open file: whether the list starts collapsed, which
    // divisions differ from that, the selection and where the editor was scrolled.
    private SavedPackTree _openState = new();
    private HashSet<string> _toggled = [];

    private void ReadOpenState()
    {
        string? path = _document.Path;
        if (path == _openStatePath)
            return;
        // True whenever the previous read had no path, that is, the pack was unsaved until now.
        bool first = _openStatePath is null;
        _openStatePath = path;
        // A pack that has not been saved anywhere yet is not known by name, so it gets no
        // preferences of its own until it has one.
        if (path is null)
            return;
        SavedPackTree state = _host.Settings.PackTreeOf(path);
        // What was opened and closed before the pack had a path carries over to a file
        // that has no memory of its own.
        if (first && _toggled.Count + (_openState.Collapsed ? 1 : 0) > 0
            && state.Toggled.Count == 0 && !state.Collapsed)
        {
            state.Collapsed = _openState.Collapsed;
            state.Toggled = [.. _toggled];
        }
        // So do the selection and where the editor was scrolled.
        if (first && _openState.Selected is not null)
        {
            state.Selected = _openState.Selected;
            state.EditorSection = _openState.EditorSection;
            state.EditorSectionOffset = _openState.EditorSectionOffset;
        }
        // The exception set is a copy; SetOpen writes a fresh copy back on every change.
        _openState = state;
        _toggled = [.. state.Toggled];
    }

    private void SetOpen(string id, bool open)
    {
        // A division that goes back to the default state leaves the exception set; one that
        // departs from it joins. With the list open by default, closing "x" adds it. The saved
        // copy is rewritten only when the set actually changed.
        if (open == !_openState.Collapsed ? _toggled.Remove(id) : _toggled.Add(id))
            _openState.Toggled = [.. _toggled];
    }

    // No expander control of its own: toggling a row with something underneath it
    // rebuilds the list.
    [RelayCommand]
    private void ToggleOpen(DivisionRow? row)
    {
        if (row is not null && row.HasChildren)
        {
            SetOpen(row.Id, !row.IsOpen);
            RefreshList();
        }
    }

    /// <summary>Right on a division that has something under it and is not open: open it.
    /// On one that is open: move to the first row under it. False otherwise.</summary>
    public bool OpenSelected()
    {
        if (!ShowsTree || SelectedRow is not { HasChildren: true } row)
            return false;
        if (!row.IsOpen)
            ToggleOpen(row);
        else
        {
            // An open division's children follow it directly, so the next row is its first child.
            int index = Rows.IndexOf(row) + 1;
            if (index < Rows.Count)
                SelectedRow = Rows[index];
        }
        return true;
    }

    /// <summary>Left on a division that is open: close it. On one that is not, or one that
    /// has nothing under it: move up to what it is under. False at the top.</summary>
    public bool CloseSelected()
    {
        if (!ShowsTree || SelectedRow is not { } row)
            return false;
        if (row.IsOpen)
        {
            ToggleOpen(row);
            return true;
        }
        // Rows are in tree order, so the nearest earlier row that is less deep is the parent.
        // Nothing is found at depth 0.
        for (int i = Rows.IndexOf(row) - 1; i >= 0; i--)
            if (Rows[i].Depth < row.Depth)
            {
                SelectedRow = Rows[i];
                return true;
            }
        return false;
    }

    [RelayCommand]
    private void ExpandAll() => SetAllOpen(true);

    [RelayCommand]
    private void CollapseAll() => SetAllOpen(false);

    private void SetAllOpen(bool open)
    {
        // "Expand all" and "collapse all" set the default and forget the divisions that
        // were opened or closed one by one.
        _openState.Collapsed = !open;
        _toggled.Clear();
        _openState.Toggled = [];
        RefreshList();
    }

    /// <summary>Whether a division was added here and is still treated as new.</summary>
    public bool IsNewDivision(Division d) => _new.Contains(d);

    /// <summary>Called after a name changed; a new division stops being new unless it keeps
    /// following.</summary>
    public void Renamed(Division d, bool keepFollowing)
    {
        if (!keepFollowing)
            _new.Remove(d);
        if (_rows.TryGetValue(d, out DivisionRow? row))
            row.Refresh();
    }

    public void RefreshRow(Division d)
    {
        if (_rows.TryGetValue(d, out DivisionRow? row))
            row.Refresh();
    }

    // --- Add and delete ---

    [RelayCommand]
    private Task NewDivisionAsync() => AddAsync(null);

    [RelayCommand]
    private Task AddChildAsync() => AddAsync(Editor?.Division);

    private async Task AddAsync(Division? parent)
    {
        NewDivisionDialogViewModel dialog = new(_document, parent)
        {
            Title = parent is null ? "New division" : $"New division within {parent.Name}"
        };
        if (await _host.ShowDialogAsync(dialog) != DialogResult.Confirm)
            return;
        Division division = PackEdits.NewDivision(_document.Pack, _document.Types,
            dialog.Name.Trim(), dialog.Type?.Id ?? "",
            string.IsNullOrWhiteSpace(dialog.ParentText) ? null : dialog.ParentText.Trim(),
            DateText.Optional(dialog.StartText, isEnd: false));
        // Added to the new set before the commit, whose refresh builds the row; it is selected
        // only once the list holds it.
        _document.Pack.Divisions.Add(division);
        _new.Add(division);
        _document.Commit($"Added {division.Name}");
        Select(division.Id);
    }

    // A division with references to it cannot just vanish: what referred to it would
    // point at nothing. The dialog warns and offers a choice of what happens to those
    // references.
    [RelayCommand]
    private async Task DeleteAsync()
    {
        if (Editor?.Division is not { } division)
            return;
        List<DivisionReference> references = PackEdits.ReferencesTo(_document.Pack, division.Id)
            .Where(r => r.Owner != division).ToList();
        DeleteDivisionDialogViewModel dialog = new(division, references)
        {
            Title = $"Delete {division.Name}?"
        };
        if (await _host.ShowDialogAsync(dialog) != DialogResult.Confirm)
            return;
        // Taken before the commit, because the commit rebuilds the list without the row.
        // Afterwards the row that moved into its place is selected, or the new last one: deleting
        // row 4 of 5 leaves rows 0-3 and selects 3.
        int index = Rows.ToList().FindIndex(r => r.Division == division);
        PackEdits.DeleteDivision(_document.Pack, division, dialog.RemoveReferences);
        _document.Commit(dialog.RemoveReferences && references.Count > 0
            ? $"Deleted {division.Name} and {references.Count} references to it"
            : $"Deleted {division.Name}");
        SelectedRow = Rows.Count == 0 ? null : Rows[Math.Clamp(index, 0, Rows.Count - 1)];
        _host.Notify($"Deleted {division.Name}. Undo with Ctrl+Z.");
    }

    private void OnCommitted()
    {
        // Any edit can change the divisions and types the filters offer.
        ReadOpenState();
        RebuildFilters();
        RefreshList();
        Editor?.RefreshDerived();
        // ReadOpenState may have switched to another path's state, so the selection is written
        // into the current one.
        _openState.Selected = Editor?.Division.Id;
        OnPropertyChanged(nameof(IsEmptyPack));
    }

    // New documents: everything built up around the old one is gone with it.
    private void OnReplaced()
    {
        string? selected = Editor?.Division.Id;
        // After the editor's division id has been taken, since the editor is dropped or replaced
        // below.
        ReadOpenState();
        // Rows are keyed by the old Division objects, so none of them can be reused. The selection
        // is found again by id.
        _rows.Clear();
        _new.Clear();
        RebuildFilters();
        // Clearing may move the selection; held back here, that neither flushes the new document
        // nor opens an editor.
        _refreshing = true;
        Rows.Clear();
        _refreshing = false;
        RefreshList();
        SelectedRow = selected is null ? null : Rows.FirstOrDefault(r => r.Division.Id == selected);
        // Setting SelectedRow to null when it already was null raises no change, so the editor is
        // dropped explicitly.
        if (SelectedRow is null)
        {
            Editor = null;
            OnPropertyChanged(nameof(HasEditor));
        }
    }

    public void Detach()
    {
        _document.Committed -= OnCommitted;
        _document.Replaced -= OnReplaced;
    }

    [ObservableProperty]
    public partial DivisionRow? SelectedRow { get; set; }

    partial void OnSelectedRowChanged(DivisionRow? value)
    {
        if (_refreshing)
            return; // Rebuilding the rows moves the selection around; the editor is not shown then.
        // The previous division's edits are committed as a unit; opening another is not one of them.
        _document.Flush();
        Editor = value is null ? null : new DivisionEditorViewModel(_document, _host, this, value.Division);
        OnPropertyChanged(nameof(HasEditor));
    }

    [ObservableProperty]
    public partial DivisionEditorViewModel? Editor { get; private set; }

    partial void OnEditorChanged(DivisionEditorViewModel? value) => _openState.Selected = value?.Division.Id;

    public bool HasEditor => Editor is not null;

    // Which section the editor's page is scrolled to and how far off its top that section's
    // heading is.
    public (int Section, double Offset) EditorPlace
    {
        get => (_openState.EditorSection, _openState.EditorSectionOffset);
        set => (_openState.EditorSection, _openState.EditorSectionOffset) = value;
    }

    private void ShowSaved()
    {
        // A pack opened again later is shown with the same division opened in the editor.
        if (_openState.Selected is not { } selected
            || !_document.ById.TryGetValue(selected, out Division? division))
            return;
        // Selected through the list where it shows; where it does not, the editor is
        // opened on it directly.
        DivisionRow? row = Rows.FirstOrDefault(r => r.Division == division);
        // In the tree the division may sit under a closed one and have no row.
        if (row is not null)
            SelectedRow = row;
        else
        {
            Editor = new DivisionEditorViewModel(_document, _host, this, division);
            OnPropertyChanged(nameof(HasEditor));
        }
    }

    public bool IsEmptyPack => _document.Pack.Divisions.Count == 0;

    // --- Filters ---

    [ObservableProperty]
    public partial string SearchText { get; set; } = "";

    [ObservableProperty]
    public partial FilterOption? TypeFilter { get; set; }

    [ObservableProperty]
    public partial FilterOption? StatusFilter { get; set; }

    [ObservableProperty]
    public partial FilterOption? WithinFilter { get; set; }

    [ObservableProperty]
    public partial FilterOption? IssueFilter { get; set; }

    [ObservableProperty]
    public partial IReadOnlyList<FilterOption> TypeOptions { get; private set; } = [];

    [ObservableProperty]
    public partial IReadOnlyList<FilterOption> WithinOptions { get; private set; } = [];

    public IReadOnlyList<FilterOption> StatusOptions { get; } =
    [
        new("all", "Current and historical"),
        new("current", "Current only"),
        new("historical", "Historical only")
    ];

    public IReadOnlyList<FilterOption> IssueOptions { get; } =
    [
        new("all", "With or without issues"),
        new("errors", "With errors"),
        new("any", "With any issue")
    ];

    /// <summary>The tree, with what is open and closed, or everything as one list.</summary>
    [ObservableProperty]
    public partial bool AsTree { get; set; }

    /// <summary>Whether the internal identifiers are shown next to the names.</summary>
    [ObservableProperty]
    public partial bool ShowIds { get; set; }

    [ObservableProperty]
    public partial string CountText { get; private set; } = "";

    /// <summary>
    /// A filter that is still null counts as filtered, so RebuildFilters must run before the first
    /// refresh.
    /// </summary>
    public bool IsFiltered =>
        SearchText.Length > 0
        || TypeFilter?.Id != "all"
        || StatusFilter?.Id != "all"
        || WithinFilter?.Id != "all"
        || IssueFilter?.Id != "all";

    public bool ShowsTree => AsTree && !IsFiltered;

    [RelayCommand]
    private void ClearFilters()
    {
        // One refresh rather than one per filter: each filter change would otherwise
        // rebuild the list on its own.
        _refreshing = true;
        SearchText = "";
        // The first entry of each option list is always "all".
        TypeFilter = TypeOptions[0];
        StatusFilter = StatusOptions[0];
        WithinFilter = WithinOptions[0];
        IssueFilter = IssueOptions[0];
        _refreshing = false;
        RefreshList();
    }

    partial void OnSearchTextChanged(string value) => RefreshList();

    partial void OnTypeFilterChanged(FilterOption? value) => RefreshList();

    partial void OnStatusFilterChanged(FilterOption? value) => RefreshList();

    partial void OnWithinFilterChanged(FilterOption? value) => RefreshList();

    partial void OnIssueFilterChanged(FilterOption? value) => RefreshList();

    partial void OnAsTreeChanged(bool value)
    {
        _host.Settings.ListAsTree = value;
        RefreshList();
    }

    partial void OnShowIdsChanged(bool value)
    {
        _host.Settings.ListShowsIds = value;
        // Only the text changes, so rows are refreshed in place rather than rebuilt.
        foreach (DivisionRow r in Rows)
            r.Refresh();
    }

    private void RebuildFilters()
    {
        PlacePack pack = _document.Pack;
        List<FilterOption> types =
        [
            new("all", "All types"),
            .. pack.Divisions.Select(d => d.Type).Distinct()
                .Select(t => new FilterOption(t, $"{_document.TypeLabel(t)} ({pack.Divisions.Count(d => d.Type == t)})"))
                // Topmost level first, then by name.
                .OrderBy(o => _document.TypeOf(o.Id)?.Level ?? 99)
                .ThenBy(o => o.Name, StringComparer.CurrentCultureIgnoreCase)
        ];
        // Only divisions that have something under them are offered to filter by.
        HashSet<string> parents = pack.Divisions.Where(d => d.ParentId is not null)
            .Select(d => d.ParentId!).ToHashSet();
        List<FilterOption> within =
        [
            new("all", "Anywhere"),
            // By the same rule as the types to filter by: higher level first, and name
            // within a level.
            .. pack.Divisions.Where(d => parents.Contains(d.Id))
                .OrderBy(d => _document.TypeOf(d.Type)?.Level ?? 99)
                .ThenBy(d => d.Name, StringComparer.CurrentCultureIgnoreCase)
                .Select(d => new FilterOption(d.Id,
                    $"{d.Name} · {_document.TypeLabel(d.Type)}" +
                    (d.IsCurrent ? "" : $" · {IsoDate.Span(d.StartDate, d.EndDate)}")))
        ];
        // Change handlers are held back while the options are swapped. Each caller refreshes the
        // list afterwards. A filter whose option disappeared falls back to the first, "all",
        // entry.
        _refreshing = true;
        string type = TypeFilter?.Id ?? "all";
        string loc = WithinFilter?.Id ?? "all";
        TypeOptions = types;
        WithinOptions = within;
        TypeFilter = types.FirstOrDefault(o => o.Id == type) ?? types[0];
        WithinFilter = within.FirstOrDefault(o => o.Id == loc) ?? within[0];
        // These option lists never change, so they are set only the first time.
        StatusFilter ??= StatusOptions[0];
        IssueFilter ??= IssueOptions[0];
        _refreshing = false;
    }

    private void RefreshList()
    {
        if (_refreshing)
            return;
        PlacePack pack = _document.Pack;
        IReadOnlyDictionary<string, Division> byId = _document.ById;
        // An empty search gives no words, and All over no words matches every division.
        string[] words = SearchText.Split(' ', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        string type = TypeFilter?.Id ?? "all";
        string status = StatusFilter?.Id ?? "all";
        string within = WithinFilter?.Id ?? "all";
        string issues = IssueFilter?.Id ?? "all";

        // The tree when no filter is set, each row carrying whether it has children;
        // otherwise the matches as a flat list sorted by name.
        List<(Division Item, int Depth, bool HasChildren)> source;
        bool tree = ShowsTree;
        if (tree)
            source = TreeOrder(pack, byId);
        else
        {
            source = pack.Divisions.Where(d =>
            {
                if (type != "all" && d.Type != type) return false;
                // && binds tighter than ||, so this rejects either mismatch of status.
                if (status == "current" && !d.IsCurrent || status == "historical" && d.IsCurrent) return false;
                if (within != "all" && !PackEdits.Ancestors(byId, d).Contains(within)) return false;
                if (issues != "all")
                {
                    IEnumerable<ValidationIssue> issuesOfIt = _document.IssuesByDivision[d.Id];
                    bool any = issues == "errors"
                        ? issuesOfIt.Any(i => i.Severity == Severity.Error)
                        : issuesOfIt.Any();
                    if (!any)
                        return false;
                }
                return words.All(w => d.Name.Contains(w, StringComparison.CurrentCultureIgnoreCase)
                    || d.Id.Contains(w, StringComparison.OrdinalIgnoreCase)
                    || d.AlternativeNames.Any(n => n.Name.Contains(w, StringComparison.CurrentCultureIgnoreCase))
                    || d.History.Any(r => r.Name.Contains(w, StringComparison.CurrentCultureIgnoreCase)));
            }).OrderBy(d => d.Name, StringComparer.CurrentCultureIgnoreCase)
              .ThenBy(d => d.StartDate, StringComparer.Ordinal)
              .Select(d => (d, 0, false))
              .ToList();
        }

        // Rows are reused rather than recreated, so what is expanded and where the selection
        // is survive changes of the other filters.
        List<DivisionRow> rows = new(source.Count);
        foreach ((Division d, int depth, bool hasChildren) in source)
        {
            if (!_rows.TryGetValue(d, out DivisionRow? row))
            {
                row = new DivisionRow(d, _document, this);
                _rows[d] = row;
            }
            row.Depth = depth;
            row.InTree = tree;
            row.HasChildren = hasChildren;
            // Only a row with children can be open; flat-list rows never are.
            row.IsOpen = hasChildren && IsOpen(d.Id);
            row.Refresh();
            rows.Add(row);
        }
        // Rows for divisions that have gone (a merge that removed one) are no longer kept.
        foreach (Division gone in _rows.Keys.Where(d => !pack.Divisions.Contains(d)).ToList())
            _rows.Remove(gone);
        // With nothing selected, the division already open in the editor is looked for, so it gets
        // selected once its row shows.
        DivisionRow? previous = SelectedRow ?? (Editor is null ? null : _rows.GetValueOrDefault(Editor.Division));
        if (!rows.SequenceEqual(Rows))
        {
            // Filters are tightened step by step, and it is not good for a look at what is
            // there to end in having lost your place; where the selection carries over from,
            // only the rows that have appeared, vanished or moved are given back a change.
            _refreshing = true;
            Replace(rows);
            // A selection that is filtered out becomes null, but the editor stays, since this
            // change is not passed on while refreshing.
            SelectedRow = previous is not null && rows.Contains(previous) ? previous : null;
            _refreshing = false;
            if (SelectedRow is null && previous is not null
                && !pack.Divisions.Contains(previous.Division))
            {
                // The division that was open is no longer in the pack at all; closing the
                // editor is now the safe default.
                Editor = null;
                OnPropertyChanged(nameof(HasEditor));
            }
        }

        // In the tree, closed divisions hide rows, so only the total is given.
        CountText = tree || rows.Count == pack.Divisions.Count
            ? $"{pack.Divisions.Count} divisions"
            : $"{rows.Count} of {pack.Divisions.Count}";
        OnPropertyChanged(nameof(IsFiltered));
        OnPropertyChanged(nameof(ShowsTree));
    }

    // Only the stretch between the shared start and the shared end is replaced, so the
    // view is told about the rows that actually changed.
    private void Replace(List<DivisionRow> rows)
    {
        // Old [A,B,C,D] and new [A,X,D] share head A and tail D, so B and C are removed and X
        // inserted. The tail loop stops at head so the two never overlap.
        int head = 0;
        while (head < rows.Count && head < Rows.Count && ReferenceEquals(rows[head], Rows[head]))
            head++;
        int was = Rows.Count;
        int now = rows.Count;
        while (was > head && now > head && ReferenceEquals(Rows[was - 1], rows[now - 1]))
        {
            was--;
            now--;
        }
        // Removed from the back so the indices still to be removed do not shift.
        for (int i = was - 1; i >= head; i--)
            Rows.RemoveAt(i);
        for (int i = head; i < now; i++)
            Rows.Insert(i, rows[i]);
    }

    // --- Tree ---

    /// <summary>The open hierarchy, drawn with indentation rather than a treeview control.
    /// Children follow their parents in the same level ordering as the flat list; anything
    /// whose chain loops back on itself is shown flat underneath the tree rather than left
    /// out of the list entirely.</summary>
    private List<(Division Item, int Depth, bool HasChildren)> TreeOrder(
        PlacePack pack, IReadOnlyDictionary<string, Division> byId)
    {
        Dictionary<string, List<Division>> children = pack.Divisions
            .Where(d => d.ParentId is not null && byId.ContainsKey(d.ParentId) && d.ParentId != d.Id)
            .GroupBy(d => d.ParentId!).ToDictionary(g => g.Key, g => Sorted(g));
        List<Division> roots = Sorted(pack.Divisions.Where(d =>
            d.ParentId is null || !byId.ContainsKey(d.ParentId) || d.ParentId == d.Id));
        List<(Division, int, bool)> result = new(pack.Divisions.Count);
        HashSet<Division> seen = [];

        void Add(Division d, int depth)
        {
            if (!seen.Add(d))
                return;
            // Loops back to a seen division are cut by the check above; a division is never listed
            // twice.
            bool hasChildren = children.TryGetValue(d.Id, out List<Division>? below);
            result.Add((d, depth, hasChildren));
            // Closed, its children are left out; the row still shows that it has some.
            if (hasChildren && IsOpen(d.Id))
                foreach (Division child in below!)
                    Add(child, depth + 1);
        }
        foreach (Division root in roots)
            Add(root, 0);
        // Rows not reached from a root are either under a closed division or caught in a parent
        // loop. Only the loop is let through, so hidden children stay hidden; a division whose
        // chain merely runs into a loop counts as in one, because its walk also repeats.
        foreach (Division loopy in pack.Divisions.Where(d => !seen.Contains(d) && InLoop(d, byId)))
            result.Add((loopy, 0, false));
        return result;
    }

    private static bool InLoop(Division d, IReadOnlyDictionary<string, Division> byId)
    {
        HashSet<Division> seen = [];
        for (Division? at = d; at is not null; byId.TryGetValue(at.ParentId!, out at))
        {
            if (!seen.Add(at))
                return true;
            // These three stopping cases must match the root test in TreeOrder. Otherwise a
            // division could be neither a root, nor reached from one, nor found in a loop, and
            // would drop out of the list.
            if (at.ParentId is null || !byId.ContainsKey(at.ParentId) || at.ParentId == at.Id)
                return false;
        }
        return false;
    }

    /// <summary>
    /// Level, then current before historical, then name, then start date.
    /// </summary>
    private List<Division> Sorted(IEnumerable<Division> divisions) =>
        [.. divisions.OrderBy(d => _document.TypeOf(d.Type)?.Level ?? 99)
            .ThenBy(d => d.IsCurrent ? 0 : 1)
            .ThenBy(d => d.Name, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(d => d.StartDate, StringComparer.Ordinal)];
}
