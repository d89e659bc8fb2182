/*
 * Shows an astronomical date as editable text beside a drop-down button, and keeps the last
 * accepted value separately from what the user is typing. Typed text is parsed only on commit: on
 * Enter, on validation, before the selector opens, or when JulianValue is read. ValueChanged is
 * raised only when the stored Julian value actually changes. The refreshing and dirty flags tell
 * programmatic text updates apart from user edits. The static Choose method builds the modal
 * selector, with year and month spinners, a six-week day grid and optional clock spinners.
 */
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace FindOrbGui;

/// <summary>
/// Editable astronomical date/time control. The arrow opens a calendar and clock in a
/// small modal form; every confirmed selection raises the normal value-changed event.
/// </summary>
internal sealed class AstronomicalDatePicker : UserControl
{
    /// <summary>
    /// These bounds drive the setter's range check, and also decide which grid cells and which OK
    /// state the selector enables.
    /// </summary>
    private const double MinJulian = AstronomicalDate.MinimumJulian;
    private const double MaxJulian = AstronomicalDate.MaximumJulian;
    private readonly TextBox entry = new() { Dock = DockStyle.Fill };
    private readonly Button open = new() { Text = "▾", Dock = DockStyle.Right, Width = 25, TabStop = false };
    private readonly UiToolTip help = new();
    /// <summary>
    /// The stored value is authoritative; the text box only shows a rendering of it until a
    /// successful commit replaces it.
    /// </summary>
    private AstronomicalDate value = AstronomicalDate.FromDateTime(DateTime.UtcNow);
    /// <summary>
    /// This is true only while RefreshText writes the box, so that its own TextChanged does not
    /// mark the text as a user edit.
    /// </summary>
    private bool refreshing;
    /// <summary>
    /// This is set by user typing; TryCommit parses only while it is true.
    /// </summary>
    private bool dirty;
    private string fieldHelp = "";
    private const string BaseExplanation =
        "Editable astronomical date in the proleptic Gregorian calendar, with astronomical year numbering: year 0 means 1 BCE, year −1 means 2 BCE. Examples: 1550-01-01,0001-01-01,−0100-07-01 (use a normal minus sign when typing). The arrow opens a date/clock selector. Available calculations still depend on the actual JPL file's coverage; this control does not extrapolate missing data. The adjacent label states UTC, TT or local time.";
    /// <summary>
    /// Whether this format contains "yyyy" and "HH" decides how typed text is parsed, how wide the
    /// button is and whether the selector shows a clock.
    /// </summary>
    private string customFormat = "yyyy-MM-dd";
    public string CustomFormat
    {
        get => customFormat;
        set { customFormat = value; RefreshText(); }
    }
    public DateTimePickerFormat Format { get; set; } = DateTimePickerFormat.Custom;
    public DateTime MinDate { get; set; } = DateTime.MinValue;
    public DateTime MaxDate { get; set; } = DateTime.MaxValue;
    public bool ShowUpDown { get; set; }
    /// <summary>
    /// The getter returns the stored value without committing pending typing, unlike JulianValue.
    /// The setter passes through the JulianValue range check.
    /// </summary>
    public DateTime Value
    {
        get => value.ToDateTime();
        set => JulianValue = ElementEpochPlan.Julian(value);
    }
    /// <summary>
    /// This reads the last accepted value without parsing the box, so invalid typing cannot make it
    /// throw.
    /// </summary>
    internal double SavedJulianValue => value.Julian;
    internal double JulianValue
    {
        // Pending typing is committed first, so this throws InvalidDataException while the box
        // holds invalid text.
        get { CommitEntry(); return value.Julian; }
        set
        {
            // IsFinite rejects NaN and both infinities before the range comparison.
            if (!double.IsFinite(value) || value < MinJulian || value > MaxJulian)
                throw new ArgumentOutOfRangeException(nameof(value), "Date exceeds the supported astronomical calendar. Check the selected ephemeris coverage.");
            // Assigning the current value still re-renders the text, which discards unsaved typing
            // without raising the event.
            if (this.value.Julian == value) { RefreshText(); return; }
            this.value = new(value);
            RefreshText();
            ValueChanged?.Invoke(this, EventArgs.Empty);
        }
    }
    internal event EventHandler? ValueChanged;
    public AstronomicalDatePicker()
    {
        Height = 23;
        Controls.Add(entry);
        Controls.Add(open);
        RefreshText();
        // Only edits made outside RefreshText count as user typing.
        entry.TextChanged += (_, _) => { if (!refreshing) dirty = true; };
        open.Click += (_, _) =>
        {
            // Pending typing is committed first so the selector opens on the date the user sees;
            // invalid text stays marked and the selector opens on the last accepted date.
            TryCommit();
            // The selector shows its clock spinners only when the display format includes hours.
            if (Choose(FindForm(), value, customFormat.Contains("HH", StringComparison.Ordinal), out AstronomicalDate selected))
                JulianValue = selected.Julian;
        };
        // Focus cannot leave the box while its text is invalid; the text is selected so it can be
        // retyped.
        entry.Validating += (_, e) => { if (!TryCommit()) { e.Cancel = true; entry.SelectAll(); } };
        entry.KeyDown += (_, e) =>
        {
            // Enter commits in place. Alt+Down opens the selector, as the standard date picker
            // does.
            if (e.KeyCode == Keys.Enter) { if (!TryCommit()) entry.SelectAll(); e.SuppressKeyPress = true; }
            if (e.KeyCode == Keys.Down && e.Alt) { open.PerformClick(); e.SuppressKeyPress = true; }
        };
        UpdateHelp();
    }
    internal void SetFieldHelp(string text) { fieldHelp = text; UpdateHelp(); }
    private void UpdateHelp()
    {
        // Field-specific help is placed before the shared explanation.
        string text = fieldHelp.Length == 0 ? BaseExplanation
            : fieldHelp + "\n\n" + BaseExplanation;
        help.SetToolTip(entry, text);
        help.SetToolTip(open, text);
    }
    private void LayoutPicker()
    {
        // The button is 20 units wide for clock-only formats and 25 otherwise, then scaled from 96
        // DPI. For example, 25 at 144 DPI gives 37.5, which Math.Round turns into 38.
        if (open is not null)
            open.Width = (int)Math.Round((customFormat.Contains("HH", StringComparison.Ordinal) && !customFormat.Contains("yyyy", StringComparison.Ordinal) ? 20 : 25) * DisplayDpi.Of(this) / 96.0);
    }
    protected override void OnDpiChangedAfterParent(EventArgs e)
    {
        base.OnDpiChangedAfterParent(e);
        LayoutPicker();
    }
    protected override void OnContextMenuStripChanged(EventArgs e)
    {
        base.OnContextMenuStripChanged(e);
        // The null checks cover the base constructor raising this before the child fields are
        // assigned.
        // Mono gives every TextBox its own edit menu, which would be shown instead of the strip.
        if (entry is not null) { entry.ContextMenuStrip = ContextMenuStrip; entry.ContextMenu = null; }
        if (open is not null) open.ContextMenuStrip = ContextMenuStrip;
    }
    private void RefreshText()
    {
        refreshing = true;
        try
        {
            // Invariant culture keeps the rendering in the same shape that TryCommit parses.
            entry.Text = value.ToString(customFormat, CultureInfo.InvariantCulture);
            dirty = false;
            // This clears any error highlight left by a failed commit.
            entry.BackColor = SystemColors.Window;
            LayoutPicker();
            UpdateHelp();
        }
        finally { refreshing = false; }
    }
    private bool TryCommit()
    {
        if (!dirty) return true; // Unrelated button/menu clicks must not reject an unchanged date.
        // A typographic minus becomes an ASCII hyphen, so both forms of negative year parse.
        string text = entry.Text.Trim().Replace('−', '-');
        if (!customFormat.Contains("yyyy", StringComparison.Ordinal))
            text = value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + " " + text;
        if (!AstronomicalDate.TryParse(text, out AstronomicalDate parsed))
        {
            entry.BackColor = Color.MistyRose;
            help.SetToolTip(entry, "Invalid date or clock. Use a signed year, month and day, for example 1550-01-01 or -0100-07-01, and optionally HH:mm:ss. Day/month and clock values must exist. The supported calendar follows the longest supported JPL coverage.");
            return false;
        }
        entry.BackColor = SystemColors.Window;
        UpdateHelp();
        if (!customFormat.Contains("HH", StringComparison.Ordinal))
            parsed = parsed.AddDays(value.SecondsOfDay / 86400.0);
        // This is cleared even when the value is unchanged, so later clicks skip parsing.
        dirty = false;
        if (parsed.Julian != value.Julian)
        {
            value = parsed;
            // This re-renders the text in normalized form, with the borrowed date or time removed
            // again.
            RefreshText();
            ValueChanged?.Invoke(this, EventArgs.Empty);
        }
        return true;
    }
    private void CommitEntry()
    {
        // Readers of JulianValue get an error instead of silently receiving the stale value.
        if (!TryCommit()) throw new InvalidDataException("The astronomical date or clock is invalid. Correct the highlighted field; previous results are retained.");
    }
    internal void AddCalendarMonths(int months)
    {
        // The getter commits typing first. The setter range-checks the result and raises
        // ValueChanged, so a shift past the supported calendar throws ArgumentOutOfRangeException.
        AstronomicalDate selected = new(JulianValue);
        selected = selected.AddMonths(months);
        JulianValue = selected.Julian;
    }
    /// <summary>
    /// This returns whether the dialog ended with OK; selected is assigned in both cases, so
    /// callers must check the result.
    /// </summary>
    internal static bool Choose(IWin32Window? owner, AstronomicalDate initial, bool clock, out AstronomicalDate selected)
    {
        using Form dialog = new()
        {
            Text = UiText.T("Astronomical date / clock"), AutoScaleMode = AutoScaleMode.Dpi,
            AutoScaleDimensions = new SizeF(96, 96), StartPosition = FormStartPosition.CenterParent,
            ClientSize = new Size(350, 360), MinimumSize = new Size(350, 360),
            FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false
        };
        using UiToolTip tips = new();
        // This holds the highlighted date, including its time of day. It is replaced by day clicks
        // and by spinner changes.
        AstronomicalDate current = initial;
        // These year limits are fixed; move() refuses to step outside them.
        NumericUpDown year = new() { Minimum = -13200, Maximum = 17191, Value = initial.Year, Width = 95, Left = 8, Top = 8 };
        NumericUpDown month = new() { Minimum = 1, Maximum = 12, Value = initial.Month, Width = 60, Left = 110, Top = 8 };
        Button previous = new() { Text = "◀", Left = 185, Top = 8, Width = 65 };
        Button next = new() { Text = "▶", Left = 255, Top = 8, Width = 65 };
        TableLayoutPanel grid = new() { Left = 8, Top = 42, Width = 332, Height = 230, ColumnCount = 7, RowCount = 7 };
        for (int i = 0; i < 7; i++) { grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 14.285714f)); grid.RowStyles.Add(new RowStyle(SizeType.Percent, 14.285714f)); grid.Controls.Add(new Label { Text = UiText.T(new[] { "Mon", "Tue", "Wed", "Thu", "Fri", "Sat", "Sun" }[i]), Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter }, i, 0); }
        List<Button> buttons = new();
        for (int i = 0; i < 42; i++)
        {
            // Tag holds the cell's Julian value, and refresh rewrites it whenever the shown month
            // changes.
            Button day = new() { Dock = DockStyle.Fill, Margin = new Padding(1), Tag = 0.0 };
            buttons.Add(day); grid.Controls.Add(day, i % 7, i / 7 + 1);
            // A clicked day keeps the current time of day by adding SecondsOfDay/86400 to the
            // cell's value.
            day.Click += (_, _) => { current = new AstronomicalDate((double)day.Tag! + current.SecondsOfDay / 86400.0); refresh(); };
        }
        // The spinners read characters 0–1, 3–4 and 6–7 of the fixed "HH:mm:ss" rendering.
        string initialClock = initial.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
        NumericUpDown hh = new() { Minimum = 0, Maximum = 23, Value = int.Parse(initialClock[..2], CultureInfo.InvariantCulture), Left = 8, Top = 280, Width = 65, Visible = clock };
        NumericUpDown mm = new() { Minimum = 0, Maximum = 59, Value = int.Parse(initialClock[3..5], CultureInfo.InvariantCulture), Left = 83, Top = 280, Width = 65, Visible = clock };
        NumericUpDown ss = new() { Minimum = 0, Maximum = 59, Value = int.Parse(initialClock[6..8], CultureInfo.InvariantCulture), Left = 158, Top = 280, Width = 65, Visible = clock };
        Button okay = new() { Text = "Use date", Left = 8, Top = 320, Width = 95, DialogResult = DialogResult.OK };
        Button cancel = new() { Text = "Cancel", Left = 113, Top = 320, Width = 95, DialogResult = DialogResult.Cancel };
        tips.SetToolTip(year, "Astronomical year; year 0 is 1 BCE. This calendar uses proleptic Gregorian rules at every epoch. Selecting a date does not extend the installed planetary ephemeris.");
        tips.SetToolTip(month, "Month 1..12. The grid also shows adjacent-month days.");
        tips.SetToolTip(previous, "Previous calendar month.");
        tips.SetToolTip(next, "Next calendar month.");
        tips.SetToolTip(hh, "Hour 0..23, in the time scale shown beside the calling field.");
        tips.SetToolTip(mm, "Minute 0..59.");
        tips.SetToolTip(ss, "Second 0..59. Leap-second labels are not accepted as a civil clock selection.");
        tips.SetToolTip(okay, "Use the selected calendar date and clock time.");
        tips.SetToolTip(cancel, "Keep the original date and time.");
        void refresh()
        {
            AstronomicalDate first = AstronomicalDate.FromCivil((int)year.Value, (int)month.Value, 1, 0);
            // The weekday column of the 1st is found with Monday as 0. For example, Julian
            // 2451544.5 gives floor 2451546, plus 6 is 2451552, and mod 7 is 5, the Saturday
            // column.
            long mondayBased = ((long)Math.Floor(first.Julian + 1.5) + 6) % 7;
            // The C# remainder is negative for negative day numbers, so 7 is added to bring it
            // into 0..6.
            if (mondayBased < 0) mondayBased += 7;
            for (int i = 0; i < 42; i++)
            {
                // The grid starts on the Monday on or before the 1st; 42 cells cover six weeks,
                // enough for any month.
                AstronomicalDate d = first.AddDays(i - mondayBased);
                buttons[i].Tag = d.Julian;
                buttons[i].Text = d.Day.ToString(CultureInfo.InvariantCulture);
                // Days outside the supported Julian range are shown but cannot be clicked.
                buttons[i].Enabled = d.Julian >= MinJulian && d.Julian <= MaxJulian;
                buttons[i].ForeColor = d.Month == (int)month.Value ? SystemColors.ControlText : Color.DimGray;
                // floor(Julian + 0.5) is a day number that changes at midnight, so the highlight
                // ignores time of day.
                buttons[i].BackColor = Math.Floor(d.Julian + .5) == Math.Floor(current.Julian + .5) ? Color.LightBlue : SystemColors.Control;
                tips.SetToolTip(buttons[i], d.ToString("yyyy-MM-dd"));
            }
        }
        void move(int direction)
        {
            AstronomicalDate m = AstronomicalDate.FromCivil((int)year.Value, (int)month.Value, 1, 0).AddMonths(direction);
            // This stops at the spinner limits, because NumericUpDown throws when given a value
            // outside them.
            if (m.Year < year.Minimum || m.Year > year.Maximum) return;
            // Setting year and then month each raise ValueChanged, so refreshCurrent moves the
            // highlight to the new month.
            year.Value = m.Year; month.Value = m.Month; refresh();
        }
        void refreshCurrent()
        {
            // The day is clamped to the month length. For example, the 31st moved to February of a
            // common year becomes the 28th.
            current = AstronomicalDate.FromCivil((int)year.Value, (int)month.Value, Math.Min(current.Day, AstronomicalDate.DaysInMonth((int)year.Value, (int)month.Value)), current.SecondsOfDay);
            // OK is disabled while the highlighted date lies outside the supported range.
            refresh(); okay.Enabled = current.Julian >= MinJulian && current.Julian <= MaxJulian;
        }
        previous.Click += (_, _) => move(-1); next.Click += (_, _) => move(1);
        year.ValueChanged += (_, _) => refreshCurrent();
        month.ValueChanged += (_, _) => refreshCurrent();
        dialog.Controls.AddRange(new Control[] { year, month, previous, next, grid, hh, mm, ss, okay, cancel });
        dialog.AcceptButton = okay; dialog.CancelButton = cancel;
        refresh();
        bool accepted = UiText.ShowDialog(dialog, owner) == DialogResult.OK;
        // With the clock shown, the spinner values replace the carried time of day. Otherwise the
        // carried time is kept.
        selected = clock ? AstronomicalDate.FromCivil(current.Year, current.Month, current.Day, (double)hh.Value * 3600 + (double)mm.Value * 60 + (double)ss.Value) : current;
        return accepted;
    }
    protected override void Dispose(bool disposing)
    {
        // The tooltip component is not a child control, so it is disposed here; child controls are
        // disposed by the base class.
        if (disposing) help.Dispose();
        base.Dispose(disposing);
    }
}
