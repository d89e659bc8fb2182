// Data for the service stand-in (Program.cs), written into its data folder at start wherever a
// file is missing, so files given there win: replaces the station tables of the MPC and of the
// GitHub copies, the MPC orbits, observations and name lists, the Gaia DR3 sky (a generated star
// list), the JPL/Google Drive astronomy data (synthetic bytes), the UCAC4 archive and the
// published-version file. The data manifest (manifest.json) is computed from the data files at
// every start. Everything is made by formula from fixed seeds: nothing here is real data.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Body = (string Name, string Packed, string Folder, double A, double E, double I, double Node, double Peri, double M, double H, double First, int Nights, int PerNight, double Gap, string Codes);
using Site = (string Code, double Lon, double Cos, double Sin, string Name);

namespace ServiceStandIn;

static class Fixtures
{
    const double D = Math.PI / 180, Mu = 0.01720209895 * 0.01720209895, Epoch = 60600.0, Obliquity = 84381.448 / 3600 * D;
    static readonly UTF8Encoding Utf8 = new(false);

    // Stations with real-looking rows: code, east longitude, rho cos phi', rho sin phi', name.
    internal static readonly Site[] Sites =
    {
        ("000", 0.0, 0.62411, 0.77873, "Greenwich"), ("309", 289.59720, 0.90994, -0.41433, "Cerro Paranal"),
        ("500", 0.0, 0.0, 0.0, "Geocentric"), ("568", 204.52780, 0.94171, 0.33725, "Maunakea"),
        ("691", 248.39967, 0.84603, 0.53176, "Spacewatch, Kitt Peak"), ("703", 249.26360, 0.84563, 0.53240, "Catalina Sky Survey"),
        ("F51", 203.74409, 0.93624, 0.35154, "Pan-STARRS 1, Haleakala"), ("G96", 249.21128, 0.84511, 0.53361, "Mt. Lemmon Survey"),
        ("I41", 243.14022, 0.83633, 0.54688, "Palomar Mountain--ZTF"), ("T05", 203.74240, 0.93624, 0.35154, "ATLAS-HKO, Haleakala"),
    };

    // name, packed designation, folder (obs = numbered/provisional, neocp, pccp), a, e, i, node,
    // argument of perihelion, mean anomaly at Epoch (MJD TT), H, first night (MJD), nights,
    // observations per night, days between nights, station codes used in turn.
    static readonly Body[] Bodies =
    {
        ("433", "00433", "obs", 1.45827, 0.22294, 10.828, 304.29, 178.93, 310.55, 10.39, 60560.3, 10, 3, 4, "568 F51 G96 703 I41"),
        ("99942", "99942", "obs", 0.92240, 0.19113, 3.339, 203.90, 126.67, 142.10, 19.09, 60570.2, 8, 3, 3, "G96 703 I41 F51"),
        ("2024 YR4", "K24Y04R", "obs", 2.51640, 0.66150, 3.408, 271.37, 134.36, 0.00, 23.92, 60585.4, 6, 4, 2, "F51 T05 G96"),
        ("P22kQxB", "P22kQxB", "neocp", 1.35000, 0.42000, 6.200, 35.00, 250.00, 40.00, 22.10, 60598.3, 3, 4, 1, "F51 G96"),
        ("P22kRa4", "P22kRa4", "neocp", 1.12000, 0.31000, 12.400, 120.00, 80.00, 165.00, 21.00, 60599.4, 2, 4, 1, "G96 703"),
        ("P22lmPc", "P22lmPc", "pccp", 3.80000, 0.72000, 21.500, 210.00, 15.00, 355.00, 15.80, 60597.2, 3, 3, 1, "T05 I41"),
    };

    internal static void Write(string root)
    {
        Stations(root);
        Mpc(root);
        if (Missing(root, "stars.tsv", out string stars)) Stars(stars);
        Ucac4(root, stars);
        Text(root, "updates.example/software/OrbitWorkbench/versions.json", "{\"version\":\"0.0.0\"}\n");
        Astronomy(root);
    }

    static bool Missing(string root, string relative, out string path)
    {
        path = Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar));
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        return !File.Exists(path);
    }

    static void Text(string root, string relative, string text) { if (Missing(root, relative, out string path)) File.WriteAllText(path, text, Utf8); }

    // ObsCodes rows: code 1-3, east longitude 5-13, rho cos 14-21, rho sin 22-30, name from 31;
    // 000-999 and A00-Z99, the rows above real-looking and the others made by formula.
    static void Stations(string root)
    {
        var rows = new List<string> { "<pre>", "Code  Long.   cos      sin    Name" };
        var codes = Enumerable.Range(0, 1000).Select(i => i.ToString("D3")).Concat(Enumerable.Range(0, 2600).Select(i => (char)('A' + i / 100) + (i % 100).ToString("D2"))).ToArray();
        for (int i = 0; i < codes.Length; i++)
        {
            var site = Sites.FirstOrDefault(s => s.Code == codes[i]);
            double latitude = Math.Asin(((i * 0.618034) % 1) * 1.9 - 0.95);
            if (site.Code == null) site = (codes[i], (i * 137.50776) % 360, 0.99832 * Math.Cos(latitude), 0.99664 * Math.Sin(latitude), "Observatory " + codes[i] + ", Station " + (i % 97 + 1));
            rows.Add($"{site.Code} {site.Lon,9:0.00000}{site.Cos,8:0.00000} {site.Sin:+0.00000;-0.00000} {site.Name}");
        }
        rows.Add("</pre>");
        string table = string.Join("\n", rows) + "\n";
        foreach (string file in new[] { "www.minorplanetcenter.net/iau/lists/ObsCodes.html", "www.minorplanetcenter.net/iau/lists/ObsCodesF.html", "raw.githubusercontent.com/Bill-Gray/find_orb/master/ObsCodes.htm", "raw.githubusercontent.com/Bill-Gray/find_orb/master/ObsCodesF.html" })
            Text(root, file, table);
        // rovers.txt: four-character codes, '!' in column 5, name from column 48.
        Text(root, "raw.githubusercontent.com/Bill-Gray/find_orb/master/rovers.txt", "# Roving observers (stand-in)\n" + string.Concat(Enumerable.Range(1, 150).Select(i =>
            $"r{i:D3}! {(i * 47.123) % 360,11:0.000000} {((i * 31.7) % 120) - 60,10:0.000000} {(i * 37) % 3000,8:0.0}".PadRight(47) + $"Roving observer {i}\n")));
        // details.txt, scopes.txt, progcode.txt: "COD" blocks for the first 150 codes and the sites.
        var described = Sites.Select(s => s.Code).Concat(codes.Take(150)).Distinct().ToArray();
        Text(root, "raw.githubusercontent.com/Bill-Gray/find_orb/master/details.txt", string.Concat(described.Select((c, i) =>
            $"COD {c}\nOBS Observer team {c}\nMEA Measurer {c}\nTEL {0.3 + i % 12 * 0.2:0.0}-m f/{3 + i % 8} reflector + CCD\nCON Contact {c}, observatory {c}\nCOM Valid: {2000 + i % 20}-01-01 onward\n\n")));
        Text(root, "raw.githubusercontent.com/Bill-Gray/find_orb/master/scopes.txt", string.Concat(described.Select((c, i) =>
            $"COD {c}\nTEL {0.25 + i % 9 * 0.25:0.00}-m f/{4 + i % 6} Schmidt-Cassegrain + CCD\n\n")));
        Text(root, "raw.githubusercontent.com/Bill-Gray/find_orb/master/progcode.txt", string.Concat(described.Select((c, i) =>
            $"COD {c} {(char)('0' + i % 10)}\nOBS Program {i % 10} observers at {c}\nTEL {0.5 + i % 5 * 0.5:0.0}-m reflector + CCD\n\n")));
    }

    static void Mpc(string root)
    {
        foreach (var body in Bodies)
        {
            var lines = new List<string>();
            var codes = body.Codes.Split(' ');
            for (int night = 0; night < body.Nights; night++)
                for (int k = 0; k < body.PerNight; k++)
                {
                    double t = body.First + night * body.Gap + k * 0.0175;
                    var site = Sites.First(s => s.Code == codes[night % codes.Length]);
                    // Positions come straight from the two-body model and are rounded only by the
                    // OBS80 columns. Unlike real MPC astrometry, they carry no measurement error,
                    // and each object gets at most 30 lines (10 nights of 3 for 433) rather than a
                    // real observing history.
                    var (ra, dec, v) = Observe(body, t, site);
                    lines.Add(Obs80(body.Folder == "obs" && char.IsDigit(body.Packed[0]) ? body.Packed : "", body.Folder == "obs" && char.IsDigit(body.Packed[0]) ? "" : body.Packed, t, ra, dec, v, site.Code));
                }
            foreach (string name in new[] { body.Name, body.Packed }.Distinct())
                Text(root, $"mpc/{body.Folder}/{Safe(name)}.obs80", string.Join("\n", lines) + "\n");
            if (body.Folder != "obs") continue;
            double[] state = State(body, Epoch);
            bool numbered = char.IsDigit(body.Packed[0]);
            // Real MPC orbit files also carry uncertainties and fit statistics. This one fills
            // only these blocks, and both the CAR state and the COM elements come from the same
            // unperturbed two-body elements.
            var orbit = new Dictionary<string, object>
            {
                ["CAR"] = new Dictionary<string, object> { ["coefficient_names"] = new[] { "x", "y", "z", "vx", "vy", "vz" }, ["coefficient_values"] = state, ["numparams"] = 6 },
                ["COM"] = new Dictionary<string, object> { ["coefficient_names"] = new[] { "q", "e", "i", "node", "argperi", "peri_time" }, ["coefficient_values"] = new[] { body.A * (1 - body.E), body.E, body.I, body.Node, body.Peri, Epoch - body.M * D / Math.Sqrt(Mu / Math.Pow(body.A, 3)) } },
                ["designation_data"] = new Dictionary<string, object> { ["permid"] = numbered ? body.Name : null, ["packed_permid"] = numbered ? body.Packed : null, ["unpacked_primary_provisional_designation"] = numbered ? null : body.Name, ["packed_primary_provisional_designation"] = numbered ? null : body.Packed },
                ["epoch_data"] = new Dictionary<string, object> { ["epoch"] = Epoch, ["timeform"] = "MJD", ["timesystem"] = "TT" },
                ["magnitude_data"] = new Dictionary<string, object> { ["H"] = body.H, ["G"] = 0.15, ["photometric_model"] = "HG" },
                ["software_data"] = new Dictionary<string, object> { ["mpcorb_version"] = "0.7", ["fitting_software_name"] = "service stand-in (synthetic)" },
                ["system_data"] = new Dictionary<string, object> { ["refframe"] = "ICRF", ["refsys"] = "Ecliptic", ["EclipticObliquityArcseconds"] = 84381.448, ["EclipticObliquityDegrees"] = 84381.448 / 3600 },
            };
            foreach (string name in new[] { body.Name, body.Packed }.Distinct())
                Text(root, $"mpc/orb/{Safe(name)}.json", Program.Json.Serialize(new[] { new Dictionary<string, object> { ["mpc_orb"] = new[] { orbit } } }));
        }
        string[] syllables = { "ka", "lo", "mi", "ren", "sa", "tor", "vel", "an", "bri", "des", "el", "fu", "gon", "hal", "is", "jun", "kor" };
        string Invented(int n) { string s = syllables[n % 17] + syllables[n / 17 % 17] + (n % 3 == 0 ? syllables[n / 289 % 17] : ""); return char.ToUpperInvariant(s[0]) + s.Substring(1); }
        var real = new Dictionary<int, string> { [1] = "Ceres", [2] = "Pallas", [3] = "Juno", [4] = "Vesta", [5] = "Astraea", [6] = "Hebe", [7] = "Iris", [8] = "Flora", [9] = "Metis", [10] = "Hygiea", [433] = "Eros", [99942] = "Apophis" };
        // In the MPC list, most numbered objects are unnamed. Here every number from 1 to 59988
        // gets a name, invented from syllables wherever the dictionary above has none.
        Names(root, "minor-planet-names", Enumerable.Range(1, 59988).Select(n => (n, real.TryGetValue(n, out string name) ? name : Invented(n))).Concat(new[] { (99942, "Apophis") })
            .Select(p => Item("permid", p.Item1.ToString(), p.Item2)));
        Names(root, "comet-names", new[] { Item("permid_comet", "1P", "Halley"), Item("permid_comet", "2P", "Encke"), Item("permid_comet", "9P", "Tempel"), Item("permid_comet", "67P", "Churyumov-Gerasimenko"),
            Item("unpacked_primary_provisional_designation", "C/1995 O1", "Hale-Bopp"), Item("unpacked_primary_provisional_designation", "C/2020 F3", "NEOWISE") }
            .Concat(Enumerable.Range(100, 300).Select(n => Item("permid_comet", n + "P", Invented(n * 7)))));
        Names(root, "interstellar-names", new[] { Item("permid", "1I", "'Oumuamua"), Item("permid", "2I", "Borisov"), Item("permid", "3I", "ATLAS") });
    }

    static Dictionary<string, object> Item(string field, string id, string name) => new() { ["name"] = name, [field] = id };
    static void Names(string root, string list, IEnumerable<Dictionary<string, object>> items) => Text(root, $"mpc/names/{list}.json", Program.Json.Serialize(items.ToArray()));
    internal static string Safe(string designation) => string.Join("_", designation.Trim().Split(Path.GetInvalidFileNameChars().Concat(new[] { ' ', '/', '\\' }).ToArray(), StringSplitOptions.RemoveEmptyEntries));

    // OBS80: number 1-5, provisional or temporary designation 6-12, 'C' in 15, date 16-32, RA
    // 33-44, Dec 45-56, magnitude 66-70, band 71, catalogue 72, station 78-80.
    static string Obs80(string number, string provisional, double mjd, double ra, double dec, double v, string code)
    {
        var date = new DateTime(1858, 11, 17).AddDays(Math.Round(mjd, 5));
        long ms = (long)Math.Round(ra / 15 * 3_600_000) % 86_400_000, cs = (long)Math.Round(Math.Abs(dec) * 360_000);
        string text = $"{number,-5}{provisional,-7}  C{date:yyyy MM} {date.Day + date.TimeOfDay.TotalDays:00.00000} {ms / 3_600_000:00} {ms / 60_000 % 60:00} {ms % 60_000 / 1000.0:00.000}{(dec < 0 ? '-' : '+')}{cs / 360_000:00} {cs / 6000 % 60:00} {cs % 6000 / 100.0:00.00}{"",9}{v.ToString("0.0"),-5}VV{"",5}{code}";
        return text.Length == 80 ? text : throw new InvalidOperationException("OBS80 line is not 80 characters: " + text);
    }

    // Returns (MJD, RA hours, Dec degrees, magnitude or NaN) of one OBS80 line.
    internal static (double Mjd, double Ra, double Dec, double Mag) ReadObs80(string line)
    {
        var date = new DateTime(int.Parse(line.Substring(15, 4)), int.Parse(line.Substring(20, 2)), 1).AddDays(double.Parse(line.Substring(23, 8)) - 1);
        double Sexagesimal(string s) { var p = s.Trim().TrimStart('+', '-').Split(' '); return double.Parse(p[0]) + double.Parse(p[1]) / 60 + double.Parse(p[2]) / 3600; }
        return ((date - new DateTime(1858, 11, 17)).TotalDays, Sexagesimal(line.Substring(32, 12)), (line[44] == '-' ? -1 : 1) * Sexagesimal(line.Substring(44, 12)),
            double.TryParse(line.Substring(65, 5), NumberStyles.Float, CultureInfo.InvariantCulture, out double m) ? m : double.NaN);
    }

    // Heliocentric ecliptic J2000 state (AU, AU/day) from elements with mean anomaly m (degrees).
    static double[] Kepler(double a, double e, double i, double node, double peri, double m)
    {
        double M = m % 360 * D, E = M;
        for (int k = 0; k < 30; k++) E -= (E - e * Math.Sin(E) - M) / (1 - e * Math.Cos(E));
        double n = Math.Sqrt(Mu / (a * a * a)), s = Math.Sqrt(1 - e * e), f = 1 - e * Math.Cos(E);
        double x = a * (Math.Cos(E) - e), y = a * s * Math.Sin(E), vx = -a * n * Math.Sin(E) / f, vy = a * n * s * Math.Cos(E) / f;
        double co = Math.Cos(peri * D), so = Math.Sin(peri * D), cn = Math.Cos(node * D), sn = Math.Sin(node * D), ci = Math.Cos(i * D), si = Math.Sin(i * D);
        double[] P = { co * cn - so * sn * ci, co * sn + so * cn * ci, so * si }, Q = { -so * cn - co * sn * ci, -so * sn + co * cn * ci, co * si };
        return new[] { x * P[0] + y * Q[0], x * P[1] + y * Q[1], x * P[2] + y * Q[2], vx * P[0] + vy * Q[0], vx * P[1] + vy * Q[1], vx * P[2] + vy * Q[2] };
    }

    static double[] State(Body b, double t) =>
        Kepler(b.A, b.E, b.I, b.Node, b.Peri, b.M + (t - Epoch) * Math.Sqrt(Mu / Math.Pow(b.A, 3)) / D);

    // Earth-Moon barycentre from mean elements (J2000 ecliptic), good to about a minute of arc.
    static double[] Earth(double mjd)
    {
        double T = (mjd - 51544.5) / 36525, peri = 102.93768193 + 0.32327364 * T;
        return Kepler(1.00000261 + 0.00000562 * T, 0.01671123 - 0.00004392 * T, -0.00001531 - 0.01294668 * T, 0, peri, 100.46457166 + 35999.37244981 * T - peri);
    }

    // Topocentric astrometric RA/Dec (degrees, light time, no aberration) and HG magnitude.
    static (double Ra, double Dec, double V) Observe(Body body, double t, Site site)
    {
        double[] earth = Earth(t), p = State(body, t), d = new double[3];
        double lst = (280.46061837 + 360.98564736629 * (t - 51544.5) + site.Lon) * D, re = 6378.137 / 149597870.7;
        double[] station = { re * site.Cos * Math.Cos(lst), re * site.Cos * Math.Sin(lst), re * site.Sin };
        for (int pass = 0; pass < 3; pass++)
        {
            for (int k = 0; k < 3; k++) d[k] = p[k] - earth[k];
            double[] eq = { d[0], d[1] * Math.Cos(Obliquity) - d[2] * Math.Sin(Obliquity), d[1] * Math.Sin(Obliquity) + d[2] * Math.Cos(Obliquity) };
            for (int k = 0; k < 3; k++) d[k] = eq[k] - station[k];
            p = State(body, t - Math.Sqrt(d[0] * d[0] + d[1] * d[1] + d[2] * d[2]) / 173.1446327);
        }
        double delta = Math.Sqrt(d.Sum(x => x * x)), r = Math.Sqrt(p.Take(3).Sum(x => x * x));
        double[] g = earth.Take(3).Select((x, k) => p[k] - x).ToArray();
        double alpha = Math.Acos(Math.Max(-1, Math.Min(1, (p[0] * g[0] + p[1] * g[1] + p[2] * g[2]) / (r * Math.Sqrt(g.Sum(x => x * x)))))), tan = Math.Tan(alpha / 2);
        double v = body.H + 5 * Math.Log10(r * delta) - 2.5 * Math.Log10(0.85 * Math.Exp(-3.33 * Math.Pow(tan, 0.63)) + 0.15 * Math.Exp(-1.87 * Math.Pow(tan, 1.22)));
        return ((Math.Atan2(d[1], d[0]) / D + 360) % 360, Math.Asin(d[2] / delta) / D, v);
    }

    // Uniform over the sphere; N(<G) grows by 10^0.3 per magnitude from G 6 to 20 (24 per square degree).
    static void Stars(string path)
    {
        // The Gaia DR3 catalogue holds well over a billion sources, crowded toward the galactic
        // plane. This list is one million positions spread evenly over the sphere, and it is the
        // same on every run because the seed is fixed.
        var random = new Random(4242);
        using var writer = new StreamWriter(path, false, Utf8);
        writer.Write("# ra\tdec\tphot_g_mean_mag (synthetic sky for the service stand-in)\n");
        for (int i = 0; i < 1_000_000; i++)
            writer.Write($"{random.NextDouble() * 360:0.0000000}\t{Math.Asin(2 * random.NextDouble() - 1) / D:0.0000000}\t{6 + Math.Log10(1 + random.NextDouble() * (Math.Pow(10, 0.3 * 14) - 1)) / 0.3:0.0000}\n");
    }

    internal static IEnumerable<(double Ra, double Dec, float Mag)> ReadStars(string path) =>
        File.ReadLines(path).Where(l => l.Length > 0 && l[0] != '#').Select(l => l.Split('\t')).Select(f => (double.Parse(f[0]), double.Parse(f[1]), float.Parse(f[2])));

    // u4b/z001..z900; the stars brighter than G 7 become 78-byte records (RA mas, Dec + 90 deg in
    // mas, magnitude in mmag twice, the rest zero), sorted by RA within their 0.2-degree zone.
    static void Ucac4(string root, string stars)
    {
        if (!Missing(root, "downloads.tycho-files.com/catalogs/catalog_ucac4.zip", out string path)) return;
        // The real UCAC4 holds over a hundred million stars, mostly much fainter than magnitude 7.
        // Here only synthetic stars brighter than G 7 go in: one million times (10^0.3 −
        // 1)/(10^4.2 − 1) is about 63 stars, so most of the 900 zone files are empty.
        var bright = ReadStars(stars).Where(s => s.Mag < 7).ToLookup(s => Math.Min(900, (int)((s.Dec + 90) / 0.2) + 1));
        using (var zip = new ZipArchive(File.Create(path + ".new"), ZipArchiveMode.Create))
            for (int zone = 1; zone <= 900; zone++)
            {
                var entry = zip.CreateEntry("u4b/z" + zone.ToString("D3"));
                entry.LastWriteTime = new DateTimeOffset(2012, 8, 1, 0, 0, 0, TimeSpan.Zero);
                using var writer = new BinaryWriter(entry.Open());
                foreach (var star in bright[zone].OrderBy(s => s.Ra))
                {
                    writer.Write((int)Math.Round(star.Ra * 3_600_000)); writer.Write((int)Math.Round((star.Dec + 90) * 3_600_000));
                    writer.Write((short)Math.Round(star.Mag * 1000)); writer.Write((short)Math.Round(star.Mag * 1000)); writer.Write(new byte[66]);
                }
            }
        File.Move(path + ".new", path);
    }

    // The five items of the installer in its order: file, download path, synthetic size. Missing
    // files are made; the manifest is computed from the files as they are.
    static void Astronomy(string root)
    {
        var items = new[]
        {
            ("linux_p1550p2650.430", "ssd.jpl.nasa.gov/ftp/eph/planets/Linux/de430/linux_p1550p2650.430", 262_144),
            ("asteroid_ephemeris.txt", "drive.usercontent.google.com/download", 0),
            ("bias.dat", "ssd.jpl.nasa.gov/ftp/ssd/debias/debias_2018.tgz", 0),
            ("linux_m13000p17000.441", "ssd.jpl.nasa.gov/ftp/eph/planets/Linux/de441/linux_m13000p17000.441", 393_216),
            ("sb441-n16.bsp", "ssd.jpl.nasa.gov/ftp/eph/small_bodies/asteroids_de441/sb441-n16.bsp", 131_072),
        };
        var manifest = new List<Dictionary<string, object>>();
        foreach (var (name, relative, size) in items)
        {
            if (Missing(root, relative, out string path))
            {
                if (name == "asteroid_ephemeris.txt")
                {
                    using var writer = new StreamWriter(path, false, Encoding.ASCII);
                    for (int i = 0; i < 6_577_200; i++) { writer.Write((char)('0' + i * 7 % 10)); writer.Write('\n'); }
                }
                else if (name == "bias.dat") File.WriteAllBytes(path, Tgz("bias.dat", Encoding.ASCII.GetBytes(string.Concat(Enumerable.Range(0, 3072).Select(i => $"{i,5} {Math.Sin(i * 0.37) * 0.05,9:0.00000} {Math.Cos(i * 0.53) * 0.05,9:0.00000} {i % 17 * 0.01,6:0.000}\n")))));
                else
                {
                    // The real JPL DE and small-body files are binary ephemerides of many
                    // megabytes. These are seeded random bytes of the listed size behind one ASCII
                    // line, so they hold no ephemeris, and the manifest below describes them only
                    // by size and SHA-256.
                    var bytes = new byte[size]; new Random(size).NextBytes(bytes);
                    var header = Encoding.ASCII.GetBytes($"SYNTHETIC {name} for the service stand-in; not an ephemeris\n"); Array.Copy(header, bytes, header.Length);
                    File.WriteAllBytes(path, bytes);
                }
            }
            byte[] download = File.ReadAllBytes(path), installed = name == "bias.dat" ? Member(download) : download;
            manifest.Add(new Dictionary<string, object> { ["FileName"] = name, ["DownloadBytes"] = download.LongLength, ["InstalledBytes"] = installed.LongLength, ["Sha256"] = Hash(installed), ["ArchiveSha256"] = name == "bias.dat" ? Hash(download) : null });
        }
        File.WriteAllText(Path.Combine(root, "manifest.json"), Program.Json.Serialize(manifest), Utf8);
    }

    static string Hash(byte[] bytes) { using var sha = SHA256.Create(); return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", ""); }

    // A gzip-compressed ustar archive holding one member with exactly the given name.
    static byte[] Tgz(string name, byte[] content)
    {
        var tar = new byte[512 + (content.Length + 511) / 512 * 512 + 1024];
        void Field(int at, string text) => Encoding.ASCII.GetBytes(text).CopyTo(tar, at);
        Field(0, name); Field(100, "0000644\0"); Field(108, "0000000\0"); Field(116, "0000000\0");
        Field(124, Convert.ToString(content.Length, 8).PadLeft(11, '0') + "\0"); Field(136, Convert.ToString(1533081600L, 8).PadLeft(11, '0') + "\0");
        Field(148, "        "); tar[156] = (byte)'0'; Field(257, "ustar\0"); Field(263, "00");
        Field(148, Convert.ToString(tar.Take(512).Sum(b => b), 8).PadLeft(6, '0') + "\0 ");
        content.CopyTo(tar, 512);
        using var output = new MemoryStream();
        using (var gzip = new GZipStream(output, CompressionLevel.Optimal)) gzip.Write(tar, 0, tar.Length);
        return output.ToArray();
    }

    // The first member of a .tgz (ustar size field), as the installer extracts it.
    static byte[] Member(byte[] tgz)
    {
        using var input = new GZipStream(new MemoryStream(tgz), CompressionMode.Decompress); using var tar = new MemoryStream(); input.CopyTo(tar);
        var bytes = tar.ToArray(); long size = Convert.ToInt64(Encoding.ASCII.GetString(bytes, 124, 12).Trim('\0', ' '), 8);
        return bytes.Skip(512).Take((int)size).ToArray();
    }

    // HEALPix NESTED index of a position (degrees) at the given order (up to 29).
    internal static ulong Nested(double ra, double dec, int order)
    {
        long ns = 1L << order, x, y; int face;
        double z = Math.Sin(dec * D), az = Math.Abs(z), phi = (ra % 360 + 360) % 360 / 90;
        if (az <= 2.0 / 3)
        {
            double t1 = ns * (0.5 + phi), t2 = ns * z * 0.75;
            long jp = (long)Math.Floor(t1 - t2), jm = (long)Math.Floor(t1 + t2), ifp = jp >> order, ifm = jm >> order;
            face = ifp == ifm ? (int)(ifp | 4) : ifp < ifm ? (int)ifp : (int)(ifm + 8);
            x = jm & (ns - 1); y = ns - (jp & (ns - 1)) - 1;
        }
        else
        {
            int ntt = Math.Min(3, (int)phi); double tp = phi - ntt, tmp = ns * Math.Sqrt(3 * (1 - az));
            long jp = Math.Min(ns - 1, (long)(tp * tmp)), jm = Math.Min(ns - 1, (long)((1 - tp) * tmp));
            if (z >= 0) { face = ntt; x = ns - jm - 1; y = ns - jp - 1; } else { face = ntt + 8; x = jp; y = jm; }
        }
        ulong bits = 0;
        for (int b = 0; b < order; b++) bits |= (ulong)((x >> b) & 1) << (2 * b) | (ulong)((y >> b) & 1) << (2 * b + 1);
        return (ulong)face << (2 * order) | bits;
    }
}
