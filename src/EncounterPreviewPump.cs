/*
 * Polls a file every 300 ms on the UI timer and passes its text to the view when the file's length
 * or write time has changed. The reading flag stops overlapping reads, because the timer keeps
 * ticking while the async read is awaited. Validity is checked again after the read, so a session
 * that has moved on is not loaded.
 */
namespace FindOrbGui;

/// <summary>
/// Polls the worker's atomically replaced preview file and reloads the view whenever it changes,
/// as long as the session still accepts this pump.
/// </summary>
internal sealed class EncounterPreviewPump : IDisposable
{
    private readonly System.Windows.Forms.Timer timer = new() { Interval = 300 };
    private readonly EncountersView view;
    private readonly string path;
    private readonly Func<bool> current;
    /// <summary>
    /// Starting at -1 makes the first existing file count as changed.
    /// </summary>
    private long length = -1, ticks = -1;
    private bool reading, disposed;

    internal EncounterPreviewPump(EncountersView target, string file, Func<bool> valid)
    {
        view = target; path = file; current = valid;
        timer.Tick += async (_, _) => await Read();
        timer.Start();
    }

    private async Task Read()
    {
        if (disposed || reading || !current()) return;
        reading = true;
        try
        {
            FileInfo info = new(path);
            if (!info.Exists || (info.Length == length && info.LastWriteTimeUtc.Ticks == ticks)) return;
            long updatedLength = info.Length, updatedTicks = info.LastWriteTimeUtc.Ticks;
            string text = await Task.Run(() => AtomicSessionFile.Read(path));
            if (disposed || !current() || view.IsDisposed) return;
            view.LoadText(text, path);
            // Updated only after a successful load, so a failed read is retried on the next tick.
            length = updatedLength;
            ticks = updatedTicks;
        }
        catch (IOException) { /* retry on the next tick */ }
        catch (Exception ex) { AppLog.Error("ENCOUNTER-PREVIEW", ex); }
        finally { reading = false; }
    }

    public void Dispose()
    {
        disposed = true;
        timer.Stop();
        timer.Dispose();
    }
}
