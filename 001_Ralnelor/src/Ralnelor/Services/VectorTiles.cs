using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media;
using Ralnelor.Core.Geo;

namespace Ralnelor.Services;

/// <summary>
/// One vector tile as it is drawn: only the lines and fills the style's layers use, each as a geometry,
/// from Ralnelor.Core.Geo.VectorMapStyle. Everything else in the tile was fetched but is not drawn.
/// </summary>
public sealed class VectorTileDrawing(
    TileKey key, int extent, IReadOnlyList<(MapPaint Paint, Geometry Geometry)> layers,
    IReadOnlyList<MapLabel> labels)
{
    public TileKey Key { get; } = key;

    /// <summary>True when nothing is drawn here: the tile has not been drawn yet, or nothing is mapped here.</summary>
    public bool IsNone => this == None;

    /// <summary>The side of the tile's drawing area, which the geometries are written in.</summary>
    public int Extent { get; } = extent;
    public IReadOnlyList<(MapPaint Paint, Geometry Geometry)> Layers { get; } = layers;

    public IReadOnlyList<MapLabel> Labels { get; } = labels;

    public static VectorTileDrawing None { get; } = new(default, 1, [], []);
}

/// <summary>
/// The vector tiles a map is drawn from, fetched from the server Settings names and cached
/// under its own folder. Wanted ones are drawn from the cache, kept
/// within limits; a fetch is asked for only while a drawing wants the tile, so scrolling past
/// costs nothing, and a drawn tile that is not there yet is filled from the tile above it
/// until its own arrives.
/// </summary>
public sealed class VectorTiles
{
    private readonly Action<Action> _onUiThread;
    private readonly Func<string> _server;
    private readonly TileCache? _cache;
    private readonly HttpClient _http;

    public VectorTiles(Action<Action> onUiThread, Func<string> server, TileCache? cache = null, HttpClient? http = null)
    {
        _onUiThread = onUiThread;
        _server = server;
        _cache = cache;
        _http = http ?? SharedClient;
    }

    /// <summary>A drawing that has changed and should be drawn again.</summary>
    public event EventHandler? Loaded;

    /// <summary>A tile is fetched only while asked for within this long, so scrolling past it costs nothing.</summary>
    private static readonly TimeSpan StillWanted = TimeSpan.FromSeconds(3);

    /// <summary>A cached tile is seen again only once it is at least this old.</summary>
    private static readonly TimeSpan Stale = TimeSpan.FromDays(30);

    /// <summary>A tile that did not fetch is not retried for this long, so a map with missing tiles does not ask all the time.</summary>
    private static readonly TimeSpan RetryFailed = TimeSpan.FromMinutes(1);

    /// <summary>After a fetch that failed without even reaching an answer, nothing is asked for for this long, so a drawing with nothing in the cache does not ask for every tile.</summary>
    private static readonly TimeSpan Offline = TimeSpan.FromSeconds(30);

    /// <summary>The connection used when none is given.</summary>
    private static readonly HttpClient SharedClient = CreateClient();

    private readonly Dictionary<TileKey, LinkedListNode<(TileKey Key, VectorTileDrawing Drawing)>> _memory = [];
    private readonly LinkedList<(TileKey Key, VectorTileDrawing Drawing)> _order = [];
    private readonly object _lock = new();
    private readonly HashSet<TileKey> _loading = [];

    /// <summary>When each asked-for tile was last asked for, so a drawing that has stopped wanting it is told so.</summary>
    private readonly Dictionary<TileKey, DateTime> _asked = [];

    /// <summary>Four at a time, however many tiles are asked for at once, so opening the picker does not open a hundred connections.</summary>
    private readonly SemaphoreSlim _fetching = new(4);
    private readonly Dictionary<TileKey, DateTime> _failed = [];

    private int _failuresInARow;

    private DateTime _offlineUntil;

    /// <summary>What a drawn label's name is stored under, so it is worked out once rather than for every label that asks.</summary>
    private readonly string _nameKey = MapLabelReader.NameKey("");

    /// <summary>Whether a server the Settings names gives tiles at all; without one a drawn vector map draws nothing.</summary>
    public bool HasMaps => Server.Length > 0;

    /// <summary>The top of the zoom levels the server gives; tiles are not asked for beyond it.</summary>
    public int MaxZoom => 15;

    private bool _loadedPosted;

    private string Server
    {
        get
        {
            string template = _server();
            return IsValidTemplate(template) ? template : "";
        }
    }

    public static bool IsValidTemplate(string? template) =>
        !string.IsNullOrWhiteSpace(template) &&
        template.Contains("{z}", StringComparison.OrdinalIgnoreCase) &&
        template.Contains("{x}", StringComparison.OrdinalIgnoreCase) &&
        template.Contains("{y}", StringComparison.OrdinalIgnoreCase) &&
        Uri.TryCreate(AddressOf(template, new TileKey(0, 0, 0)), UriKind.Absolute, out Uri? uri) &&
        (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp);

    /// <param name="template">An already checked address.</param>
    public static string AddressOf(string template, TileKey tile) =>
        template.Replace("{z}", tile.Zoom.ToString(System.Globalization.CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase)
            .Replace("{x}", tile.X.ToString(System.Globalization.CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase)
            .Replace("{y}", tile.Y.ToString(System.Globalization.CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase);

    /// <summary>The drawing of a tile, now if it is there, otherwise its loading is asked for; UI thread.</summary>
    public VectorTileDrawing? Get(TileKey tile)
    {
        if (Server.Length == 0)
        {
            return VectorTileDrawing.None;
        }

        lock (_lock)
        {
            if (_memory.TryGetValue(tile, out var existing))
            {
                _order.Remove(existing);
                _order.AddFirst(existing);
                return existing.Value.Drawing;
            }

            DateTime now = DateTime.UtcNow;
            if (_asked.Count > 2000)
            {
                foreach (TileKey old in _asked.Where(a => now - a.Value > StillWanted).Select(a => a.Key).ToList())
                {
                    _asked.Remove(old);
                }
            }
            _asked[tile] = now;
            if ((_failed.TryGetValue(tile, out DateTime failed) && now - failed < RetryFailed) || !_loading.Add(tile))
            {
                return null;
            }
        }
        _ = Task.Run(() => LoadAsync(tile));
        return null;
    }

    /// <summary>Tells the drawings that something asked for earlier may be there by now.</summary>
    public void Refresh() => PostLoaded();

    /// <summary>The drawing of a tile if one is in memory, without asking for it to arrive.</summary>
    public VectorTileDrawing? Peek(TileKey tile)
    {
        lock (_lock)
        {
            return _memory.TryGetValue(tile, out var node) ? node.Value.Drawing : null;
        }
    }

    private void Keep(TileKey key, VectorTileDrawing drawing)
    {
        if (_memory.TryGetValue(key, out var existing))
        {
            _order.Remove(existing);
        }
        _memory[key] = _order.AddFirst((key, drawing));
        while (_order.Count > 192)
        {
            LinkedListNode<(TileKey Key, VectorTileDrawing Drawing)>? last = _order.Last;
            if (last is null)
            {
                break;
            }
            _order.RemoveLast();
            _memory.Remove(last.Value.Key);
        }
    }

    /// <summary>Whether a tile is still looked for: a drawing stops looking once it no longer wants the tile.</summary>
    private bool StillAsked(TileKey tile)
    {
        lock (_lock)
        {
            return _asked.TryGetValue(tile, out DateTime asked) && DateTime.UtcNow - asked < StillWanted;
        }
    }

    /// <summary>The nearest tile at or above a zoom level, whose drawing covers this one.</summary>
    private static TileKey Within(TileKey tile, int maxZoom)
    {
        int drop = Math.Max(tile.Zoom - maxZoom, 0);
        return new TileKey(tile.Zoom - drop, tile.X >> drop, tile.Y >> drop);
    }

    /// <summary>
    /// Brings a tile into memory: from the cache when it is there and fresh, else from the server while a
    /// drawing still wants it, else from a stale cached copy. A tile that does not come is not asked for
    /// again for a while, and a server that does not answer at all is not asked for anything for a while.
    /// </summary>
    private async Task LoadAsync(TileKey tile)
    {
        try
        {
            string server = Server;
            TileKey source = Within(tile, MaxZoom);
            if (server.Length == 0)
            {
                return;
            }

            byte[]? data = null;
            bool fresh = false;
            if (_cache is not null && await _cache.ReadAsync(server, source, CancellationToken.None).ConfigureAwait(false) is { } cached)
            {
                data = cached.Data;
                fresh = DateTimeOffset.UtcNow - cached.ModifiedUtc < Stale;
            }

            bool nothingHere = false;
            byte[]? fetched = null;
            if (!fresh)
            {
                await _fetching.WaitAsync().ConfigureAwait(false);
                try
                {
                    bool offline;
                    lock (_lock)
                    {
                        offline = DateTime.UtcNow < _offlineUntil;
                    }
                    if (!offline && StillAsked(tile))
                    {
                        (fetched, nothingHere) = await FetchAsync(server, source).ConfigureAwait(false);
                        data = fetched ?? data;
                    }
                    else if (data is null)
                    {
                        return;
                    }
                }
                finally
                {
                    _fetching.Release();
                }
            }

            if (data is null && !nothingHere)
            {
                lock (_lock)
                {
                    _failed[tile] = DateTime.UtcNow;
                }
                return;
            }

            // Read and sorted here; the geometries belong to the UI thread, so they are made there.
            VectorTilePaints? paints = data is null ? null
                : VectorMapStyle.Sort(VectorTileReader.Read(data, VectorMapStyle.Layers.Contains), source.Zoom, tolerance: 2, _nameKey);
            // Only a tile that could be read is kept, so a damaged one is fetched again rather than read again.
            if (fetched is not null && _cache is not null)
            {
                await _cache.WriteAsync(server, source, fetched).ConfigureAwait(false);
            }
            _onUiThread(() =>
            {
                VectorTileDrawing drawing = paints is null ? VectorTileDrawing.None : Build(source, paints);
                lock (_lock)
                {
                    _failed.Remove(tile);
                    Keep(tile, drawing);
                }
                PostLoaded();
            });
        }
        catch (InvalidDataException)
        {
            // A tile that cannot be read draws nothing until it is tried again.
            lock (_lock)
            {
                _failed[tile] = DateTime.UtcNow;
            }
        }
        finally
        {
            lock (_lock)
            {
                _loading.Remove(tile);
            }
        }
    }

    /// <summary>One tile from the server: its bytes, or none with whether the server said there is nothing there.</summary>
    private async Task<(byte[]? Data, bool NothingHere)> FetchAsync(string server, TileKey source)
    {
        try
        {
            using HttpResponseMessage response = await _http.GetAsync(AddressOf(server, source)).ConfigureAwait(false);
            lock (_lock)
            {
                _failuresInARow = 0;
            }
            if (response.StatusCode is System.Net.HttpStatusCode.NotFound or System.Net.HttpStatusCode.NoContent)
            {
                return (null, true);
            }
            if (!response.IsSuccessStatusCode)
            {
                return (null, false);
            }
            return (Unpacked(await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false)), false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        {
            // No answer at all: the longer the server stays silent, the longer it is left alone.
            lock (_lock)
            {
                _failuresInARow++;
                _offlineUntil = DateTime.UtcNow + Offline * Math.Min(_failuresInARow, 10);
            }
            return (null, false);
        }
    }

    /// <summary>A tile server answers with what the tile is packed in as well as with it; what is kept, and what is read through the same connection, is the one inside.</summary>
    internal static byte[] Unpacked(byte[] data)
    {
        if (data.Length < 2 || data[0] != 0x1f || data[1] != 0x8b)
        {
            return data;
        }
        using var gzip = new GZipStream(new MemoryStream(data), CompressionMode.Decompress);
        using var output = new MemoryStream(data.Length * 4);
        gzip.CopyTo(output);
        return output.ToArray();
    }

    /// <summary>The geometries of one tile's drawing; built on the UI thread, which Avalonia geometries belong to, without styling them to any theme, which the control does.</summary>
    private static VectorTileDrawing Build(TileKey key, VectorTilePaints paints)
    {
        List<(MapPaint Paint, Geometry Geometry)> layers = [];
        foreach (MapPaint paint in paints.Paints)
        {
            // A filled area needs at least three points, a line at least two.
            bool fills = !VectorMapStyle.IsLine(paint);
            StreamGeometry geometry = new();
            using (StreamGeometryContext context = geometry.Open())
            {
                context.SetFillRule(FillRule.NonZero);
                foreach (int[] coordinates in paints.Parts(paint))
                {
                    if (coordinates.Length < (fills ? 6 : 4))
                    {
                        continue;
                    }
                    context.BeginFigure(new Avalonia.Point(coordinates[0], coordinates[1]), fills);
                    for (int i = 2; i < coordinates.Length; i += 2)
                    {
                        context.LineTo(new Avalonia.Point(coordinates[i], coordinates[i + 1]), isStroked: true);
                    }
                    context.EndFigure(fills);
                }
            }
            layers.Add((paint, geometry));
        }
        return new VectorTileDrawing(key, paints.Extent, layers, paints.Labels);
    }

    /// <summary>One call to the UI thread per burst of tiles rather than one per tile as they arrive.</summary>
    private void PostLoaded()
    {
        lock (_lock)
        {
            if (_loadedPosted)
            {
                return;
            }
            _loadedPosted = true;
        }
        _onUiThread(() =>
        {
            lock (_lock)
            {
                _loadedPosted = false;
            }
            Loaded?.Invoke(this, EventArgs.Empty);
        });
    }

    private static HttpClient CreateClient()
    {
        HttpClient http = new() { Timeout = TimeSpan.FromSeconds(15) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("Ralnelor/0.1");
        return http;
    }
}
