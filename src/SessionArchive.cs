using System.IO.Compression;
using System.Text;
using System.Text.Json;

namespace FindOrbGui;

/// <summary>
/// Files lists every entry except session.json and manifest.json with its FitSolutionCache.Hash;
/// Roots maps each exported absolute path (a file or a run directory) to its entry name.
/// </summary>
internal sealed record SessionManifest(Dictionary<string, string> Files, Dictionary<string, string> Roots);

/// <summary>
/// An .owb-session is a zip holding session.json (the envelope DesktopSessionStore writes), the
/// observation sources and every run directory the objects use, without findorb_core.dll copies
/// or astronomy provider files, plus manifest.json.
/// </summary>
internal static class SessionArchive
{
    internal static string Sha256(string path) => DataProvenance.HashFile(path).ToLowerInvariant();

    /// <summary>
    /// Files staged into a run from the core, station or astronomy data folders are not results.
    /// </summary>
    static bool Provider(string file)
    {
        string name = Path.GetFileName(file);
        return name.Equals("findorb_core.dll", StringComparison.OrdinalIgnoreCase) || File.Exists(StationDataManager.Resource(name))
            || File.Exists(Path.Combine(CoreService.AstronomyDataDirectory, name));
    }

    internal static void Export(DesktopSession session, string path)
    {
        static string? Folder(string file) => string.IsNullOrEmpty(file) ? null : Path.GetDirectoryName(file);
        var roots = new Dictionary<string, string>();
        var files = new List<(string Entry, string File)>();
        foreach (string root in new[] { session.Source, session.OriginalSource }
            .Concat(session.Objects.SelectMany(o => new[] { o.Fit?.RunDirectory, o.Ephemeris?.RunDirectory, Folder(o.SeriesPath), Folder(o.EncountersPath) }))
            .Where(p => !string.IsNullOrEmpty(p)).Distinct().ToArray())
        {
            string entry = "files/" + roots.Count;
            if (File.Exists(root)) files.Add((roots[root] = entry + "/" + Path.GetFileName(root), root));
            else if (Directory.Exists(root))
            {
                roots[root] = entry;
                files.AddRange(Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories).Where(f => !Provider(f))
                    .Select(f => (entry + "/" + f.Substring(root.Length).TrimStart('/', '\\').Replace('\\', '/'), f)));
            }
        }
        string payload = JsonSerializer.Serialize(session, DesktopSessionStore.Json);
        string envelope = JsonSerializer.Serialize(new { payload, sha256 = ViewWorkspace.Digest(payload) }, DesktopSessionStore.Json);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // The archive is completed under a temporary name beside the target and then moved, so
        // the target is never a partial archive.
        string temporary = path + "." + Guid.NewGuid().ToString("N") + ".pending";
        try
        {
            using (var zip = ZipFile.Open(temporary, ZipArchiveMode.Create))
            {
                void Text(string name, string text) { using var writer = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false)); writer.Write(text); }
                var hashes = new Dictionary<string, string>();
                Text("session.json", envelope);
                foreach (var (entry, file) in files) { hashes[entry] = FitSolutionCache.Hash(file); zip.CreateEntryFromFile(file, entry); }
                Text("manifest.json", JsonSerializer.Serialize(new SessionManifest(hashes, roots), DesktopSessionStore.Json));
            }
            AtomicSessionFile.Retry(() => File.Move(temporary, path, true));
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    /// <summary>
    /// Checks an archive by importing it into a fresh work/session-imports folder; the returned
    /// session points at the extracted files, so it can be exported again.
    /// </summary>
    internal static DesktopSession Verify(string source) =>
        Import(source, Path.Combine(AppPaths.Home, "work", "session-imports", Guid.NewGuid().ToString("N")));

    /// <summary>
    /// Extracts into folder, checks the session digest, every entry against the manifest and the
    /// source against SourceHash, and rewrites exported paths into folder. A bad archive throws
    /// InvalidDataException and the folder is removed; nothing else is changed.
    /// </summary>
    internal static DesktopSession Import(string file, string folder)
    {
        try
        {
            using var zip = ZipFile.OpenRead(file);
            string Text(string name)
            {
                using var reader = new StreamReader((zip.GetEntry(name) ?? throw new InvalidDataException("The session archive has no " + name + ".")).Open(), Encoding.UTF8);
                return reader.ReadToEnd();
            }
            using var envelope = JsonDocument.Parse(Text("session.json"));
            string payload = envelope.RootElement.GetProperty("payload").GetString()!;
            if (ViewWorkspace.Digest(payload) != envelope.RootElement.GetProperty("sha256").GetString())
                throw new InvalidDataException("The session in the archive fails its checksum.");
            var session = JsonSerializer.Deserialize<DesktopSession>(payload, DesktopSessionStore.Json);
            if (session?.Schema != 1) throw new InvalidDataException("The archive holds an unsupported session schema.");
            var manifest = JsonSerializer.Deserialize<SessionManifest>(Text("manifest.json"), DesktopSessionStore.Json)
                ?? throw new InvalidDataException("The session archive has an empty manifest.");
            string target = Path.GetFullPath(folder);
            foreach (var entry in zip.Entries)
            {
                if (entry.FullName is "session.json" or "manifest.json" || entry.FullName.EndsWith("/")) continue;
                string path = Path.GetFullPath(Path.Combine(target, entry.FullName));
                // Unlisted entries and names leaving the folder are refused.
                if (!manifest.Files.TryGetValue(entry.FullName, out string? hash) || !path.StartsWith(target + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                    throw new InvalidDataException("The session archive holds an unlisted entry: " + entry.FullName);
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                entry.ExtractToFile(path);
                if (FitSolutionCache.Hash(path) != hash) throw new InvalidDataException("Checksum mismatch in the session archive: " + entry.FullName);
            }
            if (manifest.Files.Keys.FirstOrDefault(name => zip.GetEntry(name) == null) is { } missing)
                throw new InvalidDataException("The session archive lacks " + missing + ".");
            string Local(string path)
            {
                foreach (var root in manifest.Roots)
                    if (path == root.Key || path.StartsWith(root.Key, StringComparison.Ordinal) && path.Length > root.Key.Length && path[root.Key.Length] is '/' or '\\')
                        return Path.Combine(target, (root.Value + path.Substring(root.Key.Length)).Replace('\\', '/').Replace('/', Path.DirectorySeparatorChar));
                return path;
            }
            session = session with
            {
                Source = Local(session.Source),
                OriginalSource = Local(session.OriginalSource),
                Objects = session.Objects.Select(o => o with
                {
                    Fit = o.Fit is null ? null : o.Fit with { RunDirectory = Local(o.Fit.RunDirectory) },
                    Ephemeris = o.Ephemeris is null ? null : o.Ephemeris with { RunDirectory = Local(o.Ephemeris.RunDirectory) },
                    SeriesPath = Local(o.SeriesPath),
                    EncountersPath = Local(o.EncountersPath)
                }).ToArray()
            };
            if (session.Source.Length > 0 && (!File.Exists(session.Source) || FitSolutionCache.Hash(session.Source) != session.SourceHash))
                throw new InvalidDataException("The observations in the session archive do not match their recorded hash.");
            return session;
        }
        catch (Exception error)
        {
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
            if (error is JsonException or KeyNotFoundException or InvalidOperationException)
                throw new InvalidDataException("The session archive is damaged: " + error.Message, error);
            throw;
        }
    }
}
