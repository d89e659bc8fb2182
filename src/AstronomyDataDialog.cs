/*
 * A fixed-size Windows dialog lists every astronomy data item with a checkbox and a status label.
 * After the form is shown, it checks each item on a background thread, then lets the user download
 * and install the selected items. Per-item results sit in the nullable verified array, and
 * RefreshStatus derives labels, button text and enablement from it. While InstallAsync runs, it
 * owns the cancellation source, which turns Close into Cancel and blocks closing the form. Each
 * install attempt ends by clearing verified and re-running verification, so the statuses reflect
 * what is on disk again.
 */
using System.Diagnostics;

namespace FindOrbGui;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class AstronomyDataDialog : Form
{
    /// <summary>
    /// selection, statuses and verified are parallel to AstronomyDataInstaller.Items by index;
    /// onChanged is invoked after an install completes without an exception.
    /// </summary>
    private readonly Action onChanged; private readonly CheckBox[] selection = new CheckBox[AstronomyDataInstaller.Items.Length];
    private readonly Label[] statuses = new Label[AstronomyDataInstaller.Items.Length];
    private readonly UiToolTip tips = new UiToolTip();

    /// <summary>
    /// cancellation is non-null only while an install runs; validation is cancelled on disposal to
    /// stop verification.
    /// </summary>
    private CancellationTokenSource? cancellation; private readonly CancellationTokenSource validation = new();
    private readonly ActivityStatus message = new() { AutoSize = false };
    private readonly Button install = new() { Text = "Download and install missing data" };
    private readonly Button close = new() { Text = "Close" };
    private readonly InstallBar progress = new();
    /// <summary>
    /// null means not yet checked, true installed, false missing or failing verification.
    /// </summary>
    private readonly bool?[] verified = new bool?[AstronomyDataInstaller.Items.Length];
    /// <summary>
    /// verifyingIndex is -1 when no item is being checked; verificationTask lets overlapping
    /// callers share one verification pass.
    /// </summary>
    private int verifyingIndex = -1; private Task? verificationTask;

    public AstronomyDataDialog(Action onChanged, bool installAll = false)
    {
        this.onChanged = onChanged; Text = "Install astronomy data…"; StartPosition = FormStartPosition.CenterParent;
        // Rows beyond the first three add 32 pixels each, e.g. 5 items give extra = 64, and every
        // lower control is shifted by extra.
        int extra = Math.Max(0, AstronomyDataInstaller.Items.Length - 3) * 32; ClientSize = new(570, 336 + extra); FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false;
        var intro = new Label { Left = 14, Top = 14, Width = 540, Height = 48, Text = "One click downloads the missing files from JPL and Project Pluto, extracts the archive, and installs everything in the correct data folder. This can take several minutes." }; Controls.Add(intro);
        for (int i = 0; i < AstronomyDataInstaller.Items.Length; i++)
        {
            AstronomyDataItem item = AstronomyDataInstaller.Items[i]; int top = 75 + i * 32;
            // By default only the first three items are checked unless installAll is set.
            var check = new CheckBox { Left = 16, Top = top, Width = 385, Height = 24, Checked = installAll || i < 3, AutoEllipsis = true, Text = $"{item.Name} — {item.Role}" }; selection[i] = check; Controls.Add(check); tips.SetToolTip(check, item.Name + "\n" + item.Role + "\n" + item.FileName + "\nDownload: " + CacheCatalog.Size(item.DownloadBytes) + "\n" + item.Source);
            check.CheckedChanged += (_, _) => RefreshStatus();
            var status = new Label { Left = 412, Top = top, Width = 140, Height = 24, TextAlign = ContentAlignment.TopRight }; statuses[i] = status; Controls.Add(status);
        }
        progress.SetBounds(14, 179 + extra, 540, 27); Controls.Add(progress);
        message.SetBounds(14, 214 + extra, 540, 22); Controls.Add(message);
        install.SetBounds(14, 250 + extra, 274, 30); tips.SetToolTip(install, "Download the selected missing astronomy files from their providers, verify them, extract archives and install them in the correct folder. Existing verified files are retained. Cancel stops the current download."); install.Click += async (_, _) => await InstallAsync(); Controls.Add(install);
        // While an install runs this button cancels it instead of closing.
        close.SetBounds(469, 250 + extra, 85, 30); close.Click += (_, _) => { if (cancellation is null) Close(); else cancellation.Cancel(); }; Controls.Add(close);
        var catalogues = new Button { Text = "Star catalogues…", Left = 14, Top = 291 + extra, Width = 180, Height = 28 };
        catalogues.Click += (_, _) => { using var dialog = new StarCatalogDialog(); UiText.ShowDialog(dialog, this); }; Controls.Add(catalogues);
        tips.SetToolTip(catalogues, "Find existing local Gaia / GRAPPA and UCAC4 catalogues, select another catalogue folder, or download and install UCAC4 automatically. Alternative Gaia servers and cached fields are used when no local catalogue covers the chart.");
        Disposed += (_, _) => { validation.Cancel(); validation.Dispose(); tips.Dispose(); };
        // Closing is refused during an install and requests cancellation instead; the user can
        // close once InstallAsync's finally clears cancellation.
        FormClosing += (_, args) => { if (cancellation is not null) { cancellation.Cancel(); args.Cancel = true; } };
        RefreshStatus();
        // Verification starts only once the form is visible; with installAll the install follows
        // after that pass finishes.
        Shown += async (_, _) => { await VerifyStatusAsync(); if (installAll && !IsDisposed) await InstallAsync(); };
    }
    private async Task VerifyStatusAsync()
    {
        // A pass already in progress is awaited rather than started twice, so only one sequential
        // loop touches verified at a time.
        if (verificationTask is not null && !verificationTask.IsCompleted) { await verificationTask; return; }
        verificationTask = VerifySequentiallyAsync(); await verificationTask;
    }
    private async Task VerifySequentiallyAsync()
    {
        try
        {
            // Items are checked one by one in index order, and each result is shown as soon as it
            // is known.
            for (int i = 0; i < verified.Length; i++)
            {
                if (IsDisposed || validation.IsCancellationRequested) return;
                AstronomyDataItem item = AstronomyDataInstaller.Items[i];
                // current is a per-iteration copy so the progress closure compares against this
                // item's index, not the loop variable.
                verifyingIndex = i; statuses[i].Text = UiText.T("Checking…"); message.Text = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {UiText.T("Verifying")} {item.Name} ({item.FileName})"; int current = i;
                var watch = Stopwatch.StartNew();
                IProgress<FileHashProgress> reporter = new Progress<FileHashProgress>(state =>
                {
                    // Reports arrive on the UI thread possibly late; once verifyingIndex has moved
                    // on, a stale report from an earlier item is dropped.
                    if (IsDisposed || verifyingIndex != current) return;
                    progress.UpdateState(new(item.Name, state.Cached ? "Reusing verified data" : state.Waiting ? "Waiting for verification" : "Verifying", state.Completed, state.Total, watch.Elapsed));
                });
                CancellationToken token = validation.Token;
                // The dialog may have been closed during hashing, so disposal and cancellation are
                // rechecked before touching controls.
                bool ok = await Task.Run(() => AstronomyDataInstaller.IsInstalledCancellable(item, token, reporter.Report), token); if (IsDisposed || validation.IsCancellationRequested) return;
                verified[i] = ok; RefreshStatus();
            }
            verifyingIndex = -1;
        }
        catch (OperationCanceledException) when (validation.IsCancellationRequested) { }
        catch (Exception failure)
        {
            // Unchecked items stay null after a failure, so the install button remains disabled
            // until a later pass completes.
            if (!IsDisposed)
            {
                FailureNotice notice = UserFailures.Record(failure, "Checking astronomy data",
                    "Installed provider files are retained. Retry the availability check after correcting the storage problem.");
                message.Text = notice.Inline;
            }
        }
    }
    private void RefreshStatus()
    {
        // selected counts items that are unverified-bad and checked; missing counts all bad items.
        int selected = 0; int missing = 0;
        for (int i = 0; i < AstronomyDataInstaller.Items.Length; i++)
        {
            // destination is only used to tell a damaged existing file from an absent one.
            string destination = AstronomyDataInstaller.Target(AstronomyDataInstaller.Items[i]);
            bool ok;
            // Unchecked items get grey text and are left out of both counts.
            if (verified[i] is bool current) ok = current;
            else { statuses[i].Text = UiText.T(i == verifyingIndex ? "Checking…" : "Not yet checked"); statuses[i].ForeColor = Color.DimGray; continue; }
            // A file that exists but failed verification reads "Repair needed"; no file reads
            // "Missing".
            statuses[i].Text = ok ? "Installed" : File.Exists(destination) ? "Repair needed" : "Missing";
            statuses[i].ForeColor = ok ? Color.DarkGreen : Color.DarkRed;
            if (!ok && selection[i]?.Checked == true) selected++;
            if (!ok) missing++;
        }
        // Any unchecked item keeps installing disabled until every status is known.
        if (verified.Any(v => v is null))
        {
            install.Text = UiText.T("Checking astronomy data…"); install.Enabled = false; return;
        }
        // For example selected = 1 gives "Download and install 1 missing file", selected = 3 gives
        // "…3 missing files".
        install.Text = missing == 0 ? "All astronomy data installed" : selected == 0 ? "Select data to install" : $"Download and install {selected} missing file{(selected == 1 ? "" : "s")}";
        // Also disabled while an install is running.
        install.Enabled = verified.All(v => v is not null) && selected != 0 && cancellation is null;
        if (verified.Any(v => v is null)) return;
        // With nothing missing, the bar is drawn full as 1 of 1.
        if (missing == 0)
        {
            progress.UpdateState(new("Astronomy data", "Complete", 1, 1, TimeSpan.Zero));
            message.Text = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] All astronomy data are ready.";
        }
        else message.Text = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {selected} file(s) will be downloaded automatically.";
    }
    private async Task InstallAsync()
    {
        // Guards against a second click starting a parallel install.
        if (cancellation is not null) return;
        // operation is disposed when the method ends; close becomes Cancel for the duration.
        cancellation = new(); bool wasCancelled = false; install.Enabled = false; close.Text = "Cancel"; using var operation = message.Work("Downloading and installing astronomy data…");
        // Checkboxes are locked so the selection cannot change mid-install.
        foreach (CheckBox choice in selection) choice.Enabled = false;
        // File names of every checked item, in Items order, are passed to the installer.
        string[] selectedFiles = selection.Select((choice, index) => (choice, index)).Where(item => item.choice.Checked).Select(item => AstronomyDataInstaller.Items[item.index].FileName).ToArray();
        // Progress is created on the UI thread, so its callback updates controls there.
        var progressReporter = new Progress<AstronomyInstallProgress>(state =>
        {
            progress.UpdateState(state);
            message.Text = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {state.Step}: {state.Item}";
        });
        try
        {
            int installed = 0;
            try
            {
                // The installer runs on the thread pool and returns a count that is only logged.
                installed = await Task.Run(() => AstronomyDataInstaller.InstallMissingAsync(progressReporter, cancellation.Token, selectedFiles));
                AppLog.Write("DATA-INSTALL", $"Completed; installed={installed}");
                // verified is reset so statuses show unchecked and are re-derived from disk.
                onChanged(); Array.Fill(verified, null); await VerifyStatusAsync();
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
            {
                // Only cancellation requested through this dialog's source counts as a user
                // cancel; other cancellations fall to the next handler.
                wasCancelled = true; AppLog.Write("DATA-INSTALL", "Cancelled by user");
            }
            catch (OperationCanceledException failure)
            {
                // A cancellation not requested here is reported as a warning.
                FailureNotice notice = UserFailures.Record(failure, "Astronomy data installation",
                    "Verified installed files are kept; the incomplete download is not installed.");
                UiMessage.Show(this, notice.Detail, "OrbitWorkbench", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (Exception failure) {
                // Other failures are logged and shown as an error, then statuses are re-verified.
                AppLog.Error("DATA-INSTALL chat=my_find_orbit", failure);
            UiMessage.Show(this, UserFailures.Record(failure, "Astronomy data installation",
                    "Verified installed files are kept; the failed download is not installed.").Detail, "OrbitWorkbench", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Array.Fill(verified, null); await VerifyStatusAsync();
            }
        }
        finally
        {
            // Runs on every outcome: releasing cancellation restores Close and allows closing,
            // checkboxes are re-enabled and statuses re-verified.
            cancellation.Dispose(); cancellation = null; close.Text = "Close"; foreach (CheckBox choice in selection) choice.Enabled = true; Array.Fill(verified, null); await VerifyStatusAsync();
            // Written after verification so the cancel notice replaces its status message.
            if (wasCancelled) message.Text = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] Download cancelled. Installed files are kept.";
        }
    }
    private sealed class InstallBar : Control
    {
        /// <summary>
        /// 0 of 1 bytes draws an empty bar before any update arrives.
        /// </summary>
        private AstronomyInstallProgress state = new("Ready", "Waiting", 0, 1, TimeSpan.Zero);
        public InstallBar()
        {
            // Double buffering avoids flicker from frequent repaints during progress updates.
            DoubleBuffered = true; Font = new("Segoe UI", 8.25f);
        }
        public void UpdateState(AstronomyInstallProgress value) { state = value; Invalidate(); }
        protected override void OnPaint(PaintEventArgs args)
        {
            base.OnPaint(args); var r = ClientRectangle; args.Graphics.Clear(Color.FromArgb(235, 239, 244));
            // Math.Max keeps a zero total from dividing by zero; the fraction is clamped to 0..1.
            double fraction = Math.Clamp((double)state.CompletedBytes / Math.Max(1L, state.TotalBytes), 0, 1);
            using (var fill = new SolidBrush(Color.FromArgb(58, 125, 194))) args.Graphics.FillRectangle(fill, 0, 0, (int)(r.Width * fraction), r.Height);
            using var pen = new Pen(Color.FromArgb(100, 115, 130)); args.Graphics.DrawRectangle(pen, 0, 0, r.Width - 1, r.Height - 1);
            int percent = (int)Math.Round(fraction * 100);
            // Remaining time scales elapsed by the unfinished share, e.g. 30 s at 25 % gives 30 ×
            // 0.75 / 0.25 = 90 s; under 3 s or with no bytes yet it stays zero.
            var remaining = state.Elapsed.TotalSeconds >= 3 && state.CompletedBytes > 0 && fraction < 1 ? TimeSpan.FromSeconds(Math.Max(0, state.Elapsed.TotalSeconds * (1 - fraction) / fraction)) : TimeSpan.Zero;
            string eta = fraction >= 1 ? "ETA 0s" : state.Elapsed.TotalSeconds < 3 ? "ETA estimating" : "ETA " + (remaining.TotalHours >= 1 ? remaining.ToString("h\\:mm\\:ss") : remaining.ToString("m\\:ss"));
            // The end time is now plus the estimate, or now once complete.
            string end = fraction >= 1 ? DateTime.Now.ToString("HH:mm:ss") : state.Elapsed.TotalSeconds < 3 ? "estimating" : DateTime.Now.Add(remaining).ToString("HH:mm:ss");
            string text = $"{percent}%  {eta}  end {end}";
            // Step and item fill a 176-pixel left area, truncated with an ellipsis.
            TextRenderer.DrawText(args.Graphics, state.Step + " " + state.Item, Font, new Rectangle(8, 2, 176, r.Height - 3), Color.Black,
                TextFormatFlags.VerticalCenter | TextFormatFlags.Left | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
            // Percentage, ETA and end time are centred in the remaining width.
            TextRenderer.DrawText(args.Graphics, text, Font, new Rectangle(185, 2, r.Width - 193, r.Height - 3), Color.Black,
                TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix);
        }
    }
}
