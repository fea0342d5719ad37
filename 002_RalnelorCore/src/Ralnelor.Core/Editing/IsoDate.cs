using System.Globalization;
using System.Text.RegularExpressions;

namespace Ralnelor.Core.Editing;

/// <summary>
/// Normalising free-text dates into the pack's <c>YYYY-MM-DD</c> dates and reading them back.
/// </summary>
public static partial class IsoDate
{
    /// <summary>
    /// The length check and the exact parse back up the pattern, because .NET's \d also matches
    /// non-ASCII digits. The parse rejects days that do not exist, so 1781-02-30 fails.
    /// </summary>
    [GeneratedRegex(@"^\d{4}-\d{2}-\d{2}$")]
    private static partial Regex Strict();

    [GeneratedRegex(@"^(\d{1,4})$")]
    private static partial Regex YearOnly();

    /// <summary>
    /// Separators may be mixed, so 1781/1-5 reads as 1781-01-05. The day is optional, and a missing
    /// day stays 0 until it is filled below.
    /// </summary>
    [GeneratedRegex(@"^(\d{1,4})[-/.](\d{1,2})(?:[-/.](\d{1,2}))?$")]
    private static partial Regex YearFirst();

    /// <summary>
    /// Day-first needs a four-digit year and only dot or slash, so 5-1-1781 matches no pattern and
    /// gives null.
    /// </summary>
    [GeneratedRegex(@"^(\d{1,2})[./](\d{1,2})[./](\d{4})$")]
    private static partial Regex DayFirst();

    /// <summary>Whether the value is an exact <c>YYYY-MM-DD</c> with a real month and day.</summary>
    public static bool IsValid(string? value)
        => value is not null && value.Length == 10 && Strict().IsMatch(value)
        && DateOnly.TryParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _);

    /// <summary>
    /// Completes partial dates: a missing month or day means the first one for a start and
    /// the last one for an end, so a year-only start is 1 January of that year and an end
    /// 31 December. Empty text stays empty; text that cannot be read as a date gives null.
    /// A lone number is a year; <c>1781-1-5</c> and <c>1781/01/05</c> read as year-month-day,
    /// <c>5.1.1781</c> as day-month-year.
    /// </summary>
    public static string? Complete(string? text, bool isEnd)
    {
        string cleaned = text?.Trim() ?? "";
        if (cleaned.Length == 0)
        {
            return "";
        }
        // A full valid date is returned as written, whatever isEnd says.
        if (IsValid(cleaned))
        {
            return cleaned;
        }

        int year;
        int month = 0;
        int day = 0;
        if (YearOnly().Match(cleaned) is { Success: true } solo)
        {
            year = int.Parse(solo.Groups[1].Value, CultureInfo.InvariantCulture);
        }
        else if (YearFirst().Match(cleaned) is { Success: true } ym)
        {
            year = int.Parse(ym.Groups[1].Value, CultureInfo.InvariantCulture);
            month = int.Parse(ym.Groups[2].Value, CultureInfo.InvariantCulture);
            day = ym.Groups[3].Success ? int.Parse(ym.Groups[3].Value, CultureInfo.InvariantCulture) : 0;
        }
        else if (DayFirst().Match(cleaned) is { Success: true } dm)
        {
            day = int.Parse(dm.Groups[1].Value, CultureInfo.InvariantCulture);
            month = int.Parse(dm.Groups[2].Value, CultureInfo.InvariantCulture);
            year = int.Parse(dm.Groups[3].Value, CultureInfo.InvariantCulture);
        }
        else
        {
            return null;
        }

        // Month 0 passes here because it stands for a missing month. Year 0, from input like "0",
        // is rejected.
        if (year is < 1 or > 9999 || month is < 0 or > 12)
        {
            return null;
        }

        if (month == 0)
        {
            month = isEnd ? 12 : 1;
        }
        // The month is filled in first, so the length comes from the final month and a leap year
        // counts. An end of 1780-2 becomes 1780-02-29.
        int daysInMonth = DateTime.DaysInMonth(year, month);
        if (day == 0)
        {
            day = isEnd ? daysInMonth : 1;
        }
        // A day past the month's end gives null rather than rolling over, so 31.4.1781 fails.
        return day <= daysInMonth ? Format(new DateOnly(year, month, day)) : null;
    }

    /// <summary>The date, or null for the empty (open range end) or an unparseable value.</summary>
    public static DateOnly? Parse(string? value)
        => IsValid(value) ? DateOnly.ParseExact(value!, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None) : null;

    /// <summary>Formats a date in the pack's <c>YYYY-MM-DD</c>.</summary>
    public static string Format(DateOnly date) => date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>The leading year of a date, null when the date is empty or unparseable.</summary>
    public static int? Year(string? value)
        => value is { Length: >= 4 } && int.TryParse(value.AsSpan(0, 4), NumberStyles.None, CultureInfo.InvariantCulture, out int year) ? year : null;

    /// <summary>
    /// The day after a date, null if the date is unparseable or the maximum. Seeding an ended
    /// record's start date this way has one rule everywhere it is done.
    /// </summary>
    public static string? NextDay(string? value)
        => Parse(value) is { } parsed && parsed < DateOnly.MaxValue ? Format(parsed.AddDays(1)) : null;

    /// <summary>
    /// The day before a date, null if the date is unparseable or the minimum; the mirror of
    /// <see cref="NextDay"/>.
    /// </summary>
    public static string? PreviousDay(string? value)
        => Parse(value) is { } parsed && parsed > DateOnly.MinValue ? Format(parsed.AddDays(-1)) : null;

    /// <summary>
    /// Reads a date range's year span for the compact display, from the leading years alone:
    /// <c>YYYY–YYYY</c>, <c>YYYY–</c> for an open end, or <c>?</c> where a year
    /// cannot be read.
    /// </summary>
    public static string Span(string start, string end)
        => $"{Year(start)?.ToString(CultureInfo.InvariantCulture) ?? "?"}–{(!string.IsNullOrEmpty(end) ? Year(end)?.ToString(CultureInfo.InvariantCulture) ?? "?" : "")}";
}
