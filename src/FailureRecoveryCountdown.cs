/*
 * Counts down 300 seconds while the same set of verified failure notices stays unchanged. It uses
 * a monotonic Stopwatch clock unless a clock is supplied.
 */
using System.Diagnostics;

namespace FindOrbGui;

internal sealed class FailureRecoveryCountdown
{
    private readonly Func<double> seconds;
    private double since;
    private string identity = "";
    /// <summary>The session save and saved-file identity this countdown started from.</summary>
    internal long Revision { get; init; }
    internal string Fingerprint { get; init; } = "";

    internal FailureRecoveryCountdown(Func<double>? clock = null)
    {
        seconds = clock ?? (() => Stopwatch.GetTimestamp()
            / (double)Stopwatch.Frequency);
    }

    internal double? Observe(IReadOnlyList<FailureNotice> notices)
    {
        // An empty list or any unverified notice clears the identity and yields null, so the next
        // verified set restarts from 300.
        if (notices.Count == 0 || notices.Any(n => !n.Verified))
        {
            identity = "";
            return null;
        }
        string next = string.Join("|", notices.Select(n =>
            $"{n.Feature}/{n.First.UtcTicks}/{n.Last.UtcTicks}/{n.Count}/{n.ResolvedAt!.Value.UtcTicks}"));
        double now = seconds();
        if (identity != next)
        {
            identity = next;
            since = now;
        }
        // Clamped at zero once 300 seconds have elapsed.
        return Math.Max(0, 300 - (now - since));
    }
}
