/*
 * Assembles a plain-text circular for one calculation result: header, sorted 80-column observation
 * lines, per-station notes, the element block, a residual table and an optional ephemeris. Files
 * in the run directory take priority over data held in the result when they exist. Build and
 * BuildWithEphemeris differ only in where ephemeri.txt is looked for.
 */
using System.Globalization;
using System.Text;

namespace FindOrbGui;

internal static class PseudoMpec
{
    public static string Build(
        CalculationResult result,
        IReadOnlyDictionary<string, string> stationNotes) =>
        BuildCore(result, stationNotes, null);

    /// <summary>
    /// ephemerisRun names another run directory whose ephemeri.txt is used instead of the result's
    /// own.
    /// </summary>
    public static string BuildWithEphemeris(
        CalculationResult result,
        IReadOnlyDictionary<string, string> stationNotes,
        string ephemerisRun) =>
        BuildCore(result, stationNotes, ephemerisRun);

    private static string BuildCore(
        CalculationResult result,
        IReadOnlyDictionary<string, string> stationNotes,
        string? ephemerisRun)
    {
        var text = new StringBuilder();
        text.AppendLine($"{"M.P.E.C. — Pseudo-MPEC",-39}Created {DateTime.UtcNow.ToString("yyyy MMM dd, HH:mm", CultureInfo.InvariantCulture)} UT");
        text.AppendLine("OrbitWorkbench — local orbit determination circular");
        text.AppendLine().AppendLine(Centered(result.ObjectName)).AppendLine();
        text.AppendLine("Observations:");
        var observationsPath = Path.Combine(result.RunDirectory, "observations.obs");
        var lines = File.Exists(observationsPath)
            ? [
                .. File.ReadLines(observationsPath)
                    .Where(line => line.Length == 80)
            ]
            : result.Rows.Select(row => row.Obs80).Where(line => line.Length == 80)
            .ToArray();
        // Ordinal sorting on the 17 characters from index 15, the date field of the 80-column
        // format, puts observations in time order.
        lines = [.. lines.OrderBy(line => line.Substring(15, 17), StringComparer.Ordinal)];
        foreach (var line in lines) text.AppendLine(line);
        text.AppendLine().AppendLine("Observer details:");
        var residualPath =
            Path.Combine(result.RunDirectory, "residual.txt");
        var runNotes = StationDetails.ReadRunNotes(File.Exists(residualPath)
                ? File.ReadAllText(residualPath) : "").ToDictionary(p => p.Key, p => p.Value,
            StringComparer.OrdinalIgnoreCase);
        StationDetails.CompleteMissingTelescopes(runNotes);
        // Codes come from columns 78 to 80 of each line plus each row's Station, deduplicated and
        // sorted case-insensitively.
        foreach (var code in lines.Select(line => line.Substring(77, 3))
                                  .Concat(result.Rows.Select(row => row.Station))
                                  .Where(code => code.Length > 0)
                                  .Distinct(StringComparer.OrdinalIgnoreCase)
                                  .OrderBy(code => code, StringComparer.OrdinalIgnoreCase))
        {
            // A note parsed from the run's residual.txt overrides the supplied one.
            var note = stationNotes.TryGetValue(code, out var recorded) ? recorded
                : "(" + code + ") Station information unavailable.";
            if (runNotes.TryGetValue(code, out var runNote))
                note = runNote + MpecStationHistory.MissingFromRun(code, runNote);
            // Turns a leading "(XYZ)" into "XYZ", so "(XYZ) Site" becomes "XYZ Site".
            if (note.StartsWith("(" + code + ")")) note = code + note[(code.Length + 2)..];
            foreach (var line in Wrap(note, 79)) text.AppendLine(line);
        }
        text.AppendLine().AppendLine("Orbital elements:");
        foreach (var line in result.ClassicElements.Replace("\r\n", "\n").Split('\n'))
        {
            // Copying stops at the first comment line; the heading and blank lines are dropped.
            if (line.StartsWith('#')) break;
            if (!line.StartsWith("Orbital elements:") && line.Length > 0) text.AppendLine(line);
        }
        text.AppendLine().AppendLine("Residuals in seconds of arc:");
        var exact = Path.Combine(result.RunDirectory, "mpec_residuals.txt");
        if (File.Exists(exact))
        {
            // The precomputed table's first line is skipped and copying stops at its first blank
            // line.
            foreach (var line in File.ReadAllLines(exact).Skip(1).TakeWhile(line => !string.IsNullOrWhiteSpace(line)))
                text.AppendLine(line);
        }
        else
        {
        // Rows fill three columns top to bottom: 7 rows give 3 per column, so the first output
        // line holds rows 0, 3 and 6 and the last holds 2 and 5.
        int rowsPerColumn = (result.Rows.Count + 2) / 3;
        for (int i = 0; i < rowsPerColumn; i++)
        {
            for (int column = 0; column < 3; column++)
            {
                int index = i + column * rowsPerColumn;
                if (index >= result.Rows.Count) continue;
                var row = result.Rows[index];
                // YYMMDD from the two-digit year, month and day of the date field.
                var date = row.Obs80.Length == 80 ? row.Obs80.Substring(17, 2) + row.Obs80.Substring(20, 2) + row.Obs80.Substring(23, 2) : "??????";
                text.Append($"{date} {row.Station,-3} {(row.Included ? " " : "(")}{Residual(row.Ra)} {Residual(row.Dec)}{(row.Included ? " " : ")")}".PadRight(26));
            }
            text.AppendLine();
        }
        }
        var ephemeris = Path.Combine(ephemerisRun ?? result.RunDirectory, "ephemeri.txt");
        if (File.Exists(ephemeris)) text.AppendLine().AppendLine("Ephemeris:").AppendLine(File.ReadAllText(ephemeris).TrimEnd());
        text.AppendLine().AppendLine("Pseudo-MPEC generated locally by OrbitWorkbench using Bill Gray's Find_Orb core.");
        text.AppendLine("Excluded residuals are in parentheses. This circular has no official MPC issue number.");
        return text.ToString();
    }

    /// <summary>
    /// Left-pads to centre within 79 columns; longer names get no padding.
    /// </summary>
    private static string Centered(string value) => new string(' ', Math.Max(0, (79 - value.Length) / 2)) + value;
    private static string Residual(double value)
    {
        // Five characters with the sign trailing: -0.123 gives ".123-", 12.34 gives "12.3+", zero
        // gives ".000 ".
        if (!double.IsFinite(value)) return "  ---";
        var magnitude = Math.Abs(value);
        var format = magnitude < 1 ? ".000" : magnitude < 10 ? "0.00" : magnitude < 100 ? "0.0" : "0";
        return (magnitude.ToString(format, CultureInfo.InvariantCulture) + (value < 0 ? "-" : value > 0 ? "+" : " ")).PadLeft(5);
    }
    private static IEnumerable<string> Wrap(string text, int width)
    {
        foreach (var source in text.Replace("\r\n", "\n").Split('\n'))
        {
            var line = source.TrimEnd();
            while (line.Length > width)
            {
                // Breaks at the last space at or before index width; with no space past index 3
                // the line is cut at width, and continuations get a three-space indent.
                var breakAt = line.LastIndexOf(' ', width);
                if (breakAt < 4) breakAt = width;
                yield return line[..breakAt];
                line = "   " + line[breakAt..].TrimStart();
            }
            yield return line;
        }
    }
}
