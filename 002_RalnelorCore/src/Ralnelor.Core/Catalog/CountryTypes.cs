/*
 * Supplies the division-type tables a place pack renders with. Resolve picks one list by
 * precedence: the pack's own non-empty list, then a non-empty overlay, then a non-empty joined
 * table, and finally a built-in table found by the pack's id through For. For clones entries from
 * the per-country dictionary, or from the generic set when the code is unknown. Has and For
 * uppercase the code before the lookup, so the code's case does not matter. Grouped then orders a
 * resolved list for display, with live levels ascending and historical entries last.
 */
using Ralnelor.Core.Model;

namespace Ralnelor.Core.Catalog;

/// <summary>Which table resolved a pack's division types — reported in
/// diagnostics so the user can tell where a label set came from.</summary>
public enum TypeSource
{
    /// <summary>Declared on the pack itself — overrides everything below.</summary>
    Pack,

    /// <summary>The Solnolio typology overlay.</summary>
    SolnolioOverlay,

    /// <summary>The engine-wide table joined from the installed packs.</summary>
    JoinedPack,

    /// <summary>The built-in per-country table, for the pack's country.</summary>
    Country,

    /// <summary>The built-in generic set.</summary>
    Generic
}

/// <summary>
/// Resolves and serves place-type tables.
///
/// <para>The primary supply is <see cref="PlacePack.DivisionTypes"/> — one per
/// pack. The built-in tables below are the last line of the chain: what is used
/// when a pack declares no types and neither an overlay nor a joined table is
/// given.</para>
/// </summary>
public static class CountryTypes
{
    /// <summary>(code, country name) for every built-in table, ordered by name.</summary>
    public static IEnumerable<(string Code, string Name)> Known
        => Countries.Select(c => (c.Key, c.Value.Name)).OrderBy(c => c.Name);

    /// <summary>
    /// Uppercases the code because the dictionary keys are uppercase and the dictionary uses the
    /// default case-sensitive comparer, so "no", "No" and "NO" all find Norway. A null code throws
    /// rather than returning false.
    /// </summary>
    public static bool Has(string countryCode)
        => Countries.ContainsKey(countryCode.ToUpperInvariant());

    /// <summary>The country's built-in table, or the generic set when the
    /// country has none; every entry is a fresh copy.</summary>
    public static List<DivisionTypeEntry> For(string countryCode)
        => (Countries.TryGetValue(countryCode.ToUpperInvariant(), out var c) ? c.Types : Generic)
            .Select(t => t.Clone()).ToList();

    /// <summary>The type table a pack renders with, by precedence:
    /// its own → the overlay → the engine-wide joined pack table → built-in
    /// country → generic.</summary>
    public static (IReadOnlyList<DivisionTypeEntry> Types, TypeSource Source) Resolve(
        PlacePack pack, IReadOnlyList<DivisionTypeEntry>? overlay,
        IReadOnlyList<DivisionTypeEntry>? joined = null)
    {
        // A list only counts when it is non-null and holds at least one entry, so an empty list
        // falls through just like a missing one. This list, and the overlay and joined lists
        // below, are returned by reference and not copied, so a caller who edits the result edits
        // that source list.
        if (pack.DivisionTypes is { Count: > 0 } mine)
            return (mine, TypeSource.Pack);
        // The overlay outranks the joined table even when both are present, and the returned tag
        // tells diagnostics which one won.
        if (overlay is { Count: > 0 })
            return (overlay, TypeSource.SolnolioOverlay);
        // The default for joined is null, so callers that pass only two arguments skip this step
        // and go straight to the built-in tables.
        if (joined is { Count: > 0 })
            return (joined, TypeSource.JoinedPack);
        // The pack id is used as the country code. Both branches call For with it, and For already
        // falls back to the generic set for an unknown code, so the branches differ only in the
        // tag. Id "se" gives Sweden's seven entries tagged Country. Id "xx" gives the thirteen
        // generic entries tagged Generic. Unlike the earlier branches, these results are freshly
        // built lists of cloned entries.
        return Has(pack.Id)
            ? (For(pack.Id), TypeSource.Country)
            : (For(pack.Id), TypeSource.Generic);
    }

    /// <summary>Types grouped for display: live levels 0→n top-down, then historical.</summary>
    public static IEnumerable<(string Group, DivisionTypeEntry Type)> Grouped(IEnumerable<DivisionTypeEntry> types)
    {
        // The input is materialized once because it is walked twice, once for live entries and
        // once for historical ones. This is an iterator method, so even this step waits until the
        // caller starts to enumerate.
        var list = types.ToList();
        // Live entries are bucketed by Level and the buckets are emitted in ascending level order.
        // Inside a bucket, GroupBy keeps the input order, so the table's own order decides how
        // same-level types are listed.
        foreach (var g in list.Where(t => !t.Historical).GroupBy(t => t.Level).OrderBy(g => g.Key))
        {
            // Level 0 is labelled Traditional and level 1 gets the top marker. Any other level,
            // including a negative one, is just "Level n". Germany's live entries yield Level 1
            // (top), Level 2, Level 3 twice, Level 4 and Level 5.
            var label = g.Key switch { 0 => "Traditional", 1 => "Level 1 (top)", _ => $"Level {g.Key}" };
            foreach (var t in g)
                yield return (label, t);
        }
        // Historical entries come last under one heading, whatever their level, in input order.
        // Sweden's level-0 Landskap is historical, so it lands here and not under Traditional.
        foreach (var t in list.Where(t => t.Historical))
            yield return ("Historical", t);
    }

    /// <summary>
    /// Shorthand for the table literals below. An entry is live unless the fifth argument is true.
    /// English may be null, as it is throughout the generic set and several English-language
    /// tables.
    /// </summary>
    private static DivisionTypeEntry T(string id, string label, string? english, int level, bool historical = false)
        => new() { Id = id, Label = label, English = english, Level = level, Historical = historical };

    /// <summary>The built-in generic set, used for countries with no built-in table.</summary>
    public static IReadOnlyList<DivisionTypeEntry> Generic { get; } = new[]
    {
        T("region", "Region", null, 1), T("province", "Province", null, 1), T("state", "State", null, 1), T("territory", "Territory", null, 1),
        T("county", "County", null, 2), T("district", "District", null, 2), T("municipality", "Municipality", null, 2),
        T("city", "City", null, 3), T("town", "Town", null, 3), T("township", "Township", null, 3), T("village", "Village", null, 3),
        T("parish", "Parish", null, 3), T("hamlet", "Hamlet", null, 4)
    };

    /// <summary>
    /// Keyed by uppercase two-letter code; each entry holds the country name used and sorted on by
    /// Known, plus its type array. The arrays are shared static data, and For hands out clones of
    /// the entries rather than the stored ones. Levels are relative to each country and do not line
    /// up across tables: France's Commune sits at level 5, Norway's Kommune at 2 and Iceland's
    /// municipality at 1. Historical entries may share a level with live ones, as Norway's Amt does
    /// with Fylke.
    /// </summary>
    private static readonly Dictionary<string, (string Name, DivisionTypeEntry[] Types)> Countries = new()
    {
        ["NO"] = ("Norway", new[]
        {
            T("fylke", "Fylke", "County", 1), T("kommune", "Kommune", "Municipality", 2), T("bydel", "Bydel", "City district", 3), T("by", "By", "City/Town", 3), T("grunnkrets", "Grunnkrets", "Basic statistical unit", 4),
            T("amt", "Amt", "County (historical)", 1, true), T("fogderi", "Fogderi", "Bailiwick", 2, true), T("herred", "Herred", "Rural commune", 2, true),
            T("prestegjeld", "Prestegjeld", "Rectory district", 3, true), T("sokn", "Sokn", "Parish", 3, true),
            T("grevskap", "Grevskap", "County (historical)", 1, true), T("len", "Len", "Fief", 1, true)
        }),
        ["SE"] = ("Sweden", new[]
        {
            T("lan", "Län", "County", 1), T("kommun", "Kommun", "Municipality", 2), T("stadsdel", "Stadsdel", "City district", 3),
            T("landskap", "Landskap", "Historical province", 0, true), T("harad", "Härad", "Hundred", 2, true),
            T("socken", "Socken", "Parish", 3, true), T("fogderi", "Fogderi", "Bailiwick", 2, true)
        }),
        ["DK"] = ("Denmark", new[]
        {
            T("region", "Region", "Region", 1), T("kommune", "Kommune", "Municipality", 2), T("sogne", "Sogn", "Parish", 3),
            T("amt", "Amt", "County", 1, true), T("herred", "Herred", "Hundred", 2, true)
        }),
        ["FI"] = ("Finland", new[]
        {
            T("maakunta", "Maakunta", "Region", 1), T("kunta", "Kunta", "Municipality", 2), T("kyla", "Kylä", "Village", 3),
            T("laani", "Lääni", "Province", 1, true), T("pitaja", "Pitäjä", "Rural municipality", 2, true)
        }),
        ["IS"] = ("Iceland", new[]
        {
            T("sveitarfelag", "Sveitarfélag", "Municipality", 1), T("hreppur", "Hreppur", "Rural commune", 1, true), T("sysla", "Sýsla", "County", 1, true)
        }),
        ["GB"] = ("United Kingdom", new[]
        {
            T("country", "Country", null, 1), T("county", "County", null, 2), T("district", "District", null, 3),
            T("borough", "Borough", null, 3), T("city", "City", null, 3), T("civil-parish", "Civil parish", null, 4),
            T("community", "Community", null, 4), T("hundred", "Hundred", null, 3, true), T("wapentake", "Wapentake", null, 3, true),
            T("liberty", "Liberty", null, 3, true)
        }),
        ["IE"] = ("Ireland", new[]
        {
            T("province", "Province", null, 1), T("county", "County", null, 2), T("civil-parish", "Civil parish", null, 3),
            T("townland", "Townland", null, 4), T("barony", "Barony", null, 3, true), T("poor-law-union", "Poor law union", null, 3, true)
        }),
        ["FR"] = ("France", new[]
        {
            T("region", "Région", "Region", 1), T("departement", "Département", "Department", 2), T("arrondissement", "Arrondissement", null, 3),
            T("canton", "Canton", null, 4), T("commune", "Commune", "Municipality", 5),
            T("province", "Province", "Ancien Régime province", 1, true)
        }),
        ["DE"] = ("Germany", new[]
        {
            T("bundesland", "Bundesland", "Federal state", 1), T("regierungsbezirk", "Regierungsbezirk", "Administrative region", 2),
            T("landkreis", "Landkreis", "Rural district", 3), T("kreisfreie-stadt", "Kreisfreie Stadt", "Urban district", 3),
            T("gemeinde", "Gemeinde", "Municipality", 4), T("ortsteil", "Ortsteil", "Locality", 5),
            T("provinz", "Provinz", "Province (historical)", 1, true), T("amt", "Amt", "Office", 3, true)
        }),
        ["AT"] = ("Austria", new[]
        {
            T("bundesland", "Bundesland", "Federal state", 1), T("bezirk", "Bezirk", "District", 2), T("gemeinde", "Gemeinde", "Municipality", 3),
            T("katastralgemeinde", "Katastralgemeinde", "Cadastral community", 4)
        }),
        ["CH"] = ("Switzerland", new[]
        {
            T("kanton", "Kanton", "Canton", 1), T("bezirk", "Bezirk", "District", 2), T("gemeinde", "Gemeinde", "Municipality", 3),
            T("fraktion", "Fraktion", "Hamlet", 4)
        }),
        ["NL"] = ("Netherlands", new[]
        {
            T("provincie", "Provincie", "Province", 1), T("gemeente", "Gemeente", "Municipality", 2), T("wijk", "Wijk", "District", 3),
            T("buurt", "Buurt", "Neighbourhood", 4)
        }),
        ["BE"] = ("Belgium", new[]
        {
            T("gewest", "Gewest / Région", "Region", 1), T("provincie", "Provincie / Province", "Province", 2), T("gemeente", "Gemeente / Commune", "Municipality", 3)
        }),
        ["ES"] = ("Spain", new[]
        {
            T("comunidad-autonoma", "Comunidad Autónoma", "Autonomous community", 1), T("provincia", "Provincia", "Province", 2),
            T("comarca", "Comarca", "County", 3), T("municipio", "Municipio", "Municipality", 4), T("parroquia", "Parroquia", "Parish", 5),
            T("entidad-menor", "Entidad menor", "Minor entity", 5)
        }),
        ["PT"] = ("Portugal", new[]
        {
            T("regiao", "Região", "Region", 1), T("municipio", "Município", "Municipality", 2), T("freguesia", "Freguesia", "Civil parish", 3),
            T("lugar", "Lugar", "Village", 4), T("distrito", "Distrito", "District", 1, true)
        }),
        ["IT"] = ("Italy", new[]
        {
            T("regione", "Regione", "Region", 1), T("citta-metropolitana", "Città metropolitana", "Metropolitan city", 2),
            T("provincia", "Provincia", "Province", 2), T("comune", "Comune", "Municipality", 3), T("frazione", "Frazione", "Hamlet", 4),
            T("borgo", "Borgo", "Village", 4)
        }),
        ["PL"] = ("Poland", new[]
        {
            T("wojewodztwo", "Województwo", "Voivodeship", 1), T("powiat", "Powiat", "County", 2), T("gmina", "Gmina", "Commune", 3),
            T("soltectwo", "Sołectwo", "Village commune", 4)
        }),
        ["CZ"] = ("Czech Republic", new[]
        {
            T("kraj", "Kraj", "Region", 1), T("okres", "Okres", "District", 2), T("obec", "Obec", "Municipality", 3), T("cast-obce", "Část obce", "Municipal part", 4)
        }),
        ["SK"] = ("Slovakia", new[]
        {
            T("kraj", "Kraj", "Region", 1), T("okres", "Okres", "District", 2), T("obec", "Obec", "Municipality", 3)
        }),
        ["HU"] = ("Hungary", new[]
        {
            T("megye", "Megye", "County", 1), T("jaras", "Járás", "District", 2), T("varos", "Város", "City / Town", 3), T("koezseg", "Község", "Village", 3)
        }),
        ["RO"] = ("Romania", new[]
        {
            T("judet", "Județ", "County", 1), T("municipiu", "Municipiu", "Municipality", 2), T("oras", "Oraș", "Town", 2),
            T("comuna", "Comună", "Commune", 2), T("sat", "Sat", "Village", 3)
        }),
        ["RU"] = ("Russia", new[]
        {
            T("respublika", "Respublika", "Republic", 1), T("krai", "Krai", "Territory", 1), T("oblast", "Oblast", "Region", 1),
            T("okrug", "Okrug", "Autonomous district", 1), T("rayon", "Rayon", "District", 2), T("gorod", "Gorod", "City", 3),
            T("selo", "Selo", "Village", 3), T("derevnya", "Derevnya", "Hamlet", 3),
            T("guberniya", "Guberniya", "Governorate", 1, true), T("uezd", "Uezd", "District", 2, true), T("volost", "Volost", "Rural district", 3, true)
        }),
        ["UA"] = ("Ukraine", new[]
        {
            T("oblast", "Oblast", "Region", 1), T("rayon", "Rayon", "District", 2), T("hromada", "Hromada", "Community", 3),
            T("misto", "Misto", "City", 3), T("selo", "Selo", "Village", 4)
        }),
        ["EE"] = ("Estonia", new[]
        {
            T("maakond", "Maakond", "County", 1), T("vald", "Vald", "Parish / Rural municipality", 2), T("linn", "Linn", "Town / City", 2),
            T("kula", "Küla", "Village", 3)
        }),
        ["LV"] = ("Latvia", new[]
        {
            T("valstspilseta", "Valstspilsēta", "State city", 1), T("novads", "Novads", "Municipality", 1), T("pagasts", "Pagasts", "Civil parish", 2),
            T("pilseta", "Pilsēta", "Town", 2)
        }),
        ["LT"] = ("Lithuania", new[]
        {
            T("apskritis", "Apskritis", "County", 1), T("savivaldybe", "Savivaldybė", "Municipality", 2),
            T("seniunija", "Seniūnija", "Eldership", 3), T("gyvenvietė", "Gyvenvietė", "Settlement", 4)
        }),
        ["US"] = ("United States", new[]
        {
            T("state", "State", null, 1), T("territory", "Territory", null, 1), T("county", "County", null, 2), T("parish", "Parish", null, 2),
            T("borough", "Borough", null, 2), T("city", "City", null, 3), T("town", "Town", null, 3), T("township", "Township", null, 3),
            T("village", "Village", null, 3), T("district", "District", null, 3), T("precinct", "Precinct", null, 4)
        }),
        ["CA"] = ("Canada", new[]
        {
            T("province", "Province", null, 1), T("territory", "Territory", null, 1), T("county", "County", null, 2),
            T("regional-municipality", "Regional municipality", null, 2), T("district", "District", null, 2), T("city", "City", null, 3),
            T("township", "Township", null, 3), T("village", "Village", null, 3), T("parish", "Parish", null, 3)
        }),
        ["MX"] = ("Mexico", new[]
        {
            T("estado", "Estado", "State", 1), T("municipio", "Municipio", "Municipality", 2), T("localidad", "Localidad", "Locality", 3)
        }),
        ["BR"] = ("Brazil", new[]
        {
            T("estado", "Estado", "State", 1), T("municipio", "Município", "Municipality", 2), T("distrito", "Distrito", "District", 3),
            T("subdistrito", "Subdistrito", "Sub-district", 4)
        }),
        ["AR"] = ("Argentina", new[]
        {
            T("provincia", "Provincia", "Province", 1), T("departamento", "Departamento", "Department", 2),
            T("municipio", "Municipio", "Municipality", 3), T("localidad", "Localidad", "Locality", 4)
        }),
        ["AU"] = ("Australia", new[]
        {
            T("state", "State", null, 1), T("territory", "Territory", null, 1), T("local-government-area", "Local government area", null, 2),
            T("suburb", "Suburb", null, 3), T("locality", "Locality", null, 3)
        }),
        ["NZ"] = ("New Zealand", new[]
        {
            T("region", "Region", null, 1), T("district", "District", null, 2), T("city", "City", null, 2), T("ward", "Ward", null, 3),
            T("community", "Community", null, 3)
        }),
        ["JP"] = ("Japan", new[]
        {
            T("to", "To (都)", "Metropolis", 1), T("do", "Dō (道)", "Circuit", 1), T("fu", "Fu (府)", "Urban prefecture", 1),
            T("ken", "Ken (県)", "Prefecture", 1), T("shi", "Shi (市)", "City", 2), T("ku", "Ku (区)", "Ward", 3),
            T("cho", "Chō (町)", "Town", 2), T("son", "Son (村)", "Village", 2), T("gun", "Gun (郡)", "County", 2)
        }),
        ["CN"] = ("China", new[]
        {
            T("sheng", "Shěng (省)", "Province", 1), T("zhixiashi", "Zhíxiáshì (直辖市)", "Direct-controlled municipality", 1),
            T("zizhiqu", "Zìzhìqū (自治区)", "Autonomous region", 1), T("shi", "Shì (市)", "Prefecture-level city", 2),
            T("zhou", "Zhōu (州)", "Autonomous prefecture", 2), T("xian", "Xiàn (县)", "County", 3), T("qu", "Qū (区)", "District", 3),
            T("zhen", "Zhèn (镇)", "Town", 4), T("xiang", "Xiāng (乡)", "Township", 4), T("cun", "Cūn (村)", "Village", 5)
        }),
        ["IN"] = ("India", new[]
        {
            T("state", "State", null, 1), T("union-territory", "Union territory", null, 1), T("district", "District", null, 2),
            T("taluk", "Taluk / Tehsil", null, 3), T("village", "Village", null, 4), T("town", "Town", null, 4)
        }),
        ["TR"] = ("Turkey", new[]
        {
            T("il", "İl", "Province", 1), T("ilce", "İlçe", "District", 2), T("belde", "Belde", "Town", 3), T("koy", "Köy", "Village", 3),
            T("mahalle", "Mahalle", "Neighbourhood", 4)
        }),
        ["ZA"] = ("South Africa", new[]
        {
            T("province", "Province", null, 1), T("metropolitan-municipality", "Metropolitan municipality", null, 2),
            T("district-municipality", "District municipality", null, 2), T("local-municipality", "Local municipality", null, 3), T("ward", "Ward", null, 4)
        }),
        ["EG"] = ("Egypt", new[]
        {
            T("muhafazah", "Muḥāfaẓah", "Governorate", 1), T("markaz", "Markaz", "District", 2),
            T("qaryah", "Qaryah", "Village", 3)
        }),
    };
}
