/*
 * Checks that a workspace session survives being saved by name and re-imported from its archive,
 * that a tampered archive is refused whole, that the workspace-session store moves to an announced
 * replacement folder and back, and that the cache catalogue groups and deletes generated files.
 * The workspace comes from the core runs that ViewTests computes once, copied into a fresh folder
 * per test. The tests change static roots (TestDirectory properties, XDG_DATA_HOME, the recovery
 * warning event) and restore them where they change them.
 */
using System.IO.Compression;
using System.Text.Json;
using FindOrbGui;
using Xunit;

namespace Tests;

/// <summary>The session and cache stores share static roots, so these tests run alone.</summary>
[CollectionDefinition(nameof(SessionTests), DisableParallelization = true)]
public class SessionCollection { }

/// <summary>Named sessions, their archives, the workspace-session store when its folder is unusable, and cache groups.</summary>
[Collection(nameof(SessionTests))]
public class SessionTests
{
    /// <summary>
    /// Each call makes a new folder under a fresh GUID below AppPaths.Home, so repeated runs and
    /// tests never share files.
    /// </summary>
    static string Folder(string name) => Directory.CreateDirectory(Path.Combine(AppPaths.Home, "session-tests", Guid.NewGuid().ToString("N"), name)).FullName;
    /// <summary>
    /// Serializes with the store's own options, so comparing two strings compares exactly what the
    /// store would write.
    /// </summary>
    static string Json(DesktopSession session) => JsonSerializer.Serialize(session, DesktopSessionStore.Json);

    /// <summary>A workspace as CaptureWorkspace records it: the observations and an object with its fit, series and encounter runs.</summary>
    static async Task<DesktopSession> Workspace()
    {
        // Awaits the shared lazy runs; only the fit, the element series and the closest-approach
        // encounter file are used here.
        var (fit, series, encounters, _, _) = await ViewTests.Runs.Value;
        // The sample observations are copied into a fresh folder so the session's source lies
        // outside the build output, like a user's file.
        string source = Path.Combine(Folder("source"), "K24T01X.obs");
        File.Copy(Path.Combine(AppContext.BaseDirectory, "data", "K24T01X.obs"), source);
        // One excluded observation (row 2) and one custom sigma (row 3, 0.7) give the round trip
        // non-default per-observation settings to carry.
        var state = new ObjectViewState
        {
            Key = "K24T01X", Fit = fit, FitHash = FitSolutionCache.Hash(Path.Combine(fit.RunDirectory, "fit.bin")), SeriesPath = series,
            EncountersPath = encounters, Excluded = [fit.Rows[2].Obs80], Sigmas = new() { [fit.Rows[3].Obs80] = 0.7 }, ElementStart = 2460400.5
        };
        return new DesktopSession
        {
            Source = source, SourceHash = FitSolutionCache.Hash(source), OriginalSource = source, SelectedKeys = ["K24T01X"],
            ActiveView = "Elements", Layout = new() { ["units"] = "1" }, Objects = [state]
        };
    }

    [Fact]
    public async Task Named_session_saved_as_an_archive_opens_with_the_same_content()
    {
        // NamedSessions saves into a fresh folder, so List below can hold only this session.
        var session = await Workspace();
        NamedSessions.TestDirectory = Folder("named");
        // The padded name checks that surrounding spaces are trimmed: " Night 1 " is listed as
        // "Night 1".
        var item = NamedSessions.Save(" Night 1 ", session);
        Assert.Equal("Night 1", Assert.Single(NamedSessions.List()).Name);
        // A fresh import folder, so the StartsWith check below can only pass for files this import
        // wrote.
        string folder = Path.Combine(AppPaths.Home, "work", "session-imports", Guid.NewGuid().ToString("N"));
        var opened = SessionArchive.Import(item.Archive, folder);
        var saved = session.Objects[0];
        var state = opened.Objects[0];
        // Every path points into the import folder; each file there is the exported file unchanged.
        var moved = new[] { (session.Source, opened.Source), (saved.Fit!.RunDirectory, state.Fit!.RunDirectory),
            (Path.GetDirectoryName(saved.SeriesPath), Path.GetDirectoryName(state.SeriesPath)), (Path.GetDirectoryName(saved.EncountersPath), Path.GetDirectoryName(state.EncountersPath)) };
        // A pair is either one file or a directory; for a directory every file under it is mapped
        // back to its source by swapping the prefix, e.g. to/fit.bin is compared with from/fit.bin
        // by hash.
        foreach (var (from, to) in moved)
        {
            Assert.StartsWith(folder, to);
            foreach (string file in File.Exists(to) ? [to] : Directory.GetFiles(to, "*", SearchOption.AllDirectories))
                Assert.Equal(FitSolutionCache.Hash(from + file.Substring(to.Length)), FitSolutionCache.Hash(file));
        }
        // The run's fit.bin and the encounter file must be present after import.
        Assert.True(File.Exists(state.EncountersPath) && File.Exists(Path.Combine(state.Fit.RunDirectory, "fit.bin")));
        // The test expects findorb_core.dll from the run directory not to be carried into the
        // import.
        Assert.False(File.Exists(Path.Combine(state.Fit.RunDirectory, "findorb_core.dll")));
        // Moved paths are set back to the originals so the JSON comparison covers everything else:
        // keys, hashes, layout, view, exclusions and sigmas.
        var back = opened with
        {
            Source = session.Source, OriginalSource = session.OriginalSource,
            Objects = [state with { Fit = state.Fit with { RunDirectory = saved.Fit.RunDirectory }, SeriesPath = saved.SeriesPath, EncountersPath = saved.EncountersPath }]
        };
        Assert.Equal(Json(session), Json(back));
    }

    [Fact]
    public async Task Tampered_archive_is_refused_and_leaves_no_import()
    {
        // One good archive is exported once; every tamper case works on its own copy.
        string archive = Path.Combine(Folder("archives"), "good.owb-session");
        SessionArchive.Export(await Workspace(), archive);
        // Copies the archive, applies one change in update mode (written when the zip is
        // disposed), then expects InvalidDataException and no import folder left behind.
        void Refused(Action<ZipArchive> tamper)
        {
            string copy = archive + Guid.NewGuid().ToString("N");
            File.Copy(archive, copy);
            using (var zip = ZipFile.Open(copy, ZipArchiveMode.Update)) tamper(zip);
            string folder = Path.Combine(AppPaths.Home, "work", "session-imports", Guid.NewGuid().ToString("N"));
            Assert.Throws<InvalidDataException>(() => SessionArchive.Import(copy, folder));
            Assert.False(Directory.Exists(folder));
        }
        void Replace(ZipArchive zip, string name, Func<string, string> change)
        {
            // Entries may sit in subfolders, so a name matches either the full entry name or its
            // last segment after "/".
            var entry = zip.Entries.First(e => e.FullName == name || e.FullName.EndsWith("/" + name));
            string text;
            using (var reader = new StreamReader(entry.Open())) text = reader.ReadToEnd();
            string entryName = entry.FullName;
            // The entry is deleted and recreated under the same name so the new text replaces the
            // old content entirely.
            entry.Delete();
            using var writer = new StreamWriter(zip.CreateEntry(entryName).Open());
            writer.Write(change(text));
        }
        // Five separate changes: edited session JSON, an edited encounter row, a truncated source
        // file, an added file and a removed manifest.
        Refused(zip => Replace(zip, "session.json", text => text.Replace("Elements", "Sky")));
        Refused(zip => Replace(zip, "encounters.csv", text => text.Replace(",0\n", ",1\n")));
        Refused(zip => Replace(zip, "K24T01X.obs", text => text.Substring(1)));
        Refused(zip => zip.CreateEntry("files/9/extra.txt"));
        Refused(zip => zip.GetEntry("manifest.json")!.Delete());
        // The untouched archive still verifies, so each refusal above comes from the tampering
        // alone.
        Assert.Equal("K24T01X", SessionArchive.Verify(archive).Objects[0].Key);
    }

    [Fact]
    public void Unusable_session_folder_moves_saving_to_the_announced_replacement()
    {
        // A plain file is put where the session folder belongs, so the store cannot create its
        // folder there.
        string original = Path.Combine(AppPaths.Home, "data", "workspace-session");
        // The test hook and XDG_DATA_HOME are kept so the finally block can restore them for other
        // tests.
        string? test = DesktopSessionStore.TestDirectory, xdg = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        var notices = new List<StorageRecoveryNotice>();
        void Warned(StorageRecoveryNotice notice) => notices.Add(notice);
        if (Directory.Exists(original)) Directory.Delete(original, true);
        Directory.CreateDirectory(Path.GetDirectoryName(original)!);
        File.WriteAllText(original, "a file where the session folder should be");
        // LocalApplicationData, the first replacement, is moved into this test's folder.
        string local = Folder("local");
        // Points XDG_DATA_HOME at this test's folder; the expected replacement is then
        // local/OrbitWorkbench/workspace-session.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", local);
        // Cleared so the store uses its default folder under AppPaths.Home instead of a test
        // folder.
        DesktopSessionStore.TestDirectory = null;
        SessionStorageRecovery.Warning += Warned;
        try
        {
            var session = new DesktopSession { Source = "first.obs" };
            // Two saves but one notice: the move is announced once, not on every save.
            DesktopSessionStore.Save(session);
            DesktopSessionStore.Save(session with { Source = "second.obs" });
            var notice = Assert.Single(notices);
            Assert.Equal(("Saving session", original, Path.Combine(local, "OrbitWorkbench", "workspace-session")), (notice.Feature, notice.Original, notice.Replacement));
            Assert.NotEmpty(notice.Reason);
            Assert.Equal(Path.Combine(notice.Replacement, "session.json"), DesktopSessionStore.FilePath);
            // Load reads from the replacement, so it returns the latest save.
            Assert.Equal("second.obs", DesktopSessionStore.Load().Source);
            // Once the folder is usable again, saving returns to it without another warning.
            File.Delete(original);
            // With the blocking file gone the save goes back to the original folder, and no second
            // warning is raised.
            DesktopSessionStore.Save(session);
            Assert.Single(notices);
            Assert.Equal(Path.Combine(original, "session.json"), DesktopSessionStore.FilePath);
            Assert.Equal("first.obs", DesktopSessionStore.Load().Source);
            // A damaged session.json gives way to the backup the next save kept.
            DesktopSessionStore.Save(session with { Source = "third.obs" });
            // Changing the text corrupts the file as the store sees it; Load then returns
            // first.obs, the previous content that the "third" save kept as a backup.
            File.WriteAllText(DesktopSessionStore.FilePath, File.ReadAllText(DesktopSessionStore.FilePath).Replace("third", "fifth"));
            Assert.Equal("first.obs", DesktopSessionStore.Load().Source);
        }
        finally
        {
            // Runs even when an assertion fails, so later tests see the original store settings
            // and environment.
            SessionStorageRecovery.Warning -= Warned;
            DesktopSessionStore.TestDirectory = test;
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", xdg);
        }
    }

    [Fact]
    public void Cache_scan_groups_generated_files_and_deletes_only_unchanged_ones()
    {
        // Each file's text is its own relative path, so a file's size equals its path length,
        // which the byte count check relies on.
        string home = Folder("home");
        string Put(string path, string text = "x")
        {
            string file = Path.Combine(home, path);
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllText(file, text);
            return file;
        }
        // Sessions, astronomy data, logs, imports and settings must belong to no group: 18 files
        // are written and only 12 are grouped.
        string[] kept = ["data/named-sessions/index.json", "data/workspace-session/session.json", "data/astronomy/bias.dat", "logs/gui/a.log", "work/imports/a.obs", "settings/settings.json"];
        foreach (string path in kept.Concat(["work/runs/a/fit.bin", "work/runs/a/total.json", "work/runs/a/ephemeri.txt", "work/runs/b/element-series.csv",
            "work/runs/b/fit.bin", "work/runs/c/encounters.csv", "cache/fit-solutions/k/fit.bin", "data/map-cache/t.png", "data/map-cache/t.png.json",
            "data/map-cache/s.jpg", "data/map-cache/p.json", "cache/encounter-previews/g/preview.csv"])) Put(path, path);
        // Groups are keyed by name for the checks below.
        var groups = CacheCatalog.Scan(home).ToDictionary(g => g.Key);
        // Relative paths with forward slashes, sorted ordinally and joined with spaces, so the
        // expectations do not depend on the platform or scan order.
        string Names(string key) => string.Join(" ", groups[key].Files.Select(f => f.Path.Substring(home.Length + 1).Replace('\\', '/')).OrderBy(p => p, StringComparer.Ordinal));
        Assert.Equal("cache/fit-solutions/k/fit.bin work/runs/a/fit.bin work/runs/a/total.json", Names("fits"));
        Assert.Equal("work/runs/a/ephemeri.txt", Names("ephemerides"));
        // The expectations group a run's fit.bin by its folder's product: run a's goes with fits,
        // run b's goes with its element series.
        Assert.Equal("work/runs/b/element-series.csv work/runs/b/fit.bin", Names("elements"));
        Assert.Equal("cache/encounter-previews/g/preview.csv work/runs/c/encounters.csv", Names("encounters"));
        // A map tile and its .json sidecar go together; s.jpg and p.json land in separate sky and
        // terrain groups.
        Assert.Equal("data/map-cache/t.png data/map-cache/t.png.json", Names("maps"));
        Assert.Equal(("data/map-cache/s.jpg", "data/map-cache/p.json"), (Names("sky"), Names("terrain")));
        Assert.Equal(12, groups.Values.Sum(g => g.Files.Length));
        // A file changed after the scan is skipped; the rest of the chosen group goes.
        Put("work/runs/a/total.json", "changed after the scan");
        var result = CacheCatalog.Delete(home, [groups["fits"]]);
        // Of the three files in fits, two are deleted and the changed one is skipped.
        Assert.Equal((2, 1), (result.Deleted, result.SkippedChanged));
        // Bytes equal the path lengths of the two deleted files: 29 + 19 = 48.
        Assert.Equal("cache/fit-solutions/k/fit.bin".Length + "work/runs/a/fit.bin".Length, result.Bytes);
        // A rescan finds only the skipped file left in fits.
        Assert.Equal(["work/runs/a/total.json"], CacheCatalog.Scan(home).Single(g => g.Key == "fits").Files.Select(f => f.Path.Substring(home.Length + 1)));
        // Files of other groups and the kept files all survive, so deletion stays inside the
        // chosen group.
        Assert.All(kept.Append("work/runs/a/ephemeri.txt"), path => Assert.True(File.Exists(Path.Combine(home, path))));
    }
}
