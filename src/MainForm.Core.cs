/*
 * Clears cached per-object results by named group, downloads and imports confirmation-list
 * observations, and wires the context menus and main menu of the form's views. Cache invalidation
 * resets the hash and key fields on every ObjectViewState and clears the matching views, then
 * queues a session save. The download path pauses element prefetching, stops any running
 * calculation and imports the saved file. Later menu wiring looks up the "View" menu by its text,
 * so BuildMenu must already have set MainMenuStrip. Small static helpers lay out controls and
 * format notices, adding a timestamp and a fixed signature.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace FindOrbGui;

internal sealed partial class MainForm
{
    /// <summary>
    /// Takes group names such as "fits", "ephemerides", "elements", "encounters", "gaia", "sky",
    /// "maps" and "terrain". A "fits" reset implies every dependent group, because ephemerides,
    /// element series and encounters all come from the fit. For example, ["elements"] resets only
    /// the series fields and clears elementsView, while ["fits"] resets everything and rebuilds the
    /// object views.
    /// </summary>
    private void InvalidateCaches(string[] groups)
    {
        // Unknown group names match no test below, so they only cause the session save and status
        // update at the end.
        bool fits = groups.Contains("fits");
        bool ephemerides = fits || groups.Contains("ephemerides");
        foreach (ObjectViewState state in objectViews.Values)
        {
            if (fits)
            {
                state.Fit = null;
                // Empty strings replace the stored hashes and keys, so the cached fit is no longer
                // tied to any input or model.
                state.FitHash = state.FitModel = state.AppliedInputHash = "";
            }
            if (ephemerides)
            {
                state.Ephemeris = null;
                state.EphemerisKey = state.EphemerisFilesHash = "";
            }
            if (fits || groups.Contains("elements"))
            {
                state.SeriesPath = state.SeriesKey = state.SeriesRequestKey = state.SeriesHash = state.SeriesUncertaintyHash = "";
                // The until-limit flag belongs to the element series, so it is reset together with
                // the series path and keys.
                state.ElementUntilLimit = false;
            }
            if (fits || groups.Contains("encounters"))
                state.EncountersPath = state.EncountersKey = state.EncountersHash = "";
        }
        // After a fit reset the whole object view set is rebuilt, which makes clearing the
        // individual panes in the else branch unnecessary.
        if (fits)
        {
            currentResult = null;
            ClearObjectViews();
            FillPendingObservations(null);
        }
        else
        {
            if (ephemerides)
            {
                ephemerisText.Clear();
                skyTrack = [];
                skyView.Clear();
                horizonView.Clear();
            }
            if (groups.Contains("elements")) elementsView.Clear();
            if (groups.Contains("encounters")) encountersView.Clear();
        }
        // Sky, map and Gaia changes all affect the sky rendering, so the sky view and the
        // in-memory Gaia region cache are dropped together.
        if (groups.Any(group => group is "gaia" or "sky" or "maps"))
        {
            skyView.Clear();
            GaiaRegionCache.ClearMemory();
        }
        if (groups.Contains("terrain")) horizonView.Clear();
        QueueSessionSave();
        UpdateWorkspaceStatus();
    }

    /// <summary>
    /// Downloads observations for one confirmation entry into a timestamped file under the work
    /// folder, then imports that file as the current input.
    /// </summary>
    private async Task DownloadConfirmation(ConfirmationObject entry)
    {
        // Re-entry guard: a second click while a download or an import is pending is ignored
        // rather than queued.
        if (confirmationDownloading || importPending) return;
        confirmationDownloading = true;
        // Element prefetching is paused and the object list disabled for the duration. The finally
        // block undoes both steps, even when the download fails.
        elementPrefetchDelay.Stop();
        if (objectWindow is not null) objectWindow.Enabled = false;
        try
        {
            if (isBusy)
            {
                // The running task is captured before RequestStop, and awaiting it ensures no
                // calculation is still writing results when the import replaces the input.
                Task? running = activeCalculation ?? automaticViewTask;
                RequestStop();
                if (running is not null) await running;
            }
            using (status.Work("Downloading NEOCP / PCCP observations for " + entry.Designation + "…"))
            {
                string text = await MpcObservations.DownloadAsync(entry.Designation, true, new Progress<string>(phase =>
                {
                    // Progress callbacks can arrive after the form has closed, so the status is
                    // only touched while the form is alive.
                    if (!IsDisposed) status.Text = phase;
                }));
                string folder = Path.Combine(AppPaths.Home, "work", "mpc");
                Directory.CreateDirectory(folder);
                // The file name joins the designation and the local time to the second, giving
                // names like "X-yyyyMMdd-HHmmss.obs".
                string path = Path.Combine(folder, entry.Designation + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".obs");
                await File.WriteAllTextAsync(path, text, Encoding.ASCII);
                // The import is skipped if the form closed while the download was in flight; the
                // file stays on disk.
                if (!IsDisposed) await ImportObservations(path);
            }
        }
        catch (Exception error)
        {
            AppLog.Error("MPC-SIDEBAR-OBS", error);
            if (!IsDisposed)
                status.Text = UserFailures.Record(error, "NEOCP / PCCP observations", "The list and previous observations are retained. Select the object again to retry.", null, false).Inline;
        }
        finally
        {
            confirmationDownloading = false;
            // The pattern test covers both a window that was never created and one already
            // disposed.
            if (objectWindow is { IsDisposed: false }) objectWindow.Enabled = true;
            ScheduleElementPrefetch();
        }
    }

    /// <summary>
    /// Depends on every listed view already owning a ContextMenuStrip (the null-forgiving operator
    /// assumes it) and on BuildMenu having run, or the "View" lookup below finds nothing.
    /// </summary>
    private void InitializeAdditionalContextMenus()
    {
        AttachImageMenu(horizonView, "horizon");
        InitializeTimeMenus();
        var views = new (Control View, string Name)[] { (orbitView, "orbit"), (scatterView, "residuals"), (skyView, "sky"), (elementsView, "elements"), (horizonView, "horizon") };
        foreach (var (view, name) in views)
        {
            var menu = view.ContextMenuStrip;
            var saveGraphic = new ToolStripMenuItem("Save graphic…");
            foreach (var format in new[] { "PNG", "JPG", "BMP", "SVG" })
                saveGraphic.DropDownItems.Add(format, null, (_, _) => SaveGraphic(view, name, format));
            menu!.Items.Add(saveGraphic);
            menu.Items.Add("Reset view", null, (_, _) =>
            {
                if (ReferenceEquals(view, orbitView)) orbitView.ResetView();
                else if (ReferenceEquals(view, scatterView)) scatterView.ResetView();
                else if (ReferenceEquals(view, skyView)) skyView.ResetView();
                else if (ReferenceEquals(view, elementsView)) elementsView.ResetViewport();
                else view.Invalidate();
            });
            view.KeyDown += (_, e) =>
            {
                if (e.Control && e.KeyCode == Keys.C)
                {
                    // Ctrl+C renders the view to a temporary image file and loads it into a Bitmap
                    // for the clipboard, which keeps it: Mono's clipboard reads it only when asked.
                    WithViewImage(view, name, false, path =>
                    {
                        Clipboard.SetImage(new Bitmap(path));
                    });
                    e.SuppressKeyPress = true;
                }
            };
            if (ReferenceEquals(view, scatterView))
            {
                menu.Items.Add("Switch RA/Dec / Δt", null, (_, _) => scatterView.ToggleMode());
                var exportData = new ToolStripMenuItem("Export data");
                foreach (var format in new[] { "CSV", "TXT", "JSON", "XML", "ODS", "XLS" })
                    exportData.DropDownItems.Add(format, null, (_, _) => Export(format));
                menu.Items.Add(exportData);
            }
            if (ReferenceEquals(view, elementsView))
            {
                menu.Items.Add("Export element series…", null, (_, _) =>
                {
                    ObjectViewState? state = ActiveObject;
                    // Nothing happens when there is no active object or its series file has not
                    // been written yet.
                    if (state is not null && File.Exists(state.SeriesPath))
                        SaveText(File.ReadAllText(state.SeriesPath), "element-series.csv");
                });
            }
            if (ReferenceEquals(view, skyView))
            {
                menu.Items.Add("Copy ephemeris", null, (_, _) =>
                {
                    // Clipboard.SetText rejects an empty string, so the copy only runs when the
                    // ephemeris text has content.
                    if (ephemerisText.TextLength > 0) Clipboard.SetText(ephemerisText.Text);
                });
            }
            if (ReferenceEquals(view, horizonView))
            {
                menu.Items.Add("Export horizon points…", null, (_, _) =>
                {
                    CalculationResult? ephemeris = ActiveObject?.Ephemeris;
                    if (ephemeris is null) return;
                    // The horizon points are read from the run directory of the active object's
                    // ephemeris calculation, not from a cached copy.
                    string points = Path.Combine(ephemeris.RunDirectory, "horizon-points.csv");
                    if (File.Exists(points)) SaveText(File.ReadAllText(points), "horizon-points.csv");
                });
            }
        }

        var encountersMenu = new UiContextMenu();
        encountersView.Table.ContextMenuStrip = encountersMenu;
        encountersMenu.Items.Add("Open in editor", null, (_, _) => OpenPaneInEditor("encounters", encountersView.TextTable));
        encountersMenu.Items.Add("Copy", null, (_, _) => Clipboard.SetText(encountersView.SelectedText));
        encountersMenu.Items.Add("Copy all", null, (_, _) => Clipboard.SetText(encountersView.TextTable));
        encountersMenu.Items.Add("Optimal width / Reset", null, (_, _) => encountersView.OptimizeWidths());
        encountersMenu.Items.Add("Print", null, (_, _) => PrintText("Encounters", encountersView.TextTable));
        var export = new ToolStripMenuItem("Export");
        foreach (var format in new[] { "CSV", "TXT", "JSON", "XML", "ODS", "XLS" })
            export.DropDownItems.Add(format, null, (_, _) => ExportEncounters(format));
        encountersMenu.Items.Add(export);
        encountersView.Table.KeyDown += (_, e) =>
        {
            if (e.Control && e.KeyCode == Keys.C)
            {
                Clipboard.SetText(encountersView.SelectedText);
                e.SuppressKeyPress = true;
            }
        };

        // The match is on the menu text; if no item reads exactly "View", the extra entry is
        // silently not added.
        ToolStripMenuItem? viewMenu = MainMenuStrip?.Items.OfType<ToolStripMenuItem>().FirstOrDefault(item => item.Text == "View");
        viewMenu?.DropDownItems.Add("Optimal width / Reset", null, (_, _) =>
        {
            // One menu entry serves two meanings: column fitting when the encounters table is
            // shown, otherwise the font width toggle.
            if (showingEncounters) encountersView.OptimizeWidths();
            else ToggleOptimalFont();
        });

        // Controls without a context menu are skipped by the null-conditional call. originalView
        // contributes AllText rather than Text.
        foreach (var control in new Control[] { ephemerisText, stationsText, stationDetails, elements, originalView })
            control.ContextMenuStrip?.Items.Add("Save text…", null, (_, _) => SaveText(ReferenceEquals(control, originalView) ? originalView.AllText : control.Text, "orbitworkbench.txt"));
    }

    private void ExportEncounters(string format)
    {
        try
        {
            // A format such as "CSV" yields the filter "CSV|*.csv" and the default name
            // "encounters.csv".
            using var dialog = new SaveFileDialog
            {
                Filter = format + "|*." + format.ToLowerInvariant(),
                FileName = "encounters." + format.ToLowerInvariant(),
            };
            if (UiText.ShowDialog(dialog, this) == DialogResult.OK)
                TableExporter.ExportCells(dialog.FileName, format, encountersView.ExportHeaders(), encountersView.ExportDataRows());
        }
        catch (Exception error)
        {
            Notice(UserFailures.Record(error, "Exporting encounters", "The calculated results are retained.", null, false).Detail, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Renders a view into a bitmap and writes it as PNG, JPG, BMP or an SVG file that embeds the
    /// PNG.
    /// </summary>
    private void SaveGraphic(Control view, string name, string format)
    {
        try
        {
            using var dialog = new SaveFileDialog
            {
                Filter = format + "|*." + format.ToLowerInvariant(),
                FileName = name + "." + format.ToLowerInvariant(),
            };
            if (UiText.ShowDialog(dialog, this) != DialogResult.OK) return;
            bool isOrbit = ReferenceEquals(view, orbitView);
            using Bitmap bitmap = isOrbit ? orbitView.RenderSquareBitmap() : new Bitmap(Math.Max(1, view.Width), Math.Max(1, view.Height));
            if (!isOrbit) view.DrawToBitmap(bitmap, new Rectangle(Point.Empty, bitmap.Size));
            if (format == "SVG")
            {
                using var png = new MemoryStream();
                bitmap.Save(png, ImageFormat.Png);
                // The SVG holds the raster image as a base64 PNG data URI in a single image
                // element, so it scales like the bitmap. It is written as UTF-8 without a byte
                // order mark.
                File.WriteAllText(dialog.FileName,
                    $"<svg xmlns=\"http://www.w3.org/2000/svg\" xmlns:xlink=\"http://www.w3.org/1999/xlink\" width=\"{bitmap.Width}\" height=\"{bitmap.Height}\" viewBox=\"0 0 {bitmap.Width} {bitmap.Height}\"><title>OrbitWorkbench rendered view</title><image width=\"{bitmap.Width}\" height=\"{bitmap.Height}\" xlink:href=\"data:image/png;base64,{Convert.ToBase64String(png.ToArray())}\"/></svg>",
                    new UTF8Encoding(false));
            }
            else
            {
                // Any format other than JPG or BMP falls through to PNG.
                bitmap.Save(dialog.FileName, format == "JPG" ? ImageFormat.Jpeg : format == "BMP" ? ImageFormat.Bmp : ImageFormat.Png);
            }
        }
        catch (Exception error)
        {
            Notice(UserFailures.Record(error, "Saving graphic", "The current view is retained.", null, false).Detail, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Gives three version components, for example "1.4.2", or "unknown" when the assembly carries
    /// no version.
    /// </summary>
    private static string AppVersion => typeof(MainForm).Assembly.GetName().Version?.ToString(3) ?? "unknown";

    /// <summary>
    /// Same layout as the prefix that NoticeText's pattern detects, so stamped text is never
    /// stamped twice.
    /// </summary>
    private static string Stamp() => DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss");

    /// <summary>
    /// One-line snapshot of the input, run directory, row counts, sort field, busy flag, visible
    /// panes and window bounds.
    /// </summary>
    internal string DiagnosticState()
        => $"input={currentFile}; run={currentResult?.RunDirectory}; rows={rows.Count}; displayed={displayRows.Count}; selected={observations.SelectedIndices.Count}; sort={sortField}; busy={isBusy}; view=obs:{observations.Visible},ephem:{showingEphemeris},elements:{showingElements},orbit:{showingOrbit},residuals:{showingScatter},sky:{showingSky},real:{showingRealSky}; bounds={Bounds}; objects={objectWindow?.Bounds}";

    private static void Notice(string text, MessageBoxIcon icon = MessageBoxIcon.Information)
    {
        // The log tag is chosen by icon, so only error notices appear as ERROR-NOTICE in the log.
        AppLog.Write(icon == MessageBoxIcon.Error ? "ERROR-NOTICE" : "NOTICE", text);
        UiMessage.Show(NoticeText(text), "OrbitWorkbench", MessageBoxButtons.OK, icon);
    }

    /// <summary>
    /// Adds a "[yyyy-MM-dd HH:mm:ss] " prefix unless the text already starts with one, and appends
    /// the signature sentence unless it already appears in English or in its translated form. For
    /// example, "Saved" becomes "[yyyy-MM-dd HH:mm:ss] Saved" followed by a blank line and the
    /// signature.
    /// </summary>
    internal static string NoticeText(string text)
    {
        bool stamped = Regex.IsMatch(text, "^\\[\\d{4}-\\d{2}-\\d{2} \\d{2}:\\d{2}:\\d{2}\\]");
        bool signed = text.Contains("This message was generated by chat my_find_orbit.", StringComparison.Ordinal)
            || text.Contains(UiText.T("This message was generated by chat my_find_orbit."), StringComparison.Ordinal);
        return (stamped ? "" : "[" + Stamp() + "] ") + text + (signed ? "" : "\n\nThis message was generated by chat my_find_orbit.");
    }

    private static void Put(Control parent, Control child, int x, int y, int width, int height = 22)
    {
        // Bounds are set before the control is added, so it is placed at its final position from
        // the start.
        child.SetBounds(x, y, width, height);
        parent.Controls.Add(child);
    }

    private static Label Caption(Control parent, string text, int x, int y, int width)
    {
        var label = new Label { Text = text, TextAlign = ContentAlignment.MiddleLeft };
        Put(parent, label, x, y, width, 22);
        return label;
    }

    private Button Button(Control parent, string text, int x, int y, int width, EventHandler handler, string help)
    {
        // Every button gets a fixed 8-point Segoe UI font and a height of 23, one more than the
        // caption labels.
        var button = new Button { Text = text, Font = new Font("Segoe UI", 8f) };
        Put(parent, button, x, y, width, 23);
        button.Click += (sender, args) =>
        {
            // The click is logged with the button text before the handler runs, so a log entry
            // exists even if the handler throws.
            AppLog.Write("BUTTON", text);
            handler(sender, args);
        };
        tooltips.SetToolTip(button, help);
        return button;
    }

    private void BuildMenu()
    {
        var menu = new MenuStrip { Dock = DockStyle.Top, ShowItemToolTips = true };

        var file = new ToolStripMenuItem("File");
        file.DropDownItems.Add("Open…", null, (_, _) => OpenFile());
        var newObject = new ToolStripMenuItem("New object from clipboard…") { ShortcutKeys = Keys.Control | Keys.Shift | Keys.V };
        newObject.ToolTipText = "Paste OBS80 or ADES observations into an editable dialog and open a new object. Previous objects and calculations remain in Object history. Ctrl+V in Observations appends to the current object.";
        newObject.Click += async (_, _) => await NewObjectFromClipboard();
        file.DropDownItems.Add(newObject);
        var export = new ToolStripMenuItem("Export");
        foreach (var format in new[] { "CSV", "TXT", "JSON", "XML", "ODS", "XLS" })
            export.DropDownItems.Add(format, null, (_, _) => Export(format));
        file.DropDownItems.Add(export);
        file.DropDownItems.Add("Sessions…", null, (_, _) => ShowSessionManager());
        file.DropDownItems.Add("Exit", null, (_, _) => Close());

        var view = new ToolStripMenuItem("View");
        view.DropDownItems.Add("Show / hide right settings", null, (_, _) => ToggleSettingsPane());
        var sortBy = new ToolStripMenuItem("Sort by");
        // sortNames and sortFields are parallel arrays; -1 means input order and 0 to 6 select
        // residual, Δt or position-angle columns.
        string[] sortNames = ["Input order", "res. RA", "res. Dec", "res. total", "Δt RA", "Δt Dec", "Δt total", "Position angle"];
        int[] sortFields = [-1, 0, 1, 2, 3, 4, 5, 6];
        for (int position = 0; position < sortNames.Length; position++)
        {
            // The for-loop index is shared by all iterations, so the field is copied into a local
            // that each handler captures separately.
            int field = sortFields[position];
            sortBy.DropDownItems.Add(sortNames[position], null, (_, _) =>
            {
                sortField = field;
                // Picking a sort from the menu always restarts in ascending order.
                sortDescending = false;
                RenderLines();
            });
        }
        view.DropDownItems.Add(sortBy);
        widthMenu.Click += (_, _) => ToggleOptimalFont();
        view.DropDownItems.Add(widthMenu);
        // The jobs dialog is shown modeless with this form as owner, so it can stay open during
        // calculations.
        view.DropDownItems.Add("Calculations…", null, (_, _) => new CalculationJobsDialog().Show(this));

        var help = new ToolStripMenuItem("Help");
        help.DropDownItems.Add("Help", null, (_, _) => ShowHelp());
        help.DropDownItems.Add("About", null, (_, _) => ShowAbout());
        help.DropDownItems.Add("Messages…", null, (_, _) => ShowFailureDialog());

        menu.Items.AddRange(new ToolStripItem[] { file, view, help });
        Controls.Add(menu);
        // Registering the strip as MainMenuStrip is what lets InitializeAdditionalContextMenus
        // find the "View" menu afterwards.
        MainMenuStrip = menu;
    }
}
