/*
 * Loads an elevation grid from an SRTM HGT or ESRI ASCII file into a float array and keeps a
 * SHA-256 of the file bytes. Height samples it bilinearly. ImportAsync traces a terrain horizon at
 * each whole degree of azimuth around an observer. Every validation failure throws
 * InvalidDataException before any horizon is written, and NaN marks missing heights throughout.
 * Results are cached under a digest of the raster hashes and observer parameters.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace FindOrbGui;

/// <summary>
/// Read-only, bounded local terrain raster parsers (SRTM HGT and ESRI ASCII grids). A bad or oversized
/// user-selected raster fails before any previous horizon is replaced.
/// </summary>
internal sealed class ElevationRaster
{
    private readonly int columns;
    private readonly int rows;
    /// <summary>
    /// west and north are the longitude and latitude of sample (row 0, column 0); columns step east
    /// by dx and rows step south by dy, all in degrees.
    /// </summary>
    private readonly double west;
    private readonly double north;
    private readonly double dx;
    private readonly double dy;
    /// <summary>
    /// Row-major heights starting at the north-west sample; NaN marks voids and NODATA.
    /// </summary>
    private readonly float[] heights;
    /// <summary>
    /// Uppercase hex SHA-256 of the whole raster file.
    /// </summary>
    internal string Hash { get; }
    private ElevationRaster(int width, int height, double left, double top, double xStep, double yStep,
        float[] samples, string hash)
    {
        (columns, rows) = (width, height);
        (west, north) = (left, top);
        (dx, dy) = (xStep, yStep);
        heights = samples;
        Hash = hash;
    }

    internal static ElevationRaster Read(string file, CancellationToken token)
    {
        // Checked against the file length before anything is opened or allocated.
        const long MaximumRasterBytes = 512L * 1024 * 1024;
        FileInfo info = new(file);
        if (info.Length > MaximumRasterBytes)
            throw new InvalidDataException("A local elevation raster may contain at most 512MiB. Use a geographic cutout around the observer.");
        using FileStream stream = new(file, FileMode.Open, FileAccess.Read, FileShare.Read);
        using SHA256 hash = SHA256.Create();
        using CryptoStream hashing = new(stream, hash, CryptoStreamMode.Read);
        if (Path.GetExtension(file).Equals(".hgt", StringComparison.OrdinalIgnoreCase))
        {
            Match name = Regex.Match(Path.GetFileNameWithoutExtension(file), @"^([NS])(\d{2})([EW])(\d{3})$", RegexOptions.IgnoreCase);
            // Each sample is two bytes, so a 1201-wide tile must be exactly 2 * 1201 * 1201 bytes;
            // the final check rejects any remainder.
            int size = (int)Math.Sqrt(info.Length / 2);
            if (!name.Success || (size != 1201 && size != 3601) || 2L * size * size != info.Length)
                throw new InvalidDataException("SRTM HGT requires an uncompressed 1201×1201 or 3601×3601 signed big-endian grid named like N54E008.hgt.");
            int latitude = int.Parse(name.Groups[2].Value, CultureInfo.InvariantCulture) * (name.Groups[1].Value.Equals("S", StringComparison.OrdinalIgnoreCase) ? -1 : 1);
            int longitude = int.Parse(name.Groups[4].Value, CultureInfo.InvariantCulture) * (name.Groups[3].Value.Equals("W", StringComparison.OrdinalIgnoreCase) ? -1 : 1);
            float[] heights = new float[size * size];
            byte[] row = new byte[size * 2];
            for (int r = 0; r < size; r++) // SRTM rasters are stored north-to-south in row-major order.
            {
                token.ThrowIfCancellationRequested();
                hashing.ReadExactly(row);
                for (int c = 0; c < size; c++)
                {
                    short value = BinaryPrimitives.ReadInt16BigEndian(row.AsSpan(c * 2, 2));
                    heights[r * size + c] = value == short.MinValue ? float.NaN : value; // SRTM void
                }
            }
            // Reading to the end lets the crypto stream finish the hash, so hash.Hash is set.
            hashing.CopyTo(Stream.Null);
            string tileDigest = Convert.ToHexString(hash.Hash!);
            // The name gives the south-west corner, so the north edge is latitude + 1. Edge
            // samples repeat across tiles, so spacing is 1 / (size - 1), which is 1/1200 degree
            // for 1201.
            return new(size, size, longitude, latitude + 1, 1.0 / (size - 1), 1.0 / (size - 1), heights, tileDigest);
        }
        if (!Path.GetExtension(file).Equals(".asc", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Supported elevation rasters are uncompressed SRTM HGT and geographic WGS84 ESRI ASCII ASC. Reproject other maps to geographic WGS84 before importing.");
        using StreamReader reader = new(hashing, Encoding.ASCII, false, 65536, leaveOpen: true);
        Dictionary<string, double> header = new(StringComparer.OrdinalIgnoreCase);
        string? first = null;
        while (reader.ReadLine() is { } line)
        {
            // Splitting on null separators splits on any whitespace.
            string[] parts = line.Split(default(char[]), StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) continue;
            // The header ends at the first line that is not exactly one known key and one value.
            if (parts.Length != 2 || !new[] { "ncols", "nrows", "xllcorner", "yllcorner",
                    "xllcenter", "yllcenter", "cellsize", "NODATA_value" }.Contains(parts[0], StringComparer.OrdinalIgnoreCase))
            {
                first = line; // Header keys are order independent, but the token after the header is data.
                break;
            }
            header[parts[0]] = double.Parse(parts[1], CultureInfo.InvariantCulture);
        }
        // Throws for a header key that is absent or not finite.
        double N(string key)
        {
            if (!header.TryGetValue(key, out double value) || !double.IsFinite(value))
                throw new InvalidDataException("The elevation raster is missing a required geographic grid header: " + key);
            return value;
        }
        double columnsValue = N("ncols"), rowsValue = N("nrows"), cellsize = N("cellsize");
        // Dimensions must be whole numbers of at least 2 with at most 50 million samples, and the
        // cell size must lie in (0, 1] degree.
        if (columnsValue != Math.Truncate(columnsValue) || rowsValue != Math.Truncate(rowsValue)
            || columnsValue < 2 || rowsValue < 2 || columnsValue * rowsValue > 50_000_000 || cellsize <= 0 || cellsize > 1)
            throw new InvalidDataException("The elevation grid dimensions or angular cell size are invalid.");
        // A corner origin is moved to the first cell center: xllcorner 8.0 with cellsize 0.01
        // gives 8.005.
        double west = header.TryGetValue("xllcenter", out double xCenter) ? xCenter : N("xllcorner") + cellsize / 2;
        double south = header.TryGetValue("yllcenter", out double yCenter) ? yCenter : N("yllcorner") + cellsize / 2;
        // The whole sample extent must fit within longitude ±180 and latitude ±90.
        if (west < -180 || west + (columnsValue - 1) * cellsize > 180 || south < -90 || south + (rowsValue - 1) * cellsize > 90)
            throw new InvalidDataException("The raster coordinates are not geographic longitude/latitude degrees. A projected map must first be reprojected to WGS84.");
        string companionProjection = Path.ChangeExtension(file, ".prj");
        if (File.Exists(companionProjection))
        {
            string projection = File.ReadAllText(companionProjection);
            // A companion PRJ is accepted only if it names WGS and declares no projected system.
            if (projection.Contains("PROJCS", StringComparison.OrdinalIgnoreCase)
                || projection.Contains("PROJCRS", StringComparison.OrdinalIgnoreCase)
                || !projection.Contains("WGS", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("The map's PRJ does not identify a geographic WGS84 grid. Reproject it before importing.");
        }
        // The checked cast throws on overflow.
        float[] samples = new float[checked((int)(columnsValue * rowsValue))];
        int index = 0;
        // Without NODATA_value the default is NaN, which compares unequal to everything, so only
        // non-finite values become NaN.
        double nodata = header.GetValueOrDefault("NODATA_value", double.NaN);
        void Parse(string line)
        {
            token.ThrowIfCancellationRequested();
            foreach (string token in line.Split(default(char[]), StringSplitOptions.RemoveEmptyEntries))
            {
                if (index >= samples.Length)
                    throw new InvalidDataException("The raster has more height samples than its declared dimensions.");
                double value = double.Parse(token, CultureInfo.InvariantCulture);
                // Samples fill in file order, which puts the northmost row first.
                samples[index++] = value == nodata || !double.IsFinite(value) ? float.NaN : (float)value;
            }
        }
        if (first is not null) Parse(first);
        while (reader.ReadLine() is { } line) Parse(line);
        // Too many samples throw inside Parse; too few throw here.
        if (index != samples.Length) throw new InvalidDataException("The elevation raster is incomplete; the previous horizon is retained.");
        string digest = Convert.ToHexString(hash.Hash!);
        // ASC data starts at the top row, so north is the southern center plus (rows - 1) cells.
        return new((int)columnsValue, (int)rowsValue, west, south + (rowsValue - 1) * cellsize,
            cellsize, cellsize, samples, digest);
    }

    /// <summary>
    /// Bilinear interpolation in grid units. A NaN anywhere among the four corners makes the sum
    /// NaN, and points outside the grid also return NaN.
    /// </summary>
    internal double Height(double lat, double lon)
    {
        double x = (lon - west) / dx, y = (north - lat) / dy;
        if (x < 0 || y < 0 || x > columns - 1 || y > rows - 1) return double.NaN;
        // Clamping to the last full cell lets x = columns - 1 use that cell with u = 1. For x =
        // 3.25 and y = 1.5 this gives c = 3, u = .25, r = 1 and v = .5.
        int c = Math.Min(columns - 2, (int)x), r = Math.Min(rows - 2, (int)y);
        double u = x - c, v = y - r;
        float h00 = heights[r * columns + c], h10 = heights[r * columns + c + 1];
        float h01 = heights[(r + 1) * columns + c], h11 = heights[(r + 1) * columns + c + 1];
        return !double.IsFinite(h00 + h10 + h01 + h11)
            ? double.NaN
            : (h00 * (1 - u) + h10 * u) * (1 - v) + (h01 * (1 - u) + h11 * u) * v;
    }

    internal static async Task<LocalHorizonProfile> ImportAsync(string[] files,
        double lat, double lon, double observerHeight, double radiusKm, CancellationToken token)
    {
        // The sum test rejects any NaN or infinite argument in one check.
        if (!double.IsFinite(lat + lon + observerHeight + radiusKm) || lat is < -89.9 or > 89.9 || lon is < -180 or > 180
            || radiusKm is < 1 or > 300)
            throw new InvalidDataException("Raster horizons require a finite observer location, PVGIS elevation and radius between 1 and 300km, away from the exact poles.");
        return await Task.Run(() =>
        {
            const long MaximumBatchBytes = 512L * 1024 * 1024;
            const int MaximumFiles = 64;
            if (files.Length > MaximumFiles || files.Sum(file => new FileInfo(file).Length) > MaximumBatchBytes)
                throw new InvalidDataException("Select at most 64 adjoining elevation rasters with a combined input size of 512MiB. Use a geographic cutout for larger data sets.");
            // Every raster is read and validated before any cache lookup or write.
            ElevationRaster[] maps = files.Select(f => Read(f, token)).ToArray();
            if (maps.Length == 0) throw new InvalidDataException("Select at least one elevation raster.");
            // Returns the first finite height in selection order, so overlapping maps are resolved
            // by their order.
            double Sample(double latitudeDegrees, double longitudeDegrees)
            {
                foreach (ElevationRaster m in maps)
                {
                    double h = m.Height(latitudeDegrees, longitudeDegrees);
                    if (double.IsFinite(h)) return h;
                }
                return double.NaN;
            }
            // Check the observer before analysing or replacing anything.
            if (!double.IsFinite(Sample(lat, lon)))
                throw new InvalidDataException("The selected elevation maps do not cover the observer, or its height is NoData.");
            // The digest covers each raster hash and the round-trip formatted parameters, so
            // identical inputs reuse the cached profile.
            string digest = ViewWorkspace.Digest("dem-horizon-v1/" + string.Join('/', maps.Select(m => m.Hash))
                + FormattableString.Invariant($"/{lat:R}/{lon:R}/{observerHeight:R}/{radiusKm:R}"));
            string cacheDirectory = Path.Combine(AppPaths.Home, "cache", "terrain-rasters");
            Directory.CreateDirectory(cacheDirectory);
            string cacheFile = Path.Combine(cacheDirectory, digest + ".json");
            if (File.Exists(cacheFile))
                return JsonSerializer.Deserialize<LocalHorizonProfile>(AtomicSessionFile.Read(cacheFile))
                    ?? throw new InvalidDataException("The cached raster horizon is empty.");
            double toRadians = Math.PI / 180;
            double latitude = lat * toRadians, longitude = lon * toRadians;
            // Finest grid spacing in metres, with longitude spacing shrunk by cos(latitude):
            // 1/1200 degree at the equator is about 92.7 m, giving a 46 m step.
            double finestMeters = maps.Min(m => Math.Min(m.dx * Math.Cos(latitude), m.dy)) * toRadians * 6_371_008.8;
            double stepMeters = Math.Clamp(finestMeters / 2, 5, 250);
            TerrainPoint[] points = new TerrainPoint[360];
            int gapDirections = 0;
            for (int azimuth = 0; azimuth < 360; azimuth++)
            {
                token.ThrowIfCancellationRequested();
                double bearing = azimuth * toRadians;
                double best = double.NegativeInfinity;
                bool gap = false;
                // Marches outward along the bearing in equal steps up to the radius.
                for (double distance = stepMeters; distance <= radiusKm * 1_000; distance += stepMeters)
                {
                    double angular = distance / 6_371_008.8;
                    // Destination point at this bearing and angular distance on a sphere.
                    double lat2 = Math.Asin(Math.Sin(latitude) * Math.Cos(angular) + Math.Cos(latitude) * Math.Sin(angular) * Math.Cos(bearing)), lon2 = longitude + Math.Atan2(Math.Sin(bearing) * Math.Sin(angular) * Math.Cos(latitude),
                        Math.Cos(angular) - Math.Sin(latitude) * Math.Sin(lat2));
                    // Wraps longitude into [-180, 180): 190 becomes (730 % 360) - 180 = -170.
                    double ground = Sample(lat2 / toRadians, ((lon2 / toRadians + 540) % 360) - 180);
                    if (!double.IsFinite(ground))
                    {
                        // Missing samples are skipped, but the direction is counted as incomplete.
                        gap = true;
                        continue;
                    }
                    double groundRadius = 6_371_008.8 + ground;
                    // Geometric elevation angle of the terrain point as seen from two metres above the
                    // observer's elevation on a spherical Earth; no refraction is applied.
                    double rayAltitude = Math.Atan2((groundRadius) * Math.Cos(angular)
                        - (6_371_008.8 + observerHeight + 2), groundRadius * Math.Sin(angular));
                    // Keeps the highest angle seen along the ray.
                    best = Math.Max(best, rayAltitude / toRadians);
                }
                // A direction with no finite sample at all aborts the import before the cache is
                // written.
                if (!double.IsFinite(best))
                    throw new InvalidDataException("The raster has no usable terrain samples in one or more directions. Select adjoining tiles or a larger cutout; the previous horizon is retained.");
                if (gap) gapDirections++;
                points[azimuth] = new(azimuth, best);
            }
            // The label records how many directions had gaps.
            LocalHorizonProfile profile = new(FormattableString.Invariant($"DEM {radiusKm:0}km · PVGIS elevation +2m · geometric, no refraction")
                + (gapDirections > 0 ? $" · WARNING: incomplete terrain in {gapDirections}/360 directions" : ""),
                points, digest, true);
            // Written only after all 360 directions succeed.
            AtomicSessionFile.Write(cacheFile, JsonSerializer.Serialize(profile), backup: false);
            return profile;
        }, token);
    }
}
