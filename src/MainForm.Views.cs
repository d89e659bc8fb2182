/*
 * Switches the main window's left-hand display between the elements plot, orbit view, station
 * notes, residual scatter and sky charts; lays out the panes; and draws the residual list. Each
 * Show method first hides the extra views, clears the horizon and elements flags and reopens a
 * collapsed output pane. It then sets its own showing flag among the other showing flags and makes
 * only its own control visible. Those flags are shared state: ResizeLayout, FitWidthToLines and
 * the orbit loader read them to decide what to redraw, resize or discard. RequestStopCore cancels
 * pending view, orbit-epoch and core work and unpauses the native process runner.
 */
using FindOrbGui;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace FindOrbGui;

internal sealed partial class MainForm : Form
{
    private Task ShowElementsPlot()
    {
        // Every view switch begins this way so that the extra views, the horizon view and the
        // elements view never stay visible underneath the newly selected control.
        HideAdditionalViews();
        showingHorizon = false; horizonView.Visible = false;
        // Choosing Elements again while it is already shown moves to the next element instead of
        // reopening the plot, and queues a session save.
        if (showingElements) { elementsView.NextElement(); QueueSessionSave(); }
        // A collapsed output pane would leave the view with no height, so it is reopened and the
        // left panes are laid out again.
        if (outputClosed) { outputClosed = false; ReflowLeftPanes(); }
        showingEphemeris = showingOrbit = showingStations = showingScatter = showingSky = showingRealSky = false;
        showingElements = true;
        observations.Visible = ephemerisText.Visible = orbitView.Visible = stationsText.Visible = scatterView.Visible = skyView.Visible = false;
        elementsView.Visible = true;
        observationHeader.Text = "Elements · osculating evolution at ephemeris epochs · 1σ covariance";
        // Diagnostics are loaded only when the active object's series file exists on disk;
        // otherwise the plot shows whatever the automatic view produces.
        if (ActiveObject is { } active && File.Exists(active.SeriesPath))
            LoadElementDiagnostics(active);
        RequestAutomaticView("Elements");
        UpdateWorkspaceStatus();
        // Callers can await the automatic view that was just requested; when no request is
        // running, an already completed task is returned.
        return automaticViewTask ?? Task.CompletedTask;
    }

    // Orbit view: the object's orbit plus planetary paths from the selected JPL provider.
    private async Task ShowOrbitView()
    {
        HideAdditionalViews();
        showingHorizon = false; horizonView.Visible = false;
        showingElements = false; elementsView.Visible = false;
        if (outputClosed) { outputClosed = false; ReflowLeftPanes(); }
        showingEphemeris = false; showingOrbit = true; showingStations = false; showingScatter = showingSky = showingRealSky = false;
        observations.Visible = ephemerisText.Visible = stationsText.Visible = scatterView.Visible = skyView.Visible = false;
        orbitView.Visible = true;
        observationHeader.Text = "Orbit view – drag to rotate, wheel to zoom, double-click to reset";
        // Without a result there is nothing to draw. With no file loaded, only a hint is shown.
        // With a file loaded, an automatic orbit calculation is requested and awaited, and the
        // method returns without drawing a scene.
        if (currentResult == null) {
            orbitView.ShowMessage(currentFile == null ? "No observations loaded. Use Open… or MPC… first." : "Computing orbit in background… Stop cancels the calculation.");
            if (currentFile != null) {
                RequestAutomaticView("Orbit");
                if (automaticViewTask != null) await automaticViewTask;
            }
            return;
        }
        orbitView.SetTimeRange(currentResult.Rows);
        // The object's own propagated orbit takes precedence. When PresentElementOrbit reports
        // success, the JPL scene load below is skipped. An epoch request is made only for an
        // object that has fit options.
        if (ActiveObject is { } propagated && await PresentElementOrbit(propagated)) {
            if (propagated.FitOptions != null) RequestOrbitEpoch(orbitView.SelectedTime);
            QueueOrbitEncounters(propagated);
            return;
        }
        orbitView.ShowMessage("Loading planetary paths from the selected JPL provider…");
        // The run directory and provider are captured before the await, so the load uses
        // consistent inputs even if the selection changes meanwhile. With no fit options, the
        // core's default JPL file is used.
        var selectedRun = currentResult.RunDirectory;
        var selectedProvider = ActiveObject?.FitOptions?.JplFile ?? CoreService.DefaultJplFile;
        orbitView.SetTimeRange(currentResult.Rows);
        AppLog.Write("VIEW", "orbit loading; run=" + selectedRun);
        try
        {
            // The expensive provider reads run on a worker thread; the result is discarded if
            // the user has switched views or changed run before it returns.
            var scene = await Task.Run(() => OrbitScene.Load(selectedRun, selectedProvider));
            if (showingOrbit && currentResult?.RunDirectory == selectedRun)
            {
                orbitView.ShowScene(scene);
                if (ActiveObject?.Fit != null)
                {
                    RequestOrbitEpoch(orbitView.SelectedTime);
                    QueueOrbitEncounters(ActiveObject);
                }
            }
            // This is logged even when the scene was discarded because the view or run changed.
            AppLog.Write("VIEW", "orbit loaded; run=" + selectedRun);
        }
        catch (Exception exception)
        {
            AppLog.Error("ORBIT-ERROR", exception);
            // A Sun-centered InvalidDataException does not end in an error message. The view falls
            // back to building the display from the current fitted state through an epoch request.
            // Messages are shown only while the orbit view is still selected.
            if (showingOrbit && exception is InvalidDataException && exception.Message.Contains("Sun-centered", StringComparison.Ordinal))
            {
                orbitView.ShowMessage("Preparing Sun-centered orbit display from the current fitted state…");
                RequestOrbitEpoch(orbitView.SelectedTime);
            }
            else if (showingOrbit) orbitView.ShowMessage("Orbit view unavailable: " + exception.Message);
        }
    }


    // Internal display of MPC station notes.
    private void ShowStationsView()
    {
        HideAdditionalViews();
        showingHorizon = false; horizonView.Visible = false;
        showingElements = false; elementsView.Visible = false;
        if (outputClosed) { outputClosed = false; ReflowLeftPanes(); }
        // With no station notes, a notice is shown and the showing flags and control visibility
        // are left as they were.
        if (stationNotes.Count == 0) { Notice("No station data are available yet.", MessageBoxIcon.Information); return; }
        showingEphemeris = false;
        showingOrbit = false; showingStations = true; showingScatter = showingSky = showingRealSky = false;
        observations.Visible = ephemerisText.Visible = false;
        orbitView.Visible = false; stationsText.Visible = true; scatterView.Visible = skyView.Visible = false;
        observationHeader.Text = "MPC stations – click a station to show its notes below";
        // The station list is re-rendered on each visit, so it reflects the current stationNotes.
        RenderStations();
        AppLog.Write("VIEW", "stations");
    }

    private void ShowScatterView()
    {
        HideAdditionalViews();
        showingHorizon = false; horizonView.Visible = false;
        showingElements = false; elementsView.Visible = false;
        if (outputClosed) { outputClosed = false; ReflowLeftPanes(); }
        // Clicking Scatter while it is already shown toggles between position residuals and Δt.
        // The header and log text below read TimeMode after the toggle.
        if (showingScatter) scatterView.ToggleMode();
        showingEphemeris = showingOrbit = showingStations = showingSky = showingRealSky = false; showingScatter = true;
        observations.Visible = ephemerisText.Visible = stationsText.Visible = orbitView.Visible = skyView.Visible = false;
        scatterView.Visible = true;
        // The current rows and station colours are handed over on each visit, so the scatter
        // follows any change made while it was hidden.
        scatterView.SetData(rows, stationColors, colorsEnabled);
        observationHeader.Text = scatterView.TimeMode ? "Δt scatter – RA / Dec; click Residuals for position residuals" : "Residual scatter – RA / Dec; click Residuals for Δt";
        AppLog.Write("VIEW", scatterView.TimeMode ? "delta-t-scatter" : "residual-scatter");
    }

    /// <summary>
    /// real selects the DSS2 survey image; false selects the drawn star chart. Both share one
    /// skyView and one ephemeris track.
    /// </summary>
    private async Task ShowSkyView(bool real)
    {
        HideAdditionalViews();
        showingHorizon = false; horizonView.Visible = false;
        showingElements = false; elementsView.Visible = false;
        if (outputClosed) { outputClosed = false; ReflowLeftPanes(); }
        // With no ephemeris track, the method returns after hiding the other overlays but before
        // changing any showing flag.
        if (skyTrack.Length == 0) return;
        showingEphemeris = showingOrbit = showingStations = showingScatter = false;
        showingSky = !real; showingRealSky = real;
        observations.Visible = ephemerisText.Visible = stationsText.Visible = orbitView.Visible = scatterView.Visible = false;
        skyView.Visible = true;
        skyView.SetMode(real);
        observationHeader.Text = real ? "Real sky – DSS2 survey and ephemeris track" : "Star chart – bright-star atlas, Gaia and ephemeris track";
        // The track is loaded only once. Switching between chart and real sky afterwards changes
        // only the mode.
        if (!skyView.HasTrack) await skyView.LoadAsync(skyTrack);
        AppLog.Write("VIEW", real ? "real-sky" : "star-chart");
    }

    /// <summary>
    /// Opens the report dialog, with a session only when an object document is loaded. If the
    /// session cannot be prepared, the failure is recorded and shown as a warning, and the dialog
    /// still opens with a null session.
    /// </summary>
    private void OpenReport()
    {
        string? session = null;
        if (objectDocument != null) {
            try { session = PrepareSessionReport(); }
            catch (Exception exception) {
                AppLog.Error("REPORT-SESSION", exception);
                var failure = UserFailures.Record(exception, "Preparing report session",
                    "The report can still be prepared with the available attachments.");
                Notice(failure.Detail, MessageBoxIcon.Warning);
            }
        }
        ReportDialog.OpenWithSession(this, session);
    }

    /// <summary>
    /// The Stop button performs a full stop. The propagation-only variant keeps the horizon windows
    /// and the sky download running.
    /// </summary>
    private void RequestStop() => RequestStopCore(false);

    private void RequestStopCore(bool propagationOnly)
    {
        // The native runner is unpaused first, so a paused process does not remain suspended once
        // cancellation starts.
        NativeProcessRunner.SetPaused(false);
        if (!propagationOnly) horizonView.StopWindows();
        elementPrefetchDelay.Stop();
        // Clears the pending orbit time and increments orbitTimeRevision and stopRevision before
        // cancelling the orbit-epoch and automatic-view tokens. The requested automatic view is
        // also dropped.
        pendingOrbitTime = null;
        orbitTimeRevision++;
        orbitEpochCancellation?.Cancel();
        stopRevision++;
        requestedAutomaticView = null;
        automaticCancellation?.Cancel();
        // Stopping a sky download alone reports that in the status bar. If no calculation is busy,
        // the method returns here without setting cancelRequested or signalling the core.
        if (!propagationOnly && skyView.IsLoading) {
            skyView.CancelDetails();
            status.Text = "Sky download stopped.";
            if (!isBusy) return;
        }
        // With neither a busy calculation nor a running native process, nothing remains to cancel
        // and the status text is left unchanged.
        if (!isBusy && !NativeProcessRunner.IsRunning) return;
        // The local flag and the core's cancel request are both set, and the status shows
        // "Stopping…" until the work ends.
        cancelRequested = true;
        CoreService.RequestCancel();
        status.Text = "Stopping…";
        AppLog.Write("CANCEL", "Cancellation requested");
    }

    /// <summary>
    /// Lays out one settings row at height y: a caption at x 8 (169 wide) and the input at x 181
    /// (215 × 22). Both share the hover text that InputHelp returns for the caption.
    /// </summary>
    private void Setting(Control parent, string name, Control input, int y)
    {
        var label = Caption(parent, name, 8, y, 169);
        Put(parent, input, 181, y, 215, 22); Explain(label, input, InputHelp(name));
    }
    /// <summary>
    /// The same description is attached to the caption and to the field, so hovering over either
    /// one shows it.
    /// </summary>
    private void Explain(Control label, Control field, string description) { Explain(label, description); Explain(field, description); }
    private void Explain(Control control, string description) => tooltips.SetToolTip(control, description);
    /// <summary>
    /// Maps a settings caption to its hover help. The match is exact and ordinal, so a caption that
    /// differs in any character falls through to the default, which returns the caption itself as
    /// the help text.
    /// </summary>
    internal static string InputHelp(string name) => name switch {
        "Element precision" => "Number of digits in the orbital-element output (1–12). This changes the printed elements, not the precision of the numerical integration.",
        "MC noise (σ)" => "Noise scale for Monte Carlo orbit variants, measured in observation sigma units. It must be nonnegative and is applied when a Monte Carlo run starts.",
        "Filter limit (\")" => "Maximum total positional residual in arcseconds for 'Filter obs'. Larger residuals are excluded before the next orbit calculation.",
        "Outlier limit" => "Automatic outlier-rejection threshold used by the source core. Larger values tolerate more discrepant observations; the value must be nonnegative.",
        "Reference" => "Optional text written into the element output to identify the observation source or internal reference. It does not alter the physical orbit.",
        "Sigma file" => "File containing positional uncertainties used to weight observations. 'sigma.txt' selects the bundled defaults; another path must exist.",
        "Element center" => "Reference body for orbital elements: automatic, Solar System barycenter, Sun, each major planet, Pluto, or Moon. Changing the center recalculates the solution.",
        "Force model" => "Implemented core models: gravity; solar radiation pressure A1, A1+A2, A1+A2+A3; cometary A1+A2, A1+A2+A3, A1+A2+A3+DT; Yarkovsky A2; and a single Delta-V manoeuvre. More free parameters require a longer and better observed arc. Delta-V additionally needs a manoeuvre epoch within the observation interval.",
        "Delta-V epoch (UTC)" => "Initial UTC estimate of the manoeuvre time, between the first and last included observations. Only used for the Delta-V model. The core fits the time and three velocity components.",
        "Constraints" => "Optional orbit constraints for the source-core fit. Examples: e=1 for a parabolic orbit, e=0 for a circular orbit, q=1.2 for perihelion distance 1.2 AU, or e=0.1,a=2.5 for two constraints. Use only supported expressions.",
        "Comet magnitude" => "Choose nuclear or total cometary magnitude for element and ephemeris output. This is a photometric convention, not an orbit change.",
        "Filter method" => "Maximum residual excludes observations beyond the chosen limit. Blunder probability uses a probability model to reduce the influence of unlikely observations. Applied on the next calculation.",
        "Blunder probability (%)" => "Assumed chance, in percent, that an observation is a blunder rather than a valid position. The core compares this with the probability of the observed residual and downweights less plausible positions; it is not a residual size in arcseconds. 0 disables this probability-based reduction.",
        "Overobs. span (days)" => "Time window, in days, used to recognize densely clustered observations from one station. Enter a nonnegative value.",
        "Overobs. ceiling" => "Maximum effective contribution of clustered observations in that time window. Enter a nonnegative whole number.",
        "Language" => "Language of the interface, buttons, messages, hover help and source-core output. Changes apply immediately. Numeric inputs, object designations and observations are preserved.",
        "Steps" => "Number of ephemeris rows. Examples: 1 for one instant, 12 for half-dayly rows with a 12h step, 48 for a two-day hourly table. Together with step size, this defines the interval.",
        "Step size" => "Spacing in the source core's time syntax. Examples: 1d (day), 12h (hours), 30m (minutes), 15s (seconds), 1w (week), or 1 for the core's default unit. Combine freely with the step count.",
        "MPC station" => "MPC observatory code for topocentric positions. Examples: 500 = Earth center, 568 = Mauna Kea, 703 = Catalina. Any valid MPC code can be entered; a custom map location overrides it.",
        "Latitude (°)" => "Geographic latitude for a custom observer: for example 53.5 north, -23.2 south or 0 at the equator. Range -90 to +90. Use Map to pick both coordinates; PVGIS supplies elevation.",
        "Longitude (°)" => "Geographic longitude for a custom observer: for example 8.5 east, -70.2 west or 0 at Greenwich. Range -180 to +180. Use Map to pick both coordinates.",
        "Location type" => "Choose any valid MPC station code, for example 500 or 568, or custom latitude/longitude from the map. PVGIS supplies the custom site's elevation.",
        "Output type" => "Choose observables (RA/Dec and selected columns), state vectors, Cartesian positions, MPCORB or 8-line elements, or close approaches. Each produces a different source-core ephemeris layout.",
        "Magnitude limit" => "Faintest magnitude to include. Examples: 12 for bright targets, 20 for faint survey targets, 24 for deep imaging. Larger numbers are fainter; visibility filters may hide rows.",
        "Vaisala distance (AU)" => "Assumed object distance for a Vaisala initial orbit, in astronomical units. Applied only when the Vaisala method runs.",
        "Selected sigma (\")" => "Positional uncertainty in arcseconds to apply to selected observations with 'Set sigmas'. It must be positive.",
        "Min. distance (AU)" => "Lower object-distance bound for statistical ranging, in astronomical units. It must be positive and below the upper bound.",
        "Max. distance (AU)" => "Upper object-distance bound for statistical ranging, in astronomical units. It must exceed the lower bound.",
        "Max. eccentricity" => "Highest accepted eccentricity for statistical-ranging candidates. Values below one restrict results to bound elliptical orbits.",
        "Max. inclination (°)" => "Highest accepted orbital inclination for statistical-ranging candidates, in degrees between 0 and 180.",
        _ => name,
    };

    /// <summary>
    /// Maps an ephemeris option caption to its hover help. An unknown option gets a generic
    /// sentence that names the option.
    /// </summary>
    private static string EphemerisFlagHelp(string name) => name switch {
        "Motion" => "Show apparent motion between ephemeris steps. Useful for tracking and exposure planning.",
        "Separate motion" => "Show apparent motion separately in right ascension and declination.",
        "Alt/Az" => "Add altitude and azimuth at the chosen observing station and UTC time.",
        "Radial velocity" => "Add velocity along the observer's line of sight.",
        "Phase angle" => "Add the Sun–object–observer angle, which affects illumination and predicted magnitude.",
        "Phase bisector" => "Add the direction halfway between Sun and observer as seen from the object.",
        "Helio. ecliptic" => "Add ecliptic coordinates referred to the Sun.",
        "Topo. ecliptic" => "Add ecliptic coordinates referred to the observing station.",
        "Round steps" => "Round output instants to the selected time-step grid; the first instant can shift.",
        "Hide invisible" => "Suppress rows that fail the selected visibility conditions.",
        "Visibility" => "Add visibility information for the observer and instant.",
        "Uncertainty" => "Add predicted positional uncertainty when the orbit solution supports it.",
        "Machine readable" => "Write an output format intended for software processing.",
        "Ground track" => "Add the projected track on Earth when the geometry permits it.",
        "Speed" => "Add the object's predicted speed in the output reference frame.",
        "Sun altitude" => "Sun altitude in degrees at the observer and UTC instant. Available for a topocentric station, not Earth-center code 500.",
        "Sun azimuth" => "Sun azimuth in degrees at the observer and UTC instant. Available for a topocentric station, not Earth-center code 500.",
        "Moon altitude" => "Moon altitude in degrees at the observer and UTC instant. Available for a topocentric station, not Earth-center code 500.",
        "Moon azimuth" => "Moon azimuth in degrees at the observer and UTC instant. Available for a topocentric station, not Earth-center code 500.",
        "Moon phase" => "Illuminated fraction of the lunar disk in percent, calculated from the Sun–Moon–Earth angle.",
        "Moon separation" => "Angular distance in degrees between the ephemeris target and the Moon as viewed from the observer (Find_Orb LuElo).",
        "Orbit plane angle" => "PlAng: signed angle between the observer's line of sight from the target and the target's orbital plane. Useful for judging comet dust-tail geometry.",
        _ => $"Apply ephemeris option '{name}' to the next source-core run."
    };

    /// <summary>
    /// Recomputes every pane's bounds from the client size, the pinned object window, the collapse
    /// flags and the canvas scroll position. Positions are offset by AutoScrollPosition, so panes
    /// stay aligned while the canvas is scrolled.
    /// </summary>
    private void ResizeLayout()
    {
        // Layout is skipped while a display DPI change is being applied.
        if (applyingDisplayDpi) return;
        // With no menu strip, a DPI-scaled 27 pixels is assumed. The canvas keeps 26 pixels at the
        // bottom for the status line and link.
        int menuHeight = Controls.OfType<MenuStrip>().FirstOrDefault()?.Height ?? Dpi(27);
        // A pinned object window takes a fixed 180-pixel column on the left, and the canvas starts
        // after it.
        int selectionWidth = (objectWindow is { IsDisposed:false, IsPinned:true } ? Dpi(180) : 0);
        canvas.SetBounds(selectionWidth, menuHeight, Math.Max(1, ClientSize.Width - selectionWidth), Math.Max(Dpi(100), ClientSize.Height - menuHeight - Dpi(26)));
        objectWindow?.Follow(this, false);
        // The scroll area is at least 1180 × 720 with the settings open and 740 wide with them
        // closed. A smaller window scrolls instead of squeezing the panes.
        canvas.AutoScrollMinSize = new Size(Dpi(settingsClosed ? 740 : 1180), Dpi(720));
        int contentWidth = Math.Max(canvas.AutoScrollMinSize.Width, canvas.ClientRectangle.Width);
        int contentHeight = Math.Max(canvas.AutoScrollMinSize.Height, canvas.ClientSize.Height);
        var scroll = canvas.AutoScrollPosition;
        // The left pane takes all the width except the 420-pixel settings column, its gap and
        // margins (439 in total), or 32 when the settings are closed. Its minimum is 200. Example:
        // content 1180 wide with settings open gives a left pane of 741, so the right pane starts
        // at 6 + 741 + 7 = 754.
        int leftWidth = Math.Max(Dpi(200), contentWidth - Dpi(settingsClosed ? 32 : 439));
        left.SetBounds(scroll.X + Dpi(6), scroll.Y + Dpi(5), leftWidth, contentHeight - Dpi(10));
        right.SetBounds(left.Right + Dpi(7), scroll.Y + Dpi(5), Dpi(420), contentHeight - Dpi(10));
        right.Visible = !settingsClosed;
        settingsFold.Text = settingsClosed ? UiText.T("Settings ›") : "›";
        // When the settings are closed, the fold control becomes a 96 × 28 button near the right
        // edge. When they are open, it is an 18-pixel strip along the right pane's right edge,
        // spanning its height.
        settingsFold.SetBounds(settingsClosed ? scroll.X + contentWidth - Dpi(100) : right.Right - Dpi(17),
            scroll.Y + Dpi(5), Dpi(settingsClosed ? 96 : 18), settingsClosed ? Dpi(28) : Math.Max(Dpi(30), contentHeight - Dpi(10)));
        settingsFold.BringToFront();
        LayoutRightButtons();
        // The detail host fills the right pane below y 282, with a minimum height of 100.
        detailHost.SetBounds(0, Dpi(282), Dpi(420), Math.Max(Dpi(100), right.Height - Dpi(282)));
        top.Width = orbitBox.Width = stationBox.Width = stationSplitter.Width = leftWidth;
        LayoutViewNavigation();
        topCollapse.Left = orbitCollapse.Left = stationCollapse.Left = outputCollapse.Left = leftWidth - Dpi(28);
        elements.Width = stationDetails.Width = leftWidth - Dpi(14);
        // Every alternative view gets the left pane's width, so switching views never changes the
        // width.
        elementsView.Width = horizonView.Width = scatterView.Width = skyView.Width = ephemerisText.Width = observationHeader.Width = stationsText.Width = orbitView.Width = observations.Width = leftWidth;
        horizonView.Top = observations.Top;
        top.Height = Dpi(topClosed ? 21 : 112);
        orbitBox.Top = top.Bottom + Dpi(6); orbitBox.Height = Dpi(orbitClosed ? 21 : 184);
        // Navigation is laid out a second time after the top and orbit boxes get their collapsed
        // or open heights.
        LayoutViewNavigation();
        // When the output pane is closed, the station box moves right up under the observation
        // list. Otherwise it keeps its pane height (21 when collapsed) above the 26-pixel bottom
        // margin, but starts at least 75 pixels below the list. Example: left height 700 and pane
        // height 150 give a top at 700 − 26 − 150 = 524.
        stationBox.Top = outputClosed
            ? observations.Top + Dpi(8)
            : Math.Max(observations.Top + Dpi(75), left.Height - Dpi(26 + (stationClosed ? 21 : stationPaneHeight)));
        stationBox.Height = stationClosed ? Dpi(21) : Math.Max(Dpi(40), left.Height - stationBox.Top - Dpi(26));
        stationSplitter.Top = stationBox.Top - stationSplitter.Height;
        stationDetails.Visible = !stationClosed;
        stationDetails.Height = Math.Max(1, stationBox.Height - Dpi(23));
        // All views share one height, from the top of the observation list to 2 pixels above the
        // splitter, with a minimum of 1.
        horizonView.Height = elementsView.Height = skyView.Height = scatterView.Height = orbitView.Height = stationsText.Height = ephemerisText.Height = observations.Height = Math.Max(1, stationSplitter.Top - observations.Top - Dpi(2));
        if (showingOrbit) orbitView.Invalidate();
        // The status text leaves 160 pixels for the messages link only when the link is visible.
        status.SetBounds(Dpi(3), ClientSize.Height - Dpi(23), Math.Max(Dpi(30), ClientSize.Width - Dpi(messagesLink.Visible ? 160 : 6)), Dpi(20));
        messagesLink.SetBounds(Math.Max(0, ClientSize.Width - Dpi(154)), ClientSize.Height - Dpi(23), Dpi(150), Dpi(20));
        status.BringToFront();
        messagesLink.BringToFront();
        LayoutAdditionalViews();
        UpdateLineExtent();
    }

    /// <summary>
    /// Widens the form so that the longest residual or ephemeris line fits without horizontal
    /// scrolling, then lays the panes out again.
    /// </summary>
    private void FitWidthToLines()
    {
        // Preserve an explicit maximised state and the graphical views.
        if (WindowState == FormWindowState.Maximized || showingOriginal || showingEncounters || showingElements || showingOrbit || showingStations || showingScatter || showingSky || showingRealSky) return;
        // Without a font, no text can be measured.
        if (observations.Font == null) return;
        // These flags match those used in DrawObservation, so the measured widths equal the drawn
        // ones.
        var flags = TextFormatFlags.Left | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding;
        // The header width is the starting maximum. In ephemeris mode, it is replaced by the
        // widest ephemeris line; otherwise each displayed observation row can only widen it.
        int maximum = TextRenderer.MeasureText(ResidualLineFormat.Header(visibleFields, showObs80, unitMode), observations.Font, new Size(int.MaxValue, 24), flags).Width;
        if (showingEphemeris)
            maximum = ephemerisText.Text.Replace("\r\n", "\n").Split('\n').Select(line => TextRenderer.MeasureText(line, ephemerisText.Font, new Size(int.MaxValue, 24), flags).Width).DefaultIfEmpty(0).Max();
        else foreach (var row in displayRows)
            maximum = Math.Max(maximum, TextRenderer.MeasureText(ResidualLineFormat.Observation(row, visibleFields, showObs80, unitMode), observations.Font, new Size(int.MaxValue, 24), flags).Width);
        var screen = Screen.FromControl(this).WorkingArea;
        int frameWidth = Width - ClientSize.Width;
        int selectionWidth = (objectWindow is { IsDisposed:false, IsPinned:true } ? Dpi(180) : 0);
        // The target width is the text width plus the scrollbar, padding, the settings column or
        // its folded strip, the window frame and any pinned object column. It is at least 1179
        // pixels and at most the screen's working width. Example: text 900, scrollbar 17, settings
        // open (16 + 439), frame 16 and no object column give 1388.
        int desired = Math.Min(screen.Width, Math.Max(Math.Min(Dpi(1179), screen.Width), maximum + SystemInformation.VerticalScrollBarWidth + Dpi(16 + (settingsClosed ? 32 : 439)) + frameWidth + selectionWidth));
        var location = Location;
        // Keep the whole form visible. Insufficient space to the right reduces the width instead of
        // moving the window; it never pushes the close button off-screen.
        if (Visible && WindowState == FormWindowState.Normal) desired = Math.Min(desired, Math.Max(Dpi(900), screen.Right - location.X));
        // Nothing changes when both the width and the minimum width already match.
        if (Width == desired && MinimumSize.Width == desired) return;
        // Both size limits are cleared first, so neither an old minimum nor an old maximum can
        // clamp the new width.
        MinimumSize = Size.Empty;
        MaximumSize = Size.Empty;
        Width = desired;
        // The minimum size then keeps the fitted width, with a height of 680 or the screen height
        // if that is smaller.
        MinimumSize = new Size(desired, Math.Min(Dpi(680), screen.Height));
        MaximumSize = Size.Empty;
        // The saved location is applied again after the size changes, so the left edge stays where
        // it was.
        if (Visible) Location = location;
        ResizeLayout();
    }

    /// <summary>
    /// Owner-draws one residual line. The row comes from displayRows at the item index, and the
    /// text uses the same format as the width measurement.
    /// </summary>
    private void DrawObservation(object? sender, DrawItemEventArgs e)
    {
        // An index of −1 or beyond displayRows draws nothing, so a list count that runs ahead of
        // displayRows cannot cause an out-of-range error.
        if (e.Index < 0 || e.Index >= displayRows.Count) return;
        var row = displayRows[e.Index];
        // No different background. Excluded observations are drawn struck out.
        using var backBrush = new SolidBrush(e.State.HasFlag(DrawItemState.Selected) ? Color.FromArgb(224, 236, 252) : observations.BackColor);
        e.Graphics.FillRectangle(backBrush, e.Bounds);
        // With colours enabled, a station that has an assigned colour is drawn in it; all other
        // stations use the normal text colour.
        Color textColor = colorsEnabled && stationColors.TryGetValue(row.Station, out var color) ? color : SystemColors.ControlText;
        // A strikeout font is created only for excluded observations. The using declaration
        // disposes it after drawing, and a null value is simply skipped.
        using var strikeoutFont = row.Included ? null : new Font(observations.Font, FontStyle.Strikeout);
        TextRenderer.DrawText(e.Graphics, ResidualLineFormat.Observation(row, visibleFields, showObs80, unitMode), strikeoutFont ?? observations.Font, e.Bounds, textColor, TextFormatFlags.Left | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
        e.DrawFocusRectangle();
    }

}
