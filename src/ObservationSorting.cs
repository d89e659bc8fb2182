/*
 * Turns JSON residual rows into ObservationRow values, lays out a fixed-width table of OBS80 text
 * fields plus optional residual columns, and orders rows by a chosen column. FromJson derives the
 * per-row timing offsets, position angle and total residual, and Format renders them for display.
 * Columns gives each column a start offset, a width and a sort key, and the same key list drives
 * both Header and Order. Header marks the column whose sort key matches the selected one, and
 * Order reads the row value for that key.
 */
using System.Globalization;
using System.Text.Json;

namespace FindOrbGui;

/// <summary>One current residual row, parsed from a JSON residual row.</summary>
internal sealed record ObservationRow(string Obs80, bool Included, double Ra, double Dec, double Total, double? DeltaTimeRa, double? DeltaTimeDec, double? DeltaTimeTotal, double? PositionAngle, string Station, string Date)
{
    /// <summary>
    /// A missing or non-numeric property becomes NaN, so later finiteness checks treat it like a
    /// suppressed residual.
    /// </summary>
    private static double Number(JsonElement item, string name) => item.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number ? value.GetDouble() : double.NaN;
    public static ObservationRow FromJson(JsonElement item)
    {
        double residualRa = Number(item, "dRA"), residualDec = Number(item, "dDec");
        double motionRa = Number(item, "RAMotion"), motionDec = Number(item, "decMotion");
        double residualTime = Number(item, "dTime");
        // Residuals are suppressed when no prediction is available for the row.
        if (item.TryGetProperty("prediction_available", out var predictionAvailable) && predictionAvailable.ValueKind == JsonValueKind.False)
            residualRa = residualDec = motionRa = motionDec = residualTime = double.NaN;
        // Divides the residual by the motion and multiplies by 60, so a residual of 2 with motion
        // 30 gives 4. The result is null when either input is not finite or the motion is too
        // small to divide by.
        static double? ComponentTime(double residual, double motion) =>
            double.IsFinite(residual) && double.IsFinite(motion) && Math.Abs(motion) > 1e-12 ? residual * 60 / motion : null;
        // The angle is atan2(RA, Dec), so it is measured from the Dec axis, and it is shifted into
        // [0, 360). For RA −1 and Dec 0 the raw angle is −90, and (−90 + 360) % 360 gives 270. A
        // zero residual has no direction, so it gives null.
        double? position = double.IsFinite(residualRa) && double.IsFinite(residualDec) && (residualRa != 0 || residualDec != 0)
            ? (Math.Atan2(residualRa, residualDec) * 180 / Math.PI + 360) % 360 : null;
        // The total residual is not guarded, so a NaN component makes it NaN, and it shows as "—".
        // Absent string fields become empty strings.
        return new(item.TryGetProperty("OBS80", out var obs80) ? obs80.GetString() ?? "" : "",
            item.TryGetProperty("incl", out var included) && included.GetInt32() != 0, residualRa, residualDec,
            Math.Sqrt(residualRa * residualRa + residualDec * residualDec), ComponentTime(residualRa, motionRa), ComponentTime(residualDec, motionDec),
            double.IsFinite(residualTime) ? residualTime : null, position,
            item.TryGetProperty("obscode", out var station) ? station.GetString() ?? "" : "",
            item.TryGetProperty("iso date", out var date) ? date.GetString() ?? "" : "");
    }
    /// <summary>Display format only; sort/calculation values remain full IEEE values. Extreme values use
    /// a scientific fallback format.</summary>
    public static string Format(double? value, string unit)
    {
        // Null, NaN and infinities all render as a dash.
        if (!value.HasValue || !double.IsFinite(value.Value)) return "—";
        double a = Math.Abs(value.Value);
        // The number of decimals shrinks as the magnitude grows, which keeps the displayed width
        // roughly constant. For example, 0.05 gets 5 decimals ("0.05000"). A value of −1 selects
        // scientific notation, used for nonzero values below 1e-4 and for values of 1e6 or more,
        // so 1e-5 shows as "1.000E-5". Exact zero shows as "0.000000".
        int decimals = a < 1e-4 ? (a > 0 ? -1 : 6) : a < .01 ? 6 : a < .1 ? 5 : a < 1 ? 4 : a < 10 ? 3 : a < 100 ? 2 : a < 1000 ? 1 : a < 1e6 ? 0 : -1;
        var text = decimals < 0 ? "0.000E+0" : "F" + decimals;
        return value.Value.ToString(text, CultureInfo.InvariantCulture) + unit;
    }
}

/// <summary>Fixed-width OBS80 field rectangle shared by the sticky header and rows.</summary>
internal sealed record ObservationColumn(int Start, int Length, int Sort, string Label, string Help);

/// <summary>All displayed observation orderings. Included status remains authoritative and sorting is
/// stable with original observation order as the final tie-breaker.</summary>
internal static class ObservationSorting
{
    /// <summary>
    /// visible must hold at least seven flags, one for each residual label, in label order.
    /// </summary>
    internal static ObservationColumn[] Columns(bool full, IReadOnlyList<bool> visible, UnitMode mode)
    {
        List<ObservationColumn> columns = full
            ? [new(0, 1, 17, "✓", "Included/excluded observation status. Sorting never changes this status."),
               new(1, 5, 7, "No.", "Object permanent number, OBS80 columns 1–5."),
               new(6, 7, 19, "Desig.", "Packed provisional designation, OBS80 columns 6–12."),
               new(13, 3, 8, "DNN", "Discovery flag and two observation notes, OBS80 columns 13–15."),
               new(16, 17, 9, "Date (UTC)", "Observation UTC date, including its fractional day."),
               new(33, 12, 10, "Observed RA", "Observed right ascension, hours/minutes/seconds."),
               new(45, 12, 11, "Observed Dec", "Observed declination, signed degrees/minutes/seconds."),
               new(57, 9, 18, "Reserved", "Reserved/source fields, OBS80 columns 57–65."),
               new(66, 5, 12, "Mag", "Reported magnitude. Missing values sort last."),
               new(71, 1, 13, "B", "Photometric band, OBS80 column 71."),
               new(72, 1, 14, "C", "Astrometric reference catalogue, OBS80 column 72."),
               new(73, 5, 15, "Ref", "Publication/reference identifier, OBS80 columns 73–77."),
               new(78, 3, 16, "Stn", "MPC observatory code, OBS80 columns 78–80.")]
            : [new(0, 1, 17, "✓", "Included/excluded observation status. Sorting never changes this status."),
               new(1, 17, 9, "Date (UTC)", "Observation UTC date, including its fractional day."),
               new(20, 3, 16, "Stn", "MPC observatory code."),
               new(25, 12, 10, "Observed RA", "Observed right ascension, hours/minutes/seconds."),
               new(38, 12, 11, "Observed Dec", "Observed declination, signed degrees/minutes/seconds.")];
        string[] labels = { "res. RA", "res. Dec", "res. total", "Δt RA", "Δt Dec", "Δt total", "PA" };
        // Each residual column starts one character after position, which leaves a separating
        // space. In the full layout with automatic units, the first visible residual column spans
        // 82–92 and the next one starts at 94.
        int position = full ? 81 : 50;
        for (int i = 0; i < labels.Length; i++)
            if (visible[i])
            {
                // The position-angle column is always 8 wide, while the other residual columns
                // widen from 11 to 15 when the unit mode is not Automatic.
                int width = i == 6 ? 8 : mode == UnitMode.Automatic ? 11 : 15;
                // Residual columns use their label index (0–6) as the sort key, which matches the
                // numeric cases in Order.
                columns.Add(new(position + 1, width, i, labels[i], "Click to sort ascending; click again for descending. Values keep their units and full internal precision."));
                position += width + 1;
            }
        return columns.ToArray();
    }
    internal static string Header(bool full, IReadOnlyList<bool> visible, UnitMode mode, int selected = -1, bool descending = false)
    {
        var columns = Columns(full, visible, mode);
        // The row is as wide as the furthest column end, and any gaps between columns stay blank.
        var row = Enumerable.Repeat(' ', columns.Max(f => f.Start + f.Length)).ToArray();
        foreach (var c in columns)
        {
            string label = UiText.T(c.Label);
            // The sort arrow takes the last cell when the label fills the column. With a width of
            // 5, "Mag" becomes "Mag↑". One-character columns never show an arrow.
            if (c.Sort == selected && c.Length > 1)
                label = label[..Math.Min(label.Length, c.Length - 1)] + (descending ? "↓" : "↑");
            for (int i = 0; i < Math.Min(label.Length, c.Length); i++)
                row[c.Start + i] = label[i];
        }
        return new(row);
    }
    /// <summary>
    /// Gives an empty string when the OBS80 text is too short, so a truncated line yields empty
    /// text keys and null numeric keys.
    /// </summary>
    private static string Raw(ObservationRow row, int start, int length) => row.Obs80.Length < start + length ? "" : row.Obs80.Substring(start, length).Trim();
    private static double? Sexagesimal(string value)
    {
        var p = value.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Exactly three space-separated numeric parts are required, otherwise the value is null
        // and the row sorts with the missing values.
        if (p.Length != 3 || p.Any(s => !double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out _))) return null;
        var v = p.Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
        // The sign comes from the leading '-' of the text rather than from the first number, so
        // "-00 30 00" still gives −0.5. Likewise "-12 30 00" gives −(12 + 0.5) = −12.5.
        return (value.TrimStart().StartsWith('-') ? -1 : 1) * (Math.Abs(v[0]) + v[1] / 60 + v[2] / 3600);
    }
    internal static IEnumerable<ObservationRow> Order(IEnumerable<ObservationRow> rows, int field, bool descending)
    {
        // A negative field leaves the input order untouched.
        if (field < 0) return rows;
        double? Number(ObservationRow row) => field switch
        {
            0 => row.Ra,
            1 => row.Dec,
            2 => row.Total,
            3 => row.DeltaTimeRa,
            4 => row.DeltaTimeDec,
            5 => row.DeltaTimeTotal,
            6 => row.PositionAngle,
            10 => Sexagesimal(Raw(row, 32, 12)),
            11 => Sexagesimal(Raw(row, 44, 12)),
            12 => double.TryParse(Raw(row, 65, 5), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : null,
            _ => null
        };
        // For field 17 included rows map to "0", so an ascending sort lists included rows first.
        string Text(ObservationRow row) => field switch
        {
            7 => Raw(row, 0, 5),
            8 => Raw(row, 12, 3),
            9 => row.Date,
            13 => Raw(row, 70, 1),
            14 => Raw(row, 71, 1),
            15 => Raw(row, 72, 5),
            16 => row.Station,
            17 => row.Included ? "0" : "1",
            18 => Raw(row, 56, 9),
            19 => Raw(row, 5, 7),
            _ => ""
        };
        int Compare(ObservationRow a, ObservationRow b)
        {
            int c;
            if (field is >= 0 and <= 6 or >= 10 and <= 12)
            {
                var x = Number(a); var y = Number(b);
                bool xFinite = x is { } xValue && double.IsFinite(xValue), yFinite = y is { } yValue && double.IsFinite(yValue);
                // Finite values always precede missing or non-finite ones. This return bypasses
                // the descending negation, so missing values stay last in both directions.
                if (xFinite != yFinite) return xFinite ? -1 : 1;
                // Two missing values compare equal, so their relative order falls to the stable
                // sort.
                c = xFinite ? x!.Value.CompareTo(y) : 0;
            }
            else c = StringComparer.Ordinal.Compare(Text(a), Text(b));
            // Descending order is the negated comparison rather than a reversed list, so equal
            // keys keep their input order in both directions.
            return descending ? -c : c;
        }
        // OrderBy is a stable sort, so the incoming order is the final tie-breaker.
        return rows.OrderBy(row => row, Comparer<ObservationRow>.Create(Compare));
    }
}
