using System.Collections.Generic;
using Ralnelor.Core.Model;

namespace Ralnelor.ViewModels;

/// <summary>What a map has to show, resolved: the area's outline, a specific place, and what
/// else might be wanted for scale. It is only the shapes and their coordinates — colours, labels
/// and the drawing area are the view's business.</summary>
public sealed record MapContent(IReadOnlyList<List<(double X, double Y)>> Lines, Coordinates? Point, IReadOnlyList<List<(double X, double Y)>> Context)
{
    public IReadOnlyList<List<(double X, double Y)>> Lines { get; } = Lines;
    public Coordinates? Point { get; } = Point;
    public IReadOnlyList<List<(double X, double Y)>> Context { get; } = Context;

    public static MapContent Empty { get; } = new(System.Array.Empty<List<(double, double)>>(), null, System.Array.Empty<List<(double, double)>>());

    /// <summary>
    /// Context lines alone do not count, because they only give scale to an outline or a point.
    /// </summary>
    public bool IsEmpty => Lines.Count == 0 && Point is null;
}
