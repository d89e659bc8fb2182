/*
 * Persists the desktop GUI session and builds SHA-256 identity strings that show whether cached
 * calculation results still match the current options and data files. DesktopSession is an
 * init-only record serialized to JSON. DesktopSessionStore wraps that JSON with its own digest,
 * writes it through AtomicSessionFile, and on load tries the main file and then a ".bak" copy.
 * ViewWorkspace joins chosen environment entries and file hashes in ordinal key order, so equal
 * inputs always give equal digests. WindowGeometry fits maximized or saved window rectangles into
 * monitor work areas and leaves room for a sidebar.
 */
using System.Drawing;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FindOrbGui;
sealed record WindowPlacement(int X, int Y, int Width, int Height);
/// <summary>
/// Each property is backed by a readonly field with a default, so any property missing from the
/// JSON keeps its empty string, empty array, "Observations" view or schema 1.
/// </summary>
sealed record DesktopSession
{
	readonly int schema = 1;
	readonly string source = "", sourceHash = "", originalSource = "";
	readonly string[] selectedKeys = [];
	readonly string activeView = "Observations";
	readonly Dictionary<string,SavedControl> controls = new();
	readonly Dictionary<string,string> layout = new(), viewSettings = new();
	readonly ObjectViewState[] objects = [];
	readonly WindowPlacement? window;
	readonly string observerZone = "";
	readonly double?elevation, latitude, longitude;
	public int Schema { get => schema; init => schema = value; }
	public string Source { get => source; init => source = value; }
	public string SourceHash { get => sourceHash; init => sourceHash = value; }
	public string OriginalSource { get => originalSource; init => originalSource = value; }
	public string[] SelectedKeys { get => selectedKeys; init => selectedKeys = value; }
	public string ActiveView { get => activeView; init => activeView = value; }
	public Dictionary<string,SavedControl> Controls { get => controls; init => controls = value; }
	public Dictionary<string,string> Layout { get => layout; init => layout = value; }
	public Dictionary<string,string> ViewSettings { get => viewSettings; init => viewSettings = value; }
	public ObjectViewState[] Objects { get => objects; init => objects = value; }
	public WindowPlacement? Window { get => window; init => window = value; }
	public string ObserverZone { get => observerZone; init => observerZone = value; }
	public double?Elevation { get => elevation; init => elevation = value; }
	public double?Latitude { get => latitude; init => latitude = value; }
	public double?Longitude { get => longitude; init => longitude = value; }
}
static class ViewWorkspace
{
	/// <summary>
	/// Missing keys contribute an empty string, so a missing key and an empty value hash alike.
	/// Only EPHEM_OPTIONS entries that are exactly 0, 1, 2 or 10 count, and they keep their order:
	/// "1,5,10" contributes "1,10".
	/// </summary>
	internal static string ElementRequest(CalculationOptions options,string fitHash)=>Digest(fitHash+"/"+options.Environment.GetValueOrDefault("GUI_ELEMENT_CENTER","")+"/"+string.Join('/',new[]{"EPHEM_START","EPHEM_STEPS","EPHEM_STEP_SIZE"}.Select(k=>options.Environment.GetValueOrDefault(k,"")))+"/"+string.Join(',',options.Environment.GetValueOrDefault("EPHEM_OPTIONS","").Split(',').Where(x=>x is "0" or "1" or "2" or "10")));
	/// <summary>
	/// An absent output file contributes "missing", so deleting a file changes the digest.
	/// </summary>
	internal static string EphemerisFiles(CalculationResult result)=>Digest(string.Join('\n',new[]{"ephemeri.txt","ephemeri.json","ephemeris-epochs.txt","horizon-points.csv"}.Select(name=>Path.Combine(result.RunDirectory,name)).Select(path=>File.Exists(path)?FitSolutionCache.Hash(path):"missing")));
	/// <summary>
	/// Produces 64 uppercase hex characters from the UTF-8 bytes.
	/// </summary>
	internal static string Digest(string text)=>Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
	/// <summary>
	/// Leaves out ephemeris, encounter and run-control keys, so only fit settings decide the model
	/// identity. Ordinal sorting makes the result independent of dictionary order.
	/// </summary>
	internal static string Model(CalculationOptions options)=>Digest(string.Join('\n',options.Environment.Where(p=>!p.Key.StartsWith("EPHEM_") && !p.Key.StartsWith("GUI_EPHEM_") && !p.Key.StartsWith("GUI_ENCOUNTER_") && p.Key != "GUI_MANAGED_WORKER" && p.Key is not("GUI_SB441_FILE" or "GUI_BC405_BINARY" or "GUI_ACTION" or "GUI_PROGRESS_FILE" or "GUI_ELEMENT_EPOCH_FILE" or "GUI_ELEMENT_TIMESCALE" or "GUI_ELEMENT_CONTINUATION" or "GUI_ELEMENT_OBSERVER" or "GUI_FIT_READ" or "GUI_FIT_SEED" or "GUI_FIT_SEED_SHA256")).OrderBy(p=>p.Key,StringComparer.Ordinal).Select(p=>p.Key+"="+ModelValue(p.Key,p.Value))));
	static string ModelValue(string key,string value)
	{
		// In SETTINGS2 the second field is masked, so "a b c" becomes "a <ephemeris magnitude> c".
		// Empty entries are dropped, so runs of spaces collapse, and a one-field value is returned
		// unchanged.
		if (key != "SETTINGS2") return value;
		string[] fields = value.Split(' ',StringSplitOptions.RemoveEmptyEntries);
		if (fields.Length > 1) fields[1] = "<ephemeris magnitude>";
		return string.Join(' ',fields);
	}
	/// <summary>
	/// Unlike Model, this takes the whole SETTINGS2 value unmasked, along with LANGUAGE and the fit
	/// hash.
	/// </summary>
	internal static string Ephemeris(CalculationOptions options,string fitHash)=>Digest(fitHash+"\n"+options.EphemerisStation+"\n"+string.Join('\n',options.Environment.Where(p=>p.Key.StartsWith("EPHEM_") || p.Key.StartsWith("GUI_EPHEM_") || p.Key=="SETTINGS2" || p.Key=="LANGUAGE").OrderBy(p=>p.Key,StringComparer.Ordinal).Select(p=>p.Key+"="+p.Value)));
	internal static string Providers(CalculationOptions options)=>ProviderIdentity(options,CancellationToken.None,false);
	/// <summary>
	/// The report flag selects AstronomyDataStatus.Fingerprint instead of FitSolutionCache.Hash.
	/// Only this variant can be cancelled.
	/// </summary>
	internal static string ProvidersWithProgress(CalculationOptions options,CancellationToken cancellation)=>ProviderIdentity(options,cancellation,true);
	static string ProviderIdentity(CalculationOptions options,CancellationToken cancellation,bool report)
	{
		// Every data-directory file counts except JPL ephemeris kernels, matched by extension
		// without regard to case. The selected JPL file and the fixed core files are then added
		// explicitly.
		IEnumerable<string> paths=Directory.EnumerateFiles(CoreService.DataDirectory).Where(p=>Path.GetExtension(p).ToLowerInvariant() is not(".430" or ".431" or ".440" or ".441" or ".bsp"))
			.Concat([options.JplFile,Path.Combine(AppContext.BaseDirectory,"findorb_core.dll"),CoreService.ResolveAstronomyData("bias.dat"),CoreService.ResolveAstronomyData("bc405.dat"),CoreService.ResolveAstronomyData("bc405sub.dat"),CoreService.ResolveAstronomyData("asteroid_ephemeris.txt")]);
		if (options.Environment.TryGetValue("GUI_SB441_FILE",out string sb441)) paths=paths.Append(sb441);
		if (options.Environment.TryGetValue("SIGMAS_FILE",out string sigmas)) paths=paths.Append(sigmas);
		// Duplicates are removed without regard to case before ordinal sorting. Cancellation is
		// checked before each file is hashed, because the Select runs lazily inside string.Join.
		return Digest(string.Join('\n',paths.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(p=>p,StringComparer.Ordinal).Select(path=>{ cancellation.ThrowIfCancellationRequested();return path+"="+(File.Exists(path)?(report?AstronomyDataStatus.Fingerprint(path,cancellation):FitSolutionCache.Hash(path)):"missing");})));
	}
}

static class DesktopSessionStore
{
	/// <summary>
	/// When set, this directory replaces the storage root for both reading and writing and skips
	/// recovery.
	/// </summary>
	internal static string TestDirectory{get;set;}
	static string OriginalRoot=>Path.Combine(AppPaths.Home,"data","workspace-session");
	static string Root=>TestDirectory??SessionStorageRecovery.KnownRoot(OriginalRoot);
	internal static string FilePath => Path.Combine(Root,"session.json");
	internal static readonly JsonSerializerOptions Json = new(){WriteIndented=true,NumberHandling=JsonNumberHandling.AllowNamedFloatingPointLiterals};
	internal static void Save(DesktopSession session)
	{
		string payload=JsonSerializer.Serialize(session,Json);
		// The payload is stored as a JSON string, so the digest covers exactly the serialized
		// text.
		string text=JsonSerializer.Serialize(new{payload,sha256=ViewWorkspace.Digest(payload)},Json);
		// The byte count is cast to long so the multiplication by three happens in long
		// arithmetic.
		string root=TestDirectory??SessionStorageRecovery.Resolve(OriginalRoot,(long)Encoding.UTF8.GetByteCount(text)*3);
		// One retry, with a freshly resolved root, happens only outside tests and only if the root
		// directory has vanished. Any other IOException propagates.
		try {AtomicSessionFile.Write(Path.Combine(root,"session.json"),text,true);}
		catch (IOException) when (TestDirectory==null && !Directory.Exists(root))
		{ root=SessionStorageRecovery.Resolve(OriginalRoot,(long)Encoding.UTF8.GetByteCount(text)*3); AtomicSessionFile.Write(Path.Combine(root,"session.json"),text,true); }
	}
	/// <summary>
	/// A digest mismatch silently moves on to the .bak file. A parse failure is logged and then the
	/// next file is tried. Returns null if no file yields a schema-1 session.
	/// </summary>
	internal static DesktopSession Load()
	{
		foreach (string file in new[]{FilePath,FilePath+".bak"}) if(File.Exists(file))
		{
			try {using var document=JsonDocument.Parse(AtomicSessionFile.Read(file));string payload=document.RootElement.GetProperty("payload").GetString();if(ViewWorkspace.Digest(payload)!=document.RootElement.GetProperty("sha256").GetString())continue;var session=JsonSerializer.Deserialize<DesktopSession>(payload,Json);if(session?.Schema==1)return session;}catch(Exception ex){AppLog.Error("SESSION-READ",ex);}
		}
		return null;
	}
}

static class WindowGeometry
{
	internal static Rectangle Maximized(Rectangle monitor,Rectangle work,int sidebar)
	{
		// Once the work area is wider than 200 pixels, the sidebar leaves at least 200 pixels for
		// the window.
		int sidebarWidth=Math.Clamp(sidebar,0,Math.Max(0,work.Width-200));
		// Returns coordinates relative to the monitor origin. Monitor (0,0,1920,1080), work
		// (0,0,1920,1040), sidebar 300 gives (300,0,1620,1040).
		return new Rectangle(work.Left-monitor.Left+sidebarWidth,work.Top-monitor.Top,work.Width-sidebarWidth,work.Height);
	}
	internal static Rectangle Restore(Rectangle saved,IReadOnlyList<Rectangle> workAreas,int sidebar=0)
	{
		// With no work areas, the saved rectangle is returned unchanged.
		if(workAreas.Count==0) return saved;
		// Picks the area with the largest overlap. Ties, including no overlap at all, go to the
		// area whose top-left corner is nearest by Manhattan distance.
		var area=workAreas.OrderByDescending(w=>{ var overlap=Rectangle.Intersect(w,saved); return (long)Math.Max(0,overlap.Width)*Math.Max(0,overlap.Height); }).ThenBy(w=>Math.Abs((long)w.Left-saved.Left)+Math.Abs((long)w.Top-saved.Top)).First();
		int sidebarWidth=Math.Clamp(sidebar,0,Math.Max(0,area.Width-200));
		// Each size is clamped between a minimum (200 wide, 150 high, or less if the area is
		// smaller) and the available space.
		int width=Math.Clamp(saved.Width,Math.Min(200,area.Width-sidebarWidth),area.Width-sidebarWidth),height=Math.Clamp(saved.Height,Math.Min(150,area.Height),area.Height);
		// Position is clamped so the window lies wholly inside the area, to the right of the
		// sidebar. Area (0,0,1920,1080) with saved (2500,100,800,600) gives (1120,100,800,600).
		return new Rectangle(Math.Clamp(saved.X,area.Left+sidebarWidth,area.Right-width),Math.Clamp(saved.Y,area.Top,area.Bottom-height),width,height);
	}
}
