/*
 * Runs calculations in a separate worker executable and shows two pieces of the window layout: a
 * list of objects and a clickable column header. NativeProcessRunner caps how many workers run at
 * once with a semaphore. It hands each worker a pair of named events, one for cancel and one for
 * pause, and keeps a per-PID registry so that pausing or cancelling reaches every live child.
 * ObjectSelectionWindow lists either file objects (multi-select) or NEOCP/PCCP confirmations
 * (single-select). It either docks to the left edge of its owner or sits inside it when pinned.
 * ObservationHeaderView maps mouse positions to text columns to offer sort requests and tooltips.
 */
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;

namespace FindOrbGui;

internal static class NativeProcessRunner {
    /// <summary>
    /// Pause flag stored as an int so it can be read and written with Volatile; 1 means paused.
    /// </summary>
    static int paused;
    /// <summary>
    /// pausedAt is the Stopwatch timestamp when the current pause began; pausedTicks sums the ticks
    /// of pauses that have already ended.
    /// </summary>
    static long pausedAt, pausedTicks;
    internal static bool IsPaused => Volatile.Read(ref paused) != 0;
    internal static bool IsRunning => !Active.IsEmpty;
    /// <summary>
    /// Adds any pause still in progress to the finished ones. For example, 2 s already summed plus
    /// 3 s into the current pause gives 5.0.
    /// </summary>
    internal static double PausedSeconds { get { lock (PauseGate) return (pausedTicks + (IsPaused ? Stopwatch.GetTimestamp() - pausedAt : 0)) / (double)Stopwatch.Frequency; } }
    /// <summary>
    /// Maps each running child's PID to its cancel event; IsRunning is true while any entry
    /// remains.
    /// </summary>
    static readonly System.Collections.Concurrent.ConcurrentDictionary<int, EventWaitHandle> Active = new();
    static readonly System.Collections.Concurrent.ConcurrentDictionary<int, EventWaitHandle> PauseSignals = new();
    /// <summary>
    /// Limits concurrent workers to CalculationWorkers.MaximumWorkers; later callers of Run block
    /// until a slot frees.
    /// </summary>
    static readonly SemaphoreSlim Slots = new(CalculationWorkers.MaximumWorkers);
    /// <summary>
    /// Serializes pause-state changes with the registration of new pause events, so a child
    /// registered during SetPaused still ends up in the right state.
    /// </summary>
    static readonly object PauseGate = new();
    internal static event Action? ActivityChanged;
    /// <summary>
    /// Timing changes only on a real transition, so repeated calls with the same value do not count
    /// a pause twice. Every registered pause event is then set or reset; an event already disposed
    /// by its runner is skipped.
    /// </summary>
    internal static void SetPaused(bool value) {
        lock (PauseGate) {
            if (value != IsPaused) {
                long now = Stopwatch.GetTimestamp();
                if (value) pausedAt = now;
                else pausedTicks += now - pausedAt;
            }
            Volatile.Write(ref paused, value ? 1 : 0);
            foreach (EventWaitHandle pause in PauseSignals.Values) try {
                if (value) pause.Set();
                else pause.Reset();
            } catch (ObjectDisposedException) {}
        }
        // Raised outside the lock so handlers cannot deadlock against PauseGate.
        ActivityChanged?.Invoke();
    }
    internal static string Executable => Path.Combine(AppContext.BaseDirectory, "OrbitWorkbench.CoreWorker.exe");
    /// <summary>
    /// False inside a process that is itself a worker, and when the executable is absent from the
    /// application folder.
    /// </summary>
    internal static bool Available => File.Exists(Executable) && !CalculationWorkers.IsWorker;
    /// <summary>
    /// Unpauses first so paused children are released, then sets each child's cancel event. The
    /// callers' tokens stay untouched, so each Run returns the child's exit code instead of
    /// throwing.
    /// </summary>
    internal static void CancelAll() {
        SetPaused(false);
        foreach (EventWaitHandle signal in Active.Values) try { signal.Set(); } catch (ObjectDisposedException) {}
    }
    /// <summary>
    /// Wait(token) throws if cancelled while queued; Release runs only after a slot was actually
    /// taken.
    /// </summary>
    internal static int Run(string dll, string input, string run, string jpl, string settings, string? phase, CancellationToken token) {
        token.ThrowIfCancellationRequested();
        Slots.Wait(token);
        try { return RunWithSlot(dll, input, run, jpl, settings, phase, token); }
        finally { Slots.Release(); }
    }
    /// <summary>
    /// Starts one worker, relays cancel and pause through named events, polls a phase file for
    /// progress, and returns the exit code. If the worker is still alive when leaving, it is
    /// killed.
    /// </summary>
    static int RunWithSlot(string dll, string input, string run, string jpl, string settings, string? phase, CancellationToken token) {
        // The Local\ prefix places the events in the current session's namespace.
        const string prefix = @"Local\OrbitWorkbench.Native.";
        // A fresh GUID keeps the event names of concurrent runs apart; the pause event uses the
        // same name plus ".Pause".
        string cancelEventName = prefix + Guid.NewGuid().ToString("N");
        using var signal = new EventWaitHandle(false, EventResetMode.ManualReset, cancelEventName);
        // Created already signalled when a pause is in effect.
        using var pause = new EventWaitHandle(IsPaused, EventResetMode.ManualReset, cancelEventName + ".Pause");
        // Cancelling the token sets the cancel event at once, not only at the next poll.
        using var cancel = token.Register(() => signal.Set());
        string settingsPath = Path.Combine(run, "native-settings.txt");
        // UTF-8 without a BOM; the second flag makes writing throw on invalid characters.
        File.WriteAllText(settingsPath, settings, new UTF8Encoding(false, true));
        using var currentProcess = Process.GetCurrentProcess();
        var info = new ProcessStartInfo(Executable) {
            UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden, WorkingDirectory = run,
            RedirectStandardOutput = true, RedirectStandardError = true
        };
        // Positional arguments: dll, input, run folder, jpl, settings path, cancel event name,
        // this process's ID and start time as a UTC file time, and the pause event name.
        // ArgumentList quotes each one separately, so paths with spaces stay whole.
        foreach (string argument in new[] { dll, input, run, jpl, settingsPath, cancelEventName, Environment.ProcessId.ToString(CultureInfo.InvariantCulture),
            currentProcess.StartTime.ToFileTimeUtc().ToString(CultureInfo.InvariantCulture), cancelEventName + ".Pause" }) info.ArgumentList.Add(argument);
        CalculationWorkers.ReportDataProgress("Starting isolated calculation worker…");
        // Process.Start can return null, which is turned into an IOException.
        using var child = Process.Start(info) ?? throw new IOException("The isolated native calculation worker could not start.");
        try {
            Active[child.Id] = signal;
            // Re-applies the pause state under the lock, because SetPaused may have run between
            // creating the event and registering it here.
            lock (PauseGate) {
                PauseSignals[child.Id] = pause;
                if (IsPaused) pause.Set();
                else pause.Reset();
            }
            ActivityChanged?.Invoke();
            // Both pipes are drained concurrently so a full output buffer cannot stall the child.
            Task output = WorkerHosts.Drain(child.StandardOutput, "NATIVE-STDOUT");
            Task error = WorkerHosts.Drain(child.StandardError, "NATIVE-STDERR");
            var cancelTimer = new Stopwatch();
            string? lastPhase = null;
            AppLog.Write("NATIVE-WORKER", $"Started PID={child.Id}; source-owned runner; fresh DLL; owner={Environment.ProcessId}");
            // Polls every 100 ms to watch for cancellation and phase changes.
            while (!child.WaitForExit(100)) {
                // On cancellation the pause is lifted and the cancel event set. If the child is
                // still running 5 s later, its whole process tree is killed.
                if (token.IsCancellationRequested) {
                    pause.Reset();
                    signal.Set();
                    if (!cancelTimer.IsRunning) cancelTimer.Start();
                    if (cancelTimer.Elapsed.TotalSeconds >= 5) {
                        child.Kill(true);
                        child.WaitForExit();
                        break;
                    }
                }
                // Reports phase text only when it is non-empty and has changed; an IOException
                // from reading a half-written file is ignored until the next poll.
                if (phase is not null) try {
                    if (File.Exists(phase)) { string current = File.ReadAllText(phase); if (current.Length > 0 && current != lastPhase) { lastPhase = current; CalculationWorkers.ReportWorkerProgress(phase, current); } }
                } catch (IOException) {}
            }
            // Waits until both streams are fully logged before checking the result.
            Task.WhenAll(output, error).GetAwaiter().GetResult();
            // A cancelled run throws even when the child exited on its own.
            token.ThrowIfCancellationRequested();
            CalculationWorkers.ReportDataProgress("Reading calculation results…");
            int code = child.ExitCode;
            // Exit codes 120 to 128 inclusive are reported as a failure to initialize.
            if (code >= 120 && code <= 128) throw new IOException("The isolated native worker could not initialize. See the NATIVE-STDERR entries in the current log.");
            return child.ExitCode;
        } finally {
            // Unregisters in every case; a child still running here, such as after an exception in
            // the loop, is signalled and then killed.
            Active.TryRemove(child.Id, out _);
            PauseSignals.TryRemove(child.Id, out _);
            ActivityChanged?.Invoke();
            if (!child.HasExited) {
                signal.Set();
                child.Kill(true);
                child.WaitForExit();
            }
        }
    }
}

/// <summary>
/// Tool window listing objects, either to the left of its owner or embedded when pinned.
/// </summary>
internal sealed class ObjectSelectionWindow : Form {
    /// <summary>
    /// DWMWA_EXTENDED_FRAME_BOUNDS, the visible frame rectangle of a window.
    /// </summary>
    const int DwmExtendedFrameBounds = 9;
    readonly ListBox objects;
    readonly Label heading;
    /// <summary>
    /// Set during programmatic list changes so handlers do not raise SelectionChanged.
    /// </summary>
    bool loading;
    public event Action<bool>? ListModeRequested;
    internal bool FileListAvailable { get; set; }
    internal bool IsPinned => pinnedHost is not null;
    public int[] Selection => objects.SelectedIndices.Cast<int>().ToArray();
    public event EventHandler? SelectionChanged, RefreshRequested;
    public bool ConfirmationMode { get; private set; }
    /// <summary>
    /// Re-entrancy guard for Follow, which resizes both this window and its owner.
    /// </summary>
    bool following;
    Form? pinnedHost;
    public ConfirmationObject? SelectedConfirmation => objects.SelectedItem as ConfirmationObject;
    public ObjectSelectionWindow() {
        objects = new ListBox { Dock = DockStyle.Fill, SelectionMode = SelectionMode.MultiExtended, HorizontalScrollbar = true, HorizontalExtent = 1 };
        heading = new Label { Dock = DockStyle.Top, Height = 44, Text = "Objects\nCtrl / Shift: select together" };
        // Automatic scaling is off; Follow scales sizes itself from the DPI.
        AutoScaleMode = AutoScaleMode.None;
        Text = "Objects"; Width = 180; ShowInTaskbar = false; ControlBox = false; FormBorderStyle = FormBorderStyle.SizableToolWindow;
        Shown += (_, _) => { if (Owner is { } host) Follow(host); };
        // Deferred with BeginInvoke so the layout runs after the DPI change has been handled.
        DisplayDpi.WhenChanged(this, () => BeginInvoke(() => { if (Owner is { } host) Follow(host); }));
        Controls.Add(objects);
        Controls.Add(heading);
        var listMenu = new UiContextMenu();
        var fileList = listMenu.Items.Add("File object selection", null, (_, _) => ListModeRequested?.Invoke(false));
        var confirmationList = listMenu.Items.Add("Current NEOCP / PCCP", null, (_, _) => ListModeRequested?.Invoke(true));
        listMenu.Items.Add("Refresh current lists", null, (_, _) => RefreshRequested?.Invoke(this, EventArgs.Empty));
        // Refreshes enabled state and check marks each time the menu opens, from the current mode.
        listMenu.Opening += (_, _) => {
            fileList.Enabled = FileListAvailable;
            ((ToolStripMenuItem)fileList).Checked = !ConfirmationMode;
            ((ToolStripMenuItem)confirmationList).Checked = ConfirmationMode;
        };
        objects.ContextMenuStrip = heading.ContextMenuStrip = listMenu;
        Disposed += (_, _) => listMenu.Dispose();
        var refresh = new Button { Dock = DockStyle.Bottom, Text = "Refresh NEOCP / PCCP", Height = 28 };
        Controls.Add(refresh);
        refresh.Click += (_, _) => RefreshRequested?.Invoke(this, EventArgs.Empty);
        // In confirmation mode the heading names the selected item's category before listeners are
        // told.
        objects.SelectedIndexChanged += (_, _) => { if (!loading) { if (ConfirmationMode && SelectedConfirmation is { } c) heading.Text = $"{c.Category} ({objects.Items.Count})\nClick: load observations"; SelectionChanged?.Invoke(this, EventArgs.Empty); } };
        // Clicking an item that is already selected does not fire SelectedIndexChanged, so file
        // mode raises SelectionChanged on every left click on an item.
        objects.MouseClick += (_, e) => { if (!loading && !ConfirmationMode && e.Button == MouseButtons.Left && objects.IndexFromPoint(e.Location) >= 0) SelectionChanged?.Invoke(this, EventArgs.Empty); };
        // Ctrl+A selects every item in file mode within one update, and the key press is
        // suppressed.
        objects.KeyDown += (_, e) => { if ((e.KeyCode & ~Keys.Control) == Keys.A && e.Control && !ConfirmationMode) { objects.BeginUpdate(); for (var i = 0; i < objects.Items.Count; i++) objects.SetSelected(i, true); objects.EndUpdate(); e.SuppressKeyPress = true; } };
    }
    /// <summary>
    /// Embeds the window as a borderless child control of host; Follow then uses the pinned layout.
    /// </summary>
    internal void PinTo(Form host) {
        if (pinnedHost == host) return;
        pinnedHost = host;
        TopLevel = false;
        FormBorderStyle = FormBorderStyle.None;
        host.Controls.Add(this);
        Show();
        Follow(host);
        BringToFront();
    }
    public void SetObjects(IReadOnlyList<ObservationObject> entries) {
        // When the same entries arrive in the same order, selection is kept and only widths are
        // re-measured.
        if (!ConfirmationMode && objects.Items.Count == entries.Count && objects.Items.Cast<object>().SequenceEqual(entries.Cast<object>())) {
            RefreshNames();
            return;
        }
        loading = true; objects.BeginUpdate();
        try {
            ConfirmationMode = false;
            objects.SelectionMode = SelectionMode.MultiExtended;
            // A new list selects its first entry, or none when empty.
            objects.Items.Clear(); objects.Items.AddRange(entries.Cast<object>().ToArray()); objects.SelectedIndex = entries.Count > 0 ? 0 : -1;
            heading.Text = $"Objects ({entries.Count})\nCtrl / Shift: select together";
            RefreshNames();
        } finally { objects.EndUpdate(); loading = false; }
    }
    public void RefreshNames() {
        // Scroll extent is the widest item text plus 8 pixels; an empty list gives 1.
        objects.HorizontalExtent = Math.Max(1, objects.Items.Cast<object>().Select(item => TextRenderer.MeasureText(item.ToString(), objects.Font, System.Drawing.Size.Empty, TextFormatFlags.NoPadding | TextFormatFlags.SingleLine).Width + 8).DefaultIfEmpty(1).Max());
        objects.Refresh();
    }
    /// <summary>
    /// Switches to single selection with nothing selected; a given message replaces the heading.
    /// </summary>
    public void SetConfirmations(IReadOnlyList<ConfirmationObject> entries, string? message = null) {
        loading = true; objects.BeginUpdate();
        try {
            ConfirmationMode = true;
            objects.SelectionMode = SelectionMode.One;
            objects.Items.Clear(); objects.Items.AddRange(entries.Cast<object>().ToArray()); objects.ClearSelected();
            heading.Text = message ?? $"{ListTitle(entries)} ({entries.Count})\nClick: load observations";
            RefreshNames();
        } finally { objects.EndUpdate(); loading = false; }
    }
    static string ListTitle(IReadOnlyList<ConfirmationObject> entries) {
        var lists = entries.Select(e => e.Category).Distinct(StringComparer.Ordinal).ToArray();
        // One category names the list; mixed or empty lists get the combined title.
        return lists.Length == 1 ? lists[0] : "NEOCP / PCCP";
    }
    /// <summary>
    /// Ignored in confirmation mode; out-of-range indexes are skipped, and no SelectionChanged is
    /// raised.
    /// </summary>
    public void SetSelection(IEnumerable<int> indexes) { if (ConfirmationMode) return; loading = true; objects.BeginUpdate(); try { objects.ClearSelected(); foreach (int index in indexes) if (index >= 0 && index < objects.Items.Count) objects.SetSelected(index, true); } finally { objects.EndUpdate(); loading = false; } }
    public void SelectConfirmation(string designation) {
        if (!ConfirmationMode) return;
        loading = true;
        try {
            // An unknown designation gives -1, which clears the selection.
            objects.SelectedIndex = objects.Items.Cast<object>().ToList().FindIndex(item => item is ConfirmationObject o && o.Designation == designation);
            if (SelectedConfirmation is { } selected) heading.Text = $"{selected.Category} ({objects.Items.Count})\nClick: load observations";
        } finally { loading = false; }
    }
    public void Follow(Form owner, bool makeRoom = false) {
        if (following || IsDisposed || owner.IsDisposed || owner.WindowState == FormWindowState.Minimized) return;
        following = true;
        try {
            // At 144 DPI the scale is 1.5, so the width becomes 270.
            double scale = (IsPinned && owner is MainForm pinnedMain ? pinnedMain.LayoutDpi : DisplayDpi.Of(owner)) / 96.0;
            Width = (int)Math.Round(180 * scale);
            // Tall enough for two lines of heading text plus padding.
            heading.Height = Math.Max((int)Math.Round(44 * scale), (int)Math.Ceiling(heading.Font.Height * 2 + 8 * scale));
            foreach (Button button in Controls.OfType<Button>()) button.Height = (int)Math.Round(28 * scale);
            objects.ItemHeight = (int)Math.Ceiling(objects.Font.Height + 2 * scale);
            if (IsPinned) {
                // Pinned: below the owner's menu strip, or 27 scaled pixels without one, leaving
                // 26 scaled pixels at the bottom.
                int top = owner.Controls.OfType<MenuStrip>().FirstOrDefault()?.Height ?? (int)Math.Round(27 * scale);
                SetBounds(0, top, Width, Math.Max(1, owner.ClientSize.Height - top - (int)Math.Round(26 * scale)));
                if (owner.Visible && !Visible) Show();
                return;
            }
            // Shrinks and shifts the owner so the strip fits on its left. With a 1920-wide work
            // area and width 180, the owner is capped at 1740 and its left edge moved to at least
            // 180.
            if (makeRoom) {
                var work = Screen.FromControl(owner).WorkingArea;
                int maximumOwnerWidth = Math.Max(1, work.Width - Width);
                owner.MinimumSize = new System.Drawing.Size(Math.Min(owner.MinimumSize.Width, maximumOwnerWidth), Math.Min(owner.MinimumSize.Height, work.Height));
                if (owner.Width > maximumOwnerWidth) owner.Width = maximumOwnerWidth;
                if (owner.Left < work.Left + Width) owner.Left = work.Left + Width;
                if (owner.Right > work.Right) owner.Left = work.Right - owner.Width;
            }
            // Places the strip directly left of the owner with the same top and height.
            SetBounds(owner.Left - Width, owner.Top, Width, owner.Height);
            // Corrects the placement using DWM's visible frame bounds, so the invisible borders of
            // the two windows do not leave a gap or overlap between them. Without DWM (outside
            // Windows) Bounds are the visible bounds, and the placement above already stands.
            if (OperatingSystem.IsWindows() && Visible && IsHandleCreated && owner.IsHandleCreated && DwmGetWindowAttribute(owner.Handle, DwmExtendedFrameBounds, out Frame ownerFrame, Marshal.SizeOf<Frame>()) == 0 &&
                DwmGetWindowAttribute(Handle, DwmExtendedFrameBounds, out Frame objectsFrame, Marshal.SizeOf<Frame>()) == 0)
                SetBounds(Left + ownerFrame.Left - objectsFrame.Right, Top + ownerFrame.Top - objectsFrame.Top,
                    Width, Height + (ownerFrame.Bottom - ownerFrame.Top) - (objectsFrame.Bottom - objectsFrame.Top));
        } finally { following = false; }
    }
    /// <summary>
    /// Same layout as the Win32 RECT that DWM fills in.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct Frame { public int Left, Top, Right, Bottom; }
    [System.Runtime.InteropServices.DllImport("dwmapi.dll")]
    static extern int DwmGetWindowAttribute(nint window, int attribute, out Frame value, int size);
}

/// <summary>
/// Header label whose text columns can be clicked to request sorting by that column's Sort value.
/// </summary>
internal sealed class ObservationHeaderView : Label {
    internal Func<ObservationColumn[]>? Columns { get; set; }
    internal Func<string>? FixedText { get; set; }
    /// <summary>
    /// Tooltips stay visible up to 30 seconds.
    /// </summary>
    readonly UiToolTip tips = new() { AutoPopDelay = 30000 };
    internal event Action<int>? SortRequested;
    internal ObservationHeaderView() {
        // A hand cursor and the column's label and help show while the pointer is over a column.
        MouseMove += (_, e) => { var column = At(e.X); Cursor = column is null ? Cursors.Default : Cursors.Hand; tips.SetToolTip(this, column is null ? "" : $"{column.Label}\n{column.Help}"); };
        MouseClick += (_, e) => { if (e.Button == MouseButtons.Left && At(e.X) is { } column) SortRequested?.Invoke(column.Sort); };
    }
    /// <summary>
    /// Character positions become pixels by measuring runs of '0'. For example, Start 4 and Length
    /// 3 spans from the width of "0000" to that of "0000000".
    /// </summary>
    ObservationColumn? At(int x) => Columns?.Invoke().FirstOrDefault(column => x >= Measure(new string('0', column.Start)) && x < Measure(new string('0', column.Start + column.Length)));
    /// <summary>
    /// Uses the same flags as OnPaint, so measured offsets line up with the drawn text.
    /// </summary>
    int Measure(string text) => TextRenderer.MeasureText(text, Font, new System.Drawing.Size(int.MaxValue, Height), TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine).Width;
    protected override void OnPaint(PaintEventArgs e) {
        // With at least one column, FixedText is drawn (falling back to Text); with no column
        // provider or none returned, Text is drawn.
        TextRenderer.DrawText(e.Graphics, Columns?.Invoke().Length > 0 ? FixedText?.Invoke() ?? Text : Text, Font, ClientRectangle, ForeColor, TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
    }
    protected override void Dispose(bool disposing) { if (disposing) tips.Dispose(); base.Dispose(disposing); }
}
