/*
 * Builds the main window and wires the handlers that link the observation list, its sort header,
 * the side object window and the saved workspace session. The constructor adds the controls and
 * menus and derives the visible residual and Δt columns from the show flags. On first show it
 * either imports the file named at startup or restores the saved session. Clicks in the object
 * window are debounced through objectSelectionDelay and then applied by SelectObjectsFromWindow.
 * RestoreWorkspaceSessionCore reopens the saved observations only while their hash still matches
 * the session.
 */
using System.Runtime.InteropServices;

namespace FindOrbGui;

/// <summary>
/// Builds the window (Program creates it with the file given on the command line) and holds the
/// small members the other parts call: object window, session restore and preferences, pseudo-MPEC.
/// </summary>
sealed partial class MainForm
{
    readonly string SessionVault = Path.Combine(AppPaths.Home, "data", "named-sessions");

    internal MainForm(string? startupObservationFile)
    {
        // Layout stays suspended while controls are added and is resumed further down, after which
        // ResizeLayout runs once to place everything at the final client size.
        SuspendLayout();
        Font = new Font("Segoe UI", 9f);
        Text = "OrbitWorkbench";
        // Automatic scaling is off, so sizes elsewhere go through Dpi instead.
        AutoScaleMode = AutoScaleMode.None;
        ClientSize = new Size(1200, 840);
        StartPosition = FormStartPosition.CenterScreen;
        Controls.Add(canvas);
        canvas.Controls.AddRange([left, right]);
        right.Controls.Add(detailHost);
        BuildMenu();
        BuildLeft();
        BuildRight();
        InitializeViewControls();
        InitializeAdditionalViews();
        InitializeStationScope();
        InitializeErrorMessages();
        // Built into the left column, but ResizeLayout places both in the strip below the canvas.
        Controls.AddRange([status, messagesLink]);
        ConfigurePaneMenus();
        InitializeAdditionalContextMenus();
        observations.DrawItem += DrawObservation;
        // While renderingRows is set the handler returns at once, so rows filled in by rendering
        // do not change the station, the recorded object state or the queued save.
        observations.SelectedIndexChanged += (_, _) =>
        {
            if (renderingRows) return;
            SelectStationFromObservation();
            RecordActiveObject();
            QueueSessionSave();
        };
        // Handled is set before awaiting the paste because the async handler returns to the caller
        // at its first await, and setting Handled after that would come too late.
        observations.KeyDown += async (_, e) =>
        {
            if (e.Control && e.KeyCode == Keys.A) { SelectAllObservations(); e.Handled = true; }
            else if (e.Control && e.KeyCode == Keys.C) { CopySelection(); e.Handled = true; }
            else if (e.Control && !e.Shift && e.KeyCode == Keys.V) { e.Handled = true; await PasteObservations(); }
        };
        if (observations.ContextMenuStrip is { } observationMenu) observationMenu.Opening += (_, _) => ObservationMenuOpening(observationMenu);
        if (scatterView.ContextMenuStrip is { } scatterMenu) scatterMenu.Opening += (_, _) => ScatterMenuOpening(scatterMenu);
        // A hidden observation list yields no columns, so the header then offers nothing to sort.
        observationHeader.Columns = () => observations.Visible ? ObservationSorting.Columns(showObs80, visibleFields, unitMode) : [];
        observationHeader.FixedText = () => ObservationSorting.Header(showObs80, visibleFields, unitMode, sortField, sortDescending);
        observationHeader.SortRequested += field =>
        {
            // Clicking the current field flips the direction, and a new field starts ascending:
            // with field X ascending, a click on X gives descending, another click on X gives
            // ascending, and a click on Y gives Y ascending.
            sortDescending = field == sortField && !sortDescending;
            sortField = field;
            RenderLines();
            RecordActiveObject();
            QueueSessionSave();
        };
        objectSelectionDelay.Tick += (_, _) => SelectObjectsFromWindow();
        RefreshFileDependentOptions();
        InitializeWorkspace();
        // Fields 0 to 2 follow showResiduals and fields 3 to 5 follow showDeltaT. Field 6 shows
        // when either flag is set. These run after InitializeWorkspace and use the flags as they
        // stand then.
        visibleFields[0] = visibleFields[1] = visibleFields[2] = showResiduals;
        visibleFields[3] = visibleFields[4] = visibleFields[5] = showDeltaT;
        visibleFields[6] = showResiduals || showDeltaT;
        InitializeDisplayLayout();
        Resize += (_, _) => ResizeLayout();
        UiText.Apply(this);
        ResumeLayout();
        ResizeLayout();
        // The update check runs without being awaited.
        _ = UpdatePolicy.CheckAsync();
        // A startup file takes precedence over the saved session. If that file is missing, the
        // user gets a warning and no session is restored.
        Shown += async (_, _) =>
        {
            if (startupObservationFile is not null)
            {
                if (File.Exists(startupObservationFile)) await ImportObservations(Path.GetFullPath(startupObservationFile));
                else Notice("The observation file was not found: " + startupObservationFile, MessageBoxIcon.Warning);
            }
            else if (savedSession is not null) await RestoreWorkspaceSessionCore(false);
        };
    }

    private int DpiSize(int logical) => Dpi(logical);

    private void AttachObservationMenu(Control control, Func<double> current, Action<double> choose, Func<TimeZoneInfo> getZone)
    {
        var menu = new UiContextMenu();
        control.ContextMenuStrip = menu;
        menu.Opening += (_, e) => { BuildObservationMenu(menu, current, choose, getZone); e.Cancel = false; };
    }

    private Task AppendObservationText(string text) => PromptPasteObservationsAsync(text);

    /// <summary>
    /// Known keys get English text before translation. Any other key goes to UiText.T unchanged.
    /// </summary>
    private static string Tx(string key) => UiText.T(key switch
    {
        "time.now_utc" => "Now (UTC)",
        "time.computer" => "This computer",
        "time.planets" => "Planets (next 45 days)",
        "time.ephemeris_unavailable" => "Planetary ephemeris unavailable",
        _ => key
    });

    /// <summary>
    /// The question is logged first. The default button is No, so pressing Enter declines.
    /// </summary>
    private static bool Ask(string text, MessageBoxIcon icon = MessageBoxIcon.Question)
    {
        AppLog.Write("QUESTION", text);
        return MessageBox.Show(NoticeText(text), "OrbitWorkbench", MessageBoxButtons.YesNo, icon, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
    }

    /// <summary>
    /// Empty text leaves the clipboard untouched. ExternalException is raised when another program
    /// holds the clipboard.
    /// </summary>
    private static void CopyText(string text)
    {
        if (text.Length == 0) return;
        try { Clipboard.SetText(text); }
        catch (ExternalException error)
        {
            AppLog.Error("CLIPBOARD", error);
            Notice("The clipboard is in use by another program. Try copying again.", MessageBoxIcon.Warning);
        }
    }

    /// <summary>The recovery state is shown on the Messages link, whose tooltip holds the newest notice.</summary>
    private void UpdateRecoveryCountdown() => RefreshMessages();

    private void SaveWorkspaceSessionNow() => _ = RetrySessionSave();

    /// <summary>Identity of the saved workspace and object history on disk; empty when none is saved.</summary>
    private static string SavedSessionFingerprint() =>
        ViewWorkspace.Digest(string.Join("\n", new[] { DesktopSessionStore.FilePath, HistoryFile }
            .Select(path => File.Exists(path) ? FitSolutionCache.Hash(path) : "")));

    /// <summary>
    /// With no result this gives an empty string. Otherwise the alternativeElements check box
    /// chooses between the two element texts.
    /// </summary>
    private string RenderElements(CalculationResult? result) =>
        result is null ? "" : alternativeElements.Checked ? result.AlternativeElements : result.ClassicElements;

    /// <summary>The orbit view draws the arcs from its own scene, so the result passes through.</summary>
    private static CalculationResult? ComputeOrbitArcs(CalculationResult? result, string? observationFile) => result;

    private Task ApplyStereoMode(CalculationResult? arcs, object? currentObject)
    {
        SelectStereoMode(selectedStereoMode);
        QueueSessionSave();
        // The orbit view is redrawn only while it is showing and arcs are present. Otherwise a
        // completed task returns.
        return showingOrbit && arcs is not null ? ShowOrbitView() : Task.CompletedTask;
    }

    private void ShowPseudoMpec()
    {
        // The active object's fit takes precedence over currentResult. If the object has an
        // ephemeris, its run directory goes into the text.
        var result = ActiveObject?.Fit ?? currentResult;
        if (result is null) { Notice("No orbit has been calculated yet. Load observations and run a fit first.", MessageBoxIcon.Information); return; }
        string text = ActiveObject?.Ephemeris is { } ephemeris
            ? PseudoMpec.BuildWithEphemeris(result, stationNotes, ephemeris.RunDirectory)
            : PseudoMpec.Build(result, stationNotes);
        using Form dialog = new() { Text = "Pseudo-MPEC · " + result.ObjectName, StartPosition = FormStartPosition.CenterParent, ClientSize = new(Dpi(860), Dpi(600)) };
        // Line ends are first reduced to LF and then expanded to CRLF, which a multiline TextBox
        // needs to break lines. For example, "a\nb\r\nc" becomes "a\r\nb\r\nc".
        var box = new TextBox { Multiline = true, ReadOnly = true, WordWrap = false, ScrollBars = ScrollBars.Both, Dock = DockStyle.Fill, Font = new Font("Consolas", 9f), Text = text.Replace("\r\n", "\n").Replace("\n", "\r\n") };
        var bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = Dpi(36) };
        AddBarButton(bar, "Copy", () => CopyPseudoMpec(box));
        AddBarButton(bar, "Save", () => SavePseudoMpec(box));
        AddBarButton(bar, "Print", () => PrintPseudoMpec(box));
        AddBarButton(bar, "Close", dialog.Close);
        // The fill box is added before the bottom bar, so the bar docks first and the box fills
        // the remaining space.
        dialog.Controls.Add(box);
        dialog.Controls.Add(bar);
        UiText.ShowDialog(dialog, this);
    }

    /// <summary>Creates the object list beside the window and keeps it in step with the document.</summary>
    private void ConfigureObjectWindow()
    {
        // The window is created once and reused while it is alive. Its Disposed handler clears the
        // field, so the next call builds a new one.
        if (objectWindow is null || objectWindow.IsDisposed)
        {
            objectWindow = new ObjectSelectionWindow();
            objectWindow.SelectionChanged += (_, _) =>
            {
                // In confirmation mode a selection starts the download at once. Otherwise
                // restarting the timer collapses rapid clicks into one SelectObjectsFromWindow
                // call.
                if (objectWindow.ConfirmationMode) { if (objectWindow.SelectedConfirmation is { } entry) _ = DownloadConfirmation(entry); }
                else { objectSelectionDelay.Stop(); objectSelectionDelay.Start(); }
            };
            objectWindow.ListModeRequested += confirmation =>
            {
                // While the override is set, the file objects are not pushed into the window
                // below, so the confirmation list is not replaced.
                sidebarModeOverride = confirmation;
                if (confirmation)
                {
                    // Until entries arrive, a loading placeholder is shown.
                    objectWindow.SetConfirmations(confirmationEntries, confirmationEntries.Length == 0 ? "NEOCP / PCCP\nLoading…" : null);
                    _ = EnsureConfirmationEntriesAsync();
                }
                else if (objectDocument is not null)
                {
                    objectWindow.SetObjects(objectDocument.Objects);
                    objectWindow.SetSelection(SelectedObjectIndexes(objectDocument));
                }
            };
            objectWindow.RefreshRequested += (_, _) => _ = EnsureConfirmationEntriesAsync();
            objectWindow.Disposed += (_, _) => objectWindow = null;
        }
        objectWindow.FileListAvailable = objectDocument is not null;
        if (objectDocument is not null && !sidebarModeOverride)
        {
            objectWindow.SetObjects(objectDocument.Objects);
            objectWindow.SetSelection(SelectedObjectIndexes(objectDocument));
        }
        if (!objectWindow.IsPinned) objectWindow.PinTo(this);
        ResizeLayout();
    }

    /// <summary>
    /// Maps the selected keys to list positions. For example, with keys A, B and C and B selected,
    /// the result is {1}. Every entry sharing a selected key is included.
    /// </summary>
    private static IEnumerable<int> SelectedObjectIndexes(ObservationObjects document) =>
        document.Objects.Select((o, i) => (o.Key, i)).Where(p => document.SelectedObjects.Any(s => s.Key == p.Key)).Select(p => p.i);

    private void SelectObjectsFromWindow()
    {
        objectSelectionDelay.Stop();
        // Nothing is applied during an import, in confirmation mode, or when either the document
        // or the window is absent.
        if (objectDocument is null || objectWindow is null || objectWindow.ConfirmationMode || importPending) return;
        // An empty selection keeps the current object, shown selected again.
        if (objectWindow.Selection.Length == 0) { objectWindow.SetSelection(SelectedObjectIndexes(objectDocument)); return; }
        // The workspace is captured before objectRevision changes and before the new selection is
        // applied to the document.
        CaptureWorkspace();
        objectRevision++;
        requestedAutomaticView = null;
        objectDocument.Select(objectWindow.Selection);
        ActivateWorkspaceObject();
        objectWindow.RefreshNames();
    }

    /// <summary>
    /// Reopens the saved workspace's observations after the controls and object views were
    /// restored; false when there is nothing to restore or the source is gone or changed.
    /// </summary>
    private async Task<bool> RestoreWorkspaceSessionCore(bool explicitRequest)
    {
        // There is nothing to restore without a session or with an empty Source.
        if (savedSession is not { Source.Length: > 0 } session) return false;
        try
        {
            string source = session.Source;
            // The hash is computed off the UI thread. After each await the form may already be
            // closed, hence the IsDisposed checks.
            bool unchanged = await Task.Run(() => File.Exists(source) && FitSolutionCache.Hash(source) == session.SourceHash);
            if (IsDisposed) return false;
            if (!unchanged)
            {
                string message = "The saved observations are missing or changed: " + source;
                // A restore the user asked for shows a message box. An automatic one only sets the
                // status text.
                if (explicitRequest) Notice(message, MessageBoxIcon.Warning); else status.Text = message;
                return false;
            }
            var document = await Task.Run(() => ObservationObjects.Read(source));
            if (IsDisposed) return false;
            // Saved keys are mapped to positions in the reread file. If none of them remain, index
            // 0 is selected. For example, saved keys {B} against A, B and C give [1], while {Z}
            // gives [0].
            var keys = document.Objects.Select((o, i) => (o.Key, i)).Where(p => session.SelectedKeys.Contains(p.Key)).Select(p => p.i).ToArray();
            document.Select(keys.Length > 0 ? keys : [0]);
            objectRevision++;
            requestedAutomaticView = null;
            objectSelectionDelay.Stop();
            objectDocument = document;
            currentFile = source;
            sourceHash = session.SourceHash;
            originalSource = session.OriginalSource;
            ConfigureObjectWindow();
            ActivateWorkspaceObject();
            // Buttons are matched by their translated caption.
            var view = viewButtons.FirstOrDefault(b => b.Text == UiText.T(session.ActiveView));
            // Original and Observations are not clicked. Stations is clicked only when station
            // notes exist.
            if (session.ActiveView is not ("Original" or "Observations") && (session.ActiveView != "Stations" || stationNotes.Count > 0)) view?.PerformClick();
            if (restoreMaximized) WindowState = FormWindowState.Maximized;
            UpdateWorkspaceStatus();
            return true;
        }
        catch (Exception error)
        {
            AppLog.Error("SESSION-RESTORE", error);
            // The failure is recorded, and the session file stays on disk.
            var failure = UserFailures.Record(error, "Restoring session", "The saved session file is kept; open the observations again to continue.");
            if (!IsDisposed) { if (explicitRequest) Notice(failure.Summary, MessageBoxIcon.Warning); else status.Text = failure.Inline; }
            return false;
        }
    }
}
