/*
 * Lets the user choose an MPC object and downloads its observations. The object can be typed,
 * found by searching a cached name index, or picked from the current NEOCP/PCCP lists. Picking a
 * name match or a list entry writes its designation into the text box, and the download reads that
 * box through Designation and Confirmation. Showing the form starts a list refresh. A successful
 * download stores the text in DownloadedObservations, sets DialogResult to OK and closes the form;
 * a failure keeps the form open with a timestamped error and a retry label.
 */
namespace FindOrbGui;

internal sealed class MpcObservationDialog : Form
{
    private readonly TextBox designation;
    private readonly ListBox nameMatches;
    private readonly ComboBox current;
    private readonly ActivityStatus status;
    private readonly UiToolTip help;
    /// <summary>
    /// True while a Find click is awaiting its download. It stops a second download from starting,
    /// and it stops late progress reports from overwriting the final status.
    /// </summary>
    private bool downloading;

    public string Designation => designation.Text.Trim();
    public string DownloadedObservations { get; private set; } = "";
    /// <summary>
    /// When set, this is called with the same designation, confirmation flag and progress arguments
    /// in place of MpcObservations.DownloadAsync.
    /// </summary>
    internal Func<string, bool, IProgress<string>, Task<string>>? DownloadOverride { get; set; }
    /// <summary>
    /// True only while the selected list entry's designation equals the trimmed text. Editing the
    /// box or choosing a name match afterwards makes this false, so the download is not treated as
    /// a confirmation object.
    /// </summary>
    public bool Confirmation => current.SelectedItem is ConfirmationObject o && o.Designation == Designation;

    public MpcObservationDialog()
    {
        Text = "MPC observations";
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(460, 400);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MinimizeBox = MaximizeBox = false;
        designation = new TextBox { Left = 12, Top = 35, Width = 323 };
        nameMatches = new ListBox { Left = 12, Top = 117, Width = 436, Height = 87, IntegralHeight = false };
        current = new ComboBox { Left = 12, Top = 230, Width = 315, DropDownStyle = ComboBoxStyle.DropDownList };
        status = new ActivityStatus { Left = 12, Top = 264, Width = 436, AutoSize = false };
        help = new UiToolTip { AutoPopDelay = 30000 };

        Controls.Add(new Label { Text = "Object number, normal/packed designation or name:", Left = 12, Top = 12, Width = 436 });
        Controls.Add(designation);
        Controls.Add(new Label { Text = "Examples: 10340 · 2024 YR4 / K24Y04R · 1P/Halley / 0001P\n2I/Borisov / 0002I · C/2023 A3 / CK23A030 · Ceres", Left = 12, Top = 62, Width = 436, Height = 30 });
        Controls.Add(new Label { Text = "Name matches (example: Jahn → Jostjahn):", Left = 12, Top = 97, AutoSize = true });
        Controls.Add(nameMatches);
        var search = new Button { Text = "Search names", Left = 343, Top = 33, Width = 105, Height = 25 };
        Controls.Add(search);
        search.Click += async (_, _) =>
        {
            string query = designation.Text.Trim();
            // An empty or whitespace-only query stops here with a hint and never loads the index.
            if (query.Length == 0) { status.Text = "Enter a name or part of a name, for example Jahn."; return; }
            search.Enabled = false;
            using var operation = status.Work("Loading MPC name index…");
            try
            {
                // The Progress callback writes each phase into the status area as it is reported.
                var cache = await MpcNameIndex.LoadAsync(false, new Progress<string>(phase => status.Text = phase));
                var matches = MpcNameIndex.Search(cache, query);
                // The list is cleared only after loading and searching succeed, so an exception
                // keeps the earlier results. BeginUpdate and EndUpdate stop the list from
                // redrawing while its items are replaced.
                nameMatches.BeginUpdate();
                nameMatches.Items.Clear();
                nameMatches.Items.AddRange(matches.Cast<object>().ToArray());
                nameMatches.EndUpdate();
                status.Text = $"{matches.Length} matches. Select one before Find at MPC. {MpcNameIndex.IndexStatus}";
            }
            catch (Exception ex)
            {
                AppLog.Error("MPC-NAME-SEARCH", ex);
                status.Text = UserFailures.Record(ex, "MPC name search", "The previous result list is retained. Retry Search names.").Detail;
                help.SetToolTip(status, status.Text);
            }
            finally { search.Enabled = true; }
        };
        // Only a MpcNamedObject row fills the box; a click that leaves no selection changes
        // nothing.
        nameMatches.SelectedIndexChanged += (_, _) => { if (nameMatches.SelectedItem is MpcNamedObject match) designation.Text = match.Designation; };
        help.SetToolTip(search, "Search all cached MPC minor-planet, comet and interstellar names by substring, without case sensitivity. Examples: Jahn → Jostjahn; Halley; Borisov. The complete index refreshes at most once per day when searched. Choose the desired match before Find at MPC.");
        help.SetToolTip(nameMatches, "All matching names are listed, with permanent number or designation and category. No first match is silently selected. Click a row to fill its designation above.");
        Controls.Add(new Label { Text = "Current NEOCP / PCCP:", Left = 12, Top = 210, AutoSize = true });
        Controls.Add(current);
        status.Height = 86;
        Controls.Add(status);
        var refresh = new Button { Text = "Refresh lists", Left = 335, Top = 229, Width = 113, Height = 25 };
        refresh.Click += async (_, _) =>
        {
            refresh.Enabled = false;
            using var operation = status.Work("Loading complete current NEOCP / PCCP lists…");
            try
            {
                var values = await MpcObservations.ListsAsync();
                // Items are replaced only after ListsAsync returns, so a failed refresh keeps the
                // previous entries and selection.
                current.Items.Clear(); current.Items.AddRange(values);
                status.Text = $"{values.Length} current entries. Select one to use its designation.";
            }
            catch (Exception ex)
            {
                status.Text = UserFailures.Record(ex, "MPC confirmation lists", "The previous list and selected object are retained. Use Refresh lists to retry.").Detail;
                help.SetToolTip(status, status.Text);
                AppLog.Error("MPC-LISTS", ex);
            }
            finally { refresh.Enabled = true; }
        };
        // Picking an entry copies its designation into the box, and Confirmation becomes true.
        current.SelectedIndexChanged += (_, _) => { if (current.SelectedItem is ConfirmationObject o) designation.Text = o.Designation; };
        Controls.Add(refresh);
        var okay = new Button { Text = "Find at MPC", Left = 335, Top = 367, Width = 113 };
        okay.Click += async (_, _) =>
        {
            if (downloading) return;
            downloading = true;
            // Every input is disabled so that Designation and Confirmation cannot change while the
            // download is awaited.
            okay.Enabled = search.Enabled = refresh.Enabled = designation.Enabled = current.Enabled = nameMatches.Enabled = false;
            string content = ""; Exception? failure = null;
            using (status.Work($"Checking MPC for {Designation}…"))
                try
                {
                    // A report that arrives after the form is disposed or after the download has
                    // finished is dropped. Otherwise it could overwrite the error text or touch a
                    // closed form.
                    var progress = new Progress<string>(phase => { if (!IsDisposed && downloading) status.Text = phase; });
                    content = DownloadOverride is null
                        ? await MpcObservations.DownloadAsync(Designation, Confirmation, progress)
                        : await DownloadOverride(Designation, Confirmation, progress);
                    // An empty or whitespace-only reply goes through the same catch path as a
                    // network or parse error, so it is shown as a failure.
                    if (string.IsNullOrWhiteSpace(content)) throw new InvalidDataException("The MPC returned no new observations. Current observations and ephemerides are retained.");
                }
                catch (Exception ex) { failure = ex; AppLog.Error("MPC-OBS", ex); }
            // The form may be closed while the download is awaited; returning here avoids touching
            // disposed controls.
            downloading = false; if (IsDisposed) return;
            okay.Enabled = search.Enabled = refresh.Enabled = designation.Enabled = current.Enabled = nameMatches.Enabled = true;
            if (failure is not null)
            {
                var notice = UserFailures.Record(failure, "MPC observations", "Current observations/ephemerides and this selection are retained. Use Retry at MPC.");
                // The status shows the local time from the recorded notice, for example
                // "[2024-01-05 14:03:22]", followed by the message from
                // MpcObservations.FailureMessage.
                status.Text = $"[{UserFailures.Local(notice.Last):yyyy-MM-dd HH:mm:ss}] {MpcObservations.FailureMessage(failure)}";
                status.ForeColor = Color.DarkRed;
                help.SetToolTip(status, status.Text);
                // The form stays open with the inputs re-enabled, so the same selection can be
                // retried.
                okay.Text = "Retry at MPC";
                return;
            }
            // The result is stored only on success, so on failure DownloadedObservations keeps its
            // earlier value.
            DownloadedObservations = content;
            DialogResult = DialogResult.OK;
            Close();
        };
        Controls.Add(okay);
        // Pressing Enter in the dialog runs the Find at MPC handler.
        AcceptButton = okay;
        help.SetToolTip(designation, "Examples: 875432 (number), 2024 YR4 (provisional), K24Y04R (packed), C/2023 A3 / CK23A030 (comet), 1P/Halley / 0001P (periodic comet), 2I/Borisov / 0002I (interstellar), Ceres (name). The MPC checks names and designations before downloading.");
        help.SetToolTip(refresh, "Reload the complete current NEOCP and PCCP lists from the MPC. PCCP is the Possible Comet Confirmation Page. No historic example is substituted for an unavailable current list.");
        help.SetToolTip(current, "Select a current tracklet. The NEOCP observation API is used for confirmation objects; objects may disappear after confirmation.");
        help.SetToolTip(okay, "Check the designation and retrieve observations. Existing observations and ephemerides stay intact if nothing can be loaded.");
        // The lists load when the form is first displayed, not in the constructor, so status
        // updates appear on a visible form.
        Shown += (_, _) => refresh.PerformClick();
    }

    protected override void Dispose(bool disposing)
    {
        // The tooltip component is not in Controls, so the form does not dispose it with its
        // controls; it is disposed here.
        if (disposing) help.Dispose();
        base.Dispose(disposing);
    }
}
