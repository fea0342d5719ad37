using System.Text.RegularExpressions;

namespace Ralnelor.Core.Model;

/// <summary>
/// A link to a division of another country's pack — the id form <c>ISO:divisionId</c>:
/// a two-letter uppercase country code, a colon, then the division id.
/// </summary>
public static partial class PackLink
{
    /// <summary>
    /// The code must be exactly two uppercase ASCII letters, so "dk:x" is no link. The id may hold
    /// further colons: "DK:a:b" gives code DK, id "a:b".
    /// </summary>
    [GeneratedRegex("^([A-Z]{2}):(\\S+)$")]
    private static partial Regex Pattern();

    /// <summary>
    /// Only the code is normalised. An id with whitespace, or a code not two letters, gives a
    /// string TryParse rejects.
    /// </summary>
    public static string Make(string countryCode, string divisionId) =>
        countryCode.ToUpperInvariant() + ":" + divisionId;

    /// <summary>Split a link into its code and id; false (both empty) when <paramref name="id"/> isn't one.</summary>
    public static bool TryParse(string? id, out string countryCode, out string divisionId)
    {
        // Match.Empty never succeeds, so null gives false with both outputs empty.
        var m = id is null ? Match.Empty : Pattern().Match(id);
        countryCode = m.Success ? m.Groups[1].Value : "";
        divisionId = m.Success ? m.Groups[2].Value : "";
        return m.Success;
    }

    public static bool IsLink(string? id) => TryParse(id, out _, out _);
}
