/*
 * Builds the observation list display and the context menus of the result panes, and handles file,
 * download, location and time-zone commands for the main form. RenderLines reorders the rows and
 * repopulates the list while keeping the selection. UpdateLineExtent and ToggleOptimalFont keep
 * the font and the horizontal scroll width in step with the widest formatted line. Every pane menu
 * sends its text or image through the same helpers, which write a timestamped file under
 * work/editor and then open, copy or print it. Imports read, parse and hash the data off the UI
 * thread, then swap in the new object document before recalculating.
 */
using System.Numerics;
using System.Diagnostics;
using System.Drawing.Printing;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
namespace FindOrbGui;

internal sealed partial class MainForm
{
    private void RenderLines()
    {
        // The selection is remembered by Obs80 text rather than by index, because sorting moves
        // rows to new positions; indexes past the old row count are dropped first.
        var selected = observations.SelectedObservationIndexes()
            .Where(i => i < displayRows.Count).Select(i => displayRows[i].Obs80).ToHashSet(StringComparer.Ordinal);
        // The fixed precision is set from the unsorted rows before any line is formatted, so every
        // rendered line uses the same number of decimals.
        ResidualLineFormat.SetFixedPrecision(rows, unitMode);
        displayRows.Clear();
        displayRows.AddRange(ObservationSorting.Order(rows, sortField, sortDescending));
        // The flag stays raised for the whole repopulation, and the finally block lowers it and
        // ends the update even if filling the list throws.
        renderingRows = true;
        observations.BeginUpdate();
        try
        {
            observations.Items.Clear();
            observations.Items.AddRange([.. displayRows.Cast<object>()]);
            // The new position of each remembered row is found by scanning the new order; if two
            // rows share an Obs80 text, both are reselected.
            observations.RestoreObservationIndexes(Enumerable.Range(0, displayRows.Count)
                .Where(index => selected.Contains(displayRows[index].Obs80)));
        }
        finally { observations.EndUpdate(); renderingRows = false; }
        if (observations.SelectedIndex >= 0)
            SelectStationFromObservation();
        // The observation header is rewritten only when no other pane is in front, since those
        // panes set the header text themselves.
        if (!(showingElements || showingEphemeris || showingOrbit || showingStations || showingScatter || showingSky || showingRealSky))
            observationHeader.Text = ObservationSorting.Header(showObs80, visibleFields, unitMode, sortField, sortDescending);
        UpdateLineExtent();
        FitWidthToLines();
        observations.Invalidate();
        if (showingOriginal) RefreshOriginalRows();
    }

    /// <summary>
    /// The horizontal scroll extent comes from the widest formatted row, or from the header line
    /// when there are no rows.
    /// </summary>
    private void UpdateLineExtent()
    {
        if (observations.Font == null) return;
        int width = displayRows.Count > 0
            ? displayRows.Max(row => TextRenderer.MeasureText(ResidualLineFormat.Observation(row, visibleFields, showObs80, unitMode), observations.Font, new Size(int.MaxValue, 24), TextFormatFlags.NoPadding).Width)
            : TextRenderer.MeasureText(ResidualLineFormat.Header(visibleFields, showObs80, unitMode), observations.Font).Width;
        // The extra 12 pixels leave a margin so the last characters are not clipped at full
        // scroll.
        observations.HorizontalExtent = width + 12;
        observationHeader.Font = observations.Font;
    }

    /// <summary>
    /// Toggles between the saved font size and the largest Consolas size that fits the widest line
    /// into the list. savedFontSize being non-null means a fitted size is in effect.
    /// </summary>
    private void ToggleOptimalFont()
    {
        if (savedFontSize.HasValue)
        {
            observations.Font = new Font("Consolas", savedFontSize.Value);
            savedFontSize = null;
            widthMenu.Text = "Fit font to output";
        }
        else
        {
            savedFontSize = observations.Font.Size;
            float size = observations.Font.Size;
            // The search starts at the current size and steps down by 0.25 points until the widest
            // line is narrower than the client width less 20 pixels. For example, from 10 points a
            // fit found at 8.75 stops the loop after six steps. If the lines already fit, the size
            // is unchanged but is still saved.
            for (; size > 6.5f; size -= 0.25f)
            {
                using var candidate = new Font("Consolas", size);
                int width = displayRows.Count > 0
                    ? displayRows.Max(row => TextRenderer.MeasureText(ResidualLineFormat.Observation(row, visibleFields, showObs80, unitMode), candidate).Width)
                    : TextRenderer.MeasureText(ResidualLineFormat.Header(visibleFields, showObs80, unitMode), candidate).Width;
                if (width < observations.ClientSize.Width - 20) break;
            }
            // The loop exits at 6.5 points without a fit, and Math.Max keeps that as the floor.
            observations.Font = new Font("Consolas", Math.Max(6.5f, size));
            widthMenu.Text = "Restore font size";
        }
        // The item height is reset from the new font, with two DPI-scaled pixels of spacing
        // between lines.
        observations.ItemHeight = observations.Font.Height + Dpi(2);
        UpdateLineExtent();
        FitWidthToLines();
        observations.Invalidate();
    }

    private void RefreshFileDependentOptions()
    {
        // Provider index 1 needs the sb441-n16.bsp kernel. Any other provider is usable if at
        // least one of the three listed asteroid files exists.
        bool asteroidData = asteroidProvider.SelectedIndex == 1 ? File.Exists(CoreService.ResolveAstronomyData("sb441-n16.bsp")) : new[] { "bc405.dat", "asteroid_ephemeris.txt", "bc405sub.dat" }.Any(name => File.Exists(CoreService.ResolveAstronomyData(name)));
        perturbations["Asteroids"].Enabled = asteroidData;
        // An option whose file is missing is both disabled and unchecked, so a stale checked state
        // cannot take part in a fit.
        if (!asteroidData) perturbations["Asteroids"].Checked = false;
        string bias = CoreService.ResolveAstronomyData("bias.dat");
        debias.Enabled = File.Exists(bias);
        if (!debias.Enabled) debias.Checked = false;
        biasUnavailable.Visible = !debias.Enabled;
        string biasMessage = $"bias.dat missing: {bias}\nUse Install astronomy data to download and extract the EFCC18 file automatically from JPL. The roughly 37 MB bias.dat is a plain-text table: !-prefixed catalogue headers, then 49,152 HEALPix tile rows with four signed integer corrections per catalogue (RA, Dec and their proper motions). Project Pluto instructions: https://www.projectpluto.com/bias.htm";
        tooltips.SetToolTip(biasUnavailable, biasMessage);
        Explain(debias, debias.Enabled ? "Correct systematic astrometric catalogue bias using bias.dat." : biasMessage);
        string sigma = sigmaFile.Text.Trim();
        // The bare name sigma.txt is looked up in the data directory. Any other entry is checked
        // exactly as typed.
        string resolvedSigma = sigma.Equals("sigma.txt", StringComparison.OrdinalIgnoreCase) ? Path.Combine(CoreService.DataDirectory, "sigma.txt") : sigma;
        useSigmas.Enabled = File.Exists(resolvedSigma);
        if (!useSigmas.Enabled) useSigmas.Checked = false;
        sigmaUnavailable.Visible = !useSigmas.Enabled;
        tooltips.SetToolTip(sigmaUnavailable, "Unavailable: required sigma file is missing: " + resolvedSigma);
        Explain(useSigmas, useSigmas.Enabled ? "Weight observations by positional uncertainties from the selected sigma file and individual overrides." : "Unavailable: required sigma file is missing: " + resolvedSigma);
    }

    private void ConfigurePaneMenus()
    {
        AttachTextMenu(elements, "orbital-elements", () => RenderElements(currentResult), () => elements.Text);
        orbitBox.ContextMenuStrip = elements.ContextMenuStrip;
        // The observations pane opens and prints every displayed row, but copies only the selected
        // rows, each formatted with the current fields and units.
        AttachTextMenu(observations, "observations", () => string.Join(Environment.NewLine, displayRows.Select(row => ResidualLineFormat.Observation(row, visibleFields, showObs80, unitMode))), () => string.Join(Environment.NewLine, observations.SelectedItems.Cast<ObservationRow>().Select(row => ResidualLineFormat.Observation(row, visibleFields, showObs80, unitMode))));
        var obsMenu = observations.ContextMenuStrip!;
        obsMenu.Items.Add("New object from clipboard…", null, async (_, _) => await NewObjectFromClipboard());
        // Index 3 is the clipboard item added just above, after the Open, Copy and Print entries
        // from AttachTextMenu. It is enabled only while the clipboard holds non-blank text.
        obsMenu.Opening += (_, _) => obsMenu.Items[3].Enabled = !string.IsNullOrWhiteSpace(Clipboard.GetText());
        AttachTextMenu(ephemerisText, "ephemeris", () => ephemerisText.Text, () => ephemerisText.SelectedText);
        AttachTextMenu(stationsText, "stations", () => stationsText.Text, () => stationsText.SelectedText);
        AttachTextMenu(stationDetails, "station-notes", () => StationFormatter.Notes(allStations.FirstOrDefault(item => item.Code == selectedStation)) + Environment.NewLine + Environment.NewLine + StationFormatter.Details(allStations.FirstOrDefault(item => item.Code == selectedStation)), () => stationDetails.Text);
        stationBox.ContextMenuStrip = stationDetails.ContextMenuStrip;
        observationHeader.ContextMenuStrip = observations.ContextMenuStrip;
        var orbitMenu = new UiContextMenu();
        // Each stereo mode gets one item and its own Opening handler. Only the item matching
        // selectedStereoMode is shown checked.
        foreach (string mode in new[] { "Mono", "LR", "RL", "Red/Green" })
        {
            var item = new ToolStripMenuItem(mode) { CheckOnClick = false };
            // Choosing a mode saves it, then re-applies stereo rendering to arcs recomputed from
            // the current result and file.
            item.Click += async (_, _) => { selectedStereoMode = mode; StereoModes.Save(mode); Notice($"Stereo mode set to {mode}.", MessageBoxIcon.Information); await ApplyStereoMode(ComputeOrbitArcs(currentResult, currentFile), currentObject); };
            orbitMenu.Items.Add(item);
            orbitMenu.Opening += (_, _) => item.Checked = mode == selectedStereoMode;
        }
        orbitMenu.Items.Add(new ToolStripSeparator());
        // The orbit image goes through WithOrbitImage, which asks for a square rendering instead
        // of a screenshot of the control.
        orbitMenu.Items.Add("Open in editor", null, (_, _) => WithOrbitImage(path => { Process.Start(new ProcessStartInfo("mspaint.exe") { ArgumentList = { path }, UseShellExecute = true }); }));
        orbitMenu.Items.Add("Copy", null, (_, _) => WithOrbitImage(path => Clipboard.SetImage(new Bitmap(path))));
        orbitMenu.Items.Add("Print", null, (_, _) => WithOrbitImage(PrintImage));
        orbitView.ContextMenuStrip = orbitMenu;
        AttachImageMenu(scatterView, "residual-scatter");
        var scatterMenu = scatterView.ContextMenuStrip!;
        scatterMenu.Opening += (_, _) => (scatterMenu.Items[0] as ToolStripMenuItem)!.Checked = scatterMode == ScatterMode.Dimensionless;
        AttachImageMenu(skyView, "sky-view");
        AttachImageMenu(elementsView, "element-series");
    }

    /// <summary>
    /// Each image view gets Open, Copy and Print entries at indexes 0 to 2. All three save a
    /// snapshot of the control at its on-screen size first.
    /// </summary>
    private void AttachImageMenu(Control view, string name)
    {
        var menu = new UiContextMenu();
        menu.Items.Add("Open in editor", null, (_, _) => WithViewImage(view, name, false, path => { Process.Start(new ProcessStartInfo("mspaint.exe") { ArgumentList = { path }, UseShellExecute = true }); }));
        menu.Items.Add("Copy", null, (_, _) => WithViewImage(view, name, false, path => Clipboard.SetImage(new Bitmap(path))));
        menu.Items.Add("Print", null, (_, _) => WithViewImage(view, name, false, PrintImage));
        view.ContextMenuStrip = menu;
    }

    /// <summary>
    /// allText supplies the content for editing and printing, and copyText supplies the content for
    /// the clipboard. Both are called when the item is clicked, so they reflect the pane's state at
    /// that moment.
    /// </summary>
    private void AttachTextMenu(Control pane, string name, Func<string> allText, Func<string> copyText)
    {
        var menu = new UiContextMenu();
        menu.Items.Add("Open in editor", null, (_, _) => OpenPaneInEditor(name, allText()));
        menu.Items.Add("Copy", null, (_, _) =>
         {
             string text = copyText();
             // An empty selection leaves the clipboard untouched rather than clearing it.
             if (text.Length > 0) Clipboard.SetText(text);
         });
        menu.Items.Add("Print", null, (_, _) => PrintText(name, allText()));
        pane.ContextMenuStrip = menu;
        // Mono's TextBox shows its own edit menu instead of the strip until this is cleared.
        pane.ContextMenu = null;
    }

    private void OpenPaneInEditor(string name, string content)
    {
        // Blank content produces a notice instead of an empty file.
        if (string.IsNullOrWhiteSpace(content)) { Notice("No data are available.", MessageBoxIcon.Information); return; }
        try
        {
            string directory = Path.Combine(AppPaths.Home, "work", "editor");
            Directory.CreateDirectory(directory);
            // Millisecond timestamps keep repeated exports of the same pane from overwriting each
            // other.
            string path = Path.Combine(directory, $"{name}-{DateTime.Now:yyyyMMdd-HHmmss-fff}.txt");
            File.WriteAllText(path, content, Encoding.UTF8);
            Process.Start(new ProcessStartInfo("notepad.exe") { ArgumentList = { path }, UseShellExecute = true });
            AppLog.Write("EDITOR", path);
        }
        catch (Exception ex) { AppLog.Error("EDITOR-ERROR", ex); Notice("Could not open the editor: " + ex.Message, MessageBoxIcon.Error); }
    }

    private void PrintText(string name, string content)
    {
        if (string.IsNullOrWhiteSpace(content)) { Notice("No data are available.", MessageBoxIcon.Information); return; }
        try
        {
            using var document = new PrintDocument { DocumentName = "OrbitWorkbench " + name };
            document.DefaultPageSettings.Landscape = true;
            // Line endings are normalised so CRLF and LF input both split into clean lines.
            string[] lines = content.Replace("\r\n", "\n").Split('\n');
            // next is captured by the page handler and survives between pages, so each page
            // resumes at the first line not yet printed.
            int next = 0;
            document.PrintPage += (_, e) =>
            {
                if (e.Graphics == null) return;
                // libgdiplus places print text in points whatever the page unit (shapes and images
                // keep 1/100 inch), so there the text is scaled to 1/100 inch, as MarginBounds is;
                // Mono hands every page the same Graphics, so its transform is reset first.
                if (!OperatingSystem.IsWindows()) { e.Graphics.ResetTransform(); e.Graphics.ScaleTransform(0.72f, 0.72f); }
                int columns = lines.Max(line => line.Length);
                // The font shrinks to fit the longest line across the margin width, clamped to 5
                // to 8 points. For example, 200 columns on a 900-unit margin gives 8 × 900 / 1140
                // ≈ 6.3 points. 100 columns works out to about 12.6 and is capped at 8.
                float points = Math.Max(5f, Math.Min(8f, 8f * e.MarginBounds.Width / Math.Max(1, columns * 5.7f)));
                using var font = new Font("Consolas", points);
                float lineHeight = font.GetHeight(e.Graphics) + 2f;
                float y = e.MarginBounds.Top;
                // A line is printed only if it fits entirely above the bottom margin. Otherwise it
                // starts the next page.
                while (next < lines.Length && y + lineHeight <= e.MarginBounds.Bottom)
                {
                    e.Graphics.DrawString(UiText.T(lines[next++]), font, Brushes.Black, e.MarginBounds.Left, y, StringFormat.GenericTypographic);
                    y += lineHeight;
                }
                e.HasMorePages = next < lines.Length;
            };
            using var dialog = new PrintDialog { Document = document, UseEXDialog = true };
            if (UiText.ShowDialog(dialog, this) == DialogResult.OK) document.Print();
        }
        catch (Exception ex) { AppLog.Error("PRINT-ERROR", ex); Notice("Could not print: " + ex.Message, MessageBoxIcon.Error); }
    }

    private void WithOrbitImage(Action<string> action) => WithViewImage(orbitView, "orbit", true, action);

    /// <summary>
    /// Saves a PNG of the view under work/editor, then hands the path to the action. Any failure is
    /// logged and reported instead of propagating.
    /// </summary>
    private void WithViewImage(Control view, string name, bool square, Action<string> action)
    {
        try
        {
            string directory = Path.Combine(AppPaths.Home, "work", "editor");
            Directory.CreateDirectory(directory);
            string path = Path.Combine(directory, $"{name}-{DateTime.Now:yyyyMMdd-HHmmss-fff}.png");
            // A square request on an OrbitView uses its own square render. Every other case
            // allocates a bitmap of the control's size, which the next statement fills by drawing
            // the control into it.
            using (Bitmap bitmap = square && view is OrbitView orbitView ? orbitView.RenderSquareBitmap() : new Bitmap(view.Width, view.Height))
            {
                if (!square || view is not OrbitView) view.DrawToBitmap(bitmap, new Rectangle(Point.Empty, bitmap.Size));
                bitmap.Save(path);
            }
            action(path);
            AppLog.Write("VIEW-IMAGE", path);
        }
        catch (Exception ex) { AppLog.Error("VIEW-IMAGE-ERROR", ex); Notice("Could not use the view image: " + ex.Message, MessageBoxIcon.Error); }
    }

    private void PrintImage(string path)
    {
        using Bitmap bitmap = new(path);
        using var document = new PrintDocument { DocumentName = "OrbitWorkbench view" };
        document.DefaultPageSettings.Landscape = true;
        document.PrintPage += (_, e) =>
        {
            if (e.Graphics == null) return;
            // A single factor fitting both margins keeps the aspect ratio. For example, a 1200×800
            // image on a 1000×650 margin scales by min(0.833, 0.8125) = 0.8125 to 975×650. Small
            // images are enlarged the same way.
            float scale = Math.Min((float)e.MarginBounds.Width / bitmap.Width, (float)e.MarginBounds.Height / bitmap.Height);
            e.Graphics.DrawImage(bitmap, e.MarginBounds.Left, e.MarginBounds.Top, bitmap.Width * scale, bitmap.Height * scale);
        };
        using var dialog = new PrintDialog { Document = document, UseEXDialog = true };
        if (UiText.ShowDialog(dialog, this) == DialogResult.OK) document.Print();
    }

    private void OpenFile()
    {
        using var dialog = new OpenFileDialog { Title = "Open OBS80 / ADES observations", Filter = "Observations (*.txt;*.obs;*.psv;*.xml)|*.txt;*.obs;*.psv;*.xml|All files (*.*)|*.*", CheckFileExists = true };
        // The import runs without being awaited; its own handler reports any errors.
        if (UiText.ShowDialog(dialog, this) == DialogResult.OK) _ = ImportObservations(dialog.FileName);
    }

    private Task ImportObservations(string path) => ImportPreparedObservations(path, null);

    /// <summary>
    /// A preparedSnapshot skips the preparation step. Otherwise the file at path is prepared on a
    /// worker thread.
    /// </summary>
    private async Task ImportPreparedObservations(string path, string? preparedSnapshot)
    {
        // Only one import may run at a time, and none may start while the form is busy.
        if (isBusy || importPending) return;
        importPending = true;
        string previousStatus = status.Text;
        using var operation = status.Work("Reading OBS80 / ADES observations…");
        try
        {
            string snapshot = preparedSnapshot ?? await Task.Run(() => ObservationImport.Prepare(path));
            // A null snapshot means preparation produced nothing to load, so the earlier status
            // text is put back.
            if (snapshot is null) { status.Text = previousStatus; return; }
            ObservationObjects document = await Task.Run(() => ObservationObjects.Read(snapshot));
            string hash = await Task.Run(() => FitSolutionCache.Hash(snapshot));
            // The first object is selected before the document is installed, so activation has a
            // defined current object.
            document.Select([0]);
            // The workspace is captured before objectDocument is replaced, while the previous
            // object is still current.
            CaptureWorkspace();
            // The revision bump and the stopped selection timer prevent pending view or selection
            // work from acting on the new document with old data.
            objectRevision++;
            requestedAutomaticView = null;
            objectSelectionDelay.Stop();
            objectDocument = document;
            if (document.Objects.Count > 1) sidebarModeOverride = false;
            sourceHash = hash;
            originalSource = path;
            currentFile = snapshot;
            ConfigureObjectWindow();
            ActivateWorkspaceObject();
            // The flag is cleared before the first recalculation is awaited. The finally block
            // clears it again on every early return or failure.
            importPending = false;
            // A recalculation is started only when activating the object did not already supply a
            // result.
            if (currentResult is null) await Recalculate(0, false, "");
            PrepareNewObjectEphemeris();
            QueueSessionSave();
        }
        catch (Exception ex) { AppLog.Error("IMPORT", ex); Notice(ex.Message, MessageBoxIcon.Error); }
        finally { importPending = false; }
    }
    private void ShowDataInstaller()
    {
        using var dialog = new AstronomyDataDialog(RefreshFileDependentOptions, false);
        UiText.ShowDialog(dialog, this);
    }
    private async Task DownloadMpcObservations()
    {
        // A running element prefetch is asked to stop and awaited, so the download does not
        // compete with it.
        if (prefetchingElements && automaticViewTask is { IsCompleted: false })
        {
            var stop = automaticViewTask;
            RequestStop();
            await stop;
        }
        if (isBusy) return;
        elementPrefetchDelay.Stop();
        using MpcObservationDialog prompt = new();
        // Cancelling the prompt reschedules the prefetch that was paused above. The finally block
        // does the same on every other path.
        if (UiText.ShowDialog(prompt, this) != DialogResult.OK) { ScheduleElementPrefetch(); return; }
        string designation = prompt.Designation;
        using var operation = status.Work($"Reading downloaded MPC observations for {designation}…");
        try
        {
            // Carriage returns are removed and empty lines are dropped, so only non-blank OBS80
            // rows are written out.
            string[] lines = prompt.DownloadedObservations.Replace("\r", "").Split('\n', StringSplitOptions.RemoveEmptyEntries);
            if (lines.Length == 0)
            {
                Notice("The designation exists, but the MPC returned no OBS80 observations.", MessageBoxIcon.Information);
                return;
            }
            string directory = Path.Combine(AppPaths.Home, "work", "mpc");
            Directory.CreateDirectory(directory);
            // Every run of characters outside letters, digits, underscore and hyphen becomes a
            // single underscore. For example, "2023 AB1" becomes "2023_AB1".
            string safe = System.Text.RegularExpressions.Regex.Replace(prompt.Designation, "[^A-Za-z0-9_-]+", "_");
            string path = Path.Combine(directory, $"{safe}-{DateTime.Now:yyyyMMdd-HHmmss}.obs");
            File.WriteAllLines(path, lines, Encoding.ASCII);
            AppLog.Write("MPC-OBS", $"designation={designation}; rows={lines.Length}; path={path}");
            await ImportObservations(path);
        }
        catch (Exception ex) { AppLog.Error("MPC-OBS", ex); Notice(MpcObservations.FailureMessage(ex), MessageBoxIcon.Information); }
        finally { ScheduleElementPrefetch(); }
    }
    private void ChooseLocationOnMap()
    {
        // Text that does not parse leaves the coordinate at 0, which the map dialog receives as
        // its starting point.
        double.TryParse(ephemLatitude.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double latitude);
        double.TryParse(ephemLongitude.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double longitude);
        using ObserverMapDialog map = new(latitude, longitude);
        if (UiText.ShowDialog(map, this) != DialogResult.OK) return;
        ephemLatitude.Text = map.Latitude.ToString("0.0000", CultureInfo.InvariantCulture);
        ephemLongitude.Text = map.Longitude.ToString("0.0000", CultureInfo.InvariantCulture);
        // Picking a point switches the location type to index 1 and discards any cached elevation,
        // so it is fetched again on the next run.
        ephemLocationType.SelectedIndex = 1;
        pvgisElevation = null;
        ephemElevation.Text = "PVGIS elevation: will load on Run";
    }

    private void ChooseObserverTimeZone()
    {
        using Form dialog = new() { Text = "Observer time zone", StartPosition = FormStartPosition.CenterParent, ClientSize = new Size(520, 110), FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false, MaximizeBox = false };
        dialog.Controls.Add(new Label { Text = "Choose the observatory's local time zone:", Left = 12, Top = 10, Width = 450 });
        var list = new ComboBox { Left = 12, Top = 36, Width = 495, DropDownStyle = ComboBoxStyle.DropDownList, DisplayMember = nameof(TimeZoneInfo.DisplayName) };
        var zones = TimeZoneInfo.GetSystemTimeZones().ToArray();
        list.Items.AddRange([.. zones]);
        // The dialog preselects the current observer zone, or the first system zone if that zone's
        // Id is not found.
        list.SelectedItem = zones.FirstOrDefault(zone => zone.Id == observerTimeZone.Id) ?? zones.First();
        dialog.Controls.Add(list);
        var use = new Button { Text = "Use zone", DialogResult = DialogResult.OK, Left = 397, Top = 73, Width = 110 };
        dialog.Controls.Add(use);
        dialog.AcceptButton = use;
        if (UiText.ShowDialog(dialog, this) == DialogResult.OK && list.SelectedItem is TimeZoneInfo zone)
        {
            observerTimeZone = zone;
            Explain(ephemTimeZone, "Observer zone: " + zone.DisplayName + ". The selected clock time is converted from this zone to UTC with daylight-saving rules.");
        }
        else
            ephemTimeZone.SelectedIndex = 0;
    }

    /// <summary>
    /// Years 1583 to 9999 are shown as a calendar date. Any other year is shown as a Julian date in
    /// round-trip "R" format so no digits are lost.
    /// </summary>
    private string EphemerisUtcStart()
    {
        double julian = SelectedEphemerisJulian(false);
        var date = new AstronomicalDate(julian);
        return date.Year is >= 1583 and <= 9999
            ? date.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
            : "JD " + julian.ToString("R", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Selector index 1 passes true as the third argument. Index 2 converts from the chosen
    /// observer zone, and any other index from the machine's local zone.
    /// </summary>
    private double SelectedEphemerisJulian(bool end = false) => EphemerisTiming.ToUtcJulian(
        end ? ephemEndCalendar : ephemCalendar, end ? ephemEndClock : ephemClock,
        ephemTimeZone.SelectedIndex == 1,
        ephemTimeZone.SelectedIndex == 2 ? observerTimeZone : TimeZoneInfo.Local);

    /// <summary>
    /// Uses the same selector mapping as SelectedEphemerisJulian but returns a DateTime, with end
    /// choosing the end pickers instead of the start pickers.
    /// </summary>
    private DateTime SelectedEphemerisUtc(bool end) => EphemerisTiming.ToUtc(
        (end ? ephemEndCalendar : ephemCalendar).Value,
        (end ? ephemEndClock : ephemClock).Value,
        ephemTimeZone.SelectedIndex == 1,
        ephemTimeZone.SelectedIndex == 2 ? observerTimeZone : TimeZoneInfo.Local);
}
