using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Windows.Forms;

// One test at a time: the tests share one home folder, one stand-in and one window thread.
[assembly: Xunit.CollectionBehavior(Xunit.CollectionBehavior.CollectionPerAssembly)]

namespace Tests;

/// <summary>
/// The service stand-in (stubs/services) for the whole test process, started by Runner before any
/// program class reads ORBITWORKBENCH_SERVICES; Served keeps its request log ("GET /HOST/PATH -> 200 n").
/// </summary>
static class StandIn
{
    internal static readonly string Data = Path.Combine(Path.GetTempPath(), "owb-standin-" + Guid.NewGuid().ToString("N"));
    internal static readonly ConcurrentQueue<string> Served = new();
    static Process? server;

    internal static void Start()
    {
        string exe = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs/services/bin/Debug/net48/ServiceStandIn.exe"));
        // The first HiPS server has no tiles, so the sky views take the program's fallback server.
        var start = new ProcessStartInfo("mono", $"\"{exe}\" 0 \"{Data}\"") { UseShellExecute = false, RedirectStandardOutput = true };
        start.EnvironmentVariables["ORBITWORKBENCH_STANDIN_FAIL"] = "alasky.cds.unistra.fr=404";
        server = Process.Start(start)!;
        for (int found = 0; found < 2;)
        {
            string line = server.StandardOutput.ReadLine() ?? throw new InvalidOperationException("The service stand-in did not start: " + exe);
            if (!line.StartsWith("ORBITWORKBENCH_")) continue;
            Environment.SetEnvironmentVariable(line[..line.IndexOf('=')], line[(line.IndexOf('=') + 1)..]);
            found++;
        }
        new Thread(() => { while (server.StandardOutput.ReadLine() is { } line) Served.Enqueue(line); }) { IsBackground = true }.Start();
    }

    internal static void Stop()
    {
        try { server?.Kill(); server?.WaitForExit(5000); Directory.Delete(Data, true); } catch (Exception error) when (error is InvalidOperationException or IOException) { }
    }

    /// <summary>True once the stand-in has logged a request containing text (it logs after answering).</summary>
    internal static bool Saw(string text) => SpinWait.SpinUntil(() => Served.Any(line => line.Contains(text)), 5000);
}

static class Ui
{
    static readonly BlockingCollection<Action> Work = new();

    static Ui()
    {
        var thread = new Thread(() => { foreach (var work in Work.GetConsumingEnumerable()) work(); }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    /// <summary>
    /// Runs body on the one thread that owns every window of the tests: Mono posts all WinForms
    /// continuations to the thread that made the first control, and only its pump runs them.
    /// </summary>
    internal static void Run(Action body)
    {
        ExceptionDispatchInfo? failure = null;
        using var done = new ManualResetEventSlim();
        Work.Add(() => { try { body(); } catch (Exception error) { failure = ExceptionDispatchInfo.Capture(error); } finally { done.Set(); } });
        done.Wait();
        failure?.Throw();
    }

    /// <summary>Pumps the calling thread's window messages until done() holds; false after the timeout.</summary>
    internal static bool Pump(Func<bool> done, int seconds = 60)
    {
        var watch = Stopwatch.StartNew();
        while (!done())
        {
            if (watch.Elapsed.TotalSeconds > seconds) return false;
            Application.DoEvents();
            Thread.Sleep(20);
        }
        return true;
    }
}
