namespace Ralnelor.Core.Geo;

/// <summary>One tile of the map pyramid: its zoom and its column and row at that zoom.</summary>
public readonly record struct TileKey(int Zoom, int X, int Y);
