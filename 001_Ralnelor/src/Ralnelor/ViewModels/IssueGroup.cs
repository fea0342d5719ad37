namespace Ralnelor.ViewModels;

/// <summary>
/// All issues found by one rule. The heading carries the whole point: Fix all states how
/// many will be repaired, and Turn off removes the rule from the checks for the team.
/// </summary>
public sealed record IssueGroup(string RuleId, string Label, string Description,
    IReadOnlyList<IssueRow> Rows, int Count, int Fixable)
{
    /// <summary>Fixes that could not be applied; left out of the next pass.</summary>
    public HashSet<string> Skipped { get; } = [];

    public string Heading => $"{Label} ({Count})";
    /// <summary>
    /// The bulk action appears only when two or more issues in the group have a fix.
    /// </summary>
    public bool CanFixAll => Fixable > 1;
    public string FixAllText => $"Fix all {Fixable}";
    /// <summary>
    /// Count keeps the full total while Rows may be capped, e.g. 1200 issues showing 500.
    /// </summary>
    public bool IsTruncated => Count > Rows.Count;
    public string TruncatedText => $"Showing the first {Rows.Count} of {Count}.";
}
