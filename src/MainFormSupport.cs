using System.Globalization;
using System.Text;
using System.Text.Json;

namespace FindOrbGui;

/// <summary>Language indexes of the language combo, as UiText.SetLanguage takes them.</summary>
internal static class UiLanguage
{
    internal const int English = 0, German = 1, French = 2, Italian = 3, Russian = 4, Spanish = 5;
}

/// <summary>Scale of the residual scatter plot: the residuals' own units, or dimensionless.</summary>
internal enum ScatterMode { Angular, Dimensionless }

/// <summary>One observatory code known to the station lists.</summary>
internal sealed record StationEntry(string Code);

/// <summary>Shows session storage warnings over the main window.</summary>
internal static class StatusText
{
    private static bool showing;

    internal static void Warning(string feature, StorageRecoveryNotice notice)
    {
        AppLog.Write("STORAGE-WARNING", $"{feature}; original={notice.Original}; reason={notice.Reason}; replacement={(notice.Replacement.Length > 0 ? notice.Replacement : "none")}");
        UserFailures.Record(new IOException(notice.Reason), feature, notice.Replacement.Length > 0
            ? "Saving continues at " + notice.Replacement + "."
            : "Saving is stopped; calculations remain in memory.");
        // A warning that arrives while the dialog is open is logged and recorded only; the open
        // dialog already demands the confirmations.
        if (showing) return;
        Form? owner = Form.ActiveForm as MainForm ?? Application.OpenForms.OfType<MainForm>().FirstOrDefault(form => !form.IsDisposed);
        showing = true;
        try
        {
            using var dialog = new StorageRecoveryDialog(notice);
            // Abort closes the main window through its normal FormClosing save safeguards.
            if (dialog.ShowDialog(owner) == DialogResult.Abort) owner?.Close();
        }
        finally { showing = false; }
    }
}

/// <summary>The preferred stereo mode of the orbit view, kept in the settings folder.</summary>
internal static class StereoModes
{
    internal static string SettingsPath => Path.Combine(AppPaths.Home, "settings", "stereo-mode.json");

    internal static void Save(string mode)
    {
        // The same modes OrbitView.StereoMode accepts.
        if (mode is not ("Mono" or "LR" or "RL" or "Red/Green"))
            throw new ArgumentOutOfRangeException(nameof(mode));
        try
        {
            AtomicSessionFile.Write(SettingsPath, JsonSerializer.Serialize(new Dictionary<string, string> { ["mode"] = mode }));
            AppLog.Write("STEREO", mode);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            UserFailures.Record(error, "Saving stereo mode", "The stereo mode applies now but could not be saved for the next start.");
        }
    }
}

/// <summary>Station notes and catalogue lines for the station-notes text menu.</summary>
internal static class StationFormatter
{
    /// <summary>The station's note from the station catalogues (ObsCodes.htm, rovers.txt and the
    /// observer details), as the station list shows it.</summary>
    internal static string Notes(StationEntry? station) =>
        station is null ? "" : StationDataManager.ReadDescriptions().TryGetValue(station.Code, out var note) ? note : $"({station.Code})";

    /// <summary>The ObsCodes.htm line, the geodetic latitude from its parallax constants and the
    /// rovers.txt line of the station.</summary>
    internal static string Details(StationEntry? station)
    {
        if (station is null) return "";
        string code = station.Code;
        var lines = new List<string>();
        string obsCodes = StationDataManager.Resource("ObsCodes.htm");
        if (File.Exists(obsCodes) && File.ReadLines(obsCodes).FirstOrDefault(line => line.Length > 30 && line.StartsWith(code + " ", StringComparison.Ordinal)) is { } entry)
            lines.Add("ObsCodes.htm: " + entry.TrimEnd());
        if (HorizonView.TryLatitude(null!, code, out double latitude))
            lines.Add("Geodetic latitude: " + latitude.ToString("+0.0000;-0.0000", CultureInfo.InvariantCulture) + "°");
        string rovers = StationDataManager.Resource("rovers.txt");
        if (File.Exists(rovers) && File.ReadLines(rovers).FirstOrDefault(line => line.Length > 47 && line[4] == '!' && (line[3] == ' ' ? line[..3] : line[..4]) == code) is { } rover)
            lines.Add("rovers.txt: " + rover.TrimEnd());
        return lines.Count > 0 ? string.Join(Environment.NewLine, lines) : $"({code}) " + UiText.T("No entry in ObsCodes.htm or rovers.txt.");
    }
}

/// <summary>
/// Planetary events from low-precision mean orbital elements (J2000 ecliptic, valid 1800–2050,
/// errors of arcminutes, so event times are good to some hours): conjunctions and oppositions in
/// ecliptic longitude, and greatest elongations of Mercury and Venus.
/// </summary>
internal static class SimbadService
{
    private sealed record Planet(string Name, double[] Elements, double[] Rates);

    // a (AU), e, i, mean longitude L, longitude of perihelion ϖ, node Ω (degrees), and their rates
    // per Julian century.
    private static readonly Planet Earth = new("Earth", [1.00000261, 0.01671123, -0.00001531, 100.46457166, 102.93768193, 0.0], [0.00000562, -0.00004392, -0.01294668, 35999.37244981, 0.32327364, 0.0]);
    private static readonly Planet[] Planets =
    [
        new("Mercury", [0.38709927, 0.20563593, 7.00497902, 252.25032350, 77.45779628, 48.33076593], [0.00000037, 0.00001906, -0.00594749, 149472.67411175, 0.16047689, -0.12534081]),
        new("Venus", [0.72333566, 0.00677672, 3.39467605, 181.97909950, 131.60246718, 76.67984255], [0.00000390, -0.00004107, -0.00078890, 58517.81538729, 0.00268329, -0.27769418]),
        new("Mars", [1.52371034, 0.09339410, 1.84969142, -4.55343205, -23.94362959, 49.55953891], [0.00001847, 0.00007882, -0.00813131, 19140.30268499, 0.44441088, -0.29257343]),
        new("Jupiter", [5.20288700, 0.04838624, 1.30439695, 34.39644051, 14.72847983, 100.47390909], [-0.00011607, -0.00013253, -0.00183714, 3034.74612775, 0.21252668, 0.20469106]),
        new("Saturn", [9.53667594, 0.05386179, 2.48599187, 49.95424423, 92.59887831, 113.66242448], [-0.00125060, -0.00050991, 0.00193609, 1222.49362201, -0.41897216, -0.28867794]),
        new("Uranus", [19.18916464, 0.04725744, 0.77263783, 313.23810451, 170.95427630, 74.01692503], [-0.00196176, -0.00004397, -0.00242939, 428.48202785, 0.40805281, 0.04240589]),
        new("Neptune", [30.06992276, 0.00859048, 1.77004347, -55.12002969, 44.96476227, 131.78422574], [0.00026291, 0.00005105, 0.00035372, 218.45945325, -0.32241464, -0.00508664])
    ];
    // TT − UTC (32.184 s + 37 leap seconds), in days.
    private const double TerrestrialOffset = 69.184 / 86400;
    private const double Step = 0.5;

    internal static (string Title, DateTime? Utc)[] PlanetaryTimes(TimeZoneInfo zone, DateTime nowUtc, DateTime untilUtc)
    {
        double start = ElementEpochPlan.Julian(nowUtc), end = ElementEpochPlan.Julian(untilUtc);
        var events = new List<(string Title, DateTime? Utc)>();
        var quiet = new List<(string Title, DateTime? Utc)>();
        foreach (var planet in Planets)
        {
            var found = new List<(string Title, DateTime? Utc)>();
            bool inner = planet.Elements[0] < 1;
            foreach (double target in inner ? new[] { 0.0 } : [0.0, 180.0])
                for (double t = start; t < end; t += Step)
                {
                    double t1 = Math.Min(t + Step, end), d0 = Offset(planet, t, target), d1 = Offset(planet, t1, target);
                    // A sign change near zero is a crossing; the jump at ±180° is not.
                    if (Math.Sign(d0) == Math.Sign(d1) || Math.Abs(d0) > 90 || Math.Abs(d1) > 90) continue;
                    double low = t, high = t1;
                    for (int i = 0; i < 40; i++)
                    {
                        double middle = (low + high) / 2;
                        if (Math.Sign(Offset(planet, middle, target)) == Math.Sign(d0)) low = middle; else high = middle;
                    }
                    double when = (low + high) / 2;
                    string kind = target == 180 ? "opposition"
                        : !inner ? "conjunction"
                        : Geocentric(planet, when).Norm < 1 ? "inferior conjunction" : "superior conjunction";
                    found.Add(Event(planet, kind, when, zone));
                }
            if (inner)
                for (double t = start + Step; t < end; t += Step)
                {
                    double before = Elongation(planet, t - Step), now = Elongation(planet, t), after = Elongation(planet, Math.Min(t + Step, end));
                    if (!(now > before && now >= after) || t + Step > end) continue;
                    // Golden-section search for the maximum within the bracketing samples.
                    double low = t - Step, high = t + Step, ratio = (Math.Sqrt(5) - 1) / 2;
                    for (int i = 0; i < 50; i++)
                    {
                        double a = high - ratio * (high - low), b = low + ratio * (high - low);
                        if (Elongation(planet, a) > Elongation(planet, b)) high = b; else low = a;
                    }
                    double when = (low + high) / 2;
                    string side = Offset(planet, when, 0) > 0 ? "east" : "west";
                    found.Add(Event(planet, $"greatest elongation {side} ({Elongation(planet, when).ToString("F1", CultureInfo.InvariantCulture)}°)", when, zone));
                }
            if (found.Count > 0) events.AddRange(found);
            else quiet.Add((UiText.T(planet.Name) + " · " + UiText.T(inner ? "no conjunction or greatest elongation until" : "no conjunction or opposition until") + " " +
                TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(untilUtc, DateTimeKind.Utc), zone).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), null));
        }
        return [.. events.OrderBy(item => item.Utc), .. quiet];
    }

    private static (string Title, DateTime? Utc) Event(Planet planet, string kind, double julian, TimeZoneInfo zone)
    {
        DateTime utc = DateTime.SpecifyKind(ElementEpochPlan.Date(julian), DateTimeKind.Utc);
        return (UiText.T(planet.Name) + " · " + UiText.T(kind) + " · " +
            TimeZoneInfo.ConvertTimeFromUtc(utc, zone).ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture), utc);
    }

    /// <summary>Geocentric ecliptic longitude of the planet minus that of the Sun minus
    /// <paramref name="target"/>, in (−180°, 180°]; positive when the planet is east of it.</summary>
    private static double Offset(Planet planet, double julianUtc, double target)
    {
        var p = Geocentric(planet, julianUtc);
        var earth = Heliocentric(Earth, julianUtc);
        double difference = Math.Atan2(p.Y, p.X) - Math.Atan2(-earth.Y, -earth.X);
        double degrees = difference * 180 / Math.PI - target;
        degrees = (degrees % 360 + 360) % 360;
        return degrees > 180 ? degrees - 360 : degrees;
    }

    /// <summary>Angle between the Sun and the planet seen from the Earth, in degrees.</summary>
    private static double Elongation(Planet planet, double julianUtc)
    {
        var p = Geocentric(planet, julianUtc);
        var earth = Heliocentric(Earth, julianUtc);
        double cosine = -DiagnosticVector.Dot(p, earth) / (p.Norm * earth.Norm);
        return Math.Acos(Math.Max(-1, Math.Min(1, cosine))) * 180 / Math.PI;
    }

    private static DiagnosticVector Geocentric(Planet planet, double julianUtc) =>
        Heliocentric(planet, julianUtc) - Heliocentric(Earth, julianUtc);

    /// <summary>Heliocentric position in AU, J2000 ecliptic, from the mean elements at the epoch.</summary>
    private static DiagnosticVector Heliocentric(Planet planet, double julianUtc)
    {
        double centuries = (julianUtc + TerrestrialOffset - 2451545.0) / 36525;
        double[] x = planet.Elements.Select((value, i) => value + planet.Rates[i] * centuries).ToArray();
        double a = x[0], e = x[1];
        double inclination = x[2] * OrbitalDiagnostics.Radians, node = x[5] * OrbitalDiagnostics.Radians, perihelion = (x[4] - x[5]) * OrbitalDiagnostics.Radians;
        double anomaly = ((x[3] - x[4]) % 360 + 540) % 360 - 180;
        double m = anomaly * OrbitalDiagnostics.Radians, eccentric = m + e * Math.Sin(m);
        // Newton iteration on Kepler's equation E − e sin E = M.
        for (int i = 0; i < 10; i++)
            eccentric -= (eccentric - e * Math.Sin(eccentric) - m) / (1 - e * Math.Cos(eccentric));
        double px = a * (Math.Cos(eccentric) - e), py = a * Math.Sqrt(1 - e * e) * Math.Sin(eccentric);
        double cw = Math.Cos(perihelion), sw = Math.Sin(perihelion), cn = Math.Cos(node), sn = Math.Sin(node), ci = Math.Cos(inclination), si = Math.Sin(inclination);
        return new((cw * cn - sw * sn * ci) * px + (-sw * cn - cw * sn * ci) * py,
            (cw * sn + sw * cn * ci) * px + (-sw * sn + cw * cn * ci) * py,
            sw * si * px + cw * si * py);
    }
}
