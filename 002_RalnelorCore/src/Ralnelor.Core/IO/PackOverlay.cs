using System.Text.Json;
using Ralnelor.Core.Editing;
using Ralnelor.Core.Model;

namespace Ralnelor.Core.IO;

/// <summary>
/// Files beside a country's packs: its overlay <c>&lt;CODE&gt;.overlay.json</c> and its main pack
/// <c>&lt;CODE&gt;.json</c>, and the division types they hold.
/// </summary>
public static class PackOverlay
{
    /// <summary>Beside the opened pack: <c>DK.json</c> → <c>DK.overlay.json</c>, <c>DK.group1.json</c> → <c>DK.overlay.json</c>.</summary>
    public static string PathFor(string packPath, string countryCode) =>
        Path.Combine(Path.GetDirectoryName(Path.GetFullPath(packPath))!, countryCode.ToUpperInvariant() + ".overlay.json");

    /// <summary>
    /// The country's main pack, when a file name marks the file as one part of it —
    /// <c>CODE.&lt;part&gt;.json</c> (<c>&lt;part&gt;</c> not "overlay"), the code matched in any case:
    /// <c>DK.group1.json</c> → <c>DK.json</c>. Null for everything else — <c>CODE.json</c> itself, the
    /// country's leftover overlay, unrelated files, and another code's pack.
    /// </summary>
    public static string? JoinedPackPathFor(string packPath, string countryCode)
    {
        var code = countryCode.ToUpperInvariant();
        var name = Path.GetFileName(packPath);
        var prefix = code + ".";
        const StringComparison Ord = StringComparison.OrdinalIgnoreCase;
        const string Ext = ".json";
        // Requires at least one character between prefix and extension. "DK.json" is 7 long
        // against 3 + 5 = 8, so it stops here. Without this check it would pass both tests, and
        // the range [3..^5] would run backwards and throw.
        if (name.Length <= prefix.Length + Ext.Length
            || !name.StartsWith(prefix, Ord) || !name.EndsWith(Ext, Ord)) return null;
        // The middle may hold further dots: "DK.a.b.json" gives "a.b" and still counts as a part.
        var middle = name[prefix.Length..^Ext.Length];
        // "overlay" is matched in any case. The main pack's name is always the upper-cased code
        // plus ".json", in the part's own folder.
        return middle.Equals("overlay", Ord) ? null : Path.Combine(Path.GetDirectoryName(Path.GetFullPath(packPath))!, code + Ext);
    }

    /// <summary>
    /// The country's overlay types. Null when there is no pack path, or the overlay doesn't exist
    /// or won't read — unreadable reads as absent.
    /// </summary>
    public static List<DivisionTypeEntry>? ReadTypes(string? packPath, string countryCode)
    {
        // Same guard as ReadJoinedTypes: a code not two characters long reads as no overlay.
        if (packPath is null || countryCode.Length != 2) return null;
        return TypesIn(PathFor(packPath, countryCode));
    }

    /// <summary>
    /// The division types of the country's main pack, when the opened file is one part of it
    /// (<see cref="JoinedPackPathFor"/>). Null when there is no pack path, the file is no such part,
    /// or the main pack doesn't exist or won't read.
    /// </summary>
    public static List<DivisionTypeEntry>? ReadJoinedTypes(string? packPath, string countryCode)
    {
        if (packPath is null || countryCode.Length != 2) return null;
        var joined = JoinedPackPathFor(packPath, countryCode);
        return joined is null ? null : TypesIn(joined);
    }

    /// <summary>The division types in one pack file; null when the file doesn't exist or won't read.</summary>
    private static List<DivisionTypeEntry>? TypesIn(string path)
    {
        // A pack whose divisionTypes key is absent or null also gives null here, so null can mean
        // "no types" as well as "no file".
        try { return File.Exists(path) ? PackReader.ReadFile(path).DivisionTypes : null; }
        catch (Exception ex) when (ex is IOException or PackFormatException or UnauthorizedAccessException) { return null; }
    }
}
