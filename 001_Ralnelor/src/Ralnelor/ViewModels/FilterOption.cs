using Ralnelor.Core.Model;

namespace Ralnelor.ViewModels;

/// <summary>One pick in a filter: a name next to the value it filters by.</summary>
public sealed record FilterOption(string Id, string Name)
{
    public string Id { get; } = Id;
    public string Name { get; } = Name;

    /// <summary>
    /// Returning Name makes a list that shows the item as text show the name.
    /// </summary>
    public override string ToString() => Name;
}
