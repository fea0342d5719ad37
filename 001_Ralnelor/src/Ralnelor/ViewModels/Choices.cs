/*
 * Two immutable records describe selectable entries, a division type and a division, and each
 * displays as one string: TypeChoice as its Name, DivisionChoice as its Id.
 */
using Ralnelor.Core.Model;

namespace Ralnelor.ViewModels;

public sealed record TypeChoice
{
    public TypeChoice(string Id, string Name, string Group, DivisionTypeEntry Entry) { this.Id = Id; this.Name = Name; this.Group = Group; this.Entry = Entry; }
    public string Id { get; }
    public string Name { get; init; }
    public string Group { get; init; }
    public DivisionTypeEntry Entry { get; }
    /// <summary>
    /// True only when Entry is non-null and its Historical flag is true; a null Entry gives false.
    /// </summary>
    public bool IsHistorical => Entry?.Historical == true;
    public override string ToString() => Name;
}

public sealed record DivisionChoice
{
    public DivisionChoice(string Id, string Name, string Type, string Years, bool IsCurrent) { this.Id = Id; this.Name = Name; this.Type = Type; this.Years = Years; this.IsCurrent = IsCurrent; }
    public string Id { get; }
    public string Name { get; init; }
    public string Type { get; }
    public string Years { get; }
    public bool IsCurrent { get; }
    /// <summary>
    /// Joins Type, Years and Id with middle-dot separators for a secondary display line.
    /// </summary>
    public string Details => $"{Type} · {Years} · {Id}";
    public override string ToString() => Id;
}
