using System.Diagnostics;
using System.Text.Json;

namespace FindOrbGui;

/// <summary>
/// Dispatches core calculations: in the GUI each request is handed to a --core-host process of this
/// program (WorkerHosts, at most MaximumWorkers at once), with its phase file polled for progress;
/// in worker mode (--core-worker, --core-host) a request file is answered with a reply file.
/// </summary>
internal static class CalculationWorkers
{
    /// <summary>One processor is left for the interface; fixed after start.</summary>
    internal static readonly int MaximumWorkers = Math.Max(1, Environment.ProcessorCount - 1);
    internal static bool IsWorker { get; private set; }

    private static readonly object Gate = new();
    private static readonly HashSet<CancellationTokenSource> Running = [];
    private static readonly AsyncLocal<(SynchronizationContext? Context, string? PhaseFile)> Caller = new();

    internal static async Task<CalculationResult> CalculateAsync(
        string input, CalculationOptions options, CancellationToken cancellation = default)
    {
        if (IsWorker)
        {
            Caller.Value = (null, options.Environment.GetValueOrDefault("GUI_PROGRESS_FILE"));
            return await CoreService.CalculateIsolatedCancellableAsync(input, options, cancellation);
        }
        using var token = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        lock (Gate) Running.Add(token);
        string work = Path.Combine(AppPaths.Home, "work", "progress", Guid.NewGuid().ToString("N"));
        string phase = work + ".txt", request = work + ".request.json", replyPath = work + ".reply.json";
        Process? host = null;
        bool healthy = false;
        try
        {
            // Under Mono a managed .exe is started through mono itself, so the assembly's path will do.
            host = await WorkerHosts.Rent(typeof(CalculationWorkers).Assembly.Location, token.Token);
            CalculationJobs.StartCurrent();
            Directory.CreateDirectory(Path.GetDirectoryName(phase)!);
            Caller.Value = (SynchronizationContext.Current, null);
            var environment = options.Environment.ToDictionary(p => p.Key, p => p.Value);
            environment["GUI_PROGRESS_FILE"] = phase;
            File.WriteAllText(request, JsonSerializer.Serialize(new WorkerRequest(input, options with { Environment = environment }, replyPath), DesktopSessionStore.Json));
            host.StandardInput.WriteLine(request);
            host.StandardInput.Flush();
            string last = "";
            // The core rewrites its phase file as it goes; each new text is reported once. A stop
            // ends the wait at the next poll, never inside Cancel, and the finally below ends the
            // host with the request.
            while (!File.Exists(replyPath))
            {
                string current = ReadPhase(phase);
                if (current.Length > 0 && current != last) ReportWorkerProgress(phase, last = current);
                if (host.HasExited && !File.Exists(replyPath)) throw new IOException("The calculation host ended without answering the request.");
                await Task.Delay(100);
                token.Token.ThrowIfCancellationRequested();
            }
            var reply = JsonSerializer.Deserialize<WorkerReply>(File.ReadAllText(replyPath), DesktopSessionStore.Json)!;
            healthy = !reply.Retire;
            return reply.Result ?? throw Failure(reply.Error ?? "", reply.Cancelled);
        }
        finally
        {
            if (host is not null) WorkerHosts.Return(host, healthy);
            lock (Gate) Running.Remove(token);
            foreach (string file in new[] { phase, request, replyPath })
                try { File.Delete(file); } catch (IOException) { }
        }
    }

    /// <summary>
    /// Rebuilds a host's failure as the exception type the window's callers tell apart; the first
    /// line of Error names the type, the rest is the message.
    /// </summary>
    private static Exception Failure(string error, bool cancelled)
    {
        string type = error.Split('\n')[0], message = error[Math.Min(error.Length, type.Length + 1)..];
        return type switch
        {
            _ when cancelled => new OperationCanceledException(message),
            nameof(PlanetaryCoverageException) => new PlanetaryCoverageException(message),
            nameof(InvalidDataException) => new InvalidDataException(message),
            nameof(FileNotFoundException) => new FileNotFoundException(message),
            nameof(DirectoryNotFoundException) => new DirectoryNotFoundException(message),
            nameof(IOException) => new IOException(message),
            nameof(UnauthorizedAccessException) => new UnauthorizedAccessException(message),
            nameof(JsonException) => new JsonException(message),
            nameof(FormatException) => new FormatException(message),
            nameof(ArgumentException) or nameof(ArgumentOutOfRangeException) or nameof(ArgumentNullException) => new ArgumentException(message),
            _ => new InvalidOperationException(message)
        };
    }

    private static string ReadPhase(string path)
    {
        try { return File.Exists(path) ? File.ReadAllText(path).Trim() : ""; }
        catch (IOException) { return ""; }
    }

    /// <summary>Cancels every request in flight; the host running each one is ended.</summary>
    internal static void Cancel()
    {
        lock (Gate) foreach (var token in Running) token.Cancel();
    }

    /// <summary>
    /// Answers one request file. Returns 0 whenever a reply was written, also for a failed
    /// calculation, whose exception type travels in the first line of Error.
    /// </summary>
    internal static int RunWorker(string request, bool recycleAfter = false)
    {
        IsWorker = true;
        WorkerRequest work;
        try { work = JsonSerializer.Deserialize<WorkerRequest>(File.ReadAllText(request), DesktopSessionStore.Json)!; }
        catch (Exception error) when (error is IOException or JsonException or UnauthorizedAccessException) { AppLog.Error("WORKER-REQUEST", error); return 1; }
        WorkerReply reply;
        try { reply = new(CoreService.CalculateAsync(work.Input, work.Options).GetAwaiter().GetResult(), null, Retire: recycleAfter); }
        catch (OperationCanceledException error) { reply = new(null, error.GetType().Name + "\n" + error.Message, true, recycleAfter); }
        catch (Exception error) { reply = new(null, error.GetType().Name + "\n" + error.Message, Retire: recycleAfter); }
        string temporary = work.Reply + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(reply, DesktopSessionStore.Json));
        File.Move(temporary, work.Reply, true);
        return 0;
    }

    /// <summary>
    /// In the GUI the report is raised on the caller's interface thread, keeping the job and route
    /// of the calculation that made it; in a worker it becomes the phase file's text.
    /// </summary>
    internal static void ReportDataProgress(string text, string? details = null) => Report(text, details, "", default);

    private static void Report(string text, string? details, string path, DateTime lastWriteUtc)
    {
        var (context, phaseFile) = Caller.Value;
        if (phaseFile is not null)
        {
            try { File.WriteAllText(phaseFile, text); } catch (IOException) { }
            return;
        }
        if (context is null) { CalculationProgress.Report(text, details, path, lastWriteUtc); return; }
        var flow = ExecutionContext.Capture();
        context.Post(_ => ExecutionContext.Run(flow!, _ => CalculationProgress.Report(text, details, path, lastWriteUtc), null), null);
    }

    internal static void ReportWorkerProgress(string phasePath, string text) =>
        Report(text, null, phasePath, File.GetLastWriteTimeUtc(phasePath));
}
