/*
 * Two enums: the kinds of place labels a map names, and the paint layers from land cover through
 * water, buildings, transport and borders.
 */
using System.Text.Json;
using Ralnelor.Core.Model;

namespace Ralnelor.Core.Geo;

public enum MapLabelKind
{
    Country,
    Region,
    City,
    Town,
    Village,
    Hamlet,
    Neighbourhood,
    Water,
    Island
}

public enum MapPaint
{
    Land,
    Farmland,
    Grass,
    Forest,
    Urban,
    Sand,
    Ice,
    Water,
    Building,
    River,
    Stream,
    Tunnel,
    Path,
    Ferry,
    Rail,
    RoadMinor,
    RoadMajor,
    Highway,
    RegionBorder,
    CountryBorder
}
