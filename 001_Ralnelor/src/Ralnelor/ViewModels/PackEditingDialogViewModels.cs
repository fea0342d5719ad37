/*
 * View models for three pack-editing dialogs, each built on DialogViewModel, whose ConfirmCommand
 * is enabled through the CanConfirm overrides here. The new-division dialog picks a starting type
 * from the parent's level, checks an optional start date, and previews the id the name and type
 * would produce, kept unique against the document's existing ids. The delete dialog turns the
 * references it is given into at most thirteen display lines. The geo lookup dialog runs an online
 * place search, fills Results and preselects the first hit, which enables confirming.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Ralnelor.Core.Editing;
using Ralnelor.Core.Model;
using Ralnelor.Core.Online;

namespace Ralnelor.ViewModels;

// The new-division dialog. The type chosen at first is the level below the parent, skipping the
// pack's historical types.
public sealed partial class NewDivisionDialogViewModel : DialogViewModel
{
    private readonly PackDocument _document;

    public NewDivisionDialogViewModel(PackDocument document, Division? parent)
    {
        _document = document;
        TypeChoices = document.TypeChoices;
        ParentText = parent?.Id ?? "";

        // A child of a division takes the next level down; at the top level, the first (country).
        int level = parent is null ? 1 : (document.TypeOf(parent.Type)?.Level ?? 0) + 1;
        // Falls back to the first choice when no non-historical type has that level, such as under
        // a parent at the deepest level. It is null only when TypeChoices is empty.
        Type = TypeChoices.FirstOrDefault(t => !t.IsHistorical && t.Entry?.Level == level)
            ?? TypeChoices.FirstOrDefault();
    }

    public IReadOnlyList<TypeChoice> TypeChoices { get; }

    public IReadOnlyList<DivisionChoice> DivisionChoices => _document.DivisionChoices;

    /// <summary>
    /// Every change to Name re-evaluates the confirm command, so the OK button follows CanConfirm
    /// as the user types.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IdPreview)), NotifyCanExecuteChangedFor(nameof(ConfirmCommand))]
    public partial string Name { get; set; } = "";

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IdPreview))]
    public partial TypeChoice? Type { get; set; }

    [ObservableProperty] public partial string? ParentText { get; set; } = "";

    [NotifyPropertyChangedFor(nameof(EstablishedError))]
    [ObservableProperty] public partial string? StartText { get; set; } = "";

    /// <summary>What is wrong with the date typed, or null where it reads as a date or is left out.</summary>
    public string? EstablishedError => DateText.IsBad(DateText.Optional(StartText ?? "", isEnd: false))
        ? "Not a date: yyyy-mm-dd, or a year or a month, completed to its first day." : null;

    /// <summary>
    /// A whitespace-only name shows the hint. Otherwise the generated slug goes to Slug.Unique
    /// together with a test against ids already in ById, so the preview reflects the current
    /// document.
    /// </summary>
    public string IdPreview => Name.Trim().Length == 0
        ? "The id is made from the type and the name."
        : "Id: " + Slug.Unique(Slug.DivisionId(_document.Pack.Id, Type?.Entry, Type?.Id, Name),
            id => _document.ById.ContainsKey(id));

    public override bool IsWide => true;

    /// <summary>
    /// Trimming keeps a name of only spaces from being confirmed, the same case in which the
    /// preview shows its hint.
    /// </summary>
    public override bool CanConfirm() => Name.Trim().Length > 0;
}

// The delete dialog. Says what else refers to the division and asks whether to remove those
// references too.
public sealed partial class DeleteDivisionDialogViewModel : DialogViewModel
{
    private readonly Division _division;
    private readonly IReadOnlyList<DivisionReference> _references;

    public DeleteDivisionDialogViewModel(Division division, IReadOnlyList<DivisionReference> references)
    {
        _division = division;
        _references = references;

        // With 15 references, the first 12 become lines and one more line reads "… and 3 more".
        IEnumerable<string> lines = references.Take(12).Select(r => r.Owner.Name + ": " + r.Detail);
        IEnumerable<string> overflow = references.Count > 12
            ? new[] { $"… and {references.Count - 12} more" }
            : Array.Empty<string>();
        References = lines.Concat(overflow).ToList();
    }

    /// <summary>
    /// The count is the full reference total, not the number of listed lines.
    /// </summary>
    public string Message => _references.Count == 0
        ? $"{_division.Name} ({_division.Id}) is not referred to anywhere else in the pack. " +
          "You can undo this with Ctrl+Z."
        : $"{_references.Count} other places in the pack refer to {_division.Name} ({_division.Id}). " +
          "You can undo this with Ctrl+Z.";

    public IReadOnlyList<string> References { get; }

    public bool HasReferences => _references.Count > 0;

    [ObservableProperty] public partial bool RemoveReferences { get; set; } = true;
}

// The geo lookup dialog: searches places online, optionally only in the country, and asks
// whether to take the boundary and whether to save it as a file.
public sealed partial class GeoLookupDialogViewModel : DialogViewModel
{
    private readonly OnlineLookups _lookups;
    private readonly string _countryCode;

    public ObservableCollection<GeoResult> Results { get; } = new();

    public GeoLookupDialogViewModel(OnlineLookups lookups, string query, string countryCode,
        bool canSaveFile)
    {
        _lookups = lookups;
        _countryCode = countryCode;
        Query = query;
        CanSaveFile = canSaveFile;

        // Saving the boundary as a file starts on only when the caller allows it.
        SaveBoundaryAsFile = canSaveFile;
        // The country limit starts on only for a two-letter code, the same test HasCountry uses.
        OnlyInCountry = countryCode.Length == 2;
    }

    [ObservableProperty] public partial string Query { get; set; }

    [ObservableProperty] public partial bool OnlyInCountry { get; set; }

    public string OnlyInCountryText => "Only in " + _countryCode;

    public bool HasCountry => _countryCode.Length == 2;

    // The credit OpenStreetMap's licence asks for wherever its data is shown.
    public string Summary => "Places from OpenStreetMap (© OpenStreetMap contributors, ODbL).";

    [ObservableProperty] public partial bool TakeBoundary { get; set; } = true;

    [ObservableProperty] public partial bool SaveBoundaryAsFile { get; set; }

    public bool CanSaveFile { get; }

    [ObservableProperty] public partial bool IsSearching { get; private set; }

    [ObservableProperty] public partial string? Message { get; private set; }

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ConfirmCommand))]
    public partial GeoResult? Chosen { get; set; }

    public override bool IsWide => true;

    public override bool CanConfirm() => Chosen is not null;

    [RelayCommand]
    private async Task SearchAsync()
    {
        // Returns early for blank queries and while a search is running, so two searches never
        // fill Results at once.
        if (string.IsNullOrWhiteSpace(Query) || IsSearching)
        {
            return;
        }

        IsSearching = true;
        Message = null;
        // Old results are cleared before the await, so they don't stay on screen during a new
        // search or after a failed one.
        Results.Clear();

        try
        {
            // When the limit is off, an empty country code is passed.
            var found = await _lookups.SearchPlacesAsync(Query, OnlyInCountry ? _countryCode : "", withGeometry: true);
            foreach (GeoResult r in found)
            {
                Results.Add(r);
            }

            Message = found.Count == 0 ? "Nothing found. Try another spelling, or turn off the country limit." : null;
            // Choosing the first result enables confirming at once. With no results it is null and
            // confirming stays off.
            Chosen = Results.FirstOrDefault();
        }
        catch (LookupException ex)
        {
            // Only LookupException is turned into a message. Other exceptions pass on to the
            // command.
            Message = ex.Message;
        }
        finally
        {
            // Runs on success and on failure, so a later search is not blocked by the guard above.
            IsSearching = false;
        }
    }
}
