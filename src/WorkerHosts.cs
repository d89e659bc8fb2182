/*
 * Pools child calculation-host processes for the GUI and holds the loop those children run. Rent
 * waits on a slot semaphore, then under one lock reuses a live idle host or starts a new one with
 * "--core-host", this process's ID and its UTC start ticks. Each successful Rent must be paired
 * with one Return, which pools or kills the host and releases the slot. In the child, Run checks
 * those arguments against its parent, exits when the parent exits, and serves one request per
 * stdin line.
 */
using System.Diagnostics;
using System.Globalization;

namespace FindOrbGui;

internal static class WorkerHosts
{
    private static readonly object Gate = new();
    private static readonly List<Process> Idle = [];
    /// <summary>
    /// Every host started and not yet discarded. Return pools a host only if it is still in this
    /// set, so a host cleared by Shutdown is killed instead.
    /// </summary>
    private static readonly HashSet<Process> All = [];
    /// <summary>
    /// Counts outstanding rentals; idle hosts hold no slot.
    /// </summary>
    private static readonly SemaphoreSlim Slots = new(CalculationWorkers.MaximumWorkers);
    static WorkerHosts() => AppDomain.CurrentDomain.ProcessExit += (_, _) => Shutdown();
    internal static async Task<Process> Rent(string executable, CancellationToken token)
    {
        // A cancelled wait throws here, outside the try, so no slot is released that was never
        // taken.
        await Slots.WaitAsync(token);
        try
        {
            lock (Gate)
            {
                // Pops from the end, disposing exited hosts until a live one turns up or the list
                // is empty.
                while (Idle.Count > 0)
                {
                    var process = Idle[^1];
                    Idle.RemoveAt(Idle.Count - 1);
                    if (!process.HasExited)
                    {
                        AppLog.Write("WORKER-HOST", $"Reusing PID={process.Id}; fresh native image per request");
                        return process;
                    }

                    All.Remove(process);
                    process.Dispose();
                }

                var info = new ProcessStartInfo(executable)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    WorkingDirectory = AppContext.BaseDirectory,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };
                info.Environment["DOTNET_DISABLE_GUI_ERRORS"] = "1";
                info.ArgumentList.Add("--core-host");
                info.ArgumentList.Add(Environment.ProcessId.ToString(CultureInfo.InvariantCulture));
                using var current = Process.GetCurrentProcess();
                info.ArgumentList.Add(current.StartTime.ToUniversalTime().Ticks.ToString(CultureInfo.InvariantCulture));
                var started = Process.Start(info) ?? throw new IOException("The calculation host could not start.");
                All.Add(started);
                // Output is copied to the log in the background; these tasks are not awaited.
                _ = Drain(started.StandardOutput, "CORE-STDOUT");
                _ = Drain(started.StandardError, "CORE-STDERR");
                AppLog.Write("WORKER-HOST", $"Started PID={started.Id}");
                return started;
            }
        }
        catch
        {
            // Any failure after the slot was taken, including Process.Start throwing, gives the
            // slot back.
            Slots.Release();
            throw;
        }
    }

    internal static async Task Drain(StreamReader reader, string category)
    {
        var buffer = new char[4096];
        try
        {
            int characters;
            // Chunks are logged as they arrive, not line by line; a read of 0 means the pipe
            // closed.
            while ((characters = await reader.ReadAsync(buffer)) > 0)
                AppLog.Write(category, new string(buffer, 0, characters));
        }
        catch (Exception error) when (error is IOException or ObjectDisposedException)
        {
            AppLog.Error(category, error);
        }
    }

    internal static void Return(Process process, bool healthy)
    {
        lock (Gate)
        {
            if (healthy && !process.HasExited && All.Contains(process))
            {
                Idle.Add(process);
            }
            else
            {
                All.Remove(process);
                Kill(process);
                process.Dispose();
            }
        }
        Slots.Release();
    }

    private static void Kill(Process process)
    {
        try
        {
            // Passing true also kills the host's descendants.
            if (!process.HasExited) process.Kill(true);
        }
        catch (Exception error) when (error is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            AppLog.Error("WORKER-STOP", error);
        }
    }

    internal static void Shutdown()
    {
        lock (Gate)
        {
            // Idle hosts are also in All, so they are killed here. Only idle ones are disposed;
            // rented ones are disposed when Return finds them missing from All.
            foreach (var process in All) Kill(process);
            foreach (var process in Idle) process.Dispose();
            Idle.Clear();
            All.Clear();
        }
    }

    internal static int Run(int parentId, long parentStart)
    {
        try
        {
            using var parent = Process.GetProcessById(parentId);
            // A matching PID alone is not enough, since a PID can be reused by another process;
            // the parent's start ticks must also match, otherwise the host exits with 2. Mono's
            // readings of one process's start time differ by a few milliseconds, so within a second
            // counts as a match.
            if (Math.Abs(parent.StartTime.ToUniversalTime().Ticks - parentStart) >= TimeSpan.TicksPerSecond) return 2;
            _ = Task.Run(async () =>
            {
                await parent.WaitForExitAsync();
                Environment.Exit(0);
            });
            int served = 0;
            string? request;
            while ((request = Console.ReadLine()) is { Length: > 0 })
            {
                using var current = Process.GetCurrentProcess();
                // The 32nd request, or private memory above 768 << 20 = 805,306,368 bytes measured
                // before the request, marks it as the last; the host then exits with 0 so it is
                // not reused.
                bool recycleAfter = ++served >= 32 || current.PrivateMemorySize64 > 768L << 20;
                if (CalculationWorkers.RunWorker(request, recycleAfter) != 0) return 1;
                if (recycleAfter) return 0;
            }
            return 0;
        }
        catch (Exception error)
        {
            AppLog.Error("WORKER-HOST", error);
            // Any failure, such as no process with the parent's ID, also exits with 2.
            return 2;
        }
    }
}
