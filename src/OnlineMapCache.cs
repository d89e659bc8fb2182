/*
 * Fetches bytes for a URL through an on-disk cache, keyed by the SHA-256 of the URL, and falls
 * back to an older verified copy when the network fails. GetAsync first tries a fresh cache entry.
 * Otherwise it downloads under a size limit, checks the leading bytes against the expected type,
 * then writes the data file and a JSON sidecar under a gate and trims the directory. TryRead
 * accepts an entry only when its size and hash match the sidecar. Setting DownloadOverride
 * bypasses all of this.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace FindOrbGui;

internal static class OnlineMapCache
{
    /// <summary>
    /// Each request has its own 30-second timeout, and GetAsync adds a 45-second overall deadline
    /// on top.
    /// </summary>
    private static readonly HttpClient Client = new(ServiceEndpoints.Handler()) { Timeout = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// Only cache writes and trimming take this gate, so one call at a time changes the directory;
    /// reads are not gated.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);
    /// <summary>
    /// The cache directory budget is 512 MiB, and Trim enforces it after each write.
    /// </summary>
    private const long MaximumBytes = 512L * 1024 * 1024;
    // null uses the network
    internal static Func<string, string, int, CancellationToken, Action<long, long?>?, Task<byte[]>>? DownloadOverride { get; set; }
    private static string Root => Path.Combine(DataProvenance.DirectoryPath, "map-cache");

    static OnlineMapCache()
    {
        Client.DefaultRequestHeaders.UserAgent.ParseAdd("OrbitWorkbench/0.1.11 (contact: support@mapcache.example)");
    }

    public static async Task<byte[]> GetAsync(string url, string extension, int maximumLength, CancellationToken cancellation = default, Action<long, long?>? progress = null)
    {
        var download = DownloadOverride;
        if (download is not null) return await download(url, extension, maximumLength, cancellation, progress);
        // Any URL becomes a 64-character hex name of fixed length. The extension is appended so
        // that TryRead, ValidateContent and Trim can tell the file's type.
        var key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(url)));
        var path = Path.Combine(Root, key + extension);
        var metadata = path + ".json";
        // A cache hit larger than the caller's limit throws instead of being returned, and
        // progress reports it complete in one step.
        if (TryRead(path, metadata, out var cached)) { if (cached.Length > maximumLength) throw new InvalidDataException("Cached map exceeds the response limit."); progress?.Invoke(cached.LongLength, cached.LongLength); return cached; }
        // The linked source cancels when the caller cancels or after 45 seconds, whichever comes
        // first.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation); deadline.CancelAfter(TimeSpan.FromSeconds(45));
        try
        {
            using var response = await Client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, deadline.Token);
            UserFailures.EnsureSuccess(response, extension == ".tsv" ? "Gaia catalogue query" : "Online map download", url);
            // A missing or zero Content-Length skips this early check, but ReadBoundedAsync still
            // enforces the limit while streaming.
            if (response.Content.Headers.ContentLength is > 0 and var announced && announced > maximumLength) throw new InvalidDataException("Online map response exceeds its size limit.");
            using var stream = await response.Content.ReadAsStreamAsync(deadline.Token);
            var bytes = await ReadBoundedAsync(stream, maximumLength, deadline.Token, progress, response.Content.Headers.ContentLength);
            if (bytes.Length == 0 || bytes.Length > maximumLength) throw new InvalidDataException("Online map response has an invalid size.");
            ValidateContent(bytes, extension);
            var hash = DataProvenance.HashBytes(bytes);
            // The gate is taken only after validation, so only checked data is written. The data
            // goes to a .new file and is moved over the target, and the sidecar is written last. A
            // sidecar that does not match its data fails the size or hash check in TryRead.
            await Gate.WaitAsync(deadline.Token);
            try { Directory.CreateDirectory(Root); var staging = path + ".new"; await File.WriteAllBytesAsync(staging, bytes, deadline.Token); File.Move(staging, path, true); File.WriteAllText(metadata, JsonSerializer.Serialize(new CacheEntry(url, DateTimeOffset.UtcNow, hash, bytes.Length))); Trim(); }
            finally { Gate.Release(); }
            DataProvenance.Record("online-map", path, url, hash, bytes.Length, "downloaded");
            return bytes;
        }
        catch (Exception exception) when (!cancellation.IsCancellationRequested && File.Exists(path) && TryRead(path, metadata, out cached, true))
        { UserFailures.Record(exception, extension == ".tsv" ? "Gaia catalogue query" : "Online map download", "A verified cached response is used; fresh data could not be fetched.", url); AppLog.Write("MAP-CACHE", "Using a verified cached response after an online error: " + url); return cached; }
        catch (Exception exception) { throw UserFailures.Context(exception, extension == ".tsv" ? "Gaia catalogue query" : "Online map download", url); }
    }

    /// <summary>
    /// The method reads 32 KiB chunks and checks the limit before appending. For example, with a
    /// limit of 100, 96 bytes buffered and 8 more read, it throws without writing them.
    /// </summary>
    internal static async Task<byte[]> ReadBoundedAsync(Stream stream, int maximumLength, CancellationToken cancellation, Action<long, long?>? progress = null, long? total = null)
    {
        using var buffer = new MemoryStream();
        var chunk = new byte[32 * 1024]; int read;
        while ((read = await stream.ReadAsync(chunk, cancellation)) > 0)
        {
            if (buffer.Length + read > maximumLength) throw new InvalidDataException("Online response exceeded its byte limit while downloading.");
            buffer.Write(chunk, 0, read); progress?.Invoke(buffer.Length, total);
        }
        // total is the announced Content-Length. A body that ends short of it, or runs past it,
        // counts as incomplete.
        if (total is { } expected && buffer.Length != expected) throw new InvalidDataException($"The download is incomplete: received {buffer.Length} of {expected} bytes.");
        return buffer.ToArray();
    }

    private static bool TryRead(string path, string metadata, out byte[] bytes, bool allowStale = false)
    {
        bytes = Array.Empty<byte>();
        if (!File.Exists(path) || !File.Exists(metadata)) return false;
        try
        {
            var entry = JsonSerializer.Deserialize<CacheEntry>(File.ReadAllText(metadata));
            // Entries older than 30 days count as missing unless allowStale is set, which the
            // catch in GetAsync does for its fallback.
            if (entry is null || !allowStale && DateTimeOffset.UtcNow - entry.DownloadedUtc > TimeSpan.FromDays(30)) return false;
            bytes = File.ReadAllBytes(path);
            // The sidecar hash is compared case-insensitively. On a mismatch the bytes are
            // cleared, so callers never get unverified data.
            if (bytes.Length != entry.Bytes || !DataProvenance.HashBytes(bytes).Equals(entry.Sha256, StringComparison.OrdinalIgnoreCase))
            { UserFailures.Record(new InvalidDataException("Cached response failed size/checksum verification."), "Online cache verification", "The invalid cached entry is ignored; a fresh download is required.", entry.Url); bytes = Array.Empty<byte>(); return false; }
            // The extension is taken from the data path, so it matches the one used when the entry
            // was downloaded.
            ValidateContent(bytes, Path.GetExtension(path)); return true;
        }
        catch (Exception exception) { AppLog.Error("MAP-CACHE", exception); UserFailures.Record(exception, "Online map cache", "The unreadable cached entry is ignored; a fresh download will be attempted."); bytes = Array.Empty<byte>(); return false; }
    }

    private static void ValidateContent(byte[] bytes, string extension)
    {
        if (extension == ".jpg" && (bytes.Length < 3 || bytes[0] != 0xFF || bytes[1] != 0xD8 || bytes[2] != 0xFF)) throw new InvalidDataException("The map service returned data that are not a JPEG image.");
        if (extension == ".png" && (bytes.Length < 8 || !bytes.AsSpan(0, 8).SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }))) throw new InvalidDataException("The map service returned data that are not a PNG image.");
        if (extension == ".tsv")
        {
            // Only the first 2048 bytes are decoded. An HTML page, or text with no line break, is
            // not taken for a table.
            var start = Encoding.UTF8.GetString(bytes.AsSpan(0, Math.Min(bytes.Length, 2048)));
            if (start.Contains("<html", StringComparison.OrdinalIgnoreCase) || !start.Contains('\n')) throw new InvalidDataException("CDS returned data that are not a Gaia catalogue table.");
        }
    }

    private static void Trim()
    {
        // Files are deleted oldest first, by last write time. The .json sidecars are not counted
        // toward the total.
        var files = new DirectoryInfo(Root).EnumerateFiles().Where(file => file.Extension is ".png" or ".jpg" or ".tsv").OrderBy(file => file.LastWriteTimeUtc).ToArray();
        long total = files.Sum(file => file.Length);
        foreach (var file in files)
        {
            // For example, with 600 MiB total and an oldest file of 100 MiB, deleting that one
            // file leaves 500 MiB, and the loop stops.
            if (total <= MaximumBytes) break;
            total -= file.Length;
            File.Delete(file.FullName);
            var metadata = file.FullName + ".json";
            if (File.Exists(metadata)) File.Delete(metadata);
        }
    }

    /// <summary>
    /// Bytes and Sha256 are what TryRead checks the data file against, and DownloadedUtc sets its
    /// 30-day freshness.
    /// </summary>
    private sealed record CacheEntry(string Url, DateTimeOffset DownloadedUtc, string Sha256, int Bytes);
}
