/*
 * Lists generated cache groups in a grid with checkboxes and lets the user delete the checked
 * groups. Reload scans the cache folder off the UI thread, fills one row per group and keeps each
 * group object in the row's Tag. Sorting, tooltips, copy and export read exact counts from that
 * Tag rather than from the formatted cells. DeleteSelected refuses while busy() is true, asks for
 * confirmation, deletes off the UI thread, passes the chosen group keys to the invalidated
 * callback and then calls Reload again. Optimize toggles between measured widths and the widths
 * saved before measuring.
 */
using System.Globalization;

namespace FindOrbGui;

internal sealed class CachesDialog : Form
{
    internal readonly DataGridView list = new()
    {
        Dock = DockStyle.Fill,
        AllowUserToAddRows = false,
        AllowUserToDeleteRows = false,
        RowHeadersVisible = false,
        ScrollBars = ScrollBars.Both,
        AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells,
        ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize
    };
    private readonly Button columns = new() { Text = "Columns…", AutoSize = true };
    private readonly Button optimal = new() { Text = "Optimal width", AutoSize = true };
    private readonly Button wrap = new() { Text = "Wrap", AutoSize = true };
    private readonly Button export = new() { Text = "Export…", AutoSize = true };
    private readonly UiContextMenu columnMenu = new();
    private readonly UiContextMenu exportMenu = new();
    private readonly Button delete = new() { Text = "Delete selected caches", AutoSize = true };
    private readonly Button refresh = new() { Text = "Refresh", AutoSize = true };
    private readonly Button close = new() { Text = "Close", AutoSize = true };
    private readonly Label summary = new() { Dock = DockStyle.Top, Height = 54 };
    /// <summary>
    /// Replaced on each successful scan; rows reference these objects through their Tag.
    /// </summary>
    private CacheGroup[] groups = Array.Empty<CacheGroup>();
    /// <summary>
    /// Non-null only while the "Optimal width" layout is active; holds the widths to restore on
    /// Reset.
    /// </summary>
    private int[]? savedWidths;
    private readonly UiToolTip tips = new() { AutoPopDelay = 30000 };
    /// <summary>
    /// Receives the keys of the groups chosen for deletion, even if the deletion threw.
    /// </summary>
    private readonly Action<string[]> invalidated;
    /// <summary>
    /// Polled before deleting and after each scan; while it returns true the delete button stays
    /// disabled.
    /// </summary>
    private readonly Func<bool> busy;

    internal CachesDialog(Action<string[]> invalidated, Func<bool> busy)
    {
        this.invalidated = invalidated;
        this.busy = busy;
        Text = "Caches";
        Size = new Size(720, 430);
        MinimumSize = new Size(480, 300);
        StartPosition = FormStartPosition.CenterParent;

        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true };
        buttons.Controls.AddRange(new Control[] { delete, refresh, columns, optimal, wrap, export, close });
        // The Fill grid is added before the summary and button bar so those two claim their top
        // and bottom edges and the grid takes what is left.
        Controls.Add(list);
        Controls.Add(summary);
        Controls.Add(buttons);
        CancelButton = close;
        InitializeTable();
        tips.SetToolTip(list, "Caches are grouped by purpose across every object. Each row gives the complete file count and disk usage. Original observations, saved sessions, logs, user exports and installed astronomy data are preserved.");
        tips.SetToolTip(delete, "Delete only checked cache groups after confirmation. Calculations and downloads must be idle. Results are regenerated when requested. Changed or newly written files are skipped.");
        tips.SetToolTip(refresh, "Rescan every supported cache file and update counts and sizes. No files are deleted.");
        tips.SetToolTip(close, "Close cache management without changing unchecked groups.");
        close.Click += delegate { Close(); };
        refresh.Click += async delegate { await Reload(); };
        delete.Click += async delegate { await DeleteSelected(); };
        // The first scan starts only once the dialog is visible, so the grid is empty until then.
        Shown += async delegate { await Reload(); };
        UiText.Apply(this);
    }

    private void InitializeTable()
    {
        var select = new DataGridViewCheckBoxColumn { Name = "selected", HeaderText = "✓", Width = 32 };
        list.Columns.Add(select);
        list.Columns.Add("group", "Cache group");
        list.Columns.Add("files", "Files");
        list.Columns.Add("bytes", "Bytes");
        string[] headerTips = { "Select this group for deletion. Original data and saved sessions are preserved.", "Purpose of the generated cache, across all objects.", "Complete number of files in this cache group.", "Disk usage in binary units (KiB, MiB, GiB). Hover for exact bytes. Sorting uses the exact byte count." };
        foreach (DataGridViewColumn column in list.Columns)
        {
            column.SortMode = DataGridViewColumnSortMode.Programmatic;
            // Only the checkbox column (index 0) stays editable.
            column.ReadOnly = column.Index > 0;
            column.MinimumWidth = 20;
            // Files and Bytes (index 2 and up) are right-aligned like numbers; the other columns
            // stay left-aligned.
            column.DefaultCellStyle.Alignment = column.HeaderCell.Style.Alignment = column.Index >= 2 ? DataGridViewContentAlignment.MiddleRight : DataGridViewContentAlignment.MiddleLeft;
            column.DefaultCellStyle.WrapMode = DataGridViewTriState.True;
            // headerTips is indexed by column position, so it must hold one entry per column, in
            // the same order.
            column.HeaderCell.ToolTipText = HoverText.Format(UiText.T(headerTips[column.Index]));
            var item = new ToolStripMenuItem(column.HeaderText) { Checked = true, CheckOnClick = true };
            columnMenu.Items.Add(item);
            // Each menu item captures its own column, and hiding or showing it refits the
            // remaining widths.
            item.CheckedChanged += delegate { column.Visible = item.Checked; FitColumns(); };
        }
        // Starting widths only set proportions; FitColumns later scales them to the grid's width.
        list.Columns[1].Width = 340;
        list.Columns[2].Width = 85;
        list.Columns[3].Width = 120;
        list.SortCompare += (_, e) =>
        {
            if (e.Column!.Index == 3)
            {
                // The Bytes cell shows a formatted size string, so comparing cells would sort
                // text; the exact byte count is compared instead.
                e.SortResult = ((CacheGroup)list.Rows[e.RowIndex1].Tag!).Bytes.CompareTo(((CacheGroup)list.Rows[e.RowIndex2].Tag!).Bytes);
                e.Handled = true;
            }
        };
        // Programmatic columns sort only when asked: a header click sorts by that column and a
        // second click reverses it. The rows are compared here because Mono's grid never raises
        // SortCompare; Bytes uses the exact byte count as above.
        list.ColumnHeaderMouseClick += (_, e) =>
        {
            var header = list.Columns[e.ColumnIndex].HeaderCell;
            // The direction comes from the current glyph: an unsorted or descending column sorts
            // ascending (sign 1), an ascending one flips to descending (sign -1).
            int sign = header.SortGlyphDirection == SortOrder.Ascending ? -1 : 1;
            // Columns other than Bytes compare their raw cell values, such as the name strings or
            // the integer file counts.
            list.Sort(Comparer<DataGridViewRow>.Create((a, b) => sign * (e.ColumnIndex == 3 ? ((CacheGroup)a.Tag!).Bytes.CompareTo(((CacheGroup)b.Tag!).Bytes) : Comparer<object>.Default.Compare(a.Cells[e.ColumnIndex].Value, b.Cells[e.ColumnIndex].Value))));
            foreach (DataGridViewColumn column in list.Columns) column.HeaderCell.SortGlyphDirection = SortOrder.None;
            header.SortGlyphDirection = sign > 0 ? SortOrder.Ascending : SortOrder.Descending;
        };
        list.CellToolTipTextNeeded += (_, e) =>
        {
            // The row index is -1 for header cells, which have no group. Exact bytes use invariant
            // grouping, so 1234567 appears as 1,234,567.
            if (e.RowIndex >= 0 && list.Rows[e.RowIndex].Tag is CacheGroup group)
                e.ToolTipText = HoverText.Format($"{UiText.T(group.Name)}\n{group.Files.Length} {UiText.T("files")}\n{group.Bytes.ToString("N0", CultureInfo.InvariantCulture)} bytes");
        };
        columns.Click += delegate { columnMenu.Show(columns, 0, columns.Height); };
        optimal.Click += delegate { Optimize(); };
        wrap.Click += delegate
        {
            // Column 1's current wrap mode decides the new mode for every column, so all columns
            // toggle together.
            var next = list.Columns[1].DefaultCellStyle.WrapMode == DataGridViewTriState.True ? DataGridViewTriState.False : DataGridViewTriState.True;
            foreach (DataGridViewColumn column in list.Columns) column.DefaultCellStyle.WrapMode = next;
        };
        foreach (var format in new[] { "CSV", "TXT", "JSON", "XML", "ODS", "XLS" })
        {
            // The lambda captures this iteration's format, so each menu entry exports its own
            // format.
            exportMenu.Items.Add(format, null, (_, _) => Export(format));
        }
        export.Click += delegate { exportMenu.Show(export, 0, export.Height); };

        var menu = new MenuStrip();
        var view = new ToolStripMenuItem("View");
        view.DropDownItems.Add("Columns…", null, (_, _) => columnMenu.Show(columns, 0, columns.Height));
        view.DropDownItems.Add("Optimal width / Reset", null, (_, _) => Optimize());
        view.DropDownItems.Add("Wrap", null, (_, _) => wrap.PerformClick());
        menu.Items.Add(view);
        Controls.Add(menu);
        var tableMenu = new UiContextMenu();
        tableMenu.Items.Add("Copy", null, (_, _) => CopyTable());
        tableMenu.Items.Add("Export…", null, (_, _) => exportMenu.Show(export, 0, export.Height));
        list.ContextMenuStrip = tableMenu;
        list.KeyDown += (_, e) =>
        {
            // Ctrl+C copies the whole table, the same as the context menu's Copy.
            if (e.Control && e.KeyCode == Keys.C)
            {
                CopyTable();
                e.Handled = true;
            }
        };
        foreach (var (button, text) in new[]
        {
            (columns, "Show or hide individual cache columns. Visible columns are fitted once; manual resizing is retained."),
            (optimal, "Fit column widths to all headings and rows. Click Reset to restore the exact previous widths."),
            (wrap, "Toggle readable wrapping of cache names."),
            (export, "Export the complete cache table with exact file and byte counts.")
        }) tips.SetToolTip(button, text);
        // Registered before the constructor's Reload handler, so widths are fitted once on first
        // show.
        Shown += delegate { FitColumns(); };
    }

    /// <summary>
    /// Scales every visible column so that their widths fill the grid's client width minus a
    /// scrollbar and 3 pixels. For example, with widths 32, 340, 85 and 120 (total 577) and 680
    /// pixels available, the group column becomes 340/577×680, which truncates to 400. Each width
    /// is kept at 20 or more, the available width at 80 or more, and the total at 1 or more so the
    /// division cannot be by zero.
    /// </summary>
    private void FitColumns()
    {
        var visible = list.Columns.Cast<DataGridViewColumn>().Where(c => c.Visible).ToArray();
        var total = visible.Sum(c => c.Width);
        foreach (var column in visible)
            column.Width = Math.Max(20, (int)((double)column.Width / Math.Max(1, total) * Math.Max(80, list.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 3)));
    }
    private void Optimize()
    {
        // A second call restores the saved widths exactly by column index and switches the button
        // back.
        if (savedWidths != null)
        {
            for (var i = 0; i < savedWidths.Length; i++) list.Columns[i].Width = savedWidths[i];
            savedWidths = null;
            optimal.Text = UiText.T("Optimal width");
            return;
        }
        // The widths are saved before measuring so that Reset can undo both the measuring and the
        // refit.
        savedWidths = list.Columns.Cast<DataGridViewColumn>().Select(c => c.Width).ToArray();
        foreach (DataGridViewColumn column in list.Columns)
        {
            var values = list.Rows.Cast<DataGridViewRow>().Select(r => r.Cells[column.Index].Value?.ToString() ?? "").Prepend(column.HeaderText);
            // Width is the widest of the header and the cell texts plus 18 pixels of padding, and
            // at least 24. A 100-pixel name gives 118.
            column.Width = Math.Max(24, values.Max(s => TextRenderer.MeasureText(s, list.Font).Width + 18));
        }
        FitColumns();
        optimal.Text = UiText.T("Reset");
    }
    /// <summary>
    /// Copies all rows in their current display order, as tab-separated text. Bytes are written as
    /// exact integers rather than the formatted sizes, and visibility of columns is ignored.
    /// </summary>
    private void CopyTable()
    {
        var header = string.Join('\t', new[] { "Cache group", "Files", "Bytes" }.Select(UiText.T));
        var rows = list.Rows.Cast<DataGridViewRow>().Select(r => {
            var group = (CacheGroup)r.Tag!;
            return UiText.T(group.Name) + "\t" + group.Files.Length + "\t" + group.Bytes;
        });
        Clipboard.SetText(header + Environment.NewLine + string.Join(Environment.NewLine, rows));
    }
    private void Export(string format)
    {
        // The filter and default name follow the chosen format, so "CSV" gives "CSV|*.csv" and
        // "caches.csv".
        using var dialog = new SaveFileDialog { Filter = format + "|*." + format.ToLowerInvariant(), FileName = "caches." + format.ToLowerInvariant() };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // Export failures are shown in a message box and leave the grid unchanged.
        try
        {
            TableExporter.ExportCells(dialog.FileName, format,
                new[] { "Cache group", "Files", "Bytes" }.Select(UiText.T).ToArray(),
                list.Rows.Cast<DataGridViewRow>().Select(r => {
                    var group = (CacheGroup)r.Tag!;
                    return new object[] { UiText.T(group.Name), group.Files.Length, group.Bytes };
                }).ToArray());
        }
        catch (Exception error) { UiMessage.Show(this, UserFailures.Record(error, "Exporting cache table", "The cache data are retained.").Detail, "OrbitWorkbench", MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }

    private async Task Reload()
    {
        // Both buttons stay disabled during the scan, so a second scan or a deletion cannot start
        // against rows that are about to be replaced.
        delete.Enabled = refresh.Enabled = false;
        summary.Text = UiText.T("Scanning cache files…");
        try
        {
            groups = await Task.Run(() => CacheCatalog.Scan(AppPaths.Home));
            // The dialog may have been closed while the scan ran, and then its controls must not
            // be touched.
            if (IsDisposed) return;
            list.Rows.Clear();
            foreach (var group in groups)
            {
                var row = list.Rows.Add(false, UiText.T(group.Name), group.Files.Length, CacheCatalog.Size(group.Bytes));
                // The Tag is what sorting, tooltips, copying, export and deletion read, so every
                // row needs it.
                list.Rows[row].Tag = group;
            }
            // The totals are summed over all scanned groups, regardless of which rows are checked
            // or visible.
            summary.Text = UiText.T("Select cache groups to delete. Observations and saved sessions are preserved.") + Environment.NewLine + groups.Sum(g => g.Files.Length) + " " + UiText.T("files") + " — " + CacheCatalog.Size(groups.Sum(g => g.Bytes));
        }
        catch (Exception error) { if (!IsDisposed) UiMessage.Show(this, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] " + error.Message + "\nchat=sample_channel", "OrbitWorkbench", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        finally
        {
            if (!IsDisposed)
            {
                refresh.Enabled = true;
                // Refresh always returns, but delete returns only when nothing is busy at the
                // moment the scan ends.
                delete.Enabled = !busy();
            }
        }
    }

    private async Task DeleteSelected()
    {
        // Checked again at click time because work may have started since the last scan enabled
        // the button.
        if (busy())
        {
            UiMessage.Show(this, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] " + UiText.T("Wait for calculations and downloads to finish before deleting caches."), "OrbitWorkbench", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // Commits a checkbox the user has just clicked but not left, so that it counts as checked.
        list.EndEdit();
        var selected = list.Rows.Cast<DataGridViewRow>()
            .Where(r => r.Cells[0].Value is true)
            .Select(r => (CacheGroup)r.Tag!)
            .ToArray();
        // With nothing checked it returns silently, without a prompt.
        if (selected.Length == 0) return;
        var names = string.Join(Environment.NewLine, selected.Select(g => UiText.T(g.Name) + ": " + g.Files.Length + " " + UiText.T("files") + ", " + CacheCatalog.Size(g.Bytes)));
        if (MessageBox.Show(this, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] " + UiText.T("Delete the selected cache groups? Original observations and saved sessions are preserved.") + Environment.NewLine + names, UiText.T("Caches"), MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        delete.Enabled = refresh.Enabled = false;
        try
        {
            var result = await Task.Run(() => CacheCatalog.Delete(AppPaths.Home, selected));
            // The log records which groups were requested along with the deleted and skipped
            // counts and the byte total that the deletion reports.
            AppLog.Write("CACHE-CLEAR", $"groups={string.Join(',', selected.Select(g => g.Key))}; deleted={result.Deleted}; skipped_changed={result.SkippedChanged}; bytes={result.Bytes}");
        }
        catch (Exception error) { UiMessage.Show(this, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] " + error.Message + "\nchat=sample_channel", "OrbitWorkbench", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        finally { invalidated(selected.Select(g => g.Key).ToArray()); }
        // Runs after the deletion whether or not it threw; the rescan shows what remains and
        // re-enables the buttons.
        await Reload();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // These components are not children in Controls, so the form's own disposal does not
            // reach them.
            tips.Dispose();
            columnMenu.Dispose();
            exportMenu.Dispose();
        }
        base.Dispose(disposing);
    }
}
