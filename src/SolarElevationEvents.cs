/*
 * Finds the times on one local day when the Sun's altitude crosses -18, -12, -6 and -0.833
 * degrees, plus the moment of its highest altitude, using altitudes sampled through a native
 * library export. Calculate converts the local day's two midnights to UTC Julian dates, passes
 * them to CalculateJulian, and converts the results back to UTC DateTimes. CalculateJulian samples
 * a grid with about a five-minute step and refines local turning points by ternary search. It adds
 * those points to the grid, then bisects each threshold crossing. Results are cached by their
 * inputs under one lock, which also serialises every native call.
 */
using System.Runtime.InteropServices;

namespace FindOrbGui;

internal sealed record SolarEvent(string Name, DateTime? Utc);
internal sealed record SolarJulianEvent(string Name, double? UtcJulian);

internal static class SolarTimeEvents
{
    /// <summary>
    /// Guards Cache and the whole load, call and free of the native library.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Keyed by interval, location and provider hash; entries are never removed, and callers
    /// receive the cached array itself.
    /// </summary>
    private static readonly Dictionary<string, SolarJulianEvent[]> Cache = new();
    /// <summary>
    /// Matches the native export, which fills values with one altitude in degrees per epoch for the
    /// given site and returns nonzero on failure.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int Sample([MarshalAs(UnmanagedType.LPStr)] string file, double[] epochs, int count,
        double lat, double lon, double height, [Out] double[] values);

    internal static SolarEvent[] Calculate(DateTime day, TimeZoneInfo zone, double latitude, double longitude, double height, string provider)
    {
        // Midnights are read as wall-clock times in zone, so a day with a daylight-saving change
        // gives an interval of 23 or 25 hours.
        var start = TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(day.Date, DateTimeKind.Unspecified), zone);
        var end = TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(day.Date.AddDays(1), DateTimeKind.Unspecified), zone);
        var julianEvents = CalculateJulian(ElementEpochPlan.Julian(start), ElementEpochPlan.Julian(end), latitude, longitude, height, provider);
        // A null time means that threshold was not crossed within the day.
        return julianEvents.Select(item => new SolarEvent(item.Name,
            item.UtcJulian is { } value ? DateTime.SpecifyKind(ElementEpochPlan.Date(value), DateTimeKind.Utc) : null)).ToArray();
    }

    internal static SolarJulianEvent[] CalculateJulian(double start, double end, double latitude, double longitude, double height,
        string provider)
    {
        // Rejects NaN or infinite bounds, empty or reversed intervals, and spans over two days,
        // which also bounds the grid size.
        if (!double.IsFinite(start + end) || end <= start || end - start > 2)
            throw new InvalidDataException("Solar events require a valid local-day interval.");
        // R formatting keeps the doubles round-trip exact, so distinct inputs never share a key.
        var cacheKey = $"{start:R}/{end:R}/{latitude:R}/{longitude:R}/{height:R}/{FitSolutionCache.Hash(provider)}";
        lock (Gate)
        {
            if (Cache.TryGetValue(cacheKey, out var cached)) return cached;
            // The library is loaded for each uncached call, and the finally frees it even when
            // sampling throws.
            var handle = NativeLibrary.Load(Path.Combine(AppContext.BaseDirectory, "findorb_core.dll"));
            try
            {
                var export = NativeLibrary.GetExport(handle, "findorb_sun_altitudes");
                var sample = Marshal.GetDelegateForFunctionPointer<Sample>(export);
                // Every altitude request goes through this helper, which turns a nonzero native
                // status into an exception.
                double[] Values(double[] epochs)
                {
                    var values = new double[epochs.Length];
                    if (sample(provider, epochs, epochs.Length, latitude, longitude, height, values) != 0)
                        throw new InvalidDataException("Solar event calculation could not read planetary positions for this location/date. Check the selected ephemeris coverage.");
                    return values;
                }
                // 288 steps per day is five minutes; a 1.0-day interval gives count 288 and 289
                // epochs, including both ends.
                var count = (int)Math.Ceiling((end - start) * 288);
                var raw = Enumerable.Range(0, count + 1).Select(i => start + (end - start) * i / count).ToArray();
                var rawValues = Values(raw);
                var extrema = new List<double>();
                for (var i = 1; i < raw.Length - 1; i++)
                {
                    // An interior sample no lower, or no higher, than both neighbours brackets a
                    // local maximum or minimum; a flat run can mark both.
                    var maximum = rawValues[i] >= rawValues[i - 1] && rawValues[i] >= rawValues[i + 1];
                    var minimum = rawValues[i] <= rawValues[i - 1] && rawValues[i] <= rawValues[i + 1];
                    if (!maximum && !minimum) continue;
                    var left = raw[i - 1];
                    var right = raw[i + 1];
                    // Ternary search shrinks the two-step bracket to 0.1 s.
                    while ((right - left) * 86400 > .1)
                    {
                        var a = left + (right - left) / 3;
                        var b = right - (right - left) / 3;
                        var pair = Values([a, b]);
                        // For a maximum, the left third is dropped when a is below b; for a
                        // minimum the test flips.
                        if (pair[0] < pair[1] == maximum) left = a; else right = b;
                    }
                    extrema.Add(left + (right - left) / 2);
                }
                // Inserting turning points splits grid steps at peaks and troughs, so a threshold
                // reached near one is less likely to be missed within a single step.
                raw = raw.Concat(extrema).Distinct().Order().ToArray();
                rawValues = Values(raw);
                // count now indexes the last refined sample and is used to clamp the peak bracket.
                count = raw.Length - 1;
                var events = new List<SolarJulianEvent>();
                foreach (var (threshold, risingName, fallingName) in
                         new[] { (-18.0, "Astronomical dawn", "Astronomical dusk"), (-12.0, "Nautical dawn", "Nautical dusk"),
                             (-6.0, "Civil dawn", "Civil dusk"), (-0.833, "Sunrise", "Sunset") })
                {
                    // Only the first rising and first falling crossing are kept (??=).
                    double? rising = null, falling = null;
                    for (var i = 1; i < raw.Length; i++)
                    {
                        var up = rawValues[i] > rawValues[i - 1];
                        // Skips steps with both ends strictly on one side of the threshold, and
                        // flat steps, whose direction is undefined.
                        if ((rawValues[i - 1] - threshold) * (rawValues[i] - threshold) > 0 || rawValues[i] == rawValues[i - 1]) continue;
                        var lower = raw[i - 1];
                        var upper = raw[i];
                        // Bisection to 0.25 s keeps the below-threshold end on the lower side when
                        // rising and on the upper side when falling.
                        while ((upper - lower) * 86400 > .25)
                        {
                            var middle = lower + (upper - lower) / 2;
                            if (Values([middle])[0] < threshold == up) lower = middle; else upper = middle;
                        }
                        var epoch = lower + (upper - lower) / 2;
                        if (up) rising ??= epoch; else falling ??= epoch;
                    }
                    events.Add(new SolarJulianEvent(risingName, rising));
                    events.Add(new SolarJulianEvent(fallingName, falling));
                }
                // The first sample with the largest altitude is the coarse peak, and its
                // neighbours, clamped to the grid ends, bracket the search.
                var maximumIndex = Array.IndexOf(rawValues, rawValues.Max());
                var peakLeft = raw[Math.Max(0, maximumIndex - 1)];
                var peakRight = raw[Math.Min(count, maximumIndex + 1)];
                while ((peakRight - peakLeft) * 86400 > .25)
                {
                    var a = peakLeft + (peakRight - peakLeft) / 3;
                    var b = peakRight - (peakRight - peakLeft) / 3;
                    var pair = Values([a, b]);
                    if (pair[0] < pair[1]) peakLeft = a; else peakRight = b;
                }
                events.Add(new SolarJulianEvent("Sun highest point", peakLeft + (peakRight - peakLeft) / 2));
                // Stored while still under the lock, so identical later requests reuse this array
                // without a native call.
                return Cache[cacheKey] = events.ToArray();
            }
            finally
            {
                NativeLibrary.Free(handle);
            }
        }
    }
}
