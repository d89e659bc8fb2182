/*
 * Estimates how many days a fit can be extended past the earliest (left) or latest sample before
 * its residual reaches limit, by linear extrapolation from the outermost sample; it returns 80% of
 * that, clamped to 1..maximum.
 */
namespace FindOrbGui;

internal static class PropagationWindow
{
    internal static double Days((double Day, double Residual)[] samples, bool left, double limit, double maximum)
    {
        var finite = samples.Where(p => double.IsFinite(p.Day)
            && double.IsFinite(p.Residual)).ToArray();
        var outward = finite
            .OrderBy(p => left ? p.Day : -p.Day).ToArray();
        if (outward.Length < 2 || limit <= 0) return maximum;
        var edge = outward[0];
        if (edge.Residual >= limit) return 1;
        // The slope partner is the first sample at least 7 days inward, e.g. residuals 1 and 0.5
        // ten days apart with limit 3 give 32 days.
        var next = outward.Skip(1).FirstOrDefault(p => Math.Abs(p.Day - edge.Day) >= 7);
        if (next == default)
            next = outward[^1];
        var span = Math.Abs(edge.Day - next.Day);
        if (span <= 0) return maximum;
        var rate = (edge.Residual - next.Residual) / span;
        if (rate <= 0) return maximum;
        return Math.Clamp(.8 * (limit - edge.Residual) / rate, 1, maximum);
    }
}
