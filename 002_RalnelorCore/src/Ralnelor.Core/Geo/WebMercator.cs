namespace Ralnelor.Core.Geo;

/// <summary>A latitude and longitude, in degrees.</summary>
public readonly record struct GeoPoint(double Latitude, double Longitude);

/// <summary>A point on the web-mercator world map, both coordinates between 0 and 1: the whole
/// globe is one square, left to right the whole world and top to bottom latitude 85 north down
/// to 85 south — the same layout as a 256-pixel tile at zoom zero.</summary>
public readonly record struct WorldPoint(double X, double Y)
{
    public static WorldPoint operator +(WorldPoint a, WorldPoint b) => new(a.X + b.X, a.Y + b.Y);
    public static WorldPoint operator -(WorldPoint a, WorldPoint b) => new(a.X - b.X, a.Y - b.Y);
}

/// <summary>An axis-aligned rectangle on the world map.</summary>
public readonly record struct WorldRect(double Left, double Top, double Right, double Bottom)
{
    public double Width => Right - Left;
    public double Height => Bottom - Top;
}

public static class WebMercator
{
    /// <summary>The most mercator projects a latitude; beyond it the square cuts the poles off.</summary>
    private const double MaxLatitude = 85.0511287798066;

    public static WorldPoint ToWorld(GeoPoint point)
    {
        // Clamping keeps tan and 1/cos finite; at ±90° the log would be infinite. A clamped
        // latitude keeps Y within 0..1.
        var latitude = Math.Clamp(point.Latitude, -MaxLatitude, MaxLatitude) * Math.PI / 180;
        // Longitude is not wrapped: 90 gives 0.75, and anything past ±180 falls outside 0..1.
        var x = (point.Longitude + 180) / 360;
        // North maps to smaller Y, so the equator gives 0.5.
        var y = (1 - Math.Log(Math.Tan(latitude) + 1 / Math.Cos(latitude)) / Math.PI) / 2;
        return new WorldPoint(x, y);
    }

    public static GeoPoint ToGeo(WorldPoint point)
    {
        var longitude = point.X * 360 - 180;
        // This inverts ToWorld: Y 0.5 gives latitude 0, and Y outside 0..1 gives latitudes beyond
        // the clamp.
        var latitude = Math.Atan(Math.Sinh(Math.PI * (1 - 2 * point.Y))) * 180 / Math.PI;
        return new GeoPoint(latitude, longitude);
    }
}
