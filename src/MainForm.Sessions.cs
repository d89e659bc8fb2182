/*
 * Keeps the main form's workspace persistent and restorable. It shows a failure-message link and
 * dialog that tracks whether a failed session save has since recovered. It imports, exports, backs
 * up and deletes session archives in a vault folder. It keeps a back/forward object history in a
 * checksummed JSON file, driven by menu items and Ctrl+Z/Ctrl+Y. It redraws per-object views such
 * as encounters, orbit quality and the propagated Elements orbit. Archive and history restores
 * follow one order: stop and await running work, capture the workspace, bump objectRevision,
 * restore controls under the restoringSession flag, rebuild the workspace, then queue a save.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Text;
using System.Windows.Forms;
using System.Globalization;
using System.Linq;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using System.Security.Cryptography;
using System.Net.Http;
using System.IO.Compression;
using System.Formats.Tar;
using System.ComponentModel;

namespace FindOrbGui
{
    internal sealed partial class MainForm : Form
    {
        /// <summary>
        /// Runs once at startup. The Changed handler is removed on FormClosed, so UserFailures,
        /// which can outlive the form, stops calling into a closed form.
        /// </summary>
        private void InitializeErrorMessages()
        {
            left.Controls.Add(messagesLink);
            messagesLink.Font = new Font(Font, FontStyle.Bold);
            messagesLink.LinkClicked += (_, _) => ShowFailureDialog();
            UserFailures.Changed += RefreshMessages;
            FormClosed += (_, _) => UserFailures.Changed -= RefreshMessages;
            // Called directly once so the link also reflects failures recorded before the
            // subscription existed.
            RefreshMessages();
        }
        /// <summary>
        /// UserFailures.Changed may be raised off the UI thread. In that case the method re-posts
        /// itself with BeginInvoke and returns, so the code below only runs on the UI thread.
        /// Without a window handle the call is dropped, and an InvalidOperationException from a
        /// handle destroyed in between is swallowed.
        /// </summary>
        private void RefreshMessages()
        {
            if (IsDisposed || Disposing) return;
            if (InvokeRequired)
            {
                if (IsHandleCreated) try { BeginInvoke(new Action(RefreshMessages)); }
                    catch (InvalidOperationException) { }
                return;
            }
            // The snapshot is read once so the count, the text and the tooltip all agree. For
            // example, three notices give "Messages (3)" and the tooltip shows the first notice's
            // detail.
            IReadOnlyList<FailureNotice> failures = UserFailures.Snapshot();
            messagesLink.Visible = failures.Count > 0;
            messagesLink.Text = $"Messages ({failures.Count})";
            tooltips.SetToolTip(messagesLink, failures.Count > 0 ? failures[0].Detail : "No reported failures.");
            // Showing or hiding the link changes what the left panel holds, so the layout is
            // recomputed.
            ResizeLayout();
        }
        /// <summary>
        /// Opens a modal dialog with all failure details and Copy, Open log and Retry buttons. A
        /// recovery label is driven by a FailureRecoveryCountdown, which records the
        /// sessionSaveRevision and the saved-session fingerprint it was created against.
        /// </summary>
        private void ShowErrorMessages()
        {
            using Form dialog = new() { Text = "OrbitWorkbench messages", ClientSize = new(900, 570), MinimumSize = new(500, 300), StartPosition = FormStartPosition.CenterParent };
            TextBox text = new() { Multiline = true, ReadOnly = true, WordWrap = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, Font = new("Segoe UI", 9) };
            // Each notice's detail is separated from the next by a dashed rule with blank lines
            // around it.
            text.Text = string.Join("\r\n\r\n--------------------\r\n\r\n", UserFailures.Snapshot().Select(n => n.Detail));
            if (text.TextLength == 0)
                text.Text = "No reported failures in this session. Earlier diagnostics remain in the log files.";
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 34 };
            var copy = new Button { Text = "Copy", Width = 85 };
            copy.Click += (_, _) => CopyText(text.Text);
            // Open log is disabled when AppLog.Path is empty, because the shell launch would then
            // have no file to open.
            var openLog = new Button { Text = "Open log", Width = 85, Enabled = AppLog.Path.Length > 0 };
            openLog.Click += (_, _) => Process.Start(new ProcessStartInfo(AppLog.Path) { UseShellExecute = true });
            tooltips.SetToolTip(copy, "Copy all visible failure descriptions and recovery actions.");
            tooltips.SetToolTip(openLog, "Open the current detailed session log.");
            // Retry is only enabled when the last session save failed. It closes this dialog
            // before calling SaveWorkspaceSessionNow.
            var retry = new Button { Text = "Retry saving session", Width = 190, Enabled = sessionSaveFailed };
            retry.Click += (_, _) => { dialog.Close(); SaveWorkspaceSessionNow(); };
            buttons.Controls.AddRange(new Control[] { copy, openLog, retry });
            // Docking lays out the last-added control first. The Fill text box is added first, so
            // it takes whatever space the bottom buttons and top recovery label leave.
            dialog.Controls.Add(text);
            dialog.Controls.Add(buttons);
            var recovery = new Label { Dock = DockStyle.Top, Height = 56, Padding = new Padding(6), AutoEllipsis = true };
            tooltips.SetToolTip(recovery, "Recovery is confirmed only after the complete affected session is saved successfully. New changes or failures reset confirmation. A verified message closes after five minutes; diagnostics remain in the log.");
            dialog.Controls.Add(recovery);
            // Every 15 seconds while the dialog is open, the tick re-checks the saved fingerprint
            // and refreshes the label. The using declaration disposes the timer after the dialog
            // returns.
            using var timer = new System.Windows.Forms.Timer { Interval = 15000 };
            // Starts with no revision or fingerprint; the first update on Shown replaces it.
            FailureRecoveryCountdown countdown = new(null);
            // Replaces the countdown with a fresh one tied to the current save revision and the
            // given fingerprint. The label is only touched while the dialog still exists.
            void resetCountdown(string fingerprint)
            {
                countdown = new FailureRecoveryCountdown(null) { Revision = sessionSaveRevision, Fingerprint = fingerprint };
                if (!dialog.IsDisposed) UpdateRecoveryCountdown();
            }
            void verifyRecovery()
            {
                // The fingerprint is computed on a pool thread. The continuation runs on the UI
                // synchronization context, so countdown and controls are only changed on the UI
                // thread.
                Task.Run(() => SavedSessionFingerprint()).ContinueWith(task =>
                {
                    // The countdown resets only if a save happened since it was created (another
                    // revision) or the saved session no longer has the fingerprint it recorded. A
                    // faulted or cancelled fingerprint task never resets it.
                    if (!IsDisposed && task.IsCompletedSuccessfully && (sessionSaveRevision != countdown.Revision ||
                        task.Result != countdown.Fingerprint)) resetCountdown(task.Result);
                }, TaskScheduler.FromCurrentSynchronizationContext());
            }
            // A change to the failure list restarts the countdown, so new failures reset
            // confirmation. It also starts an asynchronous fingerprint check.
            void update()
            {
                verifyRecovery();
                resetCountdown(countdown.Fingerprint);
            }
            UserFailures.Changed += update;
            timer.Tick += (_, _) =>
            {
                verifyRecovery();
                if (!dialog.IsDisposed) UpdateRecoveryCountdown();
            };
            // The timer and the first update start only once the dialog is visible, so the
            // countdown is measured from when the user can see it.
            dialog.Shown += (_, _) => { timer.Start(); update(); };
            // The finally block stops the timer and unsubscribes, so a later failure does not
            // reach the disposed dialog.
            try { UiText.ShowDialog(dialog, this); }
            finally { timer.Stop(); UserFailures.Changed -= update; }
        }
        // Destructive automatic imports must not depend on a blocking modal
        // flag. A normal file/link/startup import can be in flight while long
        // calculations are still allowed to finish in the background. Stop them,
        // wait, then clear persisted controls/task state before replacing the
        // workspace. Finished objects remain ordinary files in local data/core.
        private async Task LoadSessionArchive(string file)
        {
            // After RequestStop, each running task is awaited in turn, and null ones are skipped.
            // This lets them stop and finish before the workspace is captured and replaced. An
            // exception from any of them propagates to the caller.
            if (isBusy)
            {
                RequestStop();
                if (activeCalculation != null) await activeCalculation;
                if (automaticViewTask != null) await automaticViewTask;
                if (orbitTimeTask != null) await orbitTimeTask;
            }
            // The outgoing workspace is captured first. Incrementing objectRevision makes
            // asynchronous work that compares revisions, such as PresentElementOrbit, discard
            // results started for the old workspace.
            CaptureWorkspace();
            objectRevision++;
            // Each import extracts into its own folder named by a hyphen-free GUID, so repeated
            // imports of the same archive do not overwrite each other.
            string folder = Path.Combine(AppPaths.Home, "work", "session-imports", Guid.NewGuid().ToString("N"));
            using var operation = status.Work("Importing and verifying complete session…");
            // The import runs on a pool thread. If it throws, no workspace state has been changed
            // yet.
            DesktopSession session = await Task.Run(() => SessionArchive.Import(file, folder));
            savedSession = session;
            // Both flags stay set while controls are restored, so their change handlers can tell a
            // restore from a user edit. The finally block clears them even if RestoreControls
            // throws.
            restoringSession = loadingEphemerisSettings = true;
            try
            {
                RestoreControls(session);
                // Object views are replaced wholesale by the archive's objects. If the archive
                // repeats a key, the last entry wins.
                objectViews.Clear();
                foreach (ObjectViewState saved in session.Objects) objectViews[saved.Key] = saved;
            }
            finally { restoringSession = loadingEphemerisSettings = false; }
            // Failure is thrown so the caller reports it. A save is queued only after a successful
            // restore, so a half-restored workspace is not saved from here.
            if (!await RestoreWorkspaceSessionCore(true))
                throw new InvalidDataException("The imported session could not be restored.");
            QueueSessionSave();
        }
        /// <summary>
        /// Opens the named-session dialog over the vault folder. Every button is built by action,
        /// which catches any exception and shows it as a warning, so a failed operation leaves the
        /// dialog open.
        /// </summary>
        private void ShowSessionManager()
        {
            using Form dialog = new() { Text = "Named sessions", ClientSize = new(690, 390), StartPosition = FormStartPosition.CenterParent, MinimizeBox = false, MaximizeBox = false };
            var list = new ListBox { Left = 12, Top = 12, Width = 666, Height = 225, HorizontalScrollbar = true };
            var name = new TextBox { Left = 12, Top = 249, Width = 345 };
            var details = new Label { Left = 12, Top = 322, Width = 666, Height = 55, Text = "Archives contain all observations and cached results. Astronomy provider files remain separate. Imported results are verified against local data/core." };
            dialog.Controls.AddRange(new Control[] { list, name, details });
            // With no selection this returns the vault folder itself, not an archive path.
            string selectedPath() => list.SelectedItem is string text ? Path.Combine(SessionVault, text + ".owb-session") : SessionVault;
            void refresh()
            {
                // The vault is created on each refresh, so listing does not throw when the folder
                // is missing.
                list.Items.Clear(); Directory.CreateDirectory(SessionVault);
                // Newest archives are listed first, by last write time. Names appear without the
                // extension, and selectedPath adds it back.
                foreach (string file in Directory.GetFiles(SessionVault, "*.owb-session").OrderByDescending(File.GetLastWriteTimeUtc)) list.Items.Add(Path.GetFileNameWithoutExtension(file));
            }
            Button action(string label, int x, int width, Func<Task> work)
            {
                var button = new Button { Text = label, Left = x, Top = 282, Width = width, Height = 34 };
                // The handler is async void, so errors are caught here and reported through Notice
                // instead of escaping.
                button.Click += async (_, _) => { try { await work(); } catch (Exception error) { Notice(error.Message, MessageBoxIcon.Warning); } };
                dialog.Controls.Add(button); return button;
            };
            action("Save named", 12, 105, async () =>
            {
                string stored = name.Text.Trim();
                // Empty names and the three reserved titles are refused. The comparison is exact
                // and case-sensitive, so "untitled session" is accepted.
                if (stored.Length == 0 || stored == "Untitled session" || stored == "Object session" || stored == "Last workbench state")
                { Notice("This name cannot be used.", MessageBoxIcon.Warning); return; }
                // The export below runs synchronously on the UI thread while this status is shown.
                using var op = status.Run("Saving verified named session…", showProgress: false);
                // The typed name becomes the archive's file name in the vault.
                SessionArchive.Export(CaptureWorkspace(), Path.Combine(SessionVault, stored + ".owb-session"));
                refresh();
            });
            // The dialog closes before the workspace is replaced: while it is open, Mono disables the
            // main window, whose disabled boxes and buttons would not restore the view or settings.
            action("Load", 122, 70, async () => { if (list.SelectedItem is string) { string file = selectedPath(); dialog.Close(); await LoadSessionArchive(file); } });
            // Backup copies the archive bytes unchanged and overwrites any existing target. The
            // companion .sha256 file is not copied.
            action("Backup", 197, 80, async () =>
            {
                if (list.SelectedItem is not string text) return;
                SaveFileDialog dialog = new() { Title = "Backup named session", Filter = "OrbitWorkbench session|*.owb-session", FileName = text + ".owb-session" };
                if (dialog.ShowDialog(this) == DialogResult.OK) { using var op = status.Work("Creating verified backup…"); await Task.Run(() => File.Copy(selectedPath(), dialog.FileName, true)); }
            });
            action("Delete", 282, 75, async () =>
            {
                if (list.SelectedItem is not string text) return;
                if (!Ask($"Delete stored session '{text}' from this computer?", MessageBoxIcon.Warning)) return;
                // Removes both the archive and its companion checksum file. File.Delete does not
                // throw when a file is already absent.
                using var op = status.Work("Deleting stored session and references…"); await Task.Run(() => { File.Delete(selectedPath()); File.Delete(selectedPath() + ".sha256"); }); refresh();
            });
            action("Export…", 362, 100, async () =>
            {
                if (list.SelectedItem is not string text) return;
                SaveFileDialog dialog = new() { Title = "Export named session", Filter = "OrbitWorkbench session|*.owb-session", FileName = text + ".owb-session" };
                if (dialog.ShowDialog(this) == DialogResult.OK) {
                    using var op = status.Work("Exporting verified session archive…");
                    string file = dialog.FileName;
                    string source = selectedPath();
                    await Task.Run(() => {
                        // Unlike Backup, Export verifies the stored archive and writes a new
                        // archive from the verified contents instead of copying bytes.
                        SessionArchive.Export(SessionArchive.Verify(source), file);
                    });
                }
            });
            action("Import…", 467, 100, async () =>
            {
                OpenFileDialog dialog = new() { Title = "Import session archive", Filter = "OrbitWorkbench session|*.owb-session|All files|*.*" };
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                using var op = status.Work("Verifying session archive…");
                // The file is hashed twice: once by path, and once through a stream opened with
                // FileShare.Read, which blocks other writers while it is open. Differing hashes
                // mean the file changed between the two reads.
                string pathHash = await Task.Run(() => SessionArchive.Sha256(dialog.FileName));
                using FileStream verified = new(dialog.FileName, FileMode.Open, FileAccess.Read, FileShare.Read);
                string streamHash = await Task.Run(() => { using SHA256 sha = SHA256.Create(); return Convert.ToHexString(sha.ComputeHash(verified)).ToLowerInvariant(); });
                if (streamHash != pathHash) throw new InvalidDataException("Import file changed while it was being read.");
                // The vault copy keeps the source file name, so importing a file whose name
                // already exists replaces that session. The stream hash is written beside it as
                // the .sha256 companion.
                string destination = Path.Combine(SessionVault, Path.GetFileName(dialog.FileName)); File.Copy(dialog.FileName, destination, true); File.WriteAllText(destination + ".sha256", streamHash); refresh();
            });
            // Selecting an entry replaces the description with the archive's full path.
            list.SelectedIndexChanged += (_, _) => details.Text = selectedPath();
            refresh();
            UiText.ShowDialog(dialog, this);
        }
        /// <summary>
        /// Writes an archive of the current workspace to logs/reports and returns its path. The
        /// name is "session-" plus the local time as yyyyMMdd-HHmmss-fff, so reports made in the
        /// same second still get distinct names.
        /// </summary>
        private string PrepareSessionReport()
        {
            string directory = Path.Combine(AppPaths.Home, "logs", "reports");
            Directory.CreateDirectory(directory);
            string file = Path.Combine(directory, "session-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + ".owb-session");
            SessionArchive.Export(CaptureWorkspace(), file);
            return file;
        }
        /// <summary>
        /// Does nothing without a fitted active object and an open file. Otherwise it sets the
        /// output type to its first entry under loadingEphemerisSettings, so the change handlers
        /// can treat it as a load, then requests the Ephemeris view.
        /// </summary>
        private void PrepareNewObjectEphemeris()
        {
            if (IsDisposed || ActiveObject?.Fit == null || currentFile == null) return;
            loadingEphemerisSettings = true;
            try { ephemOutputType.SelectedIndex = 0; } finally { loadingEphemerisSettings = false; }
            AppLog.Write("OBJECT-EPHEMERIS", "Preparing Observables with retained ephemeris settings; object=" + ActiveObject.Fit.ObjectName);
            RequestAutomaticView("Ephemeris");
        }

        // Object switching is deliberately a navigation action: it synchronously
        // freezes the current workspace, restores the chosen object values, and
        // leaves cached fitted output untouched. A changed source file invalidates
        // only that object when the cached fit is used.
        private static string HistoryFile => Path.Combine(Path.GetDirectoryName(DesktopSessionStore.FilePath)!, "object-history.json");
        /// <summary>
        /// The history file wraps a payload string with its digest. The payload is deserialized
        /// only when the digest matches. Any failure is logged and startup continues with an empty
        /// history.
        /// </summary>
        private void InitializeObjectHistory()
        {
            if (File.Exists(HistoryFile))
                try {
                    using JsonDocument saved = JsonDocument.Parse(AtomicSessionFile.Read(HistoryFile));
                    string payload = saved.RootElement.GetProperty("payload").GetString()!;
                    if (ViewWorkspace.Digest(payload) != saved.RootElement.GetProperty("sha256").GetString())
                        throw new InvalidDataException("Object history checksum mismatch.");
                    ObjectHistoryDocument document = JsonSerializer.Deserialize<ObjectHistoryDocument>(payload, DesktopSessionStore.Json)!;
                    foreach (ObjectHistoryEntry entry in document.Entries) objectHistory[entry.Key] = entry;
                    // Visits whose key has no entry are dropped. The cursor is clamped to the
                    // remaining list: a cursor of 9 with 4 visits becomes 3, and with no visits it
                    // becomes -1.
                    objectVisits.AddRange(document.Visits.Where(objectHistory.ContainsKey));
                    historyCursor = Math.Clamp(document.Cursor, -1, objectVisits.Count - 1);
                } catch (Exception error) { AppLog.Error("OBJECT-HISTORY", error); }
            MenuStrip? menu = MainMenuStrip;
            // The navigation items are added only when the form has a main menu strip.
            menu?.Items.AddRange(new ToolStripItem[] { historyBack, historyForward, historyMenu });
            UpdateHistoryTips();
            UiText.Changed += UpdateHistoryTips;
            Disposed += (_, _) => UiText.Changed -= UpdateHistoryTips;
            historyBack.Click += async (_, _) => await NavigateObjectHistory(historyCursor - 1);
            historyForward.Click += async (_, _) => await NavigateObjectHistory(historyCursor + 1);
            // The menu is rebuilt each time it opens, listing objectHistory in reverse enumeration
            // order and checking the active object. Each item captures its own key, so clicking it
            // restores that object.
            historyMenu.DropDownOpening += (_, _) =>
            {
                historyMenu.DropDownItems.Clear();
                foreach (ObjectHistoryEntry entry in objectHistory.Values.Reverse())
                {
                    string key = entry.Key;
                    var item = new ToolStripMenuItem(entry.Name) { Checked = key == activeObjectKey };
                    item.Click += async (_, _) => await RestoreHistoryObject(key);
                    historyMenu.DropDownItems.Add(item);
                }
                UiText.Apply(historyMenu.GetCurrentParent());
            };
            UpdateHistoryButtons();
        }
        /// <summary>
        /// Stores a snapshot under the active object's key, replacing any earlier entry. It is
        /// skipped while a history navigation is running. Excluded, Sigmas and SelectedRows are
        /// copied so later edits to the live state do not change the stored entry.
        /// </summary>
        private void RememberHistory(DesktopSession snapshot, bool visit = false)
        {
            if (navigatingHistory || activeObjectKey.Length == 0 || objectDocument == null) return;
            string title = objectDocument.SelectedNames + " (" + objectDocument.SelectedMeasurements.Count + ")";
            DesktopSession copy = snapshot with { Objects = ActiveObject is { } state
                ? new[] { state with { Excluded = state.Excluded.ToArray(), Sigmas = new Dictionary<string, double>(state.Sigmas), SelectedRows = state.SelectedRows.ToArray() } }
                : Array.Empty<ObjectViewState>() };
            objectHistory[activeObjectKey] = new(activeObjectKey, title, copy);
            // Works like browser history. A forward tail is cut before appending. For example,
            // visits [A,B,C] with the cursor on A, then visiting D, gives [A,D] with the cursor 1.
            // Revisiting the current key adds nothing.
            if (visit && (historyCursor < 0 || objectVisits[historyCursor] != activeObjectKey)) {
                if (historyCursor + 1 < objectVisits.Count) objectVisits.RemoveRange(historyCursor + 1, objectVisits.Count - historyCursor - 1);
                objectVisits.Add(activeObjectKey);
                historyCursor = objectVisits.Count - 1;
            }
            UpdateHistoryButtons();
        }
        private void UpdateHistoryButtons()
        {
            // Back needs a visit before the cursor; Forward needs a valid cursor with a visit
            // after it.
            historyBack.Enabled = historyCursor > 0; historyForward.Enabled = historyCursor >= 0 && historyCursor + 1 < objectVisits.Count;
            historyMenu.Enabled = objectHistory.Count > 0;
        }
        private void UpdateHistoryTips()
        {
            historyBack.ToolTipText = HoverText.Format(UiText.T("Previous object with its saved calculations (Ctrl+Z). Text fields keep their normal Undo."));
            historyForward.ToolTipText = HoverText.Format(UiText.T("Next object with its saved calculations (Ctrl+Y). Text fields keep their normal Redo."));
            historyMenu.ToolTipText = HoverText.Format(UiText.T("Restore any remembered object, including observations, fitted orbit, ephemerides and Elements. No objects are removed when a new file is opened."));
        }
        private ObjectHistoryDocument CaptureObjectHistory()
            => new(objectHistory.Values.ToArray(), objectVisits.ToArray(), historyCursor);
        private void SaveObjectHistory() => SaveObjectHistory(CaptureObjectHistory());
        /// <summary>
        /// Writes the {payload, sha256} wrapper that InitializeObjectHistory checks. The payload is
        /// stored as a string so the digest covers exactly the text read back later.
        /// </summary>
        private static void SaveObjectHistory(ObjectHistoryDocument history)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(HistoryFile)!);
            string payload = JsonSerializer.Serialize(history, DesktopSessionStore.Json);
            string json = JsonSerializer.Serialize(new { payload, sha256 = ViewWorkspace.Digest(payload) });
            AtomicSessionFile.Write(HistoryFile, json, false);
        }
        /// <summary>
        /// Out-of-range indexes are ignored. The cursor moves only when the restore succeeds, and
        /// appendVisit is false, so the visit list itself is unchanged.
        /// </summary>
        private async Task NavigateObjectHistory(int index)
        {
            if (index < 0 || index >= objectVisits.Count) return;
            int previous = historyCursor;
            if (await RestoreHistoryObject(objectVisits[index], false)) historyCursor = index; else historyCursor = previous;
            UpdateHistoryButtons();
        }
        /// <summary>
        /// Refuses while another navigation or an import is pending, or when the key is unknown.
        /// The stored source file must still exist with its recorded hash; otherwise the current
        /// workspace is kept.
        /// </summary>
        private async Task<bool> RestoreHistoryObject(string key, bool appendVisit = true)
        {
            if (navigatingHistory || importPending || !objectHistory.TryGetValue(key, out ObjectHistoryEntry? entry)) return false;
            if (!File.Exists(entry.Session.Source) || FitSolutionCache.Hash(entry.Session.Source) != entry.Session.SourceHash)
            { Notice("Saved object observations are missing or changed. Current observations and calculations are retained. Reopen the original source or import its saved session.", MessageBoxIcon.Warning); return false; }
            CaptureWorkspace();
            // savedSession temporarily points at the history entry during the restore. The finally
            // block puts back the previous session, so the baseline afterward is unchanged.
            DesktopSession oldSession = savedSession;
            navigatingHistory = true;
            try {
                if (isBusy || (automaticViewTask is { IsCompleted: false }))
                { RequestStop(); if (automaticViewTask is { } stopping) await stopping; if (activeCalculation is { } running) await running; }
                var controls = new Dictionary<string, SavedControl>(entry.Session.Controls);
                // The current language is kept, and window bounds and the maximized flag are
                // dropped, so switching objects does not change language or move or resize the
                // window.
                controls["language"] = CaptureControl(language);
                savedSession = entry.Session with { Controls = controls, Window = null, Layout = entry.Session.Layout.Where(p => p.Key != "maximized").ToDictionary(p => p.Key, p => p.Value) };
                restoringSession = true;
                try { RestoreControls(savedSession); } finally { restoringSession = false; }
                foreach (ObjectViewState saved in entry.Session.Objects) objectViews[saved.Key] = saved;
                objectRevision++;
                // Returning false here still runs the finally block, which restores savedSession
                // and queues a save.
                if (!await RestoreWorkspaceSessionCore(true)) return false;
                if (appendVisit) {
                    if (historyCursor + 1 < objectVisits.Count) objectVisits.RemoveRange(historyCursor + 1, objectVisits.Count - historyCursor - 1);
                    objectVisits.Add(key); historyCursor = objectVisits.Count - 1;
                }
                AppLog.Write("OBJECT-HISTORY", "Restored " + entry.Name);
                return true;
            } catch (Exception error) { AppLog.Error("OBJECT-HISTORY", error); Notice(error.Message, MessageBoxIcon.Error); return false; }
            finally { savedSession = oldSession; navigatingHistory = false; UpdateHistoryButtons(); QueueSessionSave(); }
        }

        // Ctrl+Z/Ctrl+Y are routed to object history.
        // Normal text fields keep their own Undo/Redo, including TextBox and
        // mutable ComboBox controls. Read-only fit previews are views, not text editors.
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Walks down nested container controls to the innermost focused control, because the
            // form's ActiveControl may be a panel or user control.
            Control? focused = ActiveControl;
            while (focused is ContainerControl container && container.ActiveControl != null) focused = container.ActiveControl;
            // Editable text boxes and editable combo boxes keep their own key handling. Read-only
            // boxes fall through to history navigation.
            if (focused is TextBoxBase text && !text.ReadOnly) return base.ProcessCmdKey(ref msg, keyData);
            if (focused is ComboBox combo && combo.DropDownStyle == ComboBoxStyle.DropDown) return base.ProcessCmdKey(ref msg, keyData);
            // The navigation task is started without being awaited. Returning true marks the key
            // as handled.
            if (keyData == (Keys.Control | Keys.Z)) { NavigateObjectHistory(historyCursor - 1); return true; }
            if (keyData == (Keys.Control | Keys.Y)) { NavigateObjectHistory(historyCursor + 1); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }
        /// <summary>
        /// Empties every per-object view and disables the star chart, real-sky and horizon buttons,
        /// checking each for null first. Resetting propagatedOrbitKey forces PresentElementOrbit to
        /// reload its scene next time.
        /// </summary>
        private void ClearObjectViews()
        {
            propagatedOrbitScene = null;
            propagatedOrbitKey = "";
            rows.Clear(); displayRows.Clear(); observations.Items.Clear();
            elements.Clear(); stationDetails.Clear(); stationsText.Clear(); stationNotes.Clear(); objectLabel.Text = "";
            originalView.SetRows(null, Array.Empty<ObservationRow>(), stationColors, colorsEnabled);
            ephemerisText.Clear(); elementsView.Clear(); encountersView.Clear();
            skyTrack = Array.Empty<SkyPoint>(); skyView.Clear(); horizonView.Clear(); orbitView.ShowMessage("No orbit calculated for the selected object.");
            scatterView.SetData(Array.Empty<ObservationRow>(), stationColors, colorsEnabled);
            if (starChartButton != null) starChartButton.Enabled = false;
            if (realSkyButton != null) realSkyButton.Enabled = false;
            if (horizonButton != null) horizonButton.Enabled = false;
        }
        /// <summary>
        /// Coalesces requests. Only the latest state is kept, and a worker loop starts only when
        /// none is running. Three quick calls start one worker, which may only process the last
        /// state.
        /// </summary>
        private void QueueOrbitEncounters(ObjectViewState state)
        {
            if (cacheMaintenance) return;
            pendingOrbitEncounters = state;
            if (orbitEncounterTask is not { IsCompleted: false })
                orbitEncounterTask = RefreshQueuedOrbitEncounters();
        }
        private async Task RefreshQueuedOrbitEncounters()
        {
            // Yielding makes the method return before the loop runs, so the caller's assignment to
            // orbitEncounterTask happens before the finally block clears it.
            await Task.Yield();
            try
            {
                // The pending field is cleared before each pass, so a request queued while this
                // pass awaits triggers another pass.
                while (pendingOrbitEncounters is { } state)
                {
                    pendingOrbitEncounters = null;
                    if (automaticViewTask is { IsCompleted: false }) await automaticViewTask;
                    // A queued state is skipped when it is no longer the active object by
                    // reference, has no fit, or cache maintenance has started.
                    if (!IsDisposed && !cacheMaintenance && ReferenceEquals(ActiveObject, state) &&
                        state.Fit != null)
                        await RefreshOrbitEncounters(state, objectRevision, stopRevision);
                }
            }
            catch (Exception error) { AppLog.Error("ORBIT-ENCOUNTERS chat=my_find_orbit", error); }
            finally { orbitEncounterTask = null; }
        }
        /// <summary>
        /// Chooses the encounter interval. With synced Elements and an existing series file, it
        /// uses the min and max epochs from the first CSV column, skipping the header, which needs
        /// at least two rows. Otherwise it uses the stored start and end, or else the ephemeris
        /// range.
        /// </summary>
        private async Task RefreshOrbitEncounters(ObjectViewState state, long revision, long stopped)
        {
            if (orbitView.SyncElements && File.Exists(state.SeriesPath))
            {
                double[] epochs = File.ReadLines(state.SeriesPath).Skip(1)
                    .Select(l => double.Parse(l.Split(',')[0], CultureInfo.InvariantCulture)).ToArray();
                if (epochs.Length > 1) encountersView.SetInterval(epochs.Min(), epochs.Max());
            }
            else if (state.EncounterStart.HasValue && state.EncounterEnd.HasValue) encountersView.SetInterval(state.EncounterStart.Value, state.EncounterEnd.Value);
            else SetEncounterEphemerisRange();
            await CalculateEncounters(state, revision, stopped);
        }
        /// <summary>
        /// Counts the included rows and the span of their parseable dates; unparseable dates are
        /// ignored. For example, 8 observations over 3.2 days show "8 obs · 3.2 d" as provisional.
        /// With no parseable dates only the count rule applies, and with no included rows the text
        /// is empty.
        /// </summary>
        private void UpdateOrbitQuality()
        {
            ObservationRow[] included = currentResult?.Rows.Where(r => r.Included).ToArray() ?? Array.Empty<ObservationRow>();
            DateTime[] dates = included.Select(r => DateTime.TryParse(r.Date, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime d) ? d : (DateTime?)null).Where(d => d != null).Select(d => d!.Value).ToArray();
            double days = dates.Length == 0 ? double.NaN : (dates.Max() - dates.Min()).TotalDays;
            bool provisional = included.Length > 0 && (included.Length < 6 || (double.IsFinite(days) && days < 7));
            // Display-only descriptive threshold; residual and solver diagnostics
            // are authoritative, not this heuristic.
            orbitQuality.Text = provisional ? UiText.T("Provisional short-arc orbit") + Environment.NewLine + $"{included.Length} obs · {days:0.###} d" : "";
            Explain(orbitQuality, "Provisional short-arc orbit: fewer than 6 included measurements or an observed arc shorter than 7 days. This is a conservative workflow flag, not a probability or proof of a reliable orbit. A small residual alone does not establish a unique orbit; inspect uncertainty, ranging and follow-up observations.");
        }

        // Long propagation is an asynchronous, object-specific
        // view. It replays a cached Elements series and never mutates its orbit.
        private async Task<bool> PresentElementOrbit(ObjectViewState state)
        {
            // Returns false unless Elements sync is on, a fit exists, the series key carries the
            // current series version, and the series file exists.
            if (!orbitView.SyncElements || state.Fit == null || !state.SeriesKey.StartsWith(ElementPropagationCache.SeriesVersion, StringComparison.Ordinal) || !File.Exists(state.SeriesPath)) return false;
            string directory = Path.GetDirectoryName(state.SeriesPath)!;
            if (!File.Exists(Path.Combine(directory, "orbit-states.csv"))) return false;
            // The orbit time range comes from the first column of orbit-states.csv, read the same
            // way as the series epochs.
            double[] epochs = File.ReadLines(Path.Combine(directory, "orbit-states.csv")).Skip(1)
                .Select(l => double.Parse(l.Split(',')[0], CultureInfo.InvariantCulture)).ToArray();
            if (epochs.Length > 0) orbitView.SetPropagationTimeRange(epochs.Min(), epochs.Max());
            // The scene is cached per object key and series hash, and reloaded only when that pair
            // changes.
            string key = state.Key + "/" + state.SeriesHash;
            long revision = objectRevision; string provider = state.FitOptions?.JplFile ?? CoreService.DefaultJplFile;
            double selectedTime = orbitView.SelectedTime;
            if (propagatedOrbitKey != key)
            {
                OrbitScene scene = await Task.Run(() => OrbitScene.LoadSeries(state.Fit.ObjectName, directory, provider, selectedTime));
                // If objectRevision changed during the load, another workspace has been restored,
                // so the loaded scene is discarded.
                if (revision != objectRevision) return false;
                propagatedOrbitScene = scene; propagatedOrbitKey = key;
            }
            // The scene is cached even when the orbit is not on screen, so showing it later does
            // not reload it.
            if (!showingOrbit || propagatedOrbitScene == null) return false;
            orbitView.UpdateTrajectory(propagatedOrbitScene);
            observationHeader.Text = "Orbit · Elements trajectory · " + state.SeriesDescription;
            return true;
        }
}
}
