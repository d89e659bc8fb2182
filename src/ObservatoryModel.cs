/*
 * Gathers per-station note text, draws a caller-supplied scene in mono, side-by-side or anaglyph
 * stereo, and writes tables to six file formats. ReadRunNotes splits the "Station data:" part of a
 * residual text into blocks keyed case-insensitively by station code; CompleteMissingTelescopes
 * and Enrich then append catalogue lines, read through StationDataManager.Resource, to those
 * blocks. StereoDiagram calls the scene delegate once per eye with a horizontal eye offset, and
 * for anaglyph modes merges two off-screen bitmaps pixel by pixel. TableExporter turns
 * ObservationRow records or generic cell rows into CSV, tab text, JSON, XML, ODS or an Excel XML
 * workbook.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace FindOrbGui;

internal sealed record TerrainPoint(double Azimuth, double Altitude);

internal static class StationDetails
{
    /// <summary>
    /// True when the note already has a "   Telescope" line or an aperture written as a whole word
    /// such as "0.61-m" or "1.2 m"; "35cm" does not match.
    /// </summary>
    public static bool HasTelescope(string note) =>
        note.Contains("   Telescope", StringComparison.OrdinalIgnoreCase)
        || System.Text.RegularExpressions.Regex.IsMatch(note, @"\b\d+(?:\.\d+)?\s*[- ]m\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

    // find_orb's station_info table may omit a telescope line (observers simply did
    // not report one to the MPC).  When it does, the find_orb distribution's
    // details.txt (with scopes.txt as an older-download fallback) records the
    // conventional telescope per code, so apply that instead and label it as a
    // fallback rather than presenting it as station-info output.
    public static void CompleteMissingTelescopes(Dictionary<string, string> notes)
    {
        // Builds a separate map holding only a "(code)" placeholder per station without a
        // telescope, so Enrich scans just those codes and its output can be filtered before
        // anything touches the real notes.
        var missing = notes
            .Where(entry => !HasTelescope(entry.Value))
            .ToDictionary(entry => entry.Key, entry => $"({entry.Key})", StringComparer.OrdinalIgnoreCase);
        // With every station covered, the catalogue files are never opened.
        if (missing.Count == 0)
            return;

        Enrich(missing);
        foreach (var entry in missing)
        {
            // Enrich writes every TEL entry as a line starting "   Telescope", so this keeps those
            // and drops the placeholder, headings and all other catalogue labels.
            var telescopes = entry.Value.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
                .Where(line => line.StartsWith("   Telescope")).ToArray();
            if (telescopes.Length == 0)
                continue;
            // The key always exists because the missing map was built from these notes.
            notes[entry.Key] += Environment.NewLine +
                "   Bill Gray catalogue fallback (details.txt, then scopes.txt):" + Environment.NewLine +
                string.Join(Environment.NewLine, telescopes);
        }
    }

    // The station catalogue files supply the conventional, arc-agnostic
    // defaults.  find_orb's own station_info table is authoritative where it
    // exists; the catalogue adds simple telescope apertures that stations
    // commonly omit and labels every such value as a default.
    public static void Enrich(Dictionary<string, string> notes)
    {
        // Shared across the file loop, so a telescope found in details.txt suppresses scopes.txt
        // for that station; this depends on details.txt being read first in the array below.
        var hasConventionalTelescope = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in new[] { "details.txt", "scopes.txt", "progcode.txt" })
        {
            // A catalogue file that is absent is skipped without error.
            var path = StationDataManager.Resource(file);
            if (!File.Exists(path))
                continue;

            string? current = null;
            var program = "";
            var valid = "";
            // Collected per file, so each file's lines end up under their own heading after the
            // file is read.
            var defaults = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (var line in File.ReadLines(path))
            {
                // A line with a leading space before COD closes the current block; everything
                // after it is ignored until the next "COD " line.
                if (line.StartsWith(" COD "))
                {
                    current = null;
                    continue;
                }
                if (line.StartsWith("COD "))
                {
                    // The first token is the code and any remaining tokens form the program text,
                    // so "COD ABC 12" gives code "ABC" and "program 12".
                    var parts = line[4..].Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    // Codes not present in notes leave current null, which makes the loop skip the
                    // whole block.
                    current = parts.Length != 0 && notes.ContainsKey(parts[0]) ? parts[0] : null;
                    program = parts.Length > 1 ? "program " + string.Join(" ", parts.Skip(1)) : "";
                    valid = "";
                    continue;
                }
                if (current is null)
                    continue;
                if (line.StartsWith("COM Valid", StringComparison.OrdinalIgnoreCase))
                {
                    // Drops the nine characters of "COM Valid" and any colon or spaces after them,
                    // so "COM Valid: x" yields "x"; it applies only to tag lines that follow it in
                    // the same block.
                    valid = line[9..].TrimStart(':', ' ');
                    continue;
                }
                // A tag line needs its four-character tag plus at least one character of content.
                if (line.Length < 5)
                    continue;

                // Only these four tags are kept; any other line in the block is ignored.
                var label = line[..4] switch
                {
                    "OBS " => "Observers",
                    "MEA " => "Measurers",
                    "TEL " => "Telescope",
                    "CON " => "Contact",
                    _ => null
                };

                // scopes.txt is only a fallback: once details.txt has a telescope
                // for a station, the older file adds nothing for that station.
                if (label is null || (file == "scopes.txt" && hasConventionalTelescope.Contains(current)))
                    continue;
                // Only a details.txt telescope marks the station; a scopes.txt telescope never
                // blocks anything.
                if (file == "details.txt" && label == "Telescope")
                    hasConventionalTelescope.Add(current);

                // Joins the non-empty program and validity parts, so a TEL line "0.5-m f/3" with
                // program "program 12" and valid "x" becomes "   Telescope (program 12; valid x):
                // 0.5-m f/3".
                var context = string.Join("; ", new[] { program, valid.Length == 0 ? "" : "valid " + valid }
                    .Where(value => value.Length > 0));
                var value = $"   {label}{(context.Length == 0 ? "" : $" ({context})")}: {line[4..].Trim()}";
                if (!defaults.TryGetValue(current, out var stationDefaults))
                    defaults[current] = stationDefaults = [];
                // An identical line repeated within one file for a station is added once.
                if (!stationDefaults.Contains(value))
                    stationDefaults.Add(value);
            }

            foreach (var entry in defaults)
                notes[entry.Key] += Environment.NewLine +
                    $"   Catalogue defaults — {file}:" + Environment.NewLine +
                    string.Join(Environment.NewLine, entry.Value);
        }
    }

    /// <summary>
    /// Returns an empty map when the text has no "Station data:" marker; each block runs from a
    /// "(code)" line with a three- or four-character code to the next one or the end, and a
    /// repeated code keeps its later block.
    /// </summary>
    public static IReadOnlyDictionary<string, string> ReadRunNotes(string residualText)
    {
        var notes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var start = residualText.IndexOf("Station data:", StringComparison.OrdinalIgnoreCase);
        if (start < 0)
            return notes;
        // Converting CRLF to LF keeps carriage returns out of the stored blocks.
        var section = residualText[start..].Replace("\r\n", "\n");
        var headers = System.Text.RegularExpressions.Regex.Matches(
            section, @"^\((?<code>[^)\r\n]{3,4})\)", System.Text.RegularExpressions.RegexOptions.Multiline);
        for (var i = 0; i < headers.Count; i++)
        {
            var end = i + 1 < headers.Count ? headers[i + 1].Index : section.Length;
            notes[headers[i].Groups["code"].Value] = section[headers[i].Index..end].Trim();
        }
        return notes;
    }
}

internal static class StereoDiagram
{
    /// <summary>
    /// The offset passed to the scene for each eye; negative for the left anaglyph buffer and
    /// positive for the right.
    /// </summary>
    internal const double EyeSeparation = .04;

    /// <summary>
    /// Mode matching here and in Draw uses exact, case-sensitive strings.
    /// </summary>
    internal static readonly string[] Modes = ["Mono", "LR", "RL", "Red/Green", "Red/Cyan"];

    internal static bool IsMode(string value) => Modes.Contains(value);

    /// <summary>
    /// Throws for an unknown mode and draws nothing when either side of bounds is under two pixels;
    /// Mono calls the scene once with eye 0.
    /// </summary>
    internal static void Draw(Graphics graphics, RectangleF bounds, string mode,
        Action<Graphics, RectangleF, double> scene)
    {
        if (!IsMode(mode))
            throw new ArgumentOutOfRangeException(nameof(mode));
        if (bounds.Width < 2 || bounds.Height < 2)
            return;
        if (mode == "Mono")
        {
            scene(graphics, bounds, 0);
            return;
        }

        if (mode is "LR" or "RL")
        {
            // Each half gets the floored width and the right half is aligned to the right edge, so
            // a width of 101 gives two 50-pixel halves with one pixel between them where the
            // divider falls.
            var width = MathF.Floor(bounds.Width / 2);
            var left = new RectangleF(bounds.Left, bounds.Top, width, bounds.Height);
            var right = new RectangleF(bounds.Right - width, bounds.Top, width, bounds.Height);
            // LR gives the left half the negative offset and the right half the positive one; RL
            // swaps them.
            var eye = mode == "LR" ? -EyeSeparation : EyeSeparation;
            PaintEye(graphics, left, eye, scene);
            PaintEye(graphics, right, -eye, scene);
            // Drawn after both halves and outside their clips, so the divider is not covered by
            // either scene.
            using var divider = new Pen(Color.LightGray);
            graphics.DrawLine(divider, bounds.Left + bounds.Width / 2, bounds.Top, bounds.Left + bounds.Width / 2, bounds.Bottom);
            return;
        }

        // Rounding up makes the buffers cover the whole of fractional bounds; Combine writes the
        // merged image into leftBuffer, which is then scaled into bounds.
        var size = new Size((int)Math.Ceiling(bounds.Width), (int)Math.Ceiling(bounds.Height));
        using var leftBuffer = new Bitmap(size.Width, size.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using var rightBuffer = new Bitmap(size.Width, size.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        RenderBuffer(leftBuffer, bounds, -EyeSeparation, scene);
        RenderBuffer(rightBuffer, bounds, EyeSeparation, scene);
        Combine(leftBuffer, rightBuffer, mode);
        graphics.DrawImage(leftBuffer, bounds);
    }

    /// <summary>
    /// Saving and restoring the graphics state keeps the clip, and any transform the scene sets,
    /// from leaking into the other eye or back to the caller; the clip intersects any clip already
    /// in place.
    /// </summary>
    private static void PaintEye(Graphics graphics, RectangleF bounds, double eye,
        Action<Graphics, RectangleF, double> scene)
    {
        var state = graphics.Save();
        try
        {
            graphics.SetClip(bounds, System.Drawing.Drawing2D.CombineMode.Intersect);
            scene(graphics, bounds, eye);
        }
        finally
        {
            graphics.Restore(state);
        }
    }

    /// <summary>
    /// The white background gives empty pixels a luminance of 255, and the translation maps the
    /// top-left of bounds to pixel (0,0), so the scene draws with the same coordinates it would use
    /// on screen.
    /// </summary>
    private static void RenderBuffer(Bitmap bitmap, RectangleF bounds, double eye,
        Action<Graphics, RectangleF, double> scene)
    {
        using var graphics = Graphics.FromImage(bitmap);
        graphics.Clear(Color.White);
        graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        graphics.TranslateTransform(-bounds.Left, -bounds.Top);
        PaintEye(graphics, bounds, eye, scene);
    }

    /// <summary>
    /// Same rule as Combine, for a single pair of colours: red carries the left luminance, green
    /// the right, and blue the right (Red/Cyan) or the darker of the two (Red/Green). A white left
    /// and black right gives (255,0,0) in both modes; a black left and white right gives
    /// (0,255,255) for Red/Cyan and (0,255,0) for Red/Green.
    /// </summary>
    internal static Color Anaglyph(Color left, Color right, string mode)
    {
        if (mode is not ("Red/Green" or "Red/Cyan"))
            throw new ArgumentOutOfRangeException(nameof(mode));
        var leftValue = Luminance(left.R, left.G, left.B);
        var rightValue = Luminance(right.R, right.G, right.B);
        return Color.FromArgb(leftValue, rightValue,
            mode == "Red/Cyan" ? rightValue : Math.Min(leftValue, rightValue));
    }

    /// <summary>
    /// The weights add up to 256, so the shift divides by 256 and the +128 rounds; white gives
    /// (65280+128)&gt;&gt;8 = 255 and black gives 0, so results always fit in a byte.
    /// </summary>
    private static int Luminance(int red, int green, int blue) =>
        (77 * red + 150 * green + 29 * blue + 128) >> 8;

    /// <summary>
    /// Overwrites the left bitmap in place with the anaglyph and only reads the right one; both are
    /// locked as 32bpp ARGB, and each buffer's own stride is used for addressing.
    /// </summary>
    private static void Combine(Bitmap left, Bitmap right, string mode)
    {
        var bounds = new Rectangle(0, 0, left.Width, left.Height);
        var leftData = left.LockBits(bounds, System.Drawing.Imaging.ImageLockMode.ReadWrite,
            System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        try
        {
            var rightData = right.LockBits(bounds, System.Drawing.Imaging.ImageLockMode.ReadOnly,
                System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            try
            {
                var leftColours = new byte[leftData.Stride * left.Height];
                var rightColours = new byte[rightData.Stride * right.Height];
                System.Runtime.InteropServices.Marshal.Copy(leftData.Scan0, leftColours, 0, leftColours.Length);
                System.Runtime.InteropServices.Marshal.Copy(rightData.Scan0, rightColours, 0, rightColours.Length);
                for (var y = 0; y < left.Height; y++)
                    for (var x = 0; x < left.Width; x++)
                    {
                        // Memory order in this format is blue, green, red, alpha, so offset+2 is
                        // red and offset is blue.
                        var leftOffset = y * leftData.Stride + x * 4;
                        var rightOffset = y * rightData.Stride + x * 4;
                        var leftValue = Luminance(leftColours[leftOffset + 2], leftColours[leftOffset + 1], leftColours[leftOffset]);
                        var rightValue = Luminance(rightColours[rightOffset + 2], rightColours[rightOffset + 1], rightColours[rightOffset]);
                        leftColours[leftOffset] = (byte)(mode == "Red/Cyan" ? rightValue : Math.Min(leftValue, rightValue));
                        leftColours[leftOffset + 1] = (byte)rightValue;
                        leftColours[leftOffset + 2] = (byte)leftValue;
                        // Alpha is forced opaque so the merged image hides whatever lies beneath
                        // bounds.
                        leftColours[leftOffset + 3] = 255;
                    }
                System.Runtime.InteropServices.Marshal.Copy(leftColours, 0, leftData.Scan0, leftColours.Length);
            }
            finally
            {
                right.UnlockBits(rightData);
            }
        }
        finally
        {
            left.UnlockBits(leftData);
        }
    }
}

internal static class TableExporter
{
    /// <summary>
    /// Column names are matched by position to the eleven entries from Values; Export's XML case
    /// also uses them as element names, so they must remain valid XML names.
    /// </summary>
    private static readonly string[] Headers = [
        "OBS80", "Aktiv", "RA_Residuum_Bogensekunden", "Dec_Residuum_Bogensekunden", "Gesamtresiduum_Bogensekunden",
        "Delta_t_RA_Sekunden", "Delta_t_Dec_Sekunden", "Delta_t_Gesamt_Sekunden", "Positionswinkel_Grad", "Station", "Datum"];

    private static object[] Values(ObservationRow row) =>
    [row.Obs80, row.Included, row.Ra, row.Dec, row.Total, row.DeltaTimeRa,
        row.DeltaTimeDec, row.DeltaTimeTotal, row.PositionAngle, row.Station, row.Date];

    /// <summary>
    /// Doubles use round-trip "G17" with the invariant culture, so 0.1 is written as
    /// "0.10000000000000001" with a period; booleans become "1"/"0", null becomes an empty string,
    /// and any other value uses its own ToString.
    /// </summary>
    private static string Text(object? value) => value switch
    {
        double number => number.ToString("G17", CultureInfo.InvariantCulture),
        bool flag => flag ? "1" : "0",
        _ => value?.ToString() ?? ""
    };

    /// <summary>
    /// The format must be one of the exact uppercase names below, otherwise it throws. CSV quotes
    /// every field, separates with semicolons and writes a UTF-8 BOM; TXT uses tabs without
    /// quoting; JSON serializes the rows with their property names rather than Headers.
    /// </summary>
    public static void Export(string path, string format, IReadOnlyList<ObservationRow> rows)
    {
        switch (format)
        {
            case "CSV":
                var csv = new StringBuilder();
                csv.AppendLine(string.Join(';', Headers.Select(Quote)));
                foreach (var row in rows)
                    csv.AppendLine(string.Join(';', Values(row).Select(value => Quote(Text(value)))));
                File.WriteAllText(path, csv.ToString(), new UTF8Encoding(true));
                break;
            case "TXT":
                var text = new StringBuilder();
                text.AppendLine(string.Join('\t', Headers));
                foreach (var row in rows)
                    text.AppendLine(string.Join('\t', Values(row).Select(Text)));
                File.WriteAllText(path, text.ToString(), new UTF8Encoding(true));
                break;
            case "JSON":
                File.WriteAllText(path, JsonSerializer.Serialize(rows, new JsonSerializerOptions { WriteIndented = true }),
                    new UTF8Encoding(false));
                break;
            case "XML":
                var xml = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<observations>\n");
                foreach (var row in rows)
                {
                    xml.AppendLine("  <observation>");
                    var values = Values(row);
                    for (var index = 0; index < Headers.Length; index++)
                        xml.Append("    <").Append(Headers[index]).Append('>').Append(System.Security.SecurityElement.Escape(Text(values[index])))
                            .Append("</").Append(Headers[index]).AppendLine(">");
                    xml.AppendLine("  </observation>");
                }
                xml.AppendLine("</observations>");
                File.WriteAllText(path, xml.ToString(), new UTF8Encoding(false));
                break;
            case "ODS":
                WriteOds(path, Headers, rows.Select(Values));
                break;
            case "XLS":
                WriteSpreadsheetXml(path, Headers, rows.Select(Values));
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(format));
        }
    }

    /// <summary>
    /// Every row is checked against the header count before any file is written. Unlike Export,
    /// JSON keeps raw cell values keyed by header, so duplicate header names make ToDictionary
    /// throw, and XML stores the header in a column attribute, so headers need not be valid element
    /// names. CSV and TXT here end without a trailing newline.
    /// </summary>
    internal static void ExportCells(string path, string format, IReadOnlyList<string> headers, IReadOnlyList<object[]> rows)
    {
        if (rows.Any(row => row.Length != headers.Count))
            throw new InvalidDataException("Export rows do not match their column headers.");

        switch (format)
        {
            case "CSV":
                File.WriteAllText(path, string.Join(';', headers.Select(Quote)) + Environment.NewLine +
                    string.Join(Environment.NewLine, rows.Select(row => string.Join(';', row.Select(value => Quote(Text(value)))))), new UTF8Encoding(true));
                break;
            case "TXT":
                File.WriteAllText(path, string.Join('\t', headers) + Environment.NewLine +
                    string.Join(Environment.NewLine, rows.Select(row => string.Join('\t', row.Select(Text)))), new UTF8Encoding(true));
                break;
            case "JSON":
                File.WriteAllText(path, JsonSerializer.Serialize(
                    rows.Select(row => headers.Select((h, i) => (h, i)).ToDictionary(x => x.h, x => (object?)row[x.i])),
                    new JsonSerializerOptions { WriteIndented = true }), new UTF8Encoding(false));
                break;
            case "XML":
                var xml = new System.Xml.Linq.XDocument(
                    new System.Xml.Linq.XElement("table", rows.Select(row =>
                        new System.Xml.Linq.XElement("row", headers.Select((h, i) =>
                            new System.Xml.Linq.XElement("cell", new System.Xml.Linq.XAttribute("column", h), Text(row[i])))))));
                xml.Save(path);
                break;
            case "ODS":
                WriteOds(path, headers, rows);
                break;
            case "XLS":
                WriteSpreadsheetXml(path, headers, rows);
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(format));
        }
    }

    /// <summary>
    /// Embedded quotes are doubled, so a"b becomes "a""b".
    /// </summary>
    private static string Quote(string value) => "\"" + value.Replace("\"", "\"\"") + "\"";

    /// <summary>
    /// The header row passes through the same AddRow, so header names are typed as String cells.
    /// </summary>
    private static void WriteSpreadsheetXml(string path, IReadOnlyList<string> headers, IEnumerable<object[]> rows)
    {
        var xml = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n");
        xml.AppendLine("<?mso-application progid=\"Excel.Sheet\"?>");
        xml.AppendLine("<Workbook xmlns=\"urn:schemas-microsoft-com:office:spreadsheet\" xmlns:ss=\"urn:schemas-microsoft-com:office:spreadsheet\"><Worksheet ss:Name=\"Residuen\"><Table>");
        void AddRow(IEnumerable<object?> values)
        {
            xml.Append("<Row>");
            foreach (var value in values)
            {
                // Only finite double and int values are typed as Number. Booleans arrive here as the text
                // "1"/"0" and are marked String.
                var type = value is int || value is double number && double.IsFinite(number) ? "Number" : "String";
                xml.Append("<Cell><Data ss:Type=\"").Append(type).Append("\">")
                    .Append(System.Security.SecurityElement.Escape(Text(value))).Append("</Data></Cell>");
            }
            xml.AppendLine("</Row>");
        }
        AddRow(headers);
        foreach (var row in rows)
            AddRow(row);
        xml.AppendLine("</Table></Worksheet></Workbook>");
        File.WriteAllText(path, xml.ToString(), new UTF8Encoding(false));
    }

    /// <summary>
    /// The mimetype entry is written first and uncompressed, as ODF packages require. Each writer
    /// is disposed before the next entry is created, because a ZipArchive in Create mode allows
    /// only one open entry stream at a time.
    /// </summary>
    private static void WriteOds(string path, IReadOnlyList<string> headers, IEnumerable<object[]> rows)
    {
        using var stream = File.Create(path);
        using var archive = new System.IO.Compression.ZipArchive(stream, System.IO.Compression.ZipArchiveMode.Create);
        using (var mime = new StreamWriter(archive.CreateEntry("mimetype", System.IO.Compression.CompressionLevel.NoCompression).Open(), new UTF8Encoding(false)))
            mime.Write("application/vnd.oasis.opendocument.spreadsheet");
        var content = archive.CreateEntry("content.xml", System.IO.Compression.CompressionLevel.Optimal);
        using (var writer = new StreamWriter(content.Open(), new UTF8Encoding(false)))
        {
            writer.Write("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
            writer.Write("<office:document-content xmlns:office=\"urn:oasis:names:tc:opendocument:xmlns:office:1.0\" xmlns:table=\"urn:oasis:names:tc:opendocument:xmlns:table:1.0\" xmlns:text=\"urn:oasis:names:tc:opendocument:xmlns:text:1.0\" office:version=\"1.2\"><office:body><office:spreadsheet><table:table table:name=\"Residuen\">");
            void AddRow(IEnumerable<object?> values)
            {
                writer.Write("<table:table-row>");
                foreach (var value in values)
                {
                    // Only finite doubles become float cells, written in invariant G17 form both
                    // as value and as shown text; ints, booleans and all other values are stored
                    // as escaped strings, unlike the Excel writer, which types ints as Number.
                    if (value is double number && double.IsFinite(number))
                        writer.Write($"<table:table-cell office:value-type=\"float\" office:value=\"{Text(number)}\"><text:p>{Text(number)}</text:p></table:table-cell>");
                    else
                        writer.Write("<table:table-cell office:value-type=\"string\"><text:p>" + System.Security.SecurityElement.Escape(Text(value)) + "</text:p></table:table-cell>");
                }
                writer.Write("</table:table-row>");
            }
            AddRow(headers);
            foreach (var row in rows)
                AddRow(row);
            writer.Write("</table:table></office:spreadsheet></office:body></office:document-content>");
        }
        // The manifest lists only the package root and content.xml, matching the entries written
        // above.
        using (var manifest = new StreamWriter(archive.CreateEntry("META-INF/manifest.xml", System.IO.Compression.CompressionLevel.Optimal).Open(), new UTF8Encoding(false)))
            manifest.Write("<?xml version=\"1.0\" encoding=\"UTF-8\"?><manifest:manifest xmlns:manifest=\"urn:oasis:names:tc:opendocument:xmlns:manifest:1.0\" manifest:version=\"1.2\"><manifest:file-entry manifest:full-path=\"/\" manifest:media-type=\"application/vnd.oasis.opendocument.spreadsheet\"/><manifest:file-entry manifest:full-path=\"content.xml\" manifest:media-type=\"text/xml\"/></manifest:manifest>");
    }
}
