/*
 * Fits the sample observation file through CoreService and checks what the output jobs make of the
 * result: the pseudo-MPEC text, the residual table written in six formats and read back with
 * matching readers, the first context-menu items on the elements pane and scatter view, and the
 * printed pseudo-MPEC. The window tests show MainForm, set its private currentResult field by
 * reflection and click its menus. Small shell scripts placed first on PATH receive what those menu
 * items hand to notepad and mspaint. Printing is driven by a timer that answers each modal dialog
 * and pages the document onto a libgdiplus PostScript surface, whose page bounding boxes are then
 * checked against the margins.
 */
using System.Diagnostics;
using System.Drawing.Printing;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Xml.Linq;
using FindOrbGui;
using Xunit;

namespace Tests;

/// <summary>
/// The output jobs on a fit of the sample object: the pseudo-MPEC and its printing, the
/// residual table export and "Open in editor" on the panes and views.
/// </summary>
[Collection("Window")]
public class OutputJobTests
{
    static readonly string Observations = Path.Combine(AppContext.BaseDirectory, "data", "K24T01X.obs");

    /// <summary>
    /// Each test runs its own fit with the options from CoreTests, so no result is shared between
    /// tests.
    /// </summary>
    static Task<CalculationResult> Fit() => CoreService.CalculateAsync(Observations, CoreTests.Options());

    [Fact]
    public async Task Pseudo_mpec_lists_the_observations_in_time_order_the_station_notes_and_the_elements()
    {
        var result = await Fit();
        string text = PseudoMpec.Build(result, new Dictionary<string, string> { ["568"] = "(568) Maunakea" });
        var lines = text.Replace("\r\n", "\n").Split('\n');
        // IndexOf gives -1 if the heading is missing, so first becomes 0 and the comparison below
        // fails instead of throwing.
        int first = Array.IndexOf(lines, "Observations:") + 1;
        // The listing ends at the first line that is not exactly 80 characters, the width of one
        // OBS80 record.
        var listed = lines.Skip(first).TakeWhile(line => line.Length == 80).ToArray();
        // Characters 15 to 31 of an OBS80 line hold the observation date, so an ordinal sort on
        // them gives time order; the pseudo-MPEC must list the same lines in that order.
        Assert.Equal(result.Rows.Select(row => row.Obs80).OrderBy(line => line.Substring(15, 17), StringComparer.Ordinal), listed);
        Assert.Contains("568 Maunakea", lines);
        Assert.Contains(result.ClassicElements.Replace("\r\n", "\n").Split('\n').First(line => line.StartsWith("Epoch")), lines);
        Assert.Contains("Residuals in seconds of arc:", lines);
    }

    [Fact]
    public async Task Residual_table_exports_read_back_in_all_six_formats()
    {
        var rows = (await Fit()).Rows;
        string folder = Directory.CreateDirectory(Path.Combine(AppPaths.Home, "exports")).FullName;
        string Export(string format)
        {
            string path = Path.Combine(folder, "residuals." + format.ToLowerInvariant());
            TableExporter.Export(path, format, rows);
            return path;
        }
        XNamespace ss = "urn:schemas-microsoft-com:office:spreadsheet", table = "urn:oasis:names:tc:opendocument:xmlns:table:1.0";

        var csv = File.ReadAllLines(Export("CSV"));
        // CSV fields are quoted and separated by semicolons; only the first two header cells are
        // compared.
        Assert.Equal("\"OBS80\";\"Aktiv\"", string.Join(";", csv[0].Split(';').Take(2)));
        Assert.Equal("\"" + rows[0].Obs80 + "\"", csv[1].Split(';')[0]);
        Assert.Equal(rows[1].Station, File.ReadAllLines(Export("TXT"))[2].Split('\t')[9]);
        using (var json = JsonDocument.Parse(File.ReadAllText(Export("JSON"))))
            Assert.Equal(rows[2].Ra, json.RootElement[2].GetProperty("Ra").GetDouble());
        Assert.Equal(rows.Count, XDocument.Load(Export("XML")).Root!.Elements("observation").Count());
        using (var ods = new ZipArchive(File.OpenRead(Export("ODS"))))
        {
            // An OpenDocument package must store the mimetype entry first, so its position is
            // checked, not only its presence.
            Assert.Equal("mimetype", ods.Entries[0].FullName);
            using var content = ods.GetEntry("content.xml")!.Open();
            // ElementAt(1) skips the header row; the first cell must hold the OBS80 text and the
            // third must be typed as a float.
            var cells = XDocument.Load(content).Descendants(table + "table-row").ElementAt(1).Elements(table + "table-cell").ToArray();
            Assert.Equal(rows[0].Obs80, cells[0].Value);
            Assert.Equal("float", (string?)cells[2].Attribute(XName.Get("value-type", "urn:oasis:names:tc:opendocument:xmlns:office:1.0")));
        }
        var sheet = XDocument.Load(Export("XLS")).Descendants(ss + "Row").ToArray();
        // n residual rows plus one header row give n + 1 Row elements.
        Assert.Equal(rows.Count + 1, sheet.Length);
        // The third cell of the first data row must carry the Number type, so the value is read as
        // numeric.
        Assert.Equal("Number", (string?)sheet[1].Elements(ss + "Cell").ElementAt(2).Element(ss + "Data")!.Attribute(ss + "Type"));
    }

    [Fact]
    public async Task Open_in_editor_hands_the_elements_text_to_notepad_and_the_scatter_image_to_mspaint()
    {
        var result = await Fit();
        // notepad.exe and mspaint.exe are found on PATH; these copy the file they are handed.
        string programs = Directory.CreateDirectory(Path.Combine(AppPaths.Home, "programs")).FullName;
        foreach (string name in new[] { "notepad.exe", "mspaint.exe" })
            File.WriteAllText(Path.Combine(programs, name), "#!/bin/sh\ncp \"$1\" \"$0.got\"\n");
        // chmod makes both scripts executable; without it they could not be started as programs.
        Process.Start("chmod", $"+x {programs}/notepad.exe {programs}/mspaint.exe")!.WaitForExit();
        // The folder goes first on PATH, with a colon separator, so these scripts are found before
        // any other program of the same name.
        Environment.SetEnvironmentVariable("PATH", programs + ":" + Environment.GetEnvironmentVariable("PATH"));

        string elementsText = "";
        OnWindowThread(() =>
        {
            var form = new MainForm(null);
            form.Show();
            Pump(() => false, 1);
            // With currentResult set by reflection, DisplayResult is invoked with false as its
            // second argument to fill the panes from this fit, which the menu items then read.
            Field(form, "currentResult").SetValue(form, result);
            typeof(MainForm).GetMethod("DisplayResult", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(form, [result, false]);
            var elements = (RichTextBox)Field(form, "elements").GetValue(form)!;
            elementsText = result.ClassicElements;
            elements.ContextMenuStrip!.Items[0].PerformClick();
            ((Control)Field(form, "scatterView").GetValue(form)!).ContextMenuStrip!.Items[0].PerformClick();
            // Waits up to 20 seconds for both copies; a missing copy fails in the reads after the
            // window closes.
            Pump(() => File.Exists(Path.Combine(programs, "notepad.exe.got")) && File.Exists(Path.Combine(programs, "mspaint.exe.got")), 20);
            form.Close();
        });
        Assert.Equal(elementsText.Replace("\r\n", "\n").TrimEnd(), File.ReadAllText(Path.Combine(programs, "notepad.exe.got")).Replace("\r\n", "\n").TrimEnd());
        using var image = new Bitmap(Path.Combine(programs, "mspaint.exe.got"));
        // Loading the copy as a Bitmap shows it is an image; more than 100 pixels each way rules
        // out an empty or tiny one.
        Assert.True(image.Width > 100 && image.Height > 100);
    }

    [Fact]
    public async Task Printed_pseudo_mpec_keeps_every_line_inside_the_page_margins()
    {
        var result = await Fit();
        // The GUID keeps one run from reading the PostScript file of an earlier run.
        string file = Path.Combine(AppPaths.Home, $"pseudo-mpec-{Guid.NewGuid():N}.ps");
        Exception? failure = null;
        Ui.Run(() =>
        {
            using var form = new MainForm(null);
            form.Show();
            Pump(() => false, 1);
            Field(form, "currentResult").SetValue(form, result);
            bool pressed = false;
            // The timer ticks every 100 ms on the window thread, also while the modal dialogs
            // below run their own message loops, so it can answer them.
            using var answer = new System.Windows.Forms.Timer { Interval = 100, Enabled = true };
            answer.Tick += (_, _) =>
            {
                // Only the last visible modal form is handled per tick; with none open, the tick
                // does nothing.
                if (Application.OpenForms.Cast<Form>().LastOrDefault(open => open.Modal && open.Visible) is not { } dialog) return;
                // The print dialog is recognised by its private owner field holding a PrintDialog.
                // The document is printed to the file here, and any error is kept for the test
                // thread instead of being thrown inside the tick.
                if (dialog.GetType().GetField("owner", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(dialog) is PrintDialog print)
                {
                    try { PrintOnPostScript(print.Document, file); } catch (Exception error) { failure = error; }
                    dialog.Close();
                }
                else if (!pressed)
                {
                    // pressed lets Print be clicked once, on the dialog opened by the Pseudo-MPEC
                    // button; after that, any modal without a Print button is closed.
                    pressed = true;
                    // Print opens the print dialog, which this timer answers once this tick is over.
                    dialog.BeginInvoke(new Action(() => { Buttons(dialog).First(b => b.Text == "Print").PerformClick(); dialog.Close(); }));
                }
                else if (!Buttons(dialog).Any(b => b.Text == "Print")) dialog.Close();
            };
            Buttons(form).First(b => b.Text == "Pseudo-MPEC").PerformClick();
        });
        // A failure caught inside the tick is rethrown after Ui.Run, with the original error
        // inside it.
        if (failure is not null) throw new InvalidOperationException("Printing failed.", failure);
        // Each page's ink, in points from the lower left of the 841 × 595 page, lies within its one-inch margins.
        var boxes = Regex.Matches(File.ReadAllText(file), @"%%PageBoundingBox: (\d+) (\d+) (\d+) (\d+)").Cast<Match>()
            .Select(m => m.Groups.Cast<Group>().Skip(1).Select(g => int.Parse(g.Value)).ToArray()).ToArray();
        // More than one bounding box shows that the paging loop produced several pages.
        Assert.True(boxes.Length > 1);
        // 71 points is one inch (72 points) less one point of slack, so each box must lie within
        // 71..770 across and 71..524 up.
        Assert.All(boxes, box => Assert.True(box[0] >= 71 && box[1] >= 71 && box[2] <= 841 - 71 && box[3] <= 595 - 71, string.Join(" ", box)));
    }

    [DllImport("libgdiplus", CharSet = CharSet.Ansi)] static extern int GdipGetPostScriptGraphicsContext(string file, int width, int height, double dpiX, double dpiY, out IntPtr graphics);
    [DllImport("libgdiplus")] static extern int GdipGetPostScriptSavePage(IntPtr graphics);

    /// <summary>
    /// Pages the document onto the PostScript surface that Mono's printing hands to CUPS (A4
    /// landscape, in points), as PrintDocument.Print does, without a printer.
    /// </summary>
    static void PrintOnPostScript(PrintDocument document, string file)
    {
        // 841 by 595 points is A4 landscape; both resolutions are set to 300 dpi.
        Assert.Equal(0, GdipGetPostScriptGraphicsContext(file, 841, 595, 300, 300, out IntPtr surface));
        // Graphics has no public constructor taking a native handle, so the non-public one is
        // invoked to wrap the surface.
        using var graphics = (Graphics)typeof(Graphics).GetConstructor(BindingFlags.NonPublic | BindingFlags.Instance, null, [typeof(IntPtr)], null)!.Invoke([surface]);
        // The rectangles are in hundredths of an inch: 1169 by 827 is A4 landscape, and insets of
        // 100 on each side leave 969 by 627 inside one-inch margins.
        var page = new PrintPageEventArgs(graphics, new Rectangle(100, 100, 969, 627), new Rectangle(0, 0, 1169, 827), document.DefaultPageSettings);
        do
        {
            // The same event args are passed to every OnPrintPage call, so HasMorePages as set by
            // the print handler decides whether another page follows.
            typeof(PrintDocument).GetMethod("OnPrintPage", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(document, [page]);
            GdipGetPostScriptSavePage(surface);
        }
        while (page.HasMorePages);
    }

    static IEnumerable<Button> Buttons(Control root) => root.Controls.Cast<Control>().SelectMany(c => c is Button b ? [b] : Buttons(c));

    static FieldInfo Field(object owner, string name) => owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!;

    static void Pump(Func<bool> done, int seconds)
    {
        // Polls every 10 ms while processing queued window messages and returns quietly at the
        // deadline, so callers check the outcome themselves.
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!done() && DateTime.UtcNow < end) { Application.DoEvents(); Thread.Sleep(10); }
    }

    /// <summary>
    /// Runs the window on the tests' window thread and rethrows its failure; a
    /// message box or other modal dialog is closed and fails the test instead of waiting forever.
    /// </summary>
    static void OnWindowThread(Action action)
    {
        Exception? failure = null;
        int dialogs = 0;
        Ui.Run(() =>
        {
            using var watchdog = new System.Windows.Forms.Timer { Interval = 250, Enabled = true };
            watchdog.Tick += (_, _) =>
            {
                // ToArray copies the list first, because closing a form changes
                // Application.OpenForms during the loop.
                foreach (var dialog in Application.OpenForms.Cast<Form>().Where(open => open.Modal).ToArray()) { dialogs++; dialog.Close(); }
            };
            // The action's exception is caught on the window thread and rethrown after Ui.Run
            // returns.
            try { action(); } catch (Exception error) { failure = error; }
        });
        if (failure is not null) throw new InvalidOperationException("The window failed.", failure);
        Assert.True(dialogs == 0, "The window showed a message: see the log in " + AppPaths.Home);
    }
}
