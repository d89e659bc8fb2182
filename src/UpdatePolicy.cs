/*
 * Keeps a saved record of the last daily check, the newest published version seen and when a newer
 * version was first detected. After 90 days from that detection, it blocks calculation. CheckAsync
 * loads the record, asks for the published version at most once per calendar day, and saves the
 * record again. Blocked and Explain read the in-memory state it leaves.
 */
namespace FindOrbGui;

static class UpdatePolicy
{
    const string ProductUrl = "https://updates.example/software/OrbitWorkbench/";
    static State state = new(default, null, null);

    sealed record State(DateOnly Checked, string? NewVersion, DateTimeOffset? Detected);

    /// <summary>
    /// This is false while no newer version has been detected, and true from exactly 90 days after
    /// the first detection.
    /// </summary>
    public static bool Blocked => state.Detected is { } t && DateTimeOffset.Now >= t.AddDays(90);

    public static async Task CheckAsync()
    {
        var path = Path.Combine(AppPaths.Home, "settings", "update-policy.json");
        // A null result keeps the previous in-memory state, and read or parse errors are logged
        // without changing it.
        try { if (File.Exists(path)) state = System.Text.Json.JsonSerializer.Deserialize<State>(File.ReadAllText(path)) ?? state; }
        catch (Exception ex) { AppLog.Error("UPDATE-STATE", ex); }
        var today = DateOnly.FromDateTime(DateTime.Now);
        if (state.Checked != today)
        {
            // The date is stamped before the request, so a failed check is not retried until the
            // next day.
            state = state with { Checked = today };
            try
            {
                using HttpClient client = new(ServiceEndpoints.Handler()) { Timeout = TimeSpan.FromSeconds(6) };
                var url = InstallationIdentity.UpdateUri(new(ProductUrl + "versions.json"), InstallationIdentity.Id);
                using var response = await client.GetAsync(url);
                UserFailures.EnsureSuccess(response, "Published version check", ProductUrl + "versions.json");
                if (response.IsSuccessStatusCode)
                {
                    using var doc = System.Text.Json.JsonDocument.Parse(await response.Content.ReadAsStringAsync());
                    var text = doc.RootElement.GetProperty("version").GetString();
                    var current = typeof(UpdatePolicy).Assembly.GetName().Version;
                    // Detected keeps its earlier value when a different newer version appears, so
                    // the 90 days run from the first detection.
                    if (Version.Parse(text!) > current && state.NewVersion != text) state = state with { NewVersion = text, Detected = state.Detected ?? DateTimeOffset.Now };
                    // Reaching the published version clears both the pending version and the
                    // deadline.
                    if (Version.Parse(text!) <= current) state = state with { NewVersion = null, Detected = null };
                }
            }
            catch (Exception ex)
            {
                AppLog.Write("UPDATE", "Published version could not be checked; existing policy retained. " + ex.GetType().Name);
                UserFailures.Record(ex, "Published version check", "The last known update state is retained; no claim of being up to date can be made.", ProductUrl + "versions.json", false);
            }
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.WriteAllText(path, System.Text.Json.JsonSerializer.Serialize(state));
            }
            catch (Exception ex) { UserFailures.Record(ex, "Saving update-check state", "The in-memory state is kept, but it could not be saved for the next startup."); }
        }
    }

    public static void Explain(IWin32Window owner)
    {
        if (state.Detected is not { } detected) return;
        // For example, a detection 85.5 days ago leaves 4.5 days, shown as 5; past the deadline it
        // shows 0.
        var days = Math.Max(0, (int)Math.Ceiling((detected.AddDays(90) - DateTimeOffset.Now).TotalDays));
        UiMessage.Show(owner, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] OrbitWorkbench {state.NewVersion} is available. " + (Blocked ? "This old version requires an update before calculating." : $"Update within {days} days.") + $"\n{ProductUrl}\nchat=my_find_orbit", "OrbitWorkbench update", MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }
}
