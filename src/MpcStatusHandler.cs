/*
 * Watches requests to minorplanetcenter.net and its subdomains and passes their outcome to
 * MpcStatusReport. A successful fetch of /iau/NEO/neocp.txt hands the body bytes and elapsed
 * milliseconds to Report. Any other MPC request, a non-success status or an exception calls
 * Trigger instead.
 */
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Text.Json;

namespace FindOrbGui;

internal sealed class MpcStatusHandler : DelegatingHandler
{
    internal MpcStatusHandler() : base(ServiceEndpoints.Handler()) { }
    internal MpcStatusHandler(HttpMessageHandler inner) : base(inner) { }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
    {
        var host = request.RequestUri?.Host ?? "";
        var mpc = host == "minorplanetcenter.net"
            || host.EndsWith(".minorplanetcenter.net", StringComparison.OrdinalIgnoreCase);
        // Set only after Report succeeds, so the finally block fires Trigger exactly when no
        // report was made, including when base.SendAsync throws.
        var reported = false;
        var watch = Stopwatch.StartNew();
        try
        {
            var response = await base.SendAsync(request, token);
            if (mpc && request.RequestUri?.AbsolutePath == "/iau/NEO/neocp.txt")
            {
                var body = await response.Content.ReadAsByteArrayAsync(token);
                if (response.IsSuccessStatusCode)
                {
                    MpcStatusReport.Report(body, watch.ElapsedMilliseconds);
                    reported = true;
                }
            }
            return response;
        }
        finally
        {
            if (mpc && !reported)
                MpcStatusReport.Trigger();
        }
    }
}
