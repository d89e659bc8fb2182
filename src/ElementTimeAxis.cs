/*
 * Picks tick positions and labels for a Julian-date axis running from first to last. Spans of 730
 * days or more get January-first ticks every 1, 2, 5 or 10 times a power of ten years. Spans over
 * 45 days get month-start ticks every 1, 2, 3 or 6 months. Shorter spans get fixed steps from one
 * minute to twenty days, aligned to civil midnight.
 */
namespace FindOrbGui;

/// <summary>
/// Stable astronomical-chronometry handles for the element screen. Steps run from one minute to twenty days;
/// months and years stay integral so axis handles name real Gregorian calendar boundaries.
/// </summary>
internal static class ElementTimeAxis
{
    internal static (double Jd, string Label)[] Ticks(double first, double last)
    {
        List<(double Jd, string Label)> ticks = [];
        double span = last - first;
        // Written as a negation so that a NaN span also returns no ticks.
        if (!(span > 0)) return [];
        AstronomicalDate date = ElementEpochPlan.Civil(first);
        if (span >= 730)
        {
            // Aims at about five ticks; a ten-year span gives raw = 2, power = 1 and so yearStep =
            // 2.
            double raw = span / 365.2425 / 5;
            double power = Math.Pow(10, Math.Floor(Math.Log10(Math.Max(1, raw))));
            int yearStep = (int)Math.Max(1, (new[] { 1, 2, 5, 10 }.First(x => x * power >= raw)) * power);
            // Rounds the first year up to a multiple of the step, so 2003 with a step of 5 starts
            // at 2005.
            int year = (int)Math.Ceiling(date.Year / (double)yearStep) * yearStep;
            while (year <= 17191)
            {
                AstronomicalDate boundary = AstronomicalDate.FromCivil(year, 1, 1);
                double jd = boundary.Julian;
                if (jd > last) break;
                if (jd >= first) ticks.Add((jd, boundary.ToString("yyyy", System.Globalization.CultureInfo.InvariantCulture)));
                year += yearStep;
            }
        }
        else if (span > 45)
        {
            int months = span <= 150 ? 1 : span <= 300 ? 2 : span <= 450 ? 3 : 6;
            // Aligns to the start of a month group: month 8 with a three-month step gives (7 / 3)
            // * 3 + 1 = 7, which is July.
            int m = ((date.Month - 1) / months) * months + 1;
            AstronomicalDate boundary = AstronomicalDate.FromCivil(date.Year, m, 1);
            // The aligned boundary can fall before first, so it moves forward one step.
            if (boundary.Julian < first) boundary = boundary.AddMonths(months);
            while (boundary.Julian <= last)
            {
                ticks.Add((boundary.Julian, boundary.ToString("yyyy-MM", System.Globalization.CultureInfo.InvariantCulture)));
                if (boundary.Julian > 7_999_831.5) break;
                boundary = boundary.AddMonths(months);
            }
        }
        else
        {
            double[] steps = [1/1440.0, 2/1440.0, 5/1440.0, 10/1440.0, 15/1440.0,
                30/1440.0, 1/24.0, 2/24.0, 3/24.0, .25, .5, 1, 2, 5, 10, 20];
            // Takes the first step of at least a fifth of the span; a one-day span needs 0.2 and
            // gets 0.25, which is six hours.
            double step = steps.FirstOrDefault(x => x >= span / 5, 20);
            // Julian days start at noon, so offsetting by .5 puts ticks on midnight multiples:
            // first 2460000.7 with step 0.25 gives 2460000.75.
            double value = Math.Ceiling((first - .5) / step) * step + .5;
            // The 1e-9 allows for rounding drift from repeated addition, and the count cap bounds
            // the loop.
            while (value <= last + 1e-9 && ticks.Count < 20)
            {
                AstronomicalDate tick = ElementEpochPlan.Civil(value);
                ticks.Add((value, tick.ToString(span <= 2 ? "MM-dd HH:mm" : "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)));
                value += step;
            }
        }
        return [.. ticks];
    }
}
