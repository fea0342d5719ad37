using System.Globalization;
using System.Text.Json;

namespace Ralnelor.Core.Online;

/// <summary>
/// Pieces of the online lookups' answers that a view binds to directly, so they live here —
/// UI-free, and testable without a renderer — rather than being re-derived in XAML or in a
/// view model.
/// </summary>
public sealed record GeoResult(
    string Name,
    string DisplayName,
    string Kind,
    double Lat,
    double Lng,
    JsonElement? Geometry)
{
    /// <summary>"55.7500, 37.6200" — the row's secondary text.</summary>
    public string CoordinatesText =>
        string.Create(CultureInfo.InvariantCulture,
            $"{Lat:0.0000}, {Lng:0.0000}");

    /// <summary>Whether the place came with a boundary to take.</summary>
    public bool HasBoundary => Geometry is not null;
}

/// <summary>One spelling of a country's name, in the language, common and official.</summary>
public sealed record NativeName(string Language, string Common, string Official);

/// <summary>
/// A file on Wikimedia Commons, credited exactly the way Commons describes it: the file's
/// own name and page, its author, and its licence — CC0 · CC BY-SA…, the actual string, never
/// a guess.
/// </summary>
public sealed record CommonsFile(
    string Name,
    string Url,
    string? Licence = null,
    string? Artist = null,
    bool AttributionRequired = true)
{
    /// <summary>Where the file lives on Wikimedia Commons.</summary>
    public string PageUrl => "https://commons.wikimedia.org/wiki/File:" +
        Uri.EscapeDataString(Name.Replace(' ', '_'));

    /// <summary>
    /// Only null becomes "licence not known"; an empty licence string passes through as is.
    /// </summary>
    public string LicenceText => Licence ?? "licence not known";

    /// <summary>
    /// Uses the file name when Artist is null or blank; e.g. Credit("Flag") on "Flag of X.svg" with
    /// licence "CC0" and no artist gives "Flag: Flag of X.svg, CC0, via Wikimedia Commons (…)", the
    /// page link having spaces turned to underscores.
    /// </summary>
    public string Credit(string what) =>
        $"{what}: {(string.IsNullOrWhiteSpace(Artist) ? Name : Artist)}, {LicenceText}, " +
        $"via Wikimedia Commons ({PageUrl})";
}

/// <summary>
/// A country as Wikidata and Commons give it — its names, flag, coat of arms and position. Every name
/// a view shows comes off one of these, so a lookup grows by binding one more property, not
/// by reaching past the seam into a service's JSON.
/// </summary>
public sealed record CountryInfo(
    string Code,
    string WikidataId,
    string CommonName,
    string OfficialName,
    IReadOnlyList<NativeName> NativeNames,
    CommonsFile? Flag,
    CommonsFile? CoatOfArms,
    double? Lat,
    double? Lng);
