/*
 * Two immutable records carry one calculation: its options, whose optional settings default to
 * zero or null, and its result, from element texts and rows to RMS and run directory.
 */
namespace FindOrbGui;

internal sealed record CalculationOptions(string? JplFile, IReadOnlyDictionary<string, string> Environment,
    int ExtraFullSteps = 0, string? EphemerisStation = null, IReadOnlyCollection<string>? Excluded = null,
    IReadOnlyDictionary<string, double>? SigmaOverrides = null);
internal sealed record CalculationResult(string ObjectName, string ClassicElements, string AlternativeElements,
    IReadOnlyList<ObservationRow> Rows, int Used, double Rms, string RunDirectory);
