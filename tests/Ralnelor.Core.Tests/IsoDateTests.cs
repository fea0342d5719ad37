/*
 * Pins IsoDate's handling of yyyy-MM-dd text. It completes partial dates to a first or last day,
 * accepts slash and day.month.year forms and surrounding spaces, and rejects impossible days. It
 * also steps one day within years 1 to 9999 and shows a span as years.
 */
using Ralnelor.Core.Editing;

namespace Ralnelor.Core.Tests;

public class IsoDateTests
{
    /// <summary>
    /// A start fills in January 1 and an end the last day of its year or month. "1780-2" ends on
    /// 02-29 because 1780 is a leap year. Empty text stays empty, and unreadable text gives null.
    /// </summary>
    [Theory]
    [InlineData("1781", false, "1781-01-01")]
    [InlineData("1781", true, "1781-12-31")]
    [InlineData("1780-2", true, "1780-02-29")]
    [InlineData("1781/01/05", true, "1781-01-05")]
    [InlineData("5.1.1781", false, "1781-01-05")]
    [InlineData(" 1781-01-05 ", false, "1781-01-05")]
    [InlineData("", false, "")]
    [InlineData("1781-13", false, null)]
    [InlineData("1781-02-30", false, null)]
    [InlineData("0", false, null)]
    [InlineData("spring 1781", false, null)]
    public void Complete_FillsInMissingMonthAndDayForAStartOrAnEnd(string text, bool isEnd, string? expected)
        => Assert.Equal(expected, IsoDate.Complete(text, isEnd));

    /// <summary>
    /// 1900 is a century not divisible by 400, so it has no February 29. An unpadded month is
    /// rejected, and Parse must agree with IsValid.
    /// </summary>
    [Theory]
    [InlineData("1900-02-28", true)]
    [InlineData("1900-02-29", false)]
    [InlineData("1900-2-28", false)]
    [InlineData(null, false)]
    public void IsValid_AcceptsOnlyRealDaysWrittenInFull(string? value, bool valid)
    {
        Assert.Equal(valid, IsoDate.IsValid(value));
        Assert.Equal(valid, IsoDate.Parse(value) is not null);
    }

    /// <summary>
    /// Steps cross month, year and leap-day edges. Going past 9999-12-31 or before 0001-01-01 gives
    /// null, as does a bare year.
    /// </summary>
    [Theory]
    [InlineData("1999-12-31", "2000-01-01", "1999-12-30")]
    [InlineData("2000-03-01", "2000-03-02", "2000-02-29")]
    [InlineData("9999-12-31", null, "9999-12-30")]
    [InlineData("0001-01-01", "0001-01-02", null)]
    [InlineData("1999", null, null)]
    public void NextAndPreviousDay_StepOneDayWithinTheCalendar(string value, string? next, string? previous)
    {
        Assert.Equal(next, IsoDate.NextDay(value));
        Assert.Equal(previous, IsoDate.PreviousDay(value));
    }

    /// <summary>
    /// Years are joined by an en dash. An empty end leaves the span open, and an unreadable date
    /// shows as "?".
    /// </summary>
    [Theory]
    [InlineData("1900-01-01", "1950-06-30", "1900–1950")]
    [InlineData("1900-01-01", "", "1900–")]
    [InlineData("", "x", "?–?")]
    public void Span_ShowsTheYearsOrAQuestionMark(string start, string end, string span)
        => Assert.Equal(span, IsoDate.Span(start, end));
}
