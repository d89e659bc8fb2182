#nullable enable

using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Windows.Forms;
using FindOrbGui;

namespace FindOrbGui;

/// <summary>
/// NaN marks uncertainty and influence values not computed; UncertaintyPending separately flags
/// sigmas still awaited, Boundary flags span-edge results.
/// </summary>
internal sealed record EncounterResult(
    int Body,
    double JulianUtc,
    double DistanceAu,
    double SpeedAuDay,
    bool Boundary,
    double TimeSigmaDays = double.NaN,
    double DistanceSigmaAu = double.NaN,
    double SpeedSigmaAuDay = double.NaN,
    double InfluenceRatio = double.NaN,
    bool UncertaintyPending = false);
