/*
 * Downloads an image tile, trying the given URL first and then the same path on the mirror host.
 * Each attempt is limited to 7 seconds. A host that fails for any reason except 404 is skipped by
 * every caller for two minutes through the shared, locked Unavailable map.
 */
using System.Net;

namespace FindOrbGui;

internal static class SkyProviderFallback
{
    private static readonly Dictionary<string, DateTimeOffset> Unavailable = new();
    internal static async Task<byte[]> TileAsync(string url, CancellationToken cancellation)
    {
        Exception? last = null;
        foreach (var candidate in new[] { url, url.Replace("https://alasky.cds.unistra.fr/", "https://alaskybis.cds.unistra.fr/", StringComparison.Ordinal) })
        {
            var host = new Uri(candidate).Host;
            // If the URL does not contain the primary host prefix, both candidates are the same
            // URL.
            lock (Unavailable) if (Unavailable.TryGetValue(host, out var until) && until > DateTimeOffset.UtcNow) continue;
            using var attempt = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
            attempt.CancelAfter(TimeSpan.FromSeconds(7));
            try { return await OnlineMapCache.GetAsync(candidate, ".jpg", 20_000_000, attempt.Token); }
            catch (Exception exception) when (!cancellation.IsCancellationRequested)
            {
                last = exception;
                AppLog.Write("HIPS-MIRROR", $"chat=my_find_orbit; {host}: {exception.Message}");
                // A 404 means only this tile is missing, so the host is not marked unavailable.
                if (exception is HttpRequestException { StatusCode: HttpStatusCode.NotFound }) continue;
                lock (Unavailable) Unavailable[host] = DateTimeOffset.UtcNow.AddMinutes(2);
            }
        }
        // last is null when both hosts were skipped as unavailable.
        throw new IOException("The Aladin image servers are unavailable. A catalogue chart will be used instead.", last);
    }
}
