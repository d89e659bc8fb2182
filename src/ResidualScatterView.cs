namespace FindOrbGui;

/// <summary>
/// Scatter plot of astrometric residuals (RA / Dec, arcseconds), or of timing corrections (Δt RA / Δt Dec, seconds).
/// Markers use their station's colour, and hovering shows the observation. A click highlights a station.
/// A click on empty space clears the highlight, and a double-click resets the zoom.
/// The displayed range follows the coarsest axis, so the plot stays square.
/// </summary>
sealed class ResidualScatterView : Control
{
    readonly UiToolTip tooltip = new() { AutoPopDelay = 30000 };
    string? highlightedStation;
    Point? clickStart;
    Point? dragStart;
    PointF pan;
    bool dragged;                         // whether the current left-click is actually a pan drag (moved > 4 px from the press point)

    public string? HighlightedStation => highlightedStation;
    /// <summary>The observation row under the cursor when the right mouse button was pressed, or null.</summary>
    public ObservationRow? ContextObservation { get; private set; }
    /// <summary>The station of the right-clicked marker or footer label, or null.</summary>
    public string? ContextStation { get; private set; }
    public void SetStationNames(IReadOnlyDictionary<string, string> names) => stationNames = names;
    public bool TimeMode => timeMode;
    IReadOnlyList<ObservationRow> rows = [];
    IReadOnlyDictionary<string, Color> colors = new Dictionary<string, Color>();
    bool timeMode;                       // false = astrometric residuals (arcsec), true = timing corrections (s)
    bool colorMode;                      // whether per-station colours are used
    readonly List<(RectangleF Rect, ObservationRow Row)> markers = [];
    readonly List<(RectangleF Rect, string Code)> legendMarkers = [];  // footer station labels (click to highlight)
    IReadOnlyDictionary<string, string> stationNames = new Dictionary<string, string>();
    double unitsScale = 1, zoom = 1;
    ObservationRow? hovered;
    string? hoveredLegend;
    double centerX, centerY;                                                   // viewport centre in (arc)second units
    string? dataKey;                                                           // observation/station selection the current view belongs to

    /// <summary>Installs a new data set. A different data set resets the zoom and recentres the viewport.</summary>
    public void SetData(IReadOnlyList<ObservationRow> observations,
        IReadOnlyDictionary<string, Color> stationColors, bool useColors)
    {
        // The key is only the count plus the first and last Obs80 lines, so a new set with the
        // same count and the same ends keeps the current zoom and centre.
        string key = $"{observations.Count}/{observations.FirstOrDefault()?.Obs80}/{observations.LastOrDefault()?.Obs80}";
        if (key != dataKey) { zoom = 1; centerX = centerY = 0; dataKey = key; }
        rows = observations;
        colors = stationColors;
        colorMode = useColors;
        // A fresh selection can make the highlighted station disappear from the plot;
        // keeping the stale highlight would show a "selected" marker on nothing at all.
        if (!rows.Any(row => row.Station == highlightedStation)) highlightedStation = null;
        Invalidate();
    }

    public ResidualScatterView()
    {
        DoubleBuffered = true;
        ResizeRedraw = true;
        SetStyle(ControlStyles.Selectable, true);          // mouse wheel acts only on the focused control; focused when the mouse enters it
        MouseEnter += (_, _) => Focus();
        BackColor = Color.White;

        MouseWheel += (_, e) =>
        {
            var plot = Plot;
            if (!plot.Contains(e.Location)) return;
            float x = e.X - plot.Left - plot.Width / 2f, y = e.Y - plot.Top - plot.Height / 2f;
            // Screen y grows downward while Dec grows upward, hence the subtraction for the
            // vertical data coordinate.
            double fixedX = centerX + x / unitsScale, fixedY = centerY - y / unitsScale;            // fixed point = the data point under the cursor
            // Markers are hit-tested last-first because later rows are painted on top, so the
            // topmost marker wins.
            ObservationRow? anchor = markers.LastOrDefault(marker => marker.Rect.Contains(e.Location)).Row;  // a marker under the cursor becomes the zoom focus
            if (anchor != null && (timeMode ? anchor.DeltaTimeRa : anchor.Ra) is { } anchorX && (timeMode ? anchor.DeltaTimeDec : anchor.Dec) is { } anchorY
                && double.IsFinite(anchorX) && double.IsFinite(anchorY))
            { fixedX = anchorX; fixedY = anchorY; }
            double oldZoom = zoom;
            // One wheel notch (Delta 120) zooms by 1.25; two notches give 1.5625. The clamp keeps
            // zoom between 0.1 and 1e12, so a clamped notch changes the scale by less than 1.25.
            zoom = Math.Clamp(zoom * Math.Pow(1.25, e.Delta / 120.0), 0.1, 1e12);
            // unitsScale is rescaled by the actual zoom ratio, not the raw factor, so the clamp is
            // honoured until OnPaint recomputes it from fitScale.
            unitsScale *= zoom / oldZoom;
            // Solving for the centre keeps the anchor at the same pixel offset from the plot
            // centre after the scale change.
            centerX = fixedX - x / unitsScale; centerY = fixedY + y / unitsScale;
            Invalidate();
        };

        MouseDown += (_, e) =>
        {
            if (e.Button == MouseButtons.Right)
            {
                // A right press records both the marker and the station before the context menu
                // opens; a footer label supplies the station only when no marker is under the
                // cursor.
                ContextObservation = markers.LastOrDefault(marker => marker.Rect.Contains(e.Location)).Row;
                ContextStation = ContextObservation?.Station
                    ?? legendMarkers.LastOrDefault(marker => marker.Rect.Contains(e.Location)).Code;
            }
            if (e.Button != MouseButtons.Left) return;
            // clickStart stays at the press point for the 4 px threshold, while dragStart moves
            // with each pan step.
            clickStart = dragStart = e.Location;
            dragged = false;
        };

        MouseUp += (_, e) =>
        {
            // A click that hits neither a label nor a marker sets the highlight to null, which
            // clears it.
            if (e.Button == MouseButtons.Left && clickStart != null && !dragged) HighlightAt(e.Location);   // a click, not the end of a pan drag
            dragStart = clickStart = null;
        };
        DoubleClick += (_, _) => { zoom = 1; centerX = centerY = 0; pan = PointF.Empty; Invalidate(); };
    }

    protected override void Dispose(bool disposing) { if (disposing) tooltip.Dispose(); base.Dispose(disposing); }

    void HighlightAt(Point location)
    {
        // Clicking a station's footer label selects that station in both plot modes, exactly like clicking its markers.
        string? station = legendMarkers.LastOrDefault(item => item.Rect.Contains(location)).Code
            ?? markers.LastOrDefault(item => item.Rect.Contains(location)).Row?.Station;
        highlightedStation = station;
        Invalidate();
    }

    /// <summary>Recentres on the current data and clears the highlighted station.</summary>
    public void ResetView()
    {
        zoom = 1; centerX = centerY = 0; highlightedStation = null; pan = PointF.Empty; Invalidate();
    }

    /// <summary>Switches between astrometric residuals and timing corrections, resetting zoom and centre.</summary>
    public void ToggleMode()
    {
        timeMode = !timeMode;
        zoom = 1; centerX = centerY = 0;
        Invalidate();
    }

    /// <summary>Legend columns are fitted to the available width, and the plot leaves room for every legend line.</summary>
    RectangleF Plot
    {
        get
        {
            // Each legend entry takes 58 px; the 88 px is the plot's left and right margins, and
            // at least one column is kept.
            int columns = Math.Max(1, (Width - 88) / 58);
            int legendRows = (int)Math.Ceiling(rows.Select(row => row.Station).Distinct().Count() / (double)columns);
            // Example: 10 stations in 4 columns give 3 legend rows, so the plot loses 51 px of
            // height. Both sides are floored at 50 px.
            return new RectangleF(65, 34, Math.Max(50, Width - 88), Math.Max(50, Height - 95 - legendRows * 17));
        }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (dragStart is Point start)
        {
            // Manhattan distance from the press; within 4 px the move is ignored, so a shaky click
            // still counts as a click.
            if (clickStart is Point press && Math.Abs(e.X - press.X) + Math.Abs(e.Y - press.Y) <= 4) return;   // not yet a real drag
            dragged = true;
            // Drag deltas are taken from the previous move position, so panning accumulates step
            // by step; the sign on y is opposite because Dec points up.
            centerX -= (e.X - start.X) / unitsScale;
            centerY += (e.Y - start.Y) / unitsScale;
            dragStart = e.Location;
            Invalidate();
            return;
        }
        var over = markers.LastOrDefault(item => item.Rect.Contains(e.Location)).Row;
        // Footer station label: show the station's name.
        var legendOver = legendMarkers.LastOrDefault(item => item.Rect.Contains(e.Location)).Code;
        // The tooltip is only reset when the hovered marker or label changes, so it does not
        // flicker on every move.
        if (ReferenceEquals(over, hovered) && legendOver == hoveredLegend) return;
        hovered = over;
        hoveredLegend = legendOver;
        string StationLabel(string code) => stationNames.TryGetValue(code, out string? name) ? name : "Station " + code;
        tooltip.SetToolTip(this, over == null
            ? (legendOver == null ? null : StationLabel(legendOver))
            : $"{over.Obs80}\n{StationLabel(over.Station)} · {over.Date}\n"
              + (over.Included ? "Point: included in the fit.\n" : "Cross: excluded from the fit (manual selection or rejection).\n")
              + (timeMode
                ? $"Δt RA {ObservationRow.Format(over.DeltaTimeRa, "s")} · Δt Dec {ObservationRow.Format(over.DeltaTimeDec, "s")} · Δt total {ObservationRow.Format(over.DeltaTimeTotal, "s")}"
                : $"res. RA {ObservationRow.Format(over.Ra, "\"")} · res. Dec {ObservationRow.Format(over.Dec, "\"")} · total {ObservationRow.Format(over.Total, "\"")}"));
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        Graphics graphics = e.Graphics;
        graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        graphics.Clear(Color.White);
        // Hit lists are rebuilt on each paint, so mouse handlers always test against the last
        // drawn layout.
        markers.Clear();
        legendMarkers.Clear();

        var codes = rows.Select(row => row.Station).Distinct().OrderBy(code => code).ToArray();

        string heading = timeMode ? "Δt residuals · RA / Dec (seconds)" : "Position residuals · RA / Dec (arcseconds)";
        graphics.DrawString(UiText.T(heading), Font, Brushes.Black, 12, 8);
        var plot = Plot;
        // The plotted values follow the active mode; only finite pairs count.
        double[] points = [.. rows.Select(row => timeMode ? (row.DeltaTimeRa, row.DeltaTimeDec) : (row.Ra, row.Dec))
            .Where(point => point.Item1 is { } x && point.Item2 is { } y && double.IsFinite(x) && double.IsFinite(y)).Select(point => Math.Max(Math.Abs(point.Item1!.Value), Math.Abs(point.Item2!.Value)))];
        // The early return leaves the hit lists empty, so clicks and hovers find nothing.
        if (points.Length == 0) { graphics.DrawString(UiText.T("No finite data are available for this view."), Font, Brushes.DimGray, 16, 50); return; }
        double max = points.Max();
        // Rounds up to a 1, 2 or 5 step per decade, e.g. 0.37 becomes 0.5 and 13 becomes 20; the
        // 1e-30 floor avoids Log10 of zero.
        double NiceStep(double range) { double power = Math.Pow(10, Math.Floor(Math.Log10(Math.Max(range, 1e-30)))); double fraction = range / power; return (fraction <= 1 ? 1 : fraction <= 2 ? 2 : fraction <= 5 ? 5 : 10) * power; }
        // All-zero data still gets a range of ±1.12 rather than a divide by zero.
        if (max == 0) max = 1;
        // A 12% margin keeps the outermost markers off the frame.
        max *= 1.12;
        // The scale uses height only, with the same scale on both axes; e.g. a 400 px plot and max
        // 2.24 give about 89 px per unit.
        double fitScale = plot.Height / (2 * max);                                       // pixels per unit before zooming
        double scale = fitScale * zoom;
        unitsScale = scale;
        float originX = plot.Left + plot.Width / 2f, originY = plot.Top + plot.Height / 2f;
        // The tick spacing aims at about nine grid lines across the longer side of the plot.
        double tick = NiceStep(Math.Max(plot.Width, plot.Height) / scale / 9);

        using var grid = new Pen(Color.FromArgb(224, 230, 238));
        using var axis = new Pen(Color.FromArgb(116, 126, 143));
        graphics.SetClip(plot);
        // Grid index ranges come from the visible data span in tick units, so lines cover the view
        // at any pan or zoom.
        double firstX = Math.Floor(((plot.Left - originX) / scale + centerX) / tick), lastX = Math.Ceiling(((plot.Right - originX) / scale + centerX) / tick);
        double firstY = Math.Floor(((originY - plot.Bottom) / scale + centerY) / tick), lastY = Math.Ceiling(((originY - plot.Top) / scale + centerY) / tick);
        for (double i = firstX; i <= lastX; i++)
        { float screen = originX + (float)((i * tick - centerX) * scale); graphics.DrawLine(i == 0 ? axis : grid, screen, plot.Top, screen, plot.Bottom); }
        for (double j = firstY; j <= lastY; j++)
        { float screen = originY - (float)((j * tick - centerY) * scale); graphics.DrawLine(j == 0 ? axis : grid, plot.Left, screen, plot.Right, screen); }
        for (int i = 0; i < rows.Count; i++)
        {
            var row = rows[i];
            if ((timeMode ? row.DeltaTimeRa : row.Ra) is not { } ra || (timeMode ? row.DeltaTimeDec : row.Dec) is not { } dec || !double.IsFinite(ra) || !double.IsFinite(dec)) continue;
            float x = originX + (float)((ra - centerX) * scale), y = originY - (float)((dec - centerY) * scale);
            if (!plot.Contains(x, y)) continue;
            Color color = colorMode && colors.TryGetValue(row.Station, out var stationColor) ? stationColor : Color.DarkSlateBlue;
            bool emphasized = row.Station == highlightedStation;
            // Without a highlight, every station is shown at full strength; with a selected station, dim the others (mixed towards white).
            if (highlightedStation != null && !emphasized) color = Color.FromArgb(205 + color.R / 6, 205 + color.G / 6, 205 + color.B / 6);
            using var brush = new SolidBrush(color);
            if (row.Included) graphics.FillEllipse(brush, x - 4, y - 4, 8, 8);
            else { using var pen = new Pen(color, 1.5f); graphics.DrawLine(pen, x - 4, y - 4, x + 4, y + 4); graphics.DrawLine(pen, x - 4, y + 4, x + 4, y - 4); }
            if (emphasized) { using var ring = new Pen(color, 2); graphics.DrawEllipse(ring, x - 6, y - 6, 12, 12); }
            // The hit box is 14 px square, wider than the 8 px marker, to make it easier to hover
            // and click.
            if (plot.Contains(x, y)) markers.Add((new RectangleF(x - 7, y - 7, 14, 14), row));
        }
        graphics.ResetClip();

        for (double i = firstX; i <= lastX; i++)
        { float x = originX + (float)((i * tick - centerX) * scale); if (x < plot.Left || x > plot.Right) continue; string text = UiText.T((i * tick).ToString("F" + Math.Clamp((int)-Math.Floor(Math.Log10(tick)), 0, 14), System.Globalization.CultureInfo.InvariantCulture)); graphics.DrawString(text, Font, Brushes.DimGray, x - 15, plot.Bottom + 4); }
        // The zero label is skipped on the y axis only, so the two axes do not label the shared
        // corner twice.
        for (double j = firstY; j <= lastY; j++) { float y = originY - (float)((j * tick - centerY) * scale); if (j == 0 || y < plot.Top || y > plot.Bottom) continue; string text = UiText.T((j * tick).ToString("F" + Math.Clamp((int)-Math.Floor(Math.Log10(tick)), 0, 14), System.Globalization.CultureInfo.InvariantCulture)); graphics.DrawString(text, Font, Brushes.DimGray, plot.Left - 52, y - 7); }
        graphics.DrawString(UiText.T(timeMode ? "Δt RA (s)" : "res. RA (\")"), Font, Brushes.Black, plot.Right - 80, Height - 25);
        graphics.TranslateTransform(10, plot.Bottom - 5); graphics.RotateTransform(-90); graphics.DrawString(UiText.T(timeMode ? "Δt Dec (s)" : "res. Dec (\")"), Font, Brushes.Black, 0, 0); graphics.ResetTransform();
        graphics.DrawString(UiText.T("Click: station · Empty: clear · Wheel: zoom at cursor · Drag: pan · × excluded"), Font, Brushes.DimGray, 75, Height - 25);

        // Station legend (both plot modes): colour swatch + code; click a station to highlight it.
        if (codes.Length > 0)
        {
            float x = plot.Left, y = plot.Bottom + 23;
            foreach (var code in codes)
            {
                // Wraps at 50 px before the right edge, matching the 58 px columns Plot reserves
                // rows for.
                if (x + 50 > plot.Right) { x = plot.Left; y += 16; }
                bool emphasized = code == highlightedStation;
                using var brush = new SolidBrush(colorMode && colors.TryGetValue(code, out var color) ? color : Color.DarkSlateBlue);
                graphics.FillEllipse(brush, x, y + 3, 7, 7);
                using var font = new Font(Font, emphasized ? FontStyle.Bold : FontStyle.Regular);
                graphics.DrawString(UiText.T(code), font, emphasized ? Brushes.Black : Brushes.DimGray, x + 10, y);
                // Label hit boxes are 54x17, slightly wider than the swatch plus code, and are
                // recorded for click and hover.
                legendMarkers.Add((new RectangleF(x, y, 54, 17), code));
                x += 58;
            }
        }
    }
}
