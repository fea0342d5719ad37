/*
 * Edits one division of a pack in place and keeps the bound view and the pack document in step.
 * Each change writes straight into the Division model, is recorded with the document (Edited for
 * typed fields, Commit for discrete actions) and raises the property notifications that depend on
 * it. Name, type and parent edits also rewrite the latest history period, and while the division
 * is new its id follows the suggested slug. Periods, events and alternative names are mirrored in
 * row collections that are rebuilt after re-sorting. Coordinates and boundaries come from typing,
 * map clicks, a lookup dialog or GeoJSON files beside the pack, with file boundaries loaded
 * asynchronously into a private cache. RefreshDerived recomputes children, timeline and issues
 * from the whole pack, and the owning page is told of id and header changes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Ralnelor.Core.Editing;
using Ralnelor.Core.Geo;
using Ralnelor.Core.Model;
using Ralnelor.Core.Online;
using Ralnelor.Core.Validation;

namespace Ralnelor.ViewModels;

public sealed partial class DivisionEditorViewModel : ObservableObject
{
    /// <summary>
    /// The pack being edited: every change is reported to it, and ById, TypeLabel, TypeChoices and
    /// IssuesByDivision are read from it.
    /// </summary>
    private readonly PackDocument _document;
    private readonly IEditorHost _host;
    /// <summary>
    /// The owning page, asked whether the division is new and told through Renamed and RefreshRow
    /// when its id or header changes.
    /// </summary>
    private readonly DivisionsViewModel _page;

    /// <summary>
    /// Boundary read from the file named by GeometryRef. It is null when there is no file, when the
    /// division stores its own geometry, or when the load found nothing, and only LoadGeometryAsync
    /// sets it.
    /// </summary>
    private JsonElement? _fileGeometry;
    /// <summary>
    /// The reference that _fileGeometry was loaded for, so that a file is not reported missing
    /// before its own load has finished.
    /// </summary>
    private string? _loadedRef;

    public DivisionEditorViewModel(PackDocument document, IEditorHost host, DivisionsViewModel page,
        Division division)
    {
        _document = document;
        _host = host;
        _page = page;
        Division = division;

        // IdText starts equal to the id, so IdChanged is false until the user types.
        IdText = division.Id;
        // A division that already existed is never moved behind anyone's back.
        IsNew = page.IsNewDivision(division);

        foreach (var record in division.History)
            Periods.Add(new PeriodRow(document, this, record));

        foreach (var item in division.Events)
            Events.Add(new EventRow(document, this, item));

        foreach (var name in division.AlternativeNames)
            Names.Add(new NameRow(document, name, division.Name, RemoveName));

        // Runs after the row collections are filled, because RefreshDerived refreshes every period
        // row.
        RefreshDerived();
        // Not awaited: the constructor returns at once, and Map stays Empty until the file load
        // ends in RefreshGeography.
        _ = LoadGeometryAsync();
    }

    public Division Division { get; }

    /// <summary>
    /// While true, each name or type edit moves the id to the suggestion. Any rename not marked
    /// "auto" clears it for good.
    /// </summary>
    public bool IsNew { get; private set; }

    public ObservableCollection<PeriodRow> Periods { get; } = [];
    public ObservableCollection<EventRow> Events { get; } = [];
    public ObservableCollection<NameRow> Names { get; } = [];

    // The header ------------------------------------------------------------

    /// The name to show for this division, whatever it is called today.
    public string Heading => string.IsNullOrWhiteSpace(Division.Name) ? "Unnamed division" : Division.Name;

    public string TypeText => _document.TypeLabel(Division.Type);

    public string SpanText
    {
        get
        {
            var span = IsoDate.Span(Division.StartDate, Division.EndDate);
            // The exact result "?–" is shown in words instead.
            return span == "?–" ? "No dates yet" : span;
        }
    }

    public bool IsCurrent => Division.IsCurrent;

    public string Lineage
    {
        get
        {
            // Ancestor names are reversed from the order Ancestors yields them and joined with " ›
            // ". A division with no ancestors reads "Top level".
            var names = PackEdits.Ancestors(_document.ById, Division)
                .Select(_document.NameOf).Reverse().ToList();
            return names.Count == 0 ? "Top level" : string.Join(" › ", names);
        }
    }

    // Name and type, then their history -------------------------------------

    public bool HasHistory => Division.History.Count > 0;

    /// <summary>
    /// The period with the greatest start by ordinal string order, which matches date order for ISO
    /// dates of the same length. Empty starts sort first, and it is null when there is no history.
    /// </summary>
    private TemporalRecord? Latest =>
        Division.History.OrderBy(r => r.StartDate, StringComparer.Ordinal).LastOrDefault();

    public string Name
    {
        get => Division.Name;
        set
        {
            if (value == Division.Name) return;
            // The newest period gets the same name, and its row is refreshed, so the history and
            // the division's own field agree.
            if (Latest is { } latest) { latest.Name = value; PeriodRowOf(latest)?.Refresh(); }
            Division.Name = value;
            // For a new division this may change the id before the edit is even recorded.
            FollowNameAndType();
            _document.Edited($"Renamed {value}");
            RefreshHeader();
        }
    }

    public TypeChoice? Type
    {
        get => ChoiceFor(Division.Type);
        set
        {
            // A null selection, such as one made while the list is being replaced, is ignored, as
            // is re-picking the current type.
            if (value == null || value.Id == Division.Type) return;
            if (Latest is { } latest) { latest.Type = value.Id; PeriodRowOf(latest)?.Refresh(); }
            Division.Type = value.Id;
            FollowNameAndType();
            _document.Edited($"Changed the type of {Division.Name}");
            RefreshHeader();
        }
    }

    /// <summary>
    /// Includes the current type even when it is not documented, so the picker can still show it.
    /// </summary>
    public IReadOnlyList<TypeChoice> TypeChoices => TypeChoicesWith(Division.Type);

    public string ParentText
    {
        get => Division.ParentId ?? "";
        set
        {
            // Blank text means no parent. Other text is trimmed, so " north " and "north" name the
            // same parent.
            var id = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
            if (id == Division.ParentId) return;
            if (Latest is { } latest)
            {
                latest.ParentId = id;
                // The period now states its parent explicitly, even when that parent is null (top
                // level).
                latest.HasParentId = true;
                PeriodRowOf(latest)?.Refresh();
            }
            Division.ParentId = id;
            _document.Edited($"Changed the parent of {Division.Name}");
            OnPropertyChanged(nameof(ParentName));
            OnPropertyChanged(nameof(ParentMissing));
            OnPropertyChanged(nameof(Lineage));
        }
    }

    public string ParentName
    {
        get
        {
            // Three cases: no parent, a parent found in the pack (name and type label), or an id
            // that matches no division.
            if (Division.ParentId == null) return "None: top level";
            return _document.ById.TryGetValue(Division.ParentId, out var parent)
                ? $"{parent.Name} · {_document.TypeLabel(parent.Type)}" : "Not in the pack";
        }
    }

    public bool ParentMissing =>
        Division.ParentId != null && !_document.ById.ContainsKey(Division.ParentId);

    public IReadOnlyList<DivisionChoice> DivisionChoices => _document.DivisionChoices;

    public string StartDate
    {
        get => Division.StartDate;
        set
        {
            // Unlike Name, there is no equality check here, so every set records an edit.
            Division.StartDate = DateText.Optional(value, isEnd: false);
            _document.Edited($"Changed when {Division.Name} starts");
            RefreshHeader();
        }
    }

    public string EndDate
    {
        get => Division.EndDate;
        set
        {
            Division.EndDate = DateText.Optional(value, isEnd: true);
            _document.Edited($"Changed when {Division.Name} ends");
            RefreshHeader();
        }
    }

    public bool StartIsBad => DateText.IsBad(Division.StartDate);
    public bool EndIsBad => DateText.IsBad(Division.EndDate);

    public string Notes
    {
        get => Division.Notes;
        set
        {
            Division.Notes = value;
            _document.Edited($"Changed the notes on {Division.Name}");
        }
    }

    // The id -----------------------------------------------------------------

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IdChanged))]
    public partial string IdText { get; set; } = "";

    [ObservableProperty] public partial string? IdError { get; set; }

    /// <summary>
    /// Trimmed before comparing, so surrounding spaces alone do not count as a change.
    /// </summary>
    public bool IdChanged => IdText.Trim() != Division.Id;

    /// What the pack would suggest now, for accepting or ignoring.
    public string SuggestedId => Slug.Unique(
        Slug.DivisionId(_document.Pack.Id, _document.TypeOf(Division.Type), Division.Type, Division.Name),
        id => id != Division.Id && _document.ById.ContainsKey(id));

    /// <summary>
    /// Offered only for divisions that are not new (those follow the suggestion themselves), when a
    /// different suggestion exists, and when the id lacks the pack's slug prefix. If Slug.Make of
    /// the pack id gives "abc", then "abc-north" gets no offer, while "north" does.
    /// </summary>
    public bool CanUseSuggestedId =>
        !IsNew && SuggestedId.Length > 0 && SuggestedId != Division.Id
        && !Division.Id.StartsWith(Slug.Make(_document.Pack.Id) + "-", StringComparison.Ordinal);

    [RelayCommand]
    private void ApplyId()
    {
        // The checks run in this order: unchanged text just clears the error, then empty text is
        // refused, then ids used by another division. That last check is an ordinal comparison and
        // excludes this division by reference.
        var id = IdText.Trim();
        if (id == Division.Id) { IdError = null; return; }
        if (id.Length == 0) { IdError = "A division needs an id."; return; }
        if (_document.Pack.Divisions.Any(d => !ReferenceEquals(d, Division) && d.Id == id))
        { IdError = $"Another division already has the id {id}."; return; }
        // "hand" marks a rename made by the user: IsNew is cleared and the host shows a notice.
        RenameTo(id, "hand");
    }

    [RelayCommand]
    private void ResetId()
    {
        IdText = Division.Id;
        IdError = null;
    }

    [RelayCommand]
    private void UseSuggestedId()
    {
        // Goes through ApplyId, so the same checks and messages apply.
        IdText = SuggestedId;
        ApplyId();
    }

    private void RenameTo(string id, string by)
    {
        // Returns the number of references it rewrote, which is used only in the messages.
        var count = PackEdits.RenameDivision(_document.Pack, Division, id);
        _page.Renamed(Division, keepFollowing: by == "auto");
        // IsNew survives only an automatic rename.
        IsNew = by == "auto" && IsNew;
        IdText = id;
        IdError = null;
        _document.Commit(count > 0
            ? $"Changed the id of {Division.Name} to {id} (and {count} references)"
            : $"Changed the id of {Division.Name} to {id}");
        // Division.Id is not observable, so the properties computed from it are raised by hand.
        OnPropertyChanged(nameof(IdChanged));
        OnPropertyChanged(nameof(SuggestedId));
        OnPropertyChanged(nameof(CanUseSuggestedId));
        if (by != "auto") _host.Notify(count > 0
            ? $"Id changed, with {count} references to it." : "Id changed.");
    }

    /// <summary>
    /// Called after every name or type change. The suggestion is always re-announced, but the id
    /// follows it only while the division is new.
    /// </summary>
    private void FollowNameAndType()
    {
        OnPropertyChanged(nameof(SuggestedId));
        OnPropertyChanged(nameof(CanUseSuggestedId));
        // An empty name leaves the id alone, so clearing the name does not rename the division to
        // a bare prefix.
        if (!IsNew || Division.Name.Length == 0) return;
        var suggested = SuggestedId;
        if (suggested == Division.Id) return;
        // No ApplyId check is needed here: Slug.Unique already skipped ids held by other
        // divisions.
        PackEdits.RenameDivision(_document.Pack, Division, suggested);
        _page.Renamed(Division, keepFollowing: true);
        IdText = suggested;
        IdError = null;
        // No commit here: the field it came from is still being edited, and
        // that is where the title bar catches up.
    }

    // History ----------------------------------------------------------------

    public bool HasPeriods => Periods.Count > 0;

    [RelayCommand]
    private void AddPeriod()
    {
        // A new period starts the day after the latest one ends and copies its name and type. When
        // NextDay gives null, the start is left empty for the user.
        var latest = Latest;
        var record = new TemporalRecord
        {
            StartDate = latest != null
                ? IsoDate.NextDay(latest.EndDate) ?? ""
                : Division.StartDate ?? "",
            Name = latest?.Name ?? Division.Name,
            Type = latest?.Type ?? Division.Type,
        };
        // Only the very first period copies the division's parent; later periods set none here.
        if (latest == null && Division.ParentId != null)
        {
            record.ParentId = Division.ParentId;
            record.HasParentId = true;
        }
        Division.History.Add(record);
        // Sorted before the rows are rebuilt, so row order matches the model.
        PackEdits.SortByDate(Division);
        RebuildPeriods();
        // Syncs the division's own fields from the history and raises everything that may have
        // changed with them.
        HistoryChanged();
        _document.Commit($"Added a period to {Division.Name}");
    }

    public void RemovePeriod(PeriodRow row)
    {
        // Removing an item keeps the remaining order, so the rows are not rebuilt.
        Division.History.Remove(row.Record);
        Periods.Remove(row);
        HistoryChanged();
        _document.Commit($"Removed a period from {Division.Name}");
    }

    /// The open end of the period before this one is now over, since a
    /// change must end the period it ends.
    public void CloseOpenPeriodBefore(TemporalRecord record)
    {
        // Picks the period with the greatest valid start strictly earlier than this record's
        // start. With starts 1900-01-01 and 1920-05-01 and a record starting 1950-01-01, it picks
        // the 1920 period. Invalid starts take no part.
        if (!IsoDate.IsValid(record.StartDate)) return;
        var previous = Division.History
            .Where(r => !ReferenceEquals(r, record) && IsoDate.IsValid(r.StartDate)
                        && string.CompareOrdinal(r.StartDate, record.StartDate) < 0)
            .OrderBy(r => r.StartDate, StringComparer.Ordinal)
            .LastOrDefault();
        // Only an open end is filled in; a period that already has an end is left as it is.
        if (previous is { EndDate: null })
        {
            var ends = IsoDate.PreviousDay(record.StartDate);
            if (ends != null) { previous.EndDate = ends; PeriodRowOf(previous)?.Refresh(); }
        }
    }

    /// Called when a period's start date or name changes.
    public void HistoryChanged()
    {
        // The division's fields are derived from the history first, and then every property read
        // from them is raised.
        PackEdits.SyncFromHistory(Division);
        OnPropertyChanged(nameof(Name));
        OnPropertyChanged(nameof(Type));
        OnPropertyChanged(nameof(ParentText));
        OnPropertyChanged(nameof(ParentName));
        OnPropertyChanged(nameof(ParentMissing));
        OnPropertyChanged(nameof(StartDate));
        OnPropertyChanged(nameof(EndDate));
        OnPropertyChanged(nameof(HasHistory));
        OnPropertyChanged(nameof(HasPeriods));
        RefreshHeader();
    }

    public void PeriodDatesChanged()
    {
        // Keeping the periods in order is what most of the format's rules
        // check, and what reading the file back expects to find. The rows are built again once the focus has
        // moved on (a Tab out of a date), so the box it moved to goes with its row and the keys reach the window.
        if (PackEdits.SortByDate(Division)) Avalonia.Threading.Dispatcher.UIThread.Post(RebuildPeriods);
        // Rows are refreshed at once even when a rebuild is pending, so their shown values are
        // current until it runs.
        foreach (var row in Periods) row.Refresh();
    }

    [RelayCommand]
    private void StartHistory()
    {
        // The first period copies the division's current fields, so starting a history says the
        // same as the division did.
        Division.History.Add(new TemporalRecord
        {
            StartDate = Division.StartDate ?? "",
            EndDate = Division.EndDate,
            Name = Division.Name,
            Type = Division.Type,
            ParentId = Division.ParentId,
            HasParentId = Division.ParentId != null,
        });
        RebuildPeriods();
        HistoryChanged();
        _document.Commit($"Started the history of {Division.Name}");
    }

    private void RebuildPeriods()
    {
        Periods.Clear();
        foreach (var record in Division.History) Periods.Add(new PeriodRow(_document, this, record));
        OnPropertyChanged(nameof(HasPeriods));
    }

    /// <summary>
    /// Matched by reference, because two periods can hold equal values.
    /// </summary>
    private PeriodRow? PeriodRowOf(TemporalRecord record) =>
        Periods.FirstOrDefault(p => ReferenceEquals(p.Record, record));

    // Events -----------------------------------------------------------------

    public bool HasEvents => Events.Count > 0;

    [RelayCommand]
    private void AddEvent()
    {
        // A first event is "established" on the division's start date. Later ones are "absorbed"
        // on the day after the end when the division has ended, and otherwise "boundary-change"
        // with an empty date.
        var latest = Division.Events.Count == 0
            ? new DivisionEvent { Date = Division.StartDate ?? "", Type = "established" }
            : new DivisionEvent
            {
                Date = Division.EndDate is { } ends ? IsoDate.NextDay(ends) ?? "" : "",
                Type = Division.EndDate == null ? "boundary-change" : "absorbed",
            };
        Division.Events.Add(latest);
        PackEdits.SortByDate(Division);
        RebuildEvents();
        _document.Commit($"Added an event to {Division.Name}");
    }

    public void RemoveEvent(EventRow row)
    {
        Division.Events.Remove(row.Event);
        Events.Remove(row);
        OnPropertyChanged(nameof(HasEvents));
        _document.Commit($"Removed an event from {Division.Name}");
    }

    public void EventDatesChanged()
    {
        // Rows are rebuilt only when sorting changed the order, and posted for the same focus
        // reason as periods.
        if (PackEdits.SortByDate(Division)) Avalonia.Threading.Dispatcher.UIThread.Post(RebuildEvents);
    }

    private void RebuildEvents()
    {
        Events.Clear();
        foreach (var item in Division.Events) Events.Add(new EventRow(_document, this, item));
        OnPropertyChanged(nameof(HasEvents));
    }

    // Alternative names --------------------------------------------------------

    public bool HasNames => Names.Count > 0;

    [RelayCommand]
    private void AddName()
    {
        var model = new AlternativeName();
        Division.AlternativeNames.Add(model);
        // The row gets the division's name and RemoveName, so it can take itself out of both
        // lists.
        Names.Add(new NameRow(_document, model, Division.Name, RemoveName));
        OnPropertyChanged(nameof(HasNames));
        _document.Commit($"Added another name to {Division.Name}");
    }

    private void RemoveName(NameRow row)
    {
        Division.AlternativeNames.Remove(row.Model);
        Names.Remove(row);
        OnPropertyChanged(nameof(HasNames));
        _document.Commit($"Removed another name from {Division.Name}");
    }

    // The geography ----------------------------------------------------------

    public string LatText
    {
        // At most six decimals in invariant culture, so 10 shows "10" and 59.32930 shows
        // "59.3293". It is empty when there are no coordinates.
        get => Division.Coordinates?.Lat.ToString("0.######", CultureInfo.InvariantCulture) ?? "";
        set => SetCoordinate(value, isLat: true);
    }

    public string LngText
    {
        get => Division.Coordinates?.Lng.ToString("0.######", CultureInfo.InvariantCulture) ?? "";
        set => SetCoordinate(value, isLat: false);
    }

    [ObservableProperty] public partial string? CoordinateError { get; set; }

    public string? GeometryRef
    {
        get => Division.GeometryRef;
        set
        {
            // Blank text becomes null. The edit is recorded before the reload starts.
            Division.GeometryRef = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
            _document.Edited($"Changed the boundary file of {Division.Name}");
            _ = LoadGeometryAsync();
        }
    }

    public string GeometryStatus
    {
        get
        {
            // An inline boundary takes precedence over any file. Otherwise the text depends on
            // whether a reference exists and whether its file loaded.
            if (Division.Geometry is { } inline)
                return $"A boundary is stored in the pack ({GeoJson.PointCount(inline):N0} points). " +
                       "Ættir does not read boundaries from packs; a file beside the pack keeps the pack small.";
            if (Division.GeometryRef == null || Division.GeometryRef.Length == 0) return "No boundary.";
            return _fileGeometry is { } outline
                ? $"Boundary from {Division.GeometryRef} ({GeoJson.PointCount(outline):N0} points)."
                : $"{Division.GeometryRef} was not found beside the pack or in its {_document.Pack.Id} folder.";
        }
    }

    /// <summary>
    /// True only once a load for the current reference has finished with nothing and no inline
    /// boundary exists.
    /// </summary>
    public bool GeometryFileMissing =>
        !string.IsNullOrEmpty(Division.GeometryRef) && Division.Geometry == null && _fileGeometry == null
        && _loadedRef == Division.GeometryRef;

    public bool HasInlineGeometry => Division.Geometry != null;

    [ObservableProperty] public partial MapContent Map { get; private set; } = MapContent.Empty;
    [ObservableProperty] public partial bool IsPickingOnMap { get; set; }

    public bool CanLookUp => _host.Settings.OnlineLookups;
    /// The map's vector tiles, shared across the application.
    public Ralnelor.Services.VectorTiles Tiles => _host.Tiles;

    public void MapClicked(double lat, double lng)
    {
        // Clicks are ignored unless picking, and one accepted click ends picking.
        if (!IsPickingOnMap) return;
        IsPickingOnMap = false;
        // Map clicks are rounded to five decimals; lookups below keep six.
        Division.Coordinates = new Coordinates(Math.Round(lat, 5), Math.Round(lng, 5));
        _document.Commit($"Placed {Division.Name} on the map");
        RefreshGeography();
    }

    [RelayCommand]
    private void ClearCoordinates()
    {
        Division.Coordinates = null;
        _document.Commit($"Took the coordinates off {Division.Name}");
        RefreshGeography();
    }

    [RelayCommand]
    private async Task LookUpAsync()
    {
        // Saving a boundary file is offered only when the pack has a path, since files go beside
        // it.
        var dialog = new GeoLookupDialogViewModel(_host.Lookups, Division.Name, _document.Pack.Id,
            canSaveFile: _document.Path != null)
        {
            Title = $"Find {Division.Name} on OpenStreetMap",
        };
        // Cancelling, or confirming without a choice, leaves the division untouched.
        if (await _host.ShowDialogAsync(dialog) != DialogResult.Confirm || dialog.Chosen is not { } chosen)
            return;

        // Coordinates are always replaced on confirm; the boundary only when one was found and
        // TakeBoundary is set.
        Division.Coordinates = new Coordinates(Math.Round(chosen.Lat, 6), Math.Round(chosen.Lng, 6));
        if (chosen.Geometry is { } found && dialog.TakeBoundary)
        {
            // A file is written only when asked for, when the pack is saved, and when any existing
            // file may be replaced. Otherwise, including when the user declines the replacement,
            // the boundary goes into the pack.
            if (dialog.SaveBoundaryAsFile && _document.Path is { } packPath && await MayReplaceAsync(
                    Path.Combine(GeometryFiles.AssetFolder(packPath, _document.Pack.Id), Division.Id + ".geojson")))
            {
                SaveBoundaryFile(packPath, found);
                Division.Geometry = null;   // else the boundary stored in the pack hides the file's
            }
            else
                Division.Geometry = found;
        }
        _document.Commit($"Looked up {Division.Name} on OpenStreetMap");
        // The reload shows the new file boundary, or none, and refreshes the map.
        await LoadGeometryAsync();
    }

    [RelayCommand]
    private async Task MoveBoundaryToFileAsync()
    {
        // Needs both an inline boundary and a saved pack; otherwise nothing happens.
        if (Division.Geometry is not { } inline || _document.Path is not { } packPath) return;

        var folder = GeometryFiles.AssetFolder(packPath, _document.Pack.Id);
        var file = Path.Combine(folder, Division.Id + ".geojson");
        // The same <id>.geojson in the asset folder that SaveBoundaryFile writes.
        if (!await MayReplaceAsync(file)) return;

        SaveBoundaryFile(packPath, inline);
        Division.Geometry = null;
        _document.Commit($"Moved the boundary of {Division.Name} to a file");
        await LoadGeometryAsync();
    }

    [RelayCommand]
    private void ClearInlineBoundary()
    {
        Division.Geometry = null;
        _document.Commit($"Removed the boundary stored in the pack for {Division.Name}");
        RefreshGeography();
    }

    [RelayCommand]
    private async Task ChooseBoundaryFileAsync()
    {
        // Needs a file picker and a saved pack.
        if (_host.Files is not { } files || _document.Path is not { } packPath) return;
        var assetFolder = GeometryFiles.AssetFolder(packPath, _document.Pack.Id);
        var selected = await files.OpenFileAsync(
            "Choose a boundary (GeoJSON)",
            Directory.Exists(assetFolder) ? assetFolder : Path.GetDirectoryName(packPath),
            ["*.geojson", "*.json"]);
        if (selected == null) return;

        var folder = Path.GetDirectoryName(Path.GetFullPath(packPath))!;
        string reference;
        // A file under the asset folder is referenced relative to it (asset/sub/b.geojson becomes
        // "sub/b.geojson"), and one under the pack's folder relative to that. Any other file is
        // copied into the asset folder and referenced by bare name. The appended separator stops a
        // sibling folder with the same prefix from matching, and backslashes become forward
        // slashes.
        if (Path.GetFullPath(selected).StartsWith(Path.GetFullPath(assetFolder) + Path.DirectorySeparatorChar,
                                                 StringComparison.OrdinalIgnoreCase))
            reference = Path.GetRelativePath(assetFolder, selected).Replace('\\', '/');
        else if (Path.GetFullPath(selected).StartsWith(folder + Path.DirectorySeparatorChar,
                                                      StringComparison.OrdinalIgnoreCase))
            reference = Path.GetRelativePath(folder, selected).Replace('\\', '/');
        else
        {
            Directory.CreateDirectory(assetFolder);
            var inside = Path.Combine(assetFolder, Path.GetFileName(selected));
            // Declining the replacement abandons the choice, with nothing copied or changed.
            if (!await MayReplaceAsync(inside)) return;
            File.Copy(selected, inside, overwrite: true);
            reference = Path.GetFileName(selected);
        }

        // Set on the model directly, so the GeometryRef notification is raised by hand and the
        // change is committed rather than edited.
        Division.GeometryRef = reference;
        _document.Commit($"Set the boundary file of {Division.Name}");
        OnPropertyChanged(nameof(GeometryRef));
        await LoadGeometryAsync();
    }

    /// True when the file is not there yet, or the user lets it be replaced.
    private async Task<bool> MayReplaceAsync(string file) =>
        !File.Exists(file) || await _host.ShowDialogAsync(new MessageDialogViewModel
        {
            Title = "Replace the file?",
            Message = $"{Path.GetFileName(file)} already exists in the {_document.Pack.Id} folder. " +
                      "Replace it with this boundary?",
            ConfirmText = "Replace", IsDestructive = true,
        }) == DialogResult.Confirm;

    /// <summary>
    /// Writes the geometry as a FeatureCollection carrying the id and name, overwriting any file of
    /// that name (callers ask first), and points GeometryRef at the bare file name.
    /// </summary>
    private void SaveBoundaryFile(string packPath, JsonElement geometry)
    {
        var folder = GeometryFiles.AssetFolder(packPath, _document.Pack.Id);
        Directory.CreateDirectory(folder);
        var file = Division.Id + ".geojson";
        File.WriteAllText(Path.Combine(folder, file),
            GeoJson.FeatureCollection(geometry, Division.Id, Division.Name));
        Division.GeometryRef = file;
        OnPropertyChanged(nameof(GeometryRef));
    }

    private void SetCoordinate(string text, bool isLat)
    {
        // A comma is taken as the decimal separator, so "59,5" reads as 59.5.
        text = text.Trim().Replace(',', '.');
        // Clearing either box removes both coordinates. Nothing happens when there are none
        // already.
        if (text.Length == 0)
        {
            if (Division.Coordinates != null)
            {
                Division.Coordinates = null;
                CoordinateError = null;
                _document.Edited($"Took the coordinates off {Division.Name}");
                RefreshGeography();
            }
            return;
        }
        if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
        {
            CoordinateError = $"\"{text}\" is not a number.";
            return;
        }
        // With no coordinates yet, the other value starts at 0, so typing latitude 45 stores (45,
        // 0).
        var current = Division.Coordinates ?? new Coordinates(0, 0);
        var updated = isLat ? current with { Lat = value } : current with { Lng = value };
        if (!updated.IsValid)
        {
            // The value is refused and the stored coordinates are kept.
            CoordinateError = isLat ? "Latitude goes from -90 to 90." : "Longitude goes from -180 to 180.";
            return;
        }
        // The hint about the missing half is set, but the value is still stored.
        CoordinateError = Division.Coordinates == null ? (isLat ? "Give the longitude too." : "Give the latitude too.") : null;
        Division.Coordinates = updated;
        _document.Edited($"Changed the coordinates of {Division.Name}");
        RefreshGeography();
    }

    private async Task LoadGeometryAsync()
    {
        var reference = Division.GeometryRef;
        // When the division has its own geometry, no file is read and the cache is cleared.
        var loaded = Division.Geometry != null
            ? null
            : await GeometryFiles.LoadAsync(GeometryFiles.Resolve(_document.Path, _document.Pack.Id, reference));
        if (reference != Division.GeometryRef)
            return;   // the reference changed while this was loading; a later load shows the new one
        _fileGeometry = loaded;
        _loadedRef = reference;
        RefreshGeography();
    }

    private void RefreshGeography()
    {
        // An inline boundary is drawn in preference to the file's.
        var geometry = Division.Geometry ?? _fileGeometry;
        var lines = geometry != null ? GeoJson.Lines(geometry.Value) : [];
        Map = new MapContent(lines, Division.Coordinates, []);
        OnPropertyChanged(nameof(LatText));
        OnPropertyChanged(nameof(LngText));
        OnPropertyChanged(nameof(HasInlineGeometry));
        OnPropertyChanged(nameof(GeometryStatus));
        OnPropertyChanged(nameof(GeometryFileMissing));
    }

    // Being in the figures ------------------------------------------------------

    [ObservableProperty] public partial IReadOnlyList<ChildRow> Children { get; private set; } = [];
    [ObservableProperty] public partial TimelineModel Timeline { get; private set; } = TimelineModel.Empty;
    [ObservableProperty] public partial IReadOnlyList<IssueRow> Issues { get; private set; } = [];

    public bool HasChildren => Children.Count > 0;
    public bool HasIssues => Issues.Count > 0;

    /// Whether divisions that were once under this one are listed too.
    [ObservableProperty] public partial bool ShowFormerChildren { get; set; } = true;

    partial void OnShowFormerChildrenChanged(bool value) => RefreshDerived();

    public void RefreshDerived()
    {
        // Lists divisions whose parent is this one, plus, when ShowFormerChildren is set, any
        // whose history names it as a parent. Current children come first, then the rest by name,
        // ignoring case.
        var children = _document.Pack.Divisions
            .Where(d => !ReferenceEquals(d, Division)
                        && (d.ParentId == Division.Id || (ShowFormerChildren && d.History.Any(
                            r => r.HasParentId && r.ParentId == Division.Id))))
            .Select(d => new ChildRow(d.Id, d.Name, _document.TypeLabel(d.Type),
                IsoDate.Span(d.StartDate, d.EndDate), d.IsCurrent,
                d.ParentId == Division.Id))
            .OrderBy(c => !c.IsCurrentChild)
            .ThenBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        Children = children;
        // The timeline is built against today's date, so it changes from day to day.
        Timeline = DivisionTimeline.Build(_document.Pack, Division, _document.ById, DateOnly.FromDateTime(DateTime.Today));
        Issues = _document.IssuesByDivision[Division.Id]
            .Select(i => new IssueRow(i, _document, _host, false)).ToList();
        OnPropertyChanged(nameof(HasChildren));
        OnPropertyChanged(nameof(HasIssues));
        OnPropertyChanged(nameof(Lineage));
        OnPropertyChanged(nameof(ParentName));
        OnPropertyChanged(nameof(ParentMissing));
        OnPropertyChanged(nameof(StartIsBad));
        OnPropertyChanged(nameof(EndIsBad));
        OnPropertyChanged(nameof(TypeChoices));
        OnPropertyChanged(nameof(Type));
        // Period rows are refreshed too, since they read the type and parent lists that may have
        // changed.
        foreach (var row in Periods) row.Refresh();
    }

    public void Open(string id) => _host.OpenDivision(id);

    [RelayCommand]
    private void OpenChild(ChildRow child) => Open(child.Id);

    [RelayCommand]
    private void OpenParent()
    {
        if (Division.ParentId != null) Open(Division.ParentId);
    }

    public void OpenTimelineDivision(string id) => Open(id);

    public TypeChoice? ChoiceFor(string id) => TypeChoicesWith(id).FirstOrDefault(c => c.Id == id);

    /// The documented types, plus the current value when it is not one of
    /// them, so that nothing becomes unrepresentable.
    public IReadOnlyList<TypeChoice> TypeChoicesWith(string id)
    {
        var choices = _document.TypeChoices;
        // An empty id, or one already documented, gets the documented list unchanged.
        if (id.Length == 0 || choices.Any(c => c.Id == id)) return choices;
        // For an undocumented type "shire", an extra choice labelled "shire (not a known type)" is
        // appended.
        return [.. choices, new TypeChoice(id, $"{id} (not a known type)", "Unknown", null)];
    }

    private void RefreshHeader()
    {
        OnPropertyChanged(nameof(Heading));
        OnPropertyChanged(nameof(TypeText));
        OnPropertyChanged(nameof(SpanText));
        OnPropertyChanged(nameof(IsCurrent));
        OnPropertyChanged(nameof(StartIsBad));
        OnPropertyChanged(nameof(EndIsBad));
        // The page's row for this division is updated along with the header.
        _page.RefreshRow(Division);
    }
}
