namespace FindOrbGui;

/// <summary>
/// Describes one observable step in the astronomy installer pipeline.
/// </summary>
internal sealed record AstronomyInstallProgress(
    string Item,
    string Step,
    long CompletedBytes,
    long TotalBytes,
    TimeSpan Elapsed);
