namespace Ralnelor.ViewModels;

/// <summary>
/// A row of a division's children: another division in this pack that lies, or once lay,
/// under this one. These are cross-references, never edited
/// from here; each row opens that division.
/// </summary>
public sealed record ChildRow(
    string Id,
    string Name,
    string Type,
    string Years,
    bool IsCurrent,
    bool IsCurrentChild)
{
    /// <summary>
    /// Redeclaring Id, Type, Years and IsCurrentChild as get-only drops their init accessors, so a
    /// with-expression can set only Name and IsCurrent.
    /// </summary>
    public string Id { get; } = Id;

    public string Type { get; } = Type;

    public string Years { get; } = Years;

    public bool IsCurrentChild { get; } = IsCurrentChild;

    /// <summary>
    /// The current child shows just its year range; any other child also notes that
    /// it lay within this division earlier.
    /// </summary>
    public string Note => IsCurrentChild ? Years : Years + " · within it earlier";
}
