/*
 * Checks TileCache, which stores tiles on disk by source template and TileKey, reads them back and
 * prunes them. The prune test sets file access times by hand, so the least recently read order is
 * known. It also checks TileCachePruning.ToRemove, which picks the tiles to delete without
 * touching the disk.
 */
using Ralnelor.Core.Geo;

namespace Ralnelor.Core.Tests;

public class TileCacheTests
{
    private const string Source = "https://tiles.example/{z}/{x}/{y}.mvt";

    [Fact]
    public async Task WriteThenRead_GivesTheTileBackAndAMissAsNull()
    {
        using var temp = new TempFolder();
        var cache = new TileCache(temp.Path);

        await cache.WriteAsync(Source, new TileKey(3, 4, 5), [1, 2, 3]);

        Assert.Equal([1, 2, 3], (await cache.ReadAsync(Source, new TileKey(3, 4, 5), TestContext.Current.CancellationToken))!.Value.Data);
        // A different tile key, or the same key under another source, is a miss and gives null.
        Assert.Null(await cache.ReadAsync(Source, new TileKey(3, 4, 6), TestContext.Current.CancellationToken));
        Assert.Null(await cache.ReadAsync("https://other.example", new TileKey(3, 4, 5), TestContext.Current.CancellationToken));
    }

    [Fact]
    public async Task Prune_DeletesTheLeastRecentlyReadTilesStrayFilesAndEmptiedFolders()
    {
        using var temp = new TempFolder();
        var cache = new TileCache(temp.Path);
        var now = DateTime.UtcNow;
        for (var x = 1; x <= 3; x++)
        {
            await cache.WriteAsync(Source, new TileKey(10, x, 0), new byte[100]);
            // Finds tile x by a path ending in x/0.tile; the test relies on a tile being stored as
            // its y value followed by .tile, inside a folder named after x.
            var path = Directory.GetFiles(temp.Path, "0.tile", SearchOption.AllDirectories).Single(f => f.EndsWith(Path.Combine(x.ToString(), "0.tile")));
            // Tiles 1, 2 and 3 get access times of three, two and one hours ago.
            File.SetLastAccessTimeUtc(path, now.AddHours(-4 + x)); // tile 1 used longest ago
        }
        // Reading tile 1 makes it the most recent, so tile 2 becomes the least recently read.
        await cache.ReadAsync(Source, new TileKey(10, 1, 0), TestContext.Current.CancellationToken); // … until it is read again
        var stray = temp.Write("left-over.tmp", "x");

        // About 300 bytes of tiles against a limit of 250: trimming down to 90%, 225, removes only
        // tile 2, and the stray file goes as well.
        await cache.PruneAsync(250, TestContext.Current.CancellationToken);

        Assert.NotNull(await cache.ReadAsync(Source, new TileKey(10, 1, 0), TestContext.Current.CancellationToken));
        Assert.Null(await cache.ReadAsync(Source, new TileKey(10, 2, 0), TestContext.Current.CancellationToken));
        Assert.NotNull(await cache.ReadAsync(Source, new TileKey(10, 3, 0), TestContext.Current.CancellationToken));
        Assert.False(File.Exists(stray));
        // Every folder left behind still holds something, so emptied folders were removed.
        Assert.All(Directory.GetDirectories(temp.Path, "*", SearchOption.AllDirectories),
            d => Assert.NotEmpty(Directory.EnumerateFileSystemEntries(d)));
    }

    /// <summary>
    /// All three items together hold 300 bytes: at 300 nothing goes; at 250 the target is 225, so b
    /// goes; at 200 the target is 180, so b and c go.
    /// </summary>
    [Theory]
    [InlineData(300, new string[0])]
    [InlineData(250, new[] { "b" })] // down to 90%: 225
    [InlineData(200, new[] { "b", "c" })]
    public void ToRemove_ReclaimsToNinetyPercentLeastRecentlyUsedFirst(long maxBytes, string[] removed)
    {
        // Each item counts 100 bytes and was last used on day 3, 1 and 2, so the oldest first are
        // b, c, a.
        var items = new[] { ("a", 3), ("b", 1), ("c", 2) };

        var result = TileCachePruning.ToRemove(items, _ => 100, i => DateTime.UnixEpoch.AddDays(i.Item2), maxBytes);

        Assert.Equal(removed, result.Select(i => i.Item1));
    }
}
