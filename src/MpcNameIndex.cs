/*
 * Builds and caches a searchable index of named minor planets, comets and interstellar objects.
 * LoadAsync runs one call at a time and first checks a cached names.json against the SHA-256 hash
 * stored in its metadata file. A verified cache less than one day old is returned unless refresh
 * is set. Otherwise it pages through three MPC name lists, converts each page with ParsePage,
 * removes duplicates and rewrites both files. If the download fails while a verified cache exists,
 * the cache is returned with an offline status, and Search filters whichever array was loaded.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace FindOrbGui;

internal static class MpcNameIndex
{
    /// <summary>
    /// One slot, so two loads never interleave their reads and writes of the cache files.
    /// </summary>
    static readonly SemaphoreSlim Gate = new(1, 1);
    /// <summary>
    /// Cleared at the start of each load and set on a cache hit, a download or an offline fallback;
    /// it stays empty when the load throws.
    /// </summary>
    public static string IndexStatus { get; private set; } = "";
    static string DirectoryPath => Path.Combine(DataProvenance.DirectoryPath, "mpc-name-index");
    /// <summary>
    /// False sorts before true, so exact name matches come first, then names ignoring case, then
    /// designations ordinally; for example " Ceres " puts "Ceres" ahead of longer names containing
    /// it. A blank query matches every item, because Contains("") is true.
    /// </summary>
    internal static MpcNamedObject[] Search(IEnumerable<MpcNamedObject> names, string query) =>
        names.Where(item => item.Name.Contains(query.Trim(), StringComparison.OrdinalIgnoreCase) ||
                            item.Designation.Contains(query.Trim(), StringComparison.OrdinalIgnoreCase))
            .OrderBy(item => !item.Name.Equals(query.Trim(), StringComparison.OrdinalIgnoreCase))
            .ThenBy(item => item.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(item => item.Designation, StringComparer.Ordinal)
            .ToArray();
    /// <summary>
    /// Returns "" for a missing or non-string field, so callers only need to test Length.
    /// </summary>
    internal static string StringField(JsonElement item, string field) =>
        item.TryGetProperty(field, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : "";
    /// <summary>
    /// Yields lazily and skips unnamed items; the id falls back from permid to permid_comet to the
    /// provisional designation, and items with none of these are dropped.
    /// </summary>
    internal static IEnumerable<MpcNamedObject> ParsePage(JsonElement page, string category)
    {
        foreach (var item in page.GetProperty("items").EnumerateArray())
        {
            string name = StringField(item, "name");
            if (name.Length == 0)
            {
                continue;
            }
            string id = StringField(item, "permid");
            if (id.Length == 0)
            {
                id = StringField(item, "permid_comet");
            }
            if (id.Length == 0)
            {
                id = StringField(item, "unpacked_primary_provisional_designation");
            }
            if (id.Length > 0)
            {
                yield return new(id, name, category);
            }
        }
    }
    public static async Task<MpcNamedObject[]> LoadAsync(bool refresh = false, IProgress<string>? progress = null)
    {
        await Gate.WaitAsync();
        try
        {
            IndexStatus = "";
            string file = Path.Combine(DirectoryPath, "names.json");
            string metadata = file + ".meta.json";
            MpcNamedObject[]? cached = null;
            DateTimeOffset saved = default;
            // The cache counts only when both files exist and the hash matches; any read or parse
            // error is logged and treated as no cache.
            if (File.Exists(file) && File.Exists(metadata))
            {
                try
                {
                    using var metadataDocument = JsonDocument.Parse(File.ReadAllText(metadata));
                    byte[] cachedBytes = File.ReadAllBytes(file);
                    string actual = Convert.ToHexString(SHA256.HashData(cachedBytes));
                    // Convert.ToHexString yields uppercase and this comparison is case-sensitive,
                    // which matches the hash written during the download.
                    if (actual == metadataDocument.RootElement.GetProperty("sha256").GetString())
                    {
                        cached = JsonSerializer.Deserialize<MpcNamedObject[]>(cachedBytes);
                        saved = metadataDocument.RootElement.GetProperty("downloadedUtc").GetDateTimeOffset();
                    }
                }
                catch (Exception ex)
                {
                    AppLog.Error("MPC-NAMES-CACHE", ex);
                }
            }
            // Example: a cache saved 23 hours ago is returned, while one saved 25 hours ago
            // triggers a download.
            if (!refresh && cached != null && DateTimeOffset.UtcNow - saved < TimeSpan.FromDays(1))
            {
                IndexStatus = $"Verified index: {saved.LocalDateTime:yyyy-MM-dd HH:mm}.";
                progress?.Report($"Searching cached MPC names ({cached.Length})…");
                return cached;
            }
            try
            {
                using var http = MpcObservations.Client();
                var all = new Dictionary<string, MpcNamedObject>(StringComparer.Ordinal);
                foreach (var source in new[]{("minor-planet-names","Minor planet"),("comet-names","Comet"),("interstellar-names","Interstellar")})
                {
                    // A page shorter than 50000 ends that list; a full page that adds no new keys
                    // throws rather than looping forever.
                    int offset = 0;
                    while (true)
                    {
                        progress?.Report($"Downloading complete MPC {source.Item2.ToLowerInvariant()} names · {all.Count} names read…");
                        using var document = await MpcObservations.QueryAsync(http,"list",new{list=source.Item1,limit=50000,offset,order="ASC"});
                        int pageSize=document.RootElement.GetProperty("items").GetArrayLength();
                        int added=0;
                        foreach (var item in ParsePage(document.RootElement, source.Item2))
                        {
                            // Keys join category and designation, so the same designation in two
                            // lists is kept twice; the first one seen wins.
                            if(all.TryAdd(item.Category+"/"+item.Designation,item)) added++;
                        }
                        if (pageSize < 50000)
                        {
                            break;
                        }
                        if (added == 0)
                        {
                            throw new InvalidDataException("MPC name pagination repeated a page; retained existing index.");
                        }
                        offset += pageSize;
                    }
                }
                // Throwing here keeps an empty download from overwriting a good cache.
                if (all.Count == 0)
                {
                    throw new InvalidDataException("MPC returned no named objects.");
                }
                var result = all.Values.ToArray();
                byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(result);
                Directory.CreateDirectory(DirectoryPath);
                // Writing to .new and then moving keeps a partial write from replacing names.json;
                // if the metadata write later fails, the hash mismatch makes the next load ignore
                // the cache.
                await File.WriteAllBytesAsync(file + ".new",bytes);
                File.Move(file + ".new",file,true);
                await File.WriteAllTextAsync(metadata,JsonSerializer.Serialize(new{downloadedUtc=DateTimeOffset.UtcNow,sha256=Convert.ToHexString(SHA256.HashData(bytes)),count=result.Length,source="https://data.minorplanetcenter.net/api/list"}));
                IndexStatus = $"Updated: {DateTime.Now:yyyy-MM-dd HH:mm}.";
                AppLog.Write("MPC-NAMES", $"Complete index downloaded; count={result.Length}; SHA-256 verified on subsequent reads");
                return result;
            }
            catch (Exception ex) when (cached != null)
            {
                AppLog.Error("MPC-NAMES-OFFLINE", ex);
                IndexStatus = UserFailures.Record(ex, "MPC name index",
                    "Searching verified cached names from " + saved.LocalDateTime.ToString("yyyy-MM-dd HH:mm") +
                    "; fresh names could not be fetched.", "https://data.minorplanetcenter.net/api/list", false).Reason +
                    " Offline: verified list from " + saved.LocalDateTime.ToString("yyyy-MM-dd HH:mm") + ".";
                progress?.Report(IndexStatus);
                return cached;
            }
            catch (Exception ex)
            {
                // With no cache to fall back on, the failure is rethrown with context added.
                throw UserFailures.Context(ex, "MPC name index", "https://data.minorplanetcenter.net/api/list");
            }
        }
        finally
        {
            // Released in finally so a thrown exception never leaves the gate held.
            Gate.Release();
        }
    }
}
