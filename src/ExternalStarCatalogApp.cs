/*
 * Finds star catalogues installed on the local disk and reads the stars inside a sky cone from
 * their binary zone files. When no local catalogue yields a complete field, it falls back to a
 * Gaia region cache. Discover merges saved settings with directories named in other applications'
 * settings under local application data, then probes each root for a radx or UCAC4 layout. Query
 * tries the catalogues in that order, lists the files overlapping the cone, decodes fixed-size
 * records and filters them by distance and magnitude. GetAsync runs Query on a worker thread and
 * calls GaiaRegionCache only when Query returns null.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace FindOrbGui;

internal sealed record StarField(CatalogStar[] Stars, string Source);

internal static class LocalStarCatalogs
{
    internal static string SettingsPath => Path.Combine(AppPaths.Home, "settings", "star-catalogs.json");
    /// <summary>
    /// When set, Discover returns this list unchanged, so Register and Query also use exactly these
    /// catalogues.
    /// </summary>
    internal static LocalStarCatalog[]? TestCatalogs { get; set; }

    internal static LocalStarCatalog[] Discover()
    {
        if (TestCatalogs != null) return TestCatalogs;
        var roots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var found = new List<LocalStarCatalog>();
        // Saved entries are added first so they win the later de-duplication; a corrupt settings
        // file is logged and discovery continues with the other sources.
        if (File.Exists(SettingsPath))
            try { found.AddRange(JsonSerializer.Deserialize<LocalStarCatalog[]>(AtomicSessionFile.Read(SettingsPath))
                ?? Array.Empty<LocalStarCatalog>()); }
            catch (Exception ex) { AppLog.Error("STAR-CATALOG-SETTINGS", ex); }
        string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        string tycho = Path.Combine(local, "Tycho", "settings_starcatalog.dat");
        if (File.Exists(tycho))
            foreach (Match m in Regex.Matches(Encoding.Latin1.GetString(File.ReadAllBytes(tycho)),
                @"[A-Za-z]:[\\/][\x20-\x7e]{2,259}")) roots.Add(m.Value.Trim());
        string astrometrica = Path.Combine(local, "Astrometrica");
        if (Directory.Exists(astrometrica))
            foreach (string file in Directory.EnumerateFiles(astrometrica, "*.cfg"))
                foreach (string line in File.ReadLines(file))
                    if (Regex.IsMatch(line, "^(UCAC4Dir|GaiaDir|GRAPPADir)=", RegexOptions.IgnoreCase))
                        roots.Add(line[(line.IndexOf('=') + 1)..].Trim());
        // Iterates a snapshot because the loop adds to roots. Each root's parent is also probed
        // for the fixed sibling folder names.
        foreach (string root in roots.ToArray())
        {
            string? parent = Path.GetDirectoryName(root);
            if (parent != null)
                foreach (string leaf in new[] { "GRAPPA", "catalog_grappa3e", "UCAC4", "catalog_ucac4" })
                    roots.Add(Path.Combine(parent, leaf));
        }
        foreach (string root in roots)
        {
            if (!Directory.Exists(root)) continue;
            // A folder named N0.00 marks the radx layout and u4b/z001 marks UCAC4. One root can
            // yield both.
            if (Directory.Exists(Path.Combine(root, "N0.00")))
                found.Add(new("Gaia DR2 / GRAPPA", "radx", root));
            if (File.Exists(Path.Combine(root, "u4b", "z001")))
                found.Add(new("UCAC4", "ucac4", root));
        }
        // DistinctBy keeps the first entry per directory, ignoring case. The stable OrderBy puts
        // radx catalogues before UCAC4 and keeps the existing order within each group.
        return found.DistinctBy(c => c.Directory, StringComparer.OrdinalIgnoreCase).OrderBy(c => c.Format == "ucac4" ? 1 : 0).ToArray();
    }

    internal static void Register(LocalStarCatalog catalog)
    {
        // Any entry for the same directory is replaced. Because Discover also returns probed
        // catalogues, those get persisted here too.
        var saved = Discover().Where(c => !c.Directory.Equals(catalog.Directory, StringComparison.OrdinalIgnoreCase))
            .Append(catalog).ToArray();
        AtomicSessionFile.Write(SettingsPath, JsonSerializer.Serialize(saved, DesktopSessionStore.Json), false);
    }

    internal static bool RaIntersects(double start, double width, double ra, double dec, double radius)
    {
        // The cone covers a pole or the whole sky, so every RA strip counts as intersecting.
        if (radius >= 180 || Math.Abs(dec) + radius >= 90) return true;
        // Half-width of the cone in RA at its declination, asin(sin r / cos dec). For dec 60 and r
        // 1, this is asin(0.01745 / 0.5), about 2.0 degrees.
        double half = Math.Asin(Math.Clamp(Math.Sin(radius * Math.PI / 180)
            / Math.Cos(dec * Math.PI / 180), -1, 1)) * 180 / Math.PI;
        // Wraps the gap between the strip centre and ra into [-180, 180); the +540 keeps the
        // modulo operand positive. For a strip at 359.75 with ra 0.1: (359.875 - 0.1 + 540) % 360
        // - 180 = -0.225.
        return Math.Abs((start + width / 2 - ra + 540) % 360 - 180) <= half + width / 2;
    }

    /// <summary>
    /// radx records hold doubles for RA and Dec at bytes 8 and 16. UCAC4 holds Int32
    /// milliarcseconds, with Dec counted from the south pole, so 3,600,000 units make one degree.
    /// Magnitudes are Int16 values divided by 1000.
    /// </summary>
    internal static CatalogStar Decode(ReadOnlySpan<byte> bytes, string format)
    {
        if (format == "radx") return new(BitConverter.ToDouble(bytes.Slice(8, 8)),
            BitConverter.ToDouble(bytes.Slice(16, 8)), BitConverter.ToInt16(bytes.Slice(31, 2)) / 1000.0);
        if (format == "ucac4") return new(BitConverter.ToInt32(bytes.Slice(0, 4)) / 3_600_000.0,
            BitConverter.ToInt32(bytes.Slice(4, 4)) / 3_600_000.0 - 90,
            BitConverter.ToInt16(bytes.Slice(8, 2)) / 1000.0);
        throw new InvalidDataException($"Unsupported local star catalogue format: {format}");
    }

    /// <summary>
    /// Returns the first catalogue whose every needed file exists and decodes cleanly, otherwise
    /// null.
    /// </summary>
    internal static StarField? Query(double ra, double dec, double radius, double magnitude,
        CancellationToken cancellation)
    {
        foreach (LocalStarCatalog catalog in Discover())
        {
            cancellation.ThrowIfCancellationRequested();
            var stars = new List<CatalogStar>();
            bool incomplete = false;
            try
            {
                var files = new List<string>();
                if (catalog.Format == "radx")
                    for (int index = 0; index < 360; index++)
                    {
                        foreach (bool north in new[] { true, false })
                        {
                            // North band i spans [i/4, i/4 + 0.25]; south band i spans [-(i+1)/4,
                            // -i/4] and is still named by i/4. For example, south index 4 covers
                            // -1.25 to -1.0 and is named S1.00.
                            double low = north ? index * 0.25 : -(index + 1) * 0.25;
                            double high = low + .25;
                            if (index >= 356)
                            {
                                // Indices 357 to 359 are skipped so the cap file is listed only
                                // once per hemisphere.
                                if (index != 356) continue;
                                low = north ? 89 : -90;
                                high = north ? 90 : -89;
                            }
                            if (high < dec - radius || low > dec + radius) continue;
                            string declination = (north ? "N" : "S") +
                                (index * .25).ToString("0.00", CultureInfo.InvariantCulture);
                            if (index >= 356)
                            {
                                if (index == 356)
                                    files.Add(Path.Combine(catalog.Directory, "poles",
                                        (north ? "N" : "S") + "89.RADX"));
                            }
                            else if (index >= 352)
                                files.Add(Path.Combine(catalog.Directory, "poles",
                                    declination + ".RADX"));
                            else
                                for (int step = 0; step < 1440; step++)
                                    if (RaIntersects(step * .25, .25, ra, dec, radius))
                                        files.Add(Path.Combine(catalog.Directory,
                                            declination, (step * .25)
                                            .ToString("0.00", CultureInfo.InvariantCulture) + declination + ".RADX"));
                        }
                    }
                else if (catalog.Format == "ucac4")
                {
                    // Accepts a directory that is either the catalogue root or its u4b folder.
                    string root = Directory.Exists(Path.Combine(catalog.Directory, "u4b"))
                        ? Path.Combine(catalog.Directory, "u4b")
                        : catalog.Directory;
                    // 900 zones of 0.2 degrees starting at the south pole; z001 covers -90 to
                    // -89.8.
                    for (int zone = 1; zone <= 900; zone++)
                    {
                        double low = -90 + (zone - 1) * .2;
                        if (low + .2 >= dec - radius && low <= dec + radius)
                            files.Add(Path.Combine(root, "z" + zone.ToString("D3", CultureInfo.InvariantCulture)));
                    }
                }
                else continue;
                int record = catalog.Format == "radx" ? 39 : 78;
                foreach (string file in files)
                {
                    cancellation.ThrowIfCancellationRequested();
                    // A missing file marks the field incomplete. The remaining files are still
                    // read, but this catalogue's result is then discarded.
                    if (!File.Exists(file)) { incomplete = true; continue; }
                    using var stream = new FileStream(file, FileMode.Open, FileAccess.Read,
                        FileShare.Read, 65536, FileOptions.SequentialScan);
                    // A length that is not a whole number of records aborts this catalogue through
                    // the catch below.
                    if (stream.Length % record != 0)
                        throw new InvalidDataException($"Incomplete star catalogue records: {file}");
                    byte[] buffer = new byte[record * 2048];
                    int count;
                    while ((count = stream.Read(buffer)) > 0)
                    {
                        cancellation.ThrowIfCancellationRequested();
                        // A read may stop mid-record, so reading continues until the buffer holds
                        // whole records; the file ending inside a record throws.
                        while (count % record != 0)
                        {
                            int read = stream.Read(buffer, count, record - count % record);
                            if (read == 0) throw new EndOfStreamException(file);
                            count += read;
                        }
                        for (int offset = 0; offset < count; offset += record)
                        {
                            var star = Decode(buffer.AsSpan(offset, record), catalog.Format);
                            // Any out-of-range decoded value aborts the whole catalogue rather
                            // than skipping the star.
                            if (!double.IsFinite(star.Ra) || star.Ra < 0 || star.Ra >= 360 ||
                                !double.IsFinite(star.Dec) || Math.Abs(star.Dec) > 90 ||
                                !double.IsFinite(star.Magnitude))
                                throw new InvalidDataException($"Invalid local catalogue coordinate: {file}");
                            if (star.Magnitude <= magnitude &&
                                GaiaRegionCache.Distance(ra, dec, star.Ra, star.Dec) <= radius)
                                stars.Add(star);
                        }
                    }
                }
                if (incomplete)
                {
                    AppLog.Write("STAR-CATALOG", "chat=my_find_orbit; incomplete field in " +
                        catalog.Name + "; trying next source");
                    // Moves on to the next discovered catalogue, or to the network fallback if
                    // none remain.
                    continue;
                }
                AppLog.Write("STAR-CATALOG", $"Local complete cone; source={catalog.Name}; stars={stars.Count}; radius={radius:R}; magnitude={magnitude:R}");
                return new StarField(stars.ToArray(), catalog.Name + " · local");
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Errors are logged and the next catalogue is tried; cancellation is excluded from
                // the filter so it propagates.
                AppLog.Error("LOCAL-STAR-CATALOG", ex);
            }
        }
        return null;
    }

    internal static async Task<StarField> GetAsync(double ra, double dec, double radius,
        double magnitude, CancellationToken token, Action<long, long?>? progress = null)
    {
        // Query's file reads are synchronous, so Task.Run keeps them off the caller's thread.
        var local = await Task.Run(() => Query(ra, dec, radius, magnitude, token), token);
        if (local != null) return local;
        // Reached only when no local catalogue produced a complete cone.
        return new(await GaiaRegionCache.GetAsync(ra, dec, radius, magnitude, token, progress),
            "Gaia DR3 · VizieR mirror / verified cache");
    }
}
