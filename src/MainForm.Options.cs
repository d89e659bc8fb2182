using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace FindOrbGui;

internal sealed partial class MainForm
{
    /// <summary>
    /// Reads the current inputs into one calculation request. It changes nothing, so status and
    /// digest code may call it on every input change; unusable input throws InvalidDataException.
    /// Values that only one orbit method uses are always written as text, so the model digest stays
    /// stable, but they are checked only when that method runs; a typo there never blocks a Full
    /// step. Ephemeris-only inputs are checked only when an ephemeris is requested.
    /// </summary>
    private CalculationOptions Options(int extraFullSteps = 0, bool withEphemeris = false, string action = "")
    {
        var environment = new Dictionary<string, string>(StringComparer.Ordinal);
        // Bits 1–9 are Mercury to Pluto and bit 10 the Moon in the order BuildLeft creates them;
        // 0x100000 is the asteroid model the data installer and the core look for. A disabled box
        // counts as off.
        string[] planets = { "Mercury", "Venus", "Earth", "Mars", "Jupiter", "Saturn", "Uranus", "Neptune", "Pluto", "Moon" };
        int perturbers = 0;
        for (var i = 0; i < planets.Length; i++)
            if (perturbations.TryGetValue(planets[i], out var planet) && planet.Checked && planet.Enabled) perturbers |= 1 << (i + 1);
        if (perturbations.TryGetValue("Asteroids", out var asteroids) && asteroids.Checked && asteroids.Enabled) perturbers |= 0x100000;
        environment["PERTURBERS"] = perturbers.ToString("X", CultureInfo.InvariantCulture);
        environment["GUI_ASTEROID_PROVIDER"] = asteroidProvider.SelectedIndex == 1 ? "SB441-N16" : "BC-405";
        // SETTINGS2 is "<comet magnitude> <ephemeris magnitude limit> <debias>": the model digest
        // masks field 1 and the data installer reads the last field.
        double magnitude = OptionNumber(ephemMagLimit, "The ephemeris magnitude limit must be a number.", _ => true);
        environment["SETTINGS2"] = string.Join(" ",
            Math.Max(0, cometMagnitude.SelectedIndex).ToString(CultureInfo.InvariantCulture),
            magnitude.ToString("R", CultureInfo.InvariantCulture),
            debias.Checked && debias.Enabled ? "1" : "0");
        environment["GUI_ELEMENT_CENTER"] = (center.SelectedIndex < 0 ? 0 : center.SelectedIndex - 2).ToString(CultureInfo.InvariantCulture);
        if (useSigmas.Checked && useSigmas.Enabled)
        {
            // Only the bare name selects the bundled file, as in RefreshFileDependentOptions.
            string sigma = OptionText(sigmaFile);
            environment["SIGMAS_FILE"] = sigma.Equals("sigma.txt", StringComparison.OrdinalIgnoreCase) ? Path.Combine(CoreService.DataDirectory, "sigma.txt") : sigma;
        }
        environment["GUI_CONSTRAINTS"] = OptionText(constraints);
        environment["GUI_FORCE_MODEL"] = Math.Max(0, forceModel.SelectedIndex).ToString(CultureInfo.InvariantCulture);
        // Only the Delta-V model (index 8) uses the manoeuvre epoch.
        if (forceModel.SelectedIndex == 8)
            environment["GUI_DELTA_V_EPOCH"] = new AstronomicalDate(deltaVEpoch.JulianValue).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        environment["GUI_ACTION"] = action;
        var languages = new[] { "en", "de", "fr", "it", "ru", "es" };
        environment["LANGUAGE"] = language.SelectedIndex >= 0 && language.SelectedIndex < languages.Length ? languages[language.SelectedIndex] : "en";
        environment["GUI_EPOCH"] = OptionText(epoch);
        environment["ELEMENT_PRECISION"] = ((int)OptionNumber(elementPrecision, "The element precision must be a whole number from 1 to 12.", value => value is >= 1 and <= 12 && value == Math.Floor(value))).ToString(CultureInfo.InvariantCulture);
        environment["REFERENCE"] = OptionText(reference);
        environment["GUI_PRECISE_RESIDUALS"] = precise.Checked ? "1" : "0";
        // Index 0 rejects by the outlier limit, index 1 by blunder probability; the one in use must
        // be valid.
        environment["GUI_FILTER_METHOD"] = Math.Max(0, filterMethod.SelectedIndex).ToString(CultureInfo.InvariantCulture);
        environment["GUI_OUTLIER_LIMIT"] = OptionText(outlier);
        environment["GUI_BLUNDER_PERCENT"] = OptionText(blunderProbability);
        if (filterMethod.SelectedIndex == 1) OptionNumber(blunderProbability, "The blunder probability must be a nonnegative percentage.", value => value >= 0);
        else OptionNumber(outlier, "The outlier limit must be nonnegative.", value => value >= 0);
        environment["GUI_OVEROBSERVING"] = overobserving.Checked ? "1" : "0";
        environment["OVEROBSERVING_SPAN"] = OptionText(overobservingSpan);
        environment["OVEROBSERVING_CEILING"] = OptionText(overobservingCeiling);
        if (overobserving.Checked)
        {
            OptionNumber(overobservingSpan, "The over-observing span must be a nonnegative number of days.", value => value >= 0);
            OptionNumber(overobservingCeiling, "The over-observing ceiling must be a nonnegative whole number.", value => value >= 0 && value == Math.Floor(value));
        }
        // Empty distances leave the choice to the core; entered ones must be positive.
        environment["GUI_R1"] = OptionText(r1);
        environment["GUI_R2"] = OptionText(r2);
        if (action is "herget" or "vaisala" && r1.Text.Trim().Length > 0) OptionNumber(r1, "R1 must be a positive distance in AU.", value => value > 0);
        if (action == "herget" && r2.Text.Trim().Length > 0) OptionNumber(r2, "R2 must be a positive distance in AU.", value => value > 0);
        environment["GUI_VAISALA_DISTANCE"] = OptionText(vaisalaDistance);
        if (action == "vaisala" && vaisalaDistance.Text.Trim().Length > 0) OptionNumber(vaisalaDistance, "The Vaisala distance must be positive (AU).", value => value > 0);
        environment["GUI_MONTE_NOISE"] = OptionText(noise);
        if (action == "monte") OptionNumber(noise, "The Monte Carlo noise must be nonnegative.", value => value >= 0);
        environment["GUI_STATISTICAL_RANGING"] = statisticalRanging.Checked ? "1" : "0";
        environment["GUI_SR_MIN_RANGE"] = OptionText(srMinRange);
        environment["GUI_SR_MAX_RANGE"] = OptionText(srMaxRange);
        environment["GUI_SR_MAX_ECCENTRICITY"] = OptionText(srMaxEccentricity);
        environment["GUI_SR_MAX_INCLINATION"] = OptionText(srMaxInclination);
        if (action == "ranging" || action == "monte" && statisticalRanging.Checked)
        {
            double? minimum = srMinRange.Text.Trim().Length > 0 ? OptionNumber(srMinRange, "The minimum ranging distance must be positive (AU).", value => value > 0) : null;
            if (srMaxRange.Text.Trim().Length > 0)
                OptionNumber(srMaxRange, "The maximum ranging distance must exceed the minimum distance (AU).", value => value > (minimum ?? 0));
            if (srMaxEccentricity.Text.Trim().Length > 0)
                OptionNumber(srMaxEccentricity, "The maximum eccentricity must be nonnegative.", value => value >= 0);
            if (srMaxInclination.Text.Trim().Length > 0)
                OptionNumber(srMaxInclination, "The maximum inclination must be between 0 and 180 degrees.", value => value is >= 0 and <= 180);
        }
        // The ephemeris keys are always present: the element request digest reads them from plain
        // and ephemeris requests alike.
        string start = ephemStart.Text.Trim();
        environment["EPHEM_START"] = start.Length > 0 ? start : EphemerisUtcStart();
        environment["EPHEM_STEPS"] = OptionText(ephemSteps);
        environment["EPHEM_STEP_SIZE"] = OptionText(ephemStep);
        // The output type fills bits 0–2 (for example 3 gives "0,1"); the checked flags follow as
        // their own numbers. An empty list asks the core for plain observables.
        var ephemerisOptions = new SortedSet<int>();
        for (var bit = 0; bit < 3; bit++)
            if ((Math.Max(0, ephemOutputType.SelectedIndex) >> bit & 1) != 0) ephemerisOptions.Add(bit);
        foreach (var (flag, check) in ephemFlags)
            if (check.Checked) ephemerisOptions.Add(flag);
        environment["EPHEM_OPTIONS"] = string.Join(",", ephemerisOptions.Select(value => value.ToString(CultureInfo.InvariantCulture)));
        // A custom site is "N45.5 W70.2" plus the PVGIS elevation in metres when that elevation was
        // read for exactly these coordinates.
        string location = "";
        if (ephemLocationType.SelectedIndex == 1)
        {
            if (TryCustomObserver(out var latitude, out var longitude, out var error))
            {
                location = (latitude < 0 ? "S" : "N") + Math.Abs(latitude).ToString("R", CultureInfo.InvariantCulture) + " " +
                    (longitude < 0 ? "W" : "E") + Math.Abs(longitude).ToString("R", CultureInfo.InvariantCulture);
                if (pvgisElevation is double height && pvgisLatitude == latitude && pvgisLongitude == longitude)
                    location += " " + height.ToString("R", CultureInfo.InvariantCulture);
            }
            else if (withEphemeris) throw new InvalidDataException(error);
        }
        environment["GUI_EPHEM_LOCATION"] = location;
        string? station = null;
        if (withEphemeris)
        {
            station = OptionText(ephemStation);
            if (station.Length == 0) throw new InvalidDataException("Enter an MPC station code for the ephemeris observer.");
            if (!int.TryParse(environment["EPHEM_STEPS"], NumberStyles.Integer, CultureInfo.InvariantCulture, out var steps) || steps <= 0)
                throw new InvalidDataException("Ephemeris steps must be a positive whole number.");
            if (environment["EPHEM_STEP_SIZE"].Length == 0) throw new InvalidDataException("Enter an ephemeris step size, for example 1d, 12h, 30m, 15s or 1w.");
        }
        // With a document the snapshot already carries exclusions and sigmas as directives;
        // applying them again would reject points twice.
        bool direct = objectDocument is null;
        return new CalculationOptions(RequiredPlanetaryFile(), environment, extraFullSteps, station,
            direct && excluded.Count > 0 ? excluded.ToArray() : null,
            direct && sigmaOverrides.Count > 0 ? new Dictionary<string, double>(sigmaOverrides) : null);
    }

    /// <summary>
    /// Trimmed text of a setting. Each setting becomes one line for the core, so a line break is
    /// refused here rather than in the middle of a run.
    /// </summary>
    private static string OptionText(TextBox box)
    {
        string text = box.Text.Trim();
        if (text.IndexOfAny(new[] { '\r', '\n' }) >= 0) throw new InvalidDataException("Invalid characters in a calculation setting.");
        return text;
    }

    private static double OptionNumber(TextBox box, string message, Func<double, bool> valid)
    {
        if (!double.TryParse(box.Text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) || !double.IsFinite(value) || !valid(value))
            throw new InvalidDataException(message);
        return value;
    }

    /// <summary>
    /// Custom observer coordinates in invariant culture: latitude −90…+90, longitude −180…+180.
    /// </summary>
    private bool TryCustomObserver(out double latitude, out double longitude, out string error)
    {
        longitude = 0;
        error = "";
        if (!double.TryParse(ephemLatitude.Text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out latitude) || !double.IsFinite(latitude) || latitude is < -90 or > 90)
            error = "The observer latitude must be a number from -90 to +90 degrees.";
        else if (!double.TryParse(ephemLongitude.Text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out longitude) || !double.IsFinite(longitude) || longitude is < -180 or > 180)
            error = "The observer longitude must be a number from -180 to +180 degrees.";
        return error.Length == 0;
    }

    /// <summary>
    /// Every fitting action goes through here. It records the calculation so imports, session loads
    /// and automatic views can wait for it. A running Elements prefetch is stopped first and the
    /// fit waits for it; the Fit guard matters because the automatic view itself calls this when an
    /// object has no fit yet, and waiting for itself would never end.
    /// </summary>
    private async Task Recalculate(int extraFullSteps = 0, bool withEphemeris = false, string action = "")
    {
        elementPrefetchDelay.Stop();
        Task calculation;
        if (prefetchingElements && automaticViewTask is { IsCompleted: false } previous && ActiveObject?.Fit != null)
        {
            RequestStop();
            // The revisions are read after RequestStop, which bumps stopRevision, so only a later
            // stop or object change cancels the waiting request.
            calculation = RecalculateAfterPrefetch(previous, extraFullSteps, withEphemeris, action, objectRevision, stopRevision);
        }
        else calculation = RecalculateCore(extraFullSteps, withEphemeris, action);
        // A request that ended at once (a stop request while busy, no file, blocked) must not hide
        // the calculation that is still running.
        if (!calculation.IsCompleted || activeCalculation is not { IsCompleted: false }) activeCalculation = calculation;
        UpdatePropagationControls();
        try { await calculation; }
        finally { if (!IsDisposed) UpdatePropagationControls(); }
    }

    /// <summary>
    /// "Run" in the ephemeris panel: the automatic Ephemeris view does the work (refit if needed,
    /// PVGIS, cached or new ephemeris). Settings errors are shown at the button.
    /// </summary>
    private async Task RunEphemeris()
    {
        if (currentFile == null) { ShowEphemerisView(); return; }
        try { Options(0, true, ""); }
        catch (Exception error) when (error is InvalidDataException or FormatException or IOException or ArgumentException)
        {
            AppLog.Error("EPHEMERIS-SETTINGS", error);
            Notice(error.Message, MessageBoxIcon.Warning);
            return;
        }
        var revision = objectRevision;
        latestFailure = "";
        ShowEphemerisView();
        if (automaticViewTask is { } running) await running;
        // Progress text may have replaced the output while the view was computed; a current result
        // is shown again unless the object changed or the run failed.
        if (!IsDisposed && revision == objectRevision && showingEphemeris && latestFailure.Length == 0 && ActiveObject?.Ephemeris is { } ephemeris)
            PresentWorkspaceEphemeris(ephemeris);
    }

    /// <summary>
    /// With an end enabled, Steps follows Start, End and Step size and cannot be edited; otherwise
    /// the end pickers are off and Steps is typed. A count that cannot be formed keeps the old
    /// value and shows the reason on the Steps field.
    /// </summary>
    private void UpdateAutomaticSteps()
    {
        bool automatic = ephemEndEnabled.Checked;
        ephemEndCalendar.Enabled = ephemEndClock.Enabled = automatic;
        ephemSteps.Enabled = !automatic;
        if (!automatic) return;
        bool round = ephemFlags.TryGetValue(10, out var roundSteps) && roundSteps.Checked;
        try
        {
            ephemSteps.Text = EphemerisTiming.CountJulian(SelectedEphemerisJulian(false), SelectedEphemerisJulian(true), ephemStep.Text, round)
                .ToString(CultureInfo.InvariantCulture);
            Explain(ephemSteps, InputHelp("Steps"));
        }
        catch (Exception error) when (error is InvalidDataException or ArgumentOutOfRangeException or FormatException)
        {
            Explain(ephemSteps, error.Message);
        }
    }

    /// <summary>
    /// Reads the PVGIS terrain elevation for a custom observer once per coordinate pair. Failures
    /// propagate, so no calculation runs with a wrong elevation.
    /// </summary>
    private async Task RefreshPvgisIfNeeded(CancellationToken cancellation)
    {
        if (ephemLocationType.SelectedIndex != 1) return;
        if (!TryCustomObserver(out var latitude, out var longitude, out var error)) throw new InvalidDataException(error);
        if (pvgisElevation is double && pvgisLatitude == latitude && pvgisLongitude == longitude) return;
        ephemElevation.Text = "PVGIS elevation: loading…";
        double elevation;
        try { elevation = await TerrainHorizon.GetElevationAsync(latitude, longitude, cancellation); }
        catch
        {
            if (!IsDisposed) ephemElevation.Text = "PVGIS elevation: will load on Run";
            throw;
        }
        if (IsDisposed) return;
        // The three values are stored together; they describe the site that was asked for even if
        // the fields changed meanwhile.
        pvgisElevation = elevation;
        pvgisLatitude = latitude;
        pvgisLongitude = longitude;
        ephemElevation.Text = $"PVGIS elevation: {elevation:0} m";
        AppLog.Write("PVGIS", $"lat={latitude:R}; lon={longitude:R}; elevation={elevation:R}");
        QueueSessionSave();
    }

    /// <summary>
    /// Writes the ephemeris panel to a version 2 settings file that ApplyEphemerisSettings reads
    /// back. Start and end are the pickers' date and clock as displayed, in the selected zone.
    /// </summary>
    private void SaveEphemerisSettings()
    {
        using var dialog = new SaveFileDialog { FileName = "ephemeris-settings.json", Filter = "JSON (*.json)|*.json|All files (*.*)|*.*" };
        if (UiText.ShowDialog(dialog, this) != DialogResult.OK) return;
        try
        {
            var start = EphemerisTiming.Combine(ephemCalendar, ephemClock);
            var end = EphemerisTiming.Combine(ephemEndCalendar, ephemEndClock);
            var zones = new[] { "Local", "UTC", "Zone…" };
            var settings = new JsonObject
            {
                ["version"] = 2,
                ["start"] = start.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                ["startJulian"] = start.Julian,
                ["end"] = end.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                ["endJulian"] = end.Julian,
                ["autoEnd"] = ephemEndEnabled.Checked,
                ["timeZone"] = zones[Math.Clamp(ephemTimeZone.SelectedIndex, 0, 2)],
                ["timeZoneIndex"] = Math.Clamp(ephemTimeZone.SelectedIndex, 0, 2),
                ["locationType"] = Math.Max(0, ephemLocationType.SelectedIndex),
                ["outputType"] = Math.Max(0, ephemOutputType.SelectedIndex),
                ["flags"] = new JsonArray(ephemFlags.Where(pair => pair.Value.Checked).Select(pair => (JsonNode?)pair.Key).ToArray()),
                ["steps"] = ephemSteps.Text,
                ["stepSize"] = ephemStep.Text,
                ["station"] = ephemStation.Text,
                ["latitude"] = ephemLatitude.Text,
                ["longitude"] = ephemLongitude.Text,
                ["magnitudeLimit"] = ephemMagLimit.Text
            };
            // A chosen observer zone is kept by id; the machine's own zone is the default on load.
            if (observerTimeZone.Id != TimeZoneInfo.Local.Id) settings["zoneId"] = observerTimeZone.Id;
            EphemerisPresetFile.Save(dialog.FileName, settings.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            status.Text = "Ephemeris settings saved: " + dialog.FileName;
            AppLog.Write("EPHEMERIS-SETTINGS", "saved " + dialog.FileName);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException or JsonException or ArgumentException or NotSupportedException)
        {
            AppLog.Error("EPHEMERIS-SETTINGS", error);
            var notice = UserFailures.Record(error, "Saving ephemeris settings", "The ephemeris settings were not saved; an existing file is unchanged.");
            Notice(notice.Detail, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Loads a settings file through ApplyEphemerisSettings, which restores every control if the
    /// file is rejected. Change handlers are quiet while loading, so the change is announced once
    /// afterwards.
    /// </summary>
    private void LoadEphemerisSettings()
    {
        using var dialog = new OpenFileDialog { FileName = "ephemeris-settings.json", Filter = "JSON (*.json)|*.json|All files (*.*)|*.*" };
        if (UiText.ShowDialog(dialog, this) != DialogResult.OK) return;
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(dialog.FileName));
            ApplyEphemerisSettings(document.RootElement);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException or InvalidDataException or KeyNotFoundException
            or InvalidOperationException or FormatException or TimeZoneNotFoundException or InvalidTimeZoneException or ArgumentException)
        {
            AppLog.Error("EPHEMERIS-SETTINGS", error);
            var notice = UserFailures.Record(error, "Loading ephemeris settings", "The previous ephemeris settings are retained.");
            Notice(notice.Detail, MessageBoxIcon.Warning);
            return;
        }
        UpdateAutomaticSteps();
        WorkspaceInputChanged();
        status.Text = "Ephemeris settings loaded: " + dialog.FileName;
        AppLog.Write("EPHEMERIS-SETTINGS", "loaded " + dialog.FileName);
        if (showingEphemeris) RequestAutomaticView("Ephemeris");
    }

    /// <summary>
    /// Calculated text is redone in the new language once the running work is done. The yield lets
    /// the other handlers of the language change (which stop stale automatic work) run first.
    /// </summary>
    private async Task RefreshLanguageWhenReady()
    {
        await Task.Yield();
        try
        {
            while (activeCalculation is { IsCompleted: false } running) await running;
            if (automaticViewTask is { IsCompleted: false } viewing) await viewing;
            if (IsDisposed) return;
            await RefreshAppliedLanguage();
        }
        catch (Exception error)
        {
            AppLog.Error("LANGUAGE-REFRESH", error);
            if (IsDisposed) return;
            status.Text = cancelRequested || error is OperationCanceledException
                ? "Calculation stopped."
                : UserFailures.Record(error, "Updating calculated text language", "Previous results are retained in the earlier language.").Inline;
        }
    }

    /// <summary>
    /// The earliest uncertainty sample is finite and still below the limit, so the Elements
    /// interval may grow to the left. No samples or a non-finite sigma keep that side closed.
    /// </summary>
    private static bool LeftDirectionOpen((double Epoch, double Sigma)[] sigma, double limitAu) =>
        sigma.Length > 0 && sigma.MinBy(sample => sample.Epoch).Sigma is var first && double.IsFinite(first) && first < limitAu;

    /// <summary>
    /// The same rule as LeftDirectionOpen for the latest sample.
    /// </summary>
    private static bool RightDirectionOpen((double Epoch, double Sigma)[] sigma, double limitAu) =>
        sigma.Length > 0 && sigma.MaxBy(sample => sample.Epoch).Sigma is var last && double.IsFinite(last) && last < limitAu;
}
