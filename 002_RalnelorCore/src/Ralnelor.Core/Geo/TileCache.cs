namespace Ralnelor.Core.Geo;

/// <summary>
/// Where the downloaded tiles live, and how to find one that is still on disk.
/// </summary>
/// <remarks>
/// Tiles sit in a folder the operating system may clear, and <see cref="PruneAsync"/> keeps it under a
/// bound. A cleared cache costs a download and nothing else.
/// </remarks>
public sealed class TileCache(string folder)
{
    /// <summary>The root folder tiles are written under.</summary>
    public string Folder { get; } = folder;

    /// <summary>The bytes of <paramref name="tile"/> if it has been fetched before, else <c>null</c>.</summary>
    public async Task<(byte[] Data, DateTimeOffset ModifiedUtc)?> ReadAsync(
        string source, TileKey tile, CancellationToken cancellationToken)
    {
        var path = PathOf(source, tile);

        try
        {
            var info = new FileInfo(path);
            if (!info.Exists)
            {
                return null;
            }

            var data = await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false);
            // Pruning orders tiles by last access time, so a read sets it here to count as a use.
            Used(path);
            // The modified time is the write time, so reading a tile does not change it.
            return (data, new DateTimeOffset(info.LastWriteTimeUtc, TimeSpan.Zero));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // A file that cannot be read is a cache miss.
            return null;
        }
    }

    /// <summary>Writes one downloaded copy, replacing whatever an earlier build put there.</summary>
    /// <remarks>
    /// A failed write is dropped rather than thrown: losing the cache costs a later download, not this one.
    /// </remarks>
    public async Task WriteAsync(string source, TileKey tile, byte[] data)
    {
        var path = PathOf(source, tile);

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);

            // A unique name per write keeps two writes of the same tile from sharing a temporary
            // file. The `.tmp` extension lets pruning delete leftovers.
            var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            await File.WriteAllBytesAsync(temporary, data).ConfigureAwait(false);

            // Moving over the destination rather than writing it in place: a reader already holding
            // the old file keeps reading it while this replaces the name.
            File.Move(temporary, path, overwrite: true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>Deletes the least recently used tiles until the cache holds no more than <paramref name="maxBytes"/>.</summary>
    /// <remarks>
    /// <para>
    /// Reclaims down to 90% rather than to the limit exactly, so one pass per burst of downloads
    /// rather than one per tile. Every file that is not a tile is deleted as well: a failure between
    /// writing a temporary file and moving it into place leaves one behind.
    /// </para>
    /// <para>
    /// Deletion takes the least recently used tile, not the oldest written: a tile drawn on every
    /// scene since it was first downloaded was written once and is not the one to throw away.
    /// </para>
    /// </remarks>
    public Task PruneAsync(long maxBytes, CancellationToken cancellationToken)
        => Task.Run(() =>
        {
            // Listed once so both passes see the same snapshot of the folder.
            var files = Files(cancellationToken).ToList();

            foreach (var file in files.Where(f => f.Extension != ".tile"))
            {
                Delete(file);
            }

            var removed = false;

            foreach (var file in TileCachePruning.ToRemove(
                files.Where(f => f.Extension == ".tile"),
                f => f.Length,
                f => f.LastAccessTimeUtc,
                maxBytes))
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Folders are walked only if at least one tile actually went; a failed delete
                // returns false.
                removed |= Delete(file);
            }

            // Empty folders once their tiles are gone, so a cache of little files does not
            // accumulate empty directories forever.
            if (removed)
            {
                RemoveEmptyFolders(Folder);
            }
        }, cancellationToken);

    private static void Used(string path)
    {
        try
        {
            // A failed touch only makes this tile look older to pruning.
            File.SetLastAccessTimeUtc(path, DateTime.UtcNow);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    private IEnumerable<FileInfo> Files(CancellationToken cancellationToken)
    {
        var root = new DirectoryInfo(Folder);
        if (!root.Exists)
        {
            yield break;
        }

        var options = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            IgnoreInaccessible = true,
        };

        foreach (var file in root.EnumerateFiles("*", options))
        {
            cancellationToken.ThrowIfCancellationRequested();
            yield return file;
        }
    }

    private static bool Delete(FileInfo file)
    {
        try
        {
            file.Delete();
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    private static void RemoveEmptyFolders(string folder)
    {
        try
        {
            foreach (var child in Directory.EnumerateDirectories(folder))
            {
                RemoveEmptyFolders(child);

                // Checked after recursing, so a folder emptied by its children's removal goes too.
                // The root folder itself is never deleted.
                if (!Directory.EnumerateFileSystemEntries(child).Any())
                {
                    Directory.Delete(child);
                }
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    private string PathOf(string source, TileKey tile)
    {
        // Hashed rather than embedded: a source is a URL template that may hold file paths, `{`
        // braces, and a separator no filesystem takes.
        var sourceFolder = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(source)))[..16].ToLowerInvariant();

        // Invariant culture keeps the path the same whatever the current culture's number format.
        return Path.Combine(
            Folder,
            sourceFolder,
            tile.Zoom.ToString(System.Globalization.CultureInfo.InvariantCulture),
            tile.X.ToString(System.Globalization.CultureInfo.InvariantCulture),
            tile.Y.ToString(System.Globalization.CultureInfo.InvariantCulture) + ".tile");
    }
}

/// <summary>
/// Which cache entries to delete to reclaim space, in the order they should go.
/// </summary>
public static class TileCachePruning
{
    /// <summary>
    /// The entries to remove so that what remains is at most <paramref name="maxBytes"/>, least recently
    /// used first.
    /// </summary>
    /// <remarks>
    /// Reclaims down to 90% of the limit rather than to the limit exactly, so one pass per burst of
    /// downloads rather than one per tile. Taken front to back until enough is gone, so a bound that is
    /// already met costs nothing.
    /// </remarks>
    public static IEnumerable<T> ToRemove<T>(
        IEnumerable<T> items, Func<T, long> size, Func<T, DateTime> lastUsed, long maxBytes)
    {
        // Materialized so items are enumerated once and sizes summed over the same list that is
        // sorted.
        var all = items.ToList();
        var total = all.Sum(size);
        if (total <= maxBytes)
        {
            yield break;
        }

        // For a 100 MB limit the target is 90 MB; with 120 MB cached, tiles go until at most 90 MB
        // remain.
        var target = (long)(maxBytes * 0.9);
        // `OrderBy` is stable, so tiles with equal access times keep their enumeration order.
        foreach (var item in all.OrderBy(lastUsed))
        {
            // Checked before subtracting, so the last tile taken may leave the total well below
            // the target.
            if (total <= target)
            {
                break;
            }

            total -= size(item);
            yield return item;
        }
    }
}
