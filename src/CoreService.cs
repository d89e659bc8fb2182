/*
 * Prepares a per-run work folder and runs the native orbit core over it, then turns the core's
 * output into a CalculationResult. CalculateCore checks the inputs, stages data files, station
 * lists and option files into a new run directory, and builds environ.dat plus a newline-separated
 * settings string. CalculateNativeCore then runs the core from a copy of findorb_core.dll, either
 * through NativeProcessRunner or by loading it in-process. RequestCancel reaches both paths, using
 * the shared module handle guarded by NativeGate. DataProvenance hashes files and appends
 * provenance records to a JSON-lines log.
 */
using System;
using System.Buffers.Binary;
using System.Diagnostics;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Formats.Tar;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;
using System.Drawing.Imaging;
using Microsoft.Win32;

namespace FindOrbGui;

internal static class CoreService
{
    /// <summary>
    /// Guards currentNativeModule so RequestCancel never reads a handle while CalculateNativeCore
    /// is publishing or clearing it.
    /// </summary>
    private static readonly object NativeGate = new();
    /// <summary>
    /// Handle of the in-process core library while its calculate export is running; zero at all
    /// other times, including runs that go through NativeProcessRunner.
    /// </summary>
    private static nint currentNativeModule;
    private static string ProjectRoot => AppPaths.Home;

    /// <summary>
    /// Cancels the process runner, data preparation and workers first. The in-process core is only
    /// signalled when a module is loaded. Holding the gate during request() keeps the finally in
    /// CalculateNativeCore from freeing the library mid-call.
    /// </summary>
    public static void RequestCancel()
    {
        NativeProcessRunner.CancelAll();
        AstronomyDataInstaller.CancelPreparation();
        CalculationWorkers.Cancel();
        lock (NativeGate)
        {
            if (currentNativeModule == nint.Zero)
            {
                return;
            }

            var request = Marshal.GetDelegateForFunctionPointer<CancelDelegate>(
                NativeLibrary.GetExport(currentNativeModule, "findorb_request_cancel"));
            request();
        }
    }

    /// <summary>
    /// ANSI cdecl signature of the core entry point; CalculateCore treats any nonzero return as a
    /// failure.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
    private delegate int CalculateDelegate(string input, string output, string jplFilename, string settings);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void CancelDelegate();

    private static int CalculateNative(string input, string run, string jplFilename, string settings)
        => CalculateNativeCore(input, run, jplFilename, settings, CancellationToken.None, null);

    /// <summary>
    /// Copies the DLL into the run directory and keeps its timestamps, so each run executes its own
    /// copy. The phase name and cancellation token reach only the out-of-process runner; the
    /// in-process path relies on RequestCancel instead.
    /// </summary>
    private static int CalculateNativeCore(
        string input, string run, string jplFilename, string settings,
        CancellationToken cancellation, string? phase)
    {
        var source = Path.Combine(AppContext.BaseDirectory, "findorb_core.dll");
        var sw = Stopwatch.StartNew();
        var library = Path.Combine(run, "findorb_core.dll");
        // Copy without overwrite throws if the folder already holds the DLL; CalculateCore always
        // passes a freshly created run directory.
        File.Copy(source, library);
        var sourceInfo = new FileInfo(source);
        File.SetCreationTimeUtc(library, sourceInfo.CreationTimeUtc);
        File.SetLastWriteTimeUtc(library, sourceInfo.LastWriteTimeUtc);
        // Copy time is captured so the later perf figures subtract it, and the load time too.
        var copyMs = sw.Elapsed.TotalMilliseconds;
        if (NativeProcessRunner.Available)
        {
            var code = NativeProcessRunner.Run(library, input, run, jplFilename, settings, phase, cancellation);
            AppLog.Write("NATIVE-PERF", $"dll_copy_ms={copyMs:F1}; native_process_ms={sw.Elapsed.TotalMilliseconds-copyMs:F1}");
            return code;
        }
        var module = NativeLibrary.Load(library); var loadMs = sw.Elapsed.TotalMilliseconds - copyMs; try
        {
            var calculate = Marshal.GetDelegateForFunctionPointer<CalculateDelegate>(
                NativeLibrary.GetExport(module, "findorb_calculate"));
            // The handle is published only after the export lookup has succeeded, so a cancel
            // request always finds a usable module.
            lock (NativeGate)
            {
                currentNativeModule = module;
            }
            // Blocks until the core returns. The finally below clears the handle under the gate
            // before freeing the library, so a concurrent RequestCancel cannot call into an
            // unloaded module.
            var code = calculate(input, run, jplFilename, settings);
            AppLog.Write("NATIVE-PERF", $"dll_copy_ms={copyMs:F1}; dll_load_ms={loadMs:F1}; native_ms={sw.Elapsed.TotalMilliseconds-copyMs-loadMs:F1}");
            return code;
        } finally { lock (NativeGate) { currentNativeModule = nint.Zero; } NativeLibrary.Free(module); }
    }
    /// <summary>
    /// Bundled data beside the executable; AstronomyDataDirectory holds downloaded files under the
    /// user's home data folder.
    /// </summary>
    public static string DataDirectory => Path.Combine(AppContext.BaseDirectory, "data");
    public static string AstronomyDataDirectory => Path.Combine(DataProvenance.DirectoryPath, "astronomy");

    /// <summary>
    /// Prefers a downloaded copy. Otherwise it returns the bundled path without checking that it
    /// exists, so callers such as CalculateCore must test File.Exists themselves.
    /// </summary>
    public static string ResolveAstronomyData(string name)
    {
        var downloaded = Path.Combine(AstronomyDataDirectory, name);
        return File.Exists(downloaded) ? downloaded : Path.Combine(DataDirectory, name);
    }

    public static string DefaultJplFile
        => ResolveAstronomyData("linux_p1550p2650.430");

    /// <summary>
    /// Inside a worker process the work goes to CalculationWorkers; otherwise it is handed to
    /// CalculationJobs.
    /// </summary>
    public static async Task<CalculationResult> CalculateAsync(string input, CalculationOptions options)
        => CalculationWorkers.IsWorker
            ? await CalculationWorkers.CalculateAsync(input, options)
            : await CalculationJobs.RunAsync(input, options);

    internal static Task<CalculationResult> CalculateIsolatedAsync(string input, CalculationOptions options)
        => Task.Run(() => Calculate(input, options));

    /// <summary>
    /// If the token is already cancelled, Task.Run completes as cancelled without starting;
    /// CalculateCore checks the token again at several stages.
    /// </summary>
    internal static Task<CalculationResult> CalculateIsolatedCancellableAsync(
        string input, CalculationOptions options, CancellationToken cancellation)
        => Task.Run(() => CalculateCore(input, options, cancellation), cancellation);

    private static CalculationResult Calculate(string input, CalculationOptions options)
        => CalculateCore(input, options, CancellationToken.None);

    /// <summary>
    /// The order is: validate inputs, create the run folder, stage data, write environ.dat and the
    /// settings, optionally rewrite the observations, run the core, then decode total.json. The run
    /// folder is not deleted on failure.
    /// </summary>
    private static CalculationResult CalculateCore(
        string input, CalculationOptions options, CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        var totalClock = Stopwatch.StartNew();
        if (!File.Exists(input)) throw new FileNotFoundException("Observation file is missing.", input);
        if (!File.Exists(options.JplFile)) throw new FileNotFoundException("JPL ephemeris file is missing.", options.JplFile);
        if (!Directory.Exists(DataDirectory)) throw new DirectoryNotFoundException("Runtime data are missing: " + DataDirectory);

        // Counts lines that are exactly 80 characters long, not blank and not starting with '#'. A
        // 79-character line does not count, and a file with none of these lines is rejected.
        var obsLike = 0; var total = 0;
        foreach (var line in File.ReadLines(input, Encoding.ASCII))
        {
            total++;
            if (!string.IsNullOrWhiteSpace(line) && !line.StartsWith('#') && line.Length == 80) obsLike++;
        }
        if (obsLike == 0) throw new InvalidDataException("The file contains no OBS80 observation.");
        AppLog.Write("INPUT", $"Path={input}; lines={obsLike}; bytes={new FileInfo(input).Length}");

        // The local timestamp in milliseconds plus six hex digits of a new GUID gives distinct
        // folders even for runs started in the same millisecond.
        var run = Path.Combine(ProjectRoot, "work", "runs",
            DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + "-" + Guid.NewGuid().ToString("N")[..6]);
        Directory.CreateDirectory(run);

        // safeInput is the copy used to look up a starting orbit below; the core itself receives
        // either the original input or the rewritten observations.input.
        var safeInput = Path.Combine(run, "observations.obs");
        File.Copy(input, safeInput); var inputInfo = new FileInfo(input); File.SetCreationTimeUtc(safeInput, inputInfo.CreationTimeUtc); File.SetLastWriteTimeUtc(safeInput, inputInfo.LastWriteTimeUtc);
        // PERTURBERS is parsed as hex. "100000" sets bit 0x100000, so useAsteroids is true;
        // "FFFFF" or unparsable text gives false.
        bool useAsteroids = options.Environment.TryGetValue("PERTURBERS", out var perturberText)
            && int.TryParse(perturberText, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var perturberFlags)
            && (perturberFlags & 0x100000) != 0;
        // Only the last space-separated token counts: "0 3 1" enables bias.dat, "1 0" does not.
        bool useBias = options.Environment.TryGetValue("SETTINGS2", out var settingsText)
            && settingsText.Split(' ', StringSplitOptions.RemoveEmptyEntries).LastOrDefault() == "1";
        bool useSb441 = useAsteroids && options.Environment.GetValueOrDefault("GUI_ASTEROID_PROVIDER") == "SB441-N16";
        // These streams stay open until CalculateCore returns. FileShare.Read lets others read the
        // files but not write them during the run.
        using var sb441 = useSb441 ? new FileStream(options.Environment["GUI_SB441_FILE"], FileMode.Open, FileAccess.Read, FileShare.Read) : null;
        bool sharedAsteroids = useAsteroids && options.Environment.TryGetValue("GUI_BC405_BINARY", out var bcPath) && File.Exists(bcPath);
        using var bc405 = sharedAsteroids ? new FileStream(options.Environment["GUI_BC405_BINARY"], FileMode.Open, FileAccess.Read, FileShare.Read) : null;
        options.Environment.TryGetValue("GUI_FIT_READ", out var fitRead);
        // Element-only mode needs GUI_FIT_READ plus either key. The cached outputs are copied from
        // the folder holding the fit file.
        bool elementOnly = (options.Environment.ContainsKey("GUI_ELEMENT_EPOCH_FILE")
                            || options.Environment.ContainsKey("GUI_ENCOUNTER_START")) && fitRead is not null;
        if (elementOnly)
        {
            var cachedDirectory = Path.GetDirectoryName(fitRead)!;
            foreach (var name in new[] { "total.json", "elements.txt", "elements_classic.txt", "elements_alt.txt" })
            {
                var source = Path.Combine(cachedDirectory, name);
                if (File.Exists(source))
                {
                    var target = Path.Combine(run, name);
                    File.Copy(source, target);
                    File.SetCreationTimeUtc(target, File.GetCreationTimeUtc(source));
                    File.SetLastWriteTimeUtc(target, File.GetLastWriteTimeUtc(source));
                }
            }
        }
        try
        {
            // Bundled data are staged on up to min(4, MaximumWorkers) threads. JPL-style ephemeris
            // extensions are never staged, because the core gets options.JplFile by path.
            Parallel.ForEach(Directory.EnumerateFiles(DataDirectory),
                new ParallelOptions { MaxDegreeOfParallelism = Math.Min(4, CalculationWorkers.MaximumWorkers), CancellationToken = cancellation },
                source =>
                {
                    var name = Path.GetFileName(source);
                    if ((sharedAsteroids || useSb441) && (name == "bc405.dat" || name == "asteroid_ephemeris.txt")) return;
                    // && binds tighter than ||, so the bright*.pgm skip applies only in
                    // element-only mode, while the extension skip applies always.
                    if (elementOnly && (name == "bright.pgm" || name == "bright2.pgm")
                        || Path.GetExtension(source).ToLowerInvariant() is ".430" or ".431" or ".440" or ".441" or ".bsp") return;
                    if (!useAsteroids && (name is "bc405.dat" or "bc405sub.dat" or "asteroid_ephemeris.txt")
                        || (!useBias && name.Equals("bias.dat", StringComparison.OrdinalIgnoreCase))) return;
                    var target = Path.Combine(run, Path.GetFileName(source));
                    ReadOnlyInputSnapshot.Stage(source, target);
                });
        }
        catch (AggregateException exception) when (exception.Flatten().InnerExceptions.Count == 1)
        {
            // A single failure is rethrown unwrapped with its original stack, so callers see, for
            // example, a FileNotFoundException. Several failures still surface as an
            // AggregateException.
            ExceptionDispatchInfo.Capture(exception.Flatten().InnerExceptions[0]).Throw();
            throw;
        }
        // Downloaded astronomy files are staged after the bundled set, with the same filters
        // except the bright*.pgm rule, and Stage gets a final true argument.
        if (Directory.Exists(AstronomyDataDirectory))
        {
            foreach (var source in Directory.EnumerateFiles(AstronomyDataDirectory))
            {
                var name = Path.GetFileName(source);
                if ((sharedAsteroids || useSb441) && (name == "bc405.dat" || name == "asteroid_ephemeris.txt")) continue;
                if (Path.GetExtension(source).ToLowerInvariant() is ".430" or ".431" or ".440" or ".441" or ".bsp"
                    || (!useAsteroids && name is "bc405.dat" or "bc405sub.dat" or "asteroid_ephemeris.txt")
                    || (!useBias && name.Equals("bias.dat", StringComparison.OrdinalIgnoreCase))) continue;
                var target = Path.Combine(run, name);
                ReadOnlyInputSnapshot.Stage(source, target, true);
            }
        }
        // Station reference files are copied with overwrite, so they replace any same-named files
        // staged above, and they keep their source timestamps.
        foreach (var name in new[] { "ObsCodes.htm", "ObsCodesF.html", "rovers.txt", "details.txt", "scopes.txt", "progcode.txt" })
        {
            var source = StationDataManager.Resource(name);
            if (File.Exists(source))
            {
                var target = Path.Combine(run, name);
                File.Copy(source, target, true);
                var sourceInfo = new FileInfo(source);
                File.SetCreationTimeUtc(target, sourceInfo.CreationTimeUtc);
                File.SetLastWriteTimeUtc(target, sourceInfo.LastWriteTimeUtc);
            }
        }

        // A custom sigma file is staged under the fixed name sigma.txt. The SIGMAS_FILE entry
        // written out below is rewritten to that relative name.
        if (options.Environment.TryGetValue("SIGMAS_FILE", out var sigmaSource) && sigmaSource.Length > 0)
        {
            var sigmaTarget = Path.Combine(run, "sigma.txt");
            File.Copy(sigmaSource, sigmaTarget, true);
            var sigmaInfo = new FileInfo(sigmaSource);
            File.SetCreationTimeUtc(sigmaTarget, sigmaInfo.CreationTimeUtc);
            File.SetLastWriteTimeUtc(sigmaTarget, sigmaInfo.LastWriteTimeUtc);
            AppLog.Write("SIGMAS", "Custom sigma file staged: " + sigmaSource);
        }

        // environ.def must have arrived with the data staging above; ReadAllText throws otherwise.
        var environmentSource = Path.Combine(run, "environ.def");
        if (options.Environment.TryGetValue("GUI_EPHEM_HORIZON_TIME_FILE", out var terrainEpochSource))
            ReadOnlyInputSnapshot.Stage(terrainEpochSource, Path.Combine(run, "terrain-epochs.txt"));
        // For an archived observer set, ObsCodes.htm and cospar.txt are required. A missing
        // optional file causes the staged default of the same name to be deleted, so the run never
        // mixes archived and current station data.
        if (options.Environment.TryGetValue("GUI_EPHEM_OBSERVER_DIRECTORY", out var observerSource))
        {
            foreach (var name in new[] { "ObsCodes.htm", "ObsCodesF.html", "rovers.txt", "cospar.txt" })
            {
                var source = Path.Combine(observerSource, name);
                if (File.Exists(source))
                {
                    ReadOnlyInputSnapshot.Stage(source, Path.Combine(run, name), true);
                }
                else if (name is "ObsCodes.htm" or "cospar.txt")
                {
                    throw new InvalidDataException("Archived observer data are missing; recalculate the ephemeris before refining terrain windows.");
                }
                else
                {
                    var fallback = Path.Combine(run, name);
                    if (File.Exists(fallback)) File.Delete(fallback);
                }
            }
        }
        var defaults = new StringBuilder(File.ReadAllText(environmentSource));
        var settings = new StringBuilder();
        defaults.AppendLine();
        // These lines come before the option entries, so any later same-named entries follow them
        // in environ.dat.
        defaults.AppendLine("JPL_FILENAME=" + options.JplFile);
        defaults.AppendLine("IOD_TIMEOUT=20");
        // An explicit GUI_MPC_SEED wins over the lookup from the copied input. The staged copy's
        // path replaces it, which is why the loop skips that key.
        var seedPath = options.Environment.GetValueOrDefault("GUI_MPC_SEED")
            ?? MpcStartingOrbit.ForInput(safeInput);
        if (seedPath is not null && File.Exists(seedPath))
        {
            var seed = Path.Combine(run, "mpc-starting-orbit.seed");
            ReadOnlyInputSnapshot.Stage(seedPath, seed);
            defaults.AppendLine("GUI_MPC_SEED=" + seed);
            AppLog.Write("MPC-SEED-CANDIDATE", "Source initial guess staged; native identity/prediction checks and independent-search fallback required.");
        }
        // Each option becomes one KEY=value line in environ.dat and, except JPL_FILENAME, in the
        // settings passed to the core. CR or LF anywhere, or '=' in a key, would split or corrupt
        // a line, so it is rejected.
        foreach (var item in options.Environment)
        {
            if (item.Key == "GUI_MPC_SEED") continue;
            if (item.Key.IndexOfAny(new[] { '\r', '\n', '=' }) >= 0
                || item.Value.IndexOfAny(new[] { '\r', '\n' }) >= 0)
                throw new InvalidDataException("Invalid characters in a calculation setting.");
            var value = item.Key == "SIGMAS_FILE" && sigmaSource is not null ? "sigma.txt" : item.Value;
            defaults.Append(item.Key).Append('=').AppendLine(value);
            if (item.Key != "JPL_FILENAME")
                settings.Append(item.Key).Append('=').Append(value).Append('\n');
        }
        File.WriteAllText(Path.Combine(run, "environ.dat"), defaults.ToString(), Encoding.ASCII);
        // run_settings holds newline-terminated KEY=value entries plus "@arg=" entries, which
        // carry core command-line switches.
        var run_settings = new StringBuilder(settings.ToString());
        run_settings.Append("GUI_MPEC_RESIDUALS=1\n");
        run_settings.Append("GUI_EPHEMERIS_EPOCHS=1\n");
        var stagedSeed = Path.Combine(run, "mpc-starting-orbit.seed");
        if (File.Exists(stagedSeed)) run_settings.Append("GUI_MPC_SEED=")
            .Append(stagedSeed).Append('\n');
        // The center must be an integer from -2 to 10: "3" adds "@arg=-h3", while "11" or "x"
        // throws.
        if (options.Environment.TryGetValue("GUI_ELEMENT_CENTER", out var elementCenter))
        { if (!int.TryParse(elementCenter, out var axis) || axis < -2 || axis > 10) throw new InvalidDataException("Element center is outside the supported range."); run_settings.Append("@arg=-h").Append(axis).Append('\n'); }
        if (options.ExtraFullSteps > 0) run_settings.Append("@arg=-y").Append(options.ExtraFullSteps).Append('\n');
        // The -E switch is added only when EPHEM_OPTIONS is present and empty; a missing key adds
        // nothing.
        if (options.Environment.TryGetValue("EPHEM_OPTIONS", out var ephem) && ephem.Length == 0) run_settings.Append("@arg=-E\n");
        if (!string.IsNullOrWhiteSpace(options.EphemerisStation))
        { run_settings.Append("@arg=-C").Append(options.EphemerisStation).Append('\n'); run_settings.Append("@arg=-eephemeri.txt\n"); }
        // Lines are matched by exact ordinal text. An excluded line is wrapped in #suppress_obs
        // before and #include_obs after. A sigma override is preceded by "#Posn sigma" with the
        // round-trip "R" value and followed by #override_sigma.
        var observations = input;
        var excludedLines = new HashSet<string>(options.Excluded ?? [], StringComparer.Ordinal);
        if ((options.Excluded?.Count ?? 0) > 0
            || (options.SigmaOverrides?.Count ?? 0) > 0)
        {
            observations = Path.Combine(run, "observations.input");
            using var writer = new StreamWriter(observations, false, Encoding.ASCII);
            foreach (var line in File.ReadLines(input, Encoding.ASCII))
            {
                if (options.SigmaOverrides is not null
                    && options.SigmaOverrides.TryGetValue(line, out var value))
                    writer.WriteLine("#Posn sigma " + value.ToString("R", CultureInfo.InvariantCulture));
                if (excludedLines.Contains(line)) writer.WriteLine("#suppress_obs");
                writer.WriteLine(line);
                if (excludedLines.Contains(line)) writer.WriteLine("#include_obs");
                if (options.SigmaOverrides?.ContainsKey(line) == true) writer.WriteLine("#override_sigma");
            }
        }
        // This is the last cancellation check before the cache and covariance preparation, which
        // may write into the run folder.
        cancellation.ThrowIfCancellationRequested();
        var fitSignature = FitSolutionCache.Prepare(observations, run, options, run_settings);
        // The positional attempt is disposed in the finally below, even when the core fails or the
        // decoding throws.
        var positionalAttempt = PositionalCovarianceRecovery.Prepare(fitRead, run, options, run_settings, cancellation);
        try
        {
            // Fitted output is reused only for ephemeris runs that have a fit file and are not
            // element-only. When staging succeeds, GUI_EPHEM_ONLY tells the core to skip
            // refitting.
            string? fitDirectory = options.EphemerisStation is not null && fitRead is not null && !elementOnly ? Path.GetDirectoryName(fitRead) : null;
            var precalculated = fitDirectory is not null && FitSolutionCache.StagePresentation(fitDirectory, run);
            if (precalculated) run_settings.Append("GUI_EPHEM_ONLY=1\n");
            if (elementOnly) run_settings.Append("GUI_ELEMENT_ONLY=1\n");
            var stagingMs = totalClock.Elapsed.TotalMilliseconds;
            var nativeCode = CalculateNativeCore(observations, run, options.JplFile, run_settings.ToString(), cancellation,
                options.Environment.GetValueOrDefault("GUI_PROGRESS_FILE"));
            cancellation.ThrowIfCancellationRequested();
            var nativeMs = totalClock.Elapsed.TotalMilliseconds - stagingMs;
            AppLog.Write("NATIVE", $"ExitCode={nativeCode}; RunDirectory={run}; Arguments={run_settings.ToString().Replace('\n', ' ')}");
            // A nonzero exit code becomes an exception built from the code and run folder; the
            // folder stays on disk for inspection.
            if (nativeCode != 0) throw CoreErrors.Create(nativeCode, run);
            PositionalCovarianceRecovery.Complete(positionalAttempt, run);
            // When the core wrote fit-reuse.txt, the presentation is staged again; a failure means
            // the saved fit changed during the run, and the run is rejected.
            if (precalculated && File.Exists(Path.Combine(run, "fit-reuse.txt")) && !FitSolutionCache.StagePresentation(fitDirectory!, run))
                throw new InvalidDataException("The saved fitted presentation changed during ephemeris generation; previous results are retained.");
            // When a cached fit was reused for elements without GUI_ELEMENT_REFERENCE, the cached
            // total.json replaces the one the core wrote, keeping its timestamps.
            if (elementOnly && !options.Environment.ContainsKey("GUI_ELEMENT_REFERENCE")
                && File.Exists(Path.Combine(run, "fit-reuse.txt")))
            {
                var cachedTotal = Path.Combine(Path.GetDirectoryName(fitRead!)!, "total.json");
                File.Copy(cachedTotal, Path.Combine(run, "total.json"), true);
                File.SetCreationTimeUtc(Path.Combine(run, "total.json"), File.GetCreationTimeUtc(cachedTotal));
                File.SetLastWriteTimeUtc(Path.Combine(run, "total.json"), File.GetLastWriteTimeUtc(cachedTotal));
            }
            if (!elementOnly) FitSolutionCache.RecordPresentation(run);
            FitSolutionCache.Save(fitSignature, run);
            var jsonPath = Path.Combine(run, "total.json");
            if (!File.Exists(jsonPath)) throw new InvalidDataException("The core did not create total.json.");
            // Only the first entry under "objects" is decoded. The element text falls back to the
            // JSON "elements" node when elements.txt is absent.
            using var document = JsonDocument.Parse(File.ReadAllText(jsonPath));
            var objects = document.RootElement.GetProperty("objects");
            var orbit = objects.EnumerateObject().First();
            var obs = orbit.Value.GetProperty("observations");
            var rows = obs.GetProperty("residuals").EnumerateArray().Select(ObservationRow.FromJson).ToArray();
            var elementsPath = Path.Combine(run, "elements.txt");
            var elements = File.Exists(elementsPath) ? File.ReadAllText(elementsPath)
                : orbit.Value.GetProperty("elements").ToString();
            // With GUI_ALTERNATIVE_ELEMENTS=1 the text of elements_classic.txt becomes the primary
            // elements and elements.txt the secondary. Otherwise elements_alt.txt is the
            // secondary. A missing file falls back to the main elements.
            bool alternativeSelected = options.Environment.TryGetValue("GUI_ALTERNATIVE_ELEMENTS", out var choice) && choice == "1";
            var alternativePath = Path.Combine(run, alternativeSelected ? "elements_classic.txt" : "elements_alt.txt");
            var alternative = File.Exists(alternativePath) ? File.ReadAllText(alternativePath) : elements;

            int used = obs.GetProperty("used").GetInt32();
            var rms = orbit.Value.GetProperty("elements").GetProperty("rms_residual").GetDouble();
            AppLog.Write("PERF", $"workers=1; staging_ms={stagingMs:F1}; native_ms={nativeMs:F1}; decode_ms={totalClock.Elapsed.TotalMilliseconds-stagingMs-nativeMs:F1}");
            return new CalculationResult(orbit.Name, alternativeSelected ? alternative : elements,
                alternativeSelected ? elements : alternative, rows, used, rms, run);
        }
        finally { positionalAttempt?.Dispose(); }
    }
}
/// <summary>
/// Keeps an append-only JSON-lines log of data files with SHA-256 hashes, beside the downloaded
/// astronomy folder.
/// </summary>
internal static class DataProvenance
{
    public static string DirectoryPath => Path.Combine(AppPaths.Home, "data");
    public static string LogPath => Path.Combine(DirectoryPath, "provenance.jsonl");
    private static readonly object Gate = new();
    /// <summary>
    /// Streams the file through SHA-256 instead of reading it all into memory, and returns
    /// uppercase hex.
    /// </summary>
    public static string HashFile(string path)
    {
        using var stream = File.OpenRead(path); return Convert.ToHexString(SHA256.HashData(stream));
    }
    public static string HashBytes(byte[] data) => Convert.ToHexString(SHA256.HashData(data));
    /// <summary>
    /// Writes one JSON object per line with a UTC timestamp. Gate serializes appends within this
    /// process so records never interleave, and the directory is created on first use.
    /// </summary>
    public static void Record(string kind,string target,string origin,string sha256,long bytes,string validation)
    {
        var item=new{when=DateTimeOffset.UtcNow,kind,target,origin,sha256,bytes,validation};
        lock(Gate){Directory.CreateDirectory(DirectoryPath);File.AppendAllText(LogPath,JsonSerializer.Serialize(item)+Environment.NewLine);}
        AppLog.Write("DATA-PROVENANCE",$"{kind}; {target}; SHA-256={sha256}; bytes={bytes}");
    }
}
