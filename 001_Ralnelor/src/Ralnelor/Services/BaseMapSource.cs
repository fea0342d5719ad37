using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using Ralnelor.Core.Geo;

namespace Ralnelor.Services;

/// <summary>
/// The rough outlines of the whole world, read once and shared by every map, so the built geometry
/// is kept for the life of the app.
/// </summary>
public static class BaseMapSource
{
    /// <summary>The outlines bundled with the install.</summary>
    private static readonly Uri Asset = new("avares://Ralnelor/Assets/Maps/basemap.bin");
    private static readonly object Lock = new();
    private static readonly List<Action> Waiting = new();
    private static Task? _loading;

    /// <summary>The size the outline coordinates are scaled to.</summary>
    internal const double Extent = 4096d;

    /// <summary>
    /// The geometry if the load has finished; otherwise <paramref name="loaded"/> is called once when
    /// it has, and null is returned. A map asks every time its view is measured, so there is no need
    /// to push the result to any particular window.
    /// </summary>
    public static BaseMapGeometry? Get(Action loaded)
    {
        lock (Lock)
        {
            if (Current is { } ready)
                return ready;

            Waiting.Add(loaded);
            _loading ??= Task.Run(Load);
            return null;
        }
    }

    public static BaseMapGeometry? Current { get; private set; }

    /// <summary>Reads the asset off the screen thread, then builds the geometry on the screen thread at
    /// background priority.</summary>
    private static void Load()
    {
        BaseMap map;
        try
        {
            using var stream = AssetLoader.Open(Asset);
            map = BaseMap.Read(stream);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException)
        {
            map = BaseMap.Empty; // A damaged install asset should not stop anything working
        }

        Dispatcher.UIThread.Post(() => Built(map), DispatcherPriority.Background);
    }

    private static void Built(BaseMap map)
    {
        var geometry = new BaseMapGeometry(Build(map.Land, true), Build(map.Lakes, true), Build(map.Borders, false));
        List<Action> waiting;
        lock (Lock)
        {
            Current = geometry;
            waiting = Waiting.ToList();
            Waiting.Clear();
        }

        foreach (var notify in waiting)
            notify();
    }

    /// <summary>Turns each shape's rings into one geometry, closed and filled for areas and left open
    /// for lines such as borders.</summary>
    private static List<BaseMapPart> Build(IReadOnlyList<BaseMapShape> shapes, bool filled)
    {
        var parts = new List<BaseMapPart>(shapes.Count);
        foreach (var shape in shapes)
        {
            var geometry = new StreamGeometry();
            using (var context = geometry.Open())
            {
                context.SetFillRule(FillRule.EvenOdd);
                foreach (var ring in shape.Rings)
                {
                    context.BeginFigure(new Point(ring[0] * Extent, ring[1] * Extent), filled);
                    for (var i = 2; i < ring.Length; i += 2)
                        context.LineTo(new Point(ring[i] * Extent, ring[i + 1] * Extent));
                    context.EndFigure(filled);
                }
            }

            parts.Add(new BaseMapPart(geometry, shape.Bounds));
        }

        return parts;
    }
}

/// <summary>One shape's geometry, with the bounds of its outline.</summary>
public sealed record BaseMapPart(Geometry Geometry, WorldRect Bounds);

/// <summary>The land, lakes and borders as geometry, prepared once for every map to draw.</summary>
public sealed record BaseMapGeometry(
    IReadOnlyList<BaseMapPart> Land, IReadOnlyList<BaseMapPart> Lakes, IReadOnlyList<BaseMapPart> Borders);
