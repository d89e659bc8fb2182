/*
 * Records each calculation request in a locked static registry of immutable records, from queued
 * to running and then to completed, stopped or failed, and shows these records in a dialog.
 * RunAsync registers the job with a linked cancellation source and marks its async flow with the
 * job id. While the job is running, it copies progress messages for that id into the phase, then
 * stores the cache outcome or the error. StartCurrent reads the flow's id, so it acts only inside
 * that flow. The dialog polls Snapshot every half second and keeps its selection by job id.
 */
namespace FindOrbGui;

internal sealed record CalculationJob(
    long Id, string Object, string Kind, string State, string Phase,
    DateTime Requested, DateTime? Started, DateTime? Ended,
    string Cache, string Result, string Error);

internal static class CalculationJobs
{
    /// <summary>
    /// Guards sequence, Jobs and Tokens together; Update runs its change function while holding
    /// this lock.
    /// </summary>
    private static readonly object Gate = new();
    private static long sequence;
    private static readonly Dictionary<long, CalculationJob> Jobs = [];
    private static readonly Dictionary<long, CancellationTokenSource> Tokens = [];
    /// <summary>
    /// Flows with the awaits of RunAsync, so Report in CalculationProgress can stamp each message
    /// with the running job's id.
    /// </summary>
    private static readonly AsyncLocal<long?> Current = new();

    internal static long? CurrentId => Current.Value;

    internal static CalculationJob[] Snapshot()
    {
        // Returns a copy ordered by id, so callers can read it without holding the lock.
        lock (Gate) return Jobs.Values.OrderBy(j => j.Id).ToArray();
    }

    internal static void StartCurrent()
    {
        // Does nothing when called outside a job's async flow.
        if (Current.Value is { } id) Update(id, j => j with
        { State = "Running", Started = DateTime.Now, Phase = "Preparing input and data" });
    }

    private static void Update(long id, Func<CalculationJob, CalculationJob> change)
    {
        // An unknown id is ignored, so the update is dropped.
        lock (Gate) if (Jobs.TryGetValue(id, out var j)) Jobs[id] = change(j);
    }

    internal static void Cancel(long id)
    {
        CancellationTokenSource? token;
        // Tokens loses the entry when RunAsync finishes, so Cancel then finds nothing. The catch
        // covers a source disposed between the lookup and the Cancel call.
        lock (Gate) _ = Tokens.TryGetValue(id, out token);
        try { token?.Cancel(); } catch (ObjectDisposedException) { }
    }

    internal static async Task<CalculationResult> RunAsync(
        string input, CalculationOptions options, CancellationToken cancellation = default)
    {
        var name = Path.GetFileName(input);
        try
        {
            // Takes the first 12 columns of the first measurement line, trimmed, as the object
            // name; without such a line, or on an IOException, the file name stays.
            var measurement = File.ReadLines(input).FirstOrDefault(ObservationObjects.IsMeasurement);
            if (measurement is not null) name = measurement[..12].Trim();
        }
        catch (IOException) { }
        // The first matching key decides the kind: with both GUI_ENCOUNTER_START and GUI_ACTION=X
        // set, the kind is "Encounters". GUI_ACTION counts only when non-empty.
        var kind = options.Environment.ContainsKey("GUI_EPHEM_HORIZON_REFINEMENT") ? "Terrain crossings"
            : options.Environment.ContainsKey("GUI_ENCOUNTER_START") ? "Encounters"
            : options.Environment.GetValueOrDefault("GUI_ORBIT_MARKER_ONLY") == "1" ? "Orbit time marker"
            : options.Environment.ContainsKey("GUI_ELEMENT_EPOCH_FILE") ? "Elements / orbit epoch"
            : options.Environment.GetValueOrDefault("GUI_ACTION", "") is { Length: > 0 } named ? named
            : options.EphemerisStation is null ? "Orbit fit" : "Ephemeris";
        // Fires on the caller's token or on Cancel(id). It is disposed after the finally block has
        // removed it from Tokens.
        using var token = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        long id;
        lock (Gate)
        {
            // Ids start at 1 and rise by one per request.
            id = ++sequence;
            Jobs[id] = new CalculationJob(id, name, kind, "Queued",
                "Waiting for calculation worker", DateTime.Now,
                null, null, "Not determined", "", "");
            Tokens[id] = token;
        }
        // Reuses an enclosing route when there is one; disposal restores the previous state.
        using var route = CalculationProgress.Begin(out _);
        Current.Value = id;
        AppLog.Write("JOB-QUEUED", $"id={id}; object={name}; kind={kind}");
        void update(CalculationProgressMessage phase)
        {
            // Progress that arrives while the job is still Queued is dropped, so the phase keeps
            // the waiting text until StartCurrent.
            if (phase.Job == id) Update(id, j => j.State == "Running" ? j with { Phase = phase.Text } : j);
        }
        CalculationProgress.Changed += update;
        try
        {
            var result = await CalculationWorkers.CalculateAsync(input, options, token.Token);
            // Marker files in the run directory are checked in this order, so fit-reuse.txt wins
            // if several exist.
            var cache = File.Exists(Path.Combine(result.RunDirectory, "fit-reuse.txt"))
                ? "Exact fit reused"
                : File.Exists(Path.Combine(result.RunDirectory, "fit-start.txt"))
                    ? "Previous estimate refined"
                    : File.Exists(Path.Combine(result.RunDirectory, "fit-start-rejected.txt"))
                        ? "Rejected estimate; fresh search"
                        : "Fresh orbit search";
            Update(id, j => j with
            {
                State = "Completed",
                Phase = "Results ready",
                Ended = DateTime.Now,
                Cache = cache,
                Result = result.RunDirectory
            });
            AppLog.Write("JOB-COMPLETE", $"id={id}; object={result.ObjectName}; cache={cache}; run={result.RunDirectory}");
            return result;
        }
        catch (Exception ex)
        {
            // A requested cancellation counts as Stopped even when the worker threw a different
            // exception; the rethrow passes the exception on to the caller.
            var cancelled = token.IsCancellationRequested || ex is OperationCanceledException;
            Update(id, j => j with
            {
                State = cancelled ? "Stopped" : "Failed",
                Phase = cancelled ? "Cancelled; previous results retained" : "Calculation failed; previous results retained",
                Ended = DateTime.Now,
                Error = ex.Message
            });
            AppLog.Write(cancelled ? "JOB-STOPPED" : "JOB-FAILED", $"id={id}; chat=sample_helpdesk; {ex.Message}");
            throw;
        }
        finally
        {
            CalculationProgress.Changed -= update;
            lock (Gate) Tokens.Remove(id);
            // Clears the id so later reports in this flow carry no job.
            Current.Value = null;
        }
    }
}

/// <summary>
/// Lists every job, refreshes on a timer and stops the selected one.
/// </summary>
internal sealed class CalculationJobsDialog : Form
{
    private readonly ListBox list = new() { Dock = DockStyle.Fill, HorizontalScrollbar = true };
    private readonly Label detail = new() { Dock = DockStyle.Bottom, Height = 84, AutoEllipsis = true };
    private readonly Button cancel = new() { Text = "Stop selected job", AutoSize = true };
    private readonly System.Windows.Forms.Timer refresh = new() { Interval = 500 };
    /// <summary>
    /// List row i always shows items[i]; the indices in the click handlers rely on this.
    /// </summary>
    private CalculationJob[] items = [];

    internal CalculationJobsDialog()
    {
        Text = "Calculations…";
        Size = new(950, 500);
        MinimumSize = new(550, 300);
        StartPosition = FormStartPosition.CenterParent;
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 34 };
        buttons.Controls.Add(cancel);
        var close = new Button { Text = "Close", AutoSize = true };
        close.Click += (_, _) => Close();
        buttons.Controls.Add(close);
        Controls.Add(list);
        Controls.Add(detail);
        Controls.Add(buttons);
        CancelButton = close;
        list.Font = new(FontFamily.GenericMonospace, 9);
        list.SelectedIndexChanged += (_, _) => ShowDetail();
        cancel.Click += (_, _) =>
        {
            // Maps the selected row to a job id before reloading, because Reload replaces items.
            if (list.SelectedIndex >= 0) CalculationJobs.Cancel(items[list.SelectedIndex].Id);
            Reload();
        };
        refresh.Tick += (_, _) => Reload();
        // Redraws in the new UI language; Dispose unsubscribes, and Reload checks IsDisposed.
        UiText.Changed += Reload;
        UiText.Apply(this);
        Reload();
        refresh.Start();
    }

    private void Reload()
    {
        if (IsDisposed) return;
        // Keeps the selected id, or -1, so the selection can follow the job to its new row.
        var selected = list.SelectedIndex >= 0 && list.SelectedIndex < items.Length
            ? items[list.SelectedIndex].Id : -1;
        items = CalculationJobs.Snapshot();
        list.BeginUpdate();
        try
        {
            for (var i = 0; i < items.Length; i++)
            {
                var j = items[i];
                // Requested 10:00:00, started 10:00:03, still running at 10:00:10 gives 7s; a job
                // not yet started counts from its request time.
                var elapsed = (j.Ended ?? DateTime.Now) - (j.Started ?? j.Requested);
                var text = $"#{j.Id} · {j.Object} · {UiText.T(j.Kind)} · " +
                    $"{UiText.T(j.State)} · {elapsed.TotalSeconds:0}s · {UiText.T(j.Phase)} · {UiText.T(j.Cache)}";
                // Rewrites a row only when its text changed; extra rows are then removed from the
                // end.
                if (i < list.Items.Count) { if ((string)list.Items[i]! != text) list.Items[i] = text; }
                else list.Items.Add(text);
            }
            while (list.Items.Count > items.Length) list.Items.RemoveAt(list.Items.Count - 1);
            // FindIndex returns -1 when the job is gone, which clears the selection.
            list.SelectedIndex = Array.FindIndex(items, j => j.Id == selected);
        }
        finally
        {
            list.EndUpdate();
        }
        ShowDetail();
    }

    private void ShowDetail()
    {
        var job = list.SelectedIndex >= 0 && list.SelectedIndex < items.Length
            ? items[list.SelectedIndex] : null;
        // Only queued or running jobs can be stopped.
        cancel.Enabled = job is { State: "Queued" or "Running" };
        detail.Text = job is null
            ? UiText.T("Select a calculation to see its result or stop only that request.")
            : $"[{job.Requested:yyyy-MM-dd HH:mm:ss}] {UiText.T(job.Phase)}\r\n{UiText.T(job.Cache)}\r\n{job.Result}" +
                (job.Error.Length > 0 ? $"\r\n[{job.Ended:yyyy-MM-dd HH:mm:ss}] {job.Error} · chat=sample_helpdesk" : "");
    }

    protected override void Dispose(bool disposing)
    {
        // Stops polling and detaches from the static UiText event.
        if (disposing) { refresh.Dispose(); UiText.Changed -= Reload; }
        base.Dispose(disposing);
    }
}
