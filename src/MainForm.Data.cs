/*
 * Prepares the Orbit, Original, Encounters and Elements views for the active object, reusing saved
 * results whose keys and hashes still match and recalculating only what changed.
 * CalculateAutomaticViews loops over the requested view name. After each await it compares the
 * object and stop revision counters with snapshots taken at the start, so a change of object or a
 * stop ends the pass without writing into state. Every pass checks the fit first, then the
 * ephemeris, then the Elements series, because each stage reads the previous stage's run
 * directory. StoreFit clears every downstream key so later passes rebuild those results.
 * WorkspaceCalculation and WorkspacePhase are the routes through which status text is written
 * while work runs.
 */
using System.Diagnostics;
using System.Globalization;

namespace FindOrbGui;

internal sealed partial class MainForm
{
    /// <summary>
    /// Keeps running while requestedAutomaticView names a view that is not yet prepared. Several
    /// branches continue the loop instead of returning when the request changed during an await, so
    /// a view clicked mid-run is served by the same task. Failures are logged and shown on
    /// whichever view is visible, unless TryStopElementCoverage absorbs an Elements coverage
    /// failure.
    /// </summary>
    private async Task CalculateAutomaticViews()
    {
        // The route scope is disposed in the outermost finally, so progress routing ends even if
        // the later setup throws.
        var routeScope = CalculationProgress.Begin(out var route);
        try
        {
        var cancellation = new CancellationTokenSource();
        try
        {
        // Publishing the source lets other code cancel this run. The finally clears the field only
        // while it still refers to this source, so a newer run that replaced it keeps ownership.
        automaticCancellation = cancellation;
        // Entering a checkbox/radio must not freeze that control while a preceding
        // calculation is still running.
        await Task.Yield();
        // Snapshots of the object and stop counters. Any later mismatch means the user switched
        // objects or pressed stop, and the method returns without touching state.
        var revision = objectRevision;
        var stopped = stopRevision;
        var pass = 0;
        string? previousExtent = null;
        string? calculatingView = null;
        // Cleared in the finally before unsubscribing, so a progress event raised during teardown
        // cannot overwrite the final status line.
        var acceptProgress = true;
        void ReceiveProgress(CalculationProgressMessage progress)
        {
            if (acceptProgress)
            {
                // Automatic workflow updates its own phase/status lines. Leave
                // the configurations' generic pane to explicit menu actions so
                // persistent results are not overwritten by transient details.
                WorkspacePhase(UiText.T(progress.Message), null);
            }
        }
        CalculationProgress.Changed += ReceiveProgress;
        try
        {
        // Waits for an explicit calculation that is still running, so this pass reads the fit that
        // calculation produces instead of racing with it.
        if (activeCalculation is { IsCompleted: false })
        {
            await activeCalculation;
        }
        if (revision != objectRevision || stopped != stopRevision || IsDisposed) return;
        var state = ActiveObject;
        if (state is null) return;
        // One status work scope covers the whole loop. Each pass re-reads requestedAutomaticView,
        // because this loop and other handlers may change it between awaits.
        using (status.Work("Preparing automatic view…"))
            while (true)
            {
                var target = requestedAutomaticView;
                if (target is null ||
                    revision != objectRevision || stopped != stopRevision || IsDisposed)
                    return;
                calculatingView = target;
                pass++;
                WorkspacePhase(AstronomyDataStatus.Format("{0}: preparation pass {1}", new object[] { target, pass }),
                    AstronomyDataStatus.Format(
                        "Object: {0}\nPass: {1}\nEach automatic extension checks data availability and saved-result identity before requesting new epochs.",
                        new object[] { state.Fit?.ObjectName ?? state.Key, pass }));
                // PrepareCalculationDataAsync returns the options actually used. Those options
                // define the model identity that is compared with state.FitModel below.
                var modelOptions = Options(0, false, "");
                modelOptions = await PrepareCalculationDataAsync(modelOptions, cancellation.Token);
                var verification = Stopwatch.StartNew();
                WorkspacePhase("Verifying saved-result provider identity…");
                // The provider stamp is computed off the UI thread, and its timing is logged. A
                // changed stamp forces the fit to be re-evaluated below.
                var provider = await Task.Run(() => ViewWorkspace.Providers(modelOptions));
                AppLog.Write("PERF-STAGE",
                    $"provider_verification_ms={verification.Elapsed.TotalMilliseconds:F1}; object={state.Fit?.ObjectName}");
                if (revision != objectRevision || stopped != stopRevision) return;
                // A missing or mismatched observations.obs is fatal, because the applied
                // observations cannot be rebuilt here. A changed fit.bin only sets a sentinel
                // FitModel, so the model comparison below fails and the fit is re-evaluated.
                if (state.Fit is not null)
                {
                    WorkspacePhase("Verifying applied observations and orbit checkpoint…");
                    var input = Path.Combine(state.Fit.RunDirectory, "observations.obs");
                    if (!File.Exists(input) || state.AppliedInputHash != FitSolutionCache.Hash(input))
                        throw new InvalidDataException("The archived applied observations are missing or damaged. Use Full step to rebuild from the saved original observations.");
                    if (File.Exists(Path.Combine(state.Fit.RunDirectory, "fit.bin")) &&
                        state.FitHash != FitSolutionCache.Hash(Path.Combine(state.Fit.RunDirectory, "fit.bin")))
                        state.FitModel = "<checkpoint changed>";
                }
                // A refit is needed when there is no fit, the model options differ, the provider
                // stamp changed, or fit.bin is gone. With no fit, a full Recalculate runs and
                // ActiveObject is read again afterwards.
                if (state.Fit is null || state.FitModel != ViewWorkspace.Model(modelOptions) ||
                    state.ProviderStamp != provider ||
                    !File.Exists(Path.Combine(state.Fit.RunDirectory, "fit.bin")))
                {
                    if (state.Fit is null)
                    {
                        await Recalculate(0, false, "");
                        if (revision != objectRevision || stopped != stopRevision) return;
                        state = ActiveObject;
                    }
                    else
                    {
                        // Evaluate the already-cleaned observations without
                        // applying rejection again.
                        var input = Path.Combine(state.Fit.RunDirectory, "observations.obs");
                        CalculationOptions fitOptions = modelOptions with { Excluded = null, SigmaOverrides = null };
                        var evaluatedRaw = await WorkspaceCalculation(input, fitOptions, "Determining orbit from applied observations…");
                        if (revision != objectRevision || stopped != stopRevision) return;
                        // When an object document exists, it restores its presentation data onto
                        // the raw result. StoreFit then resets the ephemeris, encounter and series
                        // keys that depended on the old fit.
                        CalculationResult evaluated = objectDocument?.Restore(evaluatedRaw) ?? evaluatedRaw;
                        StoreFit(state, evaluated, modelOptions, provider);
                        currentResult = evaluated; RestoreObjectPresentation(state, true);
                    }
                }
                // Guards the stages below, which all read files from state.Fit.RunDirectory.
                if (state.Fit is null) throw new InvalidDataException("Orbit calculation did not produce a solution.");
                if (revision != objectRevision || stopped != stopRevision) return;
                // Orbit needs only the fit. If the request changed while ShowOrbitView was
                // awaited, the loop runs again to serve the new view.
                if (requestedAutomaticView == "Orbit")
                {
                    currentResult = state.Fit;
                    await ShowOrbitView();
                    if (requestedAutomaticView != "Orbit")
                        continue;
                    requestedAutomaticView = null;
                    return;
                }
                // Appending an empty string turns a request cleared during the awaits into ""
                // instead of null.
                target = requestedAutomaticView + "";
                if (target == "Original")
                {
                    // The marker file shows that the original report already exists in this run
                    // directory. Otherwise the applied fit is rerun with GUI_FIT_DISABLE set, and
                    // that result replaces both state.Fit and currentResult.
                    if (!File.Exists(Path.Combine(state.Fit.RunDirectory, "original-included.txt")))
                    {
                        CalculationOptions originalOptions = UseAppliedFit(Options(0, false, ""), state.Fit);
                        // A with expression copies only the reference to Environment, so a new
                        // dictionary is built to leave the base options' environment unchanged.
                        originalOptions = originalOptions with
                        {
                            Environment = new Dictionary<string,string>(originalOptions.Environment.ToDictionary(p => p.Key, p => p.Value))
                            {
                                ["GUI_FIT_DISABLE"] = "1"
                            }
                        };
                        CalculationResult original = await WorkspaceCalculation(Path.Combine(state.Fit.RunDirectory, "observations.obs"), originalOptions, "Preparing original Windows residual report…");
                        if (revision != objectRevision || stopped != stopRevision) return;
                        state.Fit = currentResult = original;
                    }
                    if (showingOriginal) RefreshOriginalRows();
                    if (requestedAutomaticView != target) continue;
                    requestedAutomaticView = null;
                    return;
                }
                if (target == "Encounters")
                {
                    // A false result from CalculateEncounters loops again, and the pass either
                    // re-checks the request or returns on a revision change.
                    if (!await CalculateEncounters(state, revision, stopped)) continue;
                    if (requestedAutomaticView != target) continue;
                    requestedAutomaticView = null; return;
                }
                // Every view that reaches this point depends on the ephemeris. The observer
                // elevation cache is refreshed first, using this run's cancellation token.
                WorkspacePhase("Checking observer elevation / PVGIS cache…");
                await RefreshPvgisIfNeeded(cancellation.Token);
                if (revision != objectRevision || stopped != stopRevision) return;
                var options = Options(0, true, "");
                // The key combines the ephemeris options with the fit hash, so a new fit or a
                // changed setting invalidates the saved ephemeris. The ephemeris is also rebuilt
                // when its epoch file is missing or its file hash differs.
                var ephKey = ViewWorkspace.Ephemeris(options, state.FitHash);
                var settingsRevision = configurationRevision;
                if (state.Ephemeris is null || state.EphemerisKey != ephKey ||
                    !File.Exists(Path.Combine(state.Ephemeris.RunDirectory, "ephemeris-epochs.txt")) ||
                    state.EphemerisFilesHash != ViewWorkspace.EphemerisFiles(state.Ephemeris))
                {
                    var fitted = state.Fit;
                    options = UseAppliedFit(options, fitted);
                    var ephemeris = await WorkspaceCalculation(Path.Combine(fitted.RunDirectory, "observations.obs"), options, "Generating ephemerides from the fitted orbit…");
                    if (revision != objectRevision || stopped != stopRevision) return;
                    state.Ephemeris = ephemeris;
                    state.EphemerisOptions = options;
                    state.EphemerisKey = ephKey;
                    state.EphemerisFilesHash = ViewWorkspace.EphemerisFiles(ephemeris);
                    // If configuration changed during the await, the ephemeris is still stored but
                    // not displayed, because the visible settings no longer match it.
                    if (settingsRevision == configurationRevision) PresentWorkspaceEphemeris(ephemeris);
                    QueueSessionSave();
                }
                // The request is read again after the ephemeris awaits. A null request becomes "",
                // which skips the Elements branches and is settled by the check at the bottom of
                // the loop.
                target = requestedAutomaticView ?? "";
                if (target == "Elements")
                {
                    WorkspacePhase("Planning Elements epochs and checking the saved series…");
                    await Task.Yield();
                    // The first line of the epoch file is passed to the plan as a header. The
                    // remaining lines are parsed as invariant-culture numbers, and a malformed
                    // line throws into the catch below.
                    var epochs = File.ReadAllLines(Path.Combine(state.Ephemeris.RunDirectory, "ephemeris-epochs.txt"));
                    var plan = ElementEpochPlan.Create(epochs.Skip(1).Select(x => double.Parse(x, CultureInfo.InvariantCulture)), epochs[0]);
                    // The unextended plan is kept for AssessElementAutoLimits. ExtendElementPlan
                    // may widen the plan that is actually propagated.
                    var basePlan = plan;
                    plan = ExtendElementPlan(plan, state);
                    var observer = options.EphemerisStation ?? "500";
                    // The cache key groups series that are compatible for this state, time scale,
                    // observer and element center. FindCompatible yields a series directory or
                    // null, and missing holds the epochs still to be propagated; for example, 400
                    // requested with 100 missing logs new=100.
                    var cacheKey = ElementPropagationCache.Key(state, plan.Scale, observer,
                        options.Environment.GetValueOrDefault("GUI_ELEMENT_CENTER", "0"));
                    var previousSeries = await Task.Run(() => ElementPropagationCache.FindCompatible(cacheKey));
                    var missing = ElementPropagationCache.Missing(previousSeries, plan.Epochs);
                    AppLog.Write("ELEMENT-PASS",
                        $"object={state.Fit.ObjectName}; pass={pass}; requested={plan.Epochs.Length}; new={missing.Length}; from={plan.Start:R}; to={plan.End:R}; cache_valid={previousSeries is not null}");
                    WorkspacePhase(AstronomyDataStatus.Format("Elements: {0} new epochs; {1} requested in total",
                        new object[] { missing.Length, plan.Epochs.Length }), plan.Description);
                    // The series key combines the series version, center, observer, fit hash, a
                    // digest of the epoch list and the time scale. Epochs are written with "R"
                    // round-trip formatting, so any change to any epoch changes the digest.
                    var seriesKey = ElementPropagationCache.SeriesVersion + options.Environment.GetValueOrDefault("GUI_ELEMENT_CENTER", "0") +
                        "/" + observer + "/" + state.FitHash + "/" +
                        ViewWorkspace.Digest(string.Join('\n', plan.Epochs.Select(x => x.ToString("R", CultureInfo.InvariantCulture)))) + "/" + plan.Scale;
                    // Propagation runs when no compatible series exists or when some epochs are
                    // not yet covered. A fully covered plan skips straight to reusing the cached
                    // files.
                    if (previousSeries is null || missing.Length != 0)
                    {
                        elementsView.ShowMessage("Computing Elements… " + plan.Description);
                        // A unique work directory here contains only a small
                        // epoch list.
                        var epochFile = Path.Combine(AppPaths.Home, "work", "element-requests",
                            Guid.NewGuid().ToString("N"), "epochs.txt");
                        Directory.CreateDirectory(Path.GetDirectoryName(epochFile)!);
                        File.WriteAllLines(epochFile, missing.Select(x => x.ToString("R", CultureInfo.InvariantCulture)));
                        var elementOptions = UseAppliedFit(Options(0, false, ""), state.Fit);
                        elementOptions = elementOptions with
                        {
                            Environment = new Dictionary<string,string>(elementOptions.Environment.ToDictionary(p => p.Key, p => p.Value))
                            {
                                ["GUI_ELEMENT_EPOCH_FILE"] = epochFile,
                                ["GUI_ELEMENT_TIMESCALE"] = plan.Scale,
                                ["GUI_ELEMENT_OBSERVER"] = observer,
                                ["GUI_ELEMENT_CONTINUATION"] = previousSeries is null ? "" : Path.Combine(previousSeries, "element-continuation.bin")
                            }
                        };
                        var propagation = Stopwatch.StartNew();
                        CalculationResult series = await WorkspaceCalculation(Path.Combine(state.Fit.RunDirectory, "observations.obs"),
                            elementOptions, $"Elements in background: propagating {missing.Length} new epochs and covariance…");
                        AppLog.Write("PERF-STAGE",
                            $"elements_ms={propagation.Elapsed.TotalMilliseconds:F1}; epochs={plan.Epochs.Length}; object={state.Fit.ObjectName}; run={series.RunDirectory}");
                        if (revision != objectRevision || stopped != stopRevision) return;
                        var csv = Path.Combine(series.RunDirectory, "element-series.csv");
                        // After the CSV header is skipped, the number of rows must equal the
                        // number of requested new epochs. A shortfall throws, and the catch may
                        // turn it into a coverage stop through TryStopElementCoverage.
                        if (File.ReadLines(csv).Skip(1).Count() != missing.Length)
                            throw new InvalidDataException("Element propagation did not complete every requested epoch.");
                        WorkspacePhase("Merging and verifying completed Elements and covariance…");
                        // Completes the cache entry from the previous series and the new run under
                        // cacheKey. State then records the new run's CSV and the hashes of the CSV
                        // and the uncertainty file.
                        await Task.Run(() => ElementPropagationCache.Complete(previousSeries, series.RunDirectory, cacheKey));
                        state.SeriesUncertaintyHash = FitSolutionCache.Hash(Path.Combine(series.RunDirectory, "element-position-uncertainty.csv"));
                        state.SeriesPath = csv;
                        state.SeriesKey = seriesKey;
                        state.SeriesRequestKey = ViewWorkspace.ElementRequest(options, state.FitHash);
                        state.SeriesHash = FitSolutionCache.Hash(csv);
                        state.SeriesDescription = plan.Description;
                        QueueSessionSave();
                    }
                    // These keys are set whether or not propagation ran, so a fully cached plan
                    // also updates them. In that case the path and hashes point into the previous
                    // series directory.
                    state.SeriesKey = seriesKey;
                    state.SeriesRequestKey = ViewWorkspace.ElementRequest(options, state.FitHash);
                    state.SeriesDescription = plan.Description;
                    if (previousSeries is not null && missing.Length == 0)
                    {
                        state.SeriesPath = Path.Combine(previousSeries, "element-series.csv");
                        state.SeriesHash = FitSolutionCache.Hash(state.SeriesPath);
                        state.SeriesUncertaintyHash = FitSolutionCache.Hash(Path.Combine(previousSeries, "element-position-uncertainty.csv"));
                    }
                    // When the Orbit view follows Elements, the orbit and its encounters are
                    // redrawn from the completed series.
                    if (showingOrbit && orbitView.SyncElements)
                    {
                        WorkspacePhase("Updating Orbit from completed Elements…", state.SeriesDescription);
                        await PresentElementOrbit(state);
                        WorkspacePhase("Updating Encounters for the propagated interval…", state.SeriesDescription);
                        await RefreshOrbitEncounters(state, revision, stopped);
                    }
                    WorkspacePhase("Checking the propagated positional uncertainty limit…");
                    AssessElementAutoLimits(basePlan, state);
                    if (showingElements && settingsRevision == configurationRevision)
                    {
                        LoadElementDiagnostics(state);
                        elementsView.ConfigureRange(state.ElementStart ?? plan.Start, state.ElementEnd ?? plan.End,
                            state.ElementAuto, state.ElementSigmaLimitAu);
                        if (state.ElementAutoStop.Length > 0) elementsView.ShowMessage(state.ElementAutoStop);
                    }
                    // Extension stops when a pass yields the same series hash and bounds as the
                    // previous pass with nothing missing. For example, if pass 3 repeats pass 2's
                    // extent, the stop message is recorded and ElementUntilLimit is cleared, which
                    // prevents an endless loop.
                    var extend = ExtendElementsToLimit(state);
                    var extent = $"{state.SeriesHash}/{plan.Start.ToString("R", CultureInfo.InvariantCulture)}/{plan.End.ToString("R", CultureInfo.InvariantCulture)}";
                    if (extend && previousExtent == extent && missing.Length == 0)
                    {
                        state.ElementUntilLimit = false;
                        extend = false;
                        state.ElementAutoStop = "Automatic extension stopped: no new epochs were added. Completed curves are retained. See ELEMENT-PASS in the log for the requested interval and cache decision.";
                        AppLog.Write("ELEMENT-NO-PROGRESS",
                            $"object={state.Fit.ObjectName}; pass={pass}; from={plan.Start:R}; to={plan.End:R}; cache={state.SeriesPath}");
                    }
                    previousExtent = extent;
                    if (showingElements && state.ElementAutoStop.Length > 0) elementsView.ShowStop(state.ElementAutoStop);
                    // Re-requesting Elements and yielding lets pending UI events run before the
                    // next, wider pass.
                    if (extend)
                    {
                        requestedAutomaticView = "Elements";
                        await Task.Yield();
                        continue;
                    }
                }
                // Parses the first CSV column as epochs. If the automatic range starts before the
                // first epoch or ends after the last, and that side has not been stopped, the loop
                // runs again; for example, a start of 2450000 against a first epoch of 2451000
                // continues.
                if (target == "Elements" && state.ElementAuto && File.Exists(state.SeriesPath))
                {
                    var seriesEpochs = File.ReadLines(state.SeriesPath).Skip(1).Select(x => double.Parse(x.Split(',')[0], CultureInfo.InvariantCulture)).ToArray();
                    if (seriesEpochs.Length > 0 && ((state.ElementStart is not null && state.ElementStart < seriesEpochs.Min() && !state.ElementAutoLeftStopped) ||
                        (state.ElementEnd is not null && state.ElementEnd > seriesEpochs.Max() && !state.ElementAutoRightStopped))) continue;
                }
                // The loop breaks only if the request is unchanged since target was read. A ""
                // target against a null request loops once more and then returns at the null
                // check.
                if (target == requestedAutomaticView) break;
            }
        requestedAutomaticView = null;
        return;
        }
        catch (Exception ex)
        {
            // Elements coverage failures that TryStopElementCoverage handles end quietly, leaving
            // earlier curves in place.
            if (calculatingView == "Elements" && revision == objectRevision && !IsDisposed &&
                ActiveObject is { } state && TryStopElementCoverage(state, ex))
                return;
            AppLog.Error("AUTO-VIEW", ex);
            if (revision == objectRevision && !IsDisposed)
            {
                // A stop or cancellation gets a retry hint. Any other failure is recorded through
                // UserFailures, and the message is routed to the visible view, or to an empty
                // ephemeris pane.
                latestFailure = stopped != stopRevision || ex is OperationCanceledException
                    ? "Calculation stopped; click the view to retry."
                    : UserFailures.Record(ex, "Automatic ephemeris / Elements",
                        "Previous results are retained; this request did not complete. Click the view to retry.").Inline;
                status.Text = latestFailure.StartsWith('[') ? latestFailure : $"[{Stamp()}] {latestFailure} · chat=my_find_orbit";
                if (showingEncounters) encountersView.ShowMessage(latestFailure);
                else if (showingElements) elementsView.ShowMessage(latestFailure);
                else if (showingOrbit) orbitView.TimeFailed();
                else if (ephemerisText.TextLength == 0) UiText.SetMessage(ephemerisText, latestFailure);
            }
        }
        finally
        {
            acceptProgress = false;
            CalculationProgress.Changed -= ReceiveProgress;
            // Only the run that still owns automaticCancellation clears the shared request, the
            // until-limit flag and automaticViewTask. A superseding run keeps those values.
            var ownsRun = ReferenceEquals(automaticCancellation, cancellation);
            if (ownsRun && revision == objectRevision && ActiveObject is { } currentState)
                currentState.ElementUntilLimit = false;
            if (ReferenceEquals(automaticCancellation, cancellation)) automaticCancellation = null;
            if (ownsRun) requestedAutomaticView = null;
            if (!IsDisposed)
            {
                // A stop pressed during the run overrides any message shown earlier with the retry
                // hint.
                if (stopped != stopRevision && revision == objectRevision)
                {
                    latestFailure = "Calculation stopped; click the view to retry.";
                    if (showingEncounters) encountersView.ShowMessage(latestFailure);
                    else if (showingElements) elementsView.ShowMessage(latestFailure);
                    else if (showingOrbit) orbitView.TimeFailed();
                }
                if (ownsRun) automaticViewTask = null;
                prefetchingElements = false;
                UpdatePropagationControls();
                // Without a failure, the status shows an Elements auto-stop message if one exists,
                // then Elements readiness if a series path is set, and otherwise a generic
                // completion message.
                if (latestFailure.Length == 0)
                    status.Text = ActiveObject?.ElementAutoStop is { Length: > 0 } stop
                        ? stop
                        : ActiveObject?.SeriesPath.Length > 0
                            ? "Elements ready · background calculation complete."
                            : "Calculation complete · current results available.";
                UpdateWorkspaceStatus();
                QueueSessionSave();
            }
        }
        }
        finally { cancellation.Dispose(); }
        }
        finally { routeScope.Dispose(); }
    }

    /// <summary>
    /// Waits for the earlier task, letting its exceptions propagate, and then recalculates only if
    /// the form, object and stop counters are unchanged.
    /// </summary>
    private async Task RecalculateAfterPrefetch(Task? previous, int steps, bool ephemeris, string action, long revision, long stopped)
    {
        if (previous is not null) await previous;
        if (IsDisposed || revision != objectRevision || stopped != stopRevision) return;
        await RecalculateCore(steps, ephemeris, action);
    }

    /// <summary>
    /// Points GUI_FIT_READ at the fitted run's fit.bin and drops exclusions and sigma overrides, so
    /// rejection is not applied a second time. The environment is copied so the caller's options
    /// stay unchanged.
    /// </summary>
    private static CalculationOptions UseAppliedFit(CalculationOptions options, CalculationResult fitted) => options with
    {
        Excluded = null,
        SigmaOverrides = null,
        Environment = new Dictionary<string,string>(options.Environment.ToDictionary(p => p.Key, p => p.Value))
        {
            ["GUI_FIT_READ"] = Path.Combine(fitted.RunDirectory, "fit.bin")
        }
    };
    /// <summary>
    /// Runs one calculation while routing its progress to the status line, its details, the
    /// Elements message and the ephemeris text. isBusy is cleared and the handler removed in the
    /// finally, even when the calculation throws.
    /// </summary>
    private async Task<CalculationResult> WorkspaceCalculation(string input, CalculationOptions options, string description)
    {
        using var routeScope = CalculationProgress.Begin(out var route);
        var acceptProgress = true;
        void ReceiveProgress(CalculationProgressMessage progress)
        {
            if (!acceptProgress) return;
            if (IsDisposed) return;
            status.Text = UiText.T(progress.Message);
            status.Details = AstronomyDataStatus.Format(
                "Input: {0}\nMessage: {1}\nChanged: {2:O}\nArguments checked: {3}\nAll values in this summary are exactly those being calculated or already stored for the current solution.",
                new object[]
                {
                    progress.Path, progress.Message, progress.LastWriteUtc.ToLocalTime(),
                    progress.ArgumentCount?.ToString(CultureInfo.InvariantCulture) ?? "not available"
                });
            if (showingElements)
                elementsView.ShowMessage(UiText.T(progress.Message));
            ephemerisText.Text = progress.Message;
            AppLog.Write("WORKSPACE-PHASE", progress.Message);
        }
        isBusy = true;
        cancelRequested = false;
        UpdatePropagationControls();
        using var operation = status.Work(description);
        try
        {
            CalculationProgress.Changed += ReceiveProgress;
            // When CalculationOverride is set, it replaces CoreService entirely.
            return CalculationOverride is not null
                ? await CalculationOverride(input, options)
                : await CoreService.CalculateAsync(input, options);
        }
        finally { acceptProgress = false; CalculationProgress.Changed -= ReceiveProgress; isBusy = false; UpdatePropagationControls(); }
    }

    /// <summary>
    /// Writes a phase to the status line, and to the Elements pane when that pane is visible. When
    /// no details are given, the text is also used as the details.
    /// </summary>
    private void WorkspacePhase(string text, string? details = null)
    {
        if (IsDisposed) return;
        status.Text = UiText.T(text);
        status.Details = UiText.T(details ?? text);
        if (showingElements) elementsView.ShowMessage(UiText.T(text));
        AppLog.Write("WORKSPACE-PHASE", text);
    }

    /// <summary>
    /// Records a new fit with its options, model identity, provider stamp and file hashes.
    /// Encounter, ephemeris and series keys are cleared, so every dependent view is rebuilt on the
    /// next pass.
    /// </summary>
    private void StoreFit(ObjectViewState state, CalculationResult result,
        CalculationOptions options, string providerStamp)
    {
        state.Fit = result;
        state.FitOptions = options;
        state.FitModel = ViewWorkspace.Model(options);
        state.ProviderStamp = providerStamp;
        state.FitHash = FitSolutionCache.Hash(Path.Combine(result.RunDirectory, "fit.bin"));
        state.AppliedInputHash = FitSolutionCache.Hash(Path.Combine(result.RunDirectory, "observations.obs"));
        state.ElementAutoLeftStopped = state.ElementAutoRightStopped = false;
        state.ElementAutoStop = "";
        state.EncountersKey = state.EncountersHash = state.EncountersPath = "";
        state.Ephemeris = null;
        state.EphemerisKey = "";
        state.SeriesKey = state.SeriesPath = state.SeriesDescription = "";
        // If the same run already produced an ephemeris for a station, it is adopted directly
        // instead of being recalculated later.
        if (options.EphemerisStation is not null && File.Exists(Path.Combine(result.RunDirectory, "ephemeris-epochs.txt")))
        {
            state.Ephemeris = result;
            state.EphemerisOptions = options;
            state.EphemerisKey = ViewWorkspace.Ephemeris(options, state.FitHash);
            state.EphemerisFilesHash = ViewWorkspace.EphemerisFiles(result);
        }
        // Prefetching is scheduled after the state is consistent, because it reads the fit hash
        // set above.
        ScheduleElementPrefetch();
    }

    /// <summary>
    /// Reruns the applied fit so that calculated text uses the current language, or does a full
    /// recalculation when there is no fit. Afterwards it re-requests Elements or Ephemeris if one
    /// of them was selected, since StoreFit cleared their keys.
    /// </summary>
    private async Task RefreshAppliedLanguage()
    {
        var state = ActiveObject;
        if (state?.Fit is null)
        {
            await Recalculate(0, false, "");
            return;
        }
        var revision = objectRevision;
        var selectedView = SelectedView;
        var options = Options(0, false, "");
        var provider = await Task.Run(() => ViewWorkspace.Providers(options));
        var raw = await WorkspaceCalculation(Path.Combine(state.Fit.RunDirectory, "observations.obs"),
            UseAppliedFit(options, state.Fit), "Updating calculated text language…");
        if (revision != objectRevision || IsDisposed) return;
        var result = objectDocument?.Restore(raw) ?? raw;
        StoreFit(state, result, options, provider);
        currentResult = result; RestoreObjectPresentation(state, true);
        QueueSessionSave();
        if (selectedView is "Elements" or "Ephemeris") RequestAutomaticView(selectedView);
    }
}
