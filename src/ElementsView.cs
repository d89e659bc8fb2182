/*
 * Plots a time series of osculating orbital elements and their 1σ errors read from a CSV file, and
 * switches the same data into alternate views: distances to influential bodies, element-to-element
 * scatter plots, and diagnostic panels (element pairs, resonance critical angles, a/e/i or
 * Cartesian 3D space, B-plane). LoadSeries reads and validates the main file, then
 * LoadAdditionalSeries and the diagnostics loader read sibling files from the same directory.
 * OnPaint picks the painter from CurrentElement and distanceMode. Each painter refills the shared
 * hits list, which ShowHoverTip searches, and records lastPlot, which drag and wheel handlers use
 * to turn pixels into Julian dates in viewStart/viewEnd. Range, centre and propagation changes
 * leave through events, and the host returns results through ConfigureRange, ConfigureCenter,
 * ShowMessage and LoadSeries.
 */
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Text.RegularExpressions;

namespace FindOrbGui;

/// <summary>
/// HORIZONS-style osculating element plot with explicit error bars. The user
/// can click to cycle the quantity and enter/propagate the sigma range.
/// </summary>
internal sealed class ElementsView : Control
{
    /// <summary>
    /// Raised after the influence text box is validated, with the threshold in percent that
    /// InfluencePercent resolves, so the host can store it.
    /// </summary>
    internal event Action<double>? InfluenceChanged;
    /// <summary>
    /// Unparsable, non-finite, zero or negative text reads as 1 percent, and the setter writes 1
    /// for the same inputs. The setter also refreshes the Distances button, because the set of
    /// qualifying bodies may change.
    /// </summary>
    internal double InfluencePercent
    {
        get => double.TryParse(influenceLimit.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) && double.IsFinite(v) && v > 0 ? v : 1;
        set { influenceLimit.Text = ((value > 0 && double.IsFinite(value)) ? value : 1).ToString("G6", CultureInfo.InvariantCulture); UpdateInfluentialBodies(); }
    }
    /// <summary>
    /// Distance rows hold, for body b from 1 to 10, the distance at index 2b−1 and the acceleration
    /// ratio as a fraction at index 2b. A body qualifies if any sampled epoch reaches the
    /// threshold: a ratio of 0.015 gives 1.5%, which passes the default 1%.
    /// </summary>
    internal int[] InfluentialBodies =>
        Enumerable.Range(1, 10).Where(body => distanceRows.Any(row => row.Length > 2*body && double.IsFinite(row[2*body])
            && 100*row[2*body] >= InfluencePercent)).ToArray();
    /// <summary>
    /// Adds the Distances toggle and the influence threshold to the range tool row after the centre
    /// button, and wires their handlers and tooltips. The constructor calls this once, after the
    /// selector buttons exist.
    /// </summary>
    private void InitializeAdditionalCurves()
    {
        rangeTools.Controls.AddRange(new Control[] { distancesButton, influenceLabel, influenceLimit });
        distancesButton.Click += (_, _) => { distanceMode = !distanceMode; Invalidate(); };
        // Validated fires when focus leaves the box. Bad input is replaced with "1" and reported,
        // and the host is still notified so its stored threshold matches the text shown.
        influenceLimit.Validated += (_, _) =>
        {
            if (!double.TryParse(influenceLimit.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double p)
                || !double.IsFinite(p) || p <= 0) { influenceLimit.Text = "1"; ShowMessage("Enter a positive gravitational influence threshold in percent."); }
            UpdateInfluentialBodies();
            InfluenceChanged?.Invoke(InfluencePercent);
            SettingsChanged?.Invoke();
        };
                tips.SetToolTip(influenceLabel, "Show distance histories only for planets or Moon whose differential gravitational acceleration reaches this percentage of the Sun's acceleration at one of the computed epochs. The comparison subtracts the acceleration of the Sun by that same body. Default 1%. This is a selection criterion, not a measured orbital deflection; short encounters between samples can be missed. Use Encounters for a refined minimum. Changing this display threshold does not alter the fitted force model.");
                tips.SetToolTip(influenceLimit, "Show distance histories only for planets or Moon whose differential gravitational acceleration reaches this percentage of the Sun's acceleration at one of the computed epochs. The comparison subtracts the acceleration of the Sun by that same body. Default 1%. This is a selection criterion, not a measured orbital deflection; short encounters between samples can be missed. Use Encounters for a refined minimum. Changing this display threshold does not alter the fitted force model.");
        tips.SetToolTip(distancesButton, "Switch between elements and geometric distances in AU on a logarithmic y-axis. Only bodies meeting the editable influence threshold appear. The complete calculated time range is available by panning or zooming; hover for exact distances and gravitational influence.");
    }
    /// <summary>
    /// Hides the Distances button when no body reaches the threshold, then repaints because the
    /// distance plot filters bodies the same way.
    /// </summary>
    private void UpdateInfluentialBodies()
    {
        distancesButton.Visible = InfluentialBodies.Length is not 0;
        Invalidate();
    }
    /// <summary>
    /// Reads the optional files that sit next to the main series: extra elements, distance
    /// histories and a photometry note. Any missing file leaves its data empty. LoadSeries calls it
    /// after the main rows are accepted.
    /// </summary>
    private void LoadAdditionalSeries(string path)
    {
        // A cell that does not parse becomes NaN instead of failing, so one bad value only hides
        // that quantity at that epoch.
        static double[] Parse(string line) => line.Split(',').Select(v => double.TryParse(v, NumberStyles.Float,
            CultureInfo.InvariantCulture, out double x) ? x : double.NaN).ToArray();
        // Earlier extra data is dropped first, so a reload of a series without these files shows
        // no stale curves.
        extraRows.Clear(); distanceRows = Array.Empty<double[]>(); photometry = "";
        string directory = Path.GetDirectoryName(path)!;
        string extraPath = Path.Combine(directory, "element-extra.csv");
        // Extra rows are keyed by their exact epoch double. ValueAt can find them only if the
        // epoch text parses to the same value as in the main file. A row needs at least 8 cells
        // because SigmaAt reads index 7, and a later duplicate epoch overwrites the earlier one.
        if (File.Exists(extraPath))
            foreach (double[] row in File.ReadLines(extraPath).Skip(1).Where(l => l.Length > 0).Select(Parse))
                if (row.Length >= 8 && double.IsFinite(row[0])) extraRows[row[0]] = row;
        string distancePath = Path.Combine(directory, "element-distances.csv");
        // 21 cells are needed for body 10, whose ratio sits at index 20. Sorting by epoch puts the
        // connecting lines in time order.
        if (File.Exists(distancePath))
            distanceRows = File.ReadLines(distancePath).Skip(1).Where(l => l.Length > 0).Select(Parse)
                .Where(row => row.Length >= 21 && double.IsFinite(row[0])).OrderBy(row => row[0]).ToArray();
        string photometryPath = Path.Combine(directory, "element-photometry.txt");
        // Only the first two lines of the photometry note are kept. They are appended to the
        // magnitude tab's tooltip below.
        if (File.Exists(photometryPath)) photometry = string.Join(Environment.NewLine, File.ReadLines(photometryPath).Take(2));
        tips.SetToolTip(selectors[10], ElementExplanation(10) + "\n\n" + photometry);
        UpdateInfluentialBodies();
    }
    /// <summary>
    /// Elements 0–6 sit in the main row at element+2, so a is row[2]. Elements 7–10 come from the
    /// extra row at element−6, so Q is extra[1] and m is extra[4]. With no extra row for this epoch
    /// the value is NaN, and the plot drops that epoch.
    /// </summary>
    private double ValueAt(double[] row, int element) => element >= 7
        ? (extraRows.TryGetValue(row[0], out double[]? extra) ? extra[element - 6] : double.NaN)
        : row[element + 2];
    /// <summary>
    /// Sigmas of elements 0–6 sit at element+9, after the seven values, so σa is row[9]. Q, P and n
    /// take theirs from extra[5..7]. Magnitude (10) has no sigma and gets NaN.
    /// </summary>
    private double SigmaAt(double[] row, int element)
    {
        if (element < 7) return row[element + 9];
        return element < 10 && extraRows.TryGetValue(row[0], out double[]? extra) ? extra[element - 2] : double.NaN;
    }
    /// <summary>
    /// Tooltip text for the eleven curve tabs. Any index above 9 falls to the magnitude
    /// explanation, and index 10 is the only one the callers pass there.
    /// </summary>
    private static string ElementExplanation(int index) => index switch
    {
        0 => "Semimajor axis a in AU, relative to the selected element centre. Negative for hyperbolic orbits. Osculating values describe the instantaneous conic, not a fixed unperturbed orbit.",
        1 => "Eccentricity e: below 1 elliptical, 1 parabolic, above 1 hyperbolic. The curve shows the instantaneous osculating eccentricity and its linear 1σ covariance error when available.",
        2 => "Periapsis distance q in AU from the selected centre: the nearest point of the instantaneous osculating conic. For the Sun this is perihelion distance.",
        3 => "Inclination i in degrees, between 0 and 180, in the selected element frame. Uncertainty bands are wrapped consistently at the angular boundaries.",
        4 => "Longitude of the ascending node Ω in degrees, wrapped to 0–360. The ascending node crosses the reference plane from south to north. A node is poorly defined for a nearly coplanar orbit.",
        5 => "Argument of periapsis ω in degrees, wrapped to 0–360, measured in the orbit plane from the ascending node to periapsis. It is poorly defined for a nearly circular orbit.",
        6 => "Mean anomaly M in degrees at each propagation epoch, using the source core's instantaneous osculating elements. Values and angular errors are wrapped for display.",
        7 => "Apoapsis distance Q = a(1+e), in AU from the selected element centre. For the Sun this is aphelion. Defined only for bound elliptical orbits; open orbits have no finite aphelion. Its 1σ error uses all propagated covariance modes, including correlations.",
        8 => "Instantaneous Keplerian orbital period P = 2π sqrt(a³/GM), in Julian years of 365.25 days, for the selected centre. Only bound elliptical orbits have a finite period. Perturbations change this osculating period over time.",
        9 => "Mean motion n = sqrt(GM/|a|³), in degrees per day for the selected centre. This describes the instantaneous conic, not the apparent angular motion on the sky. Linear 1σ errors use all propagated covariance modes.",
        _ => "Predicted apparent magnitude from Jordan Hale's fitted absolute magnitude and asteroid H-G or comet photometric model at the specified observer. This curve uses geometric positions; atmospheric extinction, eclipses and light-time corrections are not included. No magnitude error band is invented: orbital covariance does not describe the uncertainty of H or the brightness law."
    };

    /// <summary>
    /// Draws the distance histories on a log10 AU axis for the bodies in InfluentialBodies, limited
    /// to the visible time window. It uses the same time ticks and hit list as the element plot,
    /// and sets lastPlot so drag and zoom work here too.
    /// </summary>
    private void PaintDistances(Graphics g)
    {
        g.DrawString(UiText.T("Distances · logarithmic AU · gravitational influence filter"),
            Font, Brushes.Black, 7, 6);
        int[] bodies = InfluentialBodies;
        // A missing viewStart or viewEnd becomes an infinite bound, so before any viewport is set
        // every row is kept.
        double[][] rows = distanceRows.Where(row => row[0] >= viewStart.GetValueOrDefault(double.NegativeInfinity)
            && row[0] <= viewEnd.GetValueOrDefault(double.PositiveInfinity)).ToArray();
        if (bodies.Length is 0 || rows.Length is 0)
        {
            g.DrawString(UiText.T("No body meets the selected influence threshold in the calculated interval."), Font, Brushes.DimGray,
                8, rangeTools.Bottom + 15); return;
        }
        // Only positive finite distances can be placed on a log axis. They set the decade range
        // used for every body.
        double[] distances = rows.SelectMany(row => bodies.Select(body => row[2*body - 1]))
            .Where(v => double.IsFinite(v) && v > 0).ToArray();
        if (distances.Length is 0) return;
        // The axis spans whole decades. For distances from 0.03 to 4.2 AU, log10 gives −1.52 and
        // 0.62, so low = −2 and high = 1: three decades from 0.01 to 10 AU.
        double low = Math.Floor(Math.Log10(distances.Min())), high = Math.Ceiling(Math.Log10(distances.Max()));
        // A single decade, for example every distance equal to 1 AU, would make high − low zero
        // and Y would divide by zero, so at least one decade is forced.
        if (high <= low) high = low + 1;
        int topText = stopNotice.Bottom + Font.Height + 12;
        // The plot keeps at least 30 pixels each way, so a tiny control still draws instead of
        // producing a negative rectangle.
        var plot = new RectangleF(100, topText, Math.Max(30, Width - 120), Math.Max(30, elementTabs.Top - topText - Font.Height*4 - 12));
        lastPlot = plot;
                // The visible window sets the time scale. Without one, the first and last filtered
                // rows do. span keeps a positive divisor when both are equal.
                double first = viewStart ?? rows[0][0], last = viewEnd ?? rows[^1][0];
        double span = Math.Max(1e-9, last - first);
        g.DrawString(UiText.T("Distance (AU, log)"), Font, Brushes.Black, 7, topText - Font.Height - 5);
        if (message.Length is not 0) g.DrawString(UiText.T(message), Font, Brushes.DarkRed, 7, rangeTools.Bottom + 3);
        // Maps a distance to pixels: log10 of the value, as a fraction of the decade range,
        // measured up from the plot bottom.
        float Y(double au) => (float)(plot.Bottom - (Math.Log10(au) - low) / (high - low) * plot.Height);
        // Grid lines go at 1, 2 and 5 times each power of ten. Values above the top decade are
        // skipped. Labels for the 2 and 5 lines appear only when a decade is taller than 70
        // pixels, to avoid overlapping text.
        for (double power = low; power <= high; power++)
            foreach (double factor in new double[] { 1, 2, 5 })
            {
                double value = factor*Math.Pow(10, power);
                if (Math.Log10(value) > high) continue;
                float y = Y(value); g.DrawLine(Pens.LightGray, plot.Left, y, plot.Right, y);
                if (factor is 1 || plot.Height/(high - low) > 70) g.DrawString(value.ToString("G6", CultureInfo.InvariantCulture),
                    Font, Brushes.Black, 5, y - Font.Height/2);
            }
        foreach ((double jd, string label) in ElementTimeAxis.Ticks(first, last))
        {
            // Tick x positions use the same first/span mapping as the data points, so ticks and
            // samples line up.
            float x = (float)(plot.Left + (jd - first)/span*plot.Width);
            g.DrawLine(Pens.LightGray, x, plot.Top, x, plot.Bottom); g.DrawLine(Pens.Gray, x, plot.Bottom - 4, x, plot.Bottom + 4);
            float width = g.MeasureString(label, Font).Width;
            // The tick label is centred on its tick but clamped to stay inside the control's
            // width.
            g.DrawString(label, Font, Brushes.Black, Math.Clamp(x - width / 2, 0, Math.Max(0, Width - width)), plot.Bottom + 5);
        }
        // Clipping keeps lines for epochs outside the window from spilling past the frame. It is
        // reset before the frame and legend are drawn.
        g.SetClip(plot);
        foreach (int body in bodies)
        {
            // Body colours cycle through the eleven-entry palette by body number, and the legend
            // below uses the same index.
            Color color = Colors[(body - 1)%Colors.Length];
            using var pen = new Pen(color, 1.8f);
            using var brush = new SolidBrush(color);
            PointF? previous = null;
            foreach (double[] row in rows)
            {
                double au = row[2*body - 1];
                // A missing or non-positive distance breaks the line, so no segment bridges a gap
                // in the data.
                if (!double.IsFinite(au) || au <= 0) { previous = null; continue; }
                float x = (float)(plot.Left + (row[0] - first)/span*plot.Width), y = Y(au);
                if (previous is PointF p) g.DrawLine(pen, p, new PointF(x, y));
                previous = new PointF(x, y); g.FillEllipse(brush, x - 2, y - 2, 4, 4);
                // Each sample adds a 10×10 hover box with date, AU, kilometres (1 AU = 149597870.7
                // km) and the acceleration ratio in percent.
                hits.Add((new RectangleF(x - 5, y - 5, 10, 10), $"{EncountersView.Bodies[body]}\n" + $"{ElementEpochPlan.Civil(row[0]):yyyy-MM-dd HH:mm:ss} {timeScale}\nDistance: {au:G17} AU\n{au*149597870.7:G12} km\n" + $"Differential acceleration / solar acceleration: {100*row[2*body]:G8}%"));
            }
        }
        g.ResetClip(); g.DrawRectangle(Pens.Gray, plot.X, plot.Y, plot.Width, plot.Height);
        // Legend entries flow left to right and wrap to a new line when the next label would pass
        // the right margin.
        float x0 = 8, yLegend = plot.Bottom + Font.Height + 14;
        foreach (int body in bodies)
        {
            string label = UiText.T(EncountersView.Bodies[body]); float w = g.MeasureString(label, Font).Width + 24;
            if (x0 + w > Width - 8) { x0 = 8; yLegend += Font.Height + 4; }
            using var brush = new SolidBrush(Colors[(body - 1)%Colors.Length]);
            g.FillRectangle(brush, x0, yLegend + 4, 12, 3); g.DrawString(label, Font, Brushes.Black, x0 + 16, yLegend);
            x0 += w;
        }
    }
    /// <summary>
    /// Raised with the centre code picked in the menu. The view does not recompute; the host
    /// recalculates and calls ConfigureCenter and LoadSeries.
    /// </summary>
    internal event Action<int>? CenterRequested;
    /// <summary>
    /// Stores the requested code only. The centre actually used is read later from the loaded rows
    /// into displayCenter.
    /// </summary>
    internal void ConfigureCenter(int code) { requestedCenter = code; UpdateCenterCaption(); }
    /// <summary>
    /// −2 (Automatic) and −1 (Barycentric) are request choices. The other codes match centre IDs
    /// stored in column 1 of the series.
    /// </summary>
    private static string CenterName(int code) => code switch
    { -2 => "Automatic", -1 => "Barycentric", 0 => "Sun", 1 => "Mercury", 2 => "Venus", 3 => "Earth", 4 => "Mars",
        5 => "Jupiter", 6 => "Saturn", 7 => "Uranus", 8 => "Neptune", 9 => "Pluto", 10 => "Moon", _ => "Unknown" };
    /// <summary>
    /// For Automatic, the caption also names the centre resolved from the loaded data, for example
    /// "Center: Automatic → Earth".
    /// </summary>
    private void UpdateCenterCaption() => centerChoice.Text = UiText.T("Center") + ": " + UiText.T(CenterName(requestedCenter))
        + (requestedCenter == -2 ? " → " + UiText.T(CenterName(displayCenter)) : "");
    /// <summary>
    /// Builds the centre drop-down menu. It subscribes to the static UiText.Changed event, which
    /// Dispose removes.
    /// </summary>
    private void InitializeCenterChoice()
    {
        rangeTools.Controls.Add(centerChoice);
        UiText.Changed += UpdateCenterCaption;
        tips.SetToolTip(centerChoice, "Choose the reference body for every epoch of this Elements curve. Sun is the default. Automatic selects the gravitationally appropriate body at the fitted reference epoch and keeps it fixed for the whole interval. A flyby never silently changes the centre within a curve. Changing the centre recalculates all elements and uncertainty bands consistently.");
        // Menu order puts Sun first and the two special modes next. Each item keeps its code in
        // Tag so the Opening handler can tick the current request.
        foreach (int code in new[] { 0, -2, -1, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10 })
        {
            int selected = code;
            var item = new ToolStripMenuItem(UiText.T(CenterName(code))) { Tag = code };
            item.Click += (_, _) => CenterRequested?.Invoke(selected);
            centerMenu.Items.Add(item);
        }
        centerMenu.Opening += (_, _) =>
        {
            foreach (ToolStripMenuItem item in centerMenu.Items)
                item.Checked = (int)item.Tag! == requestedCenter;
        };
        // The menu opens directly below the button.
        centerChoice.Click += (_, _) => centerMenu.Show(centerChoice, new Point(0, centerChoice.Height));
    }

    /// <summary>
    /// Raised with the positional 1σ limit in AU when the user asks to extend propagation until
    /// that limit is reached.
    /// </summary>
    internal event Action<double>? PropagateToLimitRequested;
    /// <summary>
    /// Full text of the latest stop; the notice label shows only a shortened form of it.
    /// </summary>
    internal string StopExplanation { get; private set; } = "";
    /// <summary>
    /// Arguments: start JD, end JD, automatic flag, 1σ limit in AU. Raised only by RequestRange,
    /// after its checks.
    /// </summary>
    internal event Action<double, double, bool, double>? RangeRequested;
    /// <summary>
    /// Host-side update of the range controls and viewport. configuringRange stays set while the
    /// fields change, so the auto-range and sigma-limit handlers do not treat these writes as user
    /// edits and raise RangeRequested again.
    /// </summary>
    internal void ConfigureRange(double first, double last, bool automatic, double limit)
    {
        configuringRange = true;
        try {
            rangeStart.JulianValue = first; rangeEnd.JulianValue = last; autoRange.Checked = automatic;
            sigmaLimit.Text = limit.ToString("G10", CultureInfo.InvariantCulture);
            viewStart = first; viewEnd = last;
        } finally { configuringRange = false; }
        Invalidate();
    }
    /// <summary>
    /// With no data both bounds become null, and the painters then fall back to the data extent.
    /// </summary>
    internal void ResetViewport() { viewStart = data.FirstOrDefault()?[0]; viewEnd = data.LastOrDefault()?[0]; Invalidate(); }
    /// <summary>
    /// Keeps the window inside the supported Julian range while preserving its length. The span is
    /// held between 1e-8 days and the whole range. If the window runs past the upper bound, first
    /// is pulled back so that last = high exactly.
    /// </summary>
    private static void ClampViewport(ref double first, ref double last)
    {
        const double low=AstronomicalDate.MinimumJulian, high=AstronomicalDate.MaximumJulian; double span=Math.Clamp(last-first,1e-8,high-low);
        first=Math.Clamp(first,low,high-span); last=first+span;
    }
    /// <summary>
    /// Common path for Apply, the auto-range toggle, sigma edits, drag release and wheel zoom. Both
    /// checks must pass before anything changes. The old stop notice is cleared because a new
    /// request starts a fresh propagation.
    /// </summary>
    private void RequestRange(double first, double last)
    {
        if (!double.TryParse(sigmaLimit.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double limit)
            || !double.IsFinite(limit) || limit <= 0) { ShowMessage("Enter a positive positional 1σ limit in AU."); return; }
        if (last <= first) { ShowMessage("The Elements end must be later than its start."); return; }
        ClampViewport(ref first, ref last); ShowStop("");
        viewStart = first; viewEnd = last;
        RangeRequested?.Invoke(first, last, autoRange.Checked, limit);
        Invalidate();
    }

    /// <summary>
    /// Raised when a persisted choice changes (influence threshold, stereo mode, scatter axes) so
    /// the host can save settings.
    /// </summary>
    public event Action? SettingsChanged;

    /// <summary>
    /// Index into Names. 0–10 are time curves, 11 is the scatter view, and 12–16 are the diagnostic
    /// views.
    /// </summary>
    public int CurrentElement
    {
        get => currentElement;
        set
        {
            // Hover and preview state belong to the previous view, so they are cleared only on a
            // real change. Setting the same value keeps them.
            if (currentElement != value)
            {
                ClearScatterHover();
                diagramPreview?.Dismiss(); previewDelay.Stop();
            }
            // Out-of-range values are clamped instead of rejected, and the selected tab is
            // highlighted in blue.
            currentElement = Math.Clamp(value, 0, Names.Length - 1);
            for (int i = 0; i < selectors.Length; i++)
            {
                var button = selectors[i];
                if (button is null) continue;
                button.BackColor = i == currentElement ? Color.RoyalBlue : SystemColors.Control;
                button.ForeColor = i == currentElement ? Color.White : SystemColors.ControlText;
            }
            Invalidate();
        }
    }
    public bool ErrorBands
    {
        get => errorBands;
        // Bands fill between consecutive samples. Bars are drawn per sample, and also whenever
        // only one row is visible.
        set { errorBands = value; errors.Text = value ? "Errors: bands" : "Errors: bars"; Invalidate(); }
    }
    public bool IncludeErrorsInScale
    {
        get => errorRange.Checked;
        set => errorRange.Checked = value;
    }

    /// <summary>
    /// Extra elements keyed by epoch JD, filled by LoadAdditionalSeries and read by ValueAt and
    /// SigmaAt.
    /// </summary>
    private readonly Dictionary<double, double[]> extraRows = new();
    /// <summary>
    /// Sorted distance rows. Index 0 is the epoch, then a distance/ratio pair for each body 1–10.
    /// </summary>
    private double[][] distanceRows = Array.Empty<double[]>();
    private bool distanceMode;
    private readonly Button distancesButton = new() { Text = "Distances →", Width = 78, Height = 24 };
    private readonly TextBox influenceLimit = new() { Width = 54, Text = "1", Anchor = AnchorStyles.Left | AnchorStyles.Right };
    private readonly Label influenceLabel = new() { Text = "Body influence %", AutoSize = true, Padding = new(0, 4, 0, 0) };
    private string photometry = "";
    private readonly Button centerChoice = new() { Width = 150, Height = 24 };
    private readonly UiContextMenu centerMenu = new();
    /// <summary>
    /// requestedCenter is what the user asked for; displayCenter is the centre ID found in the
    /// loaded rows. They differ under Automatic.
    /// </summary>
    private int requestedCenter, displayCenter;
    private readonly UiToolTip tips = new();
    /// <summary>
    /// Hover targets rebuilt on every paint. Later entries win on overlap because ShowHoverTip
    /// takes the last match.
    /// </summary>
    private readonly List<(RectangleF area, string text)> hits = new();
    /// <summary>
    /// Main series sorted by epoch. ScatterLegendHover's binary search depends on that order.
    /// </summary>
    private double[][] data = Array.Empty<double[]>();
    private string timeScale = "TT";
    private string message = "";
    /// <summary>
    /// Path, size and write time of the last loaded file. LoadSeries skips re-reading when all
    /// three match; Clear empties the path to force a reload.
    /// </summary>
    private string loadedPath = "";
    private long loadedLength;
    private DateTime loadedWrite;
    private readonly Button errors = new() { Text = "Errors: bars", Width = 90, Height = 24 };
    private readonly CheckBox errorRange = new() { Text = "Include errors", Checked = false, Width = 108, Height = 24 };
    private readonly FlowLayoutPanel elementTabs = new()
    { FlowDirection = FlowDirection.LeftToRight, WrapContents = false, AutoScroll = false, Height = 28, BackColor = Color.WhiteSmoke };
    private readonly Button[] selectors = new Button[Names.Length];
    private int currentElement;
    private readonly FlowLayoutPanel rangeTools = new()
    {
        FlowDirection = FlowDirection.LeftToRight, WrapContents = true, AutoSize = true,
        AutoSizeMode = AutoSizeMode.GrowAndShrink, Height = 28, BackColor = Color.WhiteSmoke
    };
    private readonly AstronomicalDatePicker rangeStart = new() { Width = 150 };
    private readonly AstronomicalDatePicker rangeEnd = new() { Width = 150 };
    private readonly CheckBox autoRange = new()
    { Text = "Auto propagate", AutoCheck = false, Enabled = false, Width = 124, Height = 24 };
    private readonly TextBox sigmaLimit = new() { Width = 70, Text = "0.01", Anchor = AnchorStyles.Left | AnchorStyles.Right };
    private readonly Button propagateLimit = new() { Text = "Extend to 1σ", Width = 100, Height = 24 };
    private readonly Label stopNotice = new()
    {
        AutoSize = false, AutoEllipsis = true, ForeColor = Color.DarkRed, BackColor = Color.WhiteSmoke,
        Visible = false, Height = 23, Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top
    };
    /// <summary>
    /// configuringRange suppresses range re-requests during programmatic updates. layingOutTools
    /// stops LayoutTools from re-entering through the Layout events its own resizing raises.
    /// </summary>
    private bool configuringRange, layingOutTools;
    /// <summary>
    /// Visible time window in JD. Null means not yet set, and painters then use the data extent.
    /// </summary>
    private double? viewStart, viewEnd;
    /// <summary>
    /// Plot rectangle from the last paint of a time-based view. Drag and zoom hit-test against it
    /// and use its width to turn pixels into days.
    /// </summary>
    private RectangleF lastPlot;
    /// <summary>
    /// Mouse position where a time drag began, with the window at that moment, so the pan is
    /// measured from the start and errors do not add up.
    /// </summary>
    private Point? dragging;
    private double dragStart, dragEnd;
    private bool errorBands;
        private readonly CheckBox allResonancePlanets = new() { Text = "All planets", Checked = true, Width = 96, Height = 24 };
    private readonly DiagnosticSeries diagnostics = new();
    private RefinedBPlane[] refinedBPlanes = Array.Empty<RefinedBPlane>();
        private readonly FlowLayoutPanel diagnosticTools = new() { FlowDirection = FlowDirection.LeftToRight, WrapContents = true, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Height = 27, Visible = false };
    private readonly ComboBox diagnosticBody = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 5*96, Anchor = AnchorStyles.Left | AnchorStyles.Right };
    private readonly NumericUpDown resonanceP = new() { Minimum = 1, Maximum = 8, Value = 3, Width = 46 };
    private readonly NumericUpDown resonanceQ = new() { Minimum = 1, Maximum = 8, Value = 2, Width = 46 };
    private readonly NumericUpDown resonanceK = new() { Minimum = 0, Maximum = 8, Value = 0, Width = 46 };
    private readonly Button nearestResonance = new() { Text = "Nearest p:q", Width = 100, Height = 24 };
    private readonly Label diagnosticStereoLabel = new() { Text = "3D", AutoSize = true, Padding = new(0, 4, 0, 0) };
    private readonly ComboBox diagnosticStereo = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 105, Height = 24 };
    /// <summary>
    /// Horizontal parallax factor for the current stereo eye. RegisterPanel sets it only while one
    /// eye's image is drawn; otherwise it stays 0.
    /// </summary>
    private double diagnosticEye;
    /// <summary>
    /// Diagnostic panels from the last paint, each with a callback that redraws it into another
    /// surface for the enlarged preview.
    /// </summary>
    private readonly List<(RectangleF area, Action<Graphics, RectangleF> draw)> diagnosticPanels = new();
    private readonly System.Windows.Forms.Timer previewDelay = new() { Interval = 350 };
    private DiagramPreview? diagramPreview;
    /// <summary>
    /// Index of the panel under the mouse, or −1, so the preview timer restarts only when the mouse
    /// moves to another panel.
    /// </summary>
    private int previewPanel = -1;
    private double diagnosticYaw = -0.62, diagnosticPitch = 0.36;
    private Point? diagnosticDrag;
    private string diagnosticHover = "";
    /// <summary>
    /// True while a panel is redrawn for the preview. Painters then skip adding hit boxes and
    /// moving the scatter combo boxes, because the preview's coordinates are not this control's.
    /// </summary>
    private bool drawingPreview;
    private readonly System.Windows.Forms.Timer computationPulse = new() { Interval = 150 };
    /// <summary>
    /// JD parsed from the last progress message. PaintComputation places the pulsing marker there.
    /// </summary>
    private double? computationEpoch;
    private readonly ComboBox scatterX = new();
    private readonly ComboBox scatterY = new();
    private RectangleF scatterLegendBounds;
    private double[] scatterLegendEpochs = Array.Empty<double>();
    /// <summary>
    /// Epoch picked along the colour legend. All scatter and diagnostic panels highlight the sample
    /// at this exact epoch.
    /// </summary>
    private double? scatterHoverEpoch;
    private readonly List<(PointF point, double epoch)> scatterHighlights = new();
    private readonly List<RectangleF> scatterTickLabels = new();

    /// <summary>
    /// Y axis from the last element-curve paint, exposed for callers outside the view.
    /// </summary>
    internal PreciseAxis LastAxis { get; private set; }

    /// <summary>
    /// Builds the selector tabs, adds the range tools, then runs the Initialize methods, which
    /// depend on selectors and rangeTools existing. Event handlers are attached last, so setting
    /// initial values here does not fire them.
    /// </summary>
    public ElementsView()
    {
        DoubleBuffered = true;
        ResizeRedraw = true;
        BackColor = Color.White;
        // The selectors exist before the Initialize methods, which attach tooltips to tabs 11–16.
        for (int i = 0; i < selectors.Length; i++)
        {
            int index = i;
            selectors[i] = new Button { Text = Names[i], Margin = new Padding(0, 0, 2, 0) };
            // Any tab click leaves distance mode, so the chosen quantity is what appears.
            selectors[i].Click += (_, _) => { distanceMode = false; CurrentElement = index; };
            // Tabs 11–16 get their tooltips in InitializeScatter and InitializeDiagnostics.
            if (i < 11) tips.SetToolTip(selectors[i], ElementExplanation(i));
        }
        elementTabs.Controls.AddRange(selectors);
        CurrentElement = 0;
        errors.Location = new Point(7, Font.Height + 10);
        errorRange.Location = new Point(errors.Right + 6, errors.Top);
        // LayoutTools and PaintDiagnostics size the tool rows to the view's width and their wrapped
        // height; sizing themselves to one unwrapped row would undo that on every layout.
        rangeTools.Left = 7; rangeTools.AutoSize = diagnosticTools.AutoSize = false;
        var applyRange = new Button { Text = "Apply", Width = 60, Height = 24 };
        rangeTools.Controls.AddRange(new Control[] { rangeStart, rangeEnd, applyRange, autoRange, sigmaLimit, propagateLimit });
        InitializeCenterChoice();
        // The centre button and the influence tools are appended after the range controls, which
        // fixes their order in the flowing tool row.
        InitializeAdditionalCurves();
        Controls.AddRange(new Control[] { elementTabs, errors, errorRange, rangeTools, stopNotice });
        InitializeDiagnostics();
        InitializeScatter();
        InitializeComputationPulse();
        UpdateCenterCaption();
        UpdateInfluentialBodies();
        errors.Click += ToggleErrors;
        errorRange.CheckedChanged += ErrorRangeChanged;
        applyRange.Click += ApplyRangeClick;
        // AutoCheck is off, so the click toggles the box; CheckedChanged then requests the range.
        autoRange.Click += (_, _) => autoRange.Checked = !autoRange.Checked;
        autoRange.CheckedChanged += AutoRangeChanged;
        sigmaLimit.Validated += SigmaLimitChanged;
        propagateLimit.Click += PropagateLimitClick;
        Click += FocusOnClick;
        DoubleClick += ResetViewportRequested;
        MouseDown += StartDrag;
        MouseUp += EndDrag;
        MouseMove += DragTime;
        MouseMove += ShowHoverTip;
        MouseLeave += HideHoverTip;
        MouseWheel += ZoomTime;
        Resize += ToolsResized;
        FontChanged += ToolsChanged;
        rangeTools.Layout += ToolsLayout;
    }

    /// <summary>
    /// Places the tab strip at the bottom, the range tools under the error buttons, and the stop
    /// notice under the tools, with sizes scaled by the display DPI. Resize, font change, DPI
    /// change, tool layout and ShowStop call it.
    /// </summary>
    private void LayoutTools()
    {
        // Setting bounds on rangeTools raises its Layout event, which calls back here; the flag
        // ends that loop.
        if (layingOutTools) return;
        layingOutTools = true;
        try
        {
            // Pixel sizes are given at 96 DPI and scaled, so at 144 DPI D(28) becomes 42.
            double scale = DisplayDpi.Of(this) / 96d;
            int D(int v) => (int)Math.Round(v * scale);
            elementTabs.SetBounds(D(7), Math.Max(0, Height - D(29)), Math.Max(0, Width - D(14)), Math.Max(D(28), Font.Height + D(10)));
            elementTabs.Top = Math.Max(0, Height - elementTabs.Height);
            // Short labels, one for each entry in Names, in the same order.
            string[] shortNames = { "a", "e", "q", "i", "Ω", "ω", "M", "Q", "P", "n", "m", "xy", "xy+", "Res.", "xyz", "B", "σ" };
            for (int i = 0; i < selectors.Length; i++)
            {
                Button button = selectors[i];
                if (button is null) continue;
                // Tabs share the strip width equally, clamped between 18 and 72 scaled pixels.
                // Below 56 they switch to the short label: 17 tabs in 700 pixels at 96 DPI get 39
                // pixels each and show "a", "e" and so on.
                button.Width = Math.Min(D(72), Math.Max(D(18), elementTabs.Width / selectors.Length - D(2)));
                button.Height = Math.Max(D(24), button.Font.Height + D(6));
                button.Text = button.Width < D(56) ? shortNames[i] : UiText.T(Names[i]);
            }
            rangeTools.Top = Math.Max(errors.Bottom, errorRange.Bottom) + D(3);
            rangeTools.Width = Math.Max(1, Width - D(14));
            // The preferred height for the current width counts wrapped rows, so a narrow control
            // gets a taller tool area.
            rangeTools.Height = Math.Max(D(28), rangeTools.GetPreferredSize(new Size(rangeTools.Width, 0)).Height);
            stopNotice.SetBounds(D(7), rangeTools.Bottom + D(2), Math.Max(1, Width - D(14)), Font.Height + D(5));
        }
        finally { layingOutTools = false; }
    }

    /// <summary>
    /// New DPI changes every D() size, so the tools are laid out again.
    /// </summary>
    protected override void OnDpiChangedAfterParent(EventArgs e)
    {
        base.OnDpiChangedAfterParent(e);
        LayoutTools();
    }

    /// <summary>
    /// Wraps from the last tab (16) back to 0.
    /// </summary>
    public void NextElement()
    {
        distanceMode = false;
        CurrentElement = (CurrentElement + 1) % Names.Length;
        Invalidate();
    }

    /// <summary>
    /// Returns the view to its empty state: stops timers, drops all loaded and diagnostic data, and
    /// resets the viewport. autoRange is disabled until new data arrive.
    /// </summary>
    public void Clear()
    {
        computationPulse.Stop();
        computationEpoch = null;
        diagnostics.Clear();
        refinedBPlanes = Array.Empty<RefinedBPlane>();
        previewDelay.Stop();
        diagramPreview?.Dismiss();
        diagnosticPanels.Clear();
        photometry = "";
        tips.SetToolTip(selectors[10], ElementExplanation(10));
        extraRows.Clear();
        distanceRows = Array.Empty<double[]>();
        distanceMode = false;
        data = Array.Empty<double[]>();
        scatterLegendEpochs = Array.Empty<double>();
        scatterLegendBounds = RectangleF.Empty;
        ClearScatterHover();
        message = "";
        loadedPath = "";
        viewStart = viewEnd = null;
        autoRange.Enabled = false;
        ShowStop("");
        Invalidate();
    }

    /// <summary>
    /// Stop messages go to the notice line instead of the message line. Other text gets a local
    /// timestamp unless it already starts with '['. Any "epoch=" value is then read to drive the
    /// progress marker.
    /// </summary>
    public void ShowMessage(string text)
    {
        if (text.StartsWith("Automatic extension stopped:", StringComparison.Ordinal))
        {
            ShowStop(text);
            message = "";
        }
        else message = text.StartsWith('[') ? text : $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {text}";
        ReadComputationEpoch(text);
        Invalidate();
    }

    /// <summary>
    /// Shows a one-line summary of a propagation stop with the full text as its tooltip. An empty
    /// explanation hides the notice. A non-empty one clears the message and stops the pulse,
    /// because the computation has ended.
    /// </summary>
    internal void ShowStop(string explanation)
    {
        StopExplanation = explanation;
        stopNotice.Visible = explanation.Length > 0;
        stopNotice.AutoEllipsis = true;
        if (explanation.Length > 0) { message = ""; computationPulse.Stop(); }
        string translated = UiText.T(explanation);
        // The summary keeps the text after the first colon, up to the first ". " and then the
        // first "; ". "Automatic extension stopped: 1σ exceeded the limit. Try more" becomes "1σ
        // exceeded the limit".
        string reason = translated.Contains(":", StringComparison.Ordinal) ? translated[(translated.IndexOf(':') + 1)..].Trim() : translated;
        int sentence = reason.IndexOf(". ", StringComparison.Ordinal);
        string summary = sentence >= 0 ? reason[..sentence] : reason;
        int clause = summary.IndexOf("; ", StringComparison.Ordinal);
        if (clause >= 0) summary = summary[..clause];
        // Anything over 80 characters is cut to 77 plus an ellipsis, 78 characters in all.
        if (summary.Length > 80) summary = summary[..77] + "…";
        stopNotice.Text = explanation.Length == 0 ? "" : $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] " + UiText.T("Propagation stopped:") + " " + UiText.T(summary);
        tips.SetToolTip(stopNotice, explanation);
        // Showing or hiding the notice changes where plots start, so layout runs again.
        LayoutTools();
        Invalidate();
    }

    /// <summary>
    /// Loads the main series. It throws InvalidDataException for a file without data rows or with a
    /// short row or out-of-range epoch. A file that mixes centres clears the view and shows a
    /// message instead of throwing.
    /// </summary>
    public void LoadSeries(string path)
    {
        var info = new FileInfo(path);
        // Same path, length and UTC write time count as unchanged. Only the progress message is
        // cleared, and no file is read.
        if (path == loadedPath && info.Length == loadedLength && info.LastWriteTimeUtc == loadedWrite)
        {
            message = ""; computationPulse.Stop(); Invalidate(); return;
        }
        string[] lines = File.ReadAllLines(path);
        if (lines.Length < 2) throw new InvalidDataException("The element series contains no data rows.");
        double[][] rows = lines.Skip(1).Where(line => line.Length > 0).Select(line => line.Split(',').Select(value =>
            double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double x) ? x : double.NaN).ToArray()).ToArray();
        // Each row needs 16 cells: epoch, centre ID, seven values and seven sigmas. Every epoch
        // must also fall inside the supported Julian range.
        if (rows.Length == 0 || rows.Any(row => row.Length < 16 || !double.IsFinite(row[0]) || row[0] < AstronomicalDate.MinimumJulian || row[0] > AstronomicalDate.MaximumJulian))
            throw new InvalidDataException("The element series contains an incomplete row or invalid epoch.");
        // Column 1 is the centre ID. Values from different centres cannot share one curve, so the
        // whole series is refused.
        if (rows.Select(row => row[1]).Distinct().Count() != 1)
        {
            Clear();
            ShowMessage("This cached Elements series mixes reference bodies. Recalculate the Elements curve.");
            return;
        }
        displayCenter = (int)rows[0][1];
        UpdateCenterCaption();
        scatterLegendEpochs = Array.Empty<double>(); scatterLegendBounds = RectangleF.Empty; ClearScatterHover();
        data = rows.OrderBy(row => row[0]).ToArray();
        autoRange.Enabled = true;
        message = ""; computationPulse.Stop(); ShowStop("");
        // The header decides the time scale label: a first column named JD_TT means TT, anything
        // else UTC.
        timeScale = lines[0].StartsWith("JD_TT") ? "TT" : "UTC";
        LoadAdditionalSeries(path);
        diagnostics.Load(Path.GetDirectoryName(path)!, timeScale == "TT");
        // Runs after diagnostics load, because it reads planet data for the middle epoch.
        ChooseNearestResonance();
        loadedPath = path; loadedLength = info.Length; loadedWrite = info.LastWriteTimeUtc;
        // ??= keeps the window the user already had across reloads. Only a fresh view snaps to the
        // data extent.
        viewStart ??= data[0][0];
        viewEnd ??= data[^1][0];
        Invalidate();
    }

    /// <summary>
    /// Dispatches on mode: distances first, then diagnostics (12–16), scatter (11), and otherwise
    /// the time plot of one element with its error bars or bands.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        hits.Clear();
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // The scatter axis combo boxes exist only in the scatter view with data. The diagnostic
        // tools appear only for views 13–16.
        scatterX.Visible = scatterY.Visible = CurrentElement == 11 && !distanceMode && data.Length != 0;
        diagnosticTools.Visible = CurrentElement is >= 13 and <= 16 && !distanceMode;
        // Leaving the panel views drops their preview targets so a pending preview cannot open
        // over the wrong plot.
        if (CurrentElement < 12 || distanceMode) { diagnosticPanels.Clear(); previewDelay.Stop(); diagramPreview?.Dismiss(); }
        if (distanceMode) { PaintDistances(g); return; }
        if (CurrentElement >= 12) { PaintDiagnostics(g); return; }
        if (CurrentElement == 11) { PaintScatter(g); return; }
        if (message.Length > 0)
        {
            using var bold = new Font(Font, FontStyle.Bold);
            TextRenderer.DrawText(g, UiText.T(message), bold, new Rectangle(7, rangeTools.Bottom + 2, Math.Max(1, Width - 14), Font.Height + 5), Color.Red, TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine);
            hits.Add((new RectangleF(7, rangeTools.Bottom + 2, Math.Max(1, Width - 14), Font.Height + 5), message));
        }
        if (data.Length == 0) return;
        int element = Math.Clamp(CurrentElement, 0, Names.Length - 1);
        // Rows must have a finite value for this element and lie inside the window. For Q, P, n
        // and m, rows without extra data drop out here.
        double[][] rows = data.Where(r => double.IsFinite(Value(r)) && r[0] >= (viewStart ?? data[0][0]) && r[0] <= (viewEnd ?? data[^1][0])).ToArray();
        if (rows.Length == 0)
        {
            g.DrawString(UiText.T("This quantity is not defined for this orbit, or photometric data are unavailable."), Font, Brushes.DimGray, 8, rangeTools.Bottom + Font.Height + 10);
            return;
        }
        // Angles are i, Ω, ω and M. Only Ω, ω and M wrap at 360; inclination stays within 0–180.
        bool angular = element is >= 3 and <= 6;
        bool circular = element is >= 4 and <= 6;
        int period = element == 3 ? 180 : 360;
        // The circular elements are unwrapped around a common origin, so a series crossing 0°
        // draws as one run instead of jumping by 360.
        double origin = circular ? ElementAngleGeometry.CircularOrigin(rows.Select(Value)) : 0;
        // With "Include errors" ticked the y range grows to value ± sigma. Otherwise only nominal
        // values set it, and bars may leave the frame.
        double low = rows.Min(r => Shown(r) - (errorRange.Checked && double.IsFinite(Sigma(r)) ? Sigma(r) : 0));
        double high = rows.Max(r => Shown(r) + (errorRange.Checked && double.IsFinite(Sigma(r)) ? Sigma(r) : 0));
        // Inclination uses an axis bounded to its 180° period. Other elements get a plain rounded
        // axis.
        PreciseAxis axis = element == 3 ? ElementAngleGeometry.BoundedAxis(low, high, period) : PreciseAxis.Create(low, high);
        // A degenerate axis is replaced by a 0–period axis with six steps, so PlotY never divides
        // by zero.
        if (!(axis.Maximum > axis.Minimum)) axis = new PreciseAxis(0, 0, period, period / 6);
        LastAxis = axis;
        double first = viewStart ?? data.Min(r => r[0]);
        double last = viewEnd ?? data.Max(r => r[0]);
        double range = Math.Max(last - first, 1e-9);
        var labels = new List<(double value, string label)>();
        // Labels step from the axis minimum. A tolerance of 1e-7 steps keeps the top label despite
        // rounding, and at most 20 labels are made.
        for (double value = axis.Minimum, count = 0; value <= axis.Maximum + axis.Step * 1e-7 && count < 20; value += axis.Step, count++)
            labels.Add((value, angular ? ElementAngleGeometry.FormatLabel(axis.Offset + value, period, axis.Step) : axis.AbsoluteLabel(value)));
        float labelWidth = labels.Max(t => g.MeasureString(t.label, Font).Width) + 12;
        int captionTop = stopNotice.Bottom + 4;
        int top = captionTop + Font.Height + 8;
        int bottom = elementTabs.Top - Font.Height * 3 - 9;
        // The left margin grows with the widest label but never drops below 99 pixels. The plot
        // also keeps at least 30 pixels each way.
        var plot = new RectangleF(Math.Max(99f, labelWidth), top, Math.Max(30f, Width - Math.Max(99f, labelWidth) - 19f), Math.Max(30, bottom - top));
        lastPlot = plot;
        bool hasErrors = rows.Any(r => double.IsFinite(Sigma(r)));
        g.DrawString(UiText.T($"{Names[element]} · {element + 1}/{Names.Length} · click Elements for next · {timeScale} · "
            + (hasErrors ? "1σ linear covariance" : "Element errors unavailable for this fitted solution")), Font, Brushes.Black, 7, 6);
        g.DrawString(UiText.T($"{Names[element]} · absolute values · tick spacing {axis.Step:G6}"), Font, Brushes.Black, 7, captionTop);
        foreach ((double value, string label) in labels)
        {
            float y = PlotY(axis.Offset + value);
            g.DrawLine(Pens.LightGray, plot.Left, y, plot.Right, y);
            g.DrawString(UiText.T(label), Font, Brushes.Black, 3, y - 7);
        }
        g.DrawRectangle(Pens.Gray, plot.X, plot.Y, plot.Width, plot.Height);
        foreach ((double jd, string label) in ElementTimeAxis.Ticks(first, last))
        {
            float x = PlotX(jd);
            g.DrawLine(Pens.LightGray, x, plot.Top, x, plot.Bottom); g.DrawLine(Pens.Gray, x, plot.Bottom - 4, x, plot.Bottom + 4);
            float width = g.MeasureString(label, Font).Width;
            g.DrawString(label, Font, Brushes.Black, Math.Clamp(x - width / 2, 0, Math.Max(0, Width - width)), plot.Bottom + 5);
        }
        PointF[] points = rows.Select(r => new PointF(PlotX(r[0]), PlotY(Shown(r)))).ToArray();
        g.SetClip(plot);
        using var pen = new Pen(Colors[element], 1.6f);
        using var brush = new SolidBrush(Colors[element]);
        using var band = new SolidBrush(Color.FromArgb(48, Colors[element]));
        // Bands need two neighbouring samples, both with valid sigmas.
        if (ErrorBands)
            for (int i = 1; i < rows.Length; i++)
            {
                double[] previous = rows[i - 1], current = rows[i];
                if (!double.IsFinite(Sigma(previous)) || !double.IsFinite(Sigma(current))) continue;
                double y0 = Shown(previous), y1 = Shown(current);
                // A jump over 180° between neighbours means the circular value wrapped. Bridging
                // it would paint a band across the whole plot.
                if (circular && Math.Abs(y1 - y0) > 180) continue;
                if (Sigma(previous) < 0 || Sigma(current) < 0) continue;
                // ClipBand cuts the polygon to the axis limits before filling, because the band
                // can reach far past the view.
                var polygon = ElementAngleGeometry.ClipBand(PlotX(previous[0]), PlotX(current[0]), y0, Sigma(previous), y1, Sigma(current),
                    axis.Offset + axis.Minimum, axis.Offset + axis.Maximum);
                if (polygon.Count >= 3) g.FillPolygon(band, polygon.Select(p => new PointF((float)p.Item1, PlotY(p.Item2))).ToArray());
            }
        for (int i = 0; i < rows.Length; i++)
        {
            double[] row = rows[i];
            double displayed = Shown(row);
            PointF point = points[i];
            g.FillEllipse(brush, point.X - 2, point.Y - 2, 4, 4);
            double sigma = Sigma(row);
            // Bars are drawn when bands are off or only one row is visible, since one row cannot
            // form a band.
            if (double.IsFinite(sigma) && sigma >= 0 && (!ErrorBands || rows.Length == 1))
            {
                // Inclination error bars may be split by ErrorIntervals because of its bounded
                // range; the others draw one clamped bar.
                if (circular || !angular) ErrorBar(displayed - sigma, displayed + sigma, point.X);
                else foreach ((double from, double to) in ElementAngleGeometry.ErrorIntervals(displayed, sigma, period)) ErrorBar(from, to, point.X);
            }
            // The tooltip shows the raw value and, for angles whose wrapped value differs, the
            // value as displayed.
            double raw = Value(row);
            double wrapped = circular ? ElementAngleGeometry.Normalize(displayed) : displayed;
            hits.Add((new RectangleF(point.X - 5, point.Y - 5, 10, 10),
                $"{ElementEpochPlan.Civil(row[0]):yyyy-MM-dd HH:mm:ss} {timeScale}\n{Names[element]}: {raw:G17}"
                + (!angular || raw == wrapped ? "" : $"\nDisplayed wrapped: {wrapped:G12}°")
                + $"\n1σ: {(double.IsFinite(sigma) ? sigma.ToString("G12", CultureInfo.InvariantCulture) : "unavailable")}\nCenter ID: {row[1]:0}"));
        }
        // Connecting lines skip wrap jumps in circular elements, as the bands do.
        for (int i = 1; i < points.Length; i++)
            if (!circular || Math.Abs(Shown(rows[i]) - Shown(rows[i - 1])) <= 180) g.DrawLine(pen, points[i - 1], points[i]);
        g.ResetClip();
        PaintComputation(g, plot, first, last);
        g.DrawString(UiText.T(errorRange.Checked ? "Complete error range shown" : "Nominal variation scale; error extents may exceed view (hover for full errors)"),
            Font, Brushes.DimGray, 7, elementTabs.Top - Font.Height - 5);

        // Local helpers capture the element and the axis. They are defined after use and read
        // values fixed earlier in this method.
        double Value(double[] row) => ValueAt(row, element);
        double Sigma(double[] row) => SigmaAt(row, element);
        // Inclination is passed through its geometry helper. Ω, ω and M are unwrapped around
        // origin; others are used as they are.
        double Shown(double[] row) => element == 3 ? ElementAngleGeometry.Inclination(Value(row))
            : circular ? ElementAngleGeometry.CircularValue(Value(row), origin) : Value(row);
        float PlotX(double jd) => plot.Left + (float)((jd - first) / range) * plot.Width;
        // Magnitude (element 10) is drawn top-down, so brighter objects with smaller magnitudes
        // appear higher.
        float PlotY(double value)
        {
            float fraction = (float)((value - axis.Offset - axis.Minimum) / (axis.Maximum - axis.Minimum));
            return element == 10 ? plot.Top + fraction * plot.Height : plot.Bottom - fraction * plot.Height;
        }
        // Bars are cut to the axis limits. A bar entirely outside the view gives to < from and is
        // not drawn.
        void ErrorBar(double lowError, double highError, float x)
        {
            double from = Math.Max(lowError, axis.Offset + axis.Minimum), to = Math.Min(highError, axis.Offset + axis.Maximum);
            if (to >= from) g.DrawLine(pen, x, PlotY(from), x, PlotY(to));
        }
    }

    /// <summary>
    /// UiText.Changed is static, so this control's subscription must be removed or the static event
    /// keeps the control reachable.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            UiText.Changed -= UpdateCenterCaption;
            centerMenu.Dispose();
            computationPulse.Dispose();
            previewDelay.Dispose();
            diagramPreview?.Dispose();
            tips.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Draws resonance critical angles, either for one body with editable p, q, k or for the
    /// nearest ratio to each planet. Each angle is built per epoch from the object's elements and
    /// the planet data in diagnostics.
    /// </summary>
    private void PaintResonance(Graphics g, RectangleF bounds, double[][] rows)
    {
        // Moon angles need Earth-centred elements, unless the all-planets grid is used with
        // Sun-centred data. Every other body needs Sun-centred elements.
        if (DiagnosticBody == 10 ? displayCenter != 3 && !(displayCenter == 0 && allResonancePlanets.Checked) : displayCenter != 0)
        {
            g.DrawString(UiText.T("Planet resonances require Sun-centred elements; Moon resonances require Earth-centred elements. Change Center and recalculate."), Font, Brushes.DarkRed, bounds);
            return;
        }
        if (diagnostics.Dynamics.Count == 0)
        {
            g.DrawString(UiText.T("Recalculate Elements to obtain planetary longitudes and diagnostic states."), Font, Brushes.DarkRed, bounds);
            return;
        }
        // Columns 3 and 5 are e and i. Any open orbit (e ≥ 1) or retrograde one (i ≥ 90°) in the
        // window blocks the whole plot.
        if (rows.Any(r => r[3] >= 1 || r[5] >= 90))
        {
            g.DrawString(UiText.T("These planar prograde resonance arguments are not defined for open or retrograde orbits. No resonance classification is inferred."), Font, Brushes.DarkRed, bounds);
            return;
        }
        // "All planets" applies only to Sun-centred data and covers bodies 1–9, leaving out the
        // Moon.
        int[] bodies = allResonancePlanets.Checked && displayCenter == 0 ? Enumerable.Range(1, 9).ToArray() : new[] { DiagnosticBody };
        if (bodies.Length == 1)
        {
            int body = bodies[0], p = (int)resonanceP.Value, q = (int)resonanceQ.Value, k = (int)resonanceK.Value;
            var left = new RectangleF(bounds.Left, bounds.Top, bounds.Width / 2, bounds.Height - Font.Height * 2);
            var right = new RectangleF(bounds.Left + bounds.Width / 2, bounds.Top, bounds.Width / 2, bounds.Height - Font.Height * 2);
            string name = $"φ ({DiagnosticSeries.Bodies[body]} {p}:{q}, k={k}) (°)";
            // Both plots put φ on a fixed 0–360 axis. One plots φ against a, the other φ against
            // time.
            PaintDiagnosticPair(g, left, rows, "a (AU)", name, r => r[2], r => Critical(r, body, p, q, k), true);
            PaintDiagnosticPair(g, right, rows, "JD " + timeScale, name, r => r[0], r => Critical(r, body, p, q, k), true);
            g.DrawString(UiText.T("A nearby period ratio or a short bounded arc does not prove resonance. Inspect many critical-angle cycles; sparse output can alias circulation."),
                Font, Brushes.DarkRed, new RectangleF(bounds.Left, bounds.Bottom - Font.Height * 2, bounds.Width, Font.Height * 2));
            return;
        }
        for (int i = 0; i < bodies.Length; i++)
        {
            int body = bodies[i];
            double[] middle = rows[rows.Length / 2];
            double[]? planet = diagnostics.Body(middle[0], body);
            if (planet is null) continue;
            // Both mean motions come from a and a gravitational parameter in radians per day. The
            // ratio is all NearestRatio needs, so the units cancel. The planet's own parameter,
            // planet[0], is added to the parent value.
            double objectMotion = Math.Sqrt(2.9591220828559104e-4 / Math.Pow(middle[2], 3));
            double planetMotion = Math.Sqrt((2.9591220828559104e-4 + planet[0]) / Math.Pow(planet[1], 3));
            // The ratio is picked once, from the middle epoch of the window, and held for the
            // whole curve. p = 0 means no ratio was found, and that planet is skipped.
            var (p, q, detuning) = OrbitalDiagnostics.NearestRatio(objectMotion, planetMotion, 8);
            if (p == 0) continue;
            // Planets fill a 3×3 grid in order, so nine bodies fill every cell.
            var cell = new RectangleF(bounds.Left + i % 3 * bounds.Width / 3, bounds.Top + i / 3 * bounds.Height / 3, bounds.Width / 3, bounds.Height / 3);
            PaintDiagnosticPair(g, cell, rows, "JD " + timeScale, $"{DiagnosticSeries.Bodies[body]} {p}:{q} · Δ={detuning:P2}",
                r => r[0], r => Critical(r, body, p, q, 0), true);
        }
    }

    /// <summary>
    /// Returns φ for one epoch, or NaN when the planet has no data there or is open or retrograde.
    /// PaintDiagnosticPair then drops that point.
    /// </summary>
    private double Critical(double[] row, int body, int p, int q, int k)
    {
        double[]? planet = diagnostics.Body(row[0], body);
        if (planet is null || planet[2] >= 1 || planet[3] >= 90) return double.NaN;
        // ϖ = Ω + ω for both bodies, and λ = ϖ + M: row[6..8] are the object's Ω, ω, M and
        // planet[4..6] the planet's.
        double objectPerihelion = row[6] + row[7], planetPerihelion = planet[4] + planet[5];
        return OrbitalDiagnostics.ResonantAngle(p, q, k, objectPerihelion + row[8], planetPerihelion + planet[6], objectPerihelion, planetPerihelion);
    }

    /// <summary>
    /// Prefers refined encounters for the selected body. Otherwise it falls back to the closest
    /// sampled state, which must form an incoming hyperbola.
    /// </summary>
    private void PaintBPlane(Graphics g, RectangleF bounds, double[][] rows)
    {
        RefinedBPlane[] refined = refinedBPlanes.Where(e => e.Body == DiagnosticBody).ToArray();
        if (refined.Length != 0)
        {
            // A legend hover picks the refined encounter nearest in time. Otherwise the one with
            // the smallest |B|² is shown.
            RefinedBPlane nearest = scatterHoverEpoch is double epoch
                ? refined.MinBy(e => Math.Abs(e.JulianUtc - epoch))!
                : refined.MinBy(e => e.Xi * e.Xi + e.Zeta * e.Zeta)!;
            // Covariance is used only when finished and all three terms sum to a finite value. A
            // pending encounter draws the nominal point only.
            double[,]? covariance = !nearest.Pending && double.IsFinite(nearest.XX + nearest.XY + nearest.YY)
                ? new[,] { { nearest.XX, nearest.XY }, { nearest.XY, nearest.YY } } : null;
            DrawBPlane(g, bounds, nearest.Xi, nearest.Zeta, nearest.VInfinity, covariance, nearest.Pending,
                $"{DiagnosticSeries.Bodies[DiagnosticBody]} · {ElementEpochPlan.Civil(nearest.JulianUtc):yyyy-MM-dd HH:mm:ss} UTC",
                "Refined interior minimum from Encounters, using the fitted covariance modes. Pole fallback: ecliptic y. No B-plane is assigned to interval boundaries.");
            return;
        }
        var encounters = rows.Select(r => (row: r, state: diagnostics.Encounter(r[0], DiagnosticBody))).Where(item => item.state.HasValue).ToArray();
        if (encounters.Length == 0)
        {
            g.DrawString(UiText.T("Recalculate Elements to obtain encounter diagnostic states."), Font, Brushes.DarkRed, bounds);
            return;
        }
        var selected = encounters.FirstOrDefault(c => c.row[0] == scatterHoverEpoch);
        // Without a hover match, the sample with the smallest squared distance in the first three
        // state components is used.
        if (selected.row is null) selected = encounters.MinBy(c => c.state!.Value.Item1.Take(3).Sum(x => x * x));
        var (state, gravitational, stateCovariance) = selected.state!.Value;
        var point = OrbitalDiagnostics.BPlane(state, gravitational);
        if (point is null)
        {
            g.DrawString(UiText.T("This epoch has no incoming hyperbolic B-plane: the osculating body-centred state is bound, parabolic or radial. Select another epoch or body."), Font, Brushes.DarkRed, bounds);
            return;
        }
        double[,]? projected = stateCovariance is null ? null : OrbitalDiagnostics.BPlaneCovariance(state, gravitational, stateCovariance);
        DrawBPlane(g, bounds, point.Xi, point.Zeta, point.VInfinity, projected, false,
            $"{DiagnosticSeries.Bodies[DiagnosticBody]} · {ElementEpochPlan.Civil(selected.row![0]):yyyy-MM-dd HH:mm:ss} {timeScale}",
            "Closest sample initially; not the refined Encounters minimum. Pole fallback: ecliptic x.");
    }

    /// <summary>
    /// Draws one B-plane point with its 1σ ellipse, converted from AU to km, in the flat axes or
    /// the tilted 3D frame. The full definition text goes to the hover box.
    /// </summary>
    private void DrawBPlane(Graphics g, RectangleF bounds, double xi, double zeta, double vinf, double[,]? covariance, bool pending, string caption, string source)
    {
        const double KilometresPerAu = 149597870.7;
        double xx = covariance != null ? covariance[0, 0] : double.NaN;
        double yy = covariance != null ? covariance[1, 1] : double.NaN;
        double xy = covariance != null ? covariance[0, 1] : double.NaN;
        // Eigenvalues of the 2×2 covariance give the ellipse axes. For xx=4, yy=1, xy=0: trace 5,
        // root 3, so major 4 and minor 1 with angle 0, giving semiaxes √4 = 2 and √1 = 1.
        double trace = xx + yy, root = Math.Sqrt((xx - yy) * (xx - yy) + 4 * xy * xy);
        double major = (trace + root) / 2, minor = (trace - root) / 2;
        // A minor eigenvalue slightly below zero from rounding, within 1e-10 of the trace, still
        // counts as an ellipse. Without covariance the terms are NaN and this is false.
        bool ellipse = covariance != null && minor >= -Math.Abs(trace) * 1e-10;
        double angle = 0.5 * Math.Atan2(2 * xy, xx - yy), cos = Math.Cos(angle), sin = Math.Sin(angle);
        var outline = new List<(double x, double y)>();
        // 129 points, where the last repeats the first, close the outline.
        if (ellipse)
            for (int i = 0; i <= 128; i++)
            {
                double t = 2 * Math.PI * i / 128;
                double u = Math.Sqrt(Math.Max(0, major)) * Math.Cos(t), v = Math.Sqrt(Math.Max(0, minor)) * Math.Sin(t);
                outline.Add(((xi + cos * u - sin * v) * KilometresPerAu, (zeta + sin * u + cos * v) * KilometresPerAu));
            }
        // One axis serves both ξ and ζ, so the plane is drawn square without distortion. It covers
        // the point and the whole ellipse.
        PreciseAxis axis = DiagnosticAxis(new[] { xi * KilometresPerAu, zeta * KilometresPerAu }.Concat(outline.SelectMany(p => new[] { p.x, p.y })));
        // The side leaves room for labels: 9 font heights across and 7 down.
        float side = Math.Max(1f, Math.Min(bounds.Width - Font.Height * 9, bounds.Height - Font.Height * 7));
        var plot = new RectangleF(bounds.Left + Font.Height * 7, bounds.Top + Font.Height * 2, side, side);
        Func<double, double, PointF> project = (x, y) => new PointF(
            plot.Left + (float)((x - axis.Offset - axis.Minimum) / (axis.Maximum - axis.Minimum)) * side,
            plot.Bottom - (float)((y - axis.Offset - axis.Minimum) / (axis.Maximum - axis.Minimum)) * side);
        // In mono mode both coordinates map straight to the square. Otherwise the frame helper
        // returns a projection onto the tilted plane.
        if (DiagnosticStereoMode == "Mono") DrawDiagnosticAxes(g, plot, axis, axis, "ξ = B·T (km)", "ζ = B·R (km)");
        else project = PaintSpatialBPlaneFrame(g, plot, axis);
        if (outline.Count > 1) g.DrawLines(Pens.RoyalBlue, outline.Select(p => project(p.x, p.y)).ToArray());
        PointF centre = project(xi * KilometresPerAu, zeta * KilometresPerAu);
        g.FillEllipse(Brushes.Red, centre.X - 3, centre.Y - 3, 6, 6);
        g.DrawString(caption, Font, Brushes.Black, bounds.Left, bounds.Top);
        // v∞ is converted from AU per day to km/s by multiplying by km per AU and dividing by
        // 86400 seconds per day.
        diagnosticHover = $"{caption}\n{source}\nξ={xi * KilometresPerAu:G17} km; ζ={zeta * KilometresPerAu:G17} km\nv∞={vinf * KilometresPerAu / 86400:G12} km/s\nT=normalize(S×ecliptic north); R=S×T; S is the incoming asymptote. The pole fallback is explicitly declared by the source.\n"
            + (pending ? "Nominal encounter ready; covariance is still being calculated."
                : ellipse ? $"Formal linear 1σ: ξ={Math.Sqrt(Math.Max(0, xx)) * KilometresPerAu:G8} km; ζ={Math.Sqrt(Math.Max(0, yy)) * KilometresPerAu:G8} km. Unit Mahalanobis ellipse, not a 68.3% joint 2D region. Planet ephemeris uncertainty excluded."
                : "Covariance unavailable; no zero error or fabricated ellipse.")
            + "\nLocal two-body osculating incoming asymptote; nonlinear uncertainty can invalidate extrapolated encounter probabilities.\nIn a stereo view the B-plane remains S=0. The S arrow is its incoming normal, not an additional measured coordinate.";
        if (!drawingPreview) hits.Add((plot, diagnosticHover));
        g.DrawString(UiText.T(pending ? "Nominal encounter ready; covariance is being calculated." : ellipse ? "Formal linear 1σ ellipse; fixed incoming frame. Hover for definition." : "Nominal B-vector only; covariance unavailable."),
            Font, Brushes.DimGray, new RectangleF(bounds.Left, plot.Bottom + Font.Height * 3, bounds.Width, Font.Height * 2));
    }

    /// <summary>
    /// Draws the B-plane as a tilted square in 3D with the S normal arrow, and returns the function
    /// that maps ξ, ζ onto that square. The camera is set by diagnosticYaw, diagnosticPitch and the
    /// current eye.
    /// </summary>
    private Func<double, double, PointF> PaintSpatialBPlaneFrame(Graphics g, RectangleF plot, PreciseAxis axis)
    {
        double low = axis.Offset + axis.Minimum, high = axis.Offset + axis.Maximum;
        double centre = (low + high) / 2, range = high - low;
        (double x, double y)[] corners = new (double, double, double)[] { (-0.5, -0.5, 0), (0.5, -0.5, 0), (0.5, 0.5, 0), (-0.5, 0.5, 0), (0, 0, 0.4) }
            .Select(p => Rotate(p.Item1, p.Item2, p.Item3, 0)).ToArray();
        // The fit is measured with eye 0, so both stereo images use the same scale and centre.
        double minX = corners.Min(p => p.x), maxX = corners.Max(p => p.x);
        double minY = corners.Min(p => p.y), maxY = corners.Max(p => p.y);
        // The 0.78 factor leaves a margin around the tilted frame.
        double scale = 0.78 * Math.Min(plot.Width / Math.Max(1e-12, maxX - minX), plot.Height / Math.Max(1e-12, maxY - minY));
        PointF[] frame = { Plane(low, low), Plane(high, low), Plane(high, high), Plane(low, high) };
        using var fill = new SolidBrush(Color.FromArgb(15, 65, 105, 225));
        g.FillPolygon(fill, frame);
        using var grid = new Pen(Color.FromArgb(40, 80, 80, 80), 0.7f);
        g.DrawPolygon(Pens.Gray, frame);
        foreach ((double value, string label) in ScatterTicks(axis, Math.Max(2, (int)(plot.Width / (Font.Height * 5)))))
        {
            PointF alongXi = Plane(value, low), alongZeta = Plane(low, value);
            g.DrawLine(grid, alongXi, Plane(value, high));
            g.DrawLine(grid, alongZeta, Plane(high, value));
            SizeF size = g.MeasureString(label, Font);
            g.DrawString(label, Font, Brushes.DimGray, alongXi.X - size.Width / 2, alongXi.Y + 3);
            // The label at the shared lower corner is drawn once, on the ξ edge, so the two labels
            // do not overlap.
            if (Math.Abs(value - low) > axis.Step * 1e-8)
                g.DrawString(label, Font, Brushes.DimGray, alongZeta.X - size.Width - 4, alongZeta.Y - size.Height / 2);
        }
        PointF xiEnd = Plane(high, low), zetaEnd = Plane(low, high);
        g.DrawString("ξ (km)", Font, Brushes.Black, xiEnd.X - 20, xiEnd.Y + Font.Height * 1.5f);
        g.DrawString("ζ (km)", Font, Brushes.Black, zetaEnd.X - 15, zetaEnd.Y - Font.Height * 1.5f);
        PointF origin = Project(0, 0, 0), normal = Project(0, 0, 0.4);
        using var arrow = new Pen(Color.DarkSlateGray, 1.2f) { EndCap = LineCap.ArrowAnchor };
        g.DrawLine(arrow, origin, normal);
        g.DrawString(UiText.T("S (normal)"), Font, Brushes.DarkSlateGray, normal.X + 3, normal.Y - Font.Height);
        // The caller then draws the ellipse and point through this mapping, so they sit on the
        // plane.
        return Plane;

        (double x, double y) Rotate(double x, double y, double z, double eye)
        {
            // Yaw turns about the vertical axis, then pitch tilts the depth axis against z. The
            // eye term shifts x by the depth toward the viewer, which produces the stereo
            // disparity.
            double turned = Math.Cos(diagnosticYaw) * x - Math.Sin(diagnosticYaw) * y;
            double depth = Math.Sin(diagnosticYaw) * x + Math.Cos(diagnosticYaw) * y;
            double up = Math.Cos(diagnosticPitch) * depth - Math.Sin(diagnosticPitch) * z;
            double toward = Math.Sin(diagnosticPitch) * depth + Math.Cos(diagnosticPitch) * z;
            return (turned + eye * toward, up);
        }
        PointF Project(double x, double y, double z)
        {
            var (px, py) = Rotate(x, y, z, diagnosticEye);
            return new PointF(plot.Left + plot.Width / 2 + (float)((px - (minX + maxX) / 2) * scale),
                plot.Top + plot.Height / 2 - (float)((py - (minY + maxY) / 2) * scale));
        }
        // Coordinates are centred on the axis midpoint and divided by the axis range, so the plane
        // always spans −0.5 to 0.5.
        PointF Plane(double x, double y) => Project((x - centre) / range, (y - centre) / range, 0);
    }

    /// <summary>
    /// Draws a rotatable 3D trajectory: Cartesian positions with a covariance ellipsoid when
    /// spatial, or the a/e/i phase path otherwise.
    /// </summary>
    private void PaintDiagnosticSpace(Graphics g, RectangleF bounds, double[][] rows, bool spatial)
    {
        // Spatial mode needs a stored state vector at the exact epoch. Element mode needs finite
        // a, e and i.
        double[][] valid = rows.Where(r => spatial ? diagnostics.States.ContainsKey(r[0]) : double.IsFinite(r[2] + r[3] + r[5])).ToArray();
        if (valid.Length == 0)
        {
            g.DrawString(UiText.T("Recalculate Elements to obtain Cartesian trajectories and covariance."), Font, Brushes.DarkRed, bounds);
            return;
        }
        DiagnosticVector[] points = valid.Select(Coordinates).ToArray();
        // The hovered epoch is used if present, otherwise the middle valid sample.
        double[] selected = valid.FirstOrDefault(r => r[0] == scatterHoverEpoch) ?? valid[valid.Length / 2];
        (double[], DiagnosticVector[])? principal = diagnostics.Covariances.TryGetValue(selected[0], out var covariance)
            ? OrbitalDiagnostics.PrincipalAxes(DiagnosticSeries.PositionCovariance(covariance)) : null;
        List<DiagnosticVector> extent = points.ToList();
        // With "Include errors", the selected point ± its per-axis sigma is added to the points
        // that set the axes, so the ellipsoid fits inside.
        if (spatial && errorRange.Checked && principal.HasValue && covariance != null)
        {
            var sigma = new DiagnosticVector(Math.Sqrt(Math.Max(0, covariance[0, 0])), Math.Sqrt(Math.Max(0, covariance[1, 1])), Math.Sqrt(Math.Max(0, covariance[2, 2])));
            extent.Add(Coordinates(selected) + sigma);
            extent.Add(Coordinates(selected) - sigma);
        }
        PreciseAxis[] axes = { DiagnosticAxis(extent.Select(p => p.X)), DiagnosticAxis(extent.Select(p => p.Y)), DiagnosticAxis(extent.Select(p => p.Z)) };
        string[] names = spatial ? new[] { "x (AU)", "y (AU)", "z (AU)" } : new[] { "a (AU)", "e", "i (°)" };
        var centre = new DiagnosticVector(axes[0].Offset + (axes[0].Minimum + axes[0].Maximum) / 2,
            axes[1].Offset + (axes[1].Minimum + axes[1].Maximum) / 2, axes[2].Offset + (axes[2].Minimum + axes[2].Maximum) / 2);
        double[] ranges = axes.Select(a => a.Maximum - a.Minimum).ToArray();
        double largest = ranges.Max();
        // Spatial axes share the largest range so one AU has the same length on x, y and z.
        // Element axes keep their own ranges.
        if (spatial) ranges = Enumerable.Repeat(largest, 3).ToArray();
        var plot = new RectangleF(bounds.Left + Font.Height * 5, bounds.Top + Font.Height, Math.Max(1f, bounds.Width - Font.Height * 10), Math.Max(1f, bounds.Height - Font.Height * 4));
        var low = new DiagnosticVector(axes[0].Offset + axes[0].Minimum, axes[1].Offset + axes[1].Minimum, axes[2].Offset + axes[2].Minimum);
        var high = new DiagnosticVector(axes[0].Offset + axes[0].Maximum, axes[1].Offset + axes[1].Maximum, axes[2].Offset + axes[2].Maximum);
        // Bits 0, 1 and 2 of i pick the high end for x, y and z, giving all 8 corners of the axis
        // box.
        DiagnosticVector[] box = Enumerable.Range(0, 8).Select(i => new DiagnosticVector((i & 1) == 0 ? low.X : high.X,
            (i & 2) == 0 ? low.Y : high.Y, (i & 4) == 0 ? low.Z : high.Z)).ToArray();
        (double x, double y)[] projected = box.Select(p => Rotate(p, 0)).ToArray();
        double left = projected.Min(p => p.x), right = projected.Max(p => p.x);
        double bottom = projected.Min(p => p.y), top = projected.Max(p => p.y);
        double scale = 0.84 * Math.Min(plot.Width / Math.Max(1e-15, right - left), plot.Height / Math.Max(1e-15, top - bottom));
        using var grid = new Pen(Color.FromArgb(35, 80, 80, 80), 0.7f);
        // Each corner is joined only to corners with one more bit set, which draws each of the 12
        // edges once.
        for (int corner = 0; corner < 8; corner++)
            for (int bit = 0; bit < 3; bit++)
                if ((corner & 1 << bit) == 0) g.DrawLine(grid, Screen(box[corner]), Screen(box[corner | 1 << bit]));
        var labels = new List<RectangleF>();
        for (int axis = 0; axis < 3; axis++)
        {
            PreciseAxis scaleAxis = axes[axis];
            g.DrawLine(Pens.Gray, Screen(AxisPoint(scaleAxis.Offset + scaleAxis.Minimum)), Screen(AxisPoint(scaleAxis.Offset + scaleAxis.Maximum)));
            PointF start = Screen(AxisPoint(scaleAxis.Offset + scaleAxis.Minimum));
            PointF end = Screen(AxisPoint(scaleAxis.Offset + scaleAxis.Maximum));
            double length = Math.Sqrt(Math.Pow(end.X - start.X, 2) + Math.Pow(end.Y - start.Y, 2));
            double normalX = -(end.Y - start.Y) / Math.Max(1, length), normalY = (end.X - start.X) / Math.Max(1, length);
            // The label normal is flipped to point away from the plot centre, so names and tick
            // labels sit outside the box.
            if (normalX * ((start.X + end.X) / 2 - (plot.Left + plot.Width / 2)) + normalY * ((start.Y + end.Y) / 2 - (plot.Top + plot.Height / 2)) < 0)
            {
                normalX = -normalX; normalY = -normalY;
            }
            SizeF nameSize = g.MeasureString(names[axis], Font);
            var nameBox = new RectangleF(Math.Clamp(end.X + (float)normalX * Font.Height * 2 - nameSize.Width / 2, bounds.Left, Math.Max(bounds.Left, bounds.Right - nameSize.Width)),
                end.Y + (float)normalY * Font.Height * 2 - nameSize.Height / 2, nameSize.Width, nameSize.Height);
            labels.Add(nameBox);
            g.DrawString(names[axis], Font, Brushes.Black, nameBox);
            float labelWidth = ScatterTicks(scaleAxis, 5).Max(t => g.MeasureString(t.label, Font).Width);
            double directionX = (end.X - start.X) / Math.Max(1, length), directionY = (end.Y - start.Y) / Math.Max(1, length);
            // Tick spacing follows the label's extent along the axis: its width for horizontal
            // axes, its height for vertical ones.
            double spacing = Math.Abs(directionX) * labelWidth + Math.Abs(directionY) * Font.Height;
            foreach ((double value, string label) in ScatterTicks(scaleAxis, Math.Max(2, (int)(length / (spacing + 8)))))
            {
                // Axes 1 and 2 share axis 0's starting corner. Their first tick is skipped to
                // avoid a double label there.
                if (axis > 0 && Math.Abs(value - (scaleAxis.Offset + scaleAxis.Minimum)) < scaleAxis.Step * 1e-8) continue;
                PointF tick = Screen(AxisPoint(value));
                g.DrawLine(grid, tick.X - 3, tick.Y, tick.X + 3, tick.Y);
                SizeF size = g.MeasureString(label, Font);
                double offset = 6 + Math.Abs(normalX) * size.Width / 2 + Math.Abs(normalY) * size.Height / 2;
                var labelBox = new RectangleF(tick.X + (float)(normalX * offset) - size.Width / 2, tick.Y + (float)(normalY * offset) - size.Height / 2, size.Width, size.Height);
                // A tick label overlapping any earlier name or label is dropped.
                if (labels.Any(rect => rect.IntersectsWith(labelBox))) continue;
                g.DrawString(label, Font, Brushes.DimGray, labelBox);
                labels.Add(labelBox);
            }

            DiagnosticVector AxisPoint(double value) => axis switch
            {
                0 => new DiagnosticVector(value, low.Y, low.Z),
                1 => new DiagnosticVector(low.X, value, low.Z),
                _ => new DiagnosticVector(low.X, low.Y, value)
            };
        }
        GraphicsState state = g.Save();
        g.SetClip(bounds);
        PointF? previous = null;
        foreach (double[] row in valid)
        {
            PointF point = Screen(Coordinates(row));
            // Colour follows the position in time between the first and last valid epochs; the max
            // guards the single-epoch case.
            using var pen = new Pen(EpochColor((row[0] - valid[0][0]) / Math.Max(1e-12, valid[^1][0] - valid[0][0])), 1.5f);
            if (previous is PointF last) g.DrawLine(pen, last, point);
            previous = point;
            using var brush = new SolidBrush(pen.Color);
            g.FillEllipse(brush, point.X - 2, point.Y - 2, 4, 4);
            if (!drawingPreview) hits.Add((new RectangleF(point.X - 5, point.Y - 5, 10, 10),
                $"{ElementEpochPlan.Civil(row[0]):yyyy-MM-dd HH:mm:ss} {timeScale}\n{names[0]}={Coordinates(row).X:G17}\n{names[1]}={Coordinates(row).Y:G17}\n{names[2]}={Coordinates(row).Z:G17}"));
        }
        PointF mark = Screen(Coordinates(selected));
        g.DrawEllipse(Pens.Black, mark.X - 6, mark.Y - 6, 12, 12);
        if (!drawingPreview) scatterHighlights.Add((mark, selected[0]));
        if (spatial && principal.HasValue)
        {
            var (variances, directions) = principal.Value;
            // Three ellipses, one each in principal planes 0–1, 1–2 and 2–0, outline the 1σ
            // ellipsoid.
            for (int plane = 0; plane < 3; plane++)
            {
                int first = plane, second = (plane + 1) % 3;
                var ellipse = new PointF[129];
                for (int i = 0; i < ellipse.Length; i++)
                {
                    double t = 2 * Math.PI * i / (ellipse.Length - 1);
                    ellipse[i] = Screen(Coordinates(selected) + directions[first] * (Math.Sqrt(variances[first]) * Math.Cos(t))
                        + directions[second] * (Math.Sqrt(variances[second]) * Math.Sin(t)));
                }
                g.DrawLines(Pens.DarkOrange, ellipse);
            }
            if (!drawingPreview) hits.Add((new RectangleF(mark.X - 12, mark.Y - 12, 24, 24),
                $"{ElementEpochPlan.Civil(selected[0]):yyyy-MM-dd HH:mm:ss} {timeScale}\nPrincipal 1σ semiaxes (AU): {string.Join(", ", variances.Select(v => Math.Sqrt(v).ToString("G12", CultureInfo.InvariantCulture)))}\nFull propagated Cartesian covariance; correlations retained. Unit Mahalanobis ellipsoid, not a 68.3% joint 3D confidence region. Linear approximation only; central-body ephemeris errors are excluded."));
        }
        g.Restore(state);
        g.DrawString(UiText.T(spatial
                ? !principal.HasValue ? "Covariance unavailable at the selected epoch; nominal trajectory retained." : "Orange: selected epoch 1σ covariance ellipsoid. Equal AU scales; hover time legend to move it."
                : "Element space: each axis uses its own rounded scale; this is not a spatial orbit."),
            Font, Brushes.DimGray, new RectangleF(bounds.Left, bounds.Bottom - Font.Height * 2, bounds.Width, Font.Height * 2));

        // Spatial mode looks up the stored x, y, z state at the row's epoch. Element mode uses
        // columns 2, 3 and 5 (a, e, i).
        DiagnosticVector Coordinates(double[] r) => spatial
            ? new DiagnosticVector(diagnostics.States[r[0]][0], diagnostics.States[r[0]][1], diagnostics.States[r[0]][2])
            : new DiagnosticVector(r[2], r[3], r[5]);
        (double x, double y) Rotate(DiagnosticVector value, double eye)
        {
            // Each axis is centred and divided by its range before rotating, so the box fills a
            // unit cube whatever the units.
            DiagnosticVector offset = value - centre;
            double x = offset.X / ranges[0], y = offset.Y / ranges[1], z = offset.Z / ranges[2];
            double turned = Math.Cos(diagnosticYaw) * x - Math.Sin(diagnosticYaw) * y;
            double depth = Math.Sin(diagnosticYaw) * x + Math.Cos(diagnosticYaw) * y;
            double up = Math.Cos(diagnosticPitch) * depth - Math.Sin(diagnosticPitch) * z;
            double toward = Math.Sin(diagnosticPitch) * depth + Math.Cos(diagnosticPitch) * z;
            return (turned + eye * toward, up);
        }
        PointF Screen(DiagnosticVector value)
        {
            var (x, y) = Rotate(value, diagnosticEye);
            return new PointF(plot.Left + plot.Width / 2 + (float)((x - (left + right) / 2) * scale),
                plot.Top + plot.Height / 2 - (float)((y - (bottom + top) / 2) * scale));
        }
    }

    /// <summary>
    /// An IO failure leaves no refined encounters, and the B-plane view falls back to sampled
    /// states.
    /// </summary>
    internal void LoadEncounterDiagnostics(string path)
    {
        try { refinedBPlanes = RefinedBPlane.Read(path); }
        catch (IOException) { refinedBPlanes = Array.Empty<RefinedBPlane>(); }
        Invalidate();
    }

    /// <summary>
    /// With no selection the getter reads mode 0. The setter rejects names that StereoDiagram does
    /// not recognise.
    /// </summary>
    internal string DiagnosticStereoMode
    {
        get => StereoDiagram.Modes[Math.Max(0, diagnosticStereo.SelectedIndex)];
        set { if (!StereoDiagram.IsMode(value)) throw new ArgumentOutOfRangeException(nameof(value)); diagnosticStereo.SelectedIndex = Array.IndexOf(StereoDiagram.Modes, value); }
    }

    internal int DiagnosticBody
    {
        // Combo index 0 is body 1, because Bodies[0] is skipped when the list is filled. The
        // setter clamps to bodies 1–10.
        get => Math.Max(1, diagnosticBody.SelectedIndex + 1);
        set { diagnosticBody.SelectedIndex = Math.Clamp(value - 1, 0, 9); }
    }

    private void InitializeDiagnostics()
    {
        diagnosticBody.Items.AddRange(DiagnosticSeries.Bodies.Skip(1).Cast<object>().ToArray());
        // The default selection is index 2, which is body 3.
        diagnosticBody.SelectedIndex = 2;
        foreach (var control in new Control[] { diagnosticBody, resonanceP, resonanceQ, resonanceK, nearestResonance, allResonancePlanets })
        {
            if (control == resonanceP || control == resonanceQ || control == resonanceK)
                diagnosticTools.Controls.Add(new Label { Text = control == resonanceP ? "p" : control == resonanceQ ? "q" : "k", AutoSize = true, Padding = new Padding(0, 5, 0, 0), Tag = control });
            diagnosticTools.Controls.Add(control);
        }
                allResonancePlanets.CheckedChanged += (_, _) => Invalidate();
        diagnosticStereo.Items.AddRange(new object[] { "Normal", "LR (parallel)", "RL (cross-eyed)", "Red / green", "Red / cyan" });
        diagnosticStereo.SelectedIndex = 0;
        diagnosticTools.Controls.AddRange(new Control[] { diagnosticStereoLabel, diagnosticStereo });
        diagnosticStereo.SelectedIndexChanged += (_, _) => { previewDelay.Stop(); diagramPreview?.Dismiss(); SettingsChanged?.Invoke(); Invalidate(); };
        tips.SetToolTip(diagnosticStereo, "Choose the same 3D presentation for xyz, B-plane and σ orbit. Normal uses one view. LR puts the left-eye image on the left for parallel viewing; RL reverses the images for cross-eyed viewing. Red/green and red/cyan use a red filter on the left eye and the named second filter on the right. Drag to rotate. Only the camera changes: epochs, numerical scales, trajectory and covariance remain unchanged. The B-plane stays a two-dimensional plane; its S arrow shows the incoming normal, not a measured third coordinate. The enlarged hover preview and image export use the same choice.");
        tips.SetToolTip(diagnosticStereoLabel, "Choose the same 3D presentation for xyz, B-plane and σ orbit. Normal uses one view. LR puts the left-eye image on the left for parallel viewing; RL reverses the images for cross-eyed viewing. Red/green and red/cyan use a red filter on the left eye and the named second filter on the right. Drag to rotate. Only the camera changes: epochs, numerical scales, trajectory and covariance remain unchanged. The B-plane stays a two-dimensional plane; its S arrow shows the incoming normal, not a measured third coordinate. The enlarged hover preview and image export use the same choice.");
tips.SetToolTip(allResonancePlanets, "Show the nearest reduced p:q candidate for every planet, including Pluto, with critical angle versus epoch. Both coefficients range from1 to8. No planet is hidden by a detuning threshold. Clear this option to inspect the selected body's editable p:q and perihelion-family term in two larger plots.");
        tips.SetToolTip(selectors[12], "Four dedicated square diagnostics: q versus Q (bound orbits only), e versus i, the conventional planar eccentricity coordinates e cosϖ versus e sinϖ with ϖ=Ω+ω, and inverse semimajor axis1/a versus q. Colors follow time. These coordinates are not the full 3D eccentricity vector. Hover a panel for an enlarged quarter-screen view.");
        tips.SetToolTip(selectors[13], "Inspect candidate mean-motion resonances with each planet using computed planetary longitudes. Edit p:q and the perihelion-family term k. A near period ratio or a short bounded angle does not establish resonance. Only bound prograde eccentricity-type arguments are shown. Hover a panel to enlarge it.");
        tips.SetToolTip(selectors[14], "Three-dimensional a/e/i phase space. Axes have different units and are normalized independently, with their numerical rounded scales displayed. Drag with the left mouse button to rotate. Colors follow epoch; move along the time legend to highlight a state. Hover to enlarge.");
        tips.SetToolTip(selectors[15], "Incoming hyperbolic B-plane coordinates ξ=B·T and ζ=B·R for the selected body and epoch, initially the closest calculated sample. The linear covariance is projected into the fixed nominal incoming frame with correlations retained. Bound states have no B-plane. Hover explains axes and uncertainty limitations and enlarges the panel.");
tips.SetToolTip(selectors[16], "Heliocentric ecliptic J2000 Cartesian trajectory with the selected epoch's full positional covariance ellipsoid. All three spatial axes use the same AU scale. The semiaxes are the principal 1σ deviations, a unit Mahalanobis surface, not a 68.3-percent joint 3D confidence surface. Drag to rotate; hover the time legend to move the selected epoch; hover the panel to enlarge.");
        Controls.Add(diagnosticTools);
        diagnosticBody.SelectedIndexChanged += (_, _) => { ChooseNearestResonance(); Invalidate(); };
        // k may go from 0 to |p − q|. When p = q its maximum becomes 0, which forces k to 0.
        foreach (var coefficient in new[] { resonanceP, resonanceQ, resonanceK }) coefficient.ValueChanged += (_, _) => { resonanceK.Maximum = Math.Abs(resonanceP.Value - resonanceQ.Value); Invalidate(); };
        nearestResonance.Click += (_, _) => ChooseNearestResonance();
        foreach (var coefficient in new[] { resonanceP, resonanceQ })
                    tips.SetToolTip(coefficient, "Critical angle uses p·λ(object) − q·λ(planet) − (p−q−sign(p−q)k)·ϖ(object) − sign(p−q)k·ϖ(planet). Edit any positive integer p or q. Nearest p:q searches coefficients 1..8 and is only a candidate, never a resonance confirmation."); 
        tips.SetToolTip(resonanceK, "Perihelion-family index k, from 0 to |p−q|. λ=M+Ω+ω; ϖ=Ω+ω. These are eccentricity-type planar prograde angles. They do not classify retrograde/inclination resonances. Bounded motion over a short interval does not prove libration.");
        tips.SetToolTip(nearestResonance, "Choose the closest reduced p:q frequency ratio with both integers 1..8, at the middle computed epoch. You can enter other integers yourself. A period commensurability alone is not evidence of a mean-motion resonance; inspect critical-angle evolution over many cycles and sampling cadence.");
        tips.SetToolTip(diagnosticBody, "Planet for the critical-angle and B-plane diagrams. Planet resonances require Sun-centred element curves; lunar resonances require Earth-centred curves. B-plane coordinates use the body-centred incoming osculating hyperbola and a declared fixed ecliptic reference pole. Captured or radial states have no hyperbolic B-plane.");
foreach (var label in diagnosticTools.Controls.OfType<Label>())
            if (label.Tag is Control owner) tips.SetToolTip(label, UiToolTip.SourceHelp(owner));
        // After 350 ms over one panel, the enlarged preview opens if the cursor is still over this
        // control. The preview is created once and reused.
        previewDelay.Tick += (_, _) => { previewDelay.Stop(); if (previewPanel >= 0 && previewPanel < diagnosticPanels.Count && ClientRectangle.Contains(PointToClient(Cursor.Position))) { diagramPreview ??= new DiagramPreview(); diagramPreview.Present(this, diagnosticPanels[previewPanel].draw); } };
        MouseMove += (_, e) =>
        {
            // Dragging rotates the xyz and σ views, and the B-plane only when stereo is on. One
            // pixel is 0.01 rad, and pitch stays within ±90° so the view never flips.
            if (diagnosticDrag is Point previous && (CurrentElement is 14 or 16 || (CurrentElement == 15 && DiagnosticStereoMode != "Mono")))
            {
                diagnosticYaw += (e.X - previous.X) * .01;
                diagnosticPitch = Math.Clamp(diagnosticPitch + (e.Y - previous.Y) * .01,
                    -Math.PI / 2, Math.PI / 2); diagnosticDrag = e.Location; Invalidate(); return;
            }
            var found = diagnosticPanels.FindIndex(p => p.area.Contains(e.Location));
            // Moving to another panel, or off all panels, cancels any preview and restarts the
            // delay.
            if (found != previewPanel) { previewDelay.Stop(); diagramPreview?.Dismiss(); previewPanel = found; if (found >= 0) previewDelay.Start(); }
        };
        MouseDown += (_, e) => { previewDelay.Stop(); diagramPreview?.Dismiss();
            // Rotation starts only on a left click inside a panel. Capturing the mouse keeps drag
            // events coming when the cursor leaves the control.
            if (e.Button == MouseButtons.Left && (CurrentElement is 14 or 16 || (CurrentElement == 15 && DiagnosticStereoMode != "Mono")) && diagnosticPanels.Any(p => p.area.Contains(e.Location))) { diagnosticDrag = e.Location; Capture = true; } };
        MouseUp += (_, _) => { diagnosticDrag = null; Capture = false; };
        MouseLeave += (_, _) => { previewDelay.Stop(); diagramPreview?.Dismiss(); previewPanel = -1; };
    }
    /// <summary>
    /// Sets p:q to the nearest ratio of 1–8 between the object and the selected body at the middle
    /// epoch, with k = 0. It does nothing without data, a positive period or a positive body axis.
    /// </summary>
    private void ChooseNearestResonance()
    {
        if (data.Length == 0) return;
        double[] row = data[data.Length/2]; double[]? target = diagnostics.Body(row[0], DiagnosticBody);
        // The period comes from the extra data (element 8, in years). Without it this returns NaN
        // and nothing changes.
        double period=ValueAt(row,8);
        if(target is null || !(period>0) || !(target[1]>0)) return;
        // For the Moon the parent value is Earth's parameter from diagnostics. Otherwise the fixed
        // value is used.
        double parentMu=DiagnosticBody!=10?2.9591220828559104e-4:(diagnostics.Body(row[0],3)?[0]??double.NaN);
        // Both rates are in degrees per day. A 2-year period gives 360 / 730.5 ≈ 0.493 °/d; the
        // body's rate converts √(μ/a³) from radians.
        double objectMotion=360/(period*365.25), bodyMotion=Math.Sqrt((parentMu+target[0])/Math.Pow(target[1],3))*180/Math.PI;
        var (p, q, _)=OrbitalDiagnostics.NearestRatio(objectMotion,bodyMotion,8);
        if(p>0){resonanceP.Value=p;resonanceQ.Value=q;resonanceK.Value=0;}
    }
    /// <summary>
    /// Rows inside the visible window; with no window set every row counts.
    /// </summary>
    private double[][] ShownDiagnostics() => data.Where(row => row[0] >= viewStart.GetValueOrDefault(double.NegativeInfinity)
        && row[0] <= viewEnd.GetValueOrDefault(double.PositiveInfinity)).ToArray();
    /// <summary>
    /// Lays out the diagnostic tool row for the chosen view and registers one or four panels. It
    /// ends with the progress marker and the time colour legend, which also sets up legend
    /// hovering.
    /// </summary>
    private void PaintDiagnostics(Graphics g)
    {
		diagnosticPanels.Clear(); scatterHighlights.Clear(); scatterLegendBounds = RectangleF.Empty; scatterLegendEpochs = Array.Empty<double>();
        bool resonance = CurrentElement == 13;
        resonanceP.Visible = resonanceQ.Visible = resonanceK.Visible = nearestResonance.Visible = allResonancePlanets.Visible = resonance;
        foreach (var label in diagnosticTools.Controls.OfType<Label>()) label.Visible = label == diagnosticStereoLabel ? CurrentElement is >= 14 and <= 16 : resonance;
        diagnosticStereo.Visible = CurrentElement is >= 14 and <= 16; diagnosticBody.Visible = resonance || CurrentElement == 15;
		diagnosticTools.Visible = resonance || CurrentElement is >= 14 and <= 16;
        // The final height is worked out before SetBounds: resizing twice per paint would start
        // the next paint.
        int toolsHeight = Math.Max((int)(27 * DisplayDpi.Of(this) / 96f), Font.Height + 8);
        if (diagnosticTools.Visible) toolsHeight = Math.Max(toolsHeight, diagnosticTools.GetPreferredSize(new Size(Math.Max(1, Width - 14), 0)).Height);
        diagnosticTools.SetBounds(7, stopNotice.Bottom + 2, Math.Max(1, Width - 14), toolsHeight);
        // Panels fill the space between the tool row, or the stop notice when no tools show, and
        // the tab strip, with two font heights of margin.
        int top = diagnosticTools.Visible ? diagnosticTools.Bottom + Font.Height*2 : stopNotice.Bottom + Font.Height*2; int bottom = elementTabs.Top - Font.Height*2;
        RectangleF area = new(4, top, Math.Max(1, Width - 8), Math.Max(1, bottom - top));
        double[][] shown = ShownDiagnostics();
                string title = CurrentElement switch { 12 => "xy+ · dedicated element diagnostics", 13 => "Resonances · planar prograde critical angle · candidate only", 14 => "xyz · a/e/i · independently scaled axes · drag to rotate", 15 => "B-plane · incoming osculating hyperbola · formal linear 1σ", _ => "Orbit uncertainty · heliocentric ecliptic J2000 · drag to rotate" };
        g.DrawString(UiText.T(title), Font, Brushes.Black, 7, 6);
        if (message.Length is not 0)
            using (var bold = new Font(Font, FontStyle.Bold))
                TextRenderer.DrawText(g, UiText.T(message), bold, new Rectangle(7, rangeTools.Bottom + 2, Math.Max(1, Width - 14), Font.Height + 5), Color.Red, TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine);
        if (shown.Length == 0) { g.DrawString(UiText.T("No calculated epochs in the visible interval."), Font, Brushes.DimGray, area); return; }
        if (CurrentElement == 12)
        {
            var panels = new (string x, string y, Func<double[], double> fx, Func<double[], double> fy)[] {
                ("q (AU)","Q (AU)",r=>ValueAt(r,2),r=>ValueAt(r,7)), ("e","i (°)",r=>ValueAt(r,1),r=>ValueAt(r,3)),
                ("e cosϖ","e sinϖ",r=>OrbitalDiagnostics.EccentricityVector(r[3],r[6],r[7]).Item1,r=>OrbitalDiagnostics.EccentricityVector(r[3],r[6],r[7]).Item2),
                ("1/a (AU⁻¹)","q (AU)",r=>r[2] is not 0?1/r[2]:double.NaN,r=>r[4]) };
            // Wide controls, over 70 font heights, place the four panels in one row; narrower ones
            // use a 2×2 grid.
            int columns = Width > Font.Height*70 ? 4 : 2, rows = 4/columns;
            for (int panel = 0; panel < 4; panel++)
            {
                var p = panels[panel];
                RectangleF cell = new(area.Left + panel%columns*area.Width/columns, area.Top + panel/columns*area.Height/rows, area.Width/columns, area.Height/rows);
                // Each cell is registered for previews. shown and the axis pair are captured so
                // the preview can redraw the same data.
                RegisterPanel(g, cell, (graphics, bounds) => PaintDiagnosticPair(graphics, bounds, shown, p.x, p.y, p.fx, p.fy));
            }
        }
        else if (CurrentElement == 13)
            RegisterPanel(g, area, (graphics, bounds) => PaintResonance(graphics, bounds, shown));
        else if (CurrentElement == 15)
            RegisterPanel(g, area, (graphics, bounds) => PaintBPlane(graphics, bounds, shown));
        else RegisterPanel(g, area, (graphics, bounds) => PaintDiagnosticSpace(graphics, bounds, shown, CurrentElement == 16));
        PaintComputation(g, area, shown[0][0], shown[^1][0]); PaintDiagnosticLegend(g, shown);
    }
    /// <summary>
    /// Draws a panel now and stores a preview version of it. Views 14–16 are drawn once per stereo
    /// eye, with diagnosticEye set for that eye and restored afterwards even if drawing throws.
    /// </summary>
    private void RegisterPanel(Graphics g, RectangleF area, Action<Graphics, RectangleF> draw)
    {
        void Render(Graphics graphics, RectangleF bounds)
        {
            if (CurrentElement is >= 14 and <= 16)
                StereoDiagram.Draw(graphics, bounds, DiagnosticStereoMode, (eyeGraphics, eyeBounds, eye) => { var old = diagnosticEye; diagnosticEye = eye; try { draw(eyeGraphics, eyeBounds); } finally { diagnosticEye = old; } });
            else draw(graphics, bounds);
        }
        Render(g, area);
        // The preview sets drawingPreview around the same drawing so it adds no hit boxes or
        // control moves for the preview surface.
        void Preview(Graphics graphics, RectangleF bounds) { bool old = drawingPreview; drawingPreview = true; try { Render(graphics, bounds); } finally { drawingPreview = old; } }
        diagnosticPanels.Add((area, Preview));
    }
    /// <summary>
    /// "R" formatting writes yaw and pitch so they read back as the same doubles.
    /// </summary>
    internal Dictionary<string, string> CaptureDiagnosticSettings() => new()
    {
        ["elements.stereo"] = DiagnosticStereoMode,
        ["elements.yaw"] = diagnosticYaw.ToString("R", CultureInfo.InvariantCulture),
        ["elements.pitch"] = diagnosticPitch.ToString("R", CultureInfo.InvariantCulture)
    };

    /// <summary>
    /// Unknown modes and unparsable or non-finite angles are skipped, keeping the current values.
    /// Pitch is clamped as during dragging.
    /// </summary>
    internal void RestoreDiagnosticSettings(IReadOnlyDictionary<string, string> settings)
    {
        if (settings.TryGetValue("elements.stereo", out string? stereo) && StereoDiagram.IsMode(stereo)) DiagnosticStereoMode = stereo;
        if (settings.TryGetValue("elements.yaw", out string? yaw) && double.TryParse(yaw, NumberStyles.Float, CultureInfo.InvariantCulture, out double y) && double.IsFinite(y)) diagnosticYaw = y;
        if (settings.TryGetValue("elements.pitch", out string? pitch) && double.TryParse(pitch, NumberStyles.Float, CultureInfo.InvariantCulture, out double p) && double.IsFinite(p)) diagnosticPitch = Math.Clamp(p, -Math.PI/2, Math.PI/2);
        Invalidate();
    }
    /// <summary>
    /// Square scatter of two derived quantities over the window, coloured by time. When circular,
    /// the y axis is fixed at 0–360 and lines are broken at wrap jumps.
    /// </summary>
    private void PaintDiagnosticPair(Graphics g, RectangleF bounds, double[][] rows, string nameX, string nameY,
        Func<double[], double> fx, Func<double[], double> fy, bool circular=false)
    {
        // Only points where both functions are finite are drawn, so NaN critical angles or
        // undefined Q values leave gaps.
        double[][] valid = rows.Where(r => double.IsFinite(fx(r)) && double.IsFinite(fy(r))).ToArray();
        if (valid.Length is 0) { g.DrawString(UiText.T("No finite values"), Font, Brushes.DimGray, bounds); return; }
        var ax = DiagnosticAxis(valid.Select(fx));
        var ay = circular ? ElementAngleGeometry.BoundedAxis(0, 360, 360) : DiagnosticAxis(valid.Select(fy));
        float labelWidth = ScatterTicks(ay, 5).Max(t => g.MeasureString(t.label, Font).Width) + 10;
        float side = Math.Max(1, Math.Min(bounds.Width - labelWidth - 16, bounds.Height - Font.Height*(4.5f)));
        var plot = new RectangleF(bounds.Left + labelWidth, bounds.Top + Font.Height*(1.3f), side, side);
        DrawDiagnosticAxes(g, plot, ax, ay, nameX, nameY);
        var state = g.Save(); g.SetClip(plot); PointF? previous=null; double previousY=0;
        foreach (var row in valid)
        {
            PointF p = new(X(fx(row)), Y(fy(row)));
            // Colours use the full rows' first and last epochs, so points keep the same colour
            // across all panels.
            using var brush = new SolidBrush(EpochColor((row[0]-rows[0][0])/Math.Max(1e-12,rows[^1][0]-rows[0][0])));
            using var pen = new Pen(brush, 1.2f);
            if (previous is PointF last && (!circular || Math.Abs(fy(row)-previousY) < 180)) g.DrawLine(pen, last, p);
            g.FillEllipse(brush, p.X - 2, p.Y - 2, 4, 4); previous = p; previousY = fy(row);
                        // The point at the hovered legend epoch gets a ring, and its position is
                        // recorded.
                        if (scatterHoverEpoch == row[0]) { g.DrawEllipse(Pens.Black, p.X-6, p.Y-6, 12, 12); scatterHighlights.Add((p, row[0])); }
            if (!drawingPreview) hits.Add((new(p.X - 5, p.Y - 5, 10, 10), $"{ElementEpochPlan.Civil(row[0]):yyyy-MM-dd HH:mm:ss} {timeScale}\n" +
                $"{nameX}: {fx(row):G17}\n{nameY}: {fy(row):G17}\nCenter: {CenterName(displayCenter)}"));
        }
        g.Restore(state);

        float X(double x) => plot.Left + (float)((x - ax.Offset - ax.Minimum) / (ax.Maximum - ax.Minimum)) * plot.Width;
        float Y(double y) => plot.Bottom - (float)((y - ay.Offset - ay.Minimum) / (ay.Maximum - ay.Minimum)) * plot.Height;
    }
    /// <summary>
    /// Callers pass at least one finite value. Equal values are padded by the larger of 1e-4 of
    /// their size and 1e-6, so 5.0 gives 4.9995 to 5.0005.
    /// </summary>
    private static PreciseAxis DiagnosticAxis(IEnumerable<double> values)
    {
        var finite = values.Where(double.IsFinite).ToArray(); double low=finite.Min(), high=finite.Max();
        if (low == high) { double pad=Math.Max(Math.Abs(low)*1e-4,1e-6); low-=pad; high+=pad; }
        return PreciseAxis.Create(low, high);
    }
    private void DrawDiagnosticAxes(Graphics g, RectangleF plot, PreciseAxis ax, PreciseAxis ay, string nameX, string nameY)
    {
        using var grid=new Pen(Color.FromArgb(28,80,80,80),0.7f);
        float xLabelWidth=ScatterTicks(ax,5).Max(t=>g.MeasureString(t.label,Font).Width);
        // The x tick count is chosen so the widest label plus 12 pixels fits each interval. The y
        // count allows two font heights per tick.
        foreach(var (value,label) in ScatterTicks(ax,Math.Max(1,(int)(plot.Width/(xLabelWidth+12)))))
        {
            float x=plot.Left+(float)((value-ax.Offset-ax.Minimum)/(ax.Maximum-ax.Minimum))*plot.Width;
            g.DrawLine(grid,x,plot.Top,x,plot.Bottom);
            var size=g.MeasureString(label,Font);
            g.DrawString(label,Font,Brushes.Black,x-size.Width/2,plot.Bottom+4);
        }
        foreach(var (value,label) in ScatterTicks(ay,Math.Max(1,(int)(plot.Height/(Font.Height*2)))))
        {
            float y=plot.Bottom-(float)((value-ay.Offset-ay.Minimum)/(ay.Maximum-ay.Minimum))*plot.Height;
            g.DrawLine(grid,plot.Left,y,plot.Right,y);
            var size=g.MeasureString(label,Font);
            g.DrawString(label,Font,Brushes.Black,plot.Left-size.Width-5,y-size.Height/2);
        }
        g.DrawRectangle(Pens.Gray,plot.X,plot.Y,plot.Width,plot.Height);
        g.DrawString(nameY,Font,Brushes.Black,plot.Left,plot.Top-Font.Height-3);
        float xWidth=g.MeasureString(nameX,Font).Width;
        g.DrawString(nameX,Font,Brushes.Black,plot.Left+(plot.Width-xWidth)/2,plot.Bottom+Font.Height*1.7f);
    }
    /// <summary>
    /// Draws the time colour bar between the first and last dates and stores its bounds and the
    /// epochs, which ScatterLegendHover maps back to an epoch.
    /// </summary>
    private void PaintDiagnosticLegend(Graphics g, double[][] shown)
    {
        RectangleF legend = new(8, elementTabs.Top - Font.Height - 5, Math.Max(1,Width-16), Font.Height);
        string first=$"{ElementEpochPlan.Civil(shown[0][0]):yyyy-MM-dd}", last=$"{ElementEpochPlan.Civil(shown[^1][0]):yyyy-MM-dd}";
        float wFirst=g.MeasureString(first,Font).Width, wLast=g.MeasureString(last,Font).Width;
        g.DrawString(first,Font,Brushes.Black,legend.Left,legend.Top); g.DrawString(last,Font,Brushes.Black,legend.Right-wLast,legend.Top);
        RectangleF scale = new(legend.Left + wFirst + 5, legend.Top + 3, Math.Max(1,legend.Width - wFirst - wLast - 10), Math.Max(3,Font.Height - 6));
        // One hundred slices sample EpochColor from 0 to 1. Each is one pixel wider to hide gaps
        // from rounding.
        for (int i = 0; i < 100; i++) using (var brush = new SolidBrush(EpochColor(i/99.0))) g.FillRectangle(brush, scale.Left + scale.Width*i/100, scale.Top, scale.Width/100 + 1, scale.Height);
        scatterLegendBounds = new(scale.Left, legend.Top, scale.Width, legend.Height);
        scatterLegendEpochs = shown.Select(r => r[0]).ToArray();
                if (scatterHoverEpoch is double epoch) {float x=scale.Left+(float)((epoch-shown[0][0])/Math.Max(1e-12,shown[^1][0]-shown[0][0]))*scale.Width; g.DrawLine(Pens.Black,x,legend.Top-3,x,legend.Bottom);
            g.DrawString($"{ElementEpochPlan.Civil(epoch):yyyy-MM-dd HH:mm:ss} {timeScale}", Font, Brushes.Black, Width / 2, 6); }
    }


    /// <summary>
    /// The pulse stops when paused or not running. It restarts only when a message and a parsed
    /// epoch are both present.
    /// </summary>
    internal void SetComputationPaused(bool paused, bool running)
    {
        if (paused || !running) computationPulse.Stop();
        else if (message.Length > 0 && computationEpoch is not null) computationPulse.Start();
        Invalidate();
    }

    private void InitializeComputationPulse()
    {
        computationPulse.Tick += (_, _) => Invalidate();
    }

    /// <summary>
    /// Finds "epoch=&lt;number&gt;" in a progress message and replaces that text in the message
    /// with the civil date and time scale. The pulse runs only while such an epoch was found.
    /// </summary>
    private void ReadComputationEpoch(string text)
    {
        var match = Regex.Match(text, @"epoch=([0-9.eE+-]+)");
        computationEpoch = null;
        if (match.Success && double.TryParse(match.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double jd) && double.IsFinite(jd))
        {
            computationEpoch = jd;
            message = Regex.Replace(message, @"\s+epoch=[0-9.eE+-]+", "") + " · " + ElementEpochPlan.Civil(jd).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " " + timeScale;
        }
        computationPulse.Enabled = computationEpoch.HasValue;
    }

    /// <summary>
    /// Draws a pulsing red dot at the top of the plot at the epoch being computed, with a hover
    /// label. It draws nothing without a running pulse and a message.
    /// </summary>
    private void PaintComputation(Graphics g, RectangleF plot, double first, double last)
    {
        if (!computationPulse.Enabled || message.Length == 0) return;
        // Without a parsed epoch the dot falls back to the last loaded epoch, then to the window
        // start. Its x is clamped into the plot.
        double jd = computationEpoch ?? data.LastOrDefault()?[0] ?? first;
        float x = plot.Left + (float)(Math.Clamp((jd - first) / Math.Max(1e-12, last - first), 0, 1) * plot.Width);
        float y = plot.Top + 6;
        // A sine with a 1000 ms period varies v from 0 to 1. That gives a radius of 3 to 5 pixels
        // and alpha of 100 to 255.
        double v = (Math.Sin(Environment.TickCount64 * 2 * Math.PI / 1000.0) + 1) / 2;
        float radius = 3 + (float)v * 2;
        using SolidBrush brush = new(Color.FromArgb(100 + (int)(155 * v), Color.Red));
        g.FillEllipse(brush, x - radius, y - radius, 2 * radius, 2 * radius);
        hits.Add((new(x-7,y-7,14,14), UiText.T("Computing Elements at") + " " + ElementEpochPlan.Civil(jd).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " " + timeScale));
    }

    /// <summary>
    /// Index order matters. 0–10 are time curves tied to the column mapping in ValueAt and SigmaAt,
    /// 11 is scatter and 12–16 are diagnostics.
    /// </summary>
    internal static readonly string[] Names =
    {
        "a (AU)", "e", "q (AU)", "i (°)", "Ω (°)", "ω (°)", "M (°)",
        "Q (AU)", "P (yr)", "n (°/d)", "m (mag)", "xy", "xy+", "Resonances", "xyz", "B-plane", "σ orbit"
    };
    /// <summary>
    /// One colour per curve element 0–10. Distance bodies reuse it by body number.
    /// </summary>
    private static readonly Color[] Colors =
    {
        Color.RoyalBlue, Color.DarkRed, Color.ForestGreen, Color.DarkOrange,
        Color.Purple, Color.Teal, Color.DeepPink, Color.SaddleBrown, Color.Indigo,
        Color.DarkCyan, Color.Black
    };

    /// <summary>
    /// Returns tick values in absolute units with labels, using a step no finer than the axis step
    /// and coarse enough for the requested divisions. At most 20 ticks are made.
    /// </summary>
    private static (double value, string label)[] ScatterTicks(PreciseAxis axis, int divisions)
    {
        double step = PreciseAxis.Nice(Math.Max(axis.Step, (axis.Maximum - axis.Minimum) / Math.Max(1, divisions)));
        var exactAxis = axis with { Step = step };
        // The first tick is the first multiple of the step at or above the minimum. With a step of
        // 0.25 and minimum 0.13 it is ceil(0.52) × 0.25 = 0.25. The 1e-9 lets a minimum that is
        // already a multiple keep its tick.
        double first = Math.Ceiling(axis.Minimum / step - 1e-9) * step;
        List<(double, string)> ticks = new();
        for (double value = first; ticks.Count < 20 && value <= axis.Maximum + step * 1e-8; value += step)
            ticks.Add((axis.Offset + value, exactAxis.AbsoluteLabel(value)));
        return ticks.ToArray();
    }
    /// <summary>
    /// Repaints only on a real change, so calling it every mouse move is cheap.
    /// </summary>
    private void ClearScatterHover()
    {
        if (scatterHoverEpoch is null) return;
        scatterHoverEpoch = null;
        Invalidate();
    }

    /// <summary>
    /// Maps the mouse x on the legend to the nearest loaded epoch, makes it the highlighted epoch
    /// and returns a tooltip with all eleven element values. Outside the legend or in time views it
    /// clears the highlight and returns null.
    /// </summary>
    private string? ScatterLegendHover(Point location)
    {
        if (CurrentElement < 11 || distanceMode || scatterLegendEpochs.Length == 0 || !scatterLegendBounds.Contains(location)) { ClearScatterHover(); return null; }
        double[] epochs = scatterLegendEpochs;
        float fraction = Math.Clamp((location.X - scatterLegendBounds.Left) / Math.Max(1, scatterLegendBounds.Width), 0, 1);
        // The legend is linear in time, so a mouse halfway along it asks for the epoch halfway
        // between the first and last.
        double requested = epochs[0] + fraction * (epochs[^1] - epochs[0]);
        int index = Array.BinarySearch(epochs, requested);
        // A miss gives the complement of the next larger index. Ties go to the earlier epoch: for
        // epochs 10, 20, 30, a request of 24 gives 20, since 4 ≤ 6.
        if (index < 0) { index = ~index; if (index == epochs.Length) index--; else if (index > 0 && requested - epochs[index - 1] <= epochs[index] - requested) index--; }
        double epoch = epochs[index];
        if (scatterHoverEpoch != epoch) { scatterHoverEpoch = epoch; Invalidate(); }
        // data is sorted by epoch in LoadSeries, which the binary search with EpochOrder depends
        // on.
        int row = Array.BinarySearch(data, new[] { epoch }, EpochOrder); if (row < 0) { ClearScatterHover(); return null; }
        return $"{ElementEpochPlan.Civil(epoch):yyyy-MM-dd HH:mm:ss} {timeScale}\n" + string.Join('\n', Enumerable.Range(0, 11).Select(i => $"{Names[i]}: {ValueAt(data[row], i):G12}")) + "\n" + UiText.T("Center:") + " " + UiText.T(CenterName(displayCenter));
    }

    /// <summary>
    /// Index of the fourth scatter panel's x element. Writes are clamped to the eleven curve
    /// elements.
    /// </summary>
    internal int ScatterX
    {
        get => scatterX.SelectedIndex;
        set => scatterX.SelectedIndex = Math.Clamp(value, 0, 10);
    }
    internal int ScatterY
    {
        get => scatterY.SelectedIndex;
        set => scatterY.SelectedIndex = Math.Clamp(value, 0, 10);
    }

    private void InitializeScatter()
    {
        scatterX.Items.AddRange(Names.Take(11).Cast<object>().ToArray());
        scatterY.Items.AddRange(Names.Take(11).Cast<object>().ToArray());
        scatterX.SelectedIndex = 2;
        scatterY.SelectedIndex = 1;
        Controls.AddRange(new Control[] { scatterX, scatterY });
        scatterX.Visible = scatterY.Visible = false;
        foreach (var choice in new[] { scatterX, scatterY })
            choice.SelectedIndexChanged += (_, _) => { Invalidate(); SettingsChanged?.Invoke(); };
        foreach (var choice in new[] { scatterX, scatterY })
        {
            choice.DropDownWidth = 160;
            // Owner drawing lets the list text follow the combo font and bounds; each item is
            // drawn left-aligned and vertically centred.
            choice.DrawMode = DrawMode.OwnerDrawFixed;
            choice.DrawItem += (_, e) =>
            {
                e.DrawBackground();
                if (e.Index >= 0) TextRenderer.DrawText(e.Graphics, choice.Items[e.Index]?.ToString(), e.Font, e.Bounds, e.ForeColor, TextFormatFlags.Left | TextFormatFlags.VerticalCenter);
                e.DrawFocusRectangle();
            };
        }
        tips.SetToolTip(scatterX, "Choose the horizontal element for the fourth square scatter plot. Each point uses two elements from the same propagated epoch and reference body. Hover a point for its UTC and full values.");
        tips.SetToolTip(scatterY, "Choose the vertical element for the fourth square scatter plot. Small apparent magnitudes are at the top. The other panels show a versus e, a versus i, and ascending-node Ω versus perihelion argument ω.");
        tips.SetToolTip(selectors[11], "Show four square element-to-element scatter plots over the visible Elements time interval: a/e, a/i, Ω/ω and an editable fourth pair. Axes use rounded numerical divisions with subtle grid lines. Hover points for exact epochs, values and available 1σ errors. Move across the colored time legend to highlight the same epoch in every panel.");
    }

    /// <summary>
    /// Lays out four square scatter panels (a/e, a/i, Ω/ω and the chosen pair) over the window,
    /// then the time legend used for hovering.
    /// </summary>
    private void PaintScatter(Graphics g)
    {
		scatterHighlights.Clear(); scatterTickLabels.Clear(); scatterLegendBounds = RectangleF.Empty; scatterLegendEpochs = Array.Empty<double>();
        g.DrawString(UiText.T("xy · osculating elements at matching epochs · ") + UiText.T(CenterName(displayCenter)), Font, Brushes.Black, 7, 6);
        if (scatterHoverEpoch is double clock) { string clockText = $"{ElementEpochPlan.Civil(clock):yyyy-MM-dd HH:mm:ss} {timeScale}"; var size = g.MeasureString(clockText, Font); g.DrawString(clockText, Font, Brushes.Black, Math.Max(7, Width - size.Width - 10), 6); }
        if (message.Length > 0)
            using (var bold = new Font(Font, FontStyle.Bold))
                TextRenderer.DrawText(g, UiText.T(message), bold, new Rectangle(7, rangeTools.Bottom + 2, Math.Max(1, Width - 14), Font.Height + 5), Color.Red, TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine);
        if (data.Length == 0) return;
        int top = stopNotice.Bottom + Font.Height + 8, bottom = elementTabs.Top - Font.Height - 8;
        // Four columns when the width is at least 75 font heights, else a 2×2 grid.
        int columns = Width >= Font.Height*(75) ? 4 : 2, rows = 4/columns;
        float cellWidth = (Width - 16f) / columns, cellHeight = Math.Max(1, (float)(bottom - top) / rows);
        var pairs = new[] { (0, 1), (0, 3), (4, 5), (ScatterX, ScatterY) };
        // Without a window set, the data ends are used, so every row is included.
        var shown = data.Where(r => r[0] >= viewStart.GetValueOrDefault(data[0][0]) && r[0] <= viewEnd.GetValueOrDefault(data[^1][0])).ToArray();
        for (int panel = 0; panel < 4; panel++)
        {
            var pair = pairs[panel];
            RectangleF cell = new(8 + panel%columns*cellWidth, top + panel/columns*cellHeight, cellWidth, cellHeight);
            int panelIndex=panel;
            RegisterPanel(g,cell,(graphics,bounds)=>PaintScatterPanel(graphics,panelIndex,pair,bounds,shown));
        }
        if (shown.Length != 0)
        {
            RectangleF legend = new RectangleF(8, elementTabs.Top - Font.Height - 6, Math.Max(20, Width - 16), Font.Height);
            string first=ElementEpochPlan.Civil(shown[0][0]).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            string last=ElementEpochPlan.Civil(shown[^1][0]).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            float wF=g.MeasureString(first,Font).Width, wL=g.MeasureString(last,Font).Width;
            g.DrawString(first,Font,Brushes.Black,legend.Left,legend.Top);
            g.DrawString(last,Font,Brushes.Black,legend.Right-wL,legend.Top);
            RectangleF scale=new(legend.Left+wF+5,legend.Top+3,Math.Max(1,legend.Width-wF-wL-10),Math.Max(3,Font.Height-6));
            for(int i=0;i<100;i++) using(SolidBrush brush=new(EpochColor(i/99.0))) g.FillRectangle(brush,scale.Left+scale.Width*i/100,scale.Top,scale.Width/100+1,scale.Height);
            scatterLegendBounds=new RectangleF(scale.Left,legend.Top,scale.Width,legend.Height);
            scatterLegendEpochs=shown.Select(r=>r[0]).ToArray();
            if(scatterHoverEpoch is double selected)
            {
                float x=scale.Left + (float)((selected-shown[0][0])/Math.Max(1e-12,shown[^1][0]-shown[0][0]))*scale.Width;
                g.DrawLine(Pens.Black,x,legend.Top-2,x,legend.Bottom+1);
            }
        }
    }

    /// <summary>
    /// Draws one scatter cell with its own rounded axes. For panel 3 it also places the axis combo
    /// boxes beside the axis names, except during previews.
    /// </summary>
    private void PaintScatterPanel(Graphics g, int panel, (int x, int y) pair, RectangleF cell, double[][] shown)
    {
        double[][] valid = shown.Where(r =>
            double.IsFinite(ScatterValue(r, pair.x)) && double.IsFinite(ScatterValue(r, pair.y))).ToArray();
        if (valid.Length == 0) { g.DrawString(UiText.T("No finite values"), Font, Brushes.DimGray, cell); return; }
        // Axes are built from the valid points only, so rows with NaN in either element do not
        // stretch the scale.
        PreciseAxis ax = ScatterAxis(pair.x), ay = ScatterAxis(pair.y);
        float labelWidth = Math.Max(Font.Height * 4.7f, ScatterTicks(ay, 6).Select(t => g.MeasureString(t.label, Font).Width + 8).DefaultIfEmpty(0).Max());
        float side = Math.Max(12, Math.Min(cell.Width - labelWidth - (Font.Height * 0.7f), cell.Height - (Font.Height * 5.8f)));
        RectangleF plot = new(cell.Left + labelWidth, cell.Top + (Font.Height * 1.6f), side, side);
        var nameX = g.MeasureString(Names[pair.x], Font); var nameY = g.MeasureString(Names[pair.y], Font);
        if (panel != 3) { g.DrawString(Names[pair.y], Font, Brushes.Black, plot.Left, cell.Top); g.DrawString(Names[pair.x], Font, Brushes.Black, plot.Left + (side - nameX.Width)/2, plot.Bottom + (Font.Height * 2.4f)); }
        using var grid = new Pen(Color.FromArgb(30, 80, 80, 80), 0.7f);
        if (panel == 3)
        {
            float left = cell.Left + 8; g.DrawString(Names[pair.y], Font, Brushes.Black, left, cell.Top); g.DrawString(Names[pair.x], Font, Brushes.Black, left, plot.Bottom + (Font.Height * 2.4f));
            int boxWidth = Math.Max(24, Math.Min((int)(cell.Width - Math.Max(nameX.Width, nameY.Width) - 24), (int)(110 * DisplayDpi.Of(this) / 96f)));
            int dropWidth = Math.Max(160, (int)(160 * DisplayDpi.Of(this) / 96f));
        scatterY.DropDownWidth = scatterX.DropDownWidth = dropWidth;
            // The combo boxes are real child controls, so their bounds are set from this layout on
            // each normal paint.
            if (!drawingPreview) scatterY.SetBounds((int)(left + nameY.Width + 6), (int)cell.Top - 3, boxWidth, Font.Height + 9);
        if (!drawingPreview) scatterX.SetBounds((int)(left + nameX.Width + 6), (int)(plot.Bottom + (Font.Height * 2.4f)) - 3, boxWidth, Font.Height + 9);
        }
        float xStep = ScatterTicks(ax, 6).Select(t => g.MeasureString(t.label, Font).Width).DefaultIfEmpty(1).Max() + 10;
        RectangleF? lastXLabel = null;
        foreach (var (value, label) in ScatterTicks(ax, Math.Max(1, (int)(side / xStep))))
        {
            float x = PlotX(value);
            g.DrawLine(grid, x, plot.Top, x, plot.Bottom);
            var size = g.MeasureString(label, Font);
            RectangleF box = new(x - size.Width/2, plot.Bottom + Font.Height*(0.7f), size.Width, size.Height);
            // An x label is drawn only if it fits inside the cell and starts at least 4 pixels
            // after the previous one.
            if (box.Left >= cell.Left && box.Right <= cell.Right && (lastXLabel is not RectangleF last || last.Right + 4 <= box.Left)) { g.DrawString(label, Font, Brushes.Black, box.Location); scatterTickLabels.Add(box); lastXLabel = box; }
        }
        foreach (var (value, label) in ScatterTicks(ay, Math.Max(1, (int)(side / (Font.Height * 2)))))
        {
            float y = PlotY(value);
            g.DrawLine(grid, plot.Left, y, plot.Right, y);
            var size = g.MeasureString(label, Font);
            RectangleF box = new RectangleF(plot.Left - size.Width - 4, y - size.Height / 2, size.Width, size.Height);
            g.DrawString(label, Font, Brushes.Black, box.Location); scatterTickLabels.Add(box);
        }
        var state = g.Save();
        g.SetClip(plot);
        PointF? previous = null;
        double[]? previousRow = null;
        // The time span comes from all shown rows, matching the legend. With one row every point
        // uses the start colour.
        double firstEpoch = shown.Length is 0 ? 0 : shown[0][0], epochSpan = shown.Length > 1 ? shown[^1][0] - firstEpoch : 0;
        foreach (double[] row in valid)
        {
            float x = PlotX(ScatterValue(row, pair.x));
            float y = PlotY(ScatterValue(row, pair.y));
            Color color = EpochColor(epochSpan > 0 ? (row[0] - firstEpoch) / epochSpan : 0);
            using var brush = new SolidBrush(color);
            using var pen = new Pen(color, 1.3f);
            var point = new PointF(x, y);
            // A segment is skipped when Ω, ω or M on either axis changes by more than 180° between
            // samples, because that marks a wrap.
            if (previous is PointF last && previousRow is not null && !((pair.x is >= 4 and <= 6 && Math.Abs(ScatterValue(row, pair.x) - ScatterValue(previousRow, pair.x)) > 180) || (pair.y is >= 4 and <= 6 && Math.Abs(ScatterValue(row, pair.y) - ScatterValue(previousRow, pair.y)) > 180)))
                g.DrawLine(pen, last, point);
            g.FillEllipse(brush, x - 2, y - 2, 4, 4);
            previous = point; previousRow = row;
            if (!drawingPreview) hits.Add((new(x - 5, y - 5, 10, 10), $"{ElementEpochPlan.Civil(row[0]):yyyy-MM-dd HH:mm:ss} {timeScale}\n" +
                $"{Names[pair.x]}: {ScatterValue(row, pair.x):G17}\n" +
                $"{Names[pair.y]}: {ScatterValue(row, pair.y):G17}\n" +
                $"1σ {Names[pair.x]}: {SigmaAt(row, pair.x):G8}\n" +
                $"1σ {Names[pair.y]}: {SigmaAt(row, pair.y):G8}\n" +
                $"Center: {CenterName(displayCenter)}"));
        }
        // The hovered epoch gets a white halo under a black ring and cross hair, so it stays
        // visible on any colour.
        if (scatterHoverEpoch is double selected)
        {
            double[]? row = valid.FirstOrDefault(r => r[0] == selected);
            if (row is not null)
            {
                PointF point = new(PlotX(ScatterValue(row, pair.x)), PlotY(ScatterValue(row, pair.y)));
                using var white = new Pen(Color.White, 5);
                using var black = new Pen(Color.Black, 1.6f);
                g.DrawEllipse(white, point.X - 6, point.Y - 6, 12, 12);
                g.DrawEllipse(black, point.X - 6, point.Y - 6, 12, 12);
                g.DrawLine(black, point.X - 10, point.Y, point.X - 4, point.Y); g.DrawLine(black, point.X + 4, point.Y, point.X + 10, point.Y);
                g.DrawLine(black, point.X, point.Y - 10, point.X, point.Y - 4); g.DrawLine(black, point.X, point.Y + 4, point.X, point.Y + 10);
                if (!drawingPreview) scatterHighlights.Add((point, selected));
            }
        }
        g.Restore(state);
        g.DrawRectangle(Pens.Gray, plot.X, plot.Y, plot.Width, plot.Height);

        // Inclination is passed through its helper. Ω, ω and M are wrapped into 0–360 here, unlike
        // the unwrapped time plot.
        double ScatterValue(double[] r, int element) => element == 3 ? ElementAngleGeometry.Inclination(ValueAt(r, element))
            : element is >= 4 and <= 6 ? ElementAngleGeometry.Normalize(ValueAt(r, element)) : ValueAt(r, element);
        PreciseAxis ScatterAxis(int index)
        {
            double low = valid.Min(r => ScatterValue(r, index)), high = valid.Max(r => ScatterValue(r, index));
            if (low == high) { double pad = Math.Max(Math.Abs(low) * 1e-4, 1e-6); low -= pad; high += pad; }
            // Angle axes are bounded to their period, 180 for i and 360 for the others. A single
            // repeated value is padded as in DiagnosticAxis.
            return index is >= 3 and <= 6 ? ElementAngleGeometry.BoundedAxis(low, high, index == 3 ? 180 : 360) : PreciseAxis.Create(low, high);
        }
        float PlotX(double value) => plot.Left + (float)((value - ax.Offset - ax.Minimum) / (ax.Maximum - ax.Minimum)) * plot.Width;
        float PlotY(double value)
        {
            float fraction = (float)((value - ay.Offset - ay.Minimum) / (ay.Maximum - ay.Minimum));
            // The magnitude axis runs top-down, matching the time plot, so smaller magnitudes
            // appear higher.
            return pair.y == 10 ? plot.Top + fraction * plot.Height : plot.Bottom - fraction * plot.Height;
        }
    }
    /// <summary>
    /// Maps 0–1 to a blue-to-green-to-red ramp. 0 gives (30, 80, 220), 0.5 gives (30, 230, 100), 1
    /// gives (250, 60, 100). Out-of-range input is clamped.
    /// </summary>
    internal static Color EpochColor(double fraction)
    {
        double f = Math.Clamp(fraction, 0, 1);
        if (f >= .5) return Color.FromArgb((int)(30 + (440 * (f - .5))), (int)(230 - (340 * (f - .5))), 100);
        return Color.FromArgb(30, (int)(80 + 300*f), (int)(220 - 240*f));
    }
    /// <summary>
    /// Compares rows by epoch only, for the binary search in ScatterLegendHover.
    /// </summary>
    private static readonly IComparer<double[]> EpochOrder = Comparer<double[]>.Create((a,b)=>a[0].CompareTo(b[0]));

    private void FocusOnClick(object? sender, EventArgs e) => Focus();

    /// <summary>
    /// Raises the propagation request only for a positive finite limit; otherwise it shows the same
    /// error text as RequestRange.
    /// </summary>
    private void PropagateLimitClick(object? sender, EventArgs e)
    {
        if (double.TryParse(sigmaLimit.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double limit) && double.IsFinite(limit) && limit > 0)
        {
            PropagateToLimitRequested?.Invoke(limit);
            return;
        }
        ShowMessage("Enter a positive positional 1σ limit in AU.");
    }

    /// <summary>
    /// A sigma edit re-requests the current window. It is ignored during ConfigureRange and before
    /// any data are loaded.
    /// </summary>
    private void SigmaLimitChanged(object? sender, EventArgs e)
    {
        if (!configuringRange && data.Length != 0) RequestRange(viewStart ?? data[0][0], viewEnd ?? data[^1][0]);
    }

    /// <summary>
    /// Only checking the box requests the current window; unchecking just turns automatic extension
    /// off.
    /// </summary>
    private void AutoRangeChanged(object? sender, EventArgs e)
    {
        if (!configuringRange && autoRange.Checked && data.Length != 0) RequestRange(viewStart ?? data[0][0], viewEnd ?? data[^1][0]);
    }

    private void ApplyRangeClick(object? sender, EventArgs e) => RequestRange(rangeStart.JulianValue, rangeEnd.JulianValue);

    /// <summary>
    /// Time panning works only in the curve and distance views, with a left click inside the last
    /// plot and a window already set.
    /// </summary>
    private void StartDrag(object? sender, MouseEventArgs e)
    {
        if ((CurrentElement < 11 || distanceMode) && e.Button == MouseButtons.Left && lastPlot.Contains(e.Location) && viewStart.HasValue && viewEnd.HasValue)
        {
            dragging = e.Location;
            dragStart = viewStart.Value;
            dragEnd = viewEnd.Value;
            Capture = true;
        }
    }

    private void EndDrag(object? sender, MouseEventArgs e)
    {
        if (dragging is null) return;
        dragging = null;
        Capture = false;
        // A finished drag requests the new window only when automatic range is on; otherwise the
        // pan stays a view change.
        if (autoRange.Checked && viewStart.HasValue && viewEnd.HasValue) RequestRange(viewStart.Value, viewEnd.Value);
    }

    /// <summary>
    /// The shift is measured from the window at drag start. Dragging 50 pixels right on a 500-pixel
    /// plot spanning 100 days moves the window 10 days earlier.
    /// </summary>
    private void DragTime(object? sender, MouseEventArgs e)
    {
        if (dragging is not Point start || !(lastPlot.Width > 0)) return;
        double shift = (start.X - e.X) * (dragEnd - dragStart) / lastPlot.Width;
        double first = dragStart + shift, last = dragEnd + shift;
        ClampViewport(ref first, ref last);
        viewStart = first; viewEnd = last;
        Invalidate();
    }

    private void ZoomTime(object? sender, MouseEventArgs e)
    {
        // Zooming needs a time view, loaded data and the mouse inside the last plot. Marking the
        // event handled keeps a parent from scrolling.
        if (CurrentElement >= 11 && !distanceMode || data.Length == 0 || !lastPlot.Contains(e.Location)) return;
        if (e is HandledMouseEventArgs handled) handled.Handled = true;
        double first = viewStart ?? data[0][0], last = viewEnd ?? data[^1][0];
        float fraction = Math.Clamp((e.X - lastPlot.Left) / lastPlot.Width, 0f, 1f);
        double anchor = first + fraction * (last - first);
        // One wheel notch (delta 120) scales the span by 0.8. The date under the cursor stays put:
        // from 0–100 with the cursor at the middle, the new window is 10–90.
        double span = (last - first) * Math.Pow(1.25, -e.Delta / 120d);
        double start = anchor - fraction * span, end = start + span;
        ClampViewport(ref start, ref end);
        viewStart = start; viewEnd = end;
        Invalidate();
        // With automatic range each notch requests the new window immediately, unlike dragging,
        // which waits for release.
        if (autoRange.Checked) RequestRange(viewStart.Value, viewEnd.Value);
    }

    private void ResetViewportRequested(object? sender, EventArgs e) => ResetViewport();

    private void ToolsResized(object? sender, EventArgs e) => LayoutTools();

    private void ToolsChanged(object? sender, EventArgs e) => LayoutTools();

    private void ToolsLayout(object? sender, LayoutEventArgs e) => LayoutTools();

    /// <summary>
    /// The ErrorBands setter already updates the button text and repaints.
    /// </summary>
    private void ToggleErrors(object? sender, EventArgs e)
    {
        ErrorBands = !ErrorBands;
        errors.Text = ErrorBands ? "Errors: bands" : "Errors: bars";
        Invalidate();
    }

    private void ErrorRangeChanged(object? sender, EventArgs e) => Invalidate();

    /// <summary>
    /// A legend hover takes precedence. Otherwise the last hit box under the mouse supplies the
    /// tooltip; with no match the default tuple's null text becomes empty.
    /// </summary>
    private void ShowHoverTip(object? sender, MouseEventArgs e) =>
        tips.SetToolTip(this, ScatterLegendHover(e.Location) ?? hits.LastOrDefault(hit => hit.area.Contains(e.Location)).text ?? "");

    /// <summary>
    /// Leaving the control removes the legend highlight and the tooltip so neither stays behind.
    /// </summary>
    private void HideHoverTip(object? sender, EventArgs e)
    {
        ClearScatterHover();
        tips.SetToolTip(this, "");
    }
}
