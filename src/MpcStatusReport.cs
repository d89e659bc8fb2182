using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace FindOrbGui;

/// <summary>
/// Optional MPC availability report: random ID, product/version, UTC time, HTTP status,
/// duration, byte count and SHA-256 of a NEOCP list fetch, at most once per ten minutes across
/// all participating apps. The switch and the time of the last report are kept in a per-user
/// folder shared by those apps. No status server address exists, so reports are recorded in that
/// folder and the log and nothing is sent.
/// </summary>
internal static class MpcStatusReport
{
    static readonly object Gate = new();
    static readonly AsyncLocal<bool> Probing = new();
    static int probing;
    static string Root => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SolvoLix", "mpc-status");
    static string SettingPath => Path.Combine(Root, "enabled.txt");

    public static bool Enabled
    {
        // Without a saved choice the report stays on, as the setting is described as one to disable.
        get { try { return !File.Exists(SettingPath) || File.ReadAllText(SettingPath).Trim() != "false"; } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return true; } }
        set
        {
            try
            {
                lock (Gate)
                {
                    Directory.CreateDirectory(Root);
                    File.WriteAllText(SettingPath, value ? "true" : "false");
                }
                AppLog.Write("MPC-STATUS", "Shared MPC availability report " + (value ? "enabled" : "disabled") + " for all participating apps");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { AppLog.Error("MPC-STATUS", ex); }
        }
    }

    /// <summary>Reports a successful NEOCP list fetch, when enabled and due.</summary>
    public static void Report(byte[] body, long elapsedMilliseconds)
    {
        // A fetch made by Trigger's own check is recorded there, with its real status.
        if (Probing.Value || !Claim()) return;
        Record("2xx", elapsedMilliseconds, body);
    }

    /// <summary>
    /// Any other MPC request outcome: when enabled and due, the NEOCP list is fetched once in the
    /// background and its outcome is recorded.
    /// </summary>
    public static void Trigger()
    {
        if (Probing.Value || Interlocked.Exchange(ref probing, 1) == 1) return;
        if (!Claim()) { Volatile.Write(ref probing, 0); return; }
        _ = Task.Run(async () =>
        {
            Probing.Value = true;
            var watch = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                using var http = MpcObservations.Client();
                using var response = await http.GetAsync("https://www.minorplanetcenter.net/iau/NEO/neocp.txt");
                var body = await response.Content.ReadAsByteArrayAsync();
                Record(((int)response.StatusCode).ToString(), watch.ElapsedMilliseconds, body);
            }
            catch (Exception ex) { Record(ex is OperationCanceledException ? "timeout" : "no response", watch.ElapsedMilliseconds, []); }
            finally { Volatile.Write(ref probing, 0); }
        });
    }

    /// <summary>
    /// Takes the shared ten-minute slot: true when enabled and no participating app reported in
    /// the last ten minutes. The timestamp file is held exclusively while it is checked and
    /// rewritten, so two apps cannot both take the slot.
    /// </summary>
    static bool Claim()
    {
        try
        {
            if (!Enabled) return false;
            lock (Gate)
            {
                Directory.CreateDirectory(Root);
                using var stamp = new FileStream(Path.Combine(Root, "last-report.txt"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                var text = new StreamReader(stamp, Encoding.ASCII, false, 64, true).ReadToEnd();
                if (DateTimeOffset.TryParse(text.Trim(), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out var last)
                    && Math.Abs((DateTimeOffset.UtcNow - last).TotalMinutes) < 10) return false;
                var now = Encoding.ASCII.GetBytes(DateTimeOffset.UtcNow.ToString("O"));
                stamp.SetLength(0);
                stamp.Write(now, 0, now.Length);
                return true;
            }
        }
        // The file is held by another app at this moment, which is reporting itself.
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }

    static void Record(string status, long milliseconds, byte[] body)
    {
        try
        {
            var report = JsonSerializer.Serialize(new
            {
                id = Guid.NewGuid().ToString("N"),
                product = "OrbitWorkbench",
                version = typeof(MpcStatusReport).Assembly.GetName().Version?.ToString() ?? "unknown",
                utc = DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"),
                status,
                durationMs = milliseconds,
                bytes = body.Length,
                sha256 = Convert.ToHexString(SHA256.HashData(body))
            });
            lock (Gate) File.AppendAllText(Path.Combine(Root, "reports.jsonl"), report + Environment.NewLine);
            AppLog.Write("MPC-STATUS", report + "; recorded locally, no status server is configured");
        }
        catch (Exception ex) { AppLog.Error("MPC-STATUS", ex); }
    }
}
