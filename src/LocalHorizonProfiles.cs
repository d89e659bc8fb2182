/*
 * Imports a local horizon profile (the skyline's altitude at each azimuth) from a plain text
 * table, a landscape.ini with a companion list, a zip archive holding such a landscape, or JSON,
 * and keeps one profile per observer location as a JSON file. Read picks the parser by file
 * extension, reads bytes under an 8 MiB cap, decodes the text with Decode, parses it with
 * ParseText or FindJson, and ends with Normalize. Load and Save locate the stored file by a digest
 * of the coordinates and normalise the points again, so stored and loaded profiles share one
 * sorted form.
 */
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace FindOrbGui;

/// <summary>
/// Read sets SourceHash to the uppercase hex SHA-256 of the imported file's own bytes, so edits to
/// that file change the hash.
/// </summary>
internal sealed record LocalHorizonProfile(string Name, TerrainPoint[] Points, string SourceHash, bool Enabled = true);
internal static class LocalHorizonProfiles
{
    /// <summary>
    /// The cap applies to the file on disk and to each decompressed zip entry.
    /// </summary>
    private const int MaximumBytes = 8 * 1024 * 1024;
    /// <summary>
    /// Invariant F7 formatting gives the same name under every culture, e.g. latitude 48.5 becomes
    /// "48.5000000"; coordinates that differ only past the seventh decimal share one file.
    /// </summary>
    private static string CacheFile(double lat, double lon)
        => Path.Combine(AppPaths.Home, "settings", "local-horizons", ViewWorkspace.Digest(lat.ToString("F7", CultureInfo.InvariantCulture) + "/" + lon.ToString("F7", CultureInfo.InvariantCulture)) + ".json");
    internal static LocalHorizonProfile? Load(double lat, double lon)
    {
        // A location with no saved profile returns null rather than throwing.
        var file = CacheFile(lat, lon); if (!File.Exists(file)) return null;
        var profile = JsonSerializer.Deserialize<LocalHorizonProfile>(File.ReadAllText(file)) ?? throw new InvalidDataException("The saved local horizon is empty.");
        // Normalising again means an edited saved file still comes back wrapped, deduplicated and
        // sorted, or throws if it holds no valid points.
        return profile with { Points = Normalize(profile.Points) };
    }
    internal static void Save(double lat, double lon, LocalHorizonProfile profile)
    {
        var file = CacheFile(lat, lon); Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        // The text goes to a uniquely named temporary file first, so the saved file is replaced
        // only after the full text has been written.
        var temp = file + "." + Guid.NewGuid().ToString("N") + ".new";
        File.WriteAllText(temp, JsonSerializer.Serialize(profile with { Points = Normalize(profile.Points) }), new UTF8Encoding(false));
        File.Move(temp, file, true);
    }
    private static byte[] Bytes(string file)
    {
        // The size is checked before reading, so an oversized file is never loaded into memory.
        if (new FileInfo(file).Length > MaximumBytes) throw new InvalidDataException("A horizon profile may contain at most 8 MiB.");
        return File.ReadAllBytes(file);
    }
    private static byte[] Bytes(ZipArchiveEntry entry)
    {
        // The declared entry length is checked first, and the loop below also counts the bytes
        // actually decompressed.
        if (entry.Length > MaximumBytes) throw new InvalidDataException("The archived horizon profile exceeds 8 MiB.");
        using var stream = entry.Open(); using var result = new MemoryStream(); var buffer = new byte[8192]; int read;
        while ((read = stream.Read(buffer)) > 0) { if (result.Length + read > MaximumBytes) throw new InvalidDataException("The archived horizon profile exceeds 8 MiB."); result.Write(buffer, 0, read); }
        return result.ToArray();
    }
    private static string Decode(byte[] bytes)
    {
        // A UTF-16 little-endian or big-endian byte order mark selects that encoding; TrimStart
        // removes the decoded mark character.
        if (bytes.Length >= 2 && bytes[0] == 0xFF && bytes[1] == 0xFE) return Encoding.Unicode.GetString(bytes).TrimStart('\uFEFF');
        if (bytes.Length >= 2 && bytes[0] == 0xFE && bytes[1] == 0xFF) return Encoding.BigEndianUnicode.GetString(bytes).TrimStart('\uFEFF');
        // Strict UTF-8 throws on invalid bytes, and those files are then read as Windows-1252,
        // which needs the code-pages provider registered first.
        try { return new UTF8Encoding(false, true).GetString(bytes).TrimStart('\uFEFF'); }
        catch (DecoderFallbackException) { Encoding.RegisterProvider(CodePagesEncodingProvider.Instance); return Encoding.GetEncoding(1252).GetString(bytes); }
    }
    /// <summary>
    /// Quotes are stripped and a decimal comma becomes a point, so "'12,5'" parses as 12.5; NaN and
    /// infinities are rejected.
    /// </summary>
    private static bool Number(string value, out double result)
        => double.TryParse(value.Trim().Trim('"', '\'').Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out result) && double.IsFinite(result);

    /// <summary>
    /// Lowercases, splits accents off and drops every character outside a-z and 0-9, so "Höhe"
    /// becomes "hohe" and "Azimuth (deg)" becomes "azimuthdeg".
    /// </summary>
    private static string Key(string value) => System.Text.RegularExpressions.Regex.Replace(value.ToLowerInvariant().Normalize(NormalizationForm.FormD), "[^a-z0-9]", "");
    internal static TerrainPoint[] Normalize(IEnumerable<TerrainPoint> input)
    {
        var source = input.ToArray();
        if (source.Length == 0 || source.Any(p => !double.IsFinite(p.Azimuth) || !double.IsFinite(p.Altitude) || p.Altitude is < -90 or > 90))
            throw new InvalidDataException("A local horizon needs finite azimuth/altitude pairs; altitude must be between −90° and +90°.");
        // Azimuths are wrapped into 0..360, e.g. -90 becomes 270 and 725 becomes 5; the last % 360
        // turns a value that rounds up to 360 into 0, and points sharing an azimuth keep the
        // highest altitude.
        var normalized = source.Select(p => new TerrainPoint(Math.Round((p.Azimuth % 360 + 360) % 360, 10) % 360, p.Altitude))
                               .GroupBy(p => p.Azimuth).Select(g => new TerrainPoint(g.Key, g.Max(p => p.Altitude))).OrderBy(p => p.Azimuth).ToArray();
        // A single point is mirrored to the opposite azimuth at the same altitude, e.g. (10°, 5°)
        // yields (10°, 5°) and (190°, 5°).
        if (normalized.Length == 1) return new[] { normalized[0], new TerrainPoint((normalized[0].Azimuth + 180) % 360, normalized[0].Altitude) }.OrderBy(p => p.Azimuth).ToArray();
        return normalized;
    }


    internal static LocalHorizonProfile Read(string path)
    {
        var bytes = Bytes(path); var extension = Path.GetExtension(path).ToLowerInvariant();
        TerrainPoint[] points;
        if (extension == ".zip")
        {
            string listPath;
            using (var stream = new MemoryStream(bytes)) using (var archive = new ZipArchive(stream, ZipArchiveMode.Read))
            {
                // Archives with more than 10000 entries are refused.
                if (archive.Entries.Count > 10000) throw new InvalidDataException("The landscape archive contains too many entries.");
                // The first landscape.ini is matched by file name alone, in whatever folder of the
                // archive it sits.
                var ini = archive.Entries.FirstOrDefault(e => Path.GetFileName(e.FullName).Equals("landscape.ini", StringComparison.OrdinalIgnoreCase))
                          ?? throw new InvalidDataException("The archive has no landscape.ini with a polygonal horizon.");
                // The ini's folder prefix keeps its trailing slash, e.g. "alps/landscape.ini"
                // gives "alps/", and the list path is resolved against it.
                var iniValues = Landscape(Decode(Bytes(ini))); var directory = ini.FullName.Contains('/') ? ini.FullName[..(ini.FullName.LastIndexOf('/') + 1)] : "";
                listPath = directory + iniValues.path.Replace('\\', '/');
                var list = archive.Entries.FirstOrDefault(e => e.FullName.Equals(listPath, StringComparison.OrdinalIgnoreCase)) ?? throw new InvalidDataException("The polygonal horizon list named by landscape.ini is missing.");
                points = ParseText(Decode(Bytes(list)), iniValues.mode, iniValues.rotation);
            }
        }
        else if (extension == ".ini")
        {
            var values = Landscape(Decode(bytes)); var directory = Path.GetDirectoryName(Path.GetFullPath(path))!;
            // The list path is resolved against the ini's folder, and a result outside that
            // folder, such as "../list.txt", is refused.
            var companion = Path.GetFullPath(Path.Combine(directory, values.path));
            if (!companion.StartsWith(directory + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("The horizon companion file must be within the landscape directory.");
            points = ParseText(Decode(Bytes(companion)), values.mode, values.rotation);
        }
        else if (extension == ".json")
        {
            using var document = JsonDocument.Parse(Decode(bytes));
            points = FindJson(document.RootElement) ?? throw new InvalidDataException("No horizon, skyline or points array was found in this JSON file.");
        }
        else points = ParseText(Decode(bytes));
        // The profile is named after the file name alone and always starts enabled.
        return new(Path.GetFileName(path), Normalize(points), Convert.ToHexString(SHA256.HashData(bytes)), true);
    }
    private static (string path, string mode, double rotation) Landscape(string text)
    {
        // Only keys inside the [landscape] section are kept, and a key that repeats keeps its last
        // value.
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); var landscape = false;
        foreach (var rawLine in text.Split('\n'))
        {
            var line = rawLine.Trim();
            if (line.StartsWith('[')) landscape = line.Equals("[landscape]", StringComparison.OrdinalIgnoreCase);
            else if (landscape && !line.StartsWith('#') && !line.StartsWith(';'))
            {
                var equals = line.IndexOf('='); if (equals > 0) values[line[..equals].Trim()] = line[(equals + 1)..].Trim();
            }
        }
        // The list mode defaults to azDeg_altDeg and the rotation to 0 degrees; ParseText adds the
        // rotation to each azimuth after unit conversion.
        if (!values.TryGetValue("polygonal_horizon_list", out var path) || path.Length == 0) throw new InvalidDataException("landscape.ini must name polygonal_horizon_list.");
        double rotation = 0; if (values.TryGetValue("polygonal_angle_rotatez", out var rawRotation) && !Number(rawRotation, out rotation)) throw new InvalidDataException("The landscape rotation is not a finite angle.");
        return (path, values.GetValueOrDefault("polygonal_horizon_list_mode", "azDeg_altDeg"), rotation);
    }
    internal static TerrainPoint[] ParseText(string text, string? forcedMode = null, double rotation = 0)
    {
        // Full comment lines are dropped and trailing comments after whitespace are cut, so "90 5
        // # ridge" becomes "90 5".
        var rawLines = text.Split('\n').Select(x => System.Text.RegularExpressions.Regex.Split(x.Trim(), @"\s+(?:#|//)")[0]).Where(x => x.Length > 0 && !x.StartsWith('#') && !x.StartsWith(';') && !x.StartsWith("//")).ToArray();
        if (rawLines.Length == 0) throw new InvalidDataException("The horizon profile contains no data.");
        // Without a forced mode, the first mode token anywhere in the text, such as "azRad_zdRad",
        // is used.
        var explicitMode = forcedMode ?? System.Text.RegularExpressions.Regex.Match(text, @"az(?:Deg|Rad|Grad)_(?:alt|zd)(?:Deg|Rad|Grad)", System.Text.RegularExpressions.RegexOptions.IgnoreCase).Value;
        var first20 = string.Join('\n', rawLines.Take(20));
        // The delimiter is picked from the first 20 data lines, in the order semicolon, tab,
        // comma, whitespace; a comma counts only if some comma line has no whitespace, so "0, 5"
        // is split on whitespace and "0," still parses as 0.
        var delimiter = first20.Contains(';') ? ';' : first20.Contains('\t') ? '\t'
            : first20.Contains(',') && !rawLines.Take(20).Where(x => x.Contains(',')).All(x => System.Text.RegularExpressions.Regex.IsMatch(x, @"\s")) ? ',' : ' ';
        // Non-space delimiters split only where an even number of quotes follows, so delimiters
        // inside quoted cells are kept.
        string[] Split(string line) => delimiter == ' '
            ? System.Text.RegularExpressions.Regex.Split(line.Trim(), @"\s+")
            : System.Text.RegularExpressions.Regex.Split(line, System.Text.RegularExpressions.Regex.Escape(delimiter.ToString()) + "(?=(?:[^\"]*\"[^\"]*\")*[^\"]*$)");
        var azKeys = new[] { "a", "az", "azi", "azimuth", "azimut", "ahor", "bearing" }; var altKeys = new[] { "h", "alt", "altitude", "elevation", "height", "hhor", "hohe", "hoehe" };
        int azimuthColumn = 0, altitudeColumn = 1, start = 0; bool southBased = false;
        // Header cells are matched after Key normalisation; without a header in the first 30
        // lines, column 0 is azimuth, column 1 is altitude and every line is data.
        for (var i = 0; i < Math.Min(30, rawLines.Length); i++)
        {
            var cells = Split(rawLines[i]).Select(Key).ToArray();
            var azimuthIndex = Array.FindIndex(cells, k => azKeys.Contains(k)); var altitudeIndex = Array.FindIndex(cells, k => altKeys.Contains(k));
            var zenith = Array.FindIndex(cells, k => k is "zd" or "zenithdistance" or "zenitdistanz");
            if (azimuthIndex < 0 || (altitudeIndex < 0 && zenith < 0)) continue;
            // The "ahor" header, or "a" paired with "hhor", marks azimuths counted from south,
            // which later receive 180°.
            azimuthColumn = azimuthIndex; altitudeColumn = altitudeIndex >= 0 ? altitudeIndex : zenith; start = i + 1; southBased = cells[azimuthIndex] == "ahor" || (cells[azimuthIndex] == "a" && cells[altitudeColumn] == "hhor");
            explicitMode = explicitMode.Length != 0 ? explicitMode : (altitudeIndex >= 0 ? "azDeg_altDeg" : "azDeg_zdDeg"); break;
        }
        explicitMode = explicitMode.Length != 0 ? explicitMode : "azDeg_altDeg";
        var mode = explicitMode.ToLowerInvariant(); if (!new[] { "azdeg_altdeg", "azdeg_zddeg", "azrad_altrad", "azrad_zdrad", "azgrad_altgrad", "azgrad_zdgrad" }.Contains(mode)) throw new InvalidDataException("Unsupported polygonal horizon angle mode: " + explicitMode);
        // Radians use 180/π and gradians use 0.9 (400 grad = 360°); "grad" contains "rad", so it
        // is excluded from the first test.
        var factor = mode.Contains("rad") && !mode.Contains("grad") ? 180 / Math.PI : mode.Contains("grad") ? 0.9 : 1;
        var points = new List<TerrainPoint>(); int malformed = 0;
        foreach (var raw in rawLines.Skip(start))
        {
            var parts = Split(raw); if (parts.Length <= Math.Max(azimuthColumn, altitudeColumn) || !Number(parts[azimuthColumn], out var azimuth) || !Number(parts[altitudeColumn], out var value)) { malformed++; continue; }
            // Zenith distance becomes altitude after unit conversion, e.g. zd 85° gives 5°.
            azimuth *= factor; value *= factor; if (mode.Contains("_zd")) value = 90 - value;
            points.Add(new(azimuth + (southBased ? 180 : 0) + rotation, value));
        }
        // Up to max(2, count/4) bad lines are tolerated, e.g. 40 parsed points allow 10 malformed
        // lines.
        if (points.Count == 0 || malformed > Math.Max(2, points.Count / 4)) throw new InvalidDataException("Too many lines are not azimuth/altitude pairs. Example: azimuth;altitude followed by 0;5, 90;2, 180;8, 270;3.");
        return Normalize(points);
    }
    /// <summary>
    /// Matching property names at the current level are tried first, then each property is searched
    /// depth-first; a root that is an array is read as points directly.
    /// </summary>
    private static TerrainPoint[]? FindJson(JsonElement root)
    {
        if (root.ValueKind == JsonValueKind.Object)
        {
            foreach (var property in root.EnumerateObject())
            {
                var name = Key(property.Name);
                if (name is "horizon" or "horizonprofile" or "skyline" or "points")
                {
                    var contained = JsonPoints(property.Value);
                    if (contained is not null) return contained;
                }
            }
            foreach (var property in root.EnumerateObject())
            {
                var nested = FindJson(property.Value);
                if (nested is not null) return nested;
            }
        }
        return root.ValueKind == JsonValueKind.Array ? JsonPoints(root) : null;
    }
    /// <summary>
    /// Items may be [azimuth, altitude] arrays or objects with named fields; other items and
    /// unparsable values are skipped, and null means no point was found.
    /// </summary>
    private static TerrainPoint[]? JsonPoints(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Array) return null;
        var points = new List<TerrainPoint>();
        foreach (var item in root.EnumerateArray())
        {
            if (item.ValueKind == JsonValueKind.Array)
            {
                var values = item.EnumerateArray().ToArray(); if (values.Length >= 2 && Number(values[0].ToString(), out var azimuth) && Number(values[1].ToString(), out var altitude)) points.Add(new(azimuth, altitude));
            }
            else if (item.ValueKind == JsonValueKind.Object)
            {
                var data = item.EnumerateObject().ToDictionary(p => Key(p.Name), p => p.Value.ToString());
                // Key names are tried in this priority order, and the south-based names shift the
                // azimuth by 180° as in ParseText.
                var azKey = new[] { "azimuthdeg", "azimuth", "azimut", "az", "a", "ahor" }.FirstOrDefault(data.ContainsKey); var altKey = new[] { "altitudedeg", "altitude", "alt", "h", "hhor", "height" }.FirstOrDefault(data.ContainsKey);
                if (azKey is not null && altKey is not null && Number(data[azKey], out var azimuth) && Number(data[altKey], out var altitude)) points.Add(new(azimuth + (azKey == "ahor" || (azKey == "a" && altKey == "hhor") ? 180 : 0), altitude));
            }
        }
        return points.Count > 0 ? Normalize(points) : null;
    }
}
