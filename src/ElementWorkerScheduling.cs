/*
 * Decides whether element-series rows should run on parallel workers, using the cost measured on
 * an earlier run, and stores that cost after each run. Record writes the cost and UseParallel
 * reads it. Each file is keyed by a hash of the fit-read input, a hash of the native library and
 * the center, observer and timescale settings, so changing any of these starts a fresh record.
 * Listed read, parse or missing-key failures are logged and fall back to sequential.
 */
using System.Text.Json;

namespace FindOrbGui;

/// <summary>
/// Short-lived scheduling model built from measured element-worker costs. A missing, stale or otherwise
/// implausible cost record keeps the sequential path.
/// </summary>
internal static class ElementWorkerScheduling
{
    /// <summary>
    /// Row count, total and native elapsed milliseconds, and the UTC time the record was written.
    /// </summary>
    private sealed record Cost(int Rows, double TotalMs, double NativeMs, DateTime Updated);

    private static string FileFor(CalculationOptions options)
    {
        string[] keyedInputs =
        [
            "GUI_ELEMENT_CENTER",
            "GUI_ELEMENT_OBSERVER",
            "GUI_ELEMENT_TIMESCALE"
        ];
        string key = FitSolutionCache.Hash(options.Environment["GUI_FIT_READ"])
            + "/"
            + FitSolutionCache.Hash(Path.Combine(AppContext.BaseDirectory, "findorb_core.dll"))
            + "/"
            + string.Join('/', keyedInputs.Select(k => options.Environment.GetValueOrDefault(k)));
        return Path.Combine(AppPaths.Home, "cache", "worker-costs", "elements-" + ViewWorkspace.Digest(key) + ".json");
    }

    internal static bool UseParallel(CalculationOptions options, int rows)
    {
        try
        {
            string file = FileFor(options);
            if (!File.Exists(file)) return false;
            Cost? cost = JsonSerializer.Deserialize<Cost>(File.ReadAllText(file));
            // Needs a record of at least 64 rows that is under 30 days old, with native time
            // positive and no larger than the total. The request must have at least 64 rows and at
            // most four times the recorded rows.
            if (cost is null || cost.Rows < 64 || rows < 64 || rows > 4L * cost.Rows
                || cost.Updated < DateTime.UtcNow.AddDays(-30) || !double.IsFinite(cost.TotalMs)
                || !double.IsFinite(cost.NativeMs) || cost.NativeMs <= 0 || cost.TotalMs < cost.NativeMs) return false;
            // Native time is scaled linearly by row count; the remainder of the total is treated
            // as fixed sequential overhead.
            double nativeEstimate = cost.NativeMs * rows / cost.Rows;
            double sequential = cost.TotalMs - cost.NativeMs;
            // With a sequential overhead of 200 and a native estimate of 800: 400 + 400 + 200 =
            // 1000 is not below 750, so the result is false. With a native estimate of 8000: 4600
            // is below 6150, so it is true.
            return 2 * sequential + nativeEstimate / 2 + 200 < 0.75 * (sequential + nativeEstimate);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or JsonException or KeyNotFoundException)
        {
            AppLog.Error("ELEMENT-WORKER-COST", ex);
            return false;
        }
    }

    internal static void Record(CalculationOptions options, int rows, double elapsed, string run)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(File.ReadAllText(Path.Combine(run,
                "element-series-performance.json")));
            double native = document.RootElement.GetProperty("elapsed_ms").GetDouble();
            // The native time must be positive and may not exceed the measured total.
            if (!double.IsFinite(native) || native <= 0 || native > elapsed) return;
            string file = FileFor(options);
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            // Writing a side file and then moving it over the target replaces the record in one
            // step.
            string pending = file + ".new";
            File.WriteAllText(pending, JsonSerializer.Serialize(new Cost(rows, elapsed, native, DateTime.UtcNow)));
            File.Move(pending, file, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or JsonException or KeyNotFoundException)
        {
            AppLog.Error("ELEMENT-WORKER-COST", ex);
        }
    }
}
