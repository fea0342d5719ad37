using Ralnelor.Core;
using Ralnelor.Core.Geo;
using Ralnelor.Core.Model;

namespace Ralnelor.Core.Editing;

/// <summary>Which reference field on the open record a candidate targets — picks the place-type
/// pool the candidate is ranked under.</summary>
public enum ReferenceKind
{
    Parent,
    PeriodParent,
    Within,
    EventFrom,
    EventTo
}

public enum TimelineLaneKind
{
    Self,
    Parent,
    Before,
    After
}
