/*
 * Lays out the view buttons and the right-hand button grid, and saves and restores the
 * whole-window session: input controls, layout flags, view settings, per-object states and window
 * bounds. SavedControls finds input controls by reflection, and CaptureControl and RestoreControls
 * use those same names as keys. Restoring runs under restoringSession, so the restore does not
 * queue saves. After that, each input change, move or resize calls QueueSessionSave, which
 * restarts a debounce timer. The timer's tick runs SaveWorkspaceAsync, which takes snapshots on
 * the UI thread and writes them on a background task; FormClosing waits for that task before a
 * final save inline.
 */
using System.Globalization;

namespace FindOrbGui;

sealed partial class MainForm
{
    /// <summary>
    /// Connects view events to re-rendering and session saves, adds the settings fold to the
    /// canvas, and builds the Horizon button and its view.
    /// </summary>
    private void InitializeViewControls()
    {
        orbitView.EpochRequested += RequestOrbitEpoch;
        // A source change redraws the orbit only while the Orbit view is showing, but the session
        // is queued for saving either way.
        orbitView.SourceChanged += async () =>
        {
            if (showingOrbit)
            {
                await ShowOrbitView();
            }
            QueueSessionSave();
        };
        horizonView.Activity = status.Work;
        orbitView.SettingsChanged += QueueSessionSave;
        skyView.SettingsChanged += QueueSessionSave;
        elementsView.SettingsChanged += QueueSessionSave;
        canvas.Controls.Add(settingsFold);
        settingsFold.Click += (_, _) => ToggleSettingsPane();
        settingsFold.BackColor = Color.FromArgb(210, 226, 247);
        settingsFold.UseVisualStyleBackColor = false;
        // The maximized bounds depend on the current screen and on the object window, so they are
        // recomputed after every resize or move.
        SizeChanged += (_, _) => UpdateMaximizedBounds();
        LocationChanged += (_, _) => UpdateMaximizedBounds();
        Explain(settingsFold, "Collapse the entire settings area to the right. Click again to expand. The drawing/output area fills the available width.");
        horizonButton = Button(left, "Horizon", 597, 299, 75, (_, _) => ShowHorizonView(),
            "Enabled for a surface observer ephemeris with Alt/Az. North hemisphere: South centered; south hemisphere: North centered. Altitude 0–90°. Geocentric code 500 has no local horizon.");
        viewButtons.Add(horizonButton);
        // The button stays disabled until RefreshHorizon finds a result that horizonView can load.
        horizonButton.Enabled = false;
        // The horizon view takes the observation grid's bounds in the left panel, because it is
        // shown in the grid's place.
        horizonView.SetBounds(0, observations.Top, observations.Width, observations.Height);
        horizonView.Visible = false;
        left.Controls.Add(horizonView);
    }

    /// <summary>
    /// Flips the flag before laying out, so ResizeLayout and the saved session both see the new
    /// state.
    /// </summary>
    private void ToggleSettingsPane()
    {
        settingsClosed = !settingsClosed;
        ResizeLayout();
        QueueSessionSave();
    }

    /// <summary>
    /// Places the right panel's buttons on a grid of four columns, plus a row of layout buttons in
    /// fifths. Width never falls below Dpi(180), even in a narrow panel.
    /// </summary>
    private void LayoutRightButtons()
    {
        int totalWidth = Math.Max(Dpi(180), right.ClientSize.Width - Dpi(23));
        // Preserve each action's symbolic 96-DPI column and width so toggling
        // any Column-2 button cannot retroactively pull later buttons leftward.
        foreach (Button button in right.Controls.OfType<Button>()
            .Where(button => !layoutButtons.Contains(button))
            .OrderBy(button => button.Top)
            .ThenBy(button => button.Left)
            .ToArray())
        {
            // A button's cell is worked out once from its first position and cached. Later moves
            // therefore never change its column.
            if (!rightButtonCells.TryGetValue(button, out var cell))
            {
                // Converts Left back to 96 DPI, subtracts the 3-pixel margin and divides by the
                // 104-pixel column pitch. At 144 DPI, Left 315 gives 315*96/144 = 210, then 207,
                // then 207/104 = 1, so column 1. The result is clamped to columns 0–3.
                int column = Math.Clamp((int)Math.Round(button.Left * 96.0 / displayDpi - 3.0) / 104, 0, 3);
                // A button up to Dpi(150) wide fills one column; a wider one spans two.
                cell = (column, button.Width <= Dpi(150) ? 1 : 2);
                rightButtonCells[button] = cell;
            }
            // With totalWidth 400, each column is 100 wide. A one-column button in column 2 sits
            // at Dpi(3)+200 and is 100-Dpi(3) wide, which leaves a gap before the next cell.
            int width = totalWidth / 4;
            button.Left = Dpi(3) + cell.Column * width;
            button.Width = cell.Columns * width - Dpi(3);
        }
        // Layout buttons split the width into fifths. Null entries in layoutButtons are skipped,
        // but their slots stay empty, so later buttons keep their positions.
        int remainingWidth = totalWidth / 5;
        for (int i = 0; i < layoutButtons.Length; i++)
            if (layoutButtons[i] is { } button)
            {
                button.Left = Dpi(3) + i * remainingWidth;
                button.Width = remainingWidth - Dpi(2);
            }
    }

    /// <summary>
    /// Does nothing while the Horizon button is missing or disabled. Otherwise it runs the shared
    /// observation-view setup, then swaps the grid for the horizon view and starts loading terrain.
    /// </summary>
    private void ShowHorizonView()
    {
        if (horizonButton?.Enabled != true) return;
        ShowObservationView();
        observations.Visible = false;
        horizonView.Visible = true;
        showingHorizon = true;
        observationHeader.Text = "Horizon · Alt/Az ephemeris · meridian centered";
        QueueSessionSave();
        horizonView.LoadTerrainAsync(ActiveObject?.EphemerisOptions);
    }

    /// <summary>
    /// horizonView.Load returns whether the result can be drawn on a horizon, and that return value
    /// enables or disables the button. Terrain loads only when it can. Before the button is built,
    /// this method has no effect.
    /// </summary>
    private void RefreshHorizon(CalculationResult? result)
    {
        if (horizonButton is not null)
        {
            horizonButton.Enabled = horizonView.Load(result, ActiveObject?.EphemerisOptions);
            if (horizonButton.Enabled)
                horizonView.LoadTerrainAsync(ActiveObject?.EphemerisOptions);
        }
    }

    private void UpdateMaximizedBounds()
    {
        Screen screen = Screen.FromControl(this);
        // While the object window is open and unpinned, its width is kept free on the right, so a
        // maximized main window does not cover it.
        int reserveRight = objectWindow is { IsDisposed: false } && !objectWindow.IsPinned ? objectWindow.Width : 0;
        Rectangle bounds = WindowGeometry.Maximized(screen.Bounds, screen.WorkingArea, reserveRight);
        // Assigns only on a change, because this runs on every move and resize.
        if (MaximizedBounds != bounds) MaximizedBounds = bounds;
    }

    /// <summary>
    /// Places the view buttons in rows that wrap at the left panel's width. The header goes below
    /// the last row, and every view starts just below the header.
    /// </summary>
    private void LayoutViewNavigation()
    {
        int x = Dpi(4), y = orbitBox.Bottom + Dpi(3), height = Dpi(26);
        foreach (var button in viewButtons)
        {
            // The x > Dpi(4) test means a row never wraps before its first button. A button wider
            // than the panel therefore gets a row to itself, not an empty row above it.
            if (x + button.Width > left.Width - Dpi(32) && x > Dpi(4))
            {
                x = Dpi(4);
                y += height;
            }
            button.Location = new Point(x, y);
            x += button.Width + Dpi(4);
        }
        outputCollapse.Top = orbitBox.Bottom + Dpi(3);
        observationHeader.Top = y + height;
        foreach (Control view in new Control[] { observations, ephemerisText, orbitView, scatterView, skyView, elementsView, stationsText, horizonView, originalView, encountersView })
            view.Top = observationHeader.Bottom + 1;
    }

    /// <summary>
    /// The element-prefetch timer tick does nothing unless this is true.
    /// </summary>
    internal bool EnableElementPrefetch { get; set; }
    internal Func<string, CalculationOptions, Task<CalculationResult>>? CalculationOverride { get; set; }

    /// <summary>
    /// Null when no key is active or the key has no stored state.
    /// </summary>
    private ObjectViewState? ActiveObject => activeObjectKey.Length > 0 ? objectViews.GetValueOrDefault(activeObjectKey) : null;

    /// <summary>
    /// The first set flag in this order wins; if both showingOriginal and showingOrbit are set, the
    /// name is "Original". CaptureWorkspace stores this name as the session's active view.
    /// </summary>
    private string SelectedView => showingOriginal ? "Original" : showingEncounters ? "Encounters" : showingHorizon ? "Horizon" : showingElements ? "Elements" : showingEphemeris ? "Ephemeris" : showingOrbit ? "Orbit" :
        showingScatter ? "Residuals" : showingRealSky ? "Real sky" : showingSky ? "Star chart" : showingStations ? "Stations" : "Observations";

    // Reflection keeps future input controls automatically included in the
    // whole-window session and secondary-object state without a parallel list.
    private IEnumerable<(string Name, Control Control)> SavedControls()
    {
        // Each non-public instance field that holds an editable input control yields one entry,
        // with the field name as the key. Read-only text boxes are output and are skipped.
        foreach (var member in typeof(MainForm).GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic))
        {
            object? value = member.GetValue(this);
            if (value is not (TextBox or CheckBox or ComboBox or DateTimePicker or AstronomicalDatePicker)) continue;
            var control = (Control)value;
            if (control is TextBox textBox && textBox.ReadOnly) continue;
            yield return (member.Name, control);
        }
        // The prefixes keep the keys for dynamic checkboxes apart from field names, so
        // ToDictionary in CaptureWorkspace finds no duplicates.
        foreach (var (flag, checkBox) in ephemFlags)
            yield return ("ephem-flag:" + flag, checkBox);
        foreach (var (name, checkBox) in perturbations)
            yield return ("perturber:" + name, checkBox);
    }

    /// <summary>
    /// Loads the saved session, subscribes input changes and timers to session saving, and sets up
    /// the order of steps used when closing.
    /// </summary>
    private void InitializeWorkspace()
    {
        SessionStorageRecovery.Warning += StorageWarning;
        // The warning event is static, so the handler is removed on close; otherwise the event
        // would keep a reference to the closed form.
        FormClosed += (_, _) => SessionStorageRecovery.Warning -= StorageWarning;
        InitializeObjectHistory();
        savedSession = DesktopSessionStore.Load();
        if (savedSession is null) UiText.SetLanguage(UiLanguage.English);
        if (savedSession is not null)
        {
            // Both flags are set while restoring, so the control changes made here neither queue
            // saves (QueueSessionSave checks restoringSession) nor count as user edits.
            restoringSession = loadingEphemerisSettings = true;
            try
            {
                RestoreControls(savedSession);
                // Resets the collapse flags that RestoreControls has just read, so every pane
                // starts open when a session is restored.
                topClosed = orbitClosed = outputClosed = stationClosed = settingsClosed = false;
                ReflowLeftPanes();
                foreach (var state in savedSession.Objects) objectViews[state.Key] = state;
                if (savedSession.Window is { } window) {
                    // WindowGeometry.Restore is given the saved rectangle and the working area of
                    // every connected screen.
                    Rectangle restored = WindowGeometry.Restore(
                        new Rectangle(window.X, window.Y, window.Width, window.Height),
                        Screen.AllScreens.Select(s => s.WorkingArea).ToArray());
                    StartPosition = FormStartPosition.Manual;
                    // Clearing the size limits keeps them from clamping the restored bounds.
                    MinimumSize = Size.Empty;
                    MaximumSize = Size.Empty;
                    Bounds = restored;
                }
                // Maximization waits for the observations that belong to the
                // restored active object; result hydration owns both steps.
            }
            finally { restoringSession = loadingEphemerisSettings = false; }
        }
        // Every later input change overwrites this same local session file.
        // Reflection keeps the persisted control set synchronized with the UI
        // as new local inputs are added.
        foreach (var (name, control) in SavedControls())
        {
            if (control is TextBox)
                control.TextChanged += (_, _) => WorkspaceInputChanged();
            if (control is CheckBox checkBox)
                checkBox.CheckedChanged += (_, _) => WorkspaceInputChanged();
            if (control is ComboBox comboBox)
                comboBox.SelectedIndexChanged += (_, _) => WorkspaceInputChanged();
            if (control is DateTimePicker dateTime)
                dateTime.ValueChanged += (_, _) => WorkspaceInputChanged();
            if (control is AstronomicalDatePicker julian)
                julian.ValueChanged += (_, _) => WorkspaceInputChanged();
        }
        // Debounce: the tick stops the timer, so a burst of changes leads to a single save.
        sessionSaveDelay.Tick += async (_, _) =>
        {
            sessionSaveDelay.Stop();
            await SaveWorkspaceAsync();
        };
        // The first-view path owns its cancellation token. This separate
        // prefetch resolves elements only after that view completes, avoiding
        // a cancel-and-replan race while still making secondary selection fast.
        elementPrefetchDelay.Tick += (_, _) =>
        {
            // Returns without stopping the timer, so the tick tries again until the busy state and
            // the automatic view have finished.
            if (isBusy || automaticViewTask is { IsCompleted: false }) return;
            elementPrefetchDelay.Stop();
            if (!EnableElementPrefetch || ActiveObject?.Fit is null || IsDisposed) return;
            try
            {
                var active = ActiveObject!;
                // Skips the prefetch when the cached series has the current version prefix, its
                // file exists and its request key matches the current options and fit hash.
                if (active.SeriesKey.StartsWith(ElementPropagationCache.SeriesVersion, StringComparison.Ordinal) && File.Exists(active.SeriesPath) &&
                    active.SeriesRequestKey == ViewWorkspace.ElementRequest(Options(), active.FitHash)) return;
                AppLog.Write("ELEMENTS-PREFETCH", "Preparing active object's Elements in background; view=" + SelectedView);
                prefetchingElements = true;
                RequestAutomaticView("Elements");
            }
            catch (Exception error) when (error is InvalidDataException or FormatException or FileNotFoundException)
            {
                AppLog.Write("ELEMENTS-PREFETCH", "Waiting for valid settings: " + error.Message);
            }
        };
        LocationChanged += (_, _) =>
        {
            QueueSessionSave();
        };
        SizeChanged += (_, _) => QueueSessionSave();
        // Stops background work first. The revision bumps and the cleared request mark any running
        // work as stale. The method then waits for a pending background write, so the final inline
        // save does not run alongside it.
        FormClosing += (_, closing) =>
        {
            elementPrefetchDelay.Stop();    // The application is exiting; do not start a second background calculation.
            RecordActiveObject();
            requestedAutomaticView = null;
            objectRevision++;
            stopRevision++;
            if (isBusy) CoreService.RequestCancel();
            if (sessionWriteTask is { } pendingSave)
            {
                try { pendingSave.GetAwaiter().GetResult(); }
                catch (Exception error) { AppLog.Error("SESSION-WRITE", error); }
            }
            try
            {
                if (objectDocument is not null)
                {
                    DesktopSessionStore.Save(CaptureWorkspace());
                    SaveObjectHistory();
                }
            }
            catch (Exception error)
            {
                SessionSaveFailure(error);
                // If saving fails, the form stays open unless the user chooses Yes to close
                // without saving.
                closing.Cancel = UiMessage.ConfirmDiscard(this,
                    UiText.T("The current session could not be saved. Close without saving?") + "\n\n" +
                    UserFailures.Message(error, "Saving session", "Current calculations remain in memory while the window is open.")) != DialogResult.Yes;
            }
        };
        FormClosed += (_, _) =>
        {
            sessionSaveDelay.Dispose();
            elementPrefetchDelay.Dispose();
        };
    }

    private void StorageWarning(StorageRecoveryNotice notice)
    {
        // The warning can come before the window handle exists. In that case it is shown once the
        // form appears; otherwise BeginInvoke sends it to the UI thread.
        if (IsHandleCreated) BeginInvoke(() => StatusText.Warning(notice.Feature, notice));
        else Shown += (_, _) => StatusText.Warning(notice.Feature, notice);
    }

    /// <summary>
    /// Numbers use the invariant culture, with round-trip "R" for doubles and "O" for dates, so a
    /// saved value parses back the same on any locale.
    /// </summary>
    private static SavedControl CaptureControl(Control control) => control switch
    {
        CheckBox checkBox => new("check", checkBox.Checked.ToString()),
        ComboBox comboBox => new("combo", comboBox.SelectedIndex.ToString(System.Globalization.CultureInfo.InvariantCulture)),
        AstronomicalDatePicker picker => new("julian-date", picker.SavedJulianValue.ToString("R", System.Globalization.CultureInfo.InvariantCulture)),
        DateTimePicker picker => new("date", picker.Value.ToString("O", System.Globalization.CultureInfo.InvariantCulture)),
        _ => new("text", control.Text)
    };

    /// <summary>
    /// Sets the controls, layout flags and view settings from a saved session. A missing or
    /// unparsable entry leaves the current value or the given default.
    /// </summary>
    private void RestoreControls(DesktopSession session)
    {
        bool Boolean(string key, bool fallback) => !session.Layout.TryGetValue(key, out var text) || !bool.TryParse(text, out var value) ? fallback : value;
        if (session.ObserverZone.Length > 0)
        {
            // If the saved zone id is not found on this system, the current zone is kept.
            try { observerTimeZone = TimeZoneInfo.FindSystemTimeZoneById(session.ObserverZone); }
            catch (TimeZoneNotFoundException) { }
        }
        // PVGIS is network data, not an input-form control. Restore the cached
        // authoritative observer so leaving an active object does not erase it.
        pvgisElevation = session.Elevation;
        pvgisLatitude = session.Latitude;
        pvgisLongitude = session.Longitude;
        foreach (var (name, control) in SavedControls())
        {
            if (!session.Controls.TryGetValue(name, out var saved)) continue;
            switch (control)
            {
                case CheckBox checkBox when bool.TryParse(saved.Value, out bool checkedValue): checkBox.Checked = checkedValue; break;
                // The index must lie between -1 (no selection) and Items.Count-1. An out-of-range
                // index from a changed item list is therefore ignored, not thrown.
                case ComboBox comboBox when int.TryParse(saved.Value, out int selectedIndex) && selectedIndex >= -1 && selectedIndex < comboBox.Items.Count:
                    comboBox.SelectedIndex = selectedIndex; break;
                case DateTimePicker dateTime when DateTime.TryParse(saved.Value, System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.RoundtripKind, out DateTime date) && date >= dateTime.MinDate && date <= dateTime.MaxDate: dateTime.Value = date; break;
                case AstronomicalDatePicker picker when double.TryParse(saved.Value, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out double julian) && julian is >= AstronomicalDate.MinimumJulian and <= AstronomicalDate.MaximumJulian:
                    picker.JulianValue = julian; break;
                // A picker value that is not a Julian number in range is tried once more as
                // round-trip date text.
                case AstronomicalDatePicker picker when DateTime.TryParse(saved.Value, System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.RoundtripKind, out DateTime julianDate): picker.Value = julianDate; break;
                // A typed control whose value failed to parse ends up here. The type check keeps
                // its Text from being overwritten with the raw saved string.
                default: if (control is not (CheckBox or ComboBox or DateTimePicker or AstronomicalDatePicker)) control.Text = saved.Value; break;
            }
        }
        bool B(string key, bool fallback) { return Boolean(key, fallback); }
        showObs80 = B("obs80", showObs80);
        showResiduals = B("residuals", showResiduals);
        showDeltaT = B("delta", showDeltaT);
        colorsEnabled = B("colors", colorsEnabled);
        topClosed = B("topClosed", false);
        orbitClosed = B("orbitClosed", false);
        outputClosed = B("outputClosed", false);
        stationClosed = B("stationClosed", false);
        if (session.Layout.TryGetValue("units", out var savedUnits) && Enum.TryParse(savedUnits, out UnitMode savedUnitMode)) unitMode = savedUnitMode;
        if (session.Layout.TryGetValue("stationHeight", out var savedStationHeight) && int.TryParse(savedStationHeight, out int stationHeight)) stationPaneHeight = stationHeight;
        settingsClosed = B("settingsClosed", false);
        elementsView.ErrorBands = B("errorBands", true);
        if (session.Layout.TryGetValue("influencePercent", out string? savedInfluence) &&
            double.TryParse(savedInfluence, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double influence)) elementsView.InfluencePercent = influence;
        elementsView.IncludeErrorsInScale = B("errorScale", false);
        encountersView.AllWithinInfluence = B("encountersAll", false);
        if (session.Layout.TryGetValue("scatterX", out var scatterX) && int.TryParse(scatterX, out int x)) elementsView.ScatterX = x;
        if (session.Layout.TryGetValue("scatterY", out var scatterY) && int.TryParse(scatterY, out int y)) elementsView.ScatterY = y;
        orbitView.RestoreSettings(session.ViewSettings);
        skyView.RestoreSettings(session.ViewSettings);
        horizonView.RestoreSettings(session.ViewSettings);
        elementsView.RestoreDiagnosticSettings(session.ViewSettings);
        if (session.Layout.TryGetValue("elementIndex", out var elementIndex) && int.TryParse(elementIndex, out var element))
            elementsView.CurrentElement = Math.Clamp(element, 0, ElementsView.Names.Length - 1);
        // Only read here; the window is maximized later, once the active object's results are
        // loaded.
        restoreMaximized = B("maximized", false);
        UpdateLayoutButtons();
        ReflowLeftPanes();
    }

    /// <summary>
    /// Builds a complete session snapshot. Per-object collections are copied into new arrays and
    /// lists, so the background write in SaveWorkspaceAsync never sees later UI changes.
    /// </summary>
    private DesktopSession CaptureWorkspace()
    {
        // Runs first, so the active object's entry in objectViews holds its current state before
        // being copied.
        RecordActiveObject();
        var session = new DesktopSession
        {
            Source = objectDocument?.SourcePath ?? "",
            SourceHash = sourceHash,
            OriginalSource = originalSource,
            SelectedKeys = objectDocument?.SelectedObjects.Select(o => o.Key).ToArray() ?? [],
            ActiveView = SelectedView,
            Controls = SavedControls().ToDictionary(p => p.Name, p => CaptureControl(p.Control)),
            ViewSettings = orbitView.CaptureSettings().Concat(skyView.CaptureSettings()).Concat(horizonView.CaptureSettings()).Concat(elementsView.CaptureDiagnosticSettings()).ToDictionary(p => p.Key, p => p.Value),
            Layout = new()
            {
                ["obs80"] = showObs80.ToString(), ["residuals"] = showResiduals.ToString(), ["delta"] = showDeltaT.ToString(),
                ["colors"] = colorsEnabled.ToString(), ["units"] = unitMode.ToString(), ["topClosed"] = topClosed.ToString(), ["orbitClosed"] = orbitClosed.ToString(),
                ["outputClosed"] = outputClosed.ToString(),
                ["stationClosed"] = stationClosed.ToString(), ["stationHeight"] = stationPaneHeight.ToString(),
                ["settingsClosed"] = settingsClosed.ToString(), ["maximized"] = (WindowState == FormWindowState.Maximized).ToString(),
                ["elementIndex"] = elementsView.CurrentElement.ToString(), ["errorBands"] = elementsView.ErrorBands.ToString(), ["errorScale"] = elementsView.IncludeErrorsInScale.ToString(),
                ["influencePercent"] = elementsView.InfluencePercent.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
                ["encountersAll"] = encountersView.AllWithinInfluence.ToString(),
                ["scatterX"] = elementsView.ScatterX.ToString(), ["scatterY"] = elementsView.ScatterY.ToString()
            },
            Objects = objectViews.Values.Select(s => s with { Excluded = [.. s.Excluded], Sigmas = new(s.Sigmas), SelectedRows = [.. s.SelectedRows] }).ToArray()
        };
        // A maximized window stores RestoreBounds, so the next start gets the normal size instead
        // of the full-screen rectangle.
        session = session with { Window = WindowState == FormWindowState.Maximized ? new(RestoreBounds.X, RestoreBounds.Y, RestoreBounds.Width, RestoreBounds.Height) :
            new(Left, Top, Width, Height),
        ObserverZone = observerTimeZone.Id,
        Elevation = pvgisElevation,
        Latitude = pvgisLatitude,
        Longitude = pvgisLongitude };
        RememberHistory(session, visit: false);
        return session;
    }

    /// <summary>
    /// Marks the session dirty and restarts the debounce timer. Nothing happens while restoring,
    /// after disposal or before any document is loaded.
    /// </summary>
    private void QueueSessionSave()
    {
        if (restoringSession || IsDisposed || objectDocument is null) return;
        UserFailures.InvalidateRecovery("Saving session");
        sessionDirty = true;
        sessionSaveDelay.Stop();
        // Do not turn every control change into repeated storage attempts
        // while the same storage problem is being reported.
        if (!sessionSaveFailed) sessionSaveDelay.Start();
    }

    /// <summary>
    /// Writes at most one snapshot at a time. If a write is still running, the timer is started
    /// again and the dirty flag stays set.
    /// </summary>
    private async Task SaveWorkspaceAsync()
    {
        if (restoringSession || objectDocument is null || IsDisposed) return;
        if (sessionWriteTask is { } pending && !pending.IsCompleted)
        {
            sessionSaveDelay.Start();
            return;
        }
        if (!sessionDirty) return;
        // Cleared before the capture, so changes made during the write set it again and trigger
        // the reschedule at the end.
        sessionDirty = false;
        try
        {
            // Earlier save failures are collected before the attempt. They are marked recovered
            // only when no further change happened during the write.
            var incidents = UserFailures.Snapshot().Where(notice => notice.Feature == "Saving session").ToArray();
            var snapshot = CaptureWorkspace();
            var historySnapshot = CaptureObjectHistory();
            // Persist the prepared snapshots off the UI thread. Repeated state
            // changes are queued behind the active write by the pending-task
            // guard above; FormClosing waits for this task before writing a
            // final snapshot inline.
            sessionWriteTask = Task.Run(() => { DesktopSessionStore.Save(snapshot); SaveObjectHistory(historySnapshot); });
            await sessionWriteTask;
            sessionSaveFailed = false;
            if (!sessionDirty) foreach (var incident in incidents)
                    UserFailures.VerifyRecovery(incident, "The complete current workspace and object history were saved successfully after this failure.");
        }
        catch (Exception error) { SessionSaveFailure(error); return; }
        // Picks up changes made while the write was in progress.
        if (sessionDirty && !IsDisposed) sessionSaveDelay.Start();
    }
}
