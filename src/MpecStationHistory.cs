namespace FindOrbGui;

/// <summary>
/// Observer details (OBS, MEA, TEL header lines, as MPECs print them under "Observer details")
/// seen in earlier imported observation headers, kept per station code in
/// data/mpec-station-history.txt. Notes that lack a remembered line get it appended.
/// </summary>
internal static class MpecStationHistory
{
    static readonly object Gate = new();
    static Dictionary<string, List<string>>? history;
    static string FilePath => Path.Combine(DataProvenance.DirectoryPath, "mpec-station-history.txt");
    const string Heading = "   Observer details from earlier observation headers:";

    /// <summary>
    /// Learns the header lines in the notes (MergeSelectedStationHeaders writes them indented as
    /// "   OBS …"), then appends to each note the remembered lines it does not contain.
    /// </summary>
    public static void Enrich(Dictionary<string, string> notes)
    {
        foreach (var entry in notes.ToArray())
        {
            Learn(entry.Key, entry.Value);
            notes[entry.Key] = entry.Value + MissingFromRun(entry.Key, entry.Value);
        }
    }

    /// <summary>The remembered lines for code that note lacks, as a suffix to the note, or "".</summary>
    public static string MissingFromRun(string code, string note)
    {
        List<string> missing;
        lock (Gate)
            missing = Load().TryGetValue(code, out var lines)
                ? lines.Where(line => note.IndexOf(line[4..], StringComparison.OrdinalIgnoreCase) < 0).ToList()
                : [];
        return missing.Count == 0 ? "" : Environment.NewLine + Heading + Environment.NewLine + string.Join(Environment.NewLine, missing.Select(line => "   " + line));
    }

    static void Learn(string code, string note)
    {
        var found = note.Replace("\r\n", "\n").Split('\n')
            .Where(line => line.StartsWith("   ") && line.Trim().Length > 4 && line.Trim()[..4] is "OBS " or "MEA " or "TEL ")
            .Select(line => line.Trim()).ToArray();
        if (found.Length == 0) return;
        lock (Gate)
        {
            var known = Load();
            if (!known.TryGetValue(code, out var lines)) known[code] = lines = [];
            var added = found.Where(line => !lines.Contains(line, StringComparer.OrdinalIgnoreCase)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            if (added.Length == 0) return;
            lines.AddRange(added);
            try
            {
                Directory.CreateDirectory(DataProvenance.DirectoryPath);
                File.AppendAllLines(FilePath, added.Select(line => code + "\t" + line));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { AppLog.Error("MPEC-STATIONS", ex); }
        }
    }

    /// <summary>Reads the history file once; each line is "code&lt;TAB&gt;header line".</summary>
    static Dictionary<string, List<string>> Load()
    {
        if (history is not null) return history;
        history = new(StringComparer.OrdinalIgnoreCase);
        try
        {
            if (File.Exists(FilePath))
                foreach (var line in File.ReadLines(FilePath))
                {
                    int tab = line.IndexOf('\t');
                    if (tab <= 0 || line.Length - tab - 1 <= 4) continue;
                    if (!history.TryGetValue(line[..tab], out var lines)) history[line[..tab]] = lines = [];
                    lines.Add(line[(tab + 1)..]);
                }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { AppLog.Error("MPEC-STATIONS", ex); }
        return history;
    }
}
