using System;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using Ralnelor.Core.Geo;

namespace Ralnelor.ViewModels;

/// <summary>Finds a pack's geometry file and reads it, off the thread the UI runs on, so a large file
/// does not hold up the screen.</summary>
public static class GeometryFiles
{
    /// <summary>Where a pack keeps the file it refers to — beside the pack, or under the pack's own name beside it —
    /// or null when it is neither.</summary>
    public static string? Resolve(string? packPath, string packId, string? reference)
    {
        if (packPath is null || string.IsNullOrWhiteSpace(reference)) return null;
        var folder = Path.GetDirectoryName(packPath)!;
        // The file beside the pack is tried first, so it wins over one of the same name in the
        // pack-id folder.
        foreach (var candidate in new[] { Path.Combine(folder, reference), Path.Combine(folder, packId, reference) })
            if (File.Exists(candidate)) return candidate;
        return null;
    }

    /// <summary>The folder a pack's assets live in, beside the pack.</summary>
    public static string AssetFolder(string packPath, string packId) => Path.Combine(Path.GetDirectoryName(packPath)!, packId);

    /// <summary>
    /// A null path yields a finished null result without starting work on another thread.
    /// </summary>
    public static Task<JsonElement?> LoadAsync(string? path) => path is null
        ? Task.FromResult<JsonElement?>(null)
        : Task.Run(() =>
        {
            try { return GeoJson.ReadFile(path); }
            catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { return null; }
        });
}
