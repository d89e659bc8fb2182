/*
 * Builds the right-hand control panel of the main window. It has a row of five layout toggles, a
 * grid of action buttons, and four hidden detail group boxes (settings, ephemeris, Monte
 * Carlo/Vaisala, statistical ranging) that all sit at the same origin inside detailHost. ShowPanel
 * keeps at most one of those four boxes visible and sizes the host's scroll area to fit it. The
 * toggles flip shared display state, which ToggleLayout turns into visibleFields before redrawing
 * lines, stations and the scatter plot. ShowObservationView and ShowEphemerisView switch the left
 * workspace by clearing every view flag and hiding the other views before showing their own.
 */
using System.Text.Json.Nodes;
using System.Runtime.InteropServices;

namespace FindOrbGui;

internal sealed partial class MainForm
{
    /// <summary>
    /// Creates every control on the right side once, wires its handlers and sets its defaults. The
    /// four detail boxes are assigned to their fields here, so ShowPanel and ShowEphemerisView can
    /// only open them after this has run.
    /// </summary>
    private void BuildRight()
    {
        // The order of these five entries must match the case numbers in ToggleLayout and the
        // order of the active array in UpdateLayoutButtons. Entry 3 is the unit cycle button.
        var layoutTips = new[]
        {
            ("OBS80", "Show the full original 80-column observation. Off: show date, station and observed coordinates."),
            ("Residuals", "Show signed RA/Dec residuals, their total magnitude and position angle."),
            ("Delta t", "Show separate RA and Dec time shifts and the core's total along-track time shift."),
            ("Units: auto", "Cycle automatic units, arcseconds/seconds, arcminutes/minutes and degrees/hours."),
            ("Colors", "Color all observation lines by MPC station. The selected station's notes use the same color.")
        };
        for (var i = 0; i < layoutTips.Length; i++)
        {
            // The for-loop variable is shared by all iterations, so each lambda needs its own
            // copy. Capturing i directly would pass 5 to ToggleLayout for every button, and 5
            // matches no case there.
            var index = i;
            // Buttons are 81 wide and placed every 83 pixels, so the fifth one (i = 4) starts at x
            // = 3 + 4·83 = 335 and ends at 416.
            layoutButtons[i] = Button(
                right,
                layoutTips[i].Item1,
                3 + i * 83,
                2,
                81,
                (_, _) => ToggleLayout(index),
                layoutTips[i].Item2);
        }
        // Colors and the unit label are set from the current state right away, before the user
        // clicks anything.
        UpdateLayoutButtons();
        // A thin sunken label serves as a divider between the toggle row and the action grid.
        Put(right, new Label { BorderStyle = BorderStyle.Fixed3D }, 3, 32, 414, 2);
        // The cast on the first entry gives the array its element type, so the later lambdas,
        // including the async ones, convert to EventHandler. An async handler runs as async void,
        // so the click returns before Recalculate finishes.
        var actionTips = new[]
        {
            ("About", (EventHandler)((_, _) => ShowAbout()), "Information about Alex Example, Sam Sample and the Find_Orb source repository."),
            ("Herget step", async (_, _) => await Recalculate(0, false, "herget"), "Run one Herget orbit step using R1 and R2."),
            ("Full step", async (_, _) => await Recalculate(1, false, ""), "Run one full improvement step in the source core."),
            ("Vaisala", (_, _) => ShowPanel(extrasPanel), "Open the Vaisala and Monte Carlo inputs."),
            ("Auto-Solve", async (_, _) => await Recalculate(5, false, ""), "Run five full improvement steps."),
            ("Save residuals", (_, _) => Export("CSV"), "Export the current residual values and original OBS80 lines."),
            ("Save elements", (_, _) => SaveText(CurrentElementText(), "elements.txt"), "Save the complete element file of the selected view."),
            ("Ephemeris", (_, _) => ShowPanel(ephemerisPanel), "Open ephemeris inputs below the action buttons."),
            ("Settings", (_, _) => ShowPanel(settingsPanel), "Open calculation settings below the action buttons."),
            ("Monte Carlo", (_, _) => ShowPanel(extrasPanel), "Open Monte Carlo inputs below the action buttons."),
            ("Stat ranging", (_, _) => ShowPanel(rangingPanel), "Open statistical-ranging inputs below the action buttons."),
            ("Simplex", async (_, _) => await Recalculate(0, false, "simplex"), "Run the source core's Simplex orbit improvement."),
            ("Gauss", async (_, _) => await Recalculate(0, false, "gauss"), "Find a Gauss initial orbit using alternative roots and suitable short arcs, scored against all included observations. This is an initial solution; Full step refines the fit."),
            ("Worst obs", (_, _) => SelectWorst(), "Select the observation with the largest total residual."),
            ("Filter obs", (_, _) => FilterObservations(), "Exclude observations exceeding the residual threshold and recalculate."),
            ("Toggle obs", (_, _) => ToggleSelected(), "Include or exclude selected observations without recalculating. Full step or another calculation applies the selection to a new fit."),
            ("Set sigmas", (_, _) => ShowPanel(extrasPanel), "Open the positional sigma input below the action buttons."),
            ("Stop", (_, _) => RequestStop(), "Request cancellation of a running iterative method."),
            ("Exit", (_, _) => Close(), "Close OrbitWorkbench."),
            ("Report", (_, _) => OpenReport(), "Prepare a mail with a comment, current screenshot and detailed session log."),
            ("Open log", (_, _) => ShellOpen.Start(new System.Diagnostics.ProcessStartInfo(AppLog.Path) { UseShellExecute = true }), "Open the current session log."),
            ("Stations", (_, _) => ShowStationsView(), "Show only stations present in the loaded observations, including excluded observations."),
            ("Pseudo-MPEC", (_, _) => ShowPseudoMpec(), "Open a copyable, savable and printable pseudo-MPEC for the current orbit."),
            ("Install astronomy data…", (_, _) => ShowDataInstaller(), "Download missing astronomy data directly from JPL and Project Pluto, extract the archive, and install the files automatically."),
            ("Caches", (_, _) => ShowCaches(), "Review caches by purpose, with file counts and disk usage. Delete selected groups while preserving observations, saved sessions, logs and installed astronomy data.")
        };
        // Entries 0–18 fill a four-column grid starting at y = 42. Entries 19–24 start a second
        // grid at y = 216, below the divider at 197. The column is x = 3 + col·104, and the row
        // step is 29.
        for (var i = 0; i < actionTips.Length; i++)
        {
            // Worked cases: i = 18 gives column 2, y = 42 + 4·29 = 158. i = 23 (Install) gives
            // column 0, y = 216 + 29 = 245, with width 205 spanning two columns. i = 24 (Caches)
            // is forced into column 2 at x = 211 on that same row, beside the wide button.
            Button(
                right,
                actionTips[i].Item1,
                3 + ((i == 24 ? 2 : (i < 19 ? i : i - 19) % 4)) * 104,
                i < 19 ? 42 + i / 4 * 29 : 216 + (i - 19) / 4 * 29,
                i == 23 ? 205 : 101,
                actionTips[i].Item2,
                actionTips[i].Item3);
        }
        Put(right, new Label { BorderStyle = BorderStyle.Fixed3D }, 3, 197, 414, 2);
        // The four detail boxes are all placed at (0,0) in detailHost and overlap. Only
        // ShowPanel's visibility switching keeps them from showing on top of each other.
        var settings = new GroupBox { Text = "Settings", Visible = false };
        settingsPanel = settings;
        Put(detailHost, settings, 0, 0, 405, 477);
        Put(settings, useSigmas, 8, 18, 100, 20);
        Put(settings, sigmaUnavailable, 108, 18, 47, 20);
        Put(settings, debias, 157, 18, 145, 20); Put(settings, biasUnavailable, 302, 18, 24, 20);
        Put(settings, precise, 8, 40, 146, 20); Put(settings, overobserving, 157, 40, 145, 20); Put(settings, alternativeElements, 8, 62, 295, 20);
        // Changing the alternative-elements option only redraws the element view from results
        // already computed; it starts no calculation.
        alternativeElements.CheckedChanged += (_, _) => ShowElementView();
        Explain(useSigmas, "Weight observations by their positional uncertainties. The sigma file and individual overrides determine their relative contribution to the fit.");
        Explain(debias, "Correct systematic astrometric catalogue bias using bias.dat in runtime data.");
        Explain(precise, "Ask the source core for precise residual output. The GUI then rounds each displayed number according to its magnitude.");
        Explain(overobserving, "Limit the effective weight of densely clustered observations from one station. Set the time span and ceiling below.");
        Explain(alternativeElements, "Select the alternative presentation of the already computed elements. Clicking the element text switches formats without recalculation.");
        Setting(settings, "Element precision", elementPrecision, 87);
        Setting(settings, "Filter limit (\")", filter, 135); Setting(settings, "Outlier limit", outlier, 159);
        Setting(settings, "Reference", reference, 183);
        Setting(settings, "Sigma file", sigmaFile, 207);
        // Editing the sigma file path re-evaluates the options that depend on runtime files, as
        // the asteroid model selector does below.
        sigmaFile.TextChanged += (_, _) => RefreshFileDependentOptions();
        Setting(settings, "Element center", center, 231);
        center.Items.AddRange(new object[] { "Automatic", "Barycentric", "Sun", "Mercury", "Venus", "Earth", "Mars", "Jupiter", "Saturn", "Uranus", "Neptune", "Pluto", "Moon" });
        // Index 2 selects "Sun" as the default element center.
        center.SelectedIndex = 2;
        Setting(settings, "Force model", forceModel, 255);
        forceModel.Items.AddRange(new object[] { "Standard", "SRP A1", "SRP A1+A2", "SRP A1+A2+A3", "Comet A1+A2", "Comet A1+A2+A3", "Comet A1+A2+A3+DT", "Yarkovsky A2", "Delta-V" });
        forceModel.SelectedIndex = 0;
        Setting(settings, "Delta-V epoch (UTC)", deltaVEpoch, 447);
        // The checkbox starts from the shared MpcStatusReport.Enabled value and writes back to it
        // on every change, so it controls that shared setting rather than a local copy.
        var mpcStatus = new CheckBox { Text = "Share MPC availability (all apps)", Checked = MpcStatusReport.Enabled };
        Put(settings, mpcStatus, 8, 475, 380, 22);
        mpcStatus.CheckedChanged += (_, _) => MpcStatusReport.Enabled = mpcStatus.Checked;
        Explain(mpcStatus, "Optional shared MPC availability report after normal NEOCP retrieval, at most once per ten minutes across all participating apps. Only a random ID, product/version, UTC time, HTTP status, duration, byte count and checksum are sent. No observations, object names or paths. Disable here for all participating apps. The status server processes your public IP to determine provider and location rounded to about 10 km.");
        // The epoch field starts disabled because the default force model (index 0) is Standard.
        // It is enabled only while index 8, "Delta-V", is selected.
        deltaVEpoch.Enabled = false;
        forceModel.SelectedIndexChanged += (_, _) => deltaVEpoch.Enabled = forceModel.SelectedIndex == 8;
        Setting(settings, "Asteroid model", asteroidProvider, 503);
        asteroidProvider.Items.AddRange(new object[]
        {
            "BC-405 · 300 bodies · 1800–2200",
            "JPL SB441-N16 · 16 bodies · −8000–9000"
        });
        // Index 0 (BC-405) is the default asteroid model.
        asteroidProvider.SelectedIndex = 0;
        asteroidProvider.SelectedIndexChanged += (_, _) => RefreshFileDependentOptions();
        Explain(
            asteroidProvider,
            "Select the asteroid force model explicitly. BC-405 retains the " +
            "existing 300-body model and1800–2200 coverage. JPL SB441-N16 uses all" +
            "16 major main-belt perturbers with DE441 masses, over its actual " +
            "kernel range; it requires DE441 planetary data. It is a different " +
            "model, not an accuracy-equivalent300-body replacement. Selecting a " +
            "different model invalidates fitted/propagated caches. The " +
            "Asteroids checkbox still controls whether the selected model is " +
            "included.");
        // The box was first placed 477 high, but its rows reach y = 503 (asteroid model). It is
        // stretched to 559 so the last rows fit, and ShowPanel uses this height for the scroll
        // area.
        settings.Height = 559;
        Setting(settings, "Constraints", constraints, 279);
        Setting(settings, "Comet magnitude", cometMagnitude, 303);
        cometMagnitude.Items.AddRange(new object[] { "Nuclear", "Total" });
        cometMagnitude.SelectedIndex = 0;
        Setting(settings, "Filter method", filterMethod, 327);
        filterMethod.Items.AddRange(new object[] { "Max. residual", "Blunder probability" });
        // Index 1 makes blunder probability the default filter method.
        filterMethod.SelectedIndex = 1;
        Setting(settings, "Blunder probability (%)", blunderProbability, 351);
        Setting(settings, "Overobs. span (days)", overobservingSpan, 375);
        Setting(settings, "Overobs. ceiling", overobservingCeiling, 399);
        Setting(settings, "Language", language, 423);
        language.Items.AddRange(new object[] { "English", "Deutsch", "Français", "Italiano", "Русский", "Español" });
        language.SelectedIndex = 0;
        language.SelectedIndexChanged += async (_, _) =>
        {
            // Applying a translation may raise this same event. Returning while UiText.IsApplying
            // is set stops a change made during Apply from starting another language switch.
            if (UiText.IsApplying) return;
            UiText.SetLanguage(language.SelectedIndex);
            UiText.Apply(this);
            await RefreshLanguageWhenReady();
        };
        var eph = new GroupBox { Text = "Ephemeris", Visible = false };
        ephemerisPanel = eph;
        // The ephemeris box is placed 543 high but shrunk to 537 further down. That later value is
        // the one ShowPanel reads.
        Put(detailHost, eph, 0, 0, 405, 543);
        Caption(eph, "Start", 8, 20, 45);
        Put(eph, ephemCalendar, 58, 20, 120, 22);
        ephemCalendar.Value = DateTime.Now;
        Put(eph, ephemClock, 182, 20, 96, 22);
        ephemClock.Value = DateTime.Now;
        Put(eph, ephemTimeZone, 282, 20, 76, 22);
        ephemTimeZone.Items.AddRange(new object[] { "Local", "UTC", "Zone…" }); ephemTimeZone.SelectedIndex = 0;
        // Any edit to the date, clock or zone clears ephemStart, so it does not keep a start value
        // from before the edit.
        ephemCalendar.ValueChanged += (_, _) => ephemStart.Text = "";
        ephemClock.ValueChanged += (_, _) => ephemStart.Text = "";
        ephemTimeZone.SelectedIndexChanged += (_, _) =>
        {
            ephemStart.Text = "";
            // The observer time-zone chooser opens only when "Zone…" (index 2) is picked
            // interactively. While loadingEphemerisSettings is set, restoring a saved setup does
            // not pop up the dialog.
            if (ephemTimeZone.SelectedIndex == 2 && !loadingEphemerisSettings) ChooseObserverTimeZone();
        };
        Explain(ephemCalendar, "Select a calendar date and clock time, for example 2026-10-10 21:30. Local uses this computer's time zone and converts to UTC for the core.");
        Explain(ephemClock, "Set hours, minutes and seconds directly. This clock uses the time zone selected alongside the date and is converted to UTC.");
        Explain(ephemTimeZone, "Local uses this computer's time zone; UTC uses UTC. Zone… lets you choose the observatory's time zone, including daylight-saving rules. The core always receives UTC.");
        Setting(eph, "Steps", ephemSteps, 47);
        Setting(eph, "Step size", ephemStep, 71);
        Setting(eph, "MPC station", ephemStation, 95);
        Setting(eph, "Latitude (°)", ephemLatitude, 119);
        Setting(eph, "Longitude (°)", ephemLongitude, 143);
        // Latitude and longitude boxes are narrowed to 130 so the Map… button at x = 322 fits
        // beside them.
        ephemLongitude.Width = ephemLatitude.Width = 130;
        Button(eph, "Map…", 322, 119, 75, (_, _) => ChooseLocationOnMap(), "Pick the custom observer's latitude and longitude on a world map.");
        Put(eph, ephemElevation, 8, 167, 386, 20);
        Explain(ephemElevation, "For custom coordinates, elevation is read from the European Commission PVGIS terrain service and passed to Find_Orb in meters. PVGIS coverage and resolution limit this value.");
        Setting(eph, "Location type", ephemLocationType, 189);
        ephemLocationType.Items.AddRange(new object[] { "MPC code", "Latitude/longitude" }); ephemLocationType.SelectedIndex = 0;
        Setting(eph, "Output type", ephemOutputType, 213);
        ephemOutputType.Items.AddRange(new object[] { "Observables", "State vectors", "Cartesian positions", "MPCORB elements", "8-line elements", "Close approaches" });
        ephemOutputType.SelectedIndex = 0;
        Setting(eph, "Magnitude limit", ephemMagLimit, 237);
        Put(eph, ephemEndEnabled, 8, 262, 142, 21);
        Put(eph, ephemEndCalendar, 152, 261, 110, 22);
        Put(eph, ephemEndClock, 266, 261, 130, 22);
        // The end picker defaults to nine days after now. It is ignored until the end checkbox is
        // enabled.
        ephemEndCalendar.Value = ephemEndClock.Value = DateTime.Now.AddDays(9.0);
        Explain(ephemEndEnabled, "Enable an inclusive end date/time. Steps is calculated from Start, End and Step size; the last sample never exceeds End. Disable to enter Steps manually.");
        Explain(ephemEndCalendar, "End date in the same local, UTC or observatory time zone as Start.");
        Explain(ephemEndClock, "End clock time, including seconds. A fixed Step size (1d, 12h, 30m, 15s, 1w) determines the automatic number of samples.");
        // Every input that affects the automatic step count recalculates it: end on/off, the four
        // date/time pickers, step size, time zone, and later the Round steps flag. The time-zone
        // combo therefore has two handlers, one above and this one, and both run.
        ephemEndEnabled.CheckedChanged += (_, _) => UpdateAutomaticSteps();
        foreach (var control in new[] { ephemCalendar, ephemClock, ephemEndCalendar, ephemEndClock })
            control.ValueChanged += (_, _) => UpdateAutomaticSteps();
        ephemStep.TextChanged += (_, _) => UpdateAutomaticSteps();
        ephemTimeZone.SelectedIndexChanged += (_, _) => UpdateAutomaticSteps();
        // The step count is computed once after all pickers have their initial values.
        UpdateAutomaticSteps();
        // Each pair holds the numeric flag the ephemeris code looks up in ephemFlags and the
        // checkbox caption. The order here sets the on-screen order, not the flag numbers.
        var flags = new[] { (5, "Motion"), (9, "Separate motion"), (19, "Speed"), (4, "Radial velocity"), (3, "Alt/Az"),
            (8, "Ground track"), (12, "Helio. ecliptic"), (13, "Topo. ecliptic"), (6, "Phase angle"), (11, "Phase bisector"),
            (32, "Orbit plane angle"), (16, "Uncertainty"), (10, "Round steps"), (14, "Visibility"), (15, "Hide invisible"), (17, "Machine readable"),
            (25, "Sun altitude"), (26, "Sun azimuth"), (27, "Moon altitude"), (28, "Moon azimuth"), (40, "Moon phase"), (20, "Moon separation") };
        for (var i = 0; i < flags.Length; i++)
        {
            int flag = flags[i].Item1;
            string text = flags[i].Item2;
            // Only Round steps (10) and Uncertainty (16) start checked.
            var check = new CheckBox { Text = text, Checked = flag == 10 || flag == 16 };
            // With 22 flags, perColumn = (22 + 2) / 3 = 8, giving three columns of 8, 8 and 6. For
            // example i = 8 lands at column 1, row 0: x = 139, y = 291, and the last flag (i = 21)
            // sits at column 2, row 5, y = 401.
            int perColumn = (flags.Length + 2) / 3;
            Put(eph, check, 7 + (i / perColumn) * 132, 291 + (i % perColumn) * 22, 130, 20);
            ephemFlags.Add(flag, check);
            // Round steps also changes how many samples fit between Start and End, so toggling it
            // recomputes the automatic step count.
            if (flag == 10) check.CheckedChanged += (_, _) => UpdateAutomaticSteps();
            Explain(check, EphemerisFlagHelp(text));
        }
        Button(eph, "Now", 7, 472, 72, (_, _) =>
        {
            // Index 0 uses the computer's local clock and index 1 uses UTC. Any other index
            // ("Zone…") converts the current UTC time into observerTimeZone. The result is shown
            // in the pickers, which are read in the selected zone.
            var now = ephemTimeZone.SelectedIndex == 0
                ? DateTime.Now
                : ephemTimeZone.SelectedIndex == 1
                    ? DateTime.UtcNow
                    : TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, observerTimeZone);
            ephemCalendar.Value = ephemClock.Value = now;
        }, "Choose the current time in the selected local or UTC clock.");
        Button(eph, "Run", 84, 472, 72, async (_, _) => await RunEphemeris(), "Compute the ephemeris and display it in the main output area.");
        Button(eph, "Save", 161, 472, 72, (_, _) => SaveText(ephemerisText.Text, "ephemeris.txt"), "Save the full computed ephemeris.");
        // Clipboard.SetText throws on an empty string, so Copy does nothing until an ephemeris has
        // been produced.
        Button(eph, "Copy", 238, 472, 72, (_, _) => { if (ephemerisText.TextLength > 0) Clipboard.SetText(ephemerisText.Text); }, "Copy the full computed ephemeris.");
        Button(eph, "Save setup", 7, 502, 110, (_, _) => SaveEphemerisSettings(), "Save the start, observer, step settings and selected output columns to a JSON file.");
        Button(eph, "Load setup", 123, 502, 110, (_, _) => LoadEphemerisSettings(), "Load previously saved ephemeris settings from a JSON file.");
        eph.Height = 537;
        var extras = new GroupBox { Text = "Monte Carlo / Vaisala", Visible = false };
        extrasPanel = extras;
        Put(detailHost, extras, 0, 0, 405, 174);
        Setting(extras, "Vaisala distance (AU)", vaisalaDistance, 20);
        Setting(extras, "Selected sigma (\")", selectedSigma, 44); Setting(extras, "MC noise (σ)", noise, 68);
        // Run Vaisala and Run Monte Carlo use the same Recalculate entry as the action grid, with
        // zero steps and a method name choosing the calculation.
        Button(extras, "Run Vaisala", 8, 100, 120, async (_, _) => await Recalculate(0, false, "vaisala"), "Compute a Vaisala initial orbit using the selected distance.");
        Button(extras, "Run Monte Carlo", 135, 100, 155, async (_, _) => await Recalculate(0, false, "monte"), "Start a Monte Carlo variant calculation.");
        Button(extras, "Apply selected sigma", 8, 130, 155, (_, _) => SetSelectedSigmas(), "Apply the sigma to selected observations and recalculate.");
        var ranging = new GroupBox { Text = "Statistical ranging", Visible = false };
        rangingPanel = ranging;
        Put(detailHost, ranging, 0, 0, 405, 203);
        Put(ranging, statisticalRanging, 8, 20, 294, 20);
        Explain(statisticalRanging, "Enable statistical ranging for the selected calculation. Distance bounds are astronomical units.");
        Setting(ranging, "Min. distance (AU)", srMinRange, 44); Setting(ranging, "Max. distance (AU)", srMaxRange, 68);
        Setting(ranging, "Max. eccentricity", srMaxEccentricity, 92); Setting(ranging, "Max. inclination (°)", srMaxInclination, 116);
        Button(ranging, "Run ranging", 8, 153, 155, async (_, _) => await Recalculate(0, false, "ranging"), "Generate candidate orbits inside the configured range.");
    }

    /// <summary>
    /// Clicking the button of an already open box closes it. Otherwise the chosen box opens and the
    /// others are hidden. Vaisala, Monte Carlo and Set sigmas all target extrasPanel, so pressing
    /// any of them while it is open closes it.
    /// </summary>
    private void ShowPanel(GroupBox selected)
    {
        // The panel fields stay null until BuildRight assigns them, so an early call is ignored.
        if (selected is null) return;
        var open = !selected.Visible;
        foreach (var panel in new[] { settingsPanel, ephemerisPanel, extrasPanel, rangingPanel })
            if (panel is not null) panel.Visible = open && panel == selected;
        // The scroll position is reset to the top before the scroll size changes, so a newly
        // opened box is shown from its first row. The extra 6 pixels leave a margin below the box,
        // and a closed state gets no scroll range.
        detailHost.AutoScrollPosition = Point.Empty;
        detailHost.AutoScrollMinSize = new Size(0, open ? selected.Height + 6 : 0);
        AppLog.Write("PANEL", open ? selected.Text : "closed");
    }

    /// <summary>
    /// Flips one display option, then derives visibleFields from it. Slots 0–2 follow residuals,
    /// slots 3–5 follow delta t, and slot 6 is shown when either is on. Everything that depends on
    /// these flags is then redrawn.
    /// </summary>
    private void ToggleLayout(int index)
    {
        switch (index)
        {
            case 0: showObs80 = !showObs80; break;
            case 1: showResiduals = !showResiduals; break;
            case 2: showDeltaT = !showDeltaT; break;
            // The unit mode steps through the enum's underlying values 0, 1, 2, 3 and wraps back
            // to 0 after 3.
            case 3: unitMode = (UnitMode)(((int)unitMode + 1) % 4); break;
            case 4: colorsEnabled = !colorsEnabled; break;
        }
        for (var i = 0; i < 3; i++) visibleFields[i] = showResiduals;
        for (var i = 3; i < 6; i++) visibleFields[i] = showDeltaT;
        visibleFields[6] = showResiduals || showDeltaT;
        UpdateLayoutButtons();
        RenderLines();
        RefreshSelectedStation();
        RenderStations();
        // The scatter plot gets rows and station colors again because the Colors toggle changes
        // how its points are drawn.
        scatterView.SetData(rows, stationColors, colorsEnabled);
        AppLog.Write("LAYOUT", $"OBS80={showObs80}; residuals={showResiduals}; deltaT={showDeltaT}; units={unitMode}; colors={colorsEnabled}");
    }

    /// <summary>
    /// Labels the unit button from the current mode and highlights each toggle that is on. The unit
    /// button counts as on whenever the mode is not automatic.
    /// </summary>
    private void UpdateLayoutButtons()
    {
        layoutButtons[3].Text = unitMode switch
        {
            UnitMode.ArcsecondsSeconds => "Units: \"/s",
            UnitMode.ArcminutesMinutes => "Units: '/m",
            UnitMode.DegreesHours => "Units: d/h",
            _ => "Units: auto"
        };
        bool[] active =
        {
            showObs80,
            showResiduals,
            showDeltaT,
            unitMode != UnitMode.Automatic,
            colorsEnabled
        };
        for (var i = 0; i < layoutButtons.Length; i++)
        {
            layoutButtons[i].BackColor = active[i] ? Color.FromArgb(56, 122, 211) : SystemColors.Control;
            layoutButtons[i].ForeColor = active[i] ? Color.White : SystemColors.ControlText;
            // Visual styles are turned off on active buttons so the blue BackColor shows. Turning
            // them back on restores the normal look for inactive ones.
            layoutButtons[i].UseVisualStyleBackColor = !active[i];
        }
    }

    /// <summary>
    /// Makes the observation list the only visible workspace view, clearing every other view flag.
    /// The column header is rebuilt from the current visibleFields, OBS80 and unit settings, and a
    /// session save is queued.
    /// </summary>
    private void ShowObservationView()
    {
        HideAdditionalViews();
        showingHorizon = false;
        horizonView.Visible = false;
        // A pending automatic view request is discarded only when the user switches views. During
        // a workspace-driven switch (changingWorkspaceView) it is kept.
        if (!changingWorkspaceView) requestedAutomaticView = null;
        showingElements = false;
        elementsView.Visible = false;
        // If the output area had been closed, it is reopened and the left panes are laid out again
        // before anything is shown in it.
        if (outputClosed)
        {
            outputClosed = false;
            ReflowLeftPanes();
        }
        showingEphemeris = false;
        showingOrbit = false;
        showingStations = false;
        showingScatter = showingSky = showingRealSky = false;
        observations.Visible = true;
        ephemerisText.Visible = false;
        orbitView.Visible = false;
        stationsText.Visible = false;
        scatterView.Visible = skyView.Visible = false;
        observationHeader.Text = ResidualLineFormat.Header(visibleFields, showObs80, unitMode);
        FitWidthToLines();
        AppLog.Write("VIEW", "observations");
        QueueSessionSave();
    }

    /// <summary>
    /// Shows the ephemeris text as the only workspace view and records the request as an automatic
    /// "Ephemeris" view.
    /// </summary>
    private void ShowEphemerisView()
    {
        HideAdditionalViews();
        showingHorizon = false;
        horizonView.Visible = false;
        showingElements = false;
        elementsView.Visible = false;
        if (outputClosed)
        {
            outputClosed = false;
            ReflowLeftPanes();
        }
        // The visibility check matters because ShowPanel toggles: calling it on an already open
        // ephemeris box would close it.
        if (ephemerisPanel is not null && !ephemerisPanel.Visible) ShowPanel(ephemerisPanel);
        // An empty output gets an instruction message instead of a blank pane.
        if (ephemerisText.TextLength == 0)
            UiText.SetMessage(ephemerisText, "No ephemeris has been calculated. Choose the settings at right and press Run.");
        showingEphemeris = true;
        showingOrbit = false;
        showingStations = false;
        showingScatter = showingSky = showingRealSky = false;
        observations.Visible = false;
        ephemerisText.Visible = true;
        orbitView.Visible = false;
        stationsText.Visible = false;
        scatterView.Visible = skyView.Visible = false;
        observationHeader.Text = "Ephemeris output";
        FitWidthToLines();
        AppLog.Write("VIEW", "ephemeris");
        RequestAutomaticView("Ephemeris");
        UpdateWorkspaceStatus();
    }
}
