/*
 * Immutable record of one astronomy data file's sizes and expected hashes.
 */
namespace FindOrbGui;

internal sealed record AstronomyDataItem(string Name, string FileName, string Role, string Source, long DownloadBytes, long InstalledBytes, string Sha256, string? ArchiveSha256 = null);
