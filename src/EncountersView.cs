/*
 * Shows the results of a close-approach calculation as a sortable grid with one row per body, and
 * lets the user set the time interval, influence threshold, distance unit, column widths and
 * column visibility. Results arrive as comma-separated text through LoadText, are checked and
 * stored in rows, and then Render writes them into the grid. When the loaded set has the same keys
 * as before, Render updates the existing rows in place. Toolbar actions do not calculate anything
 * themselves; they raise Requested or EphemerisRangeRequested for the host, which then calls
 * LoadText or Load. Export and clipboard helpers read the visible columns in on-screen order so
 * that headers and values stay aligned.
 */
using System.ComponentModel;
using System.Globalization;
using System.Runtime.InteropServices;
namespace FindOrbGui;
sealed class EncountersView : UserControl
{
    /// <summary>
    /// Kilometres in one astronomical unit. Speeds in AU/day become km/s by multiplying by this and
    /// dividing by 86400.
    /// </summary>
    const double KilometersPerAu = 1.495978707e8;
    readonly FlowLayoutPanel tools = new()
    {
        AutoSize = true,
        WrapContents = false,
        FlowDirection = FlowDirection.LeftToRight,
        BackColor = WorkbenchStyle.Panel,
        Margin = new(0),
        Padding = new(0)
    };
    /// <summary>
    /// Encounter body codes 0 to 10 index this array, and LoadText rejects any other code. Code 0
    /// is the Sun, whose influence cell is always shown as a dash.
    /// </summary>
    internal static readonly string[] Bodies = ["Sun", "Mercury", "Venus", "Earth", "Mars", "Jupiter", "Saturn", "Uranus", "Neptune", "Pluto", "Moon"];
    internal readonly AstronomicalDatePicker StartUtc = new() { BackColor = WorkbenchStyle.Panel };
    internal readonly AstronomicalDatePicker EndUtc = new() { BackColor = WorkbenchStyle.Panel };
    internal readonly Button RunButton = new();
    internal readonly Button EphemerisRangeButton = new() { BackColor = WorkbenchStyle.Panel, ForeColor = WorkbenchStyle.Text, FlatStyle = FlatStyle.Flat, Margin = ControlMetrics.Zero, TextAlign = ContentAlignment.MiddleCenter };
    readonly Button widthButton = new() { BackColor = WorkbenchStyle.Panel, ForeColor = WorkbenchStyle.Text, FlatStyle = FlatStyle.Flat, Margin = ControlMetrics.Zero, TextAlign = ContentAlignment.MiddleCenter };
    readonly Button columnsButton = new() { BackColor = WorkbenchStyle.Panel, ForeColor = WorkbenchStyle.Text, FlatStyle = FlatStyle.Flat, Margin = ControlMetrics.Zero, TextAlign = ContentAlignment.MiddleCenter };
    readonly CheckBox allWithinInfluence = new() { Appearance = Appearance.Button, BackColor = WorkbenchStyle.Panel, ForeColor = WorkbenchStyle.Text, FlatStyle = FlatStyle.Flat, Margin = ControlMetrics.Zero, AutoSize = true };
    readonly TextBox influence = new() { BackColor = WorkbenchStyle.Panel, ForeColor = WorkbenchStyle.Text, BorderStyle = BorderStyle.FixedSingle, Text = "1" };
    /// <summary>
    /// Set while AllWithinInfluence is being changed from code, so that FilterToggled neither
    /// clears the results nor requests a new calculation.
    /// </summary>
    bool configuringFilter;
    readonly Panel tableHost = new() { BackColor = WorkbenchStyle.Panel, AutoScroll = true };
    internal event Action<double>? InfluenceChanged;
    internal bool AllWithinInfluence
    {
        get => allWithinInfluence.Checked;
        set { configuringFilter = true; try { allWithinInfluence.Checked = value; } finally { configuringFilter = false; } }
    }
    /// <summary>
    /// Bad, non-finite or non-positive text reads as 1 %.
    /// </summary>
    internal double InfluencePercent { get { return double.TryParse(influence.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) && double.IsFinite(value) && value > 0 ? value : 1; } set => influence.Text = value.ToString("G6", CultureInfo.InvariantCulture); }
    internal event Action? Requested;
    internal event Action? EphemerisRangeRequested;
    readonly Label state = new() { BackColor = WorkbenchStyle.Control, ForeColor = WorkbenchStyle.MutedText, Dock = DockStyle.Bottom, Height = ControlMetrics.InfoBarHeight, AutoSize = false, Padding = new(8, 7, 8, 0) };
    internal readonly DataGridView Table = new() { AutoGenerateColumns = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None, Dock = DockStyle.None, ReadOnly = true, AllowUserToAddRows = false, AllowUserToResizeRows = false };
    readonly Button units = ControlMetrics.ActionButton();
    readonly UiContextMenu columnMenu = new();
    readonly UiToolTip tips = new() { AutoPopDelay = 12000 };
    /// <summary>
    /// Index of the distance unit in the order AU, km, miles, light-seconds. UnitsClick cycles it
    /// modulo 4, and DistanceUnits and CurrentUnit both read it.
    /// </summary>
    int unit;
    EncounterResult[] rows = [];
    /// <summary>
    /// Column widths saved before the last width optimisation. When this is non-null, the next
    /// OptimizeWidths call restores these widths instead of fitting again.
    /// </summary>
    int[]? previousWidths;
    /// <summary>
    /// The DPI that the current column widths were sized for. OnDpiChangedAfterParent uses it as
    /// the denominator when rescaling widths.
    /// </summary>
    int columnDpi;
    internal IReadOnlyList<EncounterResult> Results => rows;
    internal string CurrentSourcePath { get; private set; } = "";
    internal event Action? DataChanged;
    internal string CurrentUnit => new[] { "AU", "km", "miles", "light-seconds" }[unit];
    /// <summary>
    /// Takes the displayed cell strings of every row, limited to visible columns and ordered by
    /// DisplayIndex, so each row lines up with ExportHeaders.
    /// </summary>
    internal string[][] ExportRows() => [.. Table.Rows.Cast<DataGridViewRow>().Select(r => Table.Columns.Cast<DataGridViewColumn>().Where(c => c.Visible).OrderBy(c => c.DisplayIndex).Select(c => r.Cells[c.Index].Value?.ToString() ?? "").ToArray())];
    /// <summary>
    /// Builds typed values from each row's EncounterResult tag rather than from the display
    /// strings. Distances are in the current unit, speeds in km/s, and dates carry milliseconds.
    /// Values that are not finite become null. The values are then picked by column index in
    /// visible display order.
    /// </summary>
    internal object?[][] ExportDataRows() => Table.Rows.Cast<DataGridViewRow>().Select(row =>
    {
        var r = (EncounterResult)row.Tag!;
        var values = new object?[] { UiText.T(Bodies[r.Body]), ElementEpochPlan.Civil(r.JulianUtc).ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture), DistanceUnits(r.DistanceAu), r.SpeedAuDay * KilometersPerAu / 86400, r.Boundary, double.IsFinite(r.TimeSigmaDays) ? FormatSigmaTime(r.TimeSigmaDays) : null, FiniteOrNull(DistanceUnits(r.DistanceSigmaAu)), FiniteOrNull(r.SpeedSigmaAuDay * KilometersPerAu / 86400), FiniteOrNull(100 * r.InfluenceRatio) };
        return Table.Columns.Cast<DataGridViewColumn>().Where(c => c.Visible).OrderBy(c => c.DisplayIndex).Select(c => values[c.Index]).ToArray();
    }).ToArray();
    internal string[] ExportHeaders() => [.. Table.Columns.Cast<DataGridViewColumn>().Where(c => c.Visible).OrderBy(c => c.DisplayIndex).Select(c => c.HeaderText)];
    /// <summary>
    /// Joins the header line with the selected rows. Rows are sorted by grid index rather than by
    /// the order the user selected them, and cells are tab-separated in display order.
    /// </summary>
    internal string SelectedText => string.Join("\t", ExportHeaders()) + Environment.NewLine + string.Join(Environment.NewLine, Table.SelectedRows.Cast<DataGridViewRow>().OrderBy(r => r.Index).Select(r => string.Join("\t", Table.Columns.Cast<DataGridViewColumn>().Where(c => c.Visible).OrderBy(c => c.DisplayIndex).Select(c => r.Cells[c.Index].Value?.ToString() ?? ""))));
    internal string TextTable => string.Join("\t", ExportHeaders()) + Environment.NewLine + string.Join(Environment.NewLine, ExportRows().Select(r => string.Join("\t", r)));
    /// <summary>
    /// Forgets the source path and the results, and empties the grid. This also makes the next
    /// Render rebuild rows from scratch.
    /// </summary>
    internal void Clear() { CurrentSourcePath = ""; rows = []; Table.Rows.Clear(); ShowMessage("No encounters calculated for the selected object."); }
    protected override void OnDpiChangedAfterParent(EventArgs e)
    {
        base.OnDpiChangedAfterParent(e);
        int dpi = Math.Max(96, DisplayDpi.Of(this));
        // Rescales every column by the ratio of new to old DPI, with a floor of 20 pixels. For
        // example, 140 px at 96 DPI becomes 210 px at 144 DPI.
        foreach (DataGridViewColumn c in Table.Columns) c.Width = Math.Max(20, (int)Math.Round((double)c.Width * dpi / columnDpi));
        // Saved widths are scaled in the same way, so a later reset restores them at the current
        // scale.
        if (previousWidths is not null) previousWidths = previousWidths.Select(w => (int)Math.Round((double)w * dpi / columnDpi)).ToArray();
        columnDpi = dpi;
        LayoutParts();
    }
    void LayoutParts()
    {
        // Leaves 82 logical pixels free at the right edge of the toolbar row.
        tools.Width = Math.Max(20, Width - (int)Math.Round(82 * DisplayDpi.Of(this) / 96d));
        tableHost.SetBounds(0, tools.Bottom + 3, Width, Math.Max(1, Height - tools.Bottom - 3));
        // Makes the grid at least as wide as the host, or wider when the visible columns plus a
        // vertical scroll bar need more room. The auto-scrolling host then scrolls the grid
        // horizontally.
        int width = Math.Max(tableHost.ClientSize.Width, Table.Columns.Cast<DataGridViewColumn>().Where(c => c.Visible).Sum(c => c.Width) + SystemInformation.VerticalScrollBarWidth + 3);
        // Uses the host's AutoScrollPosition.X, which is zero or negative, so the current
        // horizontal scroll offset is kept. The height leaves room for the horizontal scroll bar.
        Table.SetBounds(tableHost.AutoScrollPosition.X, 0, width, Math.Max(1, tableHost.ClientSize.Height - SystemInformation.HorizontalScrollBarHeight));
    }
    internal void SetInterval(double first, double last) { StartUtc.JulianValue = first; EndUtc.JulianValue = last; }
    /// <summary>
    /// An empty text clears the status bar. Any other text is translated and prefixed with the
    /// local time.
    /// </summary>
    internal void ShowMessage(string text) => state.Text = text.Length == 0 ? "" : $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {UiText.T(text)}";
    internal void Load(string path) => LoadText(AtomicSessionFile.Read(path), path);
    internal void LoadText(string text, string path)
    {
        // Skips the header line and blank lines, and strips a trailing carriage return. Fields 0
        // to 4 must parse, and field 4 is true only for "1". Fields 5 to 8 are optional and become
        // NaN when missing, invalid or negative. Field 9, when present and equal to "1", sets the
        // last constructor flag.
        var parsed = text.Split('\n').Skip(1).Where(l => !string.IsNullOrWhiteSpace(l)).Select(line => line.TrimEnd('\r').Split(',')).Select(p => new EncounterResult(int.Parse(p[0], CultureInfo.InvariantCulture), double.Parse(p[1], CultureInfo.InvariantCulture), double.Parse(p[2], CultureInfo.InvariantCulture), double.Parse(p[3], CultureInfo.InvariantCulture), p[4] == "1", ParseNonNegative(p, 5), ParseNonNegative(p, 6), ParseNonNegative(p, 7), ParseNonNegative(p, 8), p.Length > 9 && p[9] == "1")).ToArray();
        // When the influence filter is off, the set must contain exactly 11 rows with 11 distinct
        // bodies. Every row needs a body from 0 to 10, finite non-negative distance and speed, and
        // a finite time. Otherwise nothing already shown is replaced.
        if (!AllWithinInfluence && (parsed.Length != 11 || parsed.Select(r => r.Body).Distinct().Count() != 11) || parsed.Any(r => r.Body is < 0 or > 10 || !double.IsFinite(r.DistanceAu) || r.DistanceAu < 0 || !double.IsFinite(r.JulianUtc) || !double.IsFinite(r.SpeedAuDay) || r.SpeedAuDay < 0)) throw new InvalidDataException("The encounter calculation did not return every requested target.");
        rows = parsed;
        CurrentSourcePath = path;
        // Rows still flagged as waiting for uncertainties drive the progress message. For example,
        // 3 pending out of 11 shows 8/11. When none are pending, the status is cleared.
        int pending = rows.Count(r => r.UncertaintyPending);
        ShowMessage(pending > 0 ? $"Nominal encounters ready · calculating uncertainties: {rows.Length - pending}/{rows.Length}" : "");
        Render();
        DataChanged?.Invoke();
    }
    internal static object? FiniteOrNull(double value) => double.IsFinite(value) ? value : null;
    void LanguageChanged()
    {
        string[] heads = ["Body", "Minimum UTC", "Distance", "Relative speed (km/s)", "Interval boundary", "1σ time (hh:mm:ss)", "1σ distance", "1σ speed (km/s)", "Influence (%)"];
        // Re-translates each header tip from the untranslated text kept in HeaderCell.Tag, because
        // ToolTipText itself already holds translated text.
        for (int i = 0; i < heads.Length; i++) { Table.Columns[i].HeaderText = UiText.T(heads[i]); Table.Columns[i].HeaderCell.ToolTipText = HoverText.Format(UiText.T(Table.Columns[i].HeaderCell.Tag as string)); }
        Render();
    }
    protected override void Dispose(bool disposing)
    {
        if (disposing) { UiText.Changed -= LanguageChanged; tips.Dispose(); columnMenu.Dispose(); }
        base.Dispose(disposing);
    }
    internal static string FormatSigmaTime(double days)
    {
        double seconds = days * 86400;
        if (!double.IsFinite(seconds) || seconds < 0) return "—";
        // Values between zero and half a second would round to 00:00:00, so they are shown as
        // "<00:00:01" instead.
        if (seconds > 0 && seconds < 0.5) return "<00:00:01";
        double s = Math.Round(seconds, MidpointRounding.AwayFromZero);
        // Rounds half away from zero and then splits the seconds into hours, minutes and seconds.
        // For example, 3725.4 s becomes 3725 s, shown as 01:02:05. Hours are not wrapped, so 100
        // hours prints as 100.
        return FormattableString.Invariant($"{Math.Floor(s / 3600):00}:{Math.Floor(s / 60) % 60:00}:{s % 60:00}");
    }
    void Render()
    {
        units.Text = UiText.T(CurrentUnit);
        // The distance and distance-sigma headers carry the current unit, which is why Render also
        // runs after a unit change.
        Table.Columns[2].HeaderText = UiText.T("Distance") + " (" + UiText.T(CurrentUnit) + ")";
        Table.Columns[6].HeaderText = UiText.T("1σ distance") + " (" + UiText.T(CurrentUnit) + ")";
        // Indexes the current grid rows by body and the exact bit pattern of the encounter time,
        // so only a bitwise-identical time matches.
        var existing = Table.Rows.Cast<DataGridViewRow>().Where(r => r.Tag is EncounterResult).ToDictionary(r => { var e = (EncounterResult)r.Tag!; return (e.Body, BitConverter.DoubleToInt64Bits(e.JulianUtc)); });
        // Rows are reused only when the new set has the same count and every key already exists.
        // This keeps the selection and row order, for example while uncertainties fill in.
        bool compatible = existing.Count == rows.Length && rows.All(r => existing.ContainsKey((r.Body, BitConverter.DoubleToInt64Bits(r.JulianUtc))));
        if (!compatible) { Table.Rows.Clear(); existing.Clear(); }
        string calculating = UiText.T("calculating…");
        foreach (var r in rows)
        {
            // The time-sigma cell shows the placeholder only for pending rows that are not
            // interval boundaries. A boundary row goes straight to FormatSigmaTime, where NaN
            // becomes a dash. The display time drops the milliseconds that export and tool tips
            // keep.
            var values = new object[] { UiText.T(Bodies[r.Body]), ElementEpochPlan.Civil(r.JulianUtc).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture), FormatDistance(r.DistanceAu), (r.SpeedAuDay * KilometersPerAu / 86400).ToString("F3", CultureInfo.InvariantCulture), UiText.T(r.Boundary ? "Yes" : "No"), (r.UncertaintyPending && !r.Boundary) ? calculating : FormatSigmaTime(r.TimeSigmaDays), r.UncertaintyPending ? calculating : FormatDistance(r.DistanceSigmaAu), r.UncertaintyPending ? calculating : double.IsFinite(r.SpeedSigmaAuDay) ? (r.SpeedSigmaAuDay * KilometersPerAu / 86400).ToString("F3", CultureInfo.InvariantCulture) : "—", r.Body == 0 ? "—" : (double.IsFinite(r.InfluenceRatio) ? (100 * r.InfluenceRatio).ToString("F1", CultureInfo.InvariantCulture) : "—") };
            DataGridViewRow row = compatible ? existing[(r.Body, BitConverter.DoubleToInt64Bits(r.JulianUtc))] : Table.Rows[Table.Rows.Add()];
            row.Tag = r;
            for (int i = 0; i < values.Length; i++) row.Cells[i].Value = values[i];
        }
        var sorted = Table.SortedColumn;
        // The active sort is applied again only after an in-place update, so changed values move
        // into order. A rebuilt table keeps the order it was loaded in.
        if (sorted is not null && compatible) Table.Sort(sorted, Table.SortOrder == SortOrder.Descending ? ListSortDirection.Descending : ListSortDirection.Ascending);
    }
    /// <summary>
    /// Miles are kilometres divided by 1.609344. The last case converts to light-seconds at about
    /// 499 light-seconds per AU.
    /// </summary>
    double DistanceUnits(double value) => unit switch { 0 => value, 1 => value * KilometersPerAu, 2 => value * KilometersPerAu / 1.609344, _ => value * 499.004783836 };
    string FormatDistance(double value)
    {
        if (!double.IsFinite(value)) return "—";
        double converted = DistanceUnits(value);
        // Zero, negative and large values print directly: AU with four decimals, other units with
        // none. A positive value that would round to zero prints as a "less than" marker instead.
        // For example, 0.00003 AU shows "<0.0001" in AU, and about 4488 km shows "4488".
        if (converted <= 0 || converted >= (unit == 0 ? .00005 : .5)) return converted.ToString(unit == 0 ? "F4" : "F0", CultureInfo.InvariantCulture);
        return unit == 0 ? "<0.0001" : "<1";
    }
    internal void OptimizeWidths()
    {
        // Second press of the width button: restores the saved widths and clears them, so the next
        // press optimises again.
        if (previousWidths is not null) { for (int i = 0; i < previousWidths.Length; i++) Table.Columns[i].Width = previousWidths[i]; previousWidths = null; LayoutParts(); return; }
        previousWidths = Table.Columns.Cast<DataGridViewColumn>().Select(c => c.Width).ToArray();
        foreach (DataGridViewColumn c in Table.Columns)
        {
            // Widest cell text plus 14 pixels of padding, or 20 when the grid has no rows.
            int content = Table.Rows.Cast<DataGridViewRow>().Select(row => row.Cells[c.Index].Value?.ToString() ?? "").Select(x => TextRenderer.MeasureText(x, Table.Font).Width + 14).DefaultIfEmpty(20).Max();
            // Headers are measured by their longest word plus 24 pixels, because the auto-sized
            // header row lets them wrap at spaces.
            int header = c.HeaderText.Split(' ').Select(x => TextRenderer.MeasureText(x, Table.Font).Width + 24).DefaultIfEmpty(20).Max();
            c.Width = Math.Max(content, header);
        }
        LayoutParts();
        foreach (DataGridViewColumn c in Table.Columns) c.MinimumWidth = 20;
    }
    internal bool HasWidthReset => previousWidths is not null;
    private void FilterToggled(object? sender, EventArgs e)
        {
            // Changes made by the user invalidate the shown results and ask the host to
            // recalculate. Changes made from code through AllWithinInfluence are ignored.
            if (!configuringFilter) { Clear(); Requested?.Invoke(); }
        }
    private void InfluenceTextChanged(object? sender, EventArgs e)
        {
            // Invalid or incomplete input is left as typed so editing can continue; listeners are
            // only notified once the text is a valid threshold.
            if (!double.TryParse(influence.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) || !double.IsFinite(value) || value <= 0)
            { ShowMessage("Enter a positive gravitational influence threshold in percent."); return; }
            InfluenceChanged?.Invoke(InfluencePercent);
            // A new threshold only triggers recalculation when the influence filter is on.
            if (AllWithinInfluence) Requested?.Invoke();
        }
    private void WidthButtonClick(object? sender, EventArgs e) => OptimizeWidths();
    private void ColumnsButtonClick(object? sender, EventArgs e) => columnMenu.Show(columnsButton, 0, columnsButton.Height);
    private void ColumnLayoutChanged(object? sender, DataGridViewColumnEventArgs e) => LayoutParts();
    private void ColumnMenuOpening(object? sender, CancelEventArgs e)
        {
            // Menu items were added in column order, so index i matches column i. The item ticks
            // are refreshed from the current visibility before the menu shows.
            for (int i = 0; i < Table.Columns.Count; i++) ((ToolStripMenuItem)columnMenu.Items[i]).Checked = Table.Columns[i].Visible;
        }
    private void TableSortCompare(object? sender, DataGridViewSortCompareEventArgs e)
        {
            var first = (EncounterResult)Table.Rows[e.RowIndex1].Tag!;
            var second = (EncounterResult)Table.Rows[e.RowIndex2].Tag!;
            // The Body column uses the grid's default comparison of the translated names. Every
            // other column compares the underlying numbers rather than the formatted text, and
            // double comparison puts NaN before all numbers.
            if (e.Column.Index > 0) { e.SortResult = e.Column.Index switch { 1 => first.JulianUtc.CompareTo(second.JulianUtc), 2 => first.DistanceAu.CompareTo(second.DistanceAu), 3 => first.SpeedAuDay.CompareTo(second.SpeedAuDay), 4 => first.Boundary.CompareTo(second.Boundary), 5 => first.TimeSigmaDays.CompareTo(second.TimeSigmaDays), 6 => first.DistanceSigmaAu.CompareTo(second.DistanceSigmaAu), 7 => first.SpeedSigmaAuDay.CompareTo(second.SpeedSigmaAuDay), _ => first.InfluenceRatio.CompareTo(second.InfluenceRatio) }; e.Handled = true; }
        }
    private void TableToolTipNeeded(object? sender, DataGridViewCellToolTipTextNeededEventArgs e)
        {
            // Shows full-precision values in AU and km, whatever the selected unit is.
            if (e.RowIndex >= 0 && Table.Rows[e.RowIndex].Tag is EncounterResult r)
                e.ToolTipText = HoverText.Format($"{UiText.T(Bodies[r.Body])}\n{ElementEpochPlan.Civil(r.JulianUtc):yyyy-MM-dd HH:mm:ss.fff} UTC\n{r.DistanceAu:R} AU\n{r.DistanceAu * KilometersPerAu:R} km\nFormal linear 1σ distance: {r.DistanceSigmaAu:G12} AU\nFormal linear 1σ time: {r.TimeSigmaDays * 86400:G12} s\nFormal linear 1σ speed: {r.SpeedSigmaAuDay * KilometersPerAu / 86400:G12} km/s\nInfluence: {100 * r.InfluenceRatio:G12}%\nNaN / dash means unavailable. No time uncertainty is assigned to an interval boundary. Large formal errors may be nonlinear and are not guaranteed confidence bounds.");
        }
    private void TableCellMouseDown(object? sender, DataGridViewCellMouseEventArgs e)
        {
            // Right-clicking a row outside the current selection makes that row the only
            // selection. Right-clicking inside an existing selection keeps it.
            if (e.Button == MouseButtons.Right && e.RowIndex >= 0 && !Table.Rows[e.RowIndex].Selected) { Table.ClearSelection(); Table.Rows[e.RowIndex].Selected = true; }
        }
    /// <summary>
    /// Cycles AU, km, miles, light-seconds and back to AU, then redraws so headers and cells use
    /// the new unit.
    /// </summary>
    private void UnitsClick(object? sender, EventArgs e) { unit = (unit + 1) % 4; Render(); }
    private void RunClick(object? sender, EventArgs e) { Requested?.Invoke(); }
    private void EphemerisRangeClick(object? sender, EventArgs e) => EphemerisRangeRequested?.Invoke();
    private void ViewResized(object? sender, EventArgs e) => LayoutParts();
    private void HostResized(object? sender, EventArgs e) => LayoutParts();
    /// <summary>
    /// Returns NaN rather than throwing when the field is absent, unparseable, infinite or
    /// negative.
    /// </summary>
    internal static double ParseNonNegative(string[] p, int index) => p.Length > index && double.TryParse(p[index], NumberStyles.Float, CultureInfo.InvariantCulture, out double v) && double.IsFinite(v) && v >= 0 ? v : double.NaN;
    internal EncountersView()
    {
        BackColor = WorkbenchStyle.Panel;
        widthButton.Click += WidthButtonClick;
        columnsButton.Click += ColumnsButtonClick;
        Table.CellToolTipTextNeeded += TableToolTipNeeded;
        Table.CellMouseDown += TableCellMouseDown;
        widthButton.Width = ControlMetrics.Dpi(82, this);
        columnsButton.Width = ControlMetrics.Dpi(82, this);
        Table.ColumnDisplayIndexChanged += ColumnLayoutChanged;
        Table.DefaultCellStyle.Font = new("Consolas", 9F);
        Table.ColumnHeadersDefaultCellStyle.Font = Table.DefaultCellStyle.Font;
        Table.BackgroundColor = WorkbenchStyle.Panel;
        Table.DefaultCellStyle.BackColor = WorkbenchStyle.Panel;
        Table.DefaultCellStyle.ForeColor = WorkbenchStyle.Text;
        Table.DefaultCellStyle.SelectionBackColor = WorkbenchStyle.AccentBlue;
        Table.DefaultCellStyle.SelectionForeColor = WorkbenchStyle.Text;
        string[] headers = ["Body", "Minimum UTC", "Distance", "Relative speed (km/s)", "Interval boundary", "1σ time (hh:mm:ss)", "1σ distance", "1σ speed (km/s)", "Influence (%)"];
        string[] headerTips = [HoverText.Selection, HoverText.EncountersStart, HoverText.EncounterColumn("Distance"), HoverText.EncounterColumn("Relative speed (km/s)"), HoverText.EncounterColumn("Interval boundary"), HoverText.EncounterColumn("1σ time (hh:mm:ss)"), HoverText.EncounterColumn("1σ distance"), HoverText.EncounterColumn("1σ speed (km/s)"), HoverText.EncounterColumn("Influence (%)")];
        for (int i = 0; i < headers.Length; i++)
        {
            var column = new DataGridViewTextBoxColumn { Name = headers[i], HeaderText = headers[i], Width = 140 };
            // Keeps the untranslated tip in the header Tag so LanguageChanged can translate it
            // again later.
            column.HeaderCell.Tag = headerTips[i]; column.HeaderCell.ToolTipText = headerTips[i]; Table.Columns.Add(column);
        }
        Table.SortCompare += TableSortCompare;
        Table.ColumnCount = headers.Length;
        for (int i = 0; i < headers.Length; i++)
        {
            var item = new ToolStripMenuItem(headers[i]) { CheckOnClick = true, Checked = true };
            // Each item captures its own column. Toggling the item changes that column's
            // visibility and relays out the grid so the scrollable width follows.
            var column = Table.Columns[i]; item.CheckedChanged += (_, _) => { column.Visible = item.Checked; LayoutParts(); }; columnMenu.Items.Add(item);
        }
        columnMenu.Opening += ColumnMenuOpening;
        units.Width = ControlMetrics.Dpi(110, this);
        units.Click += UnitsClick;
        // Set through the property so that FilterToggled does nothing during construction.
        AllWithinInfluence = true;
        influence.Width = ControlMetrics.Dpi(56, this);
        influence.TextChanged += InfluenceTextChanged;
        allWithinInfluence.CheckedChanged += FilterToggled;
        tips.SetToolTip(StartUtc, HoverText.EncounterInput("start UTC"));
        tips.SetToolTip(EndUtc, HoverText.EncounterInput("end UTC"));
        widthButton.Text = UiText.F("{0} widths", UiText.T("Reset") + "/" + UiText.T("Optimize")); columnsButton.Text = UiText.T("Columns"); allWithinInfluence.Text = UiText.T("Force all influences");
        widthButton.AccessibleName = HoverText.EncReset; widthButton.AccessibleDescription = HoverText.EncReset; columnsButton.AccessibleName = HoverText.EncColumns; columnsButton.AccessibleDescription = HoverText.EncColumns; allWithinInfluence.AccessibleName = HoverText.EncForce; allWithinInfluence.AccessibleDescription = HoverText.EncForce; influence.AccessibleName = HoverText.EncInfluence; influence.AccessibleDescription = HoverText.EncInfluence;
        Label startLabel = ControlMetrics.Label($"{UiText.T("Start UTC")}:"), endLabel = ControlMetrics.Label($"{UiText.T("End UTC")}:");
        RunButton.FlatStyle = FlatStyle.Flat; RunButton.Text = "Calculate"; EphemerisRangeButton.Text = "Ephemeris range";
        RunButton.Width = ControlMetrics.Dpi(130, this); EphemerisRangeButton.Width = ControlMetrics.Dpi(94, this);
        RunButton.Click += new(RunClick);
        EphemerisRangeButton.Click += new(EphemerisRangeClick);
        RunButton.AccessibleName = HoverText.EncCalculate; RunButton.AccessibleDescription = HoverText.EncCalculate;
        EphemerisRangeButton.AccessibleName = HoverText.EncRange; EphemerisRangeButton.AccessibleDescription = HoverText.EncRange;
        tips.SetToolTip(RunButton, HoverText.EncCalculate);
        tips.SetToolTip(EphemerisRangeButton, HoverText.EncRange);

        // Gives the host the grid's initial width before the grid is added as its only child.
        tableHost.Width = Table.Width;
        tableHost.Controls.Add(Table);
        Controls.AddRange([state, tableHost, tools]);
        StartUtc.Width = ControlMetrics.Dpi(175, this);
        EndUtc.Width = ControlMetrics.Dpi(175, this);
        ControlMetrics.Row(tools, startLabel, 5, StartUtc, 0, endLabel, 5, EndUtc, 0, RunButton, 0, EphemerisRangeButton, 0, widthButton, 0, columnsButton, 0, allWithinInfluence, 0, ControlMetrics.Label("Influence %"), 3, influence, 5, units);
        // Widens the button to fit its text plus 24 logical pixels, with 94 logical pixels as the
        // minimum.
        EphemerisRangeButton.Width = Math.Max(ControlMetrics.Dpi(94, this), TextRenderer.MeasureText(EphemerisRangeButton.Text, EphemerisRangeButton.Font).Width + ControlMetrics.Dpi(24, this));
        UiText.Changed += LanguageChanged;
        // Applies the current language immediately, because the subscription only reacts to later
        // changes.
        LanguageChanged();
        Resize += ViewResized;
        // Hides the influence column by default; users can show it again from the Columns menu.
        Table.Columns[^1].Visible = false;
        Table.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
        Table.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        Table.ColumnWidthChanged += new(ColumnLayoutChanged);
        tableHost.Resize += new(HostResized);
        // Records the starting DPI as the baseline for the first rescale.
        columnDpi = DisplayDpi.Of(this);
        LayoutParts();
    }

}
