using System.Globalization;
using System.Text;

namespace FindOrbGui;

/// <summary>
/// One text line per observation, laid out on the columns of <see cref="ObservationSorting.Columns"/>,
/// so the sticky header, its hit testing and the rows always agree. Residual numbers use
/// <see cref="ObservationRow.Format"/>; after <see cref="SetFixedPrecision"/> every residual column
/// keeps the decimals of its largest value, so all lines of one listing have the same widths.
/// </summary>
internal static class ResidualLineFormat
{
    /// <summary>Number formats per residual column (fields 0–6), fixed for one unit mode.</summary>
    private sealed record Precision(UnitMode Mode, string?[] Formats);
    private static Precision? fixedPrecision;

    internal static string Header(IReadOnlyList<bool> visible, bool full, UnitMode mode) =>
        ObservationSorting.Header(full, visible, mode);

    internal static string Observation(ObservationRow row, IReadOnlyList<bool> visible, bool full, UnitMode mode)
    {
        var line = new StringBuilder(120);
        foreach (var column in ObservationSorting.Columns(full, visible, mode))
        {
            // A value wider than its column pushes the rest of the line right, keeping one space as
            // separator, instead of being cut.
            if (line.Length < column.Start) line.Append(' ', column.Start - line.Length);
            else if (line.Length > column.Start) line.Append(' ');
            line.Append(column.Sort switch
            {
                17 => row.Included ? " " : "x",
                >= 0 and <= 6 => Residual(row, column.Sort, mode).PadLeft(column.Length),
                _ => Text(row, column, full).PadRight(column.Length)
            });
        }
        return line.ToString().TrimEnd();
    }

    /// <summary>
    /// Fixes the decimals of each residual column from the largest finite value of the whole set,
    /// in the units the lines show in this mode; the pattern is the one ObservationRow.Format
    /// chooses for that value.
    /// </summary>
    internal static void SetFixedPrecision(IEnumerable<ObservationRow> rows, UnitMode mode)
    {
        var formats = new string?[7];
        var all = rows.ToArray();
        for (int field = 0; field < formats.Length; field++)
        {
            double largest = -1;
            foreach (var row in all)
                if (Value(row, field) is { } value && double.IsFinite(value))
                    largest = Math.Max(largest, Math.Abs(Scale(value, field, mode).Value));
            formats[field] = largest < 0 ? null : Pattern(largest);
        }
        fixedPrecision = new(mode, formats);
    }

    /// <summary>An angle given in arcseconds, in the unit of <paramref name="mode"/>. With
    /// <paramref name="fixedPrecision"/> it uses the decimals fixed for the total residual column.</summary>
    internal static string Angle(double arcseconds, bool fixedPrecision = true, UnitMode mode = UnitMode.Automatic) =>
        Number(arcseconds, 2, mode, fixedPrecision);

    private static string Residual(ObservationRow row, int field, UnitMode mode) =>
        Value(row, field) is { } value ? Number(value, field, mode, true) : "—";

    private static string Number(double value, int field, UnitMode mode, bool useFixed)
    {
        if (!double.IsFinite(value)) return "—";
        var (scaled, unit) = Scale(value, field, mode);
        return useFixed && fixedPrecision is { } precision && precision.Mode == mode && precision.Formats[field] is { } format
            ? scaled.ToString(format, CultureInfo.InvariantCulture) + unit
            : ObservationRow.Format(scaled, unit);
    }

    private static double? Value(ObservationRow row, int field) => field switch
    {
        0 => row.Ra,
        1 => row.Dec,
        2 => row.Total,
        3 => row.DeltaTimeRa,
        4 => row.DeltaTimeDec,
        5 => row.DeltaTimeTotal,
        _ => row.PositionAngle
    };

    /// <summary>
    /// Residuals 0–2 are arcseconds, 3–5 seconds of time and 6 a position angle in degrees. Automatic
    /// chooses per value: below 60 the base unit, below 3600 minutes, else degrees or hours.
    /// </summary>
    private static (double Value, string Unit) Scale(double value, int field, UnitMode mode)
    {
        if (field == 6) return (value, "°");
        bool angular = field <= 2;
        double size = Math.Abs(value);
        int step = mode switch
        {
            UnitMode.ArcsecondsSeconds => 0,
            UnitMode.ArcminutesMinutes => 1,
            UnitMode.DegreesHours => 2,
            _ => size < 60 ? 0 : size < 3600 ? 1 : 2
        };
        return step switch
        {
            0 => (value, angular ? "\"" : "s"),
            1 => (value / 60, angular ? "'" : "m"),
            _ => (value / 3600, angular ? "°" : "h")
        };
    }

    /// <summary>The numeric pattern ObservationRow.Format uses for this magnitude.</summary>
    private static string Pattern(double magnitude)
    {
        string sample = ObservationRow.Format(magnitude, "");
        if (sample.Contains('E')) return "0.000E+0";
        int point = sample.IndexOf('.');
        return "F" + (point < 0 ? 0 : sample.Length - point - 1);
    }

    /// <summary>
    /// The full layout shows OBS80 unchanged in columns 1–80. The compact layout shows the OBS80
    /// date (columns 16–32), the station, and the observed RA (33–44) and Dec (45–56).
    /// </summary>
    private static string Text(ObservationRow row, ObservationColumn column, bool full) => full
        ? Slice(row.Obs80, column.Start - 1, column.Length)
        : column.Sort switch
        {
            9 => Slice(row.Obs80, 15, 17),
            16 => row.Station,
            10 => Slice(row.Obs80, 32, 12),
            11 => Slice(row.Obs80, 44, 12),
            _ => ""
        };

    private static string Slice(string text, int start, int length) =>
        start >= text.Length ? "" : text.Substring(start, Math.Min(length, text.Length - start));
}
