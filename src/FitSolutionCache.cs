/*
 * Keeps SHA-256 checksums for fit results and presentation files, and reuses earlier native fit
 * state across runs. Prepare hashes the inputs, the core library, data files and relevant options
 * into an identity whose hash names a cache directory, then appends read, seed and write lines to
 * the arguments. Save later fills that directory, and Prepare checks its checksums.json on the
 * next run. File hashes go through HashWithProgress, which memoizes results per full path and lets
 * one thread at a time hash a given file.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace FindOrbGui;

internal static class FitSolutionCache
{
    /// <summary>
    /// These are the nine output files that may be checksummed; RecordPresentation writes checksums
    /// only when the five required ones exist, and StagePresentation rejects a checksum file that
    /// lacks any of those five.
    /// </summary>
    private static readonly string[] PresentationFiles =
        ["total.json", "elements.json", "elements.txt", "elements_classic.txt",
         "elements_alt.txt", "residual.txt", "mpec_residuals.txt",
         "original-included.txt", "original-excluded.txt"];
    private static readonly string[] RequiredPresentation =
        ["total.json", "elements.json", "elements.txt", "residual.txt",
         "mpec_residuals.txt"];
    /// <summary>
    /// Memoized hashes are keyed by full path, case-insensitively; an entry counts only while the
    /// file's length and last-write time still match, and access is guarded by locking this
    /// dictionary.
    /// </summary>
    private static readonly Dictionary<string, (long Length, DateTime LastWriteUtc, string Hash)>
        Hashes = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// One semaphore per full path, so each file is hashed by a single thread at a time; entries
    /// are never removed.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> HashGates =
        new(StringComparer.OrdinalIgnoreCase);

    internal static bool StagePresentation(string source, string run)
    {
        string checksums = Path.Combine(source, "presentation-checksums.json");
        if (!File.Exists(checksums)) return false;
        try
        {
            var sums = JsonSerializer.Deserialize<Dictionary<string, string>>(
                File.ReadAllText(checksums));
            // Every entry must be a known name, exist in the source and match its hash before
            // anything is copied; accepting only known names also limits copies to these plain
            // file names.
            if (sums == null || RequiredPresentation.Any(name => !sums.ContainsKey(name))
                || sums.Any(pair => pair.Key is not ("total.json" or "elements.json"
                    or "elements.txt" or "elements_classic.txt" or "elements_alt.txt"
                    or "residual.txt" or "mpec_residuals.txt"
                    or "original-included.txt" or "original-excluded.txt")
                    || !File.Exists(Path.Combine(source, pair.Key))
                    || Hash(Path.Combine(source, pair.Key)) != pair.Value))
                return false;
            foreach (string file in sums.Keys)
                Copy(Path.Combine(source, file), Path.Combine(run, file));
            Copy(checksums, Path.Combine(run, "presentation-checksums.json"));
            return true;
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            AppLog.Error("PRESENTATION-CACHE", ex);
            return false;
        }
    }

    internal static void RecordPresentation(string run)
    {
        if (RequiredPresentation.All(name => File.Exists(Path.Combine(run, name))))
            File.WriteAllText(Path.Combine(run, "presentation-checksums.json"),
                JsonSerializer.Serialize(PresentationFiles
                    .Where(name => File.Exists(Path.Combine(run, name)))
                    .ToDictionary(name => name, name => Hash(Path.Combine(run, name)))));
    }

    /// <summary>
    /// Blocking hash with no cancellation or progress; returns uppercase hex SHA-256.
    /// </summary>
    internal static string Hash(string path) =>
        HashWithProgress(path, CancellationToken.None, null);

    /// <summary>
    /// Moves a memoized hash to the renamed file when the target's length and last-write time equal
    /// the stored entry; the source entry is dropped either way. Keys are full paths, so both
    /// arguments must be full paths to match.
    /// </summary>
    internal static void RememberVerifiedRename(string source, string target)
    {
        var target_info = new FileInfo(target);
        lock (Hashes)
        {
            if (Hashes.TryGetValue(source, out var entry) && target_info.Exists
                && target_info.Length == entry.Length
                && target_info.LastWriteTimeUtc == entry.LastWriteUtc)
                Hashes[target] = entry;
            Hashes.Remove(source);
        }
    }

    internal static string HashWithProgress(string path,
        CancellationToken cancellation, Action<FileHashProgress>? report)
    {
        cancellation.ThrowIfCancellationRequested();
        path = Path.GetFullPath(path);
        var info = new FileInfo(path);
        // Length and last-write time are read before the lookup and form the memo key; a missing
        // file throws here.
        long length = info.Length;
        DateTime modified = info.LastWriteTimeUtc;
        string? cached = null;
        lock (Hashes)
        {
            if (Hashes.TryGetValue(path, out var entry) && entry.Length == length
                && entry.LastWriteUtc == modified)
                cached = entry.Hash;
        }
        if (cached != null)
        {
            report?.Invoke(new FileHashProgress(info.Length, info.Length, true, false));
            return cached;
        }
        var gate = HashGates.GetOrAdd(Path.GetFullPath(path),
            static _ => new SemaphoreSlim(1, 1));
        // Tries the gate without blocking first so callers can show Waiting; a cancelled wait
        // throws before the try, so no release happens without the gate being held.
        if (!gate.Wait(0))
        {
            report?.Invoke(new FileHashProgress(0, info.Length, false, true));
            gate.Wait(cancellation);
        }
        try
        {
            cancellation.ThrowIfCancellationRequested();
            // Metadata is re-read once the gate is held, because the previous holder may have just
            // stored this file's hash.
            info = new FileInfo(path);
            length = info.Length;
            modified = info.LastWriteTimeUtc;
            lock (Hashes)
            {
                if (Hashes.TryGetValue(path, out var entry) && entry.Length == length
                    && entry.LastWriteUtc == modified)
                    cached = entry.Hash;
            }
            if (cached != null)
            {
                report?.Invoke(new FileHashProgress(info.Length, info.Length, true, false));
                return cached;
            }
            // Uses a 1 MiB file buffer for files of at least 1 MiB, otherwise 4096 bytes;
            // FileShare.Read admits other readers but not writers.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.Read, info.Length >= 1048576 ? 1048576 : 4096,
                FileOptions.SequentialScan);
            using var algorithm = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var buffer = new byte[1024 * 1024];
            long completed = 0;
            var clock = System.Diagnostics.Stopwatch.StartNew();
            var lastReported = TimeSpan.Zero;
            report?.Invoke(new FileHashProgress(0, info.Length, false, false));
            int count;
            while ((count = stream.Read(buffer)) > 0)
            {
                cancellation.ThrowIfCancellationRequested();
                algorithm.AppendData(buffer, 0, count);
                completed += count;
                // Reports at most about every 100 ms, plus once at the last byte; an empty file
                // gets only the initial 0 of 0 report.
                if (completed == info.Length || clock.Elapsed - lastReported
                    >= TimeSpan.FromMilliseconds(100))
                {
                    report?.Invoke(new FileHashProgress(completed, info.Length, false, false));
                    lastReported = clock.Elapsed;
                }
            }
            cancellation.ThrowIfCancellationRequested();
            string hash = Convert.ToHexString(algorithm.GetHashAndReset());
            var current = new FileInfo(path);
            // A changed length or write time means the bytes read may mix two contents, so it
            // throws and nothing is memoized.
            if (info.Length != current.Length || info.LastWriteTimeUtc != current.LastWriteTimeUtc)
                throw new IOException("File changed during verification: " + path
                    + "; chat=sample_desk");
            lock (Hashes) Hashes[path] = (info.Length, info.LastWriteTimeUtc, hash);
            return hash;
        }
        finally
        {
            gate.Release();
        }
    }

    internal static string? Prepare(string input, string run,
        CalculationOptions options, StringBuilder arguments)
    {
        // The identity text starts with a format tag and lists hashes of the observations, core
        // library, JPL file, optional SB441 file and environ.def.
        var identity = new StringBuilder("OWFIT001\n");
        identity.AppendLine(Hash(input));
        identity.AppendLine(Hash(Path.Combine(AppContext.BaseDirectory, "findorb_core.dll")));
        identity.AppendLine(Hash(options.JplFile));
        if (options.Environment.TryGetValue("GUI_SB441_FILE", out string? asteroids))
            identity.AppendLine(Hash(asteroids));
        identity.AppendLine(Hash(Path.Combine(CoreService.DataDirectory, "environ.def")));
        // Other run files are added as name=hash lines in ordinal name order, so listing order
        // cannot change the identity; observations.obs, environ.def and environ.dat are skipped.
        foreach (string file in Directory.EnumerateFiles(run)
            .OrderBy(Path.GetFileName, StringComparer.Ordinal))
        {
            string name = Path.GetFileName(file);
            if (name is "observations.obs" or "environ.def" or "environ.dat") continue;
            identity.Append(Path.GetFileName(file)).Append('=').AppendLine(Hash(file));
        }
        // Options are added in ordinal key order, skipping the listed keys and the GUI_ENCOUNTER_,
        // EPHEM_ and GUI_EPHEM_ prefixes, so these never change the cache directory.
        foreach (var option in options.Environment.OrderBy(p => p.Key, StringComparer.Ordinal))
        {
            if (option.Key.StartsWith("GUI_ENCOUNTER_", StringComparison.Ordinal)
                || option.Key is "GUI_MANAGED_WORKER" or "GUI_PROGRESS_FILE"
                    or "GUI_PARALLEL_FORCE" or "GUI_PARALLEL_DISABLE"
                    or "GUI_SB441_FILE" or "GUI_BC405_BINARY"
                    or "GUI_FIT_DISABLE" or "GUI_FIT_SEED_DISABLE"
                    or "GUI_FIT_SEED" or "GUI_FIT_SEED_SHA256"
                    or "GUI_ACTION" or "GUI_ELEMENT_EPOCH_FILE"
                    or "GUI_ELEMENT_TIMESCALE" or "GUI_FIT_READ"
                    or "GUI_ELEMENT_ONLY" or "GUI_ELEMENT_REFERENCE"
                    || option.Key.StartsWith("EPHEM_", StringComparison.Ordinal)
                    || option.Key.StartsWith("GUI_EPHEM_", StringComparison.Ordinal)) continue;
            identity.Append(option.Key).Append('=').AppendLine(option.Value);
        }
        // The directory is named by the uppercase hex SHA-256 of the identity text, so any
        // difference in a hashed input selects another directory.
        string directory = Path.Combine(AppPaths.Home, "cache", "fit-solutions",
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(identity.ToString()))));
        // Written after the run directory was enumerated, so this file is not part of its own
        // identity.
        File.WriteAllText(Path.Combine(run, "fit-identity.txt"), identity.ToString());

        string action = options.Environment.GetValueOrDefault("GUI_ACTION", "");
        // Extra full steps, an explicit action, disabled fitting or constraints starting with m
        // each rule out returning the cached state as the answer.
        bool exactAction = options.ExtraFullSteps > 0 || action.Length > 0
            || options.Environment.ContainsKey("GUI_FIT_DISABLE")
            || options.Environment.GetValueOrDefault("GUI_CONSTRAINTS", "")
                .TrimStart().StartsWith("m", StringComparison.OrdinalIgnoreCase);
        string state = Path.Combine(directory, "fit.bin");
        string cache_checksums = Path.Combine(directory, "checksums.json");
        bool complete = false;
        if (File.Exists(cache_checksums))
        {
            try
            {
                var stored = JsonSerializer.Deserialize<Dictionary<string, string>>(
                    File.ReadAllText(cache_checksums));
                // The cache is complete only if checksums.json lists fit.bin and every listed file
                // exists with a matching hash; read or parse failures are logged and leave it
                // incomplete.
                complete = stored != null && stored.ContainsKey("fit.bin") && stored.All(pair =>
                    File.Exists(Path.Combine(directory, pair.Key))
                    && Hash(Path.Combine(directory, pair.Key)) == pair.Value);
            }
            catch (Exception ex) { AppLog.Error("FIT-CACHE-VALIDATION", ex); }
        }
        // Reuse needs ExtraFullSteps of zero or less, while seeding below needs more than zero, so
        // at most one of a cached read and a seed is appended.
        if (!exactAction && complete && !options.Environment.ContainsKey("GUI_FIT_READ"))
        {
            foreach (string auxiliary in new[] { "covar.txt", "covar.json", "monte.txt" })
                if (File.Exists(Path.Combine(directory, auxiliary)))
                    Copy(Path.Combine(directory, auxiliary), Path.Combine(run, auxiliary));
            arguments.Append("GUI_FIT_READ=").Append(state).Append('\n');
            AppLog.Write("FIT-CACHE", "Using validated exact state and covariance: " + directory);
        }
        string seed = options.Environment.GetValueOrDefault("GUI_FIT_SEED", "");
        // A user seed counts only when its file exists and its hash equals GUI_FIT_SEED_SHA256; an
        // absent checksum never matches.
        bool userSeed = seed.Length > 0 && File.Exists(seed)
            && Hash(seed) == options.Environment.GetValueOrDefault("GUI_FIT_SEED_SHA256");
        bool canSeed = (complete || userSeed) && options.ExtraFullSteps > 0
            && action.Length == 0
            && !options.Environment.ContainsKey("GUI_FIT_READ")
            && !options.Environment.ContainsKey("GUI_FIT_DISABLE")
            && !options.Environment.ContainsKey("GUI_FIT_SEED_DISABLE")
            && string.IsNullOrWhiteSpace(
                options.Environment.GetValueOrDefault("GUI_CONSTRAINTS"))
            && options.Environment.GetValueOrDefault("GUI_FORCE_MODEL", "0")
                is ""
                   or "0";
        if (canSeed)
        {
            // A verified user seed wins over the cached state; only the cached state also asks to
            // restore automatic exclusions.
            arguments.Append("GUI_FIT_SEED=").Append(userSeed ? seed : state).Append('\n');
            if (complete && !userSeed)
                arguments.Append("GUI_FIT_SEED_RESTORE_AUTO_EXCLUSIONS=1\n");
            AppLog.Write("FIT-START", "Offering verified previous state as a starting estimate; covariance will be recalculated.");
        }
        if (options.Environment.TryGetValue("GUI_FIT_READ", out string? readPath))
        {
            // A caller-supplied read path brings the covar and monte files from its own directory.
            string source = Path.GetDirectoryName(readPath)!;
            foreach (string auxiliary in new[] { "covar.txt", "covar.json", "monte.txt" })
                if (File.Exists(Path.Combine(source, auxiliary)))
                    Copy(Path.Combine(source, auxiliary), Path.Combine(run, auxiliary));
        }
        // The core is always asked to write fresh state into the run directory, and Save later
        // copies that state into the returned cache directory.
        arguments.Append("GUI_FIT_WRITE=")
            .Append(Path.Combine(run, "fit.bin")).Append('\n');
        return directory;
    }

    internal static void Save(string directory, string run)
    {
        string state = Path.Combine(run, "fit.bin");
        // Nothing is cached when the run produced no fit.bin or contains fit-reuse.txt.
        if (!File.Exists(state)) return;
        if (File.Exists(Path.Combine(run, "fit-reuse.txt"))) return;
        Directory.CreateDirectory(directory);
        foreach (string file in new[]
                 { "fit.bin", "covar.txt", "covar.json", "monte.txt" })
            if (File.Exists(Path.Combine(run, file)))
                Copy(Path.Combine(run, file), Path.Combine(directory, file));
        File.WriteAllText(Path.Combine(directory,
            "fit.bin.sha256"), Hash(state));
        // checksums.json is written after the copies, and Prepare trusts the directory only when
        // it and every file it lists verify.
        File.WriteAllText(Path.Combine(directory, "checksums.json"), JsonSerializer.Serialize(
            new[] { "fit.bin", "covar.txt", "covar.json", "monte.txt" }
                .Where(name => File.Exists(Path.Combine(run, name)))
                .ToDictionary(name => name, name => Hash(Path.Combine(run, name)))));
        AppLog.Write("FIT-CACHE", "Saved complete native checkpoint: " + directory);
    }

    private static void Copy(string source, string target)
    {
        File.Copy(source, target, true);
        var info = new FileInfo(source);
        File.SetCreationTimeUtc(target, info.CreationTimeUtc);
        File.SetLastWriteTimeUtc(target, info.LastWriteTimeUtc);
    }
}
