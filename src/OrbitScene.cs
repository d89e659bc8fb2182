/*
 * Builds a Sun-centered scene for an orbit viewer: a small body's path and current position, plus
 * sampled paths and current positions for eight planets. Load turns heliocentric conic elements
 * from a JSON file into a sampled conic and solves Kepler's equation for the current point.
 * LoadSeries instead takes positions from a propagated state table. LoadTimeSnapshot writes
 * updated elements to a new JSON file and reuses Load. Each loader reads planet positions from one
 * flat buffer filled by a native sampler. For open orbits, PathForRadius later resamples the conic
 * that Load keeps so the drawn path reaches a requested view radius.
 */
global using OrbitPoint = FindOrbGui.DiagnosticVector;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace FindOrbGui;

internal sealed class OrbitScene
{
    private const int Samples = 128;
    private const double SolarMu = 0.00029591220828559104; // AU^3/day^2
    /// <summary>
    /// Conic position as a function of true anomaly, kept only by Load and LoadTimeSnapshot.
    /// PathForRadius needs it, together with eccentricity and semiLatus, to resample open orbits.
    /// </summary>
    private Func<double, OrbitPoint>? position;
    private double eccentricity, semiLatus;

    /// <summary>
    /// Callers treat a nonzero return as failure. They read the buffer as body-major triples, 129
    /// per body: samples 0 to 127 form the path, and index 128 is the position at the requested
    /// epoch.
    /// </summary>
    [DllImport("findorb_core.dll", EntryPoint = "findorb_sample_planets", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
    private static extern int SamplePlanets(string jplFile, double epoch, int samples, [Out] double[] coordinates);

    internal static OrbitScene LoadSeries(string objectName, string seriesDirectory, string jplFile, double targetUtc)
    {
        // The first header field tells whether column 0 is a UTC Julian date. That decides the "
        // UTC" suffix and whether EpochUtc is set. Each row must hold exactly eight finite
        // numbers: times in columns 0 and 1, position in 2 to 4.
        var path = Path.Combine(seriesDirectory, "orbit-states.csv");
        bool utc = File.ReadLines(path).First().StartsWith("JD_UTC", StringComparison.Ordinal);
        var states = File.ReadLines(path)
            .Skip(1)
            .Where(l => l.Length > 0)
            .Select(l => l.Split(',', StringSplitOptions.None).Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray())
            .ToArray();
        if (states.Length == 0 || states.Any(r => r.Length != 8 || r.Any(v => !double.IsFinite(v)))) throw new InvalidDataException("The propagated orbit state series is incomplete.");
        // Picks the row whose column 0 is nearest the target. Column 1 of that row is the epoch
        // handed to the planet sampler.
        var state = states.MinBy(r => Math.Abs(r[0] - targetUtc))!;
        var coords = new double[Names.Length * 129 * 3];
        if (SamplePlanets(jplFile, state[1], Samples, coords) != 0) throw new InvalidDataException("Planetary sampling failed for the propagated orbit.");
        OrbitPoint Coord(int body, int sample)
        {
            int o = (body * 129 + sample) * 3;
            return new(coords[o], coords[o + 1], coords[o + 2]);
        }
        var orbit = states.Select(r => new OrbitPoint(r[2], r[3], r[4])).ToArray();
        // View radius is 1.2 times the farthest heliocentric distance on the path, floored at 1.
        // For example, a farthest point at 3 AU gives 3.6.
        var extent = orbit.Select(p => Math.Sqrt(p.X * p.X + p.Y * p.Y + p.Z * p.Z)).Max();
        return new()
        {
            ObjectName = objectName,
            Epoch = ElementEpochPlan.Civil(state[0]).ToString("yyyy-MM-dd HH:mm:ss") + (utc ? " UTC" : ""),
            EpochUtc = utc ? state[0] : double.NaN,
            ObjectPath = orbit,
            ObjectNow = new(state[2], state[3], state[4]),
            PlanetPaths = Enumerable.Range(0, Names.Length).Select(b => Enumerable.Range(0, Samples).Select(i => Coord(b, i)).ToArray()).ToArray(),
            PlanetNow = Enumerable.Range(0, Names.Length).Select(b => Coord(b, Samples)).ToArray(),
            InitialRadius = Math.Max(1, extent * 1.2)
        };
    }

    /// <summary>
    /// Keeps this scene's epoch, current positions and planets, but takes the drawn path and
    /// starting radius from another scene. The conic function is not carried over, so PathForRadius
    /// on the result returns the stored path.
    /// </summary>
    internal OrbitScene WithTrajectory(OrbitScene trajectory) => new()
    {
        ObjectName = ObjectName,
        Epoch = Epoch,
        EpochUtc = EpochUtc,
        ObjectPath = trajectory.ObjectPath,
        ObjectNow = ObjectNow,
        PlanetPaths = PlanetPaths,
        PlanetNow = PlanetNow,
        InitialRadius = trajectory.InitialRadius
    };

    public string ObjectName { get; private init; } = "Object";
    public string Epoch { get; private init; } = "";
    public double EpochUtc { get; private init; } = double.NaN;
    public OrbitPoint[] ObjectPath { get; private init; } = Array.Empty<OrbitPoint>();
    public OrbitPoint? ObjectNow { get; private init; }
    public OrbitPoint[][] PlanetPaths { get; private init; } = Array.Empty<OrbitPoint[]>();
    public OrbitPoint[] PlanetNow { get; private init; } = Array.Empty<OrbitPoint>();
    public double InitialRadius { get; private init; } = 6;

    public OrbitPoint[] PathForRadius(double radius)
    {
        // Closed orbits, and scenes without a conic function, keep the stored path. Only open
        // orbits (e ≥ 1) are resampled.
        if (position is null || eccentricity < 1) return ObjectPath;
        // Inverts r = p / (1 + e cos ν) to find the anomaly at the target distance, which is
        // radius × 1e6 floored at p. The ratio is then at most 1, so the cosine is at most 0 and
        // the limit is at least π/2. For example, with e = 2, p = 3 and a large radius, cos ν ≈
        // −0.5, so ν ≈ 120°, close to the asymptote at acos(−1/e).
        double limit = Math.Acos(Math.Clamp((semiLatus / Math.Max(radius * 1e6, semiLatus) - 1) / eccentricity, -1, 1));
        return Enumerable.Range(0, 1441).Select(i => position(-limit + 2 * limit * i / 1440)).Where(p => double.IsFinite(p.X)).ToArray();
    }

    public static OrbitScene Load(string runDirectory, string jplFile)
    {
        using var document = JsonDocument.Parse(File.ReadAllText(Path.Combine(runDirectory, "elements.json")));
        // Only the first object in the file is used. The solution must be heliocentric, because
        // the planet positions are Sun-centered.
        var first = document.RootElement.GetProperty("objects").EnumerateObject().First();
        var elements = first.Value.GetProperty("elements");
        if (elements.GetProperty("central body").GetString() != "Sun")
            throw new InvalidDataException("The orbit viewer needs Sun-centered elements. Select a heliocentric solution.");
        double Get(string name) => elements.GetProperty(name).GetDouble();
        double epoch = Get("epoch"), e = Get("e"), q = Get("q");
        if (!double.IsFinite(e) || !double.IsFinite(q) || e < 0 || q <= 0) throw new InvalidDataException("The orbital elements cannot be plotted.");
        double inclination = Get("i") * Math.PI / 180;
        double ascendingNode = Get("asc_node") * Math.PI / 180;
        double argument = Get("arg_per") * Math.PI / 180;
        // Semi-latus rectum from perihelion distance, p = q(1+e). It is valid for any conic, so
        // one formula covers ellipses, parabolas and hyperbolas.
        double p = q * (1 + e);
        // Anomaly range to draw. An ellipse gets the full ±π. A parabola stops 0.08 rad short of
        // π. A hyperbola stops 0.025 rad inside its asymptote acos(−1/e), where r goes to
        // infinity.
        double limit = e < 1 ? Math.PI : e == 1 ? Math.PI - 0.08 : Math.Acos(-1 / e) - 0.025;
        OrbitPoint Orbit(double anomaly)
        {
            double factor = 1 + e * Math.Cos(anomaly);
            // Beyond the asymptote the conic has no point, so a NaN point is returned and callers
            // filter it out.
            if (factor <= 0) return new(double.NaN, double.NaN, double.NaN);
            double r = p / factor;
            double latitudeArgument = argument + anomaly;
            double cNode = Math.Cos(ascendingNode), sNode = Math.Sin(ascendingNode);
            double cu = Math.Cos(latitudeArgument), su = Math.Sin(latitudeArgument), ci = Math.Cos(inclination), si = Math.Sin(inclination);
            // Rotates the in-plane point by the argument of latitude, the inclination and the
            // ascending node into the reference frame of the elements.
            return new(r * (cNode * cu - sNode * su * ci), r * (sNode * cu + cNode * su * ci), r * su * si);
        }
        var orbit = Enumerable.Range(0, 361).Select(i => Orbit(-limit + 2 * limit * i / 360))
            .Where(point => double.IsFinite(point.X)).ToArray();
        OrbitPoint? now = null;
        if (e < 1)
        {
            double mean = Get("M") * Math.PI / 180;
            double anomaly = mean;
            // Newton iteration on Kepler's equation E − e sin E = M, starting from E = M, for a
            // fixed 20 steps.
            for (int i = 0; i < 20; i++) anomaly -= (anomaly - e * Math.Sin(anomaly) - mean) / (1 - e * Math.Cos(anomaly));
            double trueAnomaly = Math.Atan2(Math.Sqrt(1 - e * e) * Math.Sin(anomaly), Math.Cos(anomaly) - e);
            now = Orbit(trueAnomaly);
        }
        else if (elements.TryGetProperty("Tp", out var tp))
        {
            double dt = epoch - tp.GetDouble();
            double trueAnomaly;
            if (e == 1)
            {
                // Barker's equation: s + s³/3 = w, where s = tan(ν/2) and w scales the days since
                // perihelion by sqrt(μ/(2q³)).
                double w = Math.Sqrt(SolarMu / (2 * q * q * q)) * dt;
                double guess = w;
                for (int i = 0; i < 30; i++) guess -= (guess + guess * guess * guess / 3 - w) / (1 + guess * guess);
                trueAnomaly = 2 * Math.Atan(guess);
            }
            else
            {
                // Hyperbolic semi-axis magnitude, q/(e−1). With μ in AU³/day², the mean anomaly
                // below is in radians when dt is in days and q is in AU.
                double a = q / (e - 1);
                double mean = Math.Sqrt(SolarMu / (a * a * a)) * dt;
                // Solves e sinh H − H = M by Newton's method, starting from asinh(M/e).
                double h = Math.Asinh(mean / e);
                for (int i = 0; i < 30; i++) h -= (e * Math.Sinh(h) - h - mean) / (e * Math.Cosh(h) - 1);
                trueAnomaly = 2 * Math.Atan(Math.Sqrt((e + 1) / (e - 1)) * Math.Tanh(h / 2));
            }
            var point = Orbit(trueAnomaly);
            if (double.IsFinite(point.X)) now = point;
        }

        var coordinates = new double[Names.Length * 129 * 3];
        int status = SamplePlanets(jplFile, epoch, Samples, coordinates);
        if (status != 0) throw new InvalidOperationException($"DE430 planetary sampling failed ({status}).");
        OrbitPoint Coordinate(int planet, int sample)
        {
            int o = (planet * 129 + sample) * 3;
            return new(coordinates[o], coordinates[o + 1], coordinates[o + 2]);
        }
        var planetPaths = Enumerable.Range(0, Names.Length).Select(planet =>
            Enumerable.Range(0, Samples).Select(sample => Coordinate(planet, sample)).ToArray()).ToArray();
        var planetNow = Enumerable.Range(0, Names.Length).Select(planet => Coordinate(planet, Samples)).ToArray();
        // Starting radius is the aphelion distance q(1+e)/(1−e) for ellipses and 2q otherwise,
        // scaled by 1.3 and clamped to 6 to 60. For example, q = 1 and e = 0.5 give 3, then 3.9,
        // clamped up to 6.
        double firstRadius = e < 1 ? q * (1 + e) / (1 - e) : q * 2;
        return new()
        {
            ObjectName = first.Name,
            Epoch = elements.GetProperty("epoch_iso").GetString() ?? "",
            ObjectPath = orbit,
            position = Orbit,
            eccentricity = e,
            semiLatus = p,
            ObjectNow = now,
            PlanetPaths = planetPaths,
            PlanetNow = planetNow,
            InitialRadius = Math.Clamp(firstRadius * 1.3, 6, 60)
        };
    }

    internal static OrbitScene LoadTimeSnapshot(string originalRun, string propagatedRun, string jplFile)
    {
        // Both CSV files must hold exactly one data row, or Single throws. Unparseable element
        // fields become NaN and are written below as JSON null.
        var row = File.ReadLines(Path.Combine(propagatedRun, "element-series.csv")).Skip(1).Single()
            .Split(',', StringSplitOptions.None).Select(x => double.TryParse(x, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : double.NaN).ToArray();
        var state = File.ReadLines(Path.Combine(propagatedRun, "orbit-states.csv")).Skip(1).Single()
            .Split(',', StringSplitOptions.None).Select(x => double.Parse(x, CultureInfo.InvariantCulture)).ToArray();
        // Column 1 of the element row must be 0 for the heliocentric case this view accepts.
        if (row[1] != 0) throw new InvalidDataException("The solar-system time view requires Sun-centered elements.");
        var root = JsonNode.Parse(File.ReadAllText(Path.Combine(originalRun, "elements.json")))!;
        var elements = root["objects"]!.AsObject().First().Value!["elements"]!;
        // Overwrites the original run's elements with the propagated ones, mapping each element
        // name to its CSV column, so that Load can rebuild the conic at the new epoch.
        foreach (var (name, index) in new[] { ("a", 2), ("e", 3), ("q", 4), ("i", 5), ("asc_node", 6), ("arg_per", 7), ("M", 8) })
            elements![name] = double.IsFinite(row[index]) ? JsonValue.Create(row[index]) : null;
        elements!["central body"] = "Sun";
        elements!["epoch"] = state[1];
        elements!["epoch_iso"] = ElementEpochPlan.Date(state[0]).ToString("yyyy-MM-dd HH:mm:ss") + " UTC";
        string output = Path.Combine(propagatedRun, "orbit-display");
        Directory.CreateDirectory(output);
        File.WriteAllText(Path.Combine(output, "elements.json"), root.ToJsonString());
        // Reuses Load for the conic path and planet sampling. The current position then comes from
        // the propagated state instead of from solving Kepler's equation, and the conic fields are
        // copied so that PathForRadius still works.
        var scene = Load(output, jplFile);
        return new()
        {
            ObjectName = scene.ObjectName,
            Epoch = scene.Epoch,
            EpochUtc = state[0],
            ObjectPath = scene.ObjectPath,
            ObjectNow = new(state[2], state[3], state[4]),
            PlanetPaths = scene.PlanetPaths,
            PlanetNow = scene.PlanetNow,
            InitialRadius = scene.InitialRadius,
            position = scene.position,
            eccentricity = scene.eccentricity,
            semiLatus = scene.semiLatus
        };
    }

    /// <summary>
    /// Order fixes each body's block index in the sampler buffer, so PlanetPaths and PlanetNow
    /// follow this order.
    /// </summary>
    private static readonly string[] Names = { "Mercury", "Venus", "Earth", "Mars", "Jupiter", "Saturn", "Uranus", "Neptune" };
    public static IReadOnlyList<string> PlanetNames => Names;
}
