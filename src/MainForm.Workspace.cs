/*
 * Keeps per-object workspace state in step with the main form: it saves the session, captures the
 * current exclusions, sigma overrides, sort order and selection into the active object's view
 * state, and restores them when the selected objects change. When a stored fit exists, its whole
 * presentation is rebuilt: result, exclusions, selection, ephemeris, encounters and element
 * diagnostics. Without a fit, the views are cleared instead. Input changes bump a revision
 * counter, cancel any running automatic view, and reschedule element prefetch, status and session
 * save. Status text compares stored keys with keys built from the current Options to label results
 * current or stale.
 */
using System.Buffers;

namespace FindOrbGui;

internal sealed partial class MainForm : Form
{
    /// <summary>
    /// Leaves the session flagged dirty and failed and stops the pending save timer, so no
    /// scheduled save fires until something restarts it. The recorded notice's inline text replaces
    /// the status bar.
    /// </summary>
    private void SessionSaveFailure(Exception error)
    {
        sessionDirty = true;
        sessionSaveFailed = true;
        sessionSaveDelay.Stop();
        AppLog.Error("SESSION-WRITE", error);
        var notice = UserFailures.Record(error, "Saving session", "The current session has not been fully saved. Calculations remain in memory. Use Messages / Retry saving session after correcting the storage problem.", null, false);
        status.Text = notice.Inline;
    }
    /// <summary>
    /// Reports success only when sessionSaveFailed is false after the save, so a save that fails
    /// again leaves the failure notice in place.
    /// </summary>
    private async Task RetrySessionSave()
    {
        sessionDirty = true;
        await SaveWorkspaceAsync();
        if (!sessionSaveFailed)
            status.Text = UiText.T("Session saved.");
    }
    /// <summary>
    /// Copies the form's working state into the active object's view state; does nothing when no
    /// object is active.
    /// </summary>
    private void RecordActiveObject()
    {
        var state = ActiveObject;
        if (state == null) return;
        state.Excluded = excluded.ToArray();
        state.Sigmas = new(sigmaOverrides);
        state.Sort = sortField;
        state.SortDescending = sortDescending;
        // Selected list indexes are stored as their Obs80 lines rather than positions, so the
        // selection survives re-sorting; indexes past the end of displayRows are dropped.
        state.SelectedRows = observations.SelectedObservationIndexes().Where(i => i < displayRows.Count).Select(i => displayRows[i].Obs80).ToArray();
    }
    private void ActivateWorkspaceObject()
    {
        if (objectDocument == null) return;
        // The key digests the source hash plus the selected object keys, sorted ordinally and
        // joined by newlines, so selecting B then A gives the same key as A then B.
        activeObjectKey = ViewWorkspace.Digest(sourceHash + "\n" + string.Join('\n', objectDocument.SelectedObjects.Select(o => o.Key).OrderBy(k => k, StringComparer.Ordinal)));
        if (!objectViews.ContainsKey(activeObjectKey))
            objectViews.Add(activeObjectKey, new() { Key = activeObjectKey! });
        ClearObjectViews();
        var state = ActiveObject!;
        // Each shared collection is cleared before being refilled, so no exclusions or sigmas from
        // the previously active object remain.
        excluded.Clear(); excluded.UnionWith(state.Excluded);
        sigmaOverrides.Clear(); foreach (var pair in state.Sigmas) sigmaOverrides[pair.Key] = pair.Value;
        sortField = state.Sort; sortDescending = state.SortDescending;
        currentResult = state.Fit;
        UpdateOrbitQuality();
        if (state.Fit != null)
        {
            RestoreObjectPresentation(state, false);
        }
        else
        {
            rows.Clear(); displayRows.Clear(); observations.Items.Clear();
            elements.Clear(); elementsView.Clear(); ephemerisText.Clear(); skyTrack = Array.Empty<SkyPoint>(); skyView.Clear();
            orbitView.ShowMessage("No orbit calculated.");
            objectLabel.Text = objectDocument.SelectedNames;
            stationDetails.Clear();
            ShowObservationView();
            status.Text = "Not calculated · select Ephemeris/Elements or a fitting action.";
            FillPendingObservations(null);
        }
        ScheduleElementPrefetch();
        QueueSessionSave();
        // Runs after either branch, so a restored or cleared object is both queued for saving and
        // recorded in history.
        RememberHistory(CaptureWorkspace(), true);
    }
    private void RestoreObjectPresentation(ObjectViewState state, bool preserveView = false)
    {
        if (state.Fit == null)
            return;
        // The selected view is read before ClearObjectViews so it can be reselected at the end
        // when preserveView is true.
        var selectedView = SelectedView;
        ClearObjectViews();
        // The saved exclusions are copied before DisplayResult, so they can be reapplied
        // afterwards whatever displaying does to the shared excluded set; each row's Included flag
        // is then recomputed from it.
        var savedExcluded = state.Excluded.ToArray();
        // While this flag is set, UpdateWorkspaceStatus and RequestAutomaticView return early;
        // finally clears it even if displaying throws.
        changingWorkspaceView = true;
        try { DisplayResult(state.Fit, false); } finally { changingWorkspaceView = false; }
        excluded.Clear(); excluded.UnionWith(savedExcluded);
        for (int i = 0; i < rows.Count; i++) rows[i] = rows[i] with { Included = !excluded.Contains(rows[i].Obs80) };
        RenderLines();
        // Selection is matched by Obs80 text, so the same observations are found again after rows
        // are rebuilt.
        var selection = state.SelectedRows.ToHashSet(StringComparer.Ordinal);
        renderingRows = true;
        try
        {
            observations.RestoreObservationIndexes(Enumerable.Range(0, displayRows.Count).Where(index => selection.Contains(displayRows[index].Obs80)));
        }
        finally { renderingRows = false; }
        SelectStationFromObservation();
        // This FitModel value marks a fit whose observations changed after fitting, so the fit's
        // rows are shown as pending.
        if (state.FitModel == "<observations changed>") FillPendingObservations(state.Fit.Rows);
        scatterView.SetData(rows, stationColors, colorsEnabled);
        if (state.Ephemeris != null) PresentWorkspaceEphemeris(state.Ephemeris);
        // Encounters load only if the file exists and its current products hash equals the stored
        // one, so a replaced file is not shown.
        if (File.Exists(state.EncountersPath) && state.EncountersHash == RefinedBPlane.ProductsHash(state.EncountersPath))
            encountersView.Load(state.EncountersPath);
        // Series saved under another SeriesVersion prefix are ignored rather than loaded.
        if (state.SeriesKey.StartsWith(ElementPropagationCache.SeriesVersion, StringComparison.Ordinal) && File.Exists(state.SeriesPath))
            LoadElementDiagnostics(state);
        if (preserveView)
        {
            changingWorkspaceView = true;
            try
            {
                if (selectedView == "Elements")
                    ShowElementsPlot();
                else if (selectedView == "Ephemeris")
                    ShowEphemerisView();
            }
            finally { changingWorkspaceView = false; }
        }
    }
    private void PresentWorkspaceEphemeris(CalculationResult result)
    {
        var file = Path.Combine(result.RunDirectory, "ephemeri.txt");
        if (File.Exists(file)) ephemerisText.Text = File.ReadAllText(file);
        else UiText.SetMessage(ephemerisText, "No ephemeris output available.");
        if (ephemFlags[17].Checked) ephemerisText.Text = FormatMachineEphemeris(result.RunDirectory, ephemerisText.Text);
        // A track that cannot be read is logged and left empty, which disables both sky buttons
        // below.
        try { skyTrack = SkyView.ReadTrack(result.RunDirectory); }
        catch (Exception error) { skyTrack = Array.Empty<SkyPoint>(); AppLog.Error("SKY-TRACK", error); }
        // Location type 1 labels the observer with the entered latitude, longitude and PVGIS
        // elevation; otherwise the first ephemeris line is used, or an empty label when the file
        // is missing.
        skyView.Clear(); skyView.SetObserver(ephemLocationType.SelectedIndex == 1 ? $"Observer: {ephemLatitude.Text}°, {ephemLongitude.Text}° · PVGIS {pvgisElevation:0} m" : "Observer: " + (File.Exists(file) ? File.ReadLines(file).FirstOrDefault() : ""));
        if (starChartButton != null) starChartButton.Enabled = skyTrack.Length > 0;
        if (realSkyButton != null) realSkyButton.Enabled = skyTrack.Length > 0;
        RefreshHorizon(result);
    }
    private void WorkspaceInputChanged()
    {
        // Changes caused by session restore, settings loading or UI text application are not
        // treated as user edits.
        if (restoringSession || loadingEphemerisSettings || UiText.IsApplying) return;
        configurationRevision++;
        latestFailure = "";
        // A running automatic view is stopped and its pending request cleared, because its inputs
        // are now out of date.
        if (automaticViewTask is { IsCompleted: false }) { requestedAutomaticView = null; RequestStop(); }
        ScheduleElementPrefetch(); UpdateWorkspaceStatus(); QueueSessionSave();
    }
    private void ScheduleElementPrefetch()
    {
        // Stopping and restarting the timer debounces prefetch: a burst of changes produces one
        // prefetch after the last change.
        if (!EnableElementPrefetch || restoringSession || cacheMaintenance || IsDisposed || ActiveObject?.Fit == null) return;
        elementPrefetchDelay.Stop();
        elementPrefetchDelay.Start();
    }
    private void UpdateWorkspaceStatus()
    {
        if (changingWorkspaceView) return;
        var state = ActiveObject;
        // Outside the ephemeris and elements views the status bar describes the fit; while busy or
        // computing it is left untouched.
        if (!showingEphemeris && !showingElements)
        {
            switch (true)
            {
                case true when isBusy || automaticViewTask is { IsCompleted: false }:
                    return;
                case true when state?.Fit == null:
                    if (currentFile != null) status.Text = "Not calculated · load/fit this object or select Ephemeris/Elements.";
                    return;
            }
            try
            {
                // Options() can throw InvalidDataException on incomplete settings, which the catch
                // reports as stale.
                var current = state!.FitModel == ViewWorkspace.Model(Options());
                status.Text = current
                    ? $"Current fitted orbit · {state.Fit!.Rows.Count} observations · {state.Fit.Used} used · RMS {ResidualLineFormat.Angle(state.Fit.Rms, false, UnitMode.Automatic)}"
                    : "Stale: orbit settings/data changed · Full step refits; Ephemeris/Elements refresh automatically.";
                // Exclusions are pending when the stored excluded set and the fit's non-included
                // rows differ in either direction, such as one line excluded after fitting or one
                // re-included.
                if (state.Excluded.Except(state.Fit!.Rows.Where(r => !r.Included).Select(r => r.Obs80)).Any() ||
                    state.Fit.Rows.Where(r => !r.Included).Any(r => !state.Excluded.Contains(r.Obs80)))
                    status.Text += " · pending exclusions";
            }
            catch (InvalidDataException)
            {
                status.Text = "Stale: incomplete calculation settings.";
            }
            return;
        }
        string calculated;
        try
        {
            // Checks run in order: no fit, a stale orbit model, then ephemeris or element keys
            // compared against keys rebuilt from current Options and the fit hash.
            if (state?.Fit is null) calculated = "Not calculated: no orbit";
            else if (state.FitModel != ViewWorkspace.Model(Options())) calculated = "Stale: orbit settings changed";
            else if (showingEphemeris) calculated = state.Ephemeris == null ? "Not calculated" : state.EphemerisKey == ViewWorkspace.Ephemeris(Options(0, true, ""), state.FitHash!) ? "Current" : "Stale: ephemeris settings changed";
            else calculated = state.SeriesPath.Length == 0 ? "Not calculated" : state.SeriesRequestKey == ViewWorkspace.ElementRequest(Options(0, true, ""), state.FitHash!) ? "Current" : "Stale: time interval/settings changed";
        }
        catch (Exception error) when (error is InvalidDataException or FormatException or FileNotFoundException or IndexOutOfRangeException)
        {
            calculated = "Stale: incomplete/invalid settings";
        }
        if (automaticViewTask is { IsCompleted: false }) calculated = "Computing… · " + calculated;
        // A recorded failure replaces the whole label, including any Computing prefix.
        if (latestFailure.Length > 0) calculated = "Stopped/error: " + latestFailure;
        observationHeader.Text = showingElements ? "Elements · " + calculated + " · " + state?.SeriesDescription : "Ephemeris · " + calculated;
    }
    private void RequestAutomaticView(string view)
    {
        // Prefetching is cleared before the guards, so an explicit elements request ends prefetch
        // mode even when it returns early.
        if (showingElements) prefetchingElements = false;
        if (changingWorkspaceView || restoringSession || cacheMaintenance) return;
        if (currentFile == null)
        {
            if (showingElements) elementsView.ShowMessage("No observations loaded. Use Open… or MPC… first.");
            else if (showingEphemeris) UiText.SetMessage(ephemerisText, "No ephemeris: no observations loaded. Use Open… or MPC… first.");
            return;
        }
        requestedAutomaticView = view;
        latestFailure = "";
        if (view == "Ephemeris" && ActiveObject?.Ephemeris == null)
            UiText.SetMessage(ephemerisText, "Computing ephemerides…\r\nThe current orbit and all requested epochs are being prepared. Stop cancels the calculation.");
        if (view == "Elements" && ActiveObject?.SeriesPath.Length == 0)
            elementsView.ShowMessage("Computing Elements in background… preparing the time interval and fitted covariance. Other views remain available; Stop cancels.");
        // Only one CalculateAutomaticViews task runs at a time; while one is unfinished, this call
        // only updates requestedAutomaticView.
        if (automaticViewTask is null || automaticViewTask.IsCompleted)
            automaticViewTask = CalculateAutomaticViews();
        UpdatePropagationControls(); UpdateWorkspaceStatus(); QueueSessionSave();
    }
}
