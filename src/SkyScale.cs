/*
 * Chooses tick spacings and formats axis labels in sexagesimal. Right ascension uses seconds of
 * time (240 per degree) and declination uses arcseconds (3600 per degree).
 */
using System.Globalization;
using System.Linq;

namespace FindOrbGui;

internal static class SkyScale
{
    public static double Tick(double rangeDegrees, bool ra)
    {
        // The 1e-9 floor keeps the logarithm below finite when the range is zero.
        var seconds = Math.Max(1e-9, rangeDegrees * (ra ? 240 : 3600));
        if (seconds < 1)
        {
            var decade = Math.Pow(10, Math.Floor(Math.Log10(seconds)));
            // Sub-second ranges round up to 1, 2 or 5 times a power of ten: 0.3 s gives decade
            // 0.1, ratio 3, so the step is 0.5 s.
            return (seconds / decade <= 1 ? 1 : seconds / decade <= 2 ? 2 : seconds / decade <= 5 ? 5 : 10) * decade / (ra ? 240 : 3600);
        }
        var options = ra
            ? new[] { 1d, 2, 5, 10, 15, 30, 60, 120, 300, 600, 900, 1800, 3600, 7200, 14400, 21600, 43200, 86400 }
            : new[] { 1d, 2, 5, 10, 15, 30, 60, 120, 300, 600, 900, 1800, 3600, 7200, 18000, 36000, 72000, 180000, 360000, 648000 };
        // Takes the first option at least as large as the range, otherwise the largest. A Dec
        // range of 0.01° is 36″, so the step is 60″ = 1/60°.
        return (options.FirstOrDefault(v => v >= seconds, options[^1]) / (ra ? 240 : 3600));
    }

    public static string Label(double degrees, bool ra, double stepDegrees)
    {
        var unit = ra ? 240.0 : 3600.0;
        // RA is wrapped into 0–360; Dec keeps its magnitude here and gets its sign separately.
        var normalized = ra ? ((degrees % 360) + 360) % 360 : Math.Abs(degrees);
        var stepSeconds = stepDegrees * unit;
        // A step of 0.05 s gives ceil(1.30) = 2 decimals, capped at 4.
        var precision = stepSeconds < 1 ? Math.Clamp((int)Math.Ceiling(-Math.Log10(stepSeconds)), 0, 4) : 0;
        var seconds = Math.Round(normalized * unit, precision);
        // Rounding can reach 24h, which wraps to 0h.
        if (ra) seconds %= 86400;
        var hours = (int)(seconds / 3600);
        var minutes = (int)((seconds % 3600) / 60);
        var remainder = seconds % 60;
        var sign = ra ? "" : degrees < 0 ? "−" : "+";
        var compact = sign + hours.ToString("00") + (ra ? "h" : "°");
        // Steps of an hour or more show only hours or degrees, and steps of a minute or more stop
        // at minutes.
        if (stepSeconds >= 3600) return compact;
        var value = compact + minutes.ToString("00") + (ra ? "m" : "′");
        if (stepSeconds >= 60) return value;
        return value + remainder.ToString(precision == 0 ? "00" : "00." + new string('0', precision), CultureInfo.InvariantCulture) + (ra ? "s" : "″");
    }
}
