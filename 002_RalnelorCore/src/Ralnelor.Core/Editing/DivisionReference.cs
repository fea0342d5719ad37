using Ralnelor.Core.Model;

namespace Ralnelor.Core.Editing;

/// <summary>
/// One place in a division that refers to another division, with the kind of reference and
/// its detail.
/// </summary>
public sealed record DivisionReference(Division Owner, ReferenceKind Kind, string Detail);
