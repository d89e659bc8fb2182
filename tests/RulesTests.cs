/*
 * Checks the pure rules behind dates, ephemeris row counts and residual sorting with fixed inputs
 * and expected outputs, so each assertion also reads as a worked example.
 */
using System.Globalization;
using FindOrbGui;
using Xunit;

namespace Tests;

/// <summary>Rules of the date, step and residual-order code that the fit and ephemeris jobs rest on.</summary>
public class RulesTests
{
    [Fact]
    public void Dates_parse_format_and_reject_out_of_range()
    {
        Assert.True(AstronomicalDate.TryParse("2000-01-01 12:00:00", out var j2000));
        // Noon on 2000-01-01 is the standard J2000 epoch, Julian date 2451545.0, checked to nine
        // decimals.
        Assert.Equal(2451545.0, j2000.Julian, 9);
        // 86399 seconds into the day is 23*3600 + 59*60 + 59, the last second of the 2024 leap
        // day.
        Assert.Equal("2024-02-29 23:59:59", AstronomicalDate.FromCivil(2024, 2, 29, 86399).ToString());
        Assert.True(AstronomicalDate.TryParse("1858-11-17T00:00Z", out var mjdZero));
        // Midnight on 1858-11-17 is the zero of the Modified Julian Date, so its Julian date is
        // 2400000.5.
        Assert.Equal(2400000.5, mjdZero.Julian, 9);
        // 2023 is not a leap year, so 29 February must be refused.
        Assert.False(AstronomicalDate.TryParse("2023-02-29", out _));
        // Hour 24 is refused rather than rolled over to the next day.
        Assert.False(AstronomicalDate.TryParse("2024-01-01 24:00", out _));
        // A five-digit year is outside the accepted range.
        Assert.False(AstronomicalDate.TryParse("99999-01-01", out _));
    }

    [Fact]
    public void Ephemeris_steps_count_inclusive_rows_and_reject_bad_steps()
    {
        // Rows include both ends: 9 days at one day per step gives 9 steps and 10 rows.
        Assert.Equal(10, EphemerisTiming.CountJulian(2460000.5, 2460009.5, "1d", false));
        // One day at 30 minutes per step is 48 steps, so there are 49 rows.
        Assert.Equal(49, EphemerisTiming.CountJulian(2460000.5, 2460001.5, "30m", false));
        // With the last argument true, a span from .7 to .6 nine days later, 9.9 days, is expected
        // to give 11 rows.
        Assert.Equal(11, EphemerisTiming.CountJulian(2460000.7, 2460010.6, "1d", true));
        // An end date before the start date is an error, not an empty table.
        Assert.Throws<InvalidDataException>(() => EphemerisTiming.CountJulian(2460001.5, 2460000.5, "1d", false));
        // A zero step would never advance, so it is refused.
        Assert.Throws<InvalidDataException>(() => EphemerisTiming.StepDays("0d"));
        Assert.Equal(7.0, EphemerisTiming.StepDays("1w"));
    }

    [Fact]
    public void Residual_order_keeps_missing_values_last_in_both_directions()
    {
        // Each row's 80-column line starts with its one-letter id, so the letter order of the
        // result shows the sort order; ra is the residual that column 0 sorts on.
        ObservationRow Row(string id, double ra) => new(id.PadRight(80), true, ra, 0, Math.Abs(ra), null, null, null, null, "568", "");
        var rows = new[] { Row("a", 0.5), Row("b", double.NaN), Row("c", -1.2), Row("d", 0.1) };
        // Ascending by column 0 gives c (-1.2), d (0.1), a (0.5), and the NaN row b comes last.
        Assert.Equal("cdab", string.Concat(ObservationSorting.Order(rows, 0, false).Select(r => r.Obs80[0])));
        // Descending gives a, d, c, and b still comes last, so a missing value is never treated as
        // the largest.
        Assert.Equal("adcb", string.Concat(ObservationSorting.Order(rows, 0, true).Select(r => r.Obs80[0])));
        // Column -1 keeps the input order, whatever the direction.
        Assert.Equal("abcd", string.Concat(ObservationSorting.Order(rows, -1, true).Select(r => r.Obs80[0])));
    }
}
