using System.Text.Json;

namespace FindOrbGui;

/// <summary>
/// Observations and confirmation lists from the Minor Planet Center: the JSON API at
/// data.minorplanetcenter.net (get-obs, get-obs-neocp, list) and the NEOCP / PCCP text lists.
/// </summary>
internal static class MpcObservations
{
    const string Api = "https://data.minorplanetcenter.net/api/";
    const long MaximumResponseBytes = 200_000_000;

    public static HttpClient Client()
    {
        var client = new HttpClient(new MpcStatusHandler()) { Timeout = TimeSpan.FromSeconds(60) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("OrbitWorkbench/0.1.10 (+https://www.projectpluto.com/find_orb.htm)");
        return client;
    }

    /// <summary>
    /// Sends body as JSON with a GET to the MPC API endpoint and parses the reply; the size limit
    /// is enforced while reading, whether or not a length is declared.
    /// </summary>
    public static async Task<JsonDocument> QueryAsync(HttpClient http, string endpoint, object body)
    {
        string address = Api + endpoint;
        using var deadline = new CancellationTokenSource(http.Timeout);
        using var request = new HttpRequestMessage(HttpMethod.Get, address);
        request.Content = new StringContent(JsonSerializer.Serialize(body), System.Text.Encoding.UTF8, "application/json");
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, deadline.Token);
        UserFailures.EnsureSuccess(response, "MPC " + endpoint, address);
        if (response.Content.Headers.ContentLength > MaximumResponseBytes) throw new InvalidDataException("MPC " + endpoint + " response is unexpectedly large.");
        using var stream = await response.Content.ReadAsStreamAsync(deadline.Token);
        using var memory = new MemoryStream();
        var buffer = new byte[64 * 1024]; int read;
        while ((read = await stream.ReadAsync(buffer, deadline.Token)) > 0)
        {
            memory.Write(buffer, 0, read);
            if (memory.Length > MaximumResponseBytes) throw new InvalidDataException("MPC " + endpoint + " response is unexpectedly large.");
        }
        return JsonDocument.Parse(memory.ToArray());
    }

    /// <summary>
    /// Returns the OBS80 observations of one object: get-obs for numbers, designations and names
    /// (the MPC resolves them), get-obs-neocp for a tracklet currently on the NEOCP / PCCP.
    /// </summary>
    public static async Task<string> DownloadAsync(string designation, bool confirmation, IProgress<string> progress)
    {
        string endpoint = confirmation ? "get-obs-neocp" : "get-obs";
        progress?.Report(confirmation
            ? $"Requesting NEOCP observations of {designation} from the MPC…"
            : $"Requesting MPC observations of {designation}…");
        using var http = Client();
        object body = confirmation
            ? new { trksubs = new[] { designation }, output_format = new[] { "OBS80" } }
            : new { desigs = new[] { designation }, output_format = new[] { "OBS80" } };
        using var document = await QueryAsync(http, endpoint, body);
        // The reply is an array with one object per requested designation, holding each requested
        // format under its name.
        if (document.RootElement.ValueKind != JsonValueKind.Array || document.RootElement.GetArrayLength() == 0)
            throw new InvalidDataException($"The MPC returned no observation record for {designation}.");
        string text = MpcNameIndex.StringField(document.RootElement[0], "OBS80");
        progress?.Report($"Received {text.Split('\n').Count(line => line.TrimEnd('\r').Length == 80)} OBS80 lines for {designation}.");
        return text;
    }

    /// <summary>
    /// Reads the complete current NEOCP and PCCP lists; either list failing fails the whole call,
    /// so callers keep their previous entries.
    /// </summary>
    public static async Task<ConfirmationObject[]> ListsAsync()
    {
        using var http = Client();
        var entries = new List<ConfirmationObject>();
        foreach (var (list, address) in new[] { ("NEOCP", "https://www.minorplanetcenter.net/iau/NEO/neocp.txt"), ("PCCP", "https://www.minorplanetcenter.net/iau/NEO/pccp.txt") })
        {
            using var response = await http.GetAsync(address);
            UserFailures.EnsureSuccess(response, "MPC " + list + " list", address);
            foreach (var line in (await response.Content.ReadAsStringAsync()).Split('\n'))
                if (Entry(line.TrimEnd('\r'), list) is { } entry) entries.Add(entry);
        }
        return entries.ToArray();
    }

    /// <summary>
    /// One list line: temporary designation in columns 1-7, score 9-11, discovery date 13-24,
    /// RA (hours) 26-33, Dec 35-42, V 44-47, then the "Added/Updated … UT" note followed by the
    /// number of observations, arc (days), H and days since last seen.
    /// </summary>
    static ConfirmationObject? Entry(string line, string list)
    {
        if (line.Length < 47 || line[7] != ' ' || line[..7].Trim().Length == 0) return null;
        string Column(int start, int end) => line[start..end].Trim();
        var tail = line[47..].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        // The note has no fixed width, so the four counts are taken from the end of the line.
        bool counts = tail.Length >= 4 && int.TryParse(tail[^4], out _);
        var summary = $"score {Column(8, 11)} · V {Column(43, 47)}";
        if (counts) summary += $" · H {tail[^2]} · {tail[^4]} obs, arc {tail[^3]} d · not seen {tail[^1]} d";
        summary += $" · discovered {Column(12, 24)} · RA {Column(25, 33)}h Dec {Column(34, 42)}°";
        var note = counts ? tail.Take(tail.Length - 4).ToArray() : tail;
        if (note.Length > 0) summary += " · " + string.Join(" ", note);
        return new ConfirmationObject(Column(0, 7), summary, list);
    }

    public static string FailureMessage(Exception error)
    {
        var notice = UserFailures.Describe(error, "MPC observations", "Current observations and ephemerides are retained.");
        return notice.Summary + " " + UiText.T(notice.Action);
    }

    public static string? SnapshotSource(string raw) => ObservationImport.Prepare(raw);
}
