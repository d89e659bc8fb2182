using System.Runtime.InteropServices;
using System.Xml.Linq;

namespace Tests;

/// <summary>
/// Own entry point: runs xunit in-process, prints "N passed, N failed, N skipped" from the result
/// XML and leaves with _exit under Mono, whose shutdown can abort after xunit's watchdog.
/// </summary>
static class Runner
{
    [STAThread]
    static int Main(string[] args)
    {
        // Settings, runs and caches of the program under test go to a fresh folder.
        if (Environment.GetEnvironmentVariable("ORBITWORKBENCH_HOME") is null)
            Environment.SetEnvironmentVariable("ORBITWORKBENCH_HOME", Path.Combine(Path.GetTempPath(), "owb-tests-" + Guid.NewGuid().ToString("N")));
        // Online services go to the stand-in on 127.0.0.1, set before any program class reads them.
        // Tests run one after another: window tests share one window thread, fits share one cache.
        // Fonts are set up once here: fontconfig and pango fail when threads first measure text at once.
        using (var bitmap = new System.Drawing.Bitmap(8, 8))
        using (var graphics = System.Drawing.Graphics.FromImage(bitmap))
            graphics.MeasureString("Fonts", System.Drawing.SystemFonts.DefaultFont);
        System.Windows.Forms.TextRenderer.MeasureText("Fonts", System.Drawing.SystemFonts.DefaultFont);
        string xml = Path.Combine(Path.GetTempPath(), $"tests-{Guid.NewGuid():N}.xml");
        int rc;
        try { StandIn.Start(); rc = Xunit.Runner.InProc.SystemConsole.ConsoleRunner.Run([.. args, "-parallel", "none", "-result-xml", xml]).GetAwaiter().GetResult(); }
        finally { StandIn.Stop(); }
        int passed = 0, failed = 0, skipped = 0;
        if (File.Exists(xml))
        {
            foreach (var assembly in XDocument.Load(xml).Descendants("assembly"))
            {
                int Count(string name) => int.TryParse((string?)assembly.Attribute(name), out int n) ? n : 0;
                failed += Count("failed") + Count("errors");
                skipped += Count("skipped");
                passed += Count("passed");
            }
            File.Delete(xml);
        }
        Console.WriteLine($"{passed} passed, {failed} failed, {skipped} skipped");
        Console.Out.Flush();
        if (failed > 0 && rc == 0) rc = 1;
        if (Type.GetType("Mono.Runtime") is not null) Exit(rc);
        return rc;
    }

    [DllImport("libc", EntryPoint = "_exit")] static extern void Exit(int status);
}
