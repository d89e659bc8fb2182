/*
 * Builds the workbench's context menus and carries out their actions. The time-field menu fills in
 * asynchronously with solar events for a surface observer. Progress messages from a calculation
 * route reach the status line on the UI thread. The text accessors feed copy, save and print
 * commands, each preferring the current selection over the whole text. Observation and
 * scatter-plot menus remove their previously tagged dynamic items and rebuild them on every
 * opening. The last helper decides whether automatic element-epoch extension may go on past one
 * end of the plan.
 */
using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;

namespace FindOrbGui;

internal sealed partial class MainForm : Form
{
    /// <summary>Populates the time command with solar events in UTC and the observation zone.</summary>
    private async void BuildObservationMenu(UiContextMenu menu, Func<double> current, Action<double> choose, Func<TimeZoneInfo> getZone)
    {
        // Each opening takes a new request number, and results are applied only while it still
        // matches eventMenuRequest, so a newer opening makes an older, slower calculation discard
        // its results.
        var request = Interlocked.Increment(ref eventMenuRequest);
        menu.Items.Clear();
        // Freeze the chosen field's zone for this request; changing another observation zone
        // must not skew a completed solar calculation.
        TimeZoneInfo zone = getZone();
        // Each entry shows and passes on the event converted from UTC into the frozen zone, so
        // choose receives a civil time in that zone, not UTC.
        void add(string title, double utc)
        {
            double local = UtcToCivilZone(utc, zone);
            var item = new ToolStripMenuItem(FindOrbGui.UiText.T(title) + " · " + ElementEpochPlan.Civil(local).ToString("yyyy-MM-dd HH:mm:ss"));
            item.Click += (_,_) => choose(local);
            item.ToolTipText = HoverText.Format(FindOrbGui.UiText.T("Use this event time in the time zone selected beside the field."));
            menu.Items.Add(item);
        }
        add("Now", ElementEpochPlan.Julian(DateTime.UtcNow));
        if(orbitView.ObservationFirstUtc is { } first) add("First observation", ElementEpochPlan.Julian(first));
        if(orbitView.ObservationLastUtc is { } last) add("Last observation", ElementEpochPlan.Julian(last));
        var calendar = new ToolStripMenuItem(FindOrbGui.UiText.T("Calendar / clock…"));
        calendar.Click += (_,_) => { if(AstronomicalDatePicker.Choose(this, new(current()), clock: true, out var selected)) choose(selected.Julian); };
        menu.Items.Add(calendar);
        // The disabled placeholder keeps the menu usable while work runs, and it is later removed
        // or its text reused for a prompt or failure notice.
        ToolStripItem pending = menu.Items.Add(FindOrbGui.UiText.T("Computing solar events…"));
        pending.Enabled = false;
        try
        {
            // The PVGIS refresh is awaited first because its cached elevation and coordinates are
            // compared with the observer location further down.
            await RefreshPvgisIfNeeded(CancellationToken.None);
            if(!TerrainHorizon.TryLocation(Options(0, true, ""), ephemStation.Text, out var lat, out var lon))
                pending.Text = FindOrbGui.UiText.T("Choose a surface observer to calculate solar events.");
            else
            {
                using var tracker = status.Work("Computing solar events…");
                AstronomicalDate date = new(current());
                // Interpret the chosen UTC calendar day as the observer's local civil day.
                AstronomicalDate midnight = AstronomicalDate.FromCivil(date.Year, date.Month, date.Day);
                // The window is exactly one civil day, for example from Julian start to start + 1,
                // which is 24 hours before both ends are moved into UTC.
                double start = midnight.Julian, end = start + 1;
                double startUtc = CivilZoneToUtc(start, zone), endUtc = CivilZoneToUtc(end, zone);
                // The provider is chosen for this UTC window, and its data is prepared before any
                // event is computed.
                string provider = AstronomyProviderSelection.Choose(startUtc, endUtc);
                var prepared = await PrepareCalculationDataAsync(new CalculationOptions(provider, new Dictionary<string, string>()), CancellationToken.None);
                // The cached PVGIS elevation is reused only when its latitude and longitude equal
                // the observer's exactly; otherwise the elevation is fetched for this location.
                double height = await (pvgisElevation is double h && pvgisLatitude == lat && pvgisLongitude == lon ? Task.FromResult(h) : TerrainHorizon.GetElevationAsync(lat, lon, CancellationToken.None));
                // The event search runs on a worker thread so the UI thread stays free while the
                // menu is open.
                var events = await Task.Run(() => SolarTimeEvents.CalculateJulian(startUtc, endUtc, lat, lon, height, prepared.JplFile));
                // After the awaits the form may be closed or the menu reopened, so results are
                // applied only to a live form and the newest request.
                if(!IsDisposed && request == Interlocked.Read(ref eventMenuRequest))
                {
                    menu.Items.Remove(pending); pending.Dispose();
                    // Events without a UTC time still get a disabled line, so every event the
                    // calculation returns is listed for the chosen date.
                    foreach(var ev in events) if(ev.UtcJulian is double when) add(ev.Name, when); else menu.Items.Add(FindOrbGui.UiText.T(ev.Name) + " · " + FindOrbGui.UiText.T("No event on this date")).Enabled = false;
                }
            }
        }
        catch(Exception exception)
        {
            // No menu entry should render an error dialog; the small context area remains available.
            if(!IsDisposed && request == Interlocked.Read(ref eventMenuRequest))
            {
                // A failure is logged and shown in place of the placeholder, and it is ignored
                // when the request is stale or the form is disposed.
                var notice = UserFailures.Record(exception, "Computing solar events", "Choose UTC, Now, an observation date, or the astronomical calendar instead.");
                pending.Text = notice.Inline;
            }
        }
    }

    // Route a route-local progress message to the workbench's one status line.
    private void HandleCalculationProgress(Guid route, bool acceptProgress, CalculationProgressMessage message)
    {
        // Messages from another route, or any message when progress is not accepted, are dropped
        // before anything is marshalled.
        if(message.Route != route || !acceptProgress) return;
        // BeginInvoke needs a created window handle, and it posts the update to the UI thread
        // without blocking the caller.
        if(!IsDisposed && IsHandleCreated)
            BeginInvoke(() =>
            {
                // Disposal is checked again because the form can close between posting and running
                // the delegate.
                if(acceptProgress && !IsDisposed) { status.Text = message.Text; status.Details = message.Details; }
            });
    }

    // Route a route-local progress message to the status line while the workbench is busy.
    private void HandleBusyCalculationProgress(Guid route, bool acceptProgress, CalculationProgressMessage message)
    {
        // Unlike the non-busy handler, this one also drops the message at once when the form is
        // disposed or has no handle.
        if(message.Route != route || !acceptProgress || IsDisposed || !IsHandleCreated) return;
        BeginInvoke(() =>
        {
            // isBusy is read when the delegate runs, so a message that arrives after the busy
            // period has ended does not overwrite the status.
            if(acceptProgress && !IsDisposed && isBusy) { status.Text = message.Text; status.Details = message.Details; }
        });
    }

    private string ResidualText() =>
        ResidualLineFormat.Header(visibleFields, showObs80, unitMode) + Environment.NewLine +
        string.Join(Environment.NewLine, displayRows.Select(row => ResidualLineFormat.Observation(row, visibleFields, showObs80, unitMode)));

    private string SelectedResidualText()
    {
        // Indices are sorted so copied lines keep display order whatever order they were selected
        // in; a partial copy has no header line.
        if(observations.SelectedIndices.Count != 0)
            return string.Join(Environment.NewLine, observations.SelectedIndices.Cast<int>().OrderBy(index => index)
                .Select(index => ResidualLineFormat.Observation(displayRows[index], visibleFields, showObs80, unitMode)));
        return ResidualText();
    }

    private string ElementsText() => elements.Text;

    /// <summary>
    /// The copy commands take the highlighted text when any is selected and the whole box
    /// otherwise; the other accessors below follow the same pattern.
    /// </summary>
    private string ElementsSelection() => elements.SelectionLength > 0 ? elements.SelectedText : elements.Text;

    private string EphemerisText() => ephemerisText.Text;

    private string EphemerisSelection() => ephemerisText.SelectionLength > 0 ? ephemerisText.SelectedText : ephemerisText.Text;

    private string StationsText() => stationsText.Text;

    private string StationsSelection() => stationsText.SelectionLength > 0 ? stationsText.SelectedText : stationsText.Text;

    private string StationDetailsText() => stationDetails.Text;

    private string StationDetailsSelection() => stationDetails.SelectionLength > 0 ? stationDetails.SelectedText : stationDetails.Text;

    private async void NewObjectFromClipboardClick(object? sender, EventArgs e) => await NewObjectFromClipboard();

    // Rebuilds the observation menu's selection actions for the rows currently selected.
    private void ObservationMenuOpening(ContextMenuStrip obsMenu)
    {
        // Indices past the end of displayRows are ignored, so a selection left over after the rows
        // shrank cannot index out of range.
        int[] selected = observations.SelectedIndices.Cast<int>().Where(index => index < displayRows.Count).ToArray();
        // The items are copied to an array first because removing items while enumerating the live
        // collection would fail.
        foreach(ToolStripItem item in obsMenu.Items.Cast<ToolStripItem>().ToArray())
            if(item.Tag as string == "selection-action") obsMenu.Items.Remove(item);
        if(selected.Length == 0) return;
        AddSelectionAction(obsMenu, selected.Length <= 1 ? "Toggle Obs" : $"Toggle selected block ({selected.Length})", ToggleSelected);
        // A block selection offers copy and sigma actions but no station toggle, because its rows
        // may come from several stations.
        if(selected.Length > 1)
        {
            AddSelectionAction(obsMenu, $"Copy selected block ({selected.Length})", CopySelection);
            AddSelectionAction(obsMenu, $"Set sigma for selected block ({selected.Length})", SetSelectedSigmas);
            return;
        }
        // With exactly one row selected, its station code is captured so the action toggles that
        // station.
        string code = displayRows[selected[0]].Station;
        AddSelectionAction(obsMenu, "Toggle all observations at station " + code, () => ToggleStation(code));
    }

    private static void AddSelectionAction(ContextMenuStrip obsMenu, string label, Action action) =>
        obsMenu.Items.Add(label, null, (_,_) => action()).Tag = "selection-action";

    private void OpenOrbitImageInPaint() =>
        WithOrbitImage(path => Process.Start(new ProcessStartInfo("mspaint.exe") { ArgumentList = { path }, UseShellExecute = true }));

    private void CopyOrbitImage() =>
        WithOrbitImage(path => Clipboard.SetImage(new Bitmap(path)));

    private void PrintOrbitImage() => WithOrbitImage(PrintImage);

    // Offers exclusions for the observation and station under the scatter plot's cursor.
    private void ScatterMenuOpening(ContextMenuStrip scatterMenu)
    {
        // Exclusion items from the previous opening are removed first so they do not pile up.
        foreach(ToolStripItem item in scatterMenu.Items.Cast<ToolStripItem>().Where(item => item.Tag as string == "exclude").ToArray())
            scatterMenu.Items.Remove(item);
        ObservationRow? row = scatterView.ContextObservation;
        if(row is not null)
            scatterMenu.Items.Add("Exclude this observation", null, (_,_) => { excluded.Add(row.Obs80); ApplyPendingSelection(); }).Tag = "exclude";
        string? code = scatterView.ContextStation;
        if(code != null)
            scatterMenu.Items.Add("Exclude all observations from " + code, null, (_,_) =>
            {
                // The station exclusion searches rows rather than displayRows, so it covers every
                // observation from that station.
                foreach(ObservationRow stationRow in rows.Where(r => r.Station == code)) excluded.Add(stationRow.Obs80);
                ApplyPendingSelection();
            }).Tag = "exclude";
    }

    private void SelectStereoMode(string mode)
    {
        orbitView.StereoMode = mode;
        // Invalidate asks for a repaint so the new stereo mode shows at once.
        orbitView.Invalidate();
    }

    private void CheckStereoMode(ToolStripMenuItem item, string mode) => item.Checked = orbitView.StereoMode == mode;

    private static void AddBarButton(FlowLayoutPanel bar, string name, Action action)
    {
        var button = new Button { Text = name, Width = 85 };
        button.Click += (_,_) => action();
        bar.Controls.Add(button);
    }

    private static void CopyPseudoMpec(TextBox box) => Clipboard.SetText(box.Text);

    private void SavePseudoMpec(TextBox box) => SaveText(box.Text, "pseudo-mpec.txt");

    private void PrintPseudoMpec(TextBox box) => PrintText("pseudo-MPEC", box.Text);

    /// <summary>
    /// Each column is as wide as its name or its longest value, whichever is larger; an entry
    /// without the property counts as width 0.
    /// </summary>
    private static int JsonColumnWidth(JsonElement[] entries, string name) =>
        Math.Max(name.Length, entries.Max(entry => entry.TryGetProperty(name, out JsonElement value) ? value.ToString().Length : 0));

    /// <summary>
    /// Values are padded to their column widths and joined by two spaces, so widths needs at least
    /// as many entries as values.
    /// </summary>
    private static string JsonTableRow(IEnumerable<string> values, int[] widths) =>
        string.Join("  ", values.Select((value, index) => value.PadRight(widths[index])));

    // Decides whether element epochs may be extended further on one side of the original plan.
    private static bool ContinueElementExtension(ObjectViewState state, ElementEpochPlan original, bool left, int existingCount, (double Epoch, double Sigma)[] sigma, double low, double high)
    {
        // The stop flag is kept per side, and once it is set the check below refuses that side on
        // every later call.
        void stop()
        {
            if(left) state.ElementAutoLeftStopped = true;
            else state.ElementAutoRightStopped = true;
        }
        if(left ? state.ElementAutoLeftStopped : state.ElementAutoRightStopped) return false;
        // With no existing epochs the method declines without setting the stop flag.
        if(existingCount == 0) return false;
        (double Epoch, double Sigma)[] outward = sigma.Where(x => left ? x.Epoch <= original.Start : x.Epoch >= original.End).OrderBy(x => left ? -x.Epoch : x.Epoch).ToArray();
        (double Epoch, double Sigma) first = outward.FirstOrDefault(x => !double.IsFinite(x.Sigma) || x.Sigma >= state.ElementSigmaLimitAu);
        // FirstOrDefault returns (0, 0) when nothing matches, so that pair means no outward sample
        // reached the limit.
        bool found = first.Epoch != 0d || first.Sigma != 0d;
        // Without outward samples the result is NaN, which stops extension. Otherwise the first
        // sample over the limit is used, or the outermost one. Example: limit 0.01 AU with outward
        // sigmas 0.002 and 0.004 finds none, takes sigma[^1] = 0.004 and continues.
        double limitSigma = outward.Length != 0 ? found ? first.Sigma : left ? sigma[0].Sigma : sigma[^1].Sigma : double.NaN;
        // A non-finite sigma means the covariance could not be used, so the stop text comes from
        // PositionalCovarianceRecovery for this series.
        if(!double.IsFinite(limitSigma))
        {
            stop();
            state.ElementAutoStop = PositionalCovarianceRecovery.StopExplanation(state.SeriesPath);
            return false;
        }
        // At or above the limit the side stops. The message is dated at the offending epoch, or at
        // low or high when no sample went over.
        if(limitSigma >= state.ElementSigmaLimitAu)
        {
            stop();
            state.ElementAutoStop = string.Format(CultureInfo.InvariantCulture,
                "Automatic extension stopped: positional 1σ {0} AU exceeds the configured {1} AU limit at {2}. Existing epochs are retained.",
                limitSigma.ToString("G6", CultureInfo.InvariantCulture), state.ElementSigmaLimitAu.ToString("G6", CultureInfo.InvariantCulture),
                ElementEpochPlan.Civil(found ? first.Epoch : left ? low : high).ToString("yyyy-MM-dd"));
            return false;
        }
        // Extension goes on only when the side is not stopped, epochs exist, and the outward sigma
        // is finite and below the limit.
        return true;
    }
}
