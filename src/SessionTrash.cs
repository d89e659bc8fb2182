/*
 * Keeps named desktop sessions as archive files under one root folder, with an index.json holding
 * their metadata. Save exports an archive under a new id and appends it to the index. Backup
 * copies an archive into a timestamped file under backups/<id>. Delete copies it into trash,
 * removes the archive and drops its entry. Each index change re-reads List and rewrites the whole
 * file.
 */
using System.IO.Compression;
using System.Text.Json;

namespace FindOrbGui;

internal sealed record NamedSession(string Id, string Name, DateTimeOffset Created, DateTimeOffset Modified, string Archive)
{
    public override string ToString() => $"{Name} · {Modified.LocalDateTime:yyyy-MM-dd HH:mm:ss}";
}

internal static class NamedSessions
{
    internal static string? TestDirectory { get; set; }
    /// <summary>
    /// When set, TestDirectory replaces the default folder under AppPaths.Home.
    /// </summary>
    private static string Root => TestDirectory ?? Path.Combine(AppPaths.Home, "data", "named-sessions");
    private static string Index => Path.Combine(Root, "index.json");
    /// <summary>
    /// A missing index, or one that deserializes to null, yields an empty array.
    /// </summary>
    internal static NamedSession[] List() => File.Exists(Index)
        ? JsonSerializer.Deserialize<NamedSession[]>(AtomicSessionFile.Read(Index)) ?? []
        : [];
    private static void Write(IEnumerable<NamedSession> list) =>
        AtomicSessionFile.Write(Index, JsonSerializer.Serialize(list, DesktopSessionStore.Json), false);
    internal static NamedSession Save(string name, DesktopSession session)
    {
        // Whitespace-only names are rejected, and the stored name is trimmed.
        if (string.IsNullOrWhiteSpace(name)) throw new InvalidDataException("Enter a session name.");
        Directory.CreateDirectory(Root);
        var id = Guid.NewGuid().ToString("N");
        var archive = Path.Combine(Root, id + ".owb-session");
        SessionArchive.Export(session, archive);
        var item = new NamedSession(id, name.Trim(), DateTimeOffset.Now, DateTimeOffset.Now, archive);
        Write(List().Append(item));
        return item;
    }
    internal static string Backup(NamedSession item)
    {
        var folder = Path.Combine(Root, "backups", item.Id);
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, DateTime.Now.ToString("yyyyMMdd-HHmmss-ffff") + ".owb-session");
        Copy(item.Archive, path);
        return path;
    }
    internal static void Delete(NamedSession item)
    {
        var trash = Path.Combine(Root, "trash");
        Directory.CreateDirectory(trash);
        Copy(item.Archive, Path.Combine(trash, item.Id + ".owb-session"));
        File.Delete(item.Archive);
        Write(List().Where(x => x.Id != item.Id));
    }
    internal static void Copy(string source, string destination)
    {
        File.Copy(source, destination, true);
        var info = new FileInfo(source);
        File.SetCreationTimeUtc(destination, info.CreationTimeUtc);
        File.SetLastWriteTimeUtc(destination, info.LastWriteTimeUtc);
        // A hash mismatch throws, so Delete stops before removing the original archive.
        if (FitSolutionCache.Hash(source) != FitSolutionCache.Hash(destination))
            throw new IOException("Session archive copy checksum mismatch.");
    }
}
