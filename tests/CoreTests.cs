using System.Text.Json;
using FindOrbGui;
using Xunit;

namespace Tests;

/// <summary>Calculations through CoreService as the program joins it, on the native-core stand-in.</summary>
public class CoreTests
{
    static readonly string Observations = Path.Combine(AppContext.BaseDirectory, "data", "K24T01X.obs");

    internal static CalculationOptions Options(Dictionary<string, string>? environment = null, string? station = null, string[]? excluded = null)
    {
        string jpl = Path.Combine(AppPaths.Home, "linux_p1550p2650.430");
        Directory.CreateDirectory(AppPaths.Home);
        // Test classes run in parallel; one of them writes the file.
        lock (typeof(CoreTests)) if (!File.Exists(jpl)) File.WriteAllText(jpl, "planetary ephemeris stand-in");
        return new CalculationOptions(jpl, environment ?? new Dictionary<string, string>(), 0, station, excluded);
    }

    [Fact]
    public async Task Fit_gives_one_row_per_input_line_with_the_excluded_line_marked()
    {
        var measurements = File.ReadLines(Observations).Where(line => line.Length == 80).ToArray();
        var result = await CoreService.CalculateAsync(Observations, Options(excluded: [measurements[4]]));
        Assert.Equal(measurements, result.Rows.Select(row => row.Obs80));
        Assert.False(result.Rows[4].Included);
        Assert.Equal(measurements.Length - 1, result.Used);
        Assert.True(double.IsFinite(result.Rms) && result.Rms < 1);
        Assert.Contains("Orbital elements: " + result.ObjectName, result.ClassicElements);
    }

    [Fact]
    public async Task Ephemeris_has_entries_at_the_requested_times()
    {
        var result = await CoreService.CalculateAsync(Observations, Options(new()
        {
            ["EPHEM_START"] = "2024-05-01 00:00:00", ["EPHEM_STEPS"] = "3", ["EPHEM_STEP_SIZE"] = "1d", ["EPHEM_OPTIONS"] = "17"
        }, "568"));
        using var json = JsonDocument.Parse(File.ReadAllText(Path.Combine(result.RunDirectory, "ephemeri.json")));
        var times = json.RootElement.GetProperty("ephemeris").GetProperty("entries").EnumerateObject()
            .Select(entry => entry.Value.GetProperty("ISO_time").GetString()!.Substring(0, 16)).ToArray();
        Assert.Equal(["2024-05-01T00:00", "2024-05-02T00:00", "2024-05-03T00:00"], times);
    }

    [Fact]
    public async Task Input_without_observation_lines_gives_the_core_error()
    {
        string empty = Path.Combine(Directory.CreateDirectory(AppPaths.Home).FullName, "empty.obs");
        File.WriteAllText(empty, "COD 568\nnot an observation\n");
        var error = await Assert.ThrowsAsync<InvalidDataException>(() => CoreService.CalculateAsync(empty, Options()));
        Assert.Contains("no OBS80 observation", error.Message);
    }
}
