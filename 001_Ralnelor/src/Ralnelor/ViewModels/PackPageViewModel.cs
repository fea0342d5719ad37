/*
 * Backs the page that edits a place pack's country-level details: name, version, country code,
 * other names, flag and coat of arms files, coordinates, boundary and division counts. Property
 * setters write straight into the document's pack and report through Edited, while commands making
 * larger changes call Commit. The document's Replaced event triggers a full Rebuild and Committed
 * refreshes the statistics, so Detach must be called to drop both subscriptions. The map combines
 * the pack's own boundary with one loaded from a file and cached in _fileGeometry.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Ralnelor.Core.Geo;
using Ralnelor.Core.Model;
using Ralnelor.Core.Online;
using Ralnelor.Services;

namespace Ralnelor.ViewModels;

// The pack's own details.
public sealed partial class PackPageViewModel : ObservableObject
{
    readonly PackDocument _document;
    readonly IEditorHost _host;
    /// <summary>
    /// Boundary loaded from the file named by GeometryRef; it is cleared to null whenever the pack
    /// holds its own geometry, which takes its place.
    /// </summary>
    JsonElement? _fileGeometry;

    public PackPageViewModel(PackDocument document, IEditorHost host)
    {
        _document = document;
        _host = host;
        _document.Replaced += Rebuild;
        _document.Committed += RefreshStats;
        // Fills the name rows and statistics and starts the first boundary load; the subscriptions
        // above last until Detach.
        Rebuild();
    }

    PlacePack Pack => _document.Pack;

    public ObservableCollection<NameRow> Names { get; } = new();

    [ObservableProperty] public partial string IdText { get; set; } = "";
    [ObservableProperty] public partial string? IdError { get; private set; }
    [ObservableProperty] public partial IReadOnlyList<StatRow> Stats { get; private set; } = [];
    [ObservableProperty] public partial string Summary { get; private set; } = "";
    [ObservableProperty] public partial MapContent Map { get; private set; } = MapContent.Empty;

    // — Country —

    public string Name
    {
        get => Pack.Country;
        set { Pack.Country = value; _document.Edited("Changed the country's name"); OnPropertyChanged(); }
    }

    public string Version
    {
        get => Pack.Version;
        // The value is trimmed, and only VersionIsBad is raised here, since the bound text already
        // holds the new version.
        set { Pack.Version = value.Trim(); _document.Edited("Changed the version"); OnPropertyChanged(nameof(VersionIsBad)); }
    }
    /// <summary>
    /// Requires exactly three dot-separated digit groups: "1.2.3" passes, while "1.2" or "v1.2.3"
    /// is flagged.
    /// </summary>
    public bool VersionIsBad => !Regex.IsMatch(Pack.Version, @"^\d+\.\d+\.\d+$");

    public string? SchemaVersion
    {
        get => Pack.SchemaVersion;
        // Blank input is stored as null rather than as an empty string; FlagRef and CoatOfArmsRef
        // below follow the same rule.
        set { Pack.SchemaVersion = string.IsNullOrWhiteSpace(value) ? null : value.Trim(); _document.Edited("Changed the schema version"); }
    }

    public string? Description
    {
        get => Pack.Description;
        set { Pack.Description = value; _document.Edited("Changed the description"); }
    }

    public string? Attribution
    {
        get => Pack.Attribution;
        set { Pack.Attribution = value; _document.Edited("Changed the attribution"); }
    }

    public string? FlagRef
    {
        get => Pack.FlagRef;
        set { Pack.FlagRef = string.IsNullOrWhiteSpace(value) ? null : value.Trim(); _document.Edited("Changed the flag file"); OnPropertyChanged(nameof(FlagStatus)); }
    }

    public string? CoatOfArmsRef
    {
        get => Pack.CoatOfArmsRef;
        set { Pack.CoatOfArmsRef = string.IsNullOrWhiteSpace(value) ? null : value.Trim(); _document.Edited("Changed the coat of arms file"); OnPropertyChanged(nameof(CoatOfArmsStatus)); }
    }

    /// <summary>
    /// Both statuses are recomputed on each read, so their setters raise them explicitly.
    /// </summary>
    public string FlagStatus => FileStatus(Pack.FlagRef);
    public string CoatOfArmsStatus => FileStatus(Pack.CoatOfArmsRef);

    public bool CanLookUp => _host.Settings.OnlineLookups;
    public VectorTiles Tiles => _host.Tiles;

    // — Version and country code —

    [RelayCommand]
    void RaiseVersion(string part)
    {
        // Non-numeric parts become 0 and the list is padded to three; NumberStyles.None also turns
        // "-1" or " 1" into 0. For example, "2.x" gives [2, 0, 0].
        var v = Pack.Version.Split('.').Select(p => int.TryParse(p, NumberStyles.None, CultureInfo.InvariantCulture, out var n) ? n : 0)
            .Concat(new[] { 0, 0, 0 }).Take(3).ToArray();
        // From 1.4.2, "major" gives 2.0.0, "minor" gives 1.5.0, and any other value bumps the
        // patch to give 1.4.3.
        v = part switch
        {
            "major" => new[] { v[0] + 1, 0, 0 },
            "minor" => new[] { v[0], v[1] + 1, 0 },
            _ => new[] { v[0], v[1], v[2] + 1 }
        };
        Pack.Version = string.Join('.', v);
        _document.Commit("Raised the version to " + Pack.Version);
        OnPropertyChanged(nameof(Version));
        OnPropertyChanged(nameof(VersionIsBad));
    }

    [RelayCommand]
    void ChangeCountryCode()
    {
        // The text is normalised before comparing, so " se " matches "SE", and it is written back
        // so the field shows the normalised code.
        var text = IdText.Trim().ToUpperInvariant();
        IdText = text;
        // Confirming an unchanged code only clears the error and records no commit.
        if (text == Pack.Id) { IdError = null; return; }
        if (!Regex.IsMatch(text, "^[A-Z]{2}$"))
        {
            IdError = "Two letters: the ISO 3166-1 code of the country (NO, SE, DK …).";
            return;
        }
        Pack.Id = text;
        IdError = null;
        _document.Commit("Changed the country code to " + text);
        // The compiler takes the code from the file's name, so a saved pack has to follow it.
        _document.Refresh();
        // The rename warning appears only for a saved pack whose file name differs from the new
        // code, ignoring case; an unsaved pack gets the plain message.
        _host.Notify(_document.Path is { } p && !Path.GetFileNameWithoutExtension(p).Equals(text, StringComparison.OrdinalIgnoreCase)
            ? "Country code changed. Ættir's compile tool takes the country from the file name: use Save as… to save as " + text + ".json."
            : "Country code changed.");
    }

    // — Other names —

    [RelayCommand]
    void AddName()
    {
        var name = new AlternativeName();
        Pack.AlternativeNames.Add(name);
        // The row wraps the same model object that was added to the pack, so edits made through
        // the row land in the pack.
        Names.Add(new NameRow(_document, name, "the country", RemoveName));
        _document.Commit("Added another name for the country");
    }

    void RemoveName(NameRow row)
    {
        // Removes the name from both the pack and the rows, keeping the two lists in step.
        Pack.AlternativeNames.Remove(row.Model);
        Names.Remove(row);
        _document.Commit("Removed another name for the country");
    }

    // — Online lookups —

    [RelayCommand]
    async Task LookUpCountryAsync()
    {
        var dialog = new CountryLookupDialogViewModel(_host.Lookups, Pack.Id, _document.Path is not null)
        { Title = "About " + Pack.Id + " from Wikidata" };
        // The dialog is shown before loading so it is visible while LoadAsync runs; awaiting shown
        // afterwards waits for the user's choice.
        var shown = _host.ShowDialogAsync(dialog);
        await dialog.LoadAsync();
        // A cancelled dialog or a missing result leaves the pack untouched, with no commit.
        if (await shown != DialogResult.Confirm || dialog.Info is not { } info) return;

        var notes = new List<string>();
        if (dialog.TakeName && info.CommonName.Length > 0) Pack.Country = info.CommonName;
        if (dialog.TakeNativeNames)
        {
            foreach (var n in info.NativeNames)
            {
                // Skips names matching an existing entry on both text and language, so repeated
                // lookups add no duplicates.
                if (Pack.AlternativeNames.Any(a => a.Name == n.Common && a.Language == n.Language)) continue;
                Pack.AlternativeNames.Add(new AlternativeName
                {
                    Name = n.Common,
                    Language = n.Language,
                    Notes = n.Official is null ? null : "Official: " + n.Official
                });
            }
        }
        // Coordinates are taken only when both latitude and longitude came back.
        if (dialog.TakeCoordinates && info.Lat is { } lat && info.Lng is { } lng)
            Pack.Coordinates = new Coordinates(lat, lng);

        // Files are downloaded only for a saved pack, since the asset folder is derived from the
        // pack's path.
        if (_document.Path is { } path)
        {
            var folder = GeometryFiles.AssetFolder(path, Pack.Id);
            var code = Pack.Id.ToLowerInvariant();
            if (dialog.TakeFlag && info.Flag is { } flag)
                notes.Add(await Download(flag, "Flag", Path.Combine(folder, code + "-flag" + Path.GetExtension(flag.Name).ToLowerInvariant()),
                    name => Pack.FlagRef = name));
            if (dialog.TakeCoatOfArms && info.CoatOfArms is { } coat)
                notes.Add(await Download(coat, "Coat of arms", Path.Combine(folder, code + "-coat-of-arms" + Path.GetExtension(coat.Name).ToLowerInvariant()),
                    name => Pack.CoatOfArmsRef = name));
        }

        // A single commit covers every change above, including references set by Download; Rebuild
        // then refreshes bindings that were bypassed.
        _document.Commit("Took the country's details from Wikidata");
        Rebuild();
        _host.Notify(notes.Count == 0 ? "Country details added." : string.Join(" ", notes));
    }

    // Saves a licensed file beside the pack, adding its credit to the attribution.
    async Task<string> Download(CommonsFile file, string what, string path, Action<string> setRef)
    {
        try
        {
            // The reference is set only after the download succeeds; a LookupException returns its
            // message and leaves the reference and attribution unchanged.
            await _host.Lookups.DownloadAsync(file.Url, path);
            setRef(Path.GetFileName(path));
            if (!file.AttributionRequired) return $"Saved {Path.GetFileName(path)} ({file.LicenceText}).";
            var credit = file.Credit(what);
            // The credit is added only if its exact text is absent: it becomes the whole
            // attribution when blank, or goes on a new line after the trimmed text.
            if (Pack.Attribution?.Contains(credit, StringComparison.Ordinal) != true)
                Pack.Attribution = string.IsNullOrWhiteSpace(Pack.Attribution)
                    ? credit : Pack.Attribution.TrimEnd() + "\n" + credit;
            return $"Saved {Path.GetFileName(path)} ({file.LicenceText}); its credit was added to the attribution.";
        }
        catch (LookupException ex) { return ex.Message; }
    }

    [RelayCommand]
    async Task LookUpPlaceAsync()
    {
        var dialog = new GeoLookupDialogViewModel(_host.Lookups, Pack.Country, Pack.Id, _document.Path is not null)
        { Title = "Find " + Pack.Country + " on OpenStreetMap" };
        // A cancelled dialog or no chosen hit returns without changing or committing anything.
        if (await _host.ShowDialogAsync(dialog) != DialogResult.Confirm || dialog.Chosen is not { } hit) return;
        // Rounded to six decimals, matching the "0.######" display of LatText and LngText.
        Pack.Coordinates = new Coordinates(Math.Round(hit.Lat, 6), Math.Round(hit.Lng, 6));
        if (hit.Geometry is { } geometry && dialog.TakeBoundary)
        {
            if (dialog.SaveBoundaryAsFile && _document.Path is { } path)
            {
                var folder = GeometryFiles.AssetFolder(path, Pack.Id);
                Directory.CreateDirectory(folder);
                var name = Pack.Id + ".geojson";
                // Writes the boundary as a feature collection named after the code, replacing any
                // existing file of that name.
                await File.WriteAllTextAsync(Path.Combine(folder, name),
                    GeoJson.FeatureCollection(geometry, Pack.Id, Pack.Country));
                Pack.GeometryRef = name;
                Pack.Geometry = null;   // else the boundary stored in the pack hides the file's
            }
            else Pack.Geometry = geometry;
        }
        _document.Commit("Looked up the country on OpenStreetMap");
        Rebuild();
    }

    [RelayCommand]
    async Task OpenImageAsync(string which)
    {
        // Any value other than "flag" selects the coat of arms.
        var reference = which == "flag" ? Pack.FlagRef : Pack.CoatOfArmsRef;
        // Does nothing when the reference cannot be resolved or the host has no file service.
        if (GeometryFiles.Resolve(_document.Path, Pack.Id, reference) is { } path &&
            _host.Files is { } dialogs) await dialogs.OpenWithSystemAsync(path);
    }

    // — The country's coordinates and boundary —

    public string LatText
    {
        // Shown in invariant culture with up to six decimals and no trailing zeros; blank when the
        // pack has no coordinates.
        get => Pack.Coordinates?.Lat.ToString("0.######", CultureInfo.InvariantCulture) ?? "";
        set => SetCoordinate(value, lat: true);
    }
    public string LngText
    {
        get => Pack.Coordinates?.Lng.ToString("0.######", CultureInfo.InvariantCulture) ?? "";
        set => SetCoordinate(value, lat: false);
    }

    public string? GeometryRef
    {
        get => Pack.GeometryRef;
        set
        {
            Pack.GeometryRef = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
            _document.Edited("Changed the country's boundary file");
            // The load is started without being awaited; the map and status update when it
            // finishes.
            _ = LoadGeometryAsync();
        }
    }

    /// <summary>
    /// Precedence runs from the pack's own boundary, to the referenced file (loaded or reported
    /// missing), to no boundary.
    /// </summary>
    public string GeometryStatus =>
        Pack.Geometry is { } json ? $"A boundary is stored in the pack ({GeoJson.PointCount(json):N0} points)." :
        Pack.GeometryRef is not (null or "") ? (_fileGeometry is { } f ? $"Boundary from {Pack.GeometryRef} ({GeoJson.PointCount(f):N0} points)." : Pack.GeometryRef + " was not found.") :
        "No boundary.";

    void SetCoordinate(string text, bool lat)
    {
        // A comma is accepted as the decimal point, so "59,91" reads as 59.91; empty text clears
        // both coordinates.
        text = text.Trim().Replace(',', '.');
        if (text.Length == 0) Pack.Coordinates = null;
        else if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) is false) return;
        else
        {
            // Missing coordinates start at (0, 0), so entering only a latitude of 60 gives (60,
            // 0).
            var current = Pack.Coordinates ?? new Coordinates(0, 0);
            var next = lat ? current with { Lat = v } : current with { Lng = v };
            // A result that fails IsValid is discarded, leaving the pack unchanged.
            if (!next.IsValid) return;
            Pack.Coordinates = next;
        }

        _document.Edited("Changed the country's coordinates");
        // RefreshMap re-raises LatText and LngText, so the fields show the stored, normalised
        // values.
        RefreshMap();
    }

    async Task LoadGeometryAsync()
    {
        // The file is consulted only when the pack has no geometry of its own.
        _fileGeometry = Pack.Geometry is null
            ? await GeometryFiles.LoadAsync(GeometryFiles.Resolve(_document.Path, Pack.Id, Pack.GeometryRef))
            : null; // the pack's own geometry takes precedence
        RefreshMap();
    }

    void RefreshMap()
    {
        var geometry = Pack.Geometry ?? _fileGeometry;
        // Without any boundary the ring list is empty, so the map shows just the point.
        var rings = geometry is { } json ? GeoJson.Lines(json) : new List<List<(double, double)>>();
        Map = new MapContent(rings, Pack.Coordinates, []);
        OnPropertyChanged(nameof(GeometryStatus));
        OnPropertyChanged(nameof(LatText));
        OnPropertyChanged(nameof(LngText));
    }

    void Rebuild()
    {
        IdText = Pack.Id;
        IdError = null;
        Names.Clear();
        foreach (var n in Pack.AlternativeNames)
            Names.Add(new NameRow(_document, n, "the country", RemoveName));
        // An empty property name signals that every property may have changed, refreshing all
        // bindings at once.
        OnPropertyChanged(string.Empty);
        RefreshStats();
        _ = LoadGeometryAsync();
    }

    void RefreshStats()
    {
        var all = Pack.Divisions;
        // Divisions are grouped by type, counted as current or historical, and ordered by their
        // total, largest first.
        Stats = all.GroupBy(d => d.Type)
            .Select(g => new StatRow(_document.TypeLabel(g.Key), g.Count(d => d.IsCurrent), g.Count(d => !d.IsCurrent)))
            .OrderByDescending(s => s.Current + s.Historical).ToList();
        var periods = all.Sum(d => d.History.Count);
        var events = all.Sum(d => d.Events.Count);
        Summary = $"{all.Count:N0} divisions ({all.Count(d => d.IsCurrent):N0} current), {periods:N0} periods, {events:N0} events.";
    }

    string FileStatus(string? reference)
    {
        // A null or empty reference reports "None" without trying to resolve a path.
        if (string.IsNullOrEmpty(reference)) return "None";
        var path = GeometryFiles.Resolve(_document.Path, Pack.Id, reference);
        return path is null ? "Not found beside the pack or in its folder" : "Found: " + path;
    }

    /// <summary>
    /// Must be called when the page is discarded; otherwise the document keeps this view model
    /// alive and keeps rebuilding it.
    /// </summary>
    public void Detach()
    {
        _document.Replaced -= Rebuild;
        _document.Committed -= RefreshStats;
    }
}
