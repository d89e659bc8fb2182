using System.Diagnostics;
using System.Reflection;
using System.Windows.Forms;
using FindOrbGui;
using Xunit;

namespace Tests;

/// <summary>The data jobs of the window: astronomy data, star catalogues, calculation monitor, caches.</summary>
public class DataJobTests
{
    static readonly string Observations = Path.Combine(AppContext.BaseDirectory, "data", "K24T01X.obs");

    /// <summary>
    /// Reads a private instance field by its name; a renamed or missing field throws a
    /// NullReferenceException here rather than failing an assertion.
    /// </summary>
    static T Get<T>(object owner, string name) => (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(owner)!;

    [Fact]
    public void Install_dialog_downloads_verifies_and_installs_the_chosen_data() => Ui.Run(() =>
    {
        // Downloads go to the service stand-in the test process was started with, never elsewhere.
        Assert.SkipWhen(Environment.GetEnvironmentVariable("ORBITWORKBENCH_SERVICES") is null, "No service stand-in for this test process.");
        // Deleting the first three items' target files forces the install to download and verify
        // them rather than find them already present.
        var items = AstronomyDataInstaller.Items.Take(3).ToArray();
        foreach (var item in items) File.Delete(AstronomyDataInstaller.Target(item));
        int changed = 0;
        // As "--install-data choose" opens it: DE430, BC-405 and EFCC18 are checked.
        using var dialog = new AstronomyDataDialog(() => changed++, false);
        dialog.Show();
        var install = Get<Button>(dialog, "install");
        Assert.True(Ui.Pump(() => install.Enabled), install.Text);
        install.PerformClick();
        // The install counts as finished only once the callback has run exactly once, the
        // cancellation source has been cleared and no verification entry is still null.
        Assert.True(Ui.Pump(() => changed == 1 && Get<CancellationTokenSource?>(dialog, "cancellation") is null && Get<bool?[]>(dialog, "verified").All(v => v is not null)), install.Text);
        Assert.All(items, item => Assert.True(AstronomyDataInstaller.IsInstalled(item), item.Name));
        Assert.Equal(["Installed", "Installed", "Installed"], Get<Label[]>(dialog, "statuses").Take(3).Select(label => label.Text));
    });

    [Fact]
    public void A_registered_UCAC4_folder_is_listed_and_read() => Ui.Run(() =>
    {
        // Zone 1 (-90 to -89.8 degrees) with one 78-byte record: RA and Dec + 90 in mas, magnitude in mmag.
        string root = Path.Combine(AppPaths.Home, "catalogues", "ucac4-" + Guid.NewGuid().ToString("N"));
        // Worked numbers: RA 10 degrees is 36,000,000 mas at offset 0, Dec -89.95 + 90 = 0.05
        // degrees is 180,000 mas at offset 4, and 12,500 mmag at offset 8 is magnitude 12.5.
        var record = new byte[78];
        BitConverter.GetBytes(10 * 3_600_000).CopyTo(record, 0);
        BitConverter.GetBytes((int)(0.05 * 3_600_000)).CopyTo(record, 4);
        BitConverter.GetBytes((short)12_500).CopyTo(record, 8);
        File.WriteAllBytes(Path.Combine(Directory.CreateDirectory(Path.Combine(root, "u4b")).FullName, "z001"), record);
        // What "Use local catalogue…" registers for a folder holding u4b/z001.
        LocalStarCatalogs.Register(new("UCAC4", "ucac4", root));
        using var dialog = new StarCatalogDialog();
        dialog.Show();
        Assert.Contains($"UCAC4 · ucac4 · {root}", Get<ListBox>(dialog, "catalogues").Items.Cast<string>());
        // The query is centred on the written star, so exactly that one star must come back; Dec
        // is rounded to six places to absorb the mas-to-degree conversion.
        var field = LocalStarCatalogs.Query(10, -89.95, 0.04, 16, default);
        Assert.Equal("UCAC4 · local", field!.Source);
        var star = Assert.Single(field.Stars);
        Assert.Equal((10.0, -89.95, 12.5), (star.Ra, Math.Round(star.Dec, 6), star.Magnitude));
        // "Download UCAC4…" cancelled at once leaves no staging folder beside the destination.
        string target = Path.Combine(AppPaths.Home, "catalogues", "OrbitWorkbench-UCAC4");
        // A token that is already cancelled makes the download stop at once, which is what the
        // later empty-folder check relies on.
        var download = StarCatalogDownload.InstallUcac4(target, new Progress<string>(), new CancellationToken(true));
        Assert.True(Ui.Pump(() => download.IsCompleted));
        Assert.True(download.IsCanceled);
        Assert.Empty(Directory.GetFileSystemEntries(Path.GetDirectoryName(target)!, "OrbitWorkbench-UCAC4*"));
    });

    [Fact]
    public void Calculation_monitor_lists_jobs_and_stops_the_selected_one() => Ui.Run(() =>
    {
        string jpl = Path.Combine(Directory.CreateDirectory(AppPaths.Home).FullName, "monitor-test.430");
        File.WriteAllText(jpl, "planetary ephemeris stand-in");
        var options = new CalculationOptions(jpl, new Dictionary<string, string>(), 0, null, null);
        // A finished job, then one that waits for a worker while every slot is taken.
        var finished = CoreService.CalculateAsync(Observations, options);
        Assert.True(Ui.Pump(() => finished.IsCompleted));
        string waiting = Path.Combine(AppPaths.Home, "K24T99Q.obs");
        // A copy of the observations with its designation replaced gives the second job its own
        // name in the monitor rows.
        File.WriteAllText(waiting, File.ReadAllText(Observations).Replace("K24T01X", "K24T99Q"));
        // Taking every slot of WorkerHosts' static semaphore leaves the second job Queued; the
        // finally block releases exactly as many slots, so later tests get them back.
        var slots = (SemaphoreSlim)typeof(WorkerHosts).GetField("Slots", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        for (int i = 0; i < CalculationWorkers.MaximumWorkers; i++) slots.Wait();
        Task<CalculationResult> queued;
        try
        {
            queued = CoreService.CalculateAsync(waiting, options);
            using var dialog = new CalculationJobsDialog();
            dialog.Show();
            var list = Get<ListBox>(dialog, "list");
            string[] Rows() => list.Items.Cast<string>().ToArray();
            Assert.True(Ui.Pump(() => Rows().Any(row => row.Contains(" · K24T99Q · Orbit fit · Queued · "))), string.Join("\n", Rows()));
            Assert.Contains(Rows(), row => row.Contains(" · Orbit fit · Completed · "));
            // Selecting the queued row before clicking Cancel is what tells the dialog which job
            // to stop.
            list.SelectedIndex = Array.FindIndex(Rows(), row => row.Contains("K24T99Q"));
            Get<Button>(dialog, "cancel").PerformClick();
            Assert.True(Ui.Pump(() => queued.IsCompleted && Rows().Any(row => row.Contains(" · K24T99Q · Orbit fit · Stopped · "))), string.Join("\n", Rows()));
        }
        finally { slots.Release(CalculationWorkers.MaximumWorkers); }
        Assert.True(queued.IsCanceled);
    });

    [Fact]
    public void Caches_dialog_lists_sizes_sorts_by_size_and_deletes_the_checked_group() => Ui.Run(() =>
    {
        string fits = Path.Combine(AppPaths.Home, "cache", "fit-solutions"), terrain = Path.Combine(AppPaths.Home, "cache", "terrain-rasters");
        // 3 << 20 is 3,145,728 bytes in the fit-solutions group against 1,536 bytes in the terrain
        // group, so the two groups differ in size by orders of magnitude.
        File.WriteAllBytes(Path.Combine(Directory.CreateDirectory(fits).FullName, "job-test.bin"), new byte[3 << 20]);
        File.WriteAllBytes(Path.Combine(Directory.CreateDirectory(terrain).FullName, "job-test.bin"), new byte[1536]);
        string[]? invalidated = null;
        using var dialog = new CachesDialog(groups => invalidated = groups, () => false);
        dialog.Show();
        var list = dialog.list;
        var delete = Get<Button>(dialog, "delete");
        // Waits until the dialog has listed all eleven groups and enabled Delete.
        Assert.True(Ui.Pump(() => list.Rows.Count == 11 && delete.Enabled));
        CacheGroup Group(int row) => (CacheGroup)list.Rows[row].Tag!;
        var terrainRow = list.Rows.Cast<DataGridViewRow>().Single(row => Group(row.Index).Key == "terrain");
        // Column 3 shows the size formatted by CacheCatalog.Size, while sorting follows the exact
        // Bytes of the group held in each row's Tag.
        Assert.Equal(CacheCatalog.Size(Group(terrainRow.Index).Bytes), terrainRow.Cells[3].Value);
        // Two clicks on the Bytes header: ascending, then descending by the exact byte count.
        var click = typeof(DataGridView).GetMethod("OnColumnHeaderMouseClick", BindingFlags.NonPublic | BindingFlags.Instance)!;
        foreach (int sign in new[] { 1, -1 })
        {
            // Invoking the protected OnColumnHeaderMouseClick on column 3 stands in for a real
            // header click; multiplying by sign turns the descending pass into an ascending one,
            // so one OrderBy check covers both passes.
            click.Invoke(list, [new DataGridViewCellMouseEventArgs(3, -1, 0, 0, new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0))]);
            var bytes = list.Rows.Cast<DataGridViewRow>().Select(row => sign * Group(row.Index).Bytes).ToArray();
            Assert.Equal(bytes.OrderBy(b => b), bytes);
        }
        Assert.Equal("fits", Group(0).Key);
        // Check the terrain group and delete it; the confirmation is answered Yes.
        terrainRow.Cells[0].Value = true;
        // The confirmation box is modal, so delete.PerformClick blocks; this timer ticks inside
        // that modal loop and presses Yes on every form other than the dialog.
        using var answer = new System.Windows.Forms.Timer { Interval = 100 };
        answer.Tick += (_, _) =>
        {
            foreach (Form form in Application.OpenForms.Cast<Form>().Where(form => form != dialog).ToArray())
                form.Controls.OfType<Button>().FirstOrDefault(button => button.Text.Replace("&", "") == "Yes")?.PerformClick();
        };
        answer.Start();
        delete.PerformClick();
        // Deletion is done once the callback has received the deleted keys, Delete is enabled
        // again and all eleven groups are listed anew.
        Assert.True(Ui.Pump(() => invalidated is not null && delete.Enabled && list.Rows.Count == 11));
        Assert.Equal(["terrain"], invalidated);
        Assert.False(File.Exists(Path.Combine(terrain, "job-test.bin")));
        Assert.True(File.Exists(Path.Combine(fits, "job-test.bin")));
    });
}
