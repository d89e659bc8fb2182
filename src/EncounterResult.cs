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

/// <summary>
/// A refined interior encounter minimum on the B-plane, read from encounter-bplanes.csv, which the
/// core writes beside encounters.csv (body,jd_utc,xi,zeta,vinf,cxx,cxy,cyy,pending). Xi and Zeta
/// are in AU, VInfinity in AU/day; XX, XY, YY are the 2×2 B-plane covariance (NaN when unknown).
/// </summary>
internal sealed record RefinedBPlane(int Body, double JulianUtc, double Xi, double Zeta, double VInfinity,
    double XX, double XY, double YY, bool Pending)
{
    internal const string FileName = "encounter-bplanes.csv";

    static string Companion(string encountersPath) => Path.Combine(Path.GetDirectoryName(encountersPath) ?? "", FileName);

    /// <summary>Empty for an empty path or a run without B-plane data.</summary>
    internal static RefinedBPlane[] Read(string encountersPath)
    {
        if (encountersPath.Length == 0 || !File.Exists(Companion(encountersPath))) return [];
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        return File.ReadLines(Companion(encountersPath)).Skip(1).Where(line => line.Length > 0).Select(line =>
        {
            var f = line.Split(',');
            if (f.Length < 9) throw new InvalidDataException("A B-plane row has fewer than nine fields.");
            double D(int i) => double.Parse(f[i], System.Globalization.NumberStyles.Float, inv);
            return new RefinedBPlane(int.Parse(f[0], inv), D(1), D(2), D(3), D(4), D(5), D(6), D(7), f[8].Trim() == "1");
        }).ToArray();
    }

    /// <summary>Identity of every encounter product of a run: encounters.csv and its B-plane file.</summary>
    internal static string ProductsHash(string encountersPath) =>
        ViewWorkspace.Digest(string.Join("\n", new[] { encountersPath, Companion(encountersPath) }
            .Select(path => File.Exists(path) ? FitSolutionCache.Hash(path) : "missing")));
}
