using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Ralnelor.Core.Catalog;

namespace Ralnelor.ViewModels;

/// <summary>
/// Starts a new pack: a country, and the folder its file (<c>CC.json</c>) is made in.
/// </summary>
public sealed partial class NewPackDialogViewModel : DialogViewModel
{
    public NewPackDialogViewModel(string folder)
    {
        // A null folder becomes empty, so the file text still builds and Confirm stays off until a
        // folder is chosen.
        Folder = folder ?? "";
        Countries = AllCountries();
    }

    /// <summary>Every country a pack can be made for, by its English name, sorted by it.</summary>
    public IReadOnlyList<CountryOption> Countries { get; }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ConfirmCommand))]
    [NotifyPropertyChangedFor(nameof(FileText), nameof(TypesText))]
    public partial CountryOption? Country { get; set; }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ConfirmCommand))]
    [NotifyPropertyChangedFor(nameof(FileText))]
    public partial string Folder { get; set; } = "";

    /// <summary>Whether to start the pack with the country's usual types — the common case — or with none.</summary>
    [ObservableProperty]
    public partial bool CopyTypes { get; set; } = true;

    /// <summary>
    /// The file that will be made.
    /// </summary>
    public string FileText
        => Country == null ? "" : System.IO.Path.Combine(Folder, Country.Code + ".json");

    /// <summary>Which types the pack will start with.</summary>
    public string TypesText
        => Country == null
            ? ""
            : CountryTypes.Has(Country.Code)
                ? $"Start with the {CountryTypes.For(Country.Code).Count} usual types for {Country.Name} (you can change them on the Types page)."
                : "Start with a general list of types (region, county, municipality …).";

    public override bool IsWide => true;

    /// <summary>
    /// The folder must already exist; it is not made here.
    /// </summary>
    public override bool CanConfirm()
        => Country != null && Folder.Length > 0 && Directory.Exists(Folder);

    /// <summary>Asks for the folder to make the pack in.</summary>
    public Func<Task<string?>>? BrowseFolder { get; set; }

    [RelayCommand]
    private async Task BrowseAsync()
    {
        if (BrowseFolder == null)
            return;

        // A cancelled browse (null) leaves the current folder as it was.
        if (await BrowseFolder() is { } folder)
            Folder = folder;
    }

    private static List<CountryOption> AllCountries()
    {
        var names = new Dictionary<string, string>();

        // Every region the platform knows of — by its two-letter code and its English name, as complete as the
        // platform is — is a country to make packs for.
        try
        {
            foreach (CultureInfo culture in CultureInfo.GetCultures(CultureTypes.SpecificCultures))
            {
                try
                {
                    RegionInfo region = new RegionInfo(culture.Name);

                    // Only codes of exactly two characters that start with an ASCII letter are
                    // kept; a region whose code is longer or starts with a digit is left out.
                    if (region.TwoLetterISORegionName.Length == 2 &&
                        char.IsAsciiLetter(region.TwoLetterISORegionName[0]))
                        names.TryAdd(region.TwoLetterISORegionName, region.EnglishName);
                }
                catch (ArgumentException)
                {
                    // A locale name that's not a region — skip it.
                }
            }
        }
        catch (CultureNotFoundException)
        {
            // The platform has no cultures to go by; the catalogue's countries remain.
        }

        // And the ones the catalogue has types for, whatever the platform calls them.
        foreach ((string code, string name) in CountryTypes.Known)
            names.TryAdd(code, name);

        // Sorted by name in the current culture, ignoring case, not by code.
        return names
            .Select(c => new CountryOption(c.Key, c.Value))
            .OrderBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }
}

/// <summary>A country to make a pack for: its code and its name.</summary>
public sealed record CountryOption(string Code, string Name)
{
    public string Display => Name + " (" + Code + ")";

    public override string ToString() => Display;
}
