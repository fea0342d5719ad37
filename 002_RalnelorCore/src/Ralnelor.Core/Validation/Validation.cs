using Ralnelor.Core;
using Ralnelor.Core.Model;

namespace Ralnelor.Core.Validation;

/// <summary>
/// Error is 0, so default(Severity) is Error. Comparing by value ranks Error before Warning and
/// Hint.
/// </summary>
public enum Severity { Error, Warning, Hint }

/// <summary>A check of the validator: its id, a short label, what it asks of a pack, and how much a finding matters.</summary>
public sealed record ValidationRule(string Id, string Label, string Description, Severity Severity);

/// <summary>A change that mends one finding; <see cref="Apply"/> says whether it changed the pack.</summary>
public sealed record IssueFix(string Label, Func<PlacePack, bool> Apply);

/// <summary>One finding: the rule that raised it, how much it matters, what is wrong, and where.</summary>
public sealed record ValidationIssue(string RuleId, Severity Severity, string Message, string? DivisionId, IssueFix? Fix);
