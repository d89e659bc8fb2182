/*
 * Describes cached files and groups; a group's Bytes sums its files' sizes.
 */
namespace FindOrbGui;

sealed record CachedFile(string Path, long Bytes, long Modified);
internal sealed record CacheGroup(string Key, string Name, CachedFile[] Files)
{
    public long Bytes => Files.Sum(f => f.Bytes);
}
