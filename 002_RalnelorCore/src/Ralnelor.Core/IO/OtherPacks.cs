using System.Text.Json;
using Ralnelor.Core.Editing;
using Ralnelor.Core.Model;

namespace Ralnelor.Core.IO;

/// <summary>
/// The divisions of all of a country's packs: its main pack <c>&lt;CODE&gt;.json</c> first, then
/// every <c>&lt;CODE&gt;.&lt;part&gt;.json</c> beside it — except a leftover
/// <c>&lt;CODE&gt;.overlay.json</c> (see <see cref="PackOverlay.JoinedPackPathFor"/>) — in ordinal
/// filename order. The first pack to carry an id keeps it.
/// </summary>
public static class OtherPacks
{
    /// <summary>
    /// The packs' divisions by id (ordinal order), or null when there is no pack path, no main pack
    /// beside it, or when any of the packs or the folder can't be read.
    /// </summary>
    public static Dictionary<string, Division>? ReadDivisions(string? packPath, string countryCode)
    {
        // Anything but a two-letter code reads as no packs. The code is upper-cased so the file
        // names built from it match on a case-sensitive file system.
        if (packPath is null || countryCode.Length != 2) return null;
        var folder = Path.GetDirectoryName(Path.GetFullPath(packPath))!;
        var code = countryCode.ToUpperInvariant();
        var main = Path.Combine(folder, code + ".json");
        if (!File.Exists(main)) return null;
        try
        {
            // The pattern also finds the leftover overlay; JoinedPackPathFor is null for it, so
            // only real parts remain.
            var files = Directory.GetFiles(folder, code + ".*.json")
                .Where(f => PackOverlay.JoinedPackPathFor(f, code) is not null)
                .Order(StringComparer.Ordinal)
                .Prepend(main); // the main pack first, so it wins a clashing id
            var divisions = new Dictionary<string, Division>(StringComparer.Ordinal);
            foreach (var f in files)
            {
                // TryAdd, not the indexer, so a later file never replaces an id an earlier file
                // already gave.
                foreach (var (id, d) in PackEdits.Index(PackReader.ReadFile(f)))
                    divisions.TryAdd(id, d);
            }
            return divisions;
        }
        catch (Exception ex) when (ex is IOException or PackFormatException or UnauthorizedAccessException)
        {
            // One unreadable pack voids the whole result; no partial set is returned.
            return null;
        }
    }
}
