/*
 * Builds linear plot-axis scales: Create pads the data range, picks a 1, 2, 2.5, 5 or 10 tick step
 * through Nice, and, when the range lies far from zero, moves a rounded Offset out so that
 * Minimum, Maximum and tick values stay small deltas; Label and AbsoluteLabel then format those
 * deltas with decimals matched to Step.
 */
using System.Globalization;
namespace FindOrbGui;

internal sealed record PreciseAxis(
    double Offset, double Minimum, double Maximum, double Step)
{
    internal static double Nice(double size)
    {
        // Rounds size up to 1, 2, 2.5, 5 or 10 times its power of ten, e.g. 0.37 gives pow 0.1, n
        // 3.7, result 0.5; the 1e-300 floor keeps Log10 finite at zero.
        var pow = Math.Pow(10.0, Math.Floor(Math.Log10(Math.Max(size, 1e-300))));
        var n = size / pow;
        return (n <= 1 ? 1 : n <= 2 ? 2 : n <= 2.5 ? 2.5 : n <= 5 ? 5 : 10) * pow;
    }

    internal static PreciseAxis Create(double low, double high)
    {
        if (!double.IsFinite(low) || !double.IsFinite(high) || high < low)
            throw new InvalidDataException("Invalid axis bounds.");
        var span = high - low;
        var mid = low + span / 2.0;
        // A zero-width range gets a tiny positive span so that step never becomes zero.
        if (span == 0)
        {
            span = Math.Max(Math.Abs(double.BitIncrement(mid) - mid) * 32.0,
                Math.Max(Math.Abs(mid) * 1e-12, 1e-12));
        }
        // E.g. 10..20 pads to 9.2..20.8, step Nice(1.93) = 2, offset 0, axis 8..22.
        low -= span * .08; high += span * .08;
        var step = Nice((high - low) / 6);
        // E.g. mid 1e6 with span 1 gives step 0.2 and offset 1e6, so ticks are labelled as small
        // deltas.
        var offset = Math.Abs(mid) > 1000 * (high - low) ? Math.Round(mid / (step * 10)) * (step * 10) : 0;
        var minimum = Math.Floor((low - offset) / step) * step;
        var maximum = Math.Ceiling((high - offset) / step) * step;
        if (maximum <= minimum) maximum = minimum + step;
        return new PreciseAxis(offset, minimum, maximum, step);
    }

    public string Label(double delta)
    {
        // Decimals follow the step's power of ten, plus one when its mantissa is 2.5, so step 2.5
        // shows one decimal.
        var decimals = Math.Max(0, -(int)Math.Floor(Math.Log10(Step)) +
            (Step / Math.Pow(10, Math.Floor(Math.Log10(Step))) == 2.5 ? 1 : 0));
        return Math.Abs(delta) < Step * 1e-10 ? "0" : decimals > 12
            ? delta.ToString("G9", CultureInfo.InvariantCulture)
            : delta.ToString("F" + decimals, CultureInfo.InvariantCulture);
    }
    public string AbsoluteLabel(double delta)
    {
        var decimals = Math.Clamp(-(int)Math.Floor(Math.Log10(Step)) +
            (Step / Math.Pow(10, Math.Floor(Math.Log10(Step))) == 2.5 ? 1 : 0), 0, 15);
        var value = Offset + delta;
        return decimals > 12 ? value.ToString("G17", CultureInfo.InvariantCulture)
            : value.ToString("F" + decimals, CultureInfo.InvariantCulture);
    }
}
