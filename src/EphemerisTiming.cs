/*
 * Turns picker or DateTime inputs into UTC instants and counts the evenly spaced rows between two
 * instants, with both ends included. Counting takes its interval from StepDays and can snap the
 * start onto the step grid. Local times pass through a TimeZoneInfo and are rejected inside a
 * daylight-saving gap or overlap.
 */
using System.Globalization;

namespace FindOrbGui;

internal static class EphemerisTiming
{
    /// <summary>
    /// Takes only the calendar day from the date picker and only the time of day from the clock
    /// picker.
    /// </summary>
    internal static AstronomicalDate Combine(
        AstronomicalDatePicker date, AstronomicalDatePicker clock)
    {
        var calendarDate = new AstronomicalDate(date.JulianValue);
        return AstronomicalDate.FromCivil(calendarDate.Year, calendarDate.Month, calendarDate.Day,
            ClockSeconds(clock));
    }

    private static int ClockSeconds(AstronomicalDatePicker clock)
    {
        // Formats the time of day as HH:mm:ss and parses the three two-digit fields, so fractions
        // of a second are dropped; 13:05:09 gives 47109.
        string time = new AstronomicalDate(clock.JulianValue).ToString(
            "HH:mm:ss", CultureInfo.InvariantCulture);
        return int.Parse(time[..2], CultureInfo.InvariantCulture) * 3600
            + int.Parse(time.Substring(3, 2), CultureInfo.InvariantCulture) * 60
            + int.Parse(time.Substring(6, 2), CultureInfo.InvariantCulture);
    }

    internal static double ToUtcJulian(AstronomicalDatePicker date,
        AstronomicalDatePicker clock, bool utc, TimeZoneInfo zone)
    {
        var combined = Combine(date, clock);
        if (utc) return combined.Julian;
        // Local conversion needs a DateTime, which covers only years 1 to 9999; the UTC branch
        // above has no such limit.
        if (combined.Year is < 1 or > 9999) throw new InvalidDataException(
            "Windows time-zone rules do not cover this astronomical year. Select UTC; the entered date is retained.");
        int seconds = ClockSeconds(clock);
        var local = new DateTime(combined.Year, combined.Month, combined.Day,
            seconds / 3600, seconds / 60 % 60, seconds % 60, DateTimeKind.Unspecified);
        if (zone.IsInvalidTime(local) || zone.IsAmbiguousTime(local))
            throw new InvalidDataException(
                "The local clock time is missing or ambiguous at a daylight-saving change. Choose UTC.");
        return ElementEpochPlan.Julian(TimeZoneInfo.ConvertTimeToUtc(local, zone));
    }

    internal static int CountJulian(double start, double end, string stepText,
        bool roundSteps)
    {
        double step = StepDays(stepText);
        if (roundSteps)
            start = Math.Floor((start - 0.5) / step + 0.5) * step + 0.5;
        double exact = (end - start) / step;
        if (exact < -1e-7) throw new InvalidDataException(
            "The end time is before the first sample in the chosen step direction.");
        // The tolerance is the larger of 1e-7 steps or 1e-9 days, so an end that lands on a sample
        // is still counted; start 0, end 10 and step 1 give 11 rows.
        double count = Math.Floor(exact
            + Math.Max(1e-7, 1e-9 / Math.Abs(step))) + 1;
        if (count > int.MaxValue) throw new InvalidDataException(
            "The time span contains more rows than the calculation core supports.");
        return checked((int)count);
    }

    public static DateTime ToUtc(DateTime date, DateTime clock, bool utc, TimeZoneInfo zone)
    {
        // Combines the date part with the clock's whole hours, minutes and seconds, discarding the
        // clock's date and milliseconds.
        var local = DateTime.SpecifyKind(date.Date + new TimeSpan(
            clock.Hour, clock.Minute, clock.Second), DateTimeKind.Unspecified);
        // In UTC mode the wall time is relabelled as UTC without any shift.
        if (utc) return DateTime.SpecifyKind(local, DateTimeKind.Utc);
        if (zone.IsInvalidTime(local) || zone.IsAmbiguousTime(local))
            throw new InvalidDataException(
                "The local clock time is missing or ambiguous at a daylight-saving change. Choose UTC.");
        return TimeZoneInfo.ConvertTimeToUtc(local, zone);
    }

    public static double StepDays(string text)
    {
        // Accepts a signed decimal with an optional exponent and an optional case-insensitive
        // unit: d, h, m for minutes, s or w; no unit means days.
        var match = System.Text.RegularExpressions.Regex.Match(text.Trim(),
            @"^([+-]?(?:\d+(?:\.\d*)?|\.\d+)(?:[eE][+-]?\d+)?)\s*([dhmsw]?)$",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        // Zero, unparseable and infinite values are rejected; a negative value is kept and steps
        // backwards.
        if (!match.Success || !double.TryParse(match.Groups[1].Value,
                NumberStyles.Float, CultureInfo.InvariantCulture, out double value)
            || !double.IsFinite(value) || value == 0)
            throw new InvalidDataException(
                "Automatic steps need a fixed interval, for example 1d, 12h, 30m, 15s or 1w. Use manual Steps for variable step syntax.");
        double scale = match.Groups[2].Value.ToLowerInvariant() switch
        {
            "h" => 1 / 24.0,
            "m" => 1 / 1440.0,
            "s" => 1 / 86400.0,
            "w" => 7.0,
            _ => 1.0
        };
        return value * scale;
    }

    public static int Count(DateTime startUtc, DateTime endUtc, string stepText, bool roundSteps)
    {
        double step = StepDays(stepText);
        // 2440587.5 is the Julian date of the Unix epoch, so these are UTC Julian dates.
        double first = 2440587.5 + (startUtc - DateTime.UnixEpoch).TotalDays;
        double last = 2440587.5 + (endUtc - DateTime.UnixEpoch).TotalDays;
        if (roundSteps) first = Math.Floor((first - 0.5) / step + 0.5) * step + 0.5;
        double exact = roundSteps ? (last - first) / step : (endUtc - startUtc).TotalDays / step;
        if (exact < -1e-7) throw new InvalidDataException(
            "The end time is before the first sample in the chosen step direction.");
        double count = Math.Floor(exact + Math.Max(1e-7, 1e-9 / Math.Abs(step))) + 1;
        if (count > int.MaxValue) throw new InvalidDataException(
            "The time span contains more rows than the calculation core supports.");
        return checked((int)count);
    }
}
