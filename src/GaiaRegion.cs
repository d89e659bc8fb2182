/*
 * Immutable record with value equality, holding one region's parameters and download details.
 */
namespace FindOrbGui;

internal sealed record GaiaRegion(
    double Ra,
    double Dec,
    double Radius,
    double Magnitude,
    DateTimeOffset DownloadedUtc,
    string Sha256,
    int Count,
    string Url);
