/*
 * Builds two dialogs on the main form and attaches three kinds of context-menu helpers. The
 * incident dialog re-reads the recorded failures every second and closes itself once its countdown
 * reaches zero. The session dialog routes every button through one runner that reloads the list on
 * success and reports errors inline. The time menu is rebuilt on each opening and fills in solar
 * events asynchronously, and a request counter makes sure only the latest opening updates it.
 * Sizes are design pixels scaled by DisplayDpi over 96, and each dialog is shown through
 * UiText.ShowDialog with this form as owner.
 */
using System.Drawing.Printing;
using System.IO.Compression;
using System.Text.Json;

namespace FindOrbGui;

internal sealed partial class MainForm
{
    private void ShowFailureDialog()
    {
        // Returns early once the main form is disposed, because it serves as the owner and as the
        // DPI source for the dialog.
        if (IsDisposed)
            return;
        using Form dialog = new();
        dialog.Text = UiText.T("Incidents to resolve · close when recovery is confirmed");
        dialog.StartPosition = FormStartPosition.CenterParent;
        // Scales from 96-DPI design pixels: at 144 DPI the width becomes 980 * 144 / 96 = 1470.
        // The minimum size on the next lines is not scaled.
        dialog.Width = (int)(980 * DisplayDpi.Of(this) / 96d);
        dialog.Height = (int)(590 * DisplayDpi.Of(this) / 96d);
        dialog.MinimumSize = new Size(720, 460);
        TextBox text = new();
        text.Multiline = true; text.ReadOnly = true; text.WordWrap = true; text.ScrollBars = ScrollBars.Vertical;
        text.Dock = DockStyle.Fill;
        text.Margin = new Padding((int)Math.Round(8d * DisplayDpi.Of(this) / 96d));
        Label recovery = new() { Dock = DockStyle.Bottom, Height = (int)Math.Round(58d * DisplayDpi.Of(this) / 96d), Padding = new Padding((int)Math.Round(8d * DisplayDpi.Of(this) / 96d)) };
        Panel actions = new() { Dock = DockStyle.Bottom, Height = (int)Math.Round(50d * DisplayDpi.Of(this) / 96d) };
        Button copy = new() { Text = UiText.T("Copy all incidents"), Left = (int)Math.Round(8d * DisplayDpi.Of(this) / 96d), Top = (int)Math.Round(10d * DisplayDpi.Of(this) / 96d), Width = (int)Math.Round(150d * DisplayDpi.Of(this) / 96d) };
        // Copies the whole composed incident text as it is currently displayed.
        copy.Click += (_, _) => Clipboard.SetText(text.Text);
        Button retry = new() { Text = UiText.T("Retry session save"), Left = copy.Right + (int)Math.Round(8d * DisplayDpi.Of(this) / 96d), Top = (int)Math.Round(10d * DisplayDpi.Of(this) / 96d), Width = (int)Math.Round(150d * DisplayDpi.Of(this) / 96d) };
        // The retry button is disabled while the retry runs, so it cannot start twice. Afterwards
        // it stays enabled only if sessionSaveFailed is still set.
        retry.Click += async (_, _) =>
        {
            retry.Enabled = false;
            await RetrySessionSave();
            retry.Enabled = sessionSaveFailed;
        };
        actions.Controls.Add(retry);
        actions.Controls.Add(copy);
        dialog.Controls.Add(text);
        dialog.Controls.Add(actions);
        dialog.Controls.Add(recovery);
        // The countdown keeps its state across ticks. Observe receives each fresh snapshot: a null
        // result is shown as open, and a number is the seconds left before the dialog closes
        // itself.
        FailureRecoveryCountdown countdown = new();
        // May be called from any thread. Off the UI thread it re-queues itself with BeginInvoke,
        // and does nothing if the handle is not created yet. An InvalidOperationException from a
        // handle destroyed in the meantime is swallowed.
        void RefreshIncidents()
        {
            if (dialog.IsDisposed || dialog.Disposing) return;
            if (dialog.InvokeRequired)
            {
                if (dialog.IsHandleCreated)
                {
                    try { dialog.BeginInvoke(new Action(RefreshIncidents)); }
                    catch (InvalidOperationException) { }
                }
                return;
            }
            IReadOnlyList<FailureNotice> incidents = UserFailures.Snapshot();
            // Incidents are joined with a dashed separator line between blank lines, in snapshot
            // order.
            string composed = string.Join("\r\n\r\n--------------------\r\n\r\n", incidents.Select(n => n.Detail));
            // Assigning only when the text differs avoids resetting the caret and scroll position
            // on every one-second tick.
            if (text.Text != composed)
                text.Text = composed;
            // Keeps the retry button in step with sessionSaveFailed even when that flag changes
            // outside this dialog.
            retry.Enabled = sessionSaveFailed;
            double? remaining = countdown.Observe(incidents);
            DateTimeOffset now = DateTimeOffset.Now;
            recovery.Text = $"[{now:yyyy-MM-dd HH:mm:ss}] " + UiText.T(remaining is null ? "Status: open / recovery unconfirmed" : "Status: verified resolved");
            recovery.BackColor = remaining is null ? Color.LightYellow : Color.Honeydew;
            recovery.ForeColor = remaining is null ? Color.DarkRed : Color.DarkGreen;
            // Example: closeIn = 61.2 is rounded up to 62 seconds and shown as 01:02, and the
            // expected closing time is now plus 61.2 seconds.
            if (remaining is double closeIn)
            {
                recovery.Text += "\r\n" + UiText.T("Closes in: ") + TimeSpan.FromSeconds(Math.Ceiling(closeIn)).ToString(@"mm\:ss")
                    + " · " + UiText.T("Expected closing time: ") + now.AddSeconds(closeIn).ToString("yyyy-MM-dd HH:mm:ss");
                // At zero or below, each shown incident is logged with its feature, last time
                // (round-trip format) and count, and then the dialog closes.
                if (closeIn <= 0)
                {
                    AppLog.Write("MESSAGE-AUTO-CLOSE", "chat=my_find_orbit; all displayed incidents remain verified resolved; " + string.Join(";", incidents.Select(n => $"{n.Feature}/{n.Last:o}/{n.Count}")));
                    dialog.Close();
                }
            }
        }
        // The timer ticks on the UI thread. It starts only when the dialog is shown, right after
        // an immediate first refresh, so the text is never empty at first display.
        System.Windows.Forms.Timer timer = new() { Interval = 1000 };
        timer.Tick += (_, _) => RefreshIncidents();
        dialog.Shown += (_, _) => { RefreshIncidents(); timer.Start(); };
        UiText.ShowDialog(dialog, this);
    }


    /// <summary>
    /// A save, load, backup, delete, export or import failure is caught in Run, logged, and written
    /// into the details label with a timestamp. The dialog stays open.
    /// </summary>
    private void ManageNamedSessions()
    {
        using Form dialog = new();
        dialog.Text = "Sessions";
        dialog.StartPosition = FormStartPosition.CenterParent;
        dialog.Width = (int)(920 * DisplayDpi.Of(this) / 96d); dialog.Height = (int)(590 * DisplayDpi.Of(this) / 96d);
        ListBox list = new() { Dock = DockStyle.Fill };
        Panel side = new() { Dock = DockStyle.Right, Width = (int)Math.Round(195d * DisplayDpi.Of(this) / 96d), Padding = new Padding((int)Math.Round(10d * DisplayDpi.Of(this) / 96d)) };
        TextBox name = new() { Dock = DockStyle.Top };
        Label details = new() { Dock = DockStyle.Top, Height = Font.Height * 5, Text = "Eight most recent saved sessions" };
        // Rebuilds the list from NamedSessions.List after every successful action, so deletes and
        // saves show at once.
        void Reload() { list.Items.Clear(); list.Items.AddRange(NamedSessions.List()); }
        async Task Run(Func<Task> action)
        {
            try { await action(); Reload(); }
            catch (Exception ex) { AppLog.Error("SESSIONS", ex); details.Text = $"[{Stamp()}] {ex.Message} · chat=my_find_orbit"; }
        }
        void AddButton(string text, int x, int width, int row, Func<Task> action)
        {
            // Button rows start at y = 285 and step 35 pixels, so row 2 sits at 355. These
            // vertical offsets are not DPI-scaled, while callers pass scaled x and width.
            Button button = new() { Text = text, Left = x, Top = 285 + row * 35, Width = width, Height = 27 };
            button.Click += async (_, _) => await Run(action);
            dialog.Controls.Add(button);
        }
        Task Save()
        {
            // Throwing here lets Run show the message in the details label instead of saving.
            if (objectDocument is null) throw new InvalidDataException("Load observations before saving a session.");
            NamedSessions.Save(name.Text, CaptureWorkspace());
            return Task.CompletedTask;
        }
        async Task Load()
        {
            // Does nothing without a selection. After a successful load the dialog closes, and
            // Run's Reload then refills a list that is no longer shown.
            if (list.SelectedItem is NamedSession item) { await LoadSessionArchive(item.Archive); dialog.Close(); }
        }
        Task Backup()
        {
            if (list.SelectedItem is NamedSession item) details.Text = "Backup: " + NamedSessions.Backup(item);
            return Task.CompletedTask;
        }
        Task Delete()
        {
            if (list.SelectedItem is NamedSession item) NamedSessions.Delete(item);
            return Task.CompletedTask;
        }
        Task Export()
        {
            using SaveFileDialog saveDialog = new() { Filter = "OrbitWorkbench session (*.owb-session)|*.owb-session", FileName = (name.Text.Length > 0 ? name.Text : "OrbitWorkbench") + ".owb-session" };
            if (UiText.ShowDialog(saveDialog, dialog) == DialogResult.OK)
            {
                // With a session selected, its stored archive is copied as is; otherwise the
                // current workspace is captured and exported.
                if (list.SelectedItem is NamedSession existing) NamedSessions.Copy(existing.Archive, saveDialog.FileName);
                else SessionArchive.Export(CaptureWorkspace(), saveDialog.FileName);
            }
            return Task.CompletedTask;
        }
        async Task Import()
        {
            using OpenFileDialog openDialog = new() { Filter = "OrbitWorkbench session (*.owb-session)|*.owb-session" };
            if (UiText.ShowDialog(openDialog, dialog) == DialogResult.OK) { await LoadSessionArchive(openDialog.FileName); dialog.Close(); }
        }
        // Copies the selected session's name into the box that Save and Export read.
        list.SelectedIndexChanged += (_, _) => { if (list.SelectedItem is NamedSession item) name.Text = item.Name; };
        side.Controls.Add(details); side.Controls.Add(name);
        dialog.Controls.Add(list); dialog.Controls.Add(side);
        // Rows 2 and 3 each hold two buttons, with the second button offset from side.Left by 88
        // or 120 scaled pixels.
        AddButton("Save current", side.Left, side.Width - DpiSize(20), 0, Save);
        AddButton("Load selected", side.Left, side.Width - DpiSize(20), 1, Load);
        AddButton("Backup", side.Left, DpiSize(78), 2, Backup);
        AddButton("Delete", side.Left + DpiSize(88), DpiSize(100), 2, Delete);
        AddButton("Export session", side.Left, DpiSize(110), 3, Export);
        AddButton("Import archive", side.Left + DpiSize(120), DpiSize(105), 3, Import);
        Reload();
        UiText.ShowDialog(dialog, this);
    }

    private void AttachViewUtilities(Control view, string name)
    {
        ContextMenuStrip menu = new();
        // Reset zoom dispatches on which known view this control is; any other control is only
        // repainted.
        menu.Items.Add("Reset zoom", null, (_, _) => { if (view == orbitView) orbitView.ResetView(); else if (view == scatterView) scatterView.ResetView(); else if (view == skyView) skyView.ResetView(); else if (view == elementsView) elementsView.ResetViewport(); else view.Invalidate(); });
        foreach (string format in new[] { "png", "jpg", "svg" })
            menu.Items.Add("Save " + format.ToUpperInvariant() + " as…", null, (_, _) => SaveGraphic(view, name, format));
        foreach (string format in new[] { "csv", "json" })
            menu.Items.Add(format.ToUpperInvariant() + " series", null, (_, _) => Export(format));
        view.ContextMenuStrip = menu;
        // Ctrl+C renders the view through WithViewImage and puts a bitmap loaded from the
        // resulting path on the clipboard. SuppressKeyPress keeps the keystroke from reaching the
        // control.
        view.KeyDown += (_, e) => { if (e.Control && e.KeyCode == Keys.C) { WithViewImage(view, name, false, path => Clipboard.SetImage(new Bitmap(path))); e.SuppressKeyPress = true; } };
    }


    private void AddViewMenu(ContextMenuStrip menu, Control control)
    {
        // Saves text, not an image: originalView contributes its AllText, and any other control
        // contributes its Text, under a default file name.
        menu.Items.Add("Save view as SVG…", null, (_, _) => SaveText(control == originalView ? originalView.AllText : control.Text, "orbitworkbench.txt"));
    }


    private void AttachTimeMenu(UiContextMenu menu, Func<TimeZoneInfo> zone, Func<DateTime> current, Action<DateTime> choose)
    {
        // Captured by the Opening handler and bumped on every opening. After each await, results
        // are applied only if issued still equals request, so a slow computation from an earlier
        // opening cannot write into a rebuilt menu.
        long request = 0;
        menu.Opening += async (_, _) =>
        {
            long issued = ++request;
            menu.Items.Clear();
            TimeZoneInfo timeZone = zone();
            void AddTime(string label, DateTime utc)
            {
                // Each item shows and returns the UTC instant converted into the zone read once
                // for this opening.
                menu.Items.Add(UiText.T(label) + " · " + TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utc, DateTimeKind.Utc), timeZone).ToString("yyyy-MM-dd HH:mm:ss"), null,
                    (_, _) => choose(TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utc, DateTimeKind.Utc), timeZone)));
            }
            AddTime("Now", DateTime.UtcNow);
            if (orbitView.ObservationFirstUtc is DateTime first)
                AddTime("First observation", first);
            if (orbitView.ObservationLastUtc is DateTime last)
                AddTime("Last observation", last);
            menu.Items.Add("Calendar / clock…", null, (_, _) =>
            {
                // current() is treated as wall time in that zone and converted to UTC for the
                // picker, and the pick is converted back before choose receives it.
                DateTime utc = TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(current(), DateTimeKind.Unspecified), timeZone);
                if (UtcPickerDialog.Choose(this, utc, out DateTime chosen))
                    choose(TimeZoneInfo.ConvertTimeFromUtc(chosen, timeZone));
            });
            // A disabled placeholder stands in while events compute. It is later removed, or
            // reused for a hint or an error.
            ToolStripItem pending = menu.Items.Add(UiText.T("Computing solar events…"));
            pending.Enabled = false;
            try
            {
                // Without a surface observer location, the placeholder becomes a hint and no solar
                // events are computed.
                if (!TerrainHorizon.TryLocation(Options(0, true, ""), ephemStation.Text, out double lat, out double lon))
                {
                    pending.Text = UiText.T("Choose a surface observer to calculate solar events.");
                    return;
                }
                using (status.Work("Computing solar events…"))
                {
                    // Reuses the cached elevation only when the cached latitude and longitude
                    // match exactly; any other location is fetched again.
                    double height = pvgisElevation is double cached && pvgisLatitude == lat && pvgisLongitude == lon
                        ? cached
                        : await TerrainHorizon.GetElevationAsync(lat, lon, CancellationToken.None);
                    DateTime day = current().Date;
                    // The event calculation runs off the UI thread for the date part of current()
                    // in the chosen zone.
                    SolarEvent[] events = await Task.Run(() => SolarTimeEvents.Calculate(day, timeZone, lat, lon, height, CoreService.DefaultJplFile));
                    if (IsDisposed || issued != request)
                        return;
                    menu.Items.Remove(pending);
                    pending.Dispose();
                    foreach (SolarEvent solarEvent in events)
                    {
                        // Events without a time on this date stay listed but disabled, so the user
                        // sees that they were checked.
                        if (solarEvent.Utc is DateTime eventUtc)
                            AddTime(solarEvent.Name, eventUtc);
                        else
                            menu.Items.Add(UiText.T(solarEvent.Name) + " · " + UiText.T("No event on this date")).Enabled = false;
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors from a stale opening or a disposed form are dropped. Otherwise the
                // failure is recorded with an alternative suggestion, and its inline text replaces
                // the placeholder.
                if (!IsDisposed && issued == request)
                {
                    FailureNotice notice = UserFailures.Record(ex, "Computing solar events", "Choose Now, an observation date, or the calendar instead.", null, false);
                    pending.Text = notice.Inline;
                }
            }
        };
    }
}
