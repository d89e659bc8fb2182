/*
 * Two independent pieces sit here: a modal dialog that lets the user paste or edit observation
 * text and validates it off the UI thread, and a static helper that manages covariance-only
 * recovery for an applied orbit checkpoint. The dialog hands its caller the text returned by
 * ObservationImport.PrepareText through PreparedSnapshot, and it closes with DialogResult.OK only
 * when that text is not null. The recovery helper is called in order: Prepare either reuses a
 * verified cached result or returns an Attempt that holds an exclusive lock file. Complete then
 * caches the run's outputs under that lock. StopExplanation turns the status files written next to
 * a series into a user-facing message.
 */
using System.Text;

namespace FindOrbGui;

/// <summary>
/// Edits pasted OBS80 or ADES text; the caller reads PreparedSnapshot after an OK result.
/// </summary>
internal sealed class PasteObjectDialog : Form {
    private readonly TextBox input;
    private readonly ActivityStatus feedback;
    private readonly Button create;
    private readonly Button paste;
    private readonly Button cancel;
    private readonly UiToolTip tips;
    /// <summary>
    /// True while PrepareInput is validating; it blocks a second validation and any attempt to
    /// close the form.
    /// </summary>
    private bool preparing;

    /// <summary>
    /// Set only after PrepareText returned a non-null result, just before DialogResult becomes OK.
    /// </summary>
    internal string? PreparedSnapshot { get; private set; }

    public PasteObjectDialog(string text) {
        input = new TextBox {
            Multiline = true, AcceptsReturn = true, AcceptsTab = true,
            MaxLength = int.MaxValue, WordWrap = false, ScrollBars = ScrollBars.Both,
            Dock = DockStyle.Fill, Font = new Font("Consolas", 9)
        };
        feedback = new() { Dock = DockStyle.Bottom, Height = 48, AutoEllipsis = true };
        create = new Button { Text = "Create object", AutoSize = true };
        paste = new Button { Text = "Paste clipboard", AutoSize = true };
        cancel = new Button { Text = "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel };
        tips = new UiToolTip { AutoPopDelay = 30000 };
        Text = "New object from clipboard";
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(780, 440);
        MinimumSize = new(480, 300);
        MaximizeBox = true;
        MinimizeBox = false;
        ShowInTaskbar = false;
        Padding = new Padding(10);
        Label explanation = new() {
            Dock = DockStyle.Top, Height = 64,
            Text = "Paste OBS80 records or ADES PSV/XML, then create a new object.\n" +
                "OBS80: complete 80-column records. ADES PSV: keep the column header.\n" +
                "ADES XML: keep the complete XML block. Existing objects remain in Object history."
        };
        // Keep explanatory text visible even when the default dialog height or a scaled
        // system font changes the wrapped height after this control has been placed.
        void AdjustExplanationHeight() {
            // Width is clamped to at least 1 because the label can be zero wide before layout, and
            // the 6 pixels add a little slack below the wrapped text.
            int wanted = TextRenderer.MeasureText(explanation.Text, explanation.Font,
                new Size(Math.Max(1, explanation.Width), int.MaxValue),
                TextFormatFlags.WordBreak).Height + 6;
            // Assigning only on change stops the SizeChanged handler from re-entering forever: a
            // height change fires SizeChanged once more, and that second measurement matches.
            if (explanation.Height != wanted) explanation.Height = wanted;
        }
        FlowLayoutPanel buttons = new() {
            Dock = DockStyle.Bottom, Height = 36, FlowDirection = FlowDirection.RightToLeft
        };
        // With right-to-left flow the first control sits at the right, so Cancel is rightmost,
        // followed by Create and then Paste.
        buttons.Controls.AddRange(new Control[] { cancel, create, paste });
        // WinForms docks controls in reverse collection order, so the buttons, feedback and
        // explanation claim their edges first and the earlier-added Fill text box takes whatever
        // space remains.
        Controls.Add(input); Controls.Add(explanation); Controls.Add(feedback); Controls.Add(buttons);
        explanation.SizeChanged += (_, _) => AdjustExplanationHeight();
        explanation.TextChanged += (_, _) => AdjustExplanationHeight();
        explanation.FontChanged += (_, _) => AdjustExplanationHeight();
        AcceptButton = create; CancelButton = cancel;
        input.Text = text;
        tips.SetToolTip(input, "Paste or edit complete OBS80 records, ADES pipe-separated observations with their column header, or a complete ADES XML block. Satellite companion records must stay with their primary observations. Unrelated lines are ignored by the normal observation importer. No orbit is changed until valid observations have been accepted.");
        tips.SetToolTip(create, "Validate the pasted observations and open them as a new object source. A source with several objects gets an object selection list. Existing objects and their calculations remain available in Object history. Invalid or empty text leaves the current object unchanged.");
        tips.SetToolTip(paste, "Replace this editable text with the current Windows clipboard text. You can also paste directly into the text field with Ctrl+V.");
        tips.SetToolTip(cancel, "Close without importing. Keep the current observations and all calculated results.");
        tips.SetToolTip(explanation, UiToolTip.SourceHelp(input));
        paste.Click += (_, _) => ReadClipboard();
        // PrepareInput catches its own failures, so this async void handler does not let
        // exceptions escape onto the UI thread.
        create.Click += async (_, _) => await PrepareInput();
        // This also cancels closes started from the title bar or Alt+F4 while validation is
        // running.
        FormClosing += (_, e) => { if (preparing) e.Cancel = true; };
        Shown += (_, _) => {
            Rectangle area = Screen.FromControl(this).WorkingArea;
            // Keep the explicit minimum usable on high-DPI systems whose
            // logical work area is narrower than the normal 480×300 size.
            MinimumSize = new Size(Math.Min(MinimumSize.Width, area.Width), Math.Min(MinimumSize.Height, area.Height));
            // The bounds are fitted to the work area of the screen that holds the dialog.
            Bounds = WindowGeometry.Restore(Bounds, new[] { area });
            AdjustExplanationHeight();
            // Places the caret after any preset text without selecting it, so further typing or
            // pasting appends.
            input.Focus(); input.SelectionStart = input.TextLength; input.SelectionLength = 0;
        };
        Disposed += (_, _) => tips.Dispose();
    }

    private void ReadClipboard() {
        try {
            // Replaces the whole text box rather than inserting at the caret.
            if (Clipboard.ContainsText()) input.Text = Clipboard.GetText();
            else feedback.Text = "The clipboard contains no text. Paste or type OBS80 / ADES observations.";
        } catch (Exception failure) { ShowFailure(failure, "Reading clipboard"); }
    }

    internal async Task<bool> PrepareInput() {
        // Re-entry returns false without touching the controls.
        if (preparing) return false;
        preparing = true;
        input.ReadOnly = true;
        // Cancel is disabled as well, which matches the FormClosing guard.
        paste.Enabled = cancel.Enabled = create.Enabled = false;
        using IDisposable activity = feedback.Work("Reading pasted OBS80 / ADES observations…");
        try {
            string text = input.Text;
            // The text is captured into a local first because controls must not be read from the
            // thread-pool thread.
            string? prepared = await Task.Run(() => ObservationImport.PrepareText(text));
            if (prepared is null) {
                feedback.Text = "No valid OBS80 / ADES observations found. Check complete records and ADES headers. The current object is unchanged.";
                return false;
            }
            PreparedSnapshot = prepared;
            preparing = false; // The dialog still has to close; this is not a second operation.
            // Setting DialogResult on a modal form starts closing it, and FormClosing would cancel
            // that if preparing were still true, which is why the flag was cleared on the line
            // above.
            DialogResult = DialogResult.OK;
            return true;
        } catch (Exception failure) { ShowFailure(failure, "Paste new object"); return false; } finally {
            // Runs on every path, including the successful return, so the controls are usable
            // again if closing fails.
            preparing = false;
            input.ReadOnly = false;
            paste.Enabled = cancel.Enabled = create.Enabled = true;
        }
    }

    /// <summary>
    /// Logs the error, records it for the user and shows the short text inline. The same text goes
    /// into a tooltip because the feedback label truncates with an ellipsis.
    /// </summary>
    private void ShowFailure(Exception error, string operation) {
        AppLog.Error("PASTE-OBJECT", error);
        FailureNotice failure = UserFailures.Record(error, operation,
            "The current object is unchanged. Correct the text or retry the clipboard operation.");
        feedback.Text = failure.Inline;
        tips.SetToolTip(feedback, feedback.Text);
    }
}


/// <summary>
/// Decides whether an applied checkpoint needs covariance-only recovery and caches the results by
/// content hash.
/// </summary>
internal static class PositionalCovarianceRecovery {
    /// <summary>
    /// Reads the first 32 bytes, checks the 8-byte magic and returns the Int32 at bytes 24 to 27 in
    /// machine byte order. ReadExactly throws if the file is shorter than 32 bytes.
    /// </summary>
    internal static int SigmaKind(string path) {
        using FileStream stream = File.OpenRead(path);
        Span<byte> header = stackalloc byte[32];
        stream.ReadExactly(header);
        if (!"OWFIT001"u8.SequenceEqual(header[..8])) throw new InvalidDataException("Invalid applied orbit checkpoint.");
        return BitConverter.ToInt32(header[24..28]);
    }

    /// <summary>
    /// Returns null when recovery does not apply or a verified cached result was reused. Otherwise
    /// it appends GUI_COVARIANCE_RECOVER=1 and returns an Attempt that owns the lock; the caller
    /// passes it to Complete and disposes it.
    /// </summary>
    internal static Attempt? Prepare(string? fit, string run, CalculationOptions options, StringBuilder arguments,
        CancellationToken cancellation) {
        // Only a checkpoint of kind 0 qualifies, and never in marker-only mode.
        if (fit is null || !File.Exists(fit) || SigmaKind(fit) != 0 ||
            options.Environment.GetValueOrDefault("GUI_ORBIT_MARKER_ONLY") == "1") return null;
        // At least one of the epoch-file or encounter-start settings must be present.
        if (!options.Environment.ContainsKey("GUI_ELEMENT_EPOCH_FILE") &&
            !options.Environment.ContainsKey("GUI_ENCOUNTER_START")) return null;
        // Exclude the parameters this operation proposes and the volatile active state.
        // The solution and observation evidence remain decisive.
        string solution = FitSolutionCache.Hash(fit);
        // The key combines a version tag, the solution hash and the run identity without the
        // filtered prefixes. For example, a run differing only in GUI_ENCOUNTER_START maps to the
        // same cache directory.
        string identity = "covariance-only-v2\n" + solution + "\n" + string.Join('\n',
            File.ReadLines(Path.Combine(run, "fit-identity.txt")).Where(line =>
                !line.StartsWith("GUI_ELEMENT_", StringComparison.Ordinal) &&
                !line.StartsWith("GUI_ORBIT_", StringComparison.Ordinal) &&
                !line.StartsWith("GUI_ENCOUNTER_", StringComparison.Ordinal) &&
                !line.StartsWith("GUI_COVARIANCE_", StringComparison.Ordinal)));
        // This yields a 64-character uppercase hex directory name.
        string key = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            Encoding.UTF8.GetBytes(identity)));
        string directory = Path.Combine(AppPaths.Home, "cache", "fit-covariance", key);
        string manifestPath = Path.Combine(directory, "checksums.json");
        Directory.CreateDirectory(directory);
        FileStream? lease = null;
        try {
            // Serialize same-hash recovery: independent lease workers must not overwrite one another.
            while (lease is null) {
                // The lock file is opened with FileShare.None; a sharing violation means another
                // worker holds it, so the loop polls every 50 ms until it succeeds or is
                // cancelled.
                cancellation.ThrowIfCancellationRequested();
                try { lease = new(Path.Combine(directory, "recovery.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
                catch (IOException busy) when (AtomicSessionFile.SharingViolation(busy)) {
                    // WaitOne returns true only when cancellation is signalled, which then throws.
                    if (cancellation.WaitHandle.WaitOne(50)) cancellation.ThrowIfCancellationRequested();
                }
            }
            // GUI_COVARIANCE_RETRY=1 skips the cache and forces a new recovery run.
            if (options.Environment.GetValueOrDefault("GUI_COVARIANCE_RETRY") != "1" && File.Exists(manifestPath)) {
            try {
                Manifest? manifest = System.Text.Json.JsonSerializer.Deserialize<Manifest>(
                    AtomicSessionFile.Read(manifestPath));
                // Reuse requires the status file in the manifest, and every listed name must be in
                // Files, exist on disk and hash to its recorded value. Any mismatch falls through
                // to recomputation.
                if (manifest is not null && manifest.Hashes.ContainsKey("covariance-recovery.json") && manifest.Hashes.All(p =>
                    Files.Contains(p.Key) && File.Exists(Path.Combine(directory, p.Key)) &&
                    FitSolutionCache.Hash(Path.Combine(directory, p.Key)) == p.Value)) {
                    // fit.bin is not copied into the run; when it is a kind-1 checkpoint, it is
                    // referenced in place through GUI_FIT_READ.
                    foreach (string name in manifest.Hashes.Keys.Where(x => x != "fit.bin"))
                        Copy(Path.Combine(directory, name), Path.Combine(run, name));
                    if (manifest.Hashes.ContainsKey("fit.bin") &&
                        SigmaKind(Path.Combine(directory, "fit.bin")) == 1)
                        arguments.Append("GUI_FIT_READ=").Append(Path.Combine(directory, "fit.bin")).Append('\n');
                    AppLog.Write("COVARIANCE-CACHE", "Reusing verified uncertainty-only result: " + directory);
                    // Null tells the caller not to run recovery, and the finally block releases
                    // the lock.
                    return null;
                }
            }
            catch (Exception failure) when (failure is IOException or System.Text.Json.JsonException or UnauthorizedAccessException)
            { AppLog.Error("COVARIANCE-CACHE chat=sample_channel", failure); }
            }
            // No usable cache entry exists, so recovery is requested for this run.
            arguments.Append("GUI_COVARIANCE_RECOVER=1\n");
            // Clearing lease hands ownership of the lock to the Attempt, so the finally block does
            // not release it.
            Attempt attempt = new(directory, fit, solution, lease); lease = null; return attempt;
        } finally { lease?.Dispose(); }
    }

    /// <summary>
    /// Does nothing when Prepare returned null or the run produced no status file.
    /// </summary>
    internal static void Complete(Attempt? attempt, string run) {
        string statusPath = Path.Combine(run, "covariance-recovery.json");
        if (attempt is null || !File.Exists(statusPath)) return;
        // Never cache a result under a hash that no longer matches the applied solution.
        if (FitSolutionCache.Hash(attempt.Source) != attempt.SourceHash)
            throw new IOException("The applied solution changed during covariance recovery; the result was not cached.");
        using System.Text.Json.JsonDocument status = System.Text.Json.JsonDocument.Parse(AtomicSessionFile.Read(statusPath));
        // Status 0 counts as recovered, which then requires a kind-1 fit.bin in the run directory.
        bool recovered = status.RootElement.GetProperty("status").GetInt32() == 0;
        if (recovered && (!File.Exists(Path.Combine(run, "fit.bin")) || SigmaKind(Path.Combine(run, "fit.bin")) != 1))
            throw new InvalidDataException("Covariance recovery did not return a complete checkpoint.");
        Directory.CreateDirectory(attempt.Directory);
        Dictionary<string, string> hashes = [];
        // A failed status is cached without the result files, so a later Prepare reuses the
        // failure unless the retry setting is given.
        foreach (string name in Files.Where(name => name == "covariance-recovery.json" || recovered)) {
            string source = Path.Combine(run, name);
            if (File.Exists(source)) hashes[name] = Copy(source, Path.Combine(attempt.Directory, name));
        }
        // The manifest is written after all copies, so a directory whose copies were interrupted
        // before this point has no manifest for them and is not reused.
        AtomicSessionFile.Write(Path.Combine(attempt.Directory, "checksums.json"),
            System.Text.Json.JsonSerializer.Serialize(new Manifest(hashes)), false);
        AppLog.Write("COVARIANCE-RECOVERY", AtomicSessionFile.Read(statusPath).Trim());
    }

    /// <summary>
    /// Copies through a uniquely named pending file and returns the SHA-256 hex of the bytes
    /// copied.
    /// </summary>
    private static string Copy(string source, string target) {
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        string temporary = target + "." + Guid.NewGuid().ToString("N") + ".pending";
        FileInfo origin = new(source);
        string hash;
        using (FileStream input = new(source, FileMode.Open, FileAccess.Read, FileShare.Read))
        using (FileStream output = new(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        using (var incremental = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256)) {
            // A 1 MiB buffer is used; each chunk is hashed and written in the same pass.
            byte[] buffer = new byte[1 << 20]; int count;
            while ((count = input.Read(buffer)) > 0) { incremental.AppendData(buffer, 0, count); output.Write(buffer, 0, count); }
            // Flushing to disk before the rename keeps an incomplete file from appearing under the
            // target name.
            output.Flush(true);
            hash = Convert.ToHexString(incremental.GetHashAndReset());
        }
        // Re-reads the written file and compares it with the streamed hash.
        if (FitSolutionCache.Hash(temporary) != hash) throw new IOException("Covariance cache copy verification failed.");
        // Preserve the source timestamps on the copy.
        File.SetCreationTimeUtc(temporary, origin.CreationTimeUtc);
        File.SetLastWriteTimeUtc(temporary, origin.LastWriteTimeUtc);
        // An atomically replaced complete target is sufficient here.
        // The manifest is still committed last with the copied files' checksums.
        AtomicSessionFile.Retry(() => File.Move(temporary, target, true));
        return hash;
    }

    /// <summary>
    /// Maps each cached file name to its hex hash.
    /// </summary>
    private sealed record Manifest(Dictionary<string, string> Hashes);
    /// <summary>
    /// Disposing releases the lock file held since Prepare.
    /// </summary>
    internal sealed record Attempt(string Directory, string Source, string SourceHash, FileStream Lease) : IDisposable {
        public void Dispose() => Lease.Dispose();
    }
    /// <summary>
    /// Allow-list of cacheable outputs; the manifest check rejects any other name.
    /// </summary>
    private static readonly string[] Files = ["fit.bin", "covar.txt", "covar.json", "covariance-recovery.json"];

    /// <summary>
    /// Reads status files in the directory of the series path, or the current directory when it has
    /// none. A true covariance_available_at_fit takes precedence; otherwise the recovery reason
    /// selects the message.
    /// </summary>
    internal static string StopExplanation(string series) {
        string status = Path.Combine(Path.GetDirectoryName(series) ?? "", "covariance-recovery.json");
        try {
            string fitStatus = Path.Combine(Path.GetDirectoryName(series) ?? "", "element-covariance-status.json");
            if (File.Exists(fitStatus)) using (var document = System.Text.Json.JsonDocument.Parse(
                AtomicSessionFile.Read(fitStatus)))
                if (document.RootElement.GetProperty("covariance_available_at_fit").GetBoolean())
                    return "Automatic extension stopped: propagated positional uncertainty is not finite. The initial covariance was available. Completed curves are retained; the uncertainty limit cannot be verified beyond this point.";
            if (File.Exists(status)) using (var document = System.Text.Json.JsonDocument.Parse(AtomicSessionFile.Read(status))) {
                string reason = document.RootElement.GetProperty("reason").GetString() ?? "";
                if (reason == "insufficient_observations") return "Automatic extension stopped: fewer than three observations are included. The applied orbit and completed curves are retained; include more observations before estimating covariance.";
                if (reason == "mass_fit_unsupported") return "Automatic extension stopped: covariance-only recovery does not support fitting a perturber mass. The applied orbit and completed curves are retained. Use an explicit Full step for this model.";
                if (reason == "time_budget") return "Automatic extension stopped: covariance recovery timed out. The applied orbit and completed curves are retained. Try Full step explicitly, or use a manual interval without a verified uncertainty limit.";
                // A successful recovery that still stopped reports the same non-finite propagation
                // message as an initial covariance.
                if (reason == "recovered") return "Automatic extension stopped: propagated positional uncertainty is not finite. The initial covariance was available. Completed curves are retained; the uncertainty limit cannot be verified beyond this point.";
                return "Automatic extension stopped: covariance could not be reconstructed. The applied orbit and completed curves are retained. A short or weakly constrained arc may need Statistical ranging or Monte Carlo; a manual interval cannot verify the uncertainty limit.";
            }
        } catch (Exception failure) when (failure is IOException or System.Text.Json.JsonException or UnauthorizedAccessException)
        { AppLog.Error("COVARIANCE-DIAGNOSTIC chat=sample_channel", failure); }
        // Reached when neither status file exists, the fit status reported false without a
        // recovery status, or reading failed.
        return "Automatic extension stopped: positional covariance is unavailable. Completed curves are retained. The uncertainty limit cannot be verified; use Full step to estimate covariance or choose a manual interval.";
    }
}
