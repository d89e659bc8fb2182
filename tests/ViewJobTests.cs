using System.Net;
using System.Reflection;
using FindOrbGui;
using Xunit;

namespace Tests;

[CollectionDefinition(nameof(ViewJobTests), DisableParallelization = true)]
public class ViewJobCollection;

/// <summary>
/// The view jobs from the main window as Program.cs starts it: the sample object is imported and
/// fitted by the core stand-in, a view button is pressed and the view must show what its job
/// computes. Online services are answered by the stand-in the test run starts.
/// </summary>
[Collection(nameof(ViewJobTests))]
public class ViewJobTests
{
    static readonly string Observations = Path.Combine(AppContext.BaseDirectory, "data", "K24T01X.obs");

    static MainForm Open()
    {
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        if (AppLog.Path.Length == 0) AppLog.Start([]);
        DesktopSessionStore.TestDirectory = Directory.CreateDirectory(Path.Combine(AppPaths.Home, "sessions", Guid.NewGuid().ToString("N"))).FullName;
        // The planetary file the core stand-in opens, where the program looks for installed data;
        // the override skips the data installer, as the program's own test hook intends.
        Directory.CreateDirectory(CoreService.AstronomyDataDirectory);
        File.WriteAllText(Path.Combine(CoreService.AstronomyDataDirectory, "linux_p1550p2650.430"), "planetary ephemeris stand-in");
        var form = new MainForm(Observations) { CalculationOverride = CoreService.CalculateAsync };
        form.Show();
        Until(() => Get<CalculationResult?>(form, "currentResult") != null && Get<SkyPoint[]>(form, "skyTrack").Length > 0);
        return form;
    }

    static void Until(Func<bool> done, int seconds = 30)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!done() && DateTime.UtcNow < end) { Application.DoEvents(); Thread.Sleep(5); }
        Assert.True(done(), "timed out");
    }

    static void Pump(int milliseconds) { var end = DateTime.UtcNow.AddMilliseconds(milliseconds); while (DateTime.UtcNow < end) { Application.DoEvents(); Thread.Sleep(5); } }

    static T Get<T>(object owner, string name) =>
        (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(owner)!;

    static IEnumerable<Button> Buttons(Control root) => root.Controls.Cast<Control>().SelectMany(c => c is Button b ? [b] : Buttons(c));

    // A view button of the middle row, or else the first button with that text.
    static Button Button(MainForm form, string text) =>
        Get<List<Button>>(form, "viewButtons").FirstOrDefault(b => b.Text == text) ?? Buttons(form).First(b => b.Text == text);

    static void Click(MainForm form, string text) { Button(form, text).PerformClick(); Pump(200); }

    // Size changes of a control while messages are pumped for one second.
    static int Resizes(Control control)
    {
        int count = 0;
        void Count(object? _, EventArgs __) => count++;
        control.SizeChanged += Count;
        Pump(1000);
        control.SizeChanged -= Count;
        return count;
    }

    [Fact]
    public void Orbit_view_shows_the_orbit_and_planet_paths_on_screen_and_moves_the_time_marker() => Ui.Run(() =>
    {
        using var form = Open();
        // The encounters the view computes beside it may report their progress on the status line afterwards.
        var status = Get<ActivityStatus>(form, "status");
        var statuses = new List<string>();
        status.TextChanged += (_, _) => statuses.Add(status.Text);
        Click(form, "Orbit");
        var view = Get<OrbitView>(form, "orbitView");
        Until(() => Get<OrbitScene?>(view, "scene") is { ObjectPath.Length: > 0, PlanetPaths.Length: 8 });
        // The view's window is where its parent shows it, not left off screen.
        Assert.Equal(view.Parent!.PointToScreen(view.Location), view.PointToScreen(Point.Empty));
        Until(() => statuses.Any(s => s.Contains("Orbit time: 2024-03-11")));
    });

    [Fact]
    public void Elements_view_plots_the_series_and_steps_to_the_next_element_without_endless_repaint() => Ui.Run(() =>
    {
        using var form = Open();
        Click(form, "Elements");
        var view = Get<ElementsView>(form, "elementsView");
        Until(() => Get<double[][]>(view, "data").Length > 100);
        // Resonances: a repaint leaves the diagnostic toolbar's size alone, so it starts no next paint.
        view.CurrentElement = 13;
        var tools = Get<FlowLayoutPanel>(view, "diagnosticTools");
        view.Refresh();
        int resizes = 0;
        tools.SizeChanged += (_, _) => resizes++;
        view.Refresh();
        Assert.Equal(0, resizes);
        Click(form, "Elements");
        Assert.Equal(14, view.CurrentElement);
        // A refit while the view is shown keeps it and plots the new fit's series.
        var fit = Get<CalculationResult>(form, "currentResult");
        Button(form, "Full step").PerformClick();
        Until(() => Get<CalculationResult>(form, "currentResult") != fit && Get<double[][]>(view, "data").Length > 100);
        Assert.True(view.Visible && Get<bool>(form, "showingElements"));
    });

    [Fact]
    public void Encounters_view_lists_closest_approaches_switches_units_and_exports_its_rows() => Ui.Run(() =>
    {
        using var form = Open();
        Click(form, "Encounters");
        var view = Get<EncountersView>(form, "encountersView");
        Until(() => view.Results.Count > 0);
        Assert.Contains(view.Results, r => EncountersView.Bodies[r.Body] == "Sun" && r.DistanceAu > 1);
        // A fractional threshold is typed from an empty box, one key at a time.
        var influence = Get<TextBox>(view, "influence");
        influence.Clear();
        foreach (char key in "0.5") influence.AppendText(key.ToString());
        Assert.Equal(0.5, view.InfluencePercent);
        Get<Button>(view, "units").PerformClick();
        Assert.Equal("Distance (km)", view.Table.Columns[2].HeaderText);
        // Table menu → Export → CSV into the file named in the save dialog; a message is closed.
        string file = Path.Combine(AppPaths.Home, $"encounters-{Guid.NewGuid():N}.csv");
        using var answer = new System.Windows.Forms.Timer { Interval = 100, Enabled = true };
        answer.Tick += (_, _) =>
        {
            if (Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal && f.Visible) is not { } dialog) return;
            IEnumerable<Control> All(Control root) => root.Controls.Cast<Control>().SelectMany(c => All(c).Prepend(c));
            if (All(dialog).OfType<ComboBox>().FirstOrDefault(c => c.DropDownStyle == ComboBoxStyle.DropDown) is not { } name) { dialog.Close(); return; }
            name.Text = file;
            Buttons(dialog).First(b => b.Text.Replace("&", "") == "Save").PerformClick();
        };
        view.Table.ContextMenuStrip!.Items.OfType<ToolStripMenuItem>().First(i => i.Text == "Export").DropDownItems[0].PerformClick();
        Assert.Equal(view.Results.Count + 1, File.ReadAllLines(file).Length);
    });

    [Fact]
    public void Residual_scatter_shows_every_observation_with_its_line_on_hover_and_delta_t_on_the_second_click() => Ui.Run(() =>
    {
        using var form = Open();
        Click(form, "Residuals");
        var view = Get<ResidualScatterView>(form, "scatterView");
        Until(() => Get<List<(RectangleF Rect, ObservationRow Row)>>(view, "markers").Count == 30);
        var (rect, row) = Get<List<(RectangleF Rect, ObservationRow Row)>>(view, "markers")[0];
        typeof(ResidualScatterView).GetMethod("OnMouseMove", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(view, [new MouseEventArgs(MouseButtons.None, 0, (int)(rect.X + rect.Width / 2), (int)(rect.Y + rect.Height / 2), 0)]);
        // The hover text names the observation by its OBS80 line (RA is columns 33-44).
        Assert.Contains(row.Obs80.Substring(32, 12), Get<UiToolTip>(view, "tooltip").GetToolTip(view));
        Click(form, "Residuals");
        Assert.True(view.TimeMode);
    });

    [Fact]
    public void Star_chart_draws_the_track_over_the_shipped_atlas_and_a_local_ucac4_catalogue() => Ui.Run(() =>
    {
        // A UCAC4 folder with one star beside the track (RA 136.1°, Dec +24.0°) in zone 571.
        string root = Directory.CreateDirectory(Path.Combine(AppPaths.Home, "ucac4", "u4b")).FullName;
        for (int zone = 1; zone <= 900; zone++) File.WriteAllBytes(Path.Combine(root, $"z{zone:D3}"), []);
        byte[] star = new byte[78];
        BitConverter.GetBytes((int)(136.1 * 3_600_000)).CopyTo(star, 0);
        BitConverter.GetBytes((int)(114.0 * 3_600_000)).CopyTo(star, 4);
        BitConverter.GetBytes((short)11500).CopyTo(star, 8);
        File.WriteAllBytes(Path.Combine(root, "z571"), star);
        LocalStarCatalogs.TestCatalogs = [new("UCAC4", "ucac4", Path.GetDirectoryName(root)!)];
        try
        {
            using var form = Open();
            Click(form, "Star chart");
            var view = Get<SkyView>(form, "skyView");
            Until(() => Get<string>(view, "catalogCredit").StartsWith("UCAC4", StringComparison.Ordinal));
            Assert.Contains(Get<CatalogStar[]>(view, "catalogStars"), s => s.Magnitude == 11.5);
            Assert.True(SkyAtlas.Current.Stars.Length > 100 && SkyAtlas.Current.Constellations.Length > 10 && SkyAtlas.Current.Layers.Length > 0);
        }
        finally { LocalStarCatalogs.TestCatalogs = null; }
    });

    [Fact]
    public void Real_sky_draws_the_survey_from_the_fallback_server_when_the_first_has_no_tiles() => Ui.Run(() =>
    {
        using var form = Open();
        Click(form, "Real sky");
        var view = Get<SkyView>(form, "skyView");
        Until(() => Get<Bitmap?>(view, "survey") != null && !view.IsLoading);
        Assert.True(StandIn.Saw("/alasky.cds.unistra.fr/DSS/DSSColor/") && StandIn.Saw("/alaskybis.cds.unistra.fr/DSS/DSSColor/"));
    });

    [Fact]
    public void Horizon_shows_the_alt_az_track_over_pvgis_terrain_and_switches_to_a_local_horizon() => Ui.Run(() =>
    {
        using var form = Open();
        Get<TextBox>(form, "ephemStation").Text = "568";
        Get<Dictionary<int, CheckBox>>(form, "ephemFlags")[3].Checked = true;
        Click(form, "Ephemeris");
        Until(() => Button(form, "Horizon").Enabled);
        Click(form, "Horizon");
        var view = Get<HorizonView>(form, "horizonView");
        Until(() => Get<TerrainPoint[]>(view, "terrain").Length > 2 && Get<string>(view, "windowMessage").StartsWith("Terrain time windows: ", StringComparison.Ordinal));
        Assert.True(StandIn.Saw("/re.jrc.ec.europa.eu/api/v5_3/printhorizon"));
        // A local skyline for the same observer, then the PVGIS / Local switch.
        string skyline = Path.Combine(AppPaths.Home, "skyline.txt");
        File.WriteAllText(skyline, "azimuth;altitude\n0;5\n90;25\n180;8\n270;3\n");
        var location = new object[] { 0d, 0d };
        Assert.True((bool)typeof(HorizonView).GetMethod("LocalLocation", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(view, location)!);
        LocalHorizonProfiles.Save((double)location[0], (double)location[1], LocalHorizonProfiles.Read(skyline) with { Enabled = false });
        Get<Button>(view, "terrainSourceButton").PerformClick();
        Until(() => Get<bool>(view, "localTerrain"));
        Assert.Equal(25, Get<TerrainPoint[]>(view, "terrain").Max(p => p.Altitude));
        Assert.Equal(0, Resizes(Get<Button>(view, "localHorizon")));
    });

    [Fact]
    public void Stations_view_lists_the_observing_stations_and_shows_one_or_all_in_the_notes() => Ui.Run(() =>
    {
        using var form = Open();
        Click(form, "Stations");
        var list = Get<RichTextBox>(form, "stationsText");
        Until(() => list.Visible && list.Text.Contains("(691)"));
        Assert.Contains("(500)", list.Text);
        Assert.Contains("(568)", list.Text);
        typeof(MainForm).GetMethod("SelectStation", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(form, ["691"]);
        var notes = Get<RichTextBox>(form, "stationDetails");
        Assert.StartsWith("(691)", notes.Text);
        Get<CheckBox>(form, "allStationNotes").Checked = true;
        Assert.True(notes.Text.Contains("(500)") && notes.Text.Contains("(568)") && notes.Text.Contains("(691)"));
    });

}
