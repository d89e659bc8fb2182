/*
 * Locates, validates, stages and launches an external Windows GUI executable, and shows
 * observation rows laid out with that program's tab stops. IsOriginal gates the other steps: Find
 * and Remember use it to pick a path and keep it in a JSON settings file. Prepare copies the
 * executable, its DLLs, data files, a rewritten environ.dat and the observation input into a fresh
 * work folder, and Launch starts the staged copy there. OriginalObservationsView pairs each row
 * with a line from the included/excluded report files of a run and owner-draws those lines.
 */
namespace FindOrbGui;

using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

internal static class OriginalGui
{
    internal static string Configuration => Path.Combine(AppPaths.Home, "settings", "original-gui.json");
    /// <summary>
    /// Accepts a path only if it is an existing .exe, is marked as a Windows GUI program in its
    /// header, has a product name that matches a fixed name once underscores and spaces are
    /// removed, and has a description that does not contain the excluded word; expected I/O,
    /// access, argument and Win32 errors yield false rather than throwing.
    /// </summary>
    internal static bool IsOriginal(string path)
    {
        try
        {
            return File.Exists(path) && Path.GetExtension(path).Equals(".exe", StringComparison.OrdinalIgnoreCase) &&
                   GuiExecutable(path) &&
                   FileVersionInfo.GetVersionInfo(path) is { } info &&
                   (info.ProductName ?? "").Replace("_", "").Replace(" ", "").Equals("FINDORB", StringComparison.OrdinalIgnoreCase) &&
                   !(info.FileDescription ?? "").Contains("OrbitWorkbench", StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or Win32Exception) { return false; }

        static bool GuiExecutable(string file)
        {
            using FileStream stream = File.OpenRead(file);
            using BinaryReader reader = new(stream);
            // Reads the PE format by hand: the file must start with the DOS header signature, and
            // the 32-bit value at 0x3C gives the offset of the PE header.
            if (reader.ReadUInt16() != 0x5A4D) return false;
            stream.Position = 0x3C;
            int offset = reader.ReadInt32();
            // The last read ends at offset + 94 (24 + 0x44 + 2 bytes), so requiring at least 100
            // bytes after the offset keeps every read inside the file.
            if (offset < 0 || offset > stream.Length - 100) return false;
            stream.Position = offset;
            if (reader.ReadUInt32() != 0x00004550) return false;
            // The optional header starts 24 bytes past the PE signature (4-byte signature plus
            // 20-byte file header), and its subsystem field sits 0x44 into it.
            stream.Position = offset + 24 + 0x44;      // PE subsystem: 2 = Windows GUI.
            return reader.ReadUInt16() == 2;
        }
    }
    internal static string? Find()
    {
        string? remembered = null;
        // A missing, unreadable or malformed settings file is logged and treated as no remembered
        // path.
        try { if (File.Exists(Configuration)) remembered = JsonSerializer.Deserialize<string>(File.ReadAllText(Configuration)); }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { AppLog.Error("ORIGINAL-GUI-CONFIG chat=my_find_orbit", ex); }
        if (remembered is not null && !IsOriginal(remembered)) remembered = null;
        // The remembered file's own folder comes first among the roots, so a sibling under one of
        // the other known names is still found if the remembered file stops qualifying.
        string?[] roots = [remembered is null ? null : Path.GetDirectoryName(remembered), @"C:\find_orbit", @"C:\find_orb",
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Find_Orb"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Find_Orb"),
            AppContext.BaseDirectory];
        // The remembered path is tried first, then every known name under every root in order;
        // duplicates are removed case-insensitively and the first candidate passing IsOriginal
        // wins, or null if none does.
        return Enumerable.Concat(new[] { remembered }, roots.Where(r => !string.IsNullOrEmpty(r))
                .SelectMany(r => new[] { "find_o64.exe", "find_o64_modified.exe", "find_orb.exe", "findorb.exe" }.Select(n => Path.Combine(r!, n))))
            .Where(p => !string.IsNullOrEmpty(p)).Distinct(StringComparer.OrdinalIgnoreCase).FirstOrDefault(p => IsOriginal(p!));
    }
    internal static void Remember(string path)
    {
        // Rejects any file that IsOriginal would refuse, so Find can later reuse what is stored
        // here.
        if (!IsOriginal(path)) throw new InvalidDataException("Choose Lee Marsh's original Windows Find_Orb GUI executable, not the console program or OrbitWorkbench.");
        Directory.CreateDirectory(Path.GetDirectoryName(Configuration)!);
        // Writing to a side file and then moving it over the settings file means a failed write
        // leaves the previous setting in place.
        string temporary = Configuration + ".new";
        File.WriteAllText(temporary, JsonSerializer.Serialize(Path.GetFullPath(path)));
        File.Move(temporary, Configuration, true);
    }
    internal static string Prepare(string executable, string input, string jpl)
    {
        if (!IsOriginal(executable)) throw new FileNotFoundException("The original Windows Find_Orb GUI is unavailable. Use Locate original Find_Orb… to select it.", executable);
        // A new GUID folder per call keeps runs from sharing or overwriting one another's staged
        // files.
        string folder = Path.Combine(AppPaths.Home, "work", "original-gui", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        string source = Path.GetDirectoryName(executable)!;
        foreach (string file in Directory.EnumerateFiles(CoreService.DataDirectory))
        {
            string name = Path.GetFileName(file), sourceFile = Path.Combine(source, name);
            // Six station reference files always come from StationDataManager; any other data file
            // prefers the same-named file beside the executable and falls back to the copy in the
            // core data directory.
            ReadOnlyInputSnapshot.Stage(name is "ObsCodes.htm" or "ObsCodesF.html" or "rovers.txt" or "details.txt" or "scopes.txt" or "progcode.txt"
                ? StationDataManager.Resource(name) : File.Exists(sourceFile) ? sourceFile : file, Path.Combine(folder, name));
        }
        ReadOnlyInputSnapshot.Stage(executable, Path.Combine(folder, Path.GetFileName(executable)));
        foreach (string library in Directory.EnumerateFiles(source, "*.dll"))
            ReadOnlyInputSnapshot.Stage(library, Path.Combine(folder, Path.GetFileName(library)));
        // Adds the three station reference files when the data directory lacked them, so the
        // staged folder has them either way.
        foreach (string reference in new[] { "ObsCodes.htm", "ObsCodesF.html", "rovers.txt" })
        {
            string resource = StationDataManager.Resource(reference);
            if (File.Exists(resource) && !File.Exists(Path.Combine(folder, reference)))
                ReadOnlyInputSnapshot.Stage(resource, Path.Combine(folder, reference));
        }
        string dat = Path.Combine(source, "environ.dat"), def = Path.Combine(source, "environ.def");
        // Starts from environ.dat beside the executable, else environ.def there, else the
        // environ.def staged from the data directory above; Latin-1 keeps each byte as one
        // character through the round trip.
        string[] environment = (File.Exists(dat) ? File.ReadAllLines(dat, Encoding.Latin1) : File.ReadAllLines(File.Exists(def) ? def : Path.Combine(folder, "environ.def"), Encoding.Latin1))
            .Where(l => !l.StartsWith("JPL_FILENAME=", StringComparison.OrdinalIgnoreCase) && !l.StartsWith("WINDOW_PLACEMENT=", StringComparison.OrdinalIgnoreCase)).ToArray();
        // Any existing JPL file and window placement lines are dropped and a single JPL_FILENAME
        // line for the given file is appended.
        File.WriteAllLines(Path.Combine(folder, "environ.dat"), environment.Append("JPL_FILENAME=" + jpl), Encoding.Latin1);
        ReadOnlyInputSnapshot.Stage(input, Path.Combine(folder, "observations.obs"));
        File.WriteAllText(Path.Combine(folder, "launch.json"), JsonSerializer.Serialize(new { ExecutablePath = executable, InputPath = Path.Combine(folder, "observations.obs"), Snapshot = DateTimeOffset.Now, Release = "my_find_orbit" }));
        return folder;
    }
    internal static Process Launch(string executable, string folder)
    {
        // Runs the staged copy when it exists so the program finds its DLLs and environ.dat in the
        // working folder; the observations file is passed as the only argument.
        string copy = Path.Combine(folder, Path.GetFileName(executable));
        return Process.Start(new ProcessStartInfo(File.Exists(copy) ? copy : executable) { WorkingDirectory = folder, UseShellExecute = false,
            ArgumentList = { Path.Combine(folder, "observations.obs") } }) ?? throw new InvalidOperationException("The original Windows Find_Orb GUI could not be started.");
    }
}

/// <summary>Read-only list that draws rows with the original Find_Orb GUI's tab stops.</summary>
internal sealed class OriginalObservationsView : ObservationList
{
    /// <summary>
    /// Tab stops in quarters of the average character width; OnDrawItem scales them to pixels for
    /// the current font.
    /// </summary>
    private static readonly int[] Stops = [0, 10, 20, 58, 65, 85, 95, 107, 140, 155, 165, 195, 225, 285];
    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)] private static extern uint TabbedTextOut(nint dc, int x, int y, string text, int length, int count, int[] stops, int origin);
    [System.Runtime.InteropServices.DllImport("gdi32.dll")] private static extern nint SelectObject(nint dc, nint item);
    [System.Runtime.InteropServices.DllImport("gdi32.dll")] private static extern bool DeleteObject(nint item);
    [System.Runtime.InteropServices.DllImport("gdi32.dll")] private static extern int SetBkMode(nint dc, int mode);
    [System.Runtime.InteropServices.DllImport("gdi32.dll")] private static extern uint SetTextColor(nint dc, uint color);
    private bool colorize;
    private readonly UiToolTip hover = new() { AutoPopDelay = 30_000 };
    /// <summary>
    /// ToString returns the report line so the list's default text for an item is that line.
    /// </summary>
    private sealed record Entry(ObservationRow Row, string Text)
    {
        public override string ToString() => Text;
    }
    private IReadOnlyDictionary<string, Color> colors = new Dictionary<string, Color>();
    internal ObservationRow[] SelectedRows => SelectedItems.Cast<Entry>().Select(e => e.Row).ToArray();
    internal string AllText => string.Join(Environment.NewLine, Items.Cast<Entry>().Select(e => e.Text));
    internal string SelectionText => string.Join(Environment.NewLine, SelectedItems.Cast<Entry>().Select(e => e.Text));
    public OriginalObservationsView()
    {
        Font = new("Courier New", 8F); DrawMode = DrawMode.OwnerDrawFixed; SelectionMode = SelectionMode.MultiExtended; HorizontalScrollbar = true; IntegralHeight = false;
        // Row height follows the font, set once now and again on every font change.
        FontChanged += (_, _) => ItemHeight = Font.Height + 2; ItemHeight = Font.Height + 2;
        KeyDown += (_, e) => { if (e.Control && e.KeyCode == Keys.A) { SelectEveryObservation(); e.SuppressKeyPress = true; } };
        // The tooltip shows the raw 80-column observation under the mouse, or nothing off the
        // rows.
        MouseMove += (_, e) => { int row = IndexFromPoint(e.Location); hover.SetToolTip(this, row < 0 ? "" : ((Entry)Items[row]).Row.Obs80); };
    }
    internal void SetRows(CalculationResult? result, IReadOnlyList<ObservationRow> rows, IReadOnlyDictionary<string, Color> palette, bool enabled)
    {
        colors = palette; colorize = enabled;
        // Selection and scroll position are captured by observation text before the items are
        // rebuilt, and restored afterwards.
        HashSet<string> selected = SelectedRows.Select(r => r.Obs80).ToHashSet(StringComparer.Ordinal);
        int top = TopIndex;
        List<string> includedLines = [], excludedLines = [];
        Dictionary<string, Queue<int>> lineIndexes = new(StringComparer.Ordinal);
        // Report lines are used only when both files exist; each must have exactly one line per
        // result row, in the same order.
        if (result is not null && File.Exists(Path.Combine(result.RunDirectory, "original-included.txt")) &&
            File.Exists(Path.Combine(result.RunDirectory, "original-excluded.txt")))
        {
            includedLines = [.. File.ReadAllLines(Path.Combine(result.RunDirectory, "original-included.txt"))];
            excludedLines = [.. File.ReadAllLines(Path.Combine(result.RunDirectory, "original-excluded.txt"))];
            if (includedLines.Count != result.Rows.Count || excludedLines.Count != result.Rows.Count)
                throw new InvalidDataException("The original Windows residual report does not contain every observation.");
            for (int i = 0; i < result.Rows.Count; i++)
            {
                string key = result.Rows[i].Obs80;
                if (!lineIndexes.TryGetValue(key, out Queue<int>? indexes)) lineIndexes[key] = indexes = [];
                indexes.Enqueue(i);
            }
        }
        List<int> selectedIndexes = [];
        BeginUpdate();
        try
        {
            Items.Clear();
            foreach (var row in rows)
            {
                // Rows with no matching result line keep the "Not calculated" text.
                string text = row.Obs80 + "    [" + UiText.T("Not calculated") + "]";
                if (lineIndexes.TryGetValue(row.Obs80, out Queue<int>? queue) && queue.Count > 0)
                {
                    int line = queue.Dequeue();
                    // The included or excluded report line is picked by the row's current Included
                    // flag, not by the report.
                    text = row.Included ? includedLines[line] : excludedLines[line];
                }
                Entry entry = new(row, text);
                int added = Items.Add(entry);
                // Selection is restored by observation text, so every duplicate of a previously
                // selected line becomes selected.
                if (selected.Contains(row.Obs80)) selectedIndexes.Add(added);
            }
            RestoreObservationIndexes(selectedIndexes);
            if (Items.Count > 0) TopIndex = Math.Clamp(top, 0, Items.Count - 1);
            // Tabs are counted as eight spaces to size the horizontal scroll range; an empty list
            // gives an extent of 1.
            HorizontalExtent = Items.Cast<Entry>().Select(e => TextRenderer.MeasureText(e.Text.Replace("\t", "        "), Font).Width).DefaultIfEmpty(1).Max();
        }
        finally { EndUpdate(); }
        Invalidate();
    }
    protected override void OnDrawItem(DrawItemEventArgs e)
    {
        if (e.Index < 0 || e.Index >= Items.Count) return;
        e.DrawBackground();
        Entry entry = (Entry)Items[e.Index];
        using Font font = new(Font, entry.Row.Included ? FontStyle.Regular : FontStyle.Strikeout);
        // Selected rows use the highlight text color; otherwise the station's palette color is
        // used when colorizing is on and the station has one, else the list's foreground color.
        Color textColor = (e.State & DrawItemState.Selected) != 0 ? SystemColors.HighlightText :
            colorize && colors.TryGetValue(entry.Row.Station, out Color color) ? color : ForeColor;
        // Average character width is the width of the 52 letters divided by 52; with an average of
        // 7 px, stop 20 becomes round(20 × 7 / 4) = 35 px.
        double average = TextRenderer.MeasureText("ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz", font, Size.Empty, TextFormatFlags.NoPadding).Width / 52.0;
        int[] scaled = [.. Stops.Select(s => (int)Math.Round(s * average / 4.0))];
        // user32 and gdi32 exist only on Windows; elsewhere each tab column is drawn managed, at
        // the first stop past the text before it, as TabbedTextOut places it.
        if (!OperatingSystem.IsWindows())
        {
            int x = 0;
            foreach (string part in entry.Text.Split('\t'))
            {
                TextRenderer.DrawText(e.Graphics, part, font, Rectangle.FromLTRB(e.Bounds.X + x, e.Bounds.Y, e.Bounds.Right, e.Bounds.Bottom), textColor, TextFormatFlags.NoPadding);
                x += TextRenderer.MeasureText(part, font, Size.Empty, TextFormatFlags.NoPadding).Width;
                // Moves to the first stop to the right of the text just drawn; past the last stop
                // the next part starts right where the text ended.
                x = scaled.Where(s => s > x).DefaultIfEmpty(x).First();
            }
            e.DrawFocusRectangle();
            return;
        }
        nint dc = e.Graphics.GetHdc();
        nint fontHandle = font.ToHfont();
        nint previous = SelectObject(dc, fontHandle);
        try
        {
            // Mode 1 is the transparent background, so the selection background already painted
            // shows through the text.
            SetBkMode(dc, 1);
            // GDI expects a COLORREF with red in the low byte, so pure red (255, 0, 0) becomes
            // 0x0000FF.
            SetTextColor(dc, (uint)textColor.R | ((uint)textColor.G << 8) | ((uint)textColor.B << 16));
            // Passing the item's left edge as the tab origin measures the stops from the start of
            // this row.
            TabbedTextOut(dc, e.Bounds.X, e.Bounds.Y, entry.Text, entry.Text.Length, scaled.Length, scaled, e.Bounds.X);
        }
        finally { SelectObject(dc, previous); DeleteObject(fontHandle); e.Graphics.ReleaseHdc(dc); }
        e.DrawFocusRectangle();
    }
}
