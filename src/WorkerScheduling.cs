/*
 * Chooses a parallel worker count for a calculation from a cached cost record. Key hashes the
 * input, core library, JPL file, options and environment into a cache name. Record saves fixed and
 * per-row timings measured from a run under that name. Select loads a record under 30 days old and
 * lets Choose fall back to one worker unless parallelism is predicted to save 30%.
 */
namespace FindOrbGui;

internal static class WorkerScheduling
{
    static string Root => Path.Combine(AppPaths.Home, "cache", "worker-costs");
    internal static string Key(string input, CalculationOptions options)
    {
        // These four variables are dropped so toggling them keeps the same key and its recorded
        // cost.
        var env = string.Join('\n', options.Environment.Where(p => p.Key is not "EPHEM_STEPS" and not "GUI_PARALLEL_FORCE" and not "GUI_PARALLEL_DISABLE" and not "GUI_PROGRESS_FILE")
            .OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => p.Key + "=" + p.Value));
        return ViewWorkspace.Digest(FitSolutionCache.Hash(input) + "\n" + FitSolutionCache.Hash(Path.Combine(AppContext.BaseDirectory, "findorb_core.dll")) + "\n" +
            FitSolutionCache.Hash(options.JplFile) + "\n" + options.EphemerisStation + "\n" + options.ExtraFullSteps + "\n" + System.Text.Json.JsonSerializer.Serialize(options.Excluded) + "\n" +
            System.Text.Json.JsonSerializer.Serialize(options.SigmaOverrides) + "\n" + env);
    }

    internal sealed record Cost(double FixedMs, double RowMs, int Samples, DateTime Updated)
    {
        public int MeasuredRows { get; init; }
    }

    internal static int Choose(int rows, int capacity, Cost? cost)
    {
        // Falls back to one worker for small jobs, no spare capacity, missing or implausible
        // timings, or rows beyond four times the measured count.
        if (rows < 256 || capacity < 2 || cost == null || cost.Samples < 1 || cost.MeasuredRows < 256 ||
            rows > cost.MeasuredRows * 4L || !double.IsFinite(cost.FixedMs) || !double.IsFinite(cost.RowMs) || cost.FixedMs < 0 || cost.RowMs <= 0)
        {
            return 1;
        }
        var single = cost.FixedMs + rows * cost.RowMs;
        var best = single;
        var workers = 1;
        for (var candidate = 2; candidate <= Math.Min(capacity, rows); candidate++)
        {
            var batches = Math.Ceiling(rows / (double)candidate);
            // Each candidate must beat the current best by 30%: with 1000 rows, FixedMs 50 and
            // RowMs 10, single is 10050; two workers give 300+5010+1005=6315, which wins, then
            // four give 500+2510+1005=4015, which is below 4420.5 and wins.
            var full_run = (candidate + 1d) * Math.Max(100, cost.FixedMs) + (batches + 1) * cost.RowMs;
            var first_chunk = single * 0.1;
            var value = full_run + first_chunk;
            if (value < best * 0.7) { best = value; workers = candidate; }
        }
        return workers;
    }
    internal static int Select(string key, int rows, int capacity)
    {
        Cost? cost = null;
        try
        {
            var path = Path.Combine(Root, key + ".json");
            if (File.Exists(path)) cost = System.Text.Json.JsonSerializer.Deserialize<Cost>(File.ReadAllText(path));
            // Records older than 30 days are ignored, giving one worker until remeasured.
            if (cost?.Updated < DateTime.UtcNow.AddDays(-30)) cost = null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException) { AppLog.Error("WORKER-COST-READ", ex); }
        var workers = Choose(rows, capacity, cost);
        AppLog.Write("WORKER-SCHEDULER", $"rows={rows}; workers={workers}; measured={cost != null}; cost={cost}; required saving=30%");
        return workers;
    }
    internal static void Record(string key, int rows, double elapsed, string run)
    {
        try
        {
            var file = Path.Combine(run, "ephemeris-cost.txt");
            // Nothing is stored without rows or a positive ephemeris time no larger than the
            // elapsed time.
            if (rows <= 0 || !File.Exists(file) || !double.TryParse(File.ReadAllText(file), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var ephemeris) ||
                !double.IsFinite(ephemeris) || ephemeris <= 0 || ephemeris > elapsed) { return; }
            var cost = new Cost(Math.Max(0, elapsed - ephemeris), ephemeris / rows, 1, DateTime.UtcNow) { MeasuredRows = rows };
            // Writing to a side file then moving it over replaces the previous record whole.
            Directory.CreateDirectory(Root); var path = Path.Combine(Root, key + ".json"); File.WriteAllText(path + ".new", System.Text.Json.JsonSerializer.Serialize(cost)); File.Move(path + ".new", path, true);
            AppLog.Write("WORKER-COST", cost.ToString());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { AppLog.Error("WORKER-COST-WRITE", ex); }
    }
}
