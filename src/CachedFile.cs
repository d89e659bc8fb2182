namespace FindOrbGui;

/// <summary>
/// Modified is a raw long, so its unit and epoch are set by whatever writes it.
/// </summary>
sealed record CachedFile(string Path, long Bytes, long Modified);
