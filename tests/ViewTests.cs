using System.Drawing;
using System.Globalization;
using FindOrbGui;
using Xunit;

namespace Tests;

/// <summary>Views reading what the core wrote: a fit, then an element series and encounter runs started as MainForm starts them.</summary>
[Collection("Windows")]
public class ViewTests
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// Lazy keeps one task for the process, so the core runs happen at most once whichever test
    /// touches them first.
    /// </summary>
    internal static readonly Lazy<Task<(CalculationResult Fit, string Series, string Closest, string All, string Preview)>> Runs = new(async () =>
    {
        var fit = await CoreService.CalculateAsync(Path.Combine(AppContext.BaseDirectory, "data", "K24T01X.obs"), CoreTests.Options());
        // Each follow-up run reads the first fit's fit.bin through GUI_FIT_READ and uses the
        // observations copy in its run folder; the passed dictionary is changed in place.
        async Task<string> Run(string product, Dictionary<string, string> environment)
        {
            environment["GUI_FIT_READ"] = Path.Combine(fit.RunDirectory, "fit.bin");
            var run = await CoreService.CalculateAsync(Path.Combine(fit.RunDirectory, "observations.obs"), CoreTests.Options(environment));
            return Path.Combine(run.RunDirectory, product);
        }
        // Creates a fresh GUID folder below the given home subfolder and returns the file path
        // inside it.
        string Scratch(string folder, string name) => Path.Combine(Directory.CreateDirectory(Path.Combine(AppPaths.Home, folder, Guid.NewGuid().ToString("N"))).FullName, name);
        string epochs = Scratch("work/element-requests", "epochs.txt");
        // Twelve epochs 30 days apart: 2460400.5, 2460430.5, … 2460730.5, written with round-trip
        // formatting.
        File.WriteAllLines(epochs, Enumerable.Range(0, 12).Select(i => (2460400.5 + 30 * i).ToString("R", Inv)));
        string series = await Run("element-series.csv", new() { ["GUI_ELEMENT_EPOCH_FILE"] = epochs, ["GUI_ELEMENT_TIMESCALE"] = "UTC", ["GUI_ELEMENT_OBSERVER"] = "500" });
        // The "all" run writes to this returned preview; the "closest" run gets its own scratch
        // preview, so the pump test sees only the "all" output.
        string preview = Scratch("cache/encounter-previews", "preview.csv");
        Dictionary<string, string> Encounters(string mode) => new()
        {
            ["GUI_ENCOUNTER_PREVIEW_PATH"] = mode == "all" ? preview : Scratch("cache/encounter-previews", "preview.csv"), ["GUI_ENCOUNTER_START"] = "2460310.5",
            ["GUI_ENCOUNTER_END"] = "2462137.5", ["GUI_ENCOUNTER_ONLY"] = "1", ["GUI_ENCOUNTER_MODE"] = mode, ["GUI_INFLUENCE_PERCENT"] = "1"
        };
        // The two encounter runs are awaited one after the other, closest first.
        return (fit, series, await Run("encounters.csv", Encounters("closest")), await Run("encounters.csv", Encounters("all")), preview);
    });

    /// <summary>
    /// Skips the header and parses every field as an invariant double, so a non-numeric column
    /// would throw.
    /// </summary>
    static double[][] Csv(string path) => File.ReadLines(path).Skip(1).Select(line => line.Split(',').Select(v => double.Parse(v, Inv)).ToArray()).ToArray();

    [Fact]
    public async Task Elements_view_loads_a_core_series_and_draws_every_tab()
    {
        var (_, series, closest, _, _) = await Runs.Value;
        Ui.Run(() =>
        {
        using var view = new ElementsView { Size = new Size(900, 600) };
        view.Clear();
        view.LoadSeries(series);
        view.LoadEncounterDiagnostics(closest);
        using var bitmap = new Bitmap(900, 600);
        // Tabs are drawn from last to first, so tab 0 is the last drawn and LastAxis describes it.
        for (int tab = ElementsView.Names.Length - 1; tab >= 0; tab--)
        {
            view.CurrentElement = tab;
            view.DrawToBitmap(bitmap, new Rectangle(0, 0, 900, 600));
        }
        // Column 2 of the first series row must lie inside the drawn axis range after its offset
        // is added.
        double a = Csv(series)[0][2];
        Assert.InRange(a, view.LastAxis.Offset + view.LastAxis.Minimum, view.LastAxis.Offset + view.LastAxis.Maximum);
        });
    }

    [Fact]
    public async Task Diagnostic_series_keys_the_core_tables_by_the_series_epochs()
    {
        var (_, series, _, _, _) = await Runs.Value;
        string run = Path.GetDirectoryName(series)!;
        double[] epochs = Csv(series).Select(row => row[0]).ToArray();
        var diagnostics = new DiagnosticSeries();
        // With false, every diagnostic table must be keyed by the series epochs (column 0).
        diagnostics.Load(run, false);
        Assert.Equal(epochs, diagnostics.Dynamics.Keys.OrderBy(x => x));
        Assert.Equal(epochs, diagnostics.States.Keys.OrderBy(x => x));
        Assert.Equal(epochs, diagnostics.Covariances.Keys.OrderBy(x => x));
        Assert.Equal(epochs, diagnostics.ElementCovariances.Keys.OrderBy(x => x));
        string[] header = File.ReadLines(Path.Combine(run, "element-dynamics.csv")).First().Split(',');
        double[] row = diagnostics.Dynamics[epochs[3]];
        // Body 3 is Earth here: its mass is the Earth_GM column and its state the six columns from
        // Earth_x.
        var earth = diagnostics.Encounter(epochs[3], 3)!.Value;
        Assert.Equal(row[Array.IndexOf(header, "Earth_GM")], earth.Mass);
        Assert.Equal(row.Skip(Array.IndexOf(header, "Earth_x")).Take(6), earth.State);
        Assert.Equal(Csv(Path.Combine(run, "orbit-states.csv"))[3].Skip(2), diagnostics.States[epochs[3]]);
        // Index 1 + 6 + 4 = 11 skips the epoch column and reads row 1, column 4 of a six-wide
        // matrix stored row by row.
        Assert.Equal(Csv(Path.Combine(run, "element-state-covariance.csv"))[3][1 + 6 + 4], earth.Covariance![1, 4]);
        // With true, keys come from column 1 of orbit-states.csv instead.
        diagnostics.Load(run, true);
        Assert.Equal(Csv(Path.Combine(run, "orbit-states.csv")).Select(r => r[1]), diagnostics.States.Keys.OrderBy(x => x));
    }

    [Fact]
    public async Task Encounters_view_and_bplanes_read_the_core_results()
    {
        var (_, _, closest, all, preview) = await Runs.Value;
        Ui.Run(() =>
        {
        // Closest-per-body mode: the closest run must give exactly one result for each of bodies 0
        // to 10.
        using var view = new EncountersView { AllWithinInfluence = false };
        view.Load(closest);
        Assert.Equal(Enumerable.Range(0, 11), view.Results.Select(r => r.Body).OrderBy(b => b));
        var planes = RefinedBPlane.Read(closest);
        Assert.NotEmpty(planes);
        // Every refined plane matches a non-boundary result of the same body and time, and none is
        // for body 0.
        Assert.All(planes, p => Assert.Contains(view.Results, r => r.Body == p.Body && r.JulianUtc == p.JulianUtc && !r.Boundary && p.Body > 0));
        double[] row = Csv(Path.Combine(Path.GetDirectoryName(closest)!, RefinedBPlane.FileName))[0];
        // Columns 2 to 7 of the plane file map to Xi, Zeta, VInfinity and the XX, XY, YY terms.
        Assert.Equal((row[2], row[3], row[4], row[5], row[6], row[7]), (planes[0].Xi, planes[0].Zeta, planes[0].VInfinity, planes[0].XX, planes[0].XY, planes[0].YY));
        // "all" mode gives any subset: refused by the closest-per-body view without changing it, read once the filter is on.
        Assert.Throws<InvalidDataException>(() => view.Load(all));
        // The refused load leaves the view on the file it showed before.
        Assert.Equal(closest, view.CurrentSourcePath);
        view.AllWithinInfluence = true;
        view.Load(all);
        Assert.Equal(Csv(all).Length, view.Results.Count);
        // The preview the core leaves at GUI_ENCOUNTER_PREVIEW_PATH reaches the view through the pump's timer.
        view.Clear();
        // The condition always allows loading; Ui.Pump runs messages until the preview is shown or
        // 10 seconds pass.
        using (new EncounterPreviewPump(view, preview, () => true))
            Assert.True(Ui.Pump(() => view.CurrentSourcePath == preview, 10));
        // The all-mode run and an empty path both give no refined planes.
        Assert.Empty(RefinedBPlane.Read(all));
        Assert.Empty(RefinedBPlane.Read(""));
        });
    }

    [Fact]
    public async Task Encounter_products_hash_follows_both_files()
    {
        var (_, _, closest, _, _) = await Runs.Value;
        // The copy sits alone in a fresh folder, so the plane file next to it can be added later.
        string copy = Path.Combine(Directory.CreateDirectory(Path.Combine(AppPaths.Home, "work", "view-tests", Guid.NewGuid().ToString("N"))).FullName, "encounters.csv");
        File.Copy(closest, copy);
        string planes = Path.Combine(Path.GetDirectoryName(copy)!, RefinedBPlane.FileName);
        // Hashed before the plane file exists, to show the hash depends on that file too.
        string withoutPlanes = RefinedBPlane.ProductsHash(copy);
        File.Copy(Path.Combine(Path.GetDirectoryName(closest)!, RefinedBPlane.FileName), planes);
        string hash = RefinedBPlane.ProductsHash(copy);
        Assert.Equal(hash, RefinedBPlane.ProductsHash(copy));
        Assert.NotEqual(withoutPlanes, hash);
        // An appended row with NaN values and a final 1 changes the hash and reads back as a
        // pending plane.
        File.AppendAllText(planes, "3,2460437.5,0,0,0,NaN,NaN,NaN,1\n");
        Assert.NotEqual(hash, RefinedBPlane.ProductsHash(copy));
        Assert.True(RefinedBPlane.Read(copy).Last().Pending);
    }
}
