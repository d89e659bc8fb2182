using System.Text.Json;

namespace FindOrbGui;

/// <summary>
/// One setting for every online service: ORBITWORKBENCH_SERVICES=http://127.0.0.1:PORT sends each
/// request for https://HOST/PATH?QUERY to {base}/HOST/PATH?QUERY, a local stand-in. Unset, nothing
/// changes. Only loopback bases are accepted, so a run with the setting never leaves the machine.
/// </summary>
internal static class ServiceEndpoints
{
    internal static Uri? Base { get; } = Read();

    private static Uri? Read()
    {
        var text = Environment.GetEnvironmentVariable("ORBITWORKBENCH_SERVICES");
        if (string.IsNullOrWhiteSpace(text)) return null;
        if (!Uri.TryCreate(text.Trim(), UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps || !uri.IsLoopback)
            throw new InvalidOperationException("ORBITWORKBENCH_SERVICES must be an absolute http(s) loopback address such as http://127.0.0.1:8080, not: " + text);
        AppLog.Write("SERVICES", "Online services are redirected to " + uri.GetLeftPart(UriPartial.Path));
        return uri;
    }

    /// <summary>The address a request is sent to; loopback addresses and all addresses without the setting stay as they are.</summary>
    internal static Uri Map(Uri uri) =>
        Base is null || uri.IsLoopback ? uri : new Uri(Base.GetLeftPart(UriPartial.Path).TrimEnd('/') + "/" + uri.Host + uri.PathAndQuery);

    /// <summary>
    /// Wraps inner (a new HttpClientHandler when null) as the innermost handler of a client. The
    /// address is rewritten just before the transport and restored after the send, so outer
    /// handlers, response.RequestMessage, cache keys and notices keep the real address.
    /// </summary>
    internal static HttpMessageHandler Handler(HttpMessageHandler? inner = null) => new Redirect(inner ?? new HttpClientHandler());

    private sealed class Redirect(HttpMessageHandler inner) : DelegatingHandler(inner)
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            var original = request.RequestUri;
            if (Base is null || original is null) return await base.SendAsync(request, token);
            request.RequestUri = Map(original);
            try { return await base.SendAsync(request, token); }
            finally { request.RequestUri = original; }
        }
    }

    /// <summary>
    /// With ORBITWORKBENCH_SERVICES set, ORBITWORKBENCH_DATA_MANIFEST may name a JSON array giving
    /// the stand-in's sizes and SHA-256 values for the same files in the same order; names, roles
    /// and sources stay. Otherwise the pinned items are returned unchanged.
    /// </summary>
    internal static AstronomyDataItem[] DataItems(AstronomyDataItem[] pinned)
    {
        var path = Environment.GetEnvironmentVariable("ORBITWORKBENCH_DATA_MANIFEST");
        if (Base is null || string.IsNullOrWhiteSpace(path)) return pinned;
        var entries = JsonSerializer.Deserialize<ManifestEntry[]>(File.ReadAllText(path)) ?? [];
        if (entries.Length != pinned.Length || entries.Where((entry, i) => entry.FileName != pinned[i].FileName).Any())
            throw new InvalidDataException("ORBITWORKBENCH_DATA_MANIFEST must list the same files in the same order as the pinned astronomy data: " + path);
        AppLog.Write("SERVICES", "Astronomy data sizes and hashes are taken from " + path);
        return pinned.Select((item, i) => item with { DownloadBytes = entries[i].DownloadBytes, InstalledBytes = entries[i].InstalledBytes, Sha256 = entries[i].Sha256, ArchiveSha256 = entries[i].ArchiveSha256 }).ToArray();
    }

    private sealed record ManifestEntry(string FileName, long DownloadBytes, long InstalledBytes, string Sha256, string? ArchiveSha256);
}
