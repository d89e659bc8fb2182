// Stand-in, on 127.0.0.1 only, for the online services OrbitWorkbench reaches: the MPC
// (www.minorplanetcenter.net station tables and NEOCP/PCCP lists; data.minorplanetcenter.net
// get-orb, list, get-obs, get-obs-neocp), the GitHub copies of the station tables
// (raw.githubusercontent.com), the astronomy data (ssd.jpl.nasa.gov, drive.usercontent.google.com),
// UCAC4 (downloads.tycho-files.com), CDS HiPS tiles (alasky/alaskybis.cds.unistra.fr), Gaia TAP
// (gaia.ari.uni-heidelberg.de), VizieR (vizier.cfa.harvard.edu, vizier.idia.ac.za,
// vizier.cds.unistra.fr), PVGIS (re.jrc.ec.europa.eu), OpenStreetMap tiles and updates.example.
// The program is pointed here by ORBITWORKBENCH_SERVICES=http://127.0.0.1:PORT, which turns
// https://HOST/PATH?Q into http://127.0.0.1:PORT/HOST/PATH?Q; the first path segment picks the
// service. Answers are computed from the request and from the data folder (Fixtures.cs fills in
// whatever is missing there at start); files under DATA/HOST/PATH are served as they are.
//
//   mono ServiceStandIn.exe [PORT (0 = a free one)] [DATA folder, default ./standin-data]
// Once listening it prints ORBITWORKBENCH_SERVICES=… and ORBITWORKBENCH_DATA_MANIFEST=…, then one
// line per request. ORBITWORKBENCH_STANDIN_FAIL="host=503,host=404" answers every request for
// those hosts with that status, to exercise the program's fallbacks.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace ServiceStandIn;

/// <summary>
/// Answers HTTP requests on the loopback address in place of the online services, choosing the
/// service by the first path segment, which is the host name, and either computing a reply or
/// serving a file under the data folder. Main fills the data folder, loads the star catalogue, then
/// hands each request to the thread pool. Serve reads the body, applies any injected failure, calls
/// Route, and writes the Reply from its bytes or streams its File. Exceptions thrown while a reply
/// is built become status 400 for input-type errors and 500 for the rest. Sky tiles, TAP results
/// and VizieR results are all drawn from the same star arrays.
/// </summary>
sealed class Reply
{
    public int Status = 200;
    public string Type = "application/octet-stream", File;
    public byte[] Body = new byte[0];
    public static Reply Text(string text, string type, int status = 200) => new() { Status = status, Type = type, Body = Encoding.UTF8.GetBytes(text) };
    public static Reply Json(object value, int status = 200) => Text(Program.Json.Serialize(value), "application/json", status);
    public static Reply Missing(string what) => Text("Not found: " + what + "\n", Plain, 404);
    public static Reply Image(Bitmap bitmap, ImageFormat format, string type) { using var stream = new MemoryStream(); bitmap.Save(stream, format); return new() { Type = type, Body = stream.ToArray() }; }
    public const string Plain = "text/plain; charset=utf-8";
}

static class Program
{
    internal static readonly JavaScriptSerializer Json = new() { MaxJsonLength = int.MaxValue };
    internal static string Data;
    // Tiles are drawn one at a time: libgdiplus/pango abort when several threads draw text at once.
    internal static readonly object Drawing = new();
    static Dictionary<string, int> failures;

    static void Main(string[] args)
    {
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        int port = args.Length > 0 ? int.Parse(args[0]) : 0;
        Data = Path.GetFullPath(args.Length > 1 ? args[1] : "standin-data");
        failures = (Environment.GetEnvironmentVariable("ORBITWORKBENCH_STANDIN_FAIL") ?? "").Split(',').Select(p => p.Split('=')).Where(p => p.Length == 2)
            .ToDictionary(p => p[0].Trim().ToLowerInvariant(), p => int.Parse(p[1]));
        Fixtures.Write(Data);
        Sky.Load(Path.Combine(Data, "stars.tsv"));
        if (port == 0) { var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start(); port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop(); }
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        ThreadPool.SetMinThreads(32, 32);
        Console.WriteLine($"ORBITWORKBENCH_SERVICES=http://127.0.0.1:{port}");
        Console.WriteLine("ORBITWORKBENCH_DATA_MANIFEST=" + Path.Combine(Data, "manifest.json"));
        Console.Out.Flush();
        while (true) { var context = listener.GetContext(); ThreadPool.QueueUserWorkItem(_ => Serve(context)); }
    }

    static void Serve(HttpListenerContext context)
    {
        var request = context.Request;
        string raw = request.RawUrl, path = raw.Split('?')[0], query = raw.Contains("?") ? raw.Substring(raw.IndexOf('?') + 1) : "";
        var segments = path.TrimStart('/').Split(new[] { '/' }, 2);
        string host = segments[0].ToLowerInvariant(), rest = "/" + (segments.Length > 1 ? segments[1] : "");
        Reply reply;
        try
        {
            // GET requests of the MPC API carry a JSON body too.
            string body; using (var reader = new StreamReader(request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
            reply = failures.TryGetValue(host, out int status) ? Reply.Text($"Injected failure for {host}\n", Reply.Plain, status) : Route(host, rest, query, body) ?? Reply.Missing(raw);
        }
        catch (Exception error) { reply = Reply.Text($"{error.GetType().Name}: {error.Message}\n", Reply.Plain, error is FormatException or KeyNotFoundException or InvalidCastException or ArgumentException or NullReferenceException ? 400 : 500); }
        long length = reply.File == null ? reply.Body.Length : new FileInfo(reply.File).Length;
        try
        {
            var response = context.Response;
            response.StatusCode = reply.Status;
            response.ContentType = reply.Type;
            response.ContentLength64 = length;
            using (var stream = reply.File == null ? new MemoryStream(reply.Body) : (Stream)File.OpenRead(reply.File)) stream.CopyTo(response.OutputStream);
            response.Close();
        }
        catch (Exception error) when (error is IOException or HttpListenerException or ObjectDisposedException) { }
        Console.WriteLine($"{request.HttpMethod} {raw} -> {reply.Status} {length}");
    }

    static Reply Route(string host, string path, string query, string body)
    {
        switch (host)
        {
            case "data.minorplanetcenter.net": return Mpc.Api(path, body);
            case "www.minorplanetcenter.net" when path is "/iau/NEO/neocp.txt" or "/iau/NEO/pccp.txt": return Mpc.Confirmation(path.Contains("neocp") ? "neocp" : "pccp");
            case "alasky.cds.unistra.fr" or "alaskybis.cds.unistra.fr": lock (Drawing) return Sky.Tile(path);
            case "gaia.ari.uni-heidelberg.de": return path == "/tap/sync" ? Sky.Tap(Parameter(query, "QUERY")) : null;
            case "vizier.cfa.harvard.edu" or "vizier.idia.ac.za" or "vizier.cds.unistra.fr": return path == "/viz-bin/asu-tsv" ? Sky.Vizier(host, query) : null;
            case "re.jrc.ec.europa.eu": return path == "/api/v5_3/printhorizon" ? Maps.Horizon(query) : null;
            case "tile.openstreetmap.org": lock (Drawing) return Maps.Street(path);
        }
        // Everything else is a file under DATA/HOST/PATH (queries ignored); never labelled text/html.
        string file = Path.GetFullPath(Path.Combine(Data, host, path.TrimStart('/').Replace('/', Path.DirectorySeparatorChar)));
        if (host.Length == 0 || !file.StartsWith(Data + Path.DirectorySeparatorChar) || !File.Exists(file)) return null;
        return new Reply { File = file, Type = Path.GetExtension(file) switch { ".json" => "application/json", ".txt" or ".htm" or ".html" => Reply.Plain, ".zip" => "application/zip", ".tgz" => "application/x-gzip", _ => "application/octet-stream" } };
    }

    internal static string Parameter(string query, string name) => query.Split('&').Select(p => p.Split(new[] { '=' }, 2))
        .Where(p => p.Length == 2 && Uri.UnescapeDataString(p[0]) == name).Select(p => Uri.UnescapeDataString(p[1])).FirstOrDefault();

    internal static double Number(string text) => double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
}

static class Mpc
{
    static string Root => Path.Combine(Program.Data, "mpc");
    static readonly ConcurrentDictionary<string, object[]> lists = new();

    internal static Reply Api(string path, string body)
    {
        var request = (Dictionary<string, object>)Program.Json.DeserializeObject(body.Trim().Length == 0 ? "{}" : body);
        switch (path)
        {
            case "/api/get-orb":
                string file = Path.Combine(Root, "orb", Fixtures.Safe((string)request["data"]) + ".json");
                return File.Exists(file) ? new Reply { File = file, Type = "application/json" } : Reply.Missing("orbit of " + request["data"]);
            case "/api/list":
                return List((string)request["list"], request.TryGetValue("limit", out var limit) ? Convert.ToInt32(limit) : 1000,
                    request.TryGetValue("offset", out var offset) ? Convert.ToInt32(offset) : 0, request.TryGetValue("order", out var order) && "DESC".Equals(order as string, StringComparison.OrdinalIgnoreCase));
            case "/api/get-obs": return Observations((object[])request["desigs"], "obs");
            case "/api/get-obs-neocp": return Observations((object[])request["trksubs"], "neocp", "pccp");
        }
        return null;
    }

    static Reply List(string list, int limit, int offset, bool descending)
    {
        string file = Path.Combine(Root, "names", Fixtures.Safe(list) + ".json");
        if (!File.Exists(file)) return Reply.Missing("list " + list);
        var items = lists.GetOrAdd(file, f => (object[])Program.Json.DeserializeObject(File.ReadAllText(f)));
        return Reply.Json(new Dictionary<string, object> { ["items"] = (descending ? items.Reverse() : items).Skip(offset).Take(limit).ToArray() });
    }

    // [{"OBS80": "<lines joined by \n>"}, …], one object per designation found; 404 when none is.
    static Reply Observations(object[] designations, params string[] folders)
    {
        var found = designations.Cast<string>().Select(d => folders.Select(f => Path.Combine(Root, f, Fixtures.Safe(d) + ".obs80")).FirstOrDefault(File.Exists)).Where(f => f != null).ToArray();
        if (found.Length == 0) return Reply.Missing("observations of " + string.Join(", ", designations));
        return Reply.Json(found.Select(f => new Dictionary<string, object> { ["OBS80"] = string.Join("\n", File.ReadAllLines(f).Where(l => l.Trim().Length > 0)) }).ToArray());
    }

    // One line per DATA/mpc/<list>/*.obs80, computed from its observations: temporary
    // designation 1-7, score 9-11, discovery date 13-24, RA (hours) 26-33, Dec 35-42, V 44-47,
    // "Updated <Mon.> <dd.dd> UT" (last change of the file) 49-70, observations 72-74, arc (days)
    // 76-81, H 83-86 (V - 3.7: r·Δ is not known from the observations), days not seen 88-94.
    internal static Reply Confirmation(string list)
    {
        string folder = Path.Combine(Root, list);
        string[] months = { "Jan.", "Feb.", "Mar.", "Apr.", "May", "June", "July", "Aug.", "Sept.", "Oct.", "Nov.", "Dec." };
        var text = new StringBuilder();
        foreach (string file in Directory.Exists(folder) ? Directory.GetFiles(folder, "*.obs80").OrderBy(f => f, StringComparer.Ordinal) : Enumerable.Empty<string>())
        {
            var lines = File.ReadAllLines(file).Where(l => l.Length >= 80).ToArray();
            if (lines.Length == 0) continue;
            var rows = lines.Select(Fixtures.ReadObs80).OrderBy(r => r.Mjd).ToArray();
            var first = new DateTime(1858, 11, 17).AddDays(rows[0].Mjd); var last = rows[rows.Length - 1]; var updated = File.GetLastWriteTimeUtc(file);
            double v = rows.Where(r => !double.IsNaN(r.Mag)).Select(r => r.Mag).DefaultIfEmpty(21).Average();
            string designation = lines[0].Substring(5, 7).Trim();
            // The score is 100 minus the sum of the designation's character codes modulo 23, so it
            // always lies between 78 and 100 and stays the same for a designation; unlike the real
            // list, it does not depend on the observations.
            text.Append($"{designation,-7} {100 - designation.Sum(c => c) % 23,3} {first:yyyy MM} {Math.Floor((first.Day + first.TimeOfDay.TotalDays) * 10) / 10,4:00.0} {last.Ra,8:0.0000} {last.Dec,8:+00.0000;-00.0000} {v,4:0.0} ");
            text.Append($"{$"Updated {months[updated.Month - 1]} {Math.Floor((updated.Day + updated.TimeOfDay.TotalDays) * 100) / 100:00.00} UT",-22} {rows.Length,3} {last.Mjd - rows[0].Mjd,6:0.00} {v - 3.7,4:0.0} {(DateTime.UtcNow - new DateTime(1858, 11, 17)).TotalDays - last.Mjd,7:0.000}\n");
        }
        return Reply.Text(text.ToString(), Reply.Plain);
    }
}

static class Sky
{
    // Stars sorted by their HEALPix NESTED index at order 29, so a tile is one range of keys.
    static double[] ra, dec; static float[] mag; static ulong[] keys;
    const int TapLimit = 2000;
    const double D = Math.PI / 180;

    internal static void Load(string file)
    {
        var stars = Fixtures.ReadStars(file).ToArray();
        keys = stars.Select(s => Fixtures.Nested(s.Ra, s.Dec, 29)).ToArray();
        Array.Sort(keys, stars);
        ra = stars.Select(s => s.Ra).ToArray(); dec = stars.Select(s => s.Dec).ToArray(); mag = stars.Select(s => s.Mag).ToArray();
    }

    static IEnumerable<int> Cone(double ra0, double dec0, double radius, double limit)
    {
        double cos = Math.Cos(radius * D), s0 = Math.Sin(dec0 * D), c0 = Math.Cos(dec0 * D);
        return Enumerable.Range(0, ra.Length).Where(i => mag[i] < limit && s0 * Math.Sin(dec[i] * D) + c0 * Math.Cos(dec[i] * D) * Math.Cos((ra[i] - ra0) * D) >= cos);
    }

    // ADQL of the form the program sends: CIRCLE('ICRS',ra,dec,r), phot_g_mean_mag < m and an
    // optional declination band; more than TapLimit rows answer QUERY_STATUS OVERFLOW.
    internal static Reply Tap(string adql)
    {
        const string number = @"([-+]?[0-9.]+(?:[Ee][-+]?[0-9]+)?)";
        var circle = Regex.Match(adql ?? "", @"CIRCLE\('ICRS',\s*" + number + @",\s*" + number + @",\s*" + number + @"\)");
        var limit = Regex.Match(adql ?? "", @"phot_g_mean_mag\s*<\s*" + number);
        // Only this one query pattern is understood, whereas the real Gaia TAP service parses full
        // ADQL; any other query, even one the real service would accept, gets an ERROR VOTable
        // with status 400.
        if (!circle.Success || !limit.Success || !adql.Contains("FROM gaiadr3.gaia_source"))
            return Reply.Text("<?xml version=\"1.0\"?>\n<VOTABLE version=\"1.4\"><RESOURCE type=\"results\"><INFO name=\"QUERY_STATUS\" value=\"ERROR\">Unsupported query</INFO></RESOURCE></VOTABLE>\n", "application/x-votable+xml", 400);
        var low = Regex.Match(adql, @"\bdec\s*>=\s*" + number); var high = Regex.Match(adql, @"\bdec\s*(<=?)\s*" + number);
        var rows = Cone(Program.Number(circle.Groups[1].Value), Program.Number(circle.Groups[2].Value), Program.Number(circle.Groups[3].Value), Program.Number(limit.Groups[1].Value))
            .Where(i => (!low.Success || dec[i] >= Program.Number(low.Groups[1].Value)) && (!high.Success || (high.Groups[1].Value == "<=" ? dec[i] <= Program.Number(high.Groups[2].Value) : dec[i] < Program.Number(high.Groups[2].Value)))).ToArray();
        var xml = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<VOTABLE version=\"1.4\" xmlns=\"http://www.ivoa.net/xml/VOTable/v1.3\">\n<RESOURCE type=\"results\">\n<INFO name=\"QUERY_STATUS\" value=\"OK\"/>\n");
        xml.Append($"<INFO name=\"QUERY\" value=\"{SecurityElement.Escape(adql)}\"/>\n<TABLE>\n<FIELD name=\"ra\" datatype=\"double\" unit=\"deg\" ucd=\"pos.eq.ra;meta.main\"/>\n<FIELD name=\"dec\" datatype=\"double\" unit=\"deg\" ucd=\"pos.eq.dec;meta.main\"/>\n<FIELD name=\"phot_g_mean_mag\" datatype=\"float\" unit=\"mag\" ucd=\"phot.mag;em.opt\"/>\n<DATA><TABLEDATA>\n");
        // Only ra, dec and phot_g_mean_mag are returned, whatever the SELECT list of the query
        // names, and rows come in catalogue key order whatever ORDER BY the query asks for.
        foreach (int i in rows.Take(TapLimit)) xml.Append($"<TR><TD>{ra[i]:R}</TD><TD>{dec[i]:R}</TD><TD>{mag[i]:R}</TD></TR>\n");
        xml.Append("</TABLEDATA></DATA>\n</TABLE>\n").Append(rows.Length > TapLimit ? "<INFO name=\"QUERY_STATUS\" value=\"OVERFLOW\"/>\n" : "").Append("</RESOURCE>\n</VOTABLE>\n");
        return Reply.Text(xml.ToString(), "application/x-votable+xml");
    }

    // asu-tsv for -source=I/355/gaiadr3, -c=<ra> <dec>, -c.rd=<deg>, Gmag=<m.
    internal static Reply Vizier(string host, string query)
    {
        string center = Program.Parameter(query, "-c"), radius = Program.Parameter(query, "-c.rd"), limit = Program.Parameter(query, "Gmag");
        if (Program.Parameter(query, "-source") != "I/355/gaiadr3" || center == null || radius == null || limit == null || !limit.StartsWith("<"))
            return Reply.Text("#ERROR: expected -source=I/355/gaiadr3, -c, -c.rd and Gmag=<m\n", "text/tab-separated-values", 400);
        // -c is read only as two decimal-degree numbers split on spaces or '+'; sexagesimal
        // positions and object names, which the real VizieR accepts, make the number parse throw,
        // and the request is answered with 400.
        var c = center.Split(new[] { ' ', '+' }, StringSplitOptions.RemoveEmptyEntries);
        var text = new StringBuilder($"#\n#   VizieR Astronomical Server {host} (stand-in)\n#\n#RESOURCE=yCat_1355\n#Name: I/355\n#Table\tI_355_gaiadr3:\n#Name: I/355/gaiadr3\n#Title: Gaia DR3 Part 1. Main source\n");
        text.Append("#Column\tRA_ICRS\t(F15.11)\tRight ascension (ICRS) at Ep=2016.0\t[ucd=pos.eq.ra;meta.main]\n#Column\tDE_ICRS\t(F15.11)\tDeclination (ICRS) at Ep=2016.0\t[ucd=pos.eq.dec;meta.main]\n#Column\tGmag\t(F9.6)\tG-band mean magnitude\t[ucd=phot.mag;em.opt]\n");
        text.Append("RA_ICRS\tDE_ICRS\tGmag\ndeg\tdeg\tmag\n---------------\t---------------\t---------\n");
        foreach (int i in Cone(Program.Number(c[0]), Program.Number(c[1]), Program.Number(radius), Program.Number(limit.Substring(1))))
            text.Append($"{ra[i],15:000.00000000000}\t{dec[i],15:+00.00000000000;-00.00000000000}\t{mag[i],9:#0.000000}\n");
        return Reply.Text(text.ToString(), "text/tab-separated-values");
    }

    // 512 × 512 JPEG of the tile: the catalogue stars inside it, placed as the program reads a
    // tile (row from the even bits, column from the odd bits of the index at order + 9).
    static readonly Regex TilePath = new(@"^/(DSS/DSSColor|DSS/DSS2Merged|Pan-STARRS/DR1/color-i-r-g)/Norder(\d+)/Dir(\d+)/Npix(\d+)\.jpg$");
    internal static Reply Tile(string path)
    {
        var match = TilePath.Match(path);
        if (!match.Success) return null;
        string survey = match.Groups[1].Value; int order = int.Parse(match.Groups[2].Value); ulong tile = ulong.Parse(match.Groups[4].Value);
        if (order > (survey.StartsWith("Pan") ? 11 : 9) || tile >= 12UL << 2 * order || ulong.Parse(match.Groups[3].Value) != tile / 10000 * 10000) return null;
        ulong low = tile << 2 * (29 - order), high = tile + 1 << 2 * (29 - order);
        int first = 0, end = keys.Length;
        while (first < end) { int middle = (first + end) / 2; if (keys[middle] < low) first = middle + 1; else end = middle; }
        var colour = survey.Contains("Color") ? Color.FromArgb(255, 236, 200) : survey.Contains("DSS2") ? Color.White : Color.FromArgb(200, 220, 255);
        using var bitmap = new Bitmap(512, 512, PixelFormat.Format24bppRgb);
        using (var graphics = Graphics.FromImage(bitmap))
        using (var brush = new SolidBrush(colour))
        using (var font = new Font(FontFamily.GenericSansSerif, 9))
        {
            // Catalogue dots on a flat background take the place of survey imagery; the shade
            // varies only with tile % 7 and tile % 11, so neighbouring tiles can be told apart.
            graphics.Clear(Color.FromArgb(8 + (int)(tile % 7), 10, 18 + (int)(tile % 11)));
            for (int j = first; j < keys.Length && keys[j] < high; j++)
            {
                ulong pixel = keys[j] >> 2 * (20 - order);
                int x = 0, y = 0;
                for (int b = 0; b < 9; b++) { y |= (int)(pixel >> 2 * b & 1) << b; x |= (int)(pixel >> 2 * b + 1 & 1) << b; }
                float r = Math.Max(0.8f, Math.Min(8f, (16 - mag[j]) * 0.6f));
                graphics.FillEllipse(brush, x - r, y - r, 2 * r, 2 * r);
            }
            using var label = new SolidBrush(Color.FromArgb(90, 110, 140));
            graphics.DrawString($"{survey} Norder{order} Npix{tile} (stand-in)", font, label, 4, 494);
        }
        return Reply.Image(bitmap, ImageFormat.Jpeg, "image/jpeg");
    }
}

static class Maps
{
    // 256 × 256 PNG: the tile's corner coordinates (Web Mercator) and z/x/y on a light grid.
    static readonly Regex StreetPath = new(@"^/(\d+)/(\d+)/(\d+)\.png$");
    internal static Reply Street(string path)
    {
        var match = StreetPath.Match(path);
        if (!match.Success) return null;
        int z = int.Parse(match.Groups[1].Value); long x = long.Parse(match.Groups[2].Value), y = long.Parse(match.Groups[3].Value), n = 1L << Math.Min(z, 30);
        if (z > 19 || x >= n || y >= n) return null;
        // These are the coordinates of the tile's top-left corner, not of its centre: z=1, x=0,
        // y=0 gives n=2, latitude atan(sinh π) ≈ 85.0511 and longitude -180.
        double latitude = Math.Atan(Math.Sinh(Math.PI * (1 - 2.0 * y / n))) * 180 / Math.PI, longitude = x * 360.0 / n - 180;
        using var bitmap = new Bitmap(256, 256, PixelFormat.Format32bppArgb);
        using (var graphics = Graphics.FromImage(bitmap))
        using (var pen = new Pen(Color.FromArgb(200, 196, 188)))
        using (var font = new Font(FontFamily.GenericSansSerif, 10))
        {
            // A two-shade checkerboard and a 64-pixel grid take the place of rendered map content,
            // so the tile shows no streets or land.
            graphics.Clear((x + y) % 2 == 0 ? Color.FromArgb(242, 239, 233) : Color.FromArgb(236, 232, 224));
            for (int k = 0; k <= 256; k += 64) { graphics.DrawLine(pen, k, 0, k, 256); graphics.DrawLine(pen, 0, k, 256, k); }
            graphics.DrawString($"{z}/{x}/{y}\n{latitude:0.0000}, {longitude:0.0000}", font, Brushes.DimGray, 6, 6);
        }
        return Reply.Image(bitmap, ImageFormat.Png, "image/png");
    }

    // printhorizon JSON for lat/lon: elevation and a 7.5-degree horizon profile made by formula
    // from the position (A: 0 = south, ±180 = north, the same height at both).
    internal static Reply Horizon(string query)
    {
        string lat = Program.Parameter(query, "lat"), lon = Program.Parameter(query, "lon");
        if (Program.Parameter(query, "outputformat") != "json" || lat == null || lon == null) return Reply.Json(new { message = "outputformat=json, lat and lon are required", status = 400 }, 400);
        double phi = Program.Number(lat), lambda = Program.Number(lon);
        if (Math.Abs(phi) > 90 || Math.Abs(lambda) > 180) return Reply.Json(new { message = "Location out of range", status = 400 }, 400);
        double D = Math.PI / 180, elevation = Math.Round(150 + 1800 * Math.Pow(Math.Sin(phi * 2.3 * D) * Math.Cos(lambda * 1.7 * D), 2));
        var heights = Enumerable.Range(0, 48).Select(k => Math.Round(Math.Max(0, elevation / 600 + 2.5 * Math.Sin((2 * k * 7.5 + phi) * D) + 1.5 * Math.Cos((3 * k * 7.5 + lambda) * D)), 1)).ToArray();
        var profile = Enumerable.Range(0, 49).Select(k => new Dictionary<string, object> { ["A"] = -180 + 7.5 * k, ["H_hor"] = heights[k % 48] }).ToArray();
        return Reply.Json(new Dictionary<string, object>
        {
            ["inputs"] = new Dictionary<string, object> { ["location"] = new Dictionary<string, object> { ["latitude"] = phi, ["longitude"] = lambda, ["elevation"] = elevation }, ["horizon_db"] = "DEM-calculated" },
            ["outputs"] = new Dictionary<string, object> { ["horizon_profile"] = profile },
        });
    }
}
