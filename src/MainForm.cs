/*
 * Adds two panels that overlay the observation list: a list of the original observations and a
 * table of close approaches. It keeps their selection, clipboard keys, context menus and influence
 * percentage in step with the rest of the form. Close approaches are computed by a background
 * workspace calculation configured through environment variables and cached per object under a
 * digest key. It also converts times between civil zones and UTC, fills a time context menu with
 * planetary times in the background, prepares astronomy data with progress reporting, toggles
 * perturbers with a saved snapshot and opens the cache dialog.
 */
using System.Data;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
namespace FindOrbGui;

sealed partial class MainForm : Form
{
    readonly OriginalObservationsView originalView = new();
    readonly EncountersView encountersView = new();
    /// <summary>
    /// Tell which overlay currently replaces the observation list; both are cleared together in
    /// HideAdditionalViews.
    /// </summary>
    bool showingOriginal, showingEncounters;
    /// <summary>
    /// Re-entrancy guard so selection pushed between the original view and the observation list
    /// cannot bounce back and forth.
    /// </summary>
    bool syncOriginalSelection;
    /// <summary>
    /// Perturber check states saved by TogglePerturbers; null means no snapshot is pending.
    /// </summary>
    Dictionary<string, bool>? previousPerturbers;
    void InitializeAdditionalViews()
    {
        // Both panels start hidden and take the observation list's bounds in
        // LayoutAdditionalViews, so showing one covers that list.
        left.Controls.AddRange([originalView, encountersView]);
        originalView.Visible = encountersView.Visible = false;
        var original = Button(left, "Original", 0, 0, 75, async (_, _) => await OpenOriginalGui(),
            "Open Alex Morgan's real original Windows Find_Orb window with the current observations.");
        InitializeOriginalGui(original);
        // Math.Min puts the button second, or first when the list is still empty.
        viewButtons.Insert(Math.Min(1, viewButtons.Count), original);
        var encounters = Button(left, "Encounters", 0, 0, 90, (_, _) => ShowEncountersView(),
            "Closest geometric distances to every major planet, Pluto, Sun and Moon over an editable UTC interval. Uses the fitted orbit and the original full-precision integrator.");
        int elementsButton = viewButtons.FindIndex(b => b.Text == "Elements");
        // A FindIndex result of -1 means no Elements button exists, so the button is appended at
        // the end.
        viewButtons.Insert(elementsButton < 0 ? viewButtons.Count : elementsButton + 1, encounters);
        originalView.SelectedIndexChanged += (_, _) =>
        {
            if (syncOriginalSelection) return;
            syncOriginalSelection = true;
            try
            {
                // Rows are matched by their Obs80 text with ordinal comparison, so every display
                // row with the same line is selected too: two identical lines with one selected
                // restore both indexes.
                var selected = originalView.SelectedRows.Select(row => row.Obs80).ToHashSet(StringComparer.Ordinal);
                observations.RestoreObservationIndexes(Enumerable.Range(0, displayRows.Count)
                    .Where(i => selected.Contains(displayRows[i].Obs80)));
                // The station is taken from the new selection only after the indexes are restored.
                SelectStationFromObservation();
            }
            finally
            {
                syncOriginalSelection = false;
            }
        };
        originalView.KeyDown += async (_, e) =>
        {
            if (e.Control && e.KeyCode == Keys.C)
            {
                Clipboard.SetText(originalView.SelectionText);
                // SuppressKeyPress stops the control from also handling the key on its own.
                e.SuppressKeyPress = true;
            }

            if (e.Control && !e.Shift && e.KeyCode == Keys.V)
            {
                e.SuppressKeyPress = true;
                await PasteObservations();
            }
        };
        var originalMenu = new UiContextMenu();
        originalMenu.Items.Add("Toggle selected observations", null, (_, _) => ToggleSelected());
        originalMenu.Items.Add("Toggle this station", null, (_, _) =>
        {
            // Uses the first selected row's station and does nothing when no row is selected.
            string? station = originalView.SelectedRows.FirstOrDefault()?.Station;
            if (station is not null) ToggleStation(station);
        });
        originalView.ContextMenuStrip = originalMenu;
        AttachTextMenu(originalView, "Original observations", () => originalView.AllText, () => originalView.SelectionText);
        // Inserting at 0 and 1 puts the two toggle entries above the entries added by
        // AttachTextMenu.
        originalView.ContextMenuStrip?.Items.Insert(0, new ToolStripMenuItem("Toggle selected observations", null, (_, _) => ToggleSelected()));
        originalView.ContextMenuStrip?.Items.Insert(1, new ToolStripMenuItem("Toggle this station", null, (_, _) =>
        {
            string? station = originalView.SelectedRows.FirstOrDefault()?.Station;
            if (station is not null) ToggleStation(station);
        }));
        originalMenu.Dispose();
        encountersView.Requested += () =>
        {
            var state = ActiveObject;
            if (state is not null)
            {
                state.EncounterStart = encountersView.StartUtc.JulianValue;
                state.EncounterEnd = encountersView.EndUtc.JulianValue;
                // Clearing the key forces CalculateEncounters to see a mismatch and compute again
                // for the new interval.
                state.EncountersKey = "";
            }
            RequestAutomaticView("Encounters");
        };
        encountersView.EphemerisRangeRequested += () =>
        {
            SetEncounterEphemerisRange();
            // The interval is set first so the run triggered by the click uses it.
            encountersView.RunButton.PerformClick();
        };
        elementsView.InfluenceChanged += value =>
        {
            // Each view copies the other's influence percentage, and any change invalidates the
            // cached encounters.
            encountersView.InfluencePercent = value;
            InvalidateEncounterFilter();
        };
        encountersView.InfluenceChanged += value =>
        {
            elementsView.InfluencePercent = value;
            InvalidateEncounterFilter();
        };
        // The elements view always reads diagnostics from the file the encounters view has just
        // loaded.
        encountersView.DataChanged += () => elementsView.LoadEncounterDiagnostics(encountersView.CurrentSourcePath);
        InitializeElementRange();
        horizonView.SettingsChanged += QueueSessionSave;
        InitializePropagationControls();
    }
    /// <summary>
    /// Drops the cached key and the shown table, but recomputes only while the encounters panel is
    /// visible; otherwise the work waits until the panel is opened.
    /// </summary>
    void InvalidateEncounterFilter()
    {
        var state = ActiveObject;
        if (state is not null) state.EncountersKey = "";
        encountersView.Clear();
        QueueSessionSave();
        if (showingEncounters) RequestAutomaticView("Encounters");
    }
    void HideAdditionalViews()
    {
        showingOriginal = showingEncounters = false;
        originalView.Visible = encountersView.Visible = false;
    }
    void LayoutAdditionalViews()
    {
        originalView.Bounds = encountersView.Bounds = observations.Bounds;
    }
    void RefreshOriginalRows()
    {
        // Setting the guard first means selection events raised while rows are replaced are not
        // written back into the observation list.
        syncOriginalSelection = true;
        try
        {
            originalView.SetRows(currentResult, displayRows, stationColors, colorsEnabled);
        }
        finally
        {
            syncOriginalSelection = false;
        }
    }
    void ShowOriginalView()
    {
        ShowObservationView();
        // The returned task is discarded, so the observation view is shown without waiting for the
        // other window.
        _ = OpenOriginalGui();
    }
    void ShowEncountersView()
    {
        // The influence is copied before clearing so the empty table already carries the current
        // value.
        encountersView.InfluencePercent = elementsView.InfluencePercent;
        encountersView.Clear();
        ShowObservationView();
        showingEncounters = true;
        // ShowObservationView runs first, then its list is hidden and the encounters panel takes
        // its place.
        observations.Visible = false;
        encountersView.Visible = true;
        LayoutAdditionalViews();
        var state = ActiveObject;
        if (state is not null)
        {
            // A stored interval wins; only an object without one gets the ephemeris range.
            if (state.EncounterStart is not null && state.EncounterEnd is not null)
                encountersView.SetInterval(state.EncounterStart.Value, state.EncounterEnd.Value);
            else SetEncounterEphemerisRange();
        }
        observationHeader.Text = "Encounters · geometric interval minima · all planets, Sun and Moon";
        RequestAutomaticView("Encounters");
        QueueSessionSave();
    }
    void SetEncounterEphemerisRange()
    {
        // With no generated ephemeris the path is empty, File.Exists returns false, and the
        // one-year fallback is used.
        string path = ActiveObject?.Ephemeris is { } generated
            ? Path.Combine(generated.RunDirectory, "ephemeris-epochs.txt") : "";
        if (File.Exists(path))
        {
            // The first line is skipped as a header; every other line must be an invariant-culture
            // number or Parse throws.
            double[] epochs = File.ReadLines(path).Skip(1)
                .Select(v => double.Parse(v, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
            if (epochs.Length > 0)
            {
                // If all epochs are equal the end is one day later: a single epoch 2460000.5 gives
                // 2460000.5 to 2460001.5.
                encountersView.SetInterval(epochs.Min(), epochs.Max() > epochs.Min() ? epochs.Max() : epochs.Min() + 1);
                return;
            }
        }
        double start = SelectedEphemerisJulian();
        // Fallback interval: one calendar year starting at the selected ephemeris date.
        encountersView.SetInterval(start, new AstronomicalDate(start).AddYears(1).Julian);
    }
    /// <summary>
    /// Returns false when the result went stale during the run; returns true after loading either a
    /// fresh or a cached table.
    /// </summary>
    async Task<bool> CalculateEncounters(ObjectViewState state, long revision, long stopped)
    {
        encountersView.InfluencePercent = elementsView.InfluencePercent;
        double encounterStart = encountersView.StartUtc.JulianValue;
        double encounterEnd = encountersView.EndUtc.JulianValue;
        if (encounterEnd <= encounterStart)
            throw new InvalidDataException("The encounter end must be later than its start.");
        string scope = encountersView.AllWithinInfluence ? "all" : "closest";
        double influence = elementsView.InfluencePercent;
        // Every input that changes the result is in the key, and the "R" format round-trips the
        // doubles, so any change of interval, influence, scope, fit or provider gives a different
        // digest.
        string key = ViewWorkspace.Digest("encounters-v3/" + state.FitHash + "/" + state.ProviderStamp + "/" +
            scope + "/" + influence.ToString("R", System.Globalization.CultureInfo.InvariantCulture) + "/" +
            encounterStart.ToString("R", System.Globalization.CultureInfo.InvariantCulture) + "/" +
            encounterEnd.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
        // The cache is reused only if the key matches, the file still exists and its content hash
        // is unchanged.
        if (state.EncountersKey != key || !File.Exists(state.EncountersPath) ||
            state.EncountersHash != RefinedBPlane.ProductsHash(state.EncountersPath))
        {
            encountersView.ShowMessage("Computing closest approaches in background… Stop cancels; previous results are retained.");
            // A fresh GUID directory per run keeps preview files of separate runs apart.
            var previewDirectory = Path.Combine(AppPaths.Home, "cache", "encounter-previews", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(previewDirectory);
            string preview = Path.Combine(previewDirectory, "preview.csv");
            CalculationResult result;
            string output;
            // The pump keeps feeding preview rows only while the form is alive and the object,
            // stop counter and active object are unchanged.
            using (new EncounterPreviewPump(encountersView, preview,
                () => !IsDisposed && revision == objectRevision && stopped == stopRevision && ActiveObject == state))
            {
                var encounterOptions = UseAppliedFit(Options(), state.Fit);
                encounterOptions = encounterOptions with
                {
                    Environment = new Dictionary<string,string>(encounterOptions.Environment.ToDictionary(p => p.Key, p => p.Value))
                    {
                        ["GUI_ENCOUNTER_PREVIEW_PATH"] = preview,
                        ["GUI_ENCOUNTER_START"] = encounterStart.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
                        ["GUI_ENCOUNTER_END"] = encounterEnd.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
                        ["GUI_ENCOUNTER_ONLY"] = "1",
                        ["GUI_ENCOUNTER_MODE"] = scope,
                        ["GUI_INFLUENCE_PERCENT"] = influence.ToString("R", System.Globalization.CultureInfo.InvariantCulture)
                    }
                };
                result = await WorkspaceCalculation(Path.Combine(state.Fit.RunDirectory, "observations.obs"), encounterOptions,
                    "Computing closest approaches to planets, Sun and Moon…");
                // Stop or a change of object while awaiting discards the result.
                if (revision != objectRevision || stopped != stopRevision) return false;
                // Results are also dropped if the user changed scope, influence or interval during
                // the run, because they would not match the key computed above.
                if (scope != (encountersView.AllWithinInfluence ? "all" : "closest") ||
                    influence != elementsView.InfluencePercent ||
                    encounterStart != encountersView.StartUtc.JulianValue ||
                    encounterEnd != encountersView.EndUtc.JulianValue)
                    return false;
                output = Path.Combine(result.RunDirectory, "encounters.csv");
                encountersView.Load(output);
                // State is updated only after the table has loaded, so a load failure leaves the
                // previous cache entry in place.
                state.EncountersPath = output;
                state.EncountersKey = key;
                state.EncountersHash = RefinedBPlane.ProductsHash(output);
                state.EncounterStart = encounterStart;
                state.EncounterEnd = encounterEnd;
                elementsView.LoadEncounterDiagnostics(output);
                QueueSessionSave();
            }
        }
        else
        {
            // On a cache hit the table is reloaded only when visible, but the element diagnostics
            // are always refreshed.
            if (showingEncounters) encountersView.Load(state.EncountersPath);
            elementsView.LoadEncounterDiagnostics(state.EncountersPath);
        }
        return true;
    }
    void LoadElementDiagnostics(ObjectViewState state)
    {
        elementsView.LoadSeries(state.SeriesPath);
        // A stale or missing cache passes an empty path, so no outdated diagnostics are shown.
        elementsView.LoadEncounterDiagnostics(state.EncountersKey.Length > 0 &&
            File.Exists(state.EncountersPath) &&
            state.EncountersHash == RefinedBPlane.ProductsHash(state.EncountersPath)
            ? state.EncountersPath : "");
    }
    /// <summary>
    /// Treats a Julian value as wall-clock time in the zone and returns the UTC Julian date; UTC
    /// passes through unchanged.
    /// </summary>
    static double CivilZoneToUtc(double civil, TimeZoneInfo zone)
    {
        if (zone.Equals(TimeZoneInfo.Utc)) return civil;
        DateTime local = new AstronomicalDate(civil).ToDateTime();
        // Throws on times skipped or repeated by a daylight-saving change, such as 02:30 on a
        // spring-forward night.
        if (zone.IsInvalidTime(local) || zone.IsAmbiguousTime(local))
            throw new InvalidDataException("The local time is missing or ambiguous. Select UTC.");
        return ElementEpochPlan.Julian(TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(local, DateTimeKind.Unspecified), zone));
    }
    /// <summary>
    /// Inverse of CivilZoneToUtc; it needs no validity check because each UTC instant maps to one
    /// local time.
    /// </summary>
    static double UtcToCivilZone(double utc, TimeZoneInfo zone) => zone.Equals(TimeZoneInfo.Utc)
        ? utc
        : ElementEpochPlan.Julian(TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(
            new AstronomicalDate(utc).ToDateTime(), DateTimeKind.Utc), zone));
    void AttachAstronomicalTimeMenu(Control control, Func<double> current, Action<double> choose, Func<TimeZoneInfo> getZone)
    {
        var menu = new UiContextMenu();
        control.ContextMenuStrip = menu;
        // Each opening increments this counter, and background results from an earlier opening are
        // dropped.
        long request = 0;
        menu.Opening += (_, e) =>
        {
            // The menu is empty until it is filled here, and an empty menu would not open.
            e.Cancel = false;
            // Captured once so the "Now" command and the label show the same instant.
            DateTime now = DateTime.UtcNow;
            menu.Items.Clear();
            menu.Items.Add(Tx("time.now_utc"), null, (_, _) => choose(AstronomicalDate.FromDateTime(now).Julian));
            var selected = getZone();
            string zoneLabel = selected.Id == TimeZoneInfo.Local.Id
                ? Tx("time.computer")
                : selected.Id == TimeZoneInfo.Utc.Id ? "UTC" : selected.DisplayName;
            // Label with no click handler, showing the current time in the selected zone.
            menu.Items.Add(string.Format(uiLanguage == "cs" ? "Nyní: {0}" :
                uiLanguage == "hu" ? "Most: {0}" : "Now: {0}",
                TimeZoneInfo.ConvertTimeFromUtc(now, selected).ToString("yyyy-MM-dd HH:mm:ss")), null);
            long revision = Interlocked.Increment(ref request);
            // Planetary times for the next 45 days are computed off the UI thread, and the entries
            // are added on the UI thread.
            _ = Task.Run(() => SimbadService.PlanetaryTimes(selected, now, DateTime.UtcNow.AddDays(45)))
                .ContinueWith(task => BeginInvoke(() =>
                {
                    // Ignored if the menu was reopened meanwhile or has been disposed.
                    if (revision != request || menu.IsDisposed) return;
                    menu.Items.Add(new ToolStripSeparator());
                    menu.Items.Add(Tx("time.planets"));
                    foreach (var (title, planetTime) in task.IsCompletedSuccessfully
                        ? task.Result : [(Tx("time.ephemeris_unavailable"), new DateTime?())])
                    {
                        var child = menu.Items.Add("  " + title);
                        if (planetTime is null)
                        {
                            // Entries without a time stay visible but cannot be clicked.
                            child.Enabled = false;
                            continue;
                        }
                        child.ToolTipText = TimeZoneInfo.ConvertTimeFromUtc(planetTime.Value, selected)
                            .ToString("yyyy-MM-dd HH:mm:ss");
                        // Copied into a local so each click handler keeps its own time.
                        DateTime value = planetTime.Value;
                        child.Click += (_, _) => choose(AstronomicalDate.FromDateTime(value).Julian);
                    }
                }),
                CancellationToken.None, TaskContinuationOptions.OnlyOnRanToCompletion,
                TaskScheduler.FromCurrentSynchronizationContext());
        };
    }
    async Task<CalculationOptions> PrepareCalculationDataAsync(CalculationOptions options,
        CancellationToken cancellation = default)
    {
        // With an override installed, no data is prepared and the options are returned unchanged.
        if (CalculationOverride is not null) return options;
        using var routeScope = CalculationProgress.Begin(out var route);
        bool acceptProgress = true;
        void ProgressSink(CalculationProgressMessage value) { HandleCalculationProgress(route, acceptProgress, value); }
        CalculationProgress.Changed += ProgressSink;
        try { return await AstronomyDataInstaller.PrepareAsync(options, cancellation); }
        finally { acceptProgress = false; CalculationProgress.Changed -= ProgressSink; }
    }
    void SelectAllObservations()
    {
        var stopwatch = Stopwatch.StartNew();
        // The flag and BeginUpdate cover the bulk selection; finally restores both even if
        // selection throws.
        renderingRows = true;
        observations.BeginUpdate();
        try
        {
            observations.SelectEveryObservation();
        }
        finally
        {
            observations.EndUpdate();
            renderingRows = false;
        }
        // The station and session are updated once, after the bulk update.
        SelectStationFromObservation();
        QueueSessionSave();
        AppLog.Write("SELECTION", $"select_all={observations.Items.Count}; elapsed_ms={stopwatch.Elapsed.TotalMilliseconds:F1}");
    }
    /// <summary>
    /// First press saves the states and clears all; a press while all are clear restores the saved
    /// states; a press after some were rechecked saves anew and clears again. Example: Earth and
    /// Mars checked, press gives none, press again gives Earth and Mars back.
    /// </summary>
    void TogglePerturbers()
    {
        if (previousPerturbers is null)
        {
            previousPerturbers = perturbations.ToDictionary(p => p.Key, p => p.Value.Checked);
            foreach (var checkBox in perturbations.Values) checkBox.Checked = false;
        }
        else if (perturbations.All(p => !p.Value.Checked))
        {
            foreach (var (name, checkBox) in perturbations)
                checkBox.Checked = checkBox.Enabled && previousPerturbers.GetValueOrDefault(name);
            previousPerturbers = null;
        }
        else
        {
            previousPerturbers = perturbations.ToDictionary(p => p.Key, p => p.Value.Checked);
            foreach (var checkBox in perturbations.Values) checkBox.Checked = false;
        }
        QueueSessionSave();
    }
    /// <summary>
    /// True only while the cache dialog is open.
    /// </summary>
    bool cacheMaintenance;
    void ShowCaches()
    {
        cacheMaintenance = true;
        // Element prefetching is stopped so it does not run while caches are being maintained.
        elementPrefetchDelay.Stop();
        try
        {
            // The dialog receives a busy check covering calculations, imports, automatic views,
            // orbit time, orbit encounter tasks and sky loading.
            using var dialog = new CachesDialog(InvalidateCaches, () => isBusy || importPending
                || (automaticViewTask is { IsCompleted: false }) || (orbitTimeTask is { IsCompleted: false })
                || (orbitEncounterTask is { IsCompleted: false }) || skyView.IsLoading);
            UiText.ShowDialog(dialog, this);
        }
        finally { cacheMaintenance = false; }
    }
}
