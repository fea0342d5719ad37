using System.Net;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Ralnelor.Controls;
using Ralnelor.Core.Geo;
using Ralnelor.Core.Model;
using Ralnelor.Services;
using Ralnelor.ViewModels;

namespace Ralnelor.Tests;

/// <summary>The map: the canvas as the views use it, the built-in world map, and the vector tiles.</summary>
public class MapTests
{
    /// <summary>A tile of the stand-in tile server (stubs/services) over southern Norway, z5/16/9, gzipped as
    /// servers send it: land, the country borders, and places (Denmark, Oslo, Bergen, …).</summary>
    private static readonly byte[] NorwayTile = Convert.FromBase64String(
        "H4sIAAAAAAACA03Te2xTVRwH8P5un/d2a9fbbW1vuz7uxtZ2D9aue7/avbcy9sJN3Ea56y6jW9cutx3bYJqJPByDGXmFlwwJkeAIQ4yg" +
        "0YjJFIUExRdZUIgmgpGoEJT9ITF6e2mq//V8zvf3+5303EOcF48jmJCmmPBG85QRfyTEER5PzSd/EaJv5ky5bimzpvnl18F4V2CXpyG7" +
        "oaZEkl6WqyYr44ZH9sBWaHYUWausR/kDmc+kdZwF9y3YglMVXZXFhbwWWd6GBZiFM7ALBBvyneIPIK4/tbPlI7iKDM7AEtg+gzkogt5x" +
        "eQ5aV3UM4teJLkLl+vprYNAL74OkBP0GmjpX5WxDoGyjakTb3lhHOUqRFm+GMcNRPYsY3oV4WYbGBW1Wa3pOjYJsTDOl/yXh8X7TVueV" +
        "JyQcANNRBN2OaJvlvXFtydkN0roGvkWaPw/5KYjLMJbieg0at4M4n/cElMPCLZl96uNQ6KwmRT26BMl6xS7YCReRFKPCWqtZ29kRZ/CM" +
        "vQjFogJn7hptgZZcmbgA/rK6vDWlcaY01PEO7IfTyDJyGAZ9gV7+aM8ZpH0RUmfA2FiJZuKFGmk+X6WHOm0ibdGkptc7XVJpvGVM5Jb+" +
        "AQegsGURtnTtBNs+EEyD+msw51+AVRdgkhCWUP4WQ9Ic9JTm9Q7wbFmFstqkWqy7gRr0tnpaS1FlV9raKjrwfGe3MVNfravf7HZMgySl" +
        "27yIWOcgK9igcHRYeaR5FtJqfD3yk+AD5Vugo4g8harF3HgE5qHIrasVriS8h2ABJtvMDaabwHu2/xJibrbbNqWSedOAX0fGZ8Cf0e6Z" +
        "zG5Vbip0upPpg5A5fhregOI+rUhjETwAu0/tM3jUpVZeu66TPwvNquwF4PU2utmbuArq4r3IF9DUa0Hp8AGo66ZsPu2PgIXQw1BhayBq" +
        "sBMg/R7p/gGKnhPOQtu4uKfCXidZZy3TK1RuYfAh8hJk2V4FhWV09dsgVrWtX7EDEgbldnfyaZAMZXo1JhPmVsgtNakvQ7PxNtjeR3R7" +
        "2DniOZgo7026DJKuSVOFoCR7Yq0t5F6RWvt7Go83VSXH9dFvPhm9UjHlKpEWOlQvYGYhqWwa4y2BHDdE91Xo2bLlyiopka3ht8nciurk" +
        "zKoNeK4c10YDSvRRxU+5doPem5lVGjA4sXqnHNdFNxPRY7pDIrsr0SbHXwFCZUatq+U4Gd0l0GXdMXmT4By44g0usUXklQ/geYTY2iMn" +
        "BEO+QD8pjj5TIi7yYseoMM2wL5ZwsCusLzga6KcYHx2KPOIEridCStB7zispGNEa7YBiYi8bDDMTxJ9Ctkw04qe8T0uUOPtsABCEz1cD" +
        "KUQfFd0px5NwjCcQCEGEiPkSjk8ULDljjLKMcby7eGtxjKUsx3G8rWh/ZZTjQYbI+QlP0yV7y2KsYBnn+GLRsj3GSpYTOf7ceEof653E" +
        "9k7m+GbBDW2MVSyrOT5SeY+IsYZlguMbxmuGWG8touOncLy3/I4yltazaQPHH2afzIixkWUTxwcrPv5vJMlyKsc7Sr5KivVOY8+9guNT" +
        "+uOyWDqdTWdwfL70RuLT6yAEAWqYJiTDvoBnczA4TEhCQSbsGaInCGlk39NPhymf/3+3FvlZQweGKWaIRMx8UpQ7f/W798Qkhkn8QS/l" +
        "94UnSBEmCAfHApGvpZMe9NNsUEQKcr+cE0Wq26lAP82EWPj0Zw4agkyIDkRgfr84UuyNNJFgosXtzMbREFstZPdu/6OLhF2Uvy/IDLDw" +
        "7WMZKcXQjjC1iQoM0AxL+36VRYZ2DPnoALv85KCIS1DMSCha9Pc5bmQHe4YAHRn5YIkb2RLyB9lBCCnMvXz/sYeUYXFuxhcK+6hAiM2y" +
        "wZm7YjIek9YxdD/jGwqFqQg+eCjh/hCGGh7mRi5OSyMnr6KZAW79+jQROZErNMQd8Mkl8b/n0p9k7gYAAA==");

    private static readonly TileKey Norway = new(5, 16, 9);
    /// <summary>
    /// The tile one step east of Norway, x one more at the same zoom and row.
    /// </summary>
    private static readonly TileKey Sweden = new(5, 17, 9);

    [AvaloniaFact]
    public void The_map_fits_its_content_and_a_click_picks_the_place_under_it()
    {
        // From 10 to 30 east and 55 to 70 north: taller than a 400 by 300 frame is, once projected.
        var ring = new List<(double X, double Y)> { (10, 55), (30, 55), (30, 70), (10, 70), (10, 55) };
        var canvas = new MapCanvas { Content = new MapContent([ring], new Coordinates(59.91, 10.75), []) };
        List<(double Lat, double Lng)> picked = [];
        canvas.Picked += (lat, lng) => picked.Add((lat, lng));
        var window = new Window { Width = 400, Height = 300, Content = canvas };
        window.Show();
        Settle();

        // Clicks at the middle, and half a pixel inside the top, bottom and left edges.
        foreach (var at in new Point[] { new(200, 150), new(200, 0.5), new(200, 299.5), new(0.5, 150) })
        {
            window.MouseDown(at, MouseButton.Left);
            window.MouseUp(at, MouseButton.Left);
        }

        // The middle is the content's middle on the map, and the top and bottom clear it by a tenth of it.
        var north = WebMercator.ToWorld(new GeoPoint(70, 20));
        var south = WebMercator.ToWorld(new GeoPoint(55, 20));
        var middle = WebMercator.ToGeo(new WorldPoint(north.X, (north.Y + south.Y) / 2));
        Assert.Equal(4, picked.Count);
        // The precision is one decimal place.
        Assert.Equal(middle.Latitude, picked[0].Lat, 1);
        Assert.Equal(20, picked[0].Lng, 1);
        // The content is taller than the frame, so its height fits the frame. The tenth of margin
        // puts the top near 71 and the bottom near 53.
        Assert.InRange(picked[1].Lat, 70.5, 71.6);
        Assert.InRange(picked[2].Lat, 52.6, 54);
        // Width follows from the height, so the left edge reaches past the content's 10 east.
        Assert.InRange(picked[3].Lng, -8, -5);
        window.Close();
    }

    [AvaloniaFact]
    public void The_built_in_world_map_is_read_from_the_shipped_asset()
    {
        // Get gives null while the asset loads. This polls up to 250 × 20 ms, five seconds, and
        // runs UI jobs so the load's result can land.
        var map = BaseMapSource.Get(() => { });
        for (var i = 0; map is null && i < 250; i++)
        {
            Thread.Sleep(20);
            Dispatcher.UIThread.RunJobs();
            map = BaseMapSource.Current;
        }

        Assert.NotNull(map);
        Assert.InRange(map.Land.Count, 100, 400);
        Assert.InRange(map.Borders.Count, 100, 400);
        // Land at Oslo, and none in the middle of the Atlantic.
        var oslo = WebMercator.ToWorld(new GeoPoint(59.91, 10.75));
        var atlantic = WebMercator.ToWorld(new GeoPoint(45, -30));
        // Only bounds are checked, so land is found by box, not by the outline itself.
        static bool Holds(WorldRect r, WorldPoint p) => r.Left <= p.X && p.X <= r.Right && r.Top <= p.Y && p.Y <= r.Bottom;
        Assert.Contains(map.Land, part => Holds(part.Bounds, oslo));
        Assert.DoesNotContain(map.Land, part => Holds(part.Bounds, atlantic));
    }

    [AvaloniaFact]
    public void A_tile_is_fetched_from_the_server_drawn_and_then_drawn_from_the_cache()
    {
        // A fresh temporary folder, so the cache starts empty. It is deleted at the end.
        var cache = new TileCache(Directory.CreateTempSubdirectory("stadr-tiles-").FullName);
        var server = new Server(_ => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(NorwayTile) });
        var tiles = Tiles(server, cache);

        // The first Get has nothing yet and starts the fetch.
        Assert.Null(tiles.Get(Norway));
        var drawing = Arrived(tiles, Norway);
        // One request, with zoom, x and y put into the template.
        Assert.Equal(["http://127.0.0.1:9/tiles/5/16/9.mvt"], server.Asked);
        Assert.Equal(Norway, drawing.Key);
        Assert.Contains(drawing.Layers, l => l.Paint == MapPaint.Land);
        Assert.Contains(drawing.Layers, l => l.Paint == MapPaint.CountryBorder);
        Assert.Contains(drawing.Labels, l => l.Text == "Oslo" && l.Kind == MapLabelKind.City);
        // Once the tile has come, Get gives that same drawing without asking again.
        Assert.Same(drawing, tiles.Get(Norway));

        // Another start, with the server gone: the tile comes from the cache, and nothing is asked.
        var gone = new Server(_ => throw new HttpRequestException("No route to host"));
        var again = Tiles(gone, cache);
        Assert.Null(again.Get(Norway));
        Assert.Contains(Arrived(again, Norway).Labels, l => l.Text == "Oslo");
        Assert.Empty(gone.Asked);
        Directory.Delete(cache.Folder, recursive: true);
    }

    [AvaloniaFact]
    public void A_failed_tile_waits_and_a_server_that_does_not_answer_is_left_alone()
    {
        // The server answers, with an error: that tile is not asked for again soon, other tiles are.
        var failing = new Server(_ => new HttpResponseMessage(HttpStatusCode.InternalServerError));
        var tiles = Tiles(failing, null);
        Assert.Null(tiles.Get(Norway));
        Settle(failing, 1);
        // The failed tile is not asked for again. Sweden is, so two requests in all.
        Assert.Null(tiles.Get(Norway));
        Assert.Null(tiles.Get(Sweden));
        Settle(failing, 2);
        Assert.Equal(["http://127.0.0.1:9/tiles/5/16/9.mvt", "http://127.0.0.1:9/tiles/5/17/9.mvt"], failing.Asked);

        // No answer at all: nothing else is asked for a while.
        var silent = new Server(_ => throw new HttpRequestException("Connection refused"));
        tiles = Tiles(silent, null);
        Assert.Null(tiles.Get(Norway));
        Settle(silent, 1);
        Assert.Null(tiles.Get(Sweden));
        Settle(silent, 2);
        Assert.Single(silent.Asked);

        // With online maps off there is no server: nothing is drawn from tiles, and nothing asked.
        var off = new VectorTiles(action => Dispatcher.UIThread.Post(action), () => "", null, new HttpClient(silent));
        Assert.False(off.HasMaps);
        Assert.True(off.Get(Norway)!.IsNone);
    }

    private static VectorTiles Tiles(Server server, TileCache? cache) =>
        new(action => Dispatcher.UIThread.Post(action), () => "http://127.0.0.1:9/tiles/{z}/{x}/{y}.mvt", cache, new HttpClient(server));

    /// <summary>The drawing of a tile once it has come, as the map sees it on the UI thread.</summary>
    private static VectorTileDrawing Arrived(VectorTiles tiles, TileKey key)
    {
        // Gives up after 250 × 20 ms, five seconds.
        for (var i = 0; i < 250; i++)
        {
            Dispatcher.UIThread.RunJobs();
            if (tiles.Peek(key) is { } drawing) return drawing;
            Thread.Sleep(20);
        }
        throw new TimeoutException($"{key} did not come.");
    }

    /// <summary>Waits for the server to have been asked so often, and for the tiles to have taken its answer.</summary>
    private static void Settle(Server server, int asked)
    {
        for (var i = 0; i < 100 && server.Asked.Count < asked; i++) Thread.Sleep(20);
        // After the count is reached, the answer still has to be handled off the UI thread before
        // the UI jobs run.
        Thread.Sleep(200);
        Dispatcher.UIThread.RunJobs();
    }

    private static void Settle()
    {
        Dispatcher.UIThread.RunJobs();
        // The render tick lets the headless window lay out and draw before the clicks.
        AvaloniaHeadlessPlatform.ForceRenderTimerTick();
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>The tile server, answering through the HttpClient the program's tiles are given.</summary>
    private sealed class Server(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        private readonly List<string> _asked = [];

        public List<string> Asked
        {
            // Copied under the lock, so readers get a snapshot while requests come in on other
            // threads.
            get { lock (_asked) return _asked.ToList(); }
        }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Recorded before the answer is made, so requests whose answer throws are counted too.
            lock (_asked) _asked.Add(request.RequestUri!.ToString());
            return Task.FromResult(answer(request));
        }
    }
}
