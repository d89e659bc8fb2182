/*
 * Keeps a per-process session log and JSON crash reports under the home folder resolved by
 * AppPaths. Start must run first: it creates the log file and records process, argument and screen
 * details, and Write does nothing while no path is set. Log writes and notice claims share one
 * lock, so lines from different threads do not interleave. RecordCrash adds a UI-state snapshot
 * from ContextProvider, and ClaimCrashNotice lets each distinct error claim a notice once per day
 * through a marker file. AppPaths picks the home from an environment variable, a source checkout
 * above the executable, or local application data.
 */
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace FindOrbGui;

// Session log and crash reports, written under the workbench's home directory.
internal static class AppLog {
	private static readonly object Gate = new();
	private static readonly string Root = System.IO.Path.Combine(AppPaths.Home, "logs", "gui");
	/// <summary>
	/// Empty until Start runs; while empty, Write returns without writing.
	/// </summary>
	public static string Path { get; private set; } = "";
	public static Exception? LastWriteFailure { get; private set; }
	public static Func<string>? ContextProvider { get; set; }
	public static void Start(string[] arguments) {
		lock (Gate) {
			Directory.CreateDirectory(Root);
			// Timestamp and process id give each running instance its own file.
			Path = System.IO.Path.Combine(Root, $"findorb-{DateTime.Now:yyyyMMdd-HHmmss}-pid{Environment.ProcessId}.log");
			File.WriteAllText(Path, "OrbitWorkbench session log" + Environment.NewLine, new UTF8Encoding(false));
		}
		Write("START", $"Version={Assembly.GetExecutingAssembly().GetName().Version}; PID={Environment.ProcessId}; OS={Environment.OSVersion}; CLR={Environment.Version}");
		Write("START", "Executable=" + Environment.ProcessPath + "; WorkingDirectory=" + Environment.CurrentDirectory);
		Write("START", "Arguments=" + string.Join(" | ", arguments));
		foreach (Screen display in Screen.AllScreens)
			Write("SCREEN", $"{display.DeviceName}: bounds={display.Bounds}; working={display.WorkingArea}; primary={display.Primary}");
	}
	public static void Write(string category, string message) {
		lock (Gate) {
			if (Path.Length == 0)
				return;
			string line = $"[{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz}] [{category}] {message}";
			try {
				File.AppendAllText(Path, line + Environment.NewLine, System.Text.Encoding.UTF8);
				// Reflects only the latest attempt: a later successful write clears an earlier
				// failure.
				LastWriteFailure = null;
			} catch (Exception error) when (error is IOException or UnauthorizedAccessException) {
				// Logging is diagnostic and must not create a recursive crash handler.
				LastWriteFailure = error;
				Trace.WriteLine("chat=my_find_orbit: The session log could not be written: " + error.GetType().Name);
			}
		}
	}
	public static void Error(string category, Exception error) => Write(category, error.ToString());
	internal static bool ClaimCrashNotice(Exception error, DateOnly day, string? directory = null) {
		directory ??= Root;
		// Type, message and stack trace together decide which crashes count as the same one for
		// the daily notice.
		string identity = error.GetType().FullName + "|" + error.Message + "|" + error.StackTrace;
		string fingerprint = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(identity)));
		lock (Gate) {
			Directory.CreateDirectory(directory);
			string claim = System.IO.Path.Combine(directory, "notice-" + fingerprint + ".txt");
			string today = day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
			// Returns true at most once per fingerprint per day; a marker holding another date is
			// overwritten and the notice is claimed again.
			if (File.Exists(claim) && File.ReadAllText(claim) == today)
				return false;
			File.WriteAllText(claim, today, new UTF8Encoding(false));
			return true;
		}
	}
	public static string RecordCrash(string category, object? error) {
		string context = "Unavailable";
		// A failing provider is turned into text so that capturing context cannot stop the crash
		// from being recorded.
		try { context = ContextProvider?.Invoke() ?? context; }
		catch (Exception captureError) { context = "State capture failed: " + captureError.Message; }
		Write(category, $"chat=my_find_orbit; {error}{Environment.NewLine}UI state: {context}");
		string path = System.IO.Path.Combine(Root, $"crash-{DateTime.Now:yyyyMMdd-HHmmss-fff}-pid{Environment.ProcessId}.json");
		try {
			File.WriteAllText(path, JsonSerializer.Serialize(new {
				Time = DateTimeOffset.Now,
				Thread = "my_find_orbit",
				Category = category,
				Error = error.ToString(),
				UiState = context,
				Log = Path,
				Version = Assembly.GetExecutingAssembly().GetName().Version?.ToString()
			}, new JsonSerializerOptions { WriteIndented = true }), new UTF8Encoding(false));
			return path;
		} catch (Exception reportError) {
			Write("CRASH-REPORT", "chat=my_find_orbit; " + reportError.Message);
			// When the JSON report cannot be written, the session log path is returned in its
			// place.
			return Path;
		}
	}
}

internal static class AppPaths {
	// Website is copied beside the published executable; during development it falls back to the shared installation's website directory.
	public static string Website => Directory.Exists(Path.Combine(AppContext.BaseDirectory, "website"))
		? Path.Combine(AppContext.BaseDirectory, "website")
		: Path.Combine(Home, "website");
	/// <summary>
	/// Resolved once, on first use of AppPaths; AppLog's log folder is built from it.
	/// </summary>
	public static string Home { get; } = ResolveHome();

	private static string ResolveHome() {
		string? explicitHome = Environment.GetEnvironmentVariable("ORBITWORKBENCH_HOME");
		if (!string.IsNullOrWhiteSpace(explicitHome))
			return Path.GetFullPath(explicitHome);
		// Walks up from the executable's folder; the first ancestor holding both the marker file
		// and the source folder wins.
		for (DirectoryInfo? candidate = new(AppContext.BaseDirectory); candidate != null; candidate = candidate.Parent) {
			if (File.Exists(Path.Combine(candidate.FullName, "versionen.txt")) && Directory.Exists(Path.Combine(candidate.FullName, "src", "FindOrbGui")))
				return candidate.FullName;
		}
		// Fallback is a fixed folder under the user's local application data.
		return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SolvoLix", "OrbitWorkbench");
	}
}
