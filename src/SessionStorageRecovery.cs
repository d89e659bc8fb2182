namespace FindOrbGui;

/// <summary>
/// Chooses where the workspace session is written. The original directory is used while it is
/// writable with enough free space; otherwise a writable replacement with the space is remembered
/// and announced through Warning, which is raised on the calling thread.
/// </summary>
internal static class SessionStorageRecovery
{
    internal static event Action<StorageRecoveryNotice>? Warning;
    static readonly object Gate = new();
    static volatile string? replacement;
    static string? announced;

    static IEnumerable<string> Candidates() => new[]
    {
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OrbitWorkbench", "workspace-session"),
        Path.Combine(Path.GetTempPath(), "OrbitWorkbench", "workspace-session")
    }.Concat(OperatingSystem.IsWindows() ? DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.IsReady).Select(d => Path.Combine(d.Name, "OrbitWorkbench", "workspace-session")) : []);

    /// <summary>
    /// Without a remembered replacement (for example after a restart) the directory holding the
    /// newest session.json wins; the original wins ties and when none exists. Nothing is written.
    /// </summary>
    internal static string KnownRoot(string original) => replacement
        ?? Candidates().Prepend(original).OrderByDescending(d => File.GetLastWriteTimeUtc(Path.Combine(d, "session.json"))).First();

    internal static string Resolve(string original, long requiredBytes)
    {
        lock (Gate)
        {
            string reason = Problem(original, requiredBytes);
            if (reason.Length == 0) { replacement = announced = null; return original; }
            // A candidate on the same volume passes only when the original failed for another
            // reason than space, since the space check reads the same volume.
            string found = Candidates().FirstOrDefault(c => Problem(c, requiredBytes).Length == 0) ?? "";
            replacement = found.Length > 0 ? found : null;
            // Each change of destination is announced once, so repeated saves do not repeat it.
            if (announced != found) { announced = found; Warning?.Invoke(new("Saving session", original, reason, found)); }
            return found.Length > 0 ? found : throw new IOException("Saving is stopped; calculations remain in memory. " + reason);
        }
    }

    /// <summary>
    /// The mount point with the longest matching prefix, so a path on Linux maps to its own
    /// file system rather than to "/". Null when no drive matches, as for a network share.
    /// </summary>
    static DriveInfo? Volume(string path)
    {
        string full = Path.GetFullPath(path).Replace('\\', '/').TrimEnd('/') + "/";
        return DriveInfo.GetDrives().Where(d => full.StartsWith(d.Name.Replace('\\', '/').TrimEnd('/') + "/", StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(d => d.Name.Length).FirstOrDefault();
    }

    /// <summary>
    /// Empty when the directory can be created, written and has the space; otherwise the reason.
    /// </summary>
    static string Problem(string directory, long requiredBytes)
    {
        try
        {
            var drive = Volume(directory);
            if (drive != null && drive.AvailableFreeSpace < requiredBytes)
                return $"Only {CacheCatalog.Size(drive.AvailableFreeSpace)} free on {drive.Name}; {CacheCatalog.Size(requiredBytes)} needed.";
            Directory.CreateDirectory(directory);
            string probe = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".probe");
            File.WriteAllBytes(probe, []);
            File.Delete(probe);
            return "";
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidOperationException or System.Security.SecurityException)
        { return error.Message; }
    }
}
