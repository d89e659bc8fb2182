/*
 * Supplies Gaia DR3 stars for a sky cone. It looks first in an in-process table of parsed results,
 * then in region and star files on disk, and only then queries online catalogue services. GetAsync
 * holds a single-entry semaphore for the whole lookup, so the memory table, the files and the
 * ForceRefresh flag are used by one call at a time. Plan widens and snaps each request so later
 * nearby requests fall inside a stored cone, which Covers tests using Distance. Fetch tries a TAP
 * service before three VizieR mirrors, and the result is stored as a stars file plus a region file
 * recording its hash and count.
 */
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace FindOrbGui;

// First look for a cached cone that completely contains the request, then query the
// catalogue servers for a deterministic, larger region and store it.
internal static class GaiaRegionCache
{
    /// <summary>
    /// Held across the whole of GetAsync, including network fetches, so concurrent callers wait
    /// rather than query or write the same files at once.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);
    /// <summary>
    /// Keyed by the full path of the stars file. The stored length and last write time let a later
    /// call notice that the file was replaced or deleted and pass over the entry.
    /// </summary>
    private static readonly Dictionary<string, (GaiaRegion Region, CatalogStar[] Stars, long Length, DateTime Modified)> Memory = new();
    internal static void ClearMemory() { lock (Memory) Memory.Clear(); }
    /// <summary>
    /// When set, the next GetAsync skips both caches and clears the flag once it reaches the query
    /// step, so it affects a single call.
    /// </summary>
    internal static bool ForceRefresh { get; set; }

    internal static string? TestDirectory { get; set; }
    /// <summary>
    /// Setting TestDirectory sends every cache read and write to that folder instead.
    /// </summary>
    private static string Root => TestDirectory ?? Path.Combine(DataProvenance.DirectoryPath, "catalog-cache", "gaia-dr3");

    /// <summary>
    /// Haversine great-circle separation in degrees between two points given in degrees. Clamping h
    /// to [0,1] keeps Sqrt and Asin defined when rounding pushes it slightly past 1.
    /// </summary>
    internal static double Distance(double ra1, double dec1, double ra2, double dec2)
    {
        double degrees = Math.PI / 180d;
        double dDec = (dec2 - dec1) * degrees;
        double dRa = (ra2 - ra1) * degrees;
        double h = Math.Pow(Math.Sin(dDec / 2), 2) + Math.Cos(dec1 * degrees) * Math.Cos(dec2 * degrees) * Math.Pow(Math.Sin(dRa / 2), 2);
        return 2 * Math.Asin(Math.Sqrt(Math.Clamp(h, 0, 1))) / degrees;
    }

    /// <summary>
    /// True only when the region's magnitude limit is at least as faint as requested and the
    /// requested cone lies wholly inside the region's cone, with a 1e-8 degree margin against
    /// rounding.
    /// </summary>
    internal static bool Covers(GaiaRegion region, double ra, double dec, double radius, double magnitude) =>
        region.Magnitude >= magnitude && Distance(region.Ra, region.Dec, ra, dec) + radius <= region.Radius - 1e-8;

    internal static GaiaRegion Plan(double ra, double dec, double radius, double magnitude)
    {
        // Snap the centre to a power-of-two grid step derived from the radius so nearby
        // requests share one cached region; the magnitude limit is rounded up to half a magnitude.
        double radiusStep = Math.Pow(2, Math.Floor(Math.Log2(Math.Max(radius / 4, 1e-8))));
        // For radius 1, radius/4 is 0.25, so the step is 0.25 and dec 10.1 snaps to 40 steps,
        // which is 10.
        double regionDec = Math.Clamp(Math.Round(dec / radiusStep) * radiusStep, -90, 90);
        // The RA step is widened by 1/cos(dec) so the grid spacing on the sky stays near
        // radiusStep. The cosine floor of 0.01 and the cap of 360 keep it finite near the poles.
        double regionRa = Math.Min(360, radiusStep / Math.Max(0.01, Math.Cos(regionDec * Math.PI / 180)));
        // Continuing the example, the step is 0.25/cos 10° ≈ 0.2539, so ra 100 snaps to 394 steps
        // ≈ 100.02. Adding 360 before the modulo keeps a negative product inside [0,360).
        regionRa = (Math.Round(ra / regionRa) * regionRa + 360) % 360;
        // Takes 1.4 times the request plus the centre shift and rounds up to a whole step, so the
        // snapped cone still covers the request. In the example, (1.4 + about 0.102)/0.25 ≈ 6.01
        // rounds up to 7, giving 1.75 degrees.
        double regionRadius = Math.Ceiling((radius * 1.4 + Distance(regionRa, regionDec, ra, dec)) / radiusStep) * radiusStep;
        // A limit of 17.3 becomes 17.5, and the limit never exceeds 21. Url, Sha256 and Count stay
        // blank until the region is stored.
        return new GaiaRegion(regionRa, regionDec, regionRadius, Math.Min(21, Math.Ceiling(magnitude * 2) / 2), DateTimeOffset.UtcNow, "", 0, "");
    }

    public static async Task<CatalogStar[]> GetAsync(double ra, double dec, double radius, double magnitude, CancellationToken cancellation, Action<long,long?>? progress = null)
    {
        // The try starts only after the wait succeeds, so the finally releases the gate only when
        // this call holds it.
        await Gate.WaitAsync(cancellation);
        try
        {
            // Walks a snapshot of the table. The first entry whose file still matches in size and
            // write time and whose region covers the request returns its already parsed array.
            if (!ForceRefresh)
                foreach (var memory in Memory.ToArray())
                {
                    var info = new FileInfo(memory.Key);
                    if (info.Exists && info.Length == memory.Value.Length && info.LastWriteTimeUtc == memory.Value.Modified &&
                        Covers(memory.Value.Region, ra, dec, radius, magnitude))
                    { AppLog.Write("GAIA-REGION", "Parsed memory cache hit; no query or JSON reparse."); return memory.Value.Stars; }
                }
            // Region files are read newest first, so the most recently written covering region
            // wins.
            if (!ForceRefresh && Directory.Exists(Root))
                foreach (var path in Directory.EnumerateFiles(Root, "*.region.json").OrderByDescending(File.GetLastWriteTimeUtc))
                {
                    try
                    {
                        string text = await File.ReadAllTextAsync(path, cancellation);
                        var region = JsonSerializer.Deserialize<GaiaRegion>(text);
                        if (region is null || !Covers(region, ra, dec, radius, magnitude)) continue;
                        // The stars file shares the region file's name prefix.
                        string data = path[..^".region.json".Length] + ".stars.json";
                        if (!File.Exists(data)) continue;
                        var bytes = await File.ReadAllBytesAsync(data, cancellation);
                        // The hash of the bytes on disk must equal the one recorded at write time,
                        // so a changed or partly written stars file is skipped.
                        if (Convert.ToHexString(SHA256.HashData(bytes)) != region.Sha256) continue;
                        var stars = JsonSerializer.Deserialize<CatalogStar[]>(bytes);
                        if (stars is null || stars.Length != region.Count) continue;
                        var info = new FileInfo(data);
                        // Promotes the disk hit to memory so the next covering request skips
                        // reading and parsing.
                        Memory[data] = (region, stars, info.Length, info.LastWriteTimeUtc);
                        // Reports the full size as both done and total.
                        progress?.Invoke(bytes.Length, bytes.Length);
                        AppLog.Write("GAIA-REGION", $"Coverage hit: center={region.Ra:R},{region.Dec:R}; radius={region.Radius:R}; G={region.Magnitude:R}; stars={stars.Length}; requested different viewport may reuse this complete region");
                        return stars;
                    }
                    catch (Exception error) when (error is not OperationCanceledException) { AppLog.Error("GAIA-REGION-CACHE", error); UserFailures.Record(error, "Gaia region cache", "This cached catalogue cannot be used; a fresh query will be attempted."); }
                }
            // Reached only when no cache entry matched or a refresh was forced.
            ForceRefresh = false;

            var planned = Plan(ra, dec, radius, magnitude);
            (CatalogStar[] Stars, string Url) fetched;
            // Only an IOException wrapping InvalidDataException is handled here. Fetch throws that
            // when every server failed and the last failure was an incomplete or malformed table.
            // Other failures propagate to the caller.
            try { fetched = await Fetch(planned); }
            catch (IOException error) when (error.InnerException is InvalidDataException)
            {
                // If the enlarged region is declared incomplete, still supply the smaller exact
                // request the caller asked for rather than abandoning the look-up.
                planned = planned with { Ra = ra, Dec = dec, Radius = radius, Magnitude = magnitude };
                // A failure of this exact-size retry is not caught and reaches the caller.
                fetched = await Fetch(planned);
            }
            // These are the bytes that are both hashed and written, so a later disk lookup's hash
            // check matches.
            byte[] serialized = JsonSerializer.SerializeToUtf8Bytes(fetched.Stars);
            // The file name comes from the URL hash. A repeat of the same planned query overwrites
            // the earlier pair instead of adding another.
            string urlHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(fetched.Url)));
            var entry = planned with { Url = fetched.Url, Sha256 = Convert.ToHexString(SHA256.HashData(serialized)), Count = fetched.Stars.Length, DownloadedUtc = DateTimeOffset.UtcNow };
            Directory.CreateDirectory(Root);
            string file = Path.Combine(Root, urlHash + ".stars.json");
            // The stars are written under a temporary name and then moved over the target. The
            // region file is written afterwards, so it names a hash only once its stars file is in
            // place.
            await File.WriteAllBytesAsync(file + ".new", serialized, cancellation); File.Move(file + ".new", file, true);
            await File.WriteAllTextAsync(Path.Combine(Root, urlHash + ".region.json"), JsonSerializer.Serialize(entry), cancellation);
            var finalInfo = new FileInfo(file);
            // Length and write time are read after the write, so the first memory check compares
            // against the stored file.
            Memory[file] = (entry, fetched.Stars, finalInfo.Length, finalInfo.LastWriteTimeUtc);
            AppLog.Write("GAIA-REGION", $"Stored complete coverage cone; G={entry.Magnitude:R}; radius={entry.Radius:R}; stars={entry.Count}");
            return fetched.Stars;
        }
        finally { Gate.Release(); }

        async Task<(CatalogStar[] Stars, string Url)> Fetch(GaiaRegion region)
        {
            // Round-trip formatting with the invariant culture keeps decimal points and full
            // precision in every query value.
            static string number(double value) => value.ToString("R", CultureInfo.InvariantCulture);
            // VizieR constraints: G magnitude below the limit ("%3C" is an escaped "<"), the
            // centre as "ra dec", and the radius in degrees.
            string constraints = $"Gmag=%3C{number(region.Magnitude)}&-c={Uri.EscapeDataString(number(region.Ra) + " " + number(region.Dec))}&-c.rd={number(region.Radius)}";
            string query = $"/viz-bin/asu-tsv?-source=I%2F355%2Fgaiadr3&-out=RA_ICRS%2CDE_ICRS%2CGmag&-out.max=unlimited&{constraints}";
            Exception? last = null;
            // ADQL selecting the same three quantities inside the circle. FetchTapSplit reuses
            // this string and appends declination bands to it.
            string adql = $"SELECT ra,dec,phot_g_mean_mag FROM gaiadr3.gaia_source WHERE 1=CONTAINS(POINT('ICRS',ra,dec),CIRCLE('ICRS',{number(region.Ra)},{number(region.Dec)},{number(region.Radius)})) AND phot_g_mean_mag < {number(region.Magnitude)}";
            string tap = "/tap/sync?REQUEST=doQuery&LANG=ADQL&FORMAT=votable&QUERY=" + Uri.EscapeDataString(adql);
            // The order is fixed, TAP first and then the mirrors, and the first server that
            // succeeds returns.
            foreach (var source in new (string Host, string Path, bool Tap)[] {
                ("https://gaia.ari.uni-heidelberg.de", tap, true),
                ("https://vizier.cfa.harvard.edu", query, false),
                ("https://vizier.idia.ac.za", query, false),
                ("https://vizier.cds.unistra.fr", query, false)})
            {
                // Checked between servers so a caller's cancellation stops before the next
                // request.
                cancellation.ThrowIfCancellationRequested();
                string url = source.Host + source.Path;
                // The linked token gives each server 12 seconds in total, covering every band
                // query the split makes, and still cancels when the caller does.
                using var attempt = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
                attempt.CancelAfter(TimeSpan.FromSeconds(12));
                try
                {
                    var bytes = await OnlineMapCache.GetAsync(url, source.Tap ? ".vot" : ".tsv", 80_000_000, attempt.Token, progress);
                    string text = Encoding.UTF8.GetString(bytes);
                    if (source.Tap)
                        // If Gaia says the result is incomplete, bisect the declination range
                        // rather than accepting a truncated table.
                        return (await FetchTapSplit(text, Math.Max(-90, region.Dec - region.Radius), Math.Min(90, region.Dec + region.Radius), 0), url);
                    // A TSV answer is accepted only with an RA_ICRS header line and with no
                    // "#ERROR" or "truncated" text. Otherwise the exception is caught below and
                    // the next mirror is tried.
                    if (!text.Split('\n').Any(line => line.TrimStart().StartsWith("RA_ICRS\t", StringComparison.Ordinal)) || text.Contains("#ERROR", StringComparison.OrdinalIgnoreCase) || text.Contains("truncated", StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("The catalogue service did not return a complete Gaia table.");
                    return (SkyView.ReadStars(text), url);
                }
                catch (Exception error) when (!cancellation.IsCancellationRequested)
                {
                    // Any failure, including the 12-second timeout, is recorded and the loop moves
                    // on. When the caller has cancelled, the filter lets the exception escape
                    // instead.
                    last = error;
                    AppLog.Write("GAIA-MIRROR", $"chat=my_find_orbit; " + source.Host + ": " + error.Message);
                }

                // Split an overflowing TAP result into declination bands until each band is complete.
                async Task<CatalogStar[]> FetchTapSplit(string xml, double low, double high, int depth)
                {
                    // A response without overflow still goes through ReadTap, which rejects any
                    // status other than OK.
                    if (!TapOverflow(xml)) return ReadTap(xml);
                    // Stops the recursion after 24 halvings or once the band is too narrow to
                    // split, and reports the field as not obtainable complete.
                    if (depth >= 24 || high - low < 1e-10) throw new InvalidDataException("Gaia TAP cannot return a complete field at this size.");
                    double middle = (low + high) / 2;
                    var parts = new List<CatalogStar>();
                    foreach ((double lowBand, double highBand) in new[] { (low, middle), (middle, high) })
                    {
                        // Bands are half-open, [low, middle) and [middle, high), so a star on a
                        // boundary is counted once. A top bound of 90 is inclusive so that stars
                        // at the pole are kept. For example, a range of 8.25 to 11.75 splits at
                        // 10.
                        string q = adql + " AND dec >= " + number(lowBand) + " AND dec " + (highBand >= 90 ? "<= " : "< ") + number(highBand);
                        var bytes = await OnlineMapCache.GetAsync(source.Host + "/tap/sync?REQUEST=doQuery&LANG=ADQL&FORMAT=votable&QUERY=" + Uri.EscapeDataString(q), ".vot", 80_000_000, attempt.Token, progress);
                        // Each band is checked again and splits further if it still overflows.
                        parts.AddRange(await FetchTapSplit(Encoding.UTF8.GetString(bytes), lowBand, highBand, depth + 1));
                    }
                    return parts.ToArray();
                }
            }
            // Carries the last server's error as the inner exception, which GetAsync inspects to
            // decide on the exact-size retry.
            throw new IOException("All Gaia catalogue servers failed. Local catalogues and loaded stars are retained. Use Install astronomy data / Star catalogues to select a local catalogue.", last);
        }
    }

    /// <summary>
    /// True when any INFO element named QUERY_STATUS has the value OVERFLOW, ignoring case.
    /// </summary>
    private static bool TapOverflow(string xml) =>
        System.Xml.Linq.XDocument.Parse(xml).Descendants().Any(e => e.Name.LocalName == "INFO" && (string?)e.Attribute("name") == "QUERY_STATUS" && string.Equals((string?)e.Attribute("value"), "OVERFLOW", StringComparison.OrdinalIgnoreCase));
    internal static CatalogStar[] ReadTap(string xml)
    {
        // Gaia's TAP verdict is in the VOTable. An HTTP-200 response may still carry a QUERY_STATUS
        // other than OK; never turn such a field into a cached, seemingly complete region.
        var elements = System.Xml.Linq.XDocument.Parse(xml).Descendants().ToArray();
        var status = elements.Where(e => e.Name.LocalName == "INFO" && (string?)e.Attribute("name") == "QUERY_STATUS").ToArray();
        // A missing status counts as failure, and every status element present must read OK.
        if (status.Length == 0 || status.Any(e => !string.Equals((string?)e.Attribute("value"), "OK", StringComparison.OrdinalIgnoreCase)))
            throw new InvalidDataException("Gaia TAP returned an error or a truncated result; no partial catalogue is accepted.");
        // Exactly one TABLE is expected. None throws here, and more than one makes SingleOrDefault
        // throw.
        var table = elements.SingleOrDefault(e => e.Name.LocalName == "TABLE") ?? throw new InvalidDataException("Gaia TAP returned no star table.");
        // Field names in declaration order, which is also the column order in each row or binary
        // record.
        var fields = table.Elements().Where(e => e.Name.LocalName == "FIELD").Select(e => (string?)e.Attribute("name")).ToArray();
        int ra = Array.IndexOf(fields, "ra"), dec = Array.IndexOf(fields, "dec"), mag = Array.IndexOf(fields, "phot_g_mean_mag");
        if (ra < 0 || dec < 0 || mag < 0) throw new InvalidDataException("Gaia TAP column definitions do not match the query.");
        if (!table.Descendants().Any(e => e.Name.LocalName == "TABLEDATA"))
        {
            // Without TABLEDATA, decode the base64 BINARY or BINARY2 stream of big-endian values.
            var columns = table.Elements().Where(e => e.Name.LocalName == "FIELD").ToArray();
            var data = table.Descendants().SingleOrDefault(e => e.Name.LocalName is "BINARY" or "BINARY2") ?? throw new InvalidDataException("Unsupported Gaia TAP encoding.");
            var stream = data.Elements().SingleOrDefault(e => e.Name.LocalName == "STREAM");
            if (stream is null || (string?)stream.Attribute("encoding") != "base64" || stream.Attribute("href") is not null) throw new InvalidDataException("Unsupported Gaia TAP binary stream.");
            // Each column's byte width comes from its datatype, and only double and float are
            // accepted.
            int[] sizes = columns.Select(e => (string?)e.Attribute("datatype") switch { "double" => 8, "float" => 4, _ => throw new InvalidDataException("Unsupported Gaia TAP column type.") }).ToArray();
            if (columns.Any(e => e.Attribute("arraysize") is not null)) throw new InvalidDataException("Unexpected Gaia TAP array column.");
            // BINARY2 prefixes each record with one null bit per column, rounded up to whole
            // bytes. With ra and dec as double and the magnitude as float, 3 columns give 1 flag
            // byte and 8+8+4+1 = 21 bytes per record.
            int nullBytes = data.Name.LocalName == "BINARY2" ? (fields.Length + 7) / 8 : 0;
            int recordSize = sizes.Sum() + nullBytes;
            byte[] payload = Convert.FromBase64String(stream.Value);
            // The payload must hold a whole number of records.
            if (payload.Length % recordSize != 0) throw new InvalidDataException("Incomplete Gaia TAP binary record.");
            var stars = new List<CatalogStar>();
            for (int at = 0; at < payload.Length; at += recordSize)
            {
                // A BINARY2 null flag on any coordinate or magnitude column rejects the whole result.
                if (nullBytes > 0 && payload.AsSpan(at, nullBytes).IndexOfAnyExcept((byte)0) >= 0)
                    throw new InvalidDataException("Unexpected null Gaia catalogue coordinate or magnitude.");
                int offset = at + nullBytes;
                double[] values = new double[fields.Length];
                for (int i = 0; i < fields.Length; i++)
                {
                    // Values are big-endian, and float columns are widened to double.
                    values[i] = sizes[i] == 8
                        ? BitConverter.Int64BitsToDouble(System.Buffers.Binary.BinaryPrimitives.ReadInt64BigEndian(payload.AsSpan(offset, 8)))
                        : BitConverter.Int32BitsToSingle(System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(payload.AsSpan(offset, 4)));
                    offset += sizes[i];
                }
                // A single out-of-range or non-finite value rejects the whole field rather than
                // skipping the star.
                if (!double.IsFinite(values[ra]) || values[ra] < 0 || values[ra] >= 360 || !double.IsFinite(values[dec]) || Math.Abs(values[dec]) > 90 || !double.IsFinite(values[mag]))
                    throw new InvalidDataException("Invalid Gaia TAP star coordinate or magnitude.");
                stars.Add(new CatalogStar(values[ra], values[dec], values[mag]));
            }
            return stars.ToArray();
        }
        // The TABLEDATA path reads each TR as a row and its TD cells in field order.
        return table.Descendants().Where(e => e.Name.LocalName == "TR").Select(row =>
            row.Elements().Where(e => e.Name.LocalName == "TD").Select(e => e.Value).ToArray()).Select(cells =>
        {
            // A row must have exactly one cell per field. Cells are parsed with the invariant
            // culture, so a cell that is not a number throws.
            if (cells.Length != fields.Length) throw new InvalidDataException("Incomplete Gaia TAP row.");
            return new CatalogStar(double.Parse(cells[ra], System.Globalization.CultureInfo.InvariantCulture), double.Parse(cells[dec], System.Globalization.CultureInfo.InvariantCulture), double.Parse(cells[mag], System.Globalization.CultureInfo.InvariantCulture));
        }).ToArray();
    }
}
