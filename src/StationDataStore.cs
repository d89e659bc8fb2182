/*
 * Installs the UCAC4 star catalogue and keeps observatory station tables current. The catalogue
 * install streams the archive into a uniquely named staging folder, extracts and checksums each
 * zone, and moves the folder onto the target in one final step, so the target appears only once
 * the install is complete. Station refresh is serialized by a single gate: each source is
 * downloaded and validated, then written in place of the previous copy. A merged description file
 * is rebuilt from whatever copies are on disk, with downloaded copies preferred over the bundled
 * ones.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.IO.Compression;

namespace FindOrbGui;

internal static class StarCatalogDownload
{
    internal const string UcacUrl = "https://downloads.tycho-files.com/catalogs/catalog_ucac4.zip";

    /// <summary>
    /// Throws before touching the target when space is short, the response is an HTML page, the
    /// length is wrong, or a zone is duplicated, malformed or missing. The zip archive and a
    /// checksum manifest are moved into the target along with the zones.
    /// </summary>
    internal static async Task InstallUcac4(string target, IProgress<string> progress, CancellationToken token)
    {
        var drive = new DriveInfo(Path.GetPathRoot(target)!);
        if (drive.AvailableFreeSpace < 16L * 1024 * 1024 * 1024)
            throw new IOException("UCAC4 needs at least 16 GiB free for download, extraction and reserve: " + drive.Name);
        // A new GUID suffix keeps a retry from colliding with a staging folder left by another
        // install.
        string staging = target + ".installing-" + Guid.NewGuid().ToString("N");
        Directory.CreateDirectory(staging);
        try
        {
            // The six-hour timeout covers the whole transfer, because the body is read while the
            // request is still in progress.
            string archive = Path.Combine(staging, "ucac4.zip"); using var client = new HttpClient(ServiceEndpoints.Handler()) { Timeout = TimeSpan.FromHours(6) };
            var watch = System.Diagnostics.Stopwatch.StartNew(); long received = 0;
            // ResponseHeadersRead returns as soon as the headers arrive, so the archive is
            // streamed to disk rather than buffered in memory.
            using (var response = await client.GetAsync(UcacUrl, HttpCompletionOption.ResponseHeadersRead, token))
            {
                UserFailures.EnsureSuccess(response, "UCAC4 catalogue", UcacUrl);
                long? length = response.Content.Headers.ContentLength;
                // A login or firewall page should not enter the archive or its
                // checksum record as if it were a genuine UCAC4 payload.
                if (response.Content.Headers.ContentType?.MediaType == "text/html")
                    throw new InvalidDataException("The catalogue server returned a web page instead of a ZIP archive.");
                // The archive hash is computed over the same bytes as they are written, so the
                // file never has to be read back.
                using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                using (var input = await response.Content.ReadAsStreamAsync(token))
                using (var output = new FileStream(archive, FileMode.CreateNew, FileAccess.Write, FileShare.None, 131072, true))
                {
                    var buffer = new byte[131072]; var notified = TimeSpan.Zero;
                    int count; while ((count = await input.ReadAsync(buffer, token)) > 0)
                    {
                        sha.AppendData(buffer, 0, count);
                        await output.WriteAsync(buffer.AsMemory(0, count), token); received += count;
                        // Progress is reported at most every 250 ms, however small each read is.
                        if (watch.Elapsed - notified > TimeSpan.FromMilliseconds(250))
                        {
                            notified = watch.Elapsed;
                            // Without a positive Content-Length the fraction stays null, and both
                            // the percentage and the ETA read "estimating".
                            double? fraction = length is > 0 ? (double)received / length.Value : null;
                            // Remaining time is elapsed × (1 − fraction) / fraction; for example,
                            // 25% after 60 s gives 60 × 0.75 / 0.25 = 180 s.
                            double estimated = fraction is > 0 && double.IsFinite(fraction.Value)
                                ? watch.Elapsed.TotalSeconds * (1 - fraction.Value) / fraction.Value : double.NaN;
                            progress.Report($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] Download UCAC4 · {CacheCatalog.Size(received)} · {(fraction is double f && double.IsFinite(f) ? $"{100*f:0.0}%" : "% estimating")} · ETA {(double.IsFinite(estimated)?$"{estimated:0}s":"estimating")} · end {(double.IsFinite(estimated)?DateTime.Now.AddSeconds(estimated).ToString("HH:mm:ss"):"estimating")}");
                        }
                    }
                    // The second flush pushes the data to the device, so the length check and
                    // later extraction see the complete file.
                    await output.FlushAsync(token); output.Flush(true);
                    // A stream that ends early without an error is still rejected when the byte
                    // count differs from the announced length.
                    if (length is long expected && received != expected) throw new InvalidDataException("Incomplete UCAC4 download.");
                }
                string archiveHash = Convert.ToHexString(sha.GetHashAndReset());
                // Install and verify zones one at a time. The extracted bytes stay
                // on disk, while peak managed memory remains below a normal zone
                // buffer rather than keeping nine payloads resident together.
                var zones = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var checksums = new List<object>();
                using (var source = ZipFile.OpenRead(archive))
                    foreach (var entry in source.Entries)
                    {
                        token.ThrowIfCancellationRequested();
                        // Backslashes are changed to forward slashes so that entries stored with
                        // either separator match the pattern.
                        string normalized = entry.FullName.Replace('\\', '/');
                        // Accept either a repacked zonefile archive (`u4b/zNNN`) or
                        // the official Tycho catalogue archive's top-level folder.
                        if (!Regex.IsMatch(normalized, "^(?:catalog_ucac4/)?u4b/z[0-9]{3}$")) continue;
                        // The set ignores case, so "z001" and "Z001" count as the same zone and
                        // the second is rejected as a duplicate.
                        string name = Path.GetFileName(normalized);
                        // Besides duplicates, any zone whose uncompressed length is not a multiple
                        // of 78 bytes is refused before extraction.
                        if (!zones.Add(name) || entry.Length % 78 != 0) throw new InvalidDataException("Duplicate or malformed UCAC4 zone: " + normalized);
                        string destination = Path.Combine(staging, "u4b", name); Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                        // Zones counted so far divided by 9.0 gives a percentage of 900; for
                        // example, 450 zones report 50.0%.
                        progress.Report($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] Extracting / verifying UCAC4 · {name} · {zones.Count/9.0:0.0}% · ETA estimating · end estimating");
                        using (var input = entry.Open()) using (var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
                        {
                            using (var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                            {
                                // The buffer holds 2048 blocks of 78 bytes, and cancellation is
                                // checked after every read.
                                var buffer = new byte[78 * 2048]; int count; while ((count = input.Read(buffer)) > 0)
                                {
                                    token.ThrowIfCancellationRequested(); hash.AppendData(buffer, 0, count); output.Write(buffer, 0, count);
                                }
                                output.Flush(true);
                            }
                            // The hash covers the bytes as they came out of the archive.
                            string sum = Convert.ToHexString(hash.GetHashAndReset());
                            // Reading the written file back and hashing it again catches bytes
                            // that changed on their way to disk.
                            using (var check = File.OpenRead(destination))
                                if (Convert.ToHexString(SHA256.HashData(check)) != sum) throw new IOException("Installed UCAC4 checksum mismatch: " + name);
                            // The zone keeps the timestamp recorded in the archive instead of the
                            // time it was installed.
                            File.SetLastWriteTimeUtc(destination, entry.LastWriteTime.UtcDateTime);
                            checksums.Add(new { file = "u4b/" + name, sha256 = sum, bytes = entry.Length });
                        }
                    }
                // Checking the count alone is not enough: an entry named z000 together with 899
                // real zones would reach 900, so each name from z001 to z900 is also looked up.
                if (zones.Count != 900 || Enumerable.Range(1, 900).Any(z => !zones.Contains("z" + z.ToString("D3")))) throw new InvalidDataException("The UCAC4 archive does not contain all 900 zones.");
                // The manifest is written inside staging, so it is moved together with the zones
                // it describes.
                AtomicSessionFile.Write(Path.Combine(staging, "source-checksums.json"), JsonSerializer.Serialize(new { source = UcacUrl, retrievedUtc = DateTimeOffset.UtcNow, archiveSha256 = archiveHash, archiveBytes = received, zones = checksums }, DesktopSessionStore.Json));
                Directory.Move(staging, target);
            }
        }
        catch
        {
            // A cancelled or failed install takes its staging folder, with the partial archive and
            // zones, along; the target is left as it was.
            if (Directory.Exists(staging)) Directory.Delete(staging, true);
            // Rethrowing after the cleanup lets callers still see cancellation or the original
            // failure.
            throw;
        }
    }
}

internal static class StationDataManager
{
    private const string MpcUrl = "https://www.minorplanetcenter.net/iau/lists/ObsCodes.html";
    private const string MpcDetailsUrl = "https://www.minorplanetcenter.net/iau/lists/ObsCodesF.html";
    private const string RoversUrl = "https://raw.githubusercontent.com/Bill-Gray/find_orb/master/rovers.txt";
    /// <summary>
    /// One shared client with a 10-second timeout serves every station download, including fallback
    /// attempts.
    /// </summary>
    private static readonly HttpClient Client = new(new MpcStatusHandler()) { Timeout = TimeSpan.FromSeconds(10) };
    /// <summary>
    /// Refreshes run one at a time; lastAttempt and lastUnknownCode are only read and written while
    /// this gate is held.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);
    private static DateTimeOffset lastAttempt;
    private static string? lastUnknownCode;
    private static string Root => Path.Combine(DataProvenance.DirectoryPath, "stations");
    private static string StatePath => Path.Combine(Root, "refresh.json");
    static StationDataManager()
    {
        // The User-Agent is set once here, before any request is sent through the shared client.
        Client.DefaultRequestHeaders.UserAgent.ParseAdd("OrbitWorkbench/0.1.10 (+https://www.projectpluto.com/find_orb.htm)");
    }
    public static string Resource(string name)
    {
        string cached = Path.Combine(Root, name);
        // A downloaded copy in the stations folder wins; otherwise the copy in the core data
        // directory is used.
        return File.Exists(cached) ? cached : Path.Combine(CoreService.DataDirectory, name);
    }
    public static async Task RefreshIfDueAsync(string? observationFile = null, bool force = false)
    {
        await Gate.WaitAsync();
        try
        {
            var state = ReadState();
            var known = ReadDescriptions();
            // Only the first observation code with no known description counts; it decides whether
            // to retry and is logged.
            string? unknown = ObservationCodes(observationFile).FirstOrDefault(code => !known.ContainsKey(code));
            // A refresh is scheduled when forced, when no state has been saved, when the last
            // successful refresh was at least a day ago, or when any of the three observer-detail
            // files is missing.
            bool scheduled = force || state is null || DateTimeOffset.UtcNow - state.UpdatedUtc >= TimeSpan.FromDays(1) || !new[] { "details.txt", "scopes.txt", "progcode.txt" }.All(name => File.Exists(Path.Combine(Root, name)));
            // An unknown code triggers a retry at once if it differs from the previous one, and
            // otherwise at most once an hour.
            bool retry = unknown is not null && (unknown != lastUnknownCode || DateTimeOffset.UtcNow - lastAttempt >= TimeSpan.FromHours(1));
            if (!scheduled && !retry)
            {
                // When nothing needs fetching, the merged file is still brought in line with the
                // current descriptions.
                RebuildMergedIfChanged(known);
                return;
            }
            // A scheduled refresh that is neither forced nor a retry is skipped if any attempt
            // began less than five minutes ago, which limits repeated attempts while a source
            // keeps failing.
            if (!force && !retry && DateTimeOffset.UtcNow - lastAttempt < TimeSpan.FromMinutes(5)) return;
            lastAttempt = DateTimeOffset.UtcNow; lastUnknownCode = unknown;
            Directory.CreateDirectory(Root);
            var mpcTask = Download(MpcUrl, "ObsCodes.htm", 2000, false,
                "https://raw.githubusercontent.com/Bill-Gray/find_orb/master/ObsCodes.htm");
            var roverTask = Download(RoversUrl, "rovers.txt", 100, true);
            var detailTask = Download(MpcDetailsUrl, "ObsCodesF.html", 1000, false,
                "https://raw.githubusercontent.com/Bill-Gray/find_orb/master/ObsCodesF.html");
            // All six downloads run at the same time. Download catches its own failures, so
            // WhenAll completes and the Result reads that follow do not block.
            await Task.WhenAll(new[] { "details.txt", "scopes.txt", "progcode.txt" }
                .Select(name => Download("https://raw.githubusercontent.com/Bill-Gray/find_orb/master/" + name,
                    name, 100, false, observerDetails: true))
                .Concat(new[] { mpcTask, roverTask, detailTask }));
            bool mpcOk = mpcTask.Result, roverOk = roverTask.Result;
            // The refresh state is saved only when both the MPC list and the rovers table
            // succeeded, so a failure in either leaves the refresh due again.
            if (mpcOk && roverOk)
            {
                File.WriteAllText(StatePath, JsonSerializer.Serialize(new RefreshState
                    (DateTimeOffset.UtcNow, MpcUrl, RoversUrl)));
                WriteMerged(ReadDescriptions());
            }
            AppLog.Write("STATIONS", $"Daily refresh: MPC={mpcOk}; ProjectPluto={roverOk}; unknown={unknown ?? "none"}");
        }
        catch (Exception ex)
        {
            AppLog.Error("STATIONS", ex);
            UserFailures.Record(ex, "Station data refresh", "The existing station resources remain available; refresh did not complete.");
        }
        finally { Gate.Release(); }
    }

    public static IReadOnlyDictionary<string, string> ReadDescriptions()
    {
        // Keys ignore case, and a rovers.txt entry replaces an MPC entry with the same code
        // because it is read second.
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        string file = Resource("ObsCodes.htm");
        if (File.Exists(file))
            foreach (var line in File.ReadLines(file))
                if (line.Length > 30 && IsMpcCode(line[..3]) && line[3] == ' ')
                    result[line[..3]] = $"({line[..3]}) {line[30..].Trim()} · MPC";
        string rover = Resource("rovers.txt");
        if (File.Exists(rover))
            foreach (var line in File.ReadLines(rover))
                if (line.Length > 47 && line[4] == '!')
                {
                    // A rover line has '!' in column 5. A space in column 4 means the code has
                    // three characters; otherwise it has four.
                    string code = line[3] == ' ' ? line[..3] : line[..4];
                    if (IsRoverCode(code)) result[code] = $"({code}) {line[47..].Trim()} · Project Pluto / rovers.txt";
                }
        StationDetails.Enrich(result);
        MpecStationHistory.Enrich(result);
        return result;
    }
    private static bool IsMpcCode(string code) => code.Length is 3 && code.All(char.IsAsciiLetterOrDigit);
    private static bool IsRoverCode(string code) => code.Length is 3 or 4 && code.All(character => character is >= '!' and <= '~');
    private static void RebuildMergedIfChanged(IReadOnlyDictionary<string, string> descriptions)
    {
        string path = Path.Combine(Root, "stations-merged.txt");
        string expected = string.Join(Environment.NewLine + Environment.NewLine,
            descriptions.OrderBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase).Select(pair => pair.Value)) + Environment.NewLine;
        // Writing only when the content differs avoids rewriting the file and adding a new
        // provenance record on every call.
        if (!File.Exists(path) || File.ReadAllText(path) != expected)
        {
            Directory.CreateDirectory(Root);
            WriteMerged(descriptions);
        }
    }
    private static IEnumerable<string> ObservationCodes(string? path)
    {
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) yield break;
        // Only 80-character lines that do not start with '#' are read, and columns 78–80 give the
        // station code; for example, a line ending in "G96" yields "G96".
        foreach (var line in File.ReadLines(path, Encoding.ASCII))
            if (line.Length == 80 && !line.StartsWith('#')) yield return line.Substring(77, 3);
    }
    private static RefreshState? ReadState()
    {
        // A missing or unreadable state file counts as "never refreshed", which makes a refresh
        // due.
        try { return File.Exists(StatePath) ? JsonSerializer.Deserialize<RefreshState>(File.ReadAllText(StatePath)) : null; }
        catch { return null; }
    }
    private sealed record RefreshState(DateTimeOffset UpdatedUtc, string MpcSource, string SupplementSource);
    private static async Task<bool> Download(string url, string name, int minimumCodes, bool rover,
        string? fallbackUrl = null, bool observerDetails = false)
    {
        // Existing station tables are useful even during an internet outage,
        // so network failures leave the previous validated resource intact.
        try
        {
            HttpResponseMessage? response = null;
            string primaryUrl = url; Exception? primaryFailure = null;
            try
            {
                // A failing request or status check on the primary URL is caught only when a
                // fallback exists; otherwise the outer handler records it.
                response = await Client.GetAsync(url);
                UserFailures.EnsureSuccess(response, "Station data: " + name, url);
            }
            catch (Exception primary) when (fallbackUrl is not null)
            {
                primaryFailure = primary; response?.Dispose(); url = fallbackUrl;
                response = await Client.GetAsync(url);
            }
            using (response)
            {
            UserFailures.EnsureSuccess(response, "Station data: " + name, url);
            var bytes = await response.Content.ReadAsByteArrayAsync();
            // Bodies under 5,000 bytes or over 2,000,000 bytes are rejected before any line is
            // parsed.
            if (bytes.Length is < 5_000 or > 2_000_000)
                throw new InvalidDataException("Station source size is implausible: " + name);
            var text = Encoding.UTF8.GetString(bytes);
            // Observer-detail files count "COD " lines, rover files count lines with '!' in column
            // 5, and MPC files use the same test as ReadDescriptions; too few matches keeps the
            // previous copy.
            int codes = text.Split('\n').Count(line => observerDetails ? line.StartsWith("COD ") :
                rover ? line.Length > 47 && line[4] == '!' && IsRoverCode(line[..3])
                : line.Length > 30 && IsMpcCode(line[..3]) && line[3] == ' ');
            if (codes < minimumCodes) throw new InvalidDataException($"Station source {name} contains only {codes} valid lines.");
            // The body is written to a ".new" file first and then moved over the target, so a
            // failed write leaves the previous copy in place.
            string target = Path.Combine(Root, name), staging = target + ".new";
            await File.WriteAllBytesAsync(staging, bytes);
            File.Move(staging, target, true);
            DataProvenance.Record("station-download", target, url,
                DataProvenance.HashBytes(bytes), bytes.Length, $"{codes} station lines");
            // A fallback success is still recorded against the primary URL, together with the
            // primary's error.
            if (primaryFailure is not null)
                UserFailures.Record(primaryFailure, "Station data: " + name,
                    "A validated alternate source was installed successfully.", primaryUrl, false);
            return true;
            }
        }
        catch (Exception ex)
        {
            AppLog.Error("STATION-DOWNLOAD " + name, ex);
            // Returning false instead of throwing lets the other downloads and the refresh state
            // decision continue.
            UserFailures.Record(ex, "Station data: " + name, "The previous resource is retained; this file could not be refreshed.", url, false);
            return false;
        }
    }
    private static void WriteMerged(IReadOnlyDictionary<string, string> descriptions)
    {
        string path = Path.Combine(Root, "stations-merged.txt");
        // Entries are sorted by code, ignoring case, and separated by a blank line. This matches
        // the string that RebuildMergedIfChanged compares against.
        File.WriteAllText(path, string.Join(Environment.NewLine + Environment.NewLine,
            descriptions.OrderBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase).Select(pair => pair.Value)) + Environment.NewLine, Encoding.UTF8);
        DataProvenance.Record("station-merged", path, MpcUrl + " + " + RoversUrl, DataProvenance.HashFile(path),
            new FileInfo(path).Length, $"{descriptions.Count} unique station codes");
    }
    // Ensure descriptions exist for every station code in the supplied
    // original-elements file. On a catalogue miss, refresh both MPC and
    // Find_Orb's supplemental rovers table exactly as unknown observations do.
    internal static async Task EnsureOriginalAsync(string observations, string originalDirectory)
    {
        string file = Resource("ObsCodes.htm");
        // Known codes come only from ObsCodes lines at least 31 characters long with a space in
        // column 4, without the code character check used by ReadDescriptions.
        var known = File.Exists(file) ? File.ReadLines(file).Where(l => l.Length > 30 && l[3] == ' ').Select(l => l[..3]).ToHashSet(StringComparer.Ordinal) : new HashSet<string>();
        var missing = ObservationCodes(observations).Distinct(StringComparer.Ordinal).Where(c => !known.Contains(c)).ToArray();
        // Any code missing from the MPC list forces a refresh; with none missing, the normal
        // schedule applies.
        await RefreshIfDueAsync(observations, missing.Length > 0);
        AppLog.Write("ORIGINAL-STATIONS", $"Original-list missing codes={missing.Length}; current MPC and Project Pluto resources will be staged.");
    }
}
