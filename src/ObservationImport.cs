/*
 * Turns pasted text or an existing file into a new .obs snapshot under work/imports through the
 * native import export, and returns its path or null. PrepareText first saves the text to its own
 * file, without a byte-order mark, and passes that file to Prepare. Prepare loads the native
 * library on each call, turns negative status codes into IOException messages, and frees the
 * library in the finally block even when something throws.
 */
using System.Runtime.InteropServices;
namespace FindOrbGui;
internal static class ObservationImport {
[UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
private delegate int ImportDelegate(string input, string output);
internal static string? PrepareText(string text) {
if (string.IsNullOrWhiteSpace(text)) return null;
var imports = Path.Combine(AppPaths.Home, "work", "imports");
Directory.CreateDirectory(imports);
var source = Path.Combine(imports, "clipboard-" + Guid.NewGuid().ToString("N") + ".txt");
File.WriteAllText(source, text, new System.Text.UTF8Encoding(false));
return Prepare(source);}
public static string? Prepare(string input) {
var imports=Path.Combine(AppPaths.Home,"work","imports");
Directory.CreateDirectory(imports);
// The millisecond timestamp plus a GUID keeps two imports run close together from sharing a name.
var output=Path.Combine(imports,$"{DateTime.Now:yyyyMMdd-HHmmss-fff}-{Guid.NewGuid():N}.obs");
var library=NativeLibrary.Load(Path.Combine(AppContext.BaseDirectory,"findorb_core.dll"));
try {var import=Marshal.GetDelegateForFunctionPointer<ImportDelegate>(NativeLibrary.GetExport(library,"findorb_import_observations"));
var status=import(input,output);

if(status<0)throw new IOException(status switch{-1=>"Observation input could not be opened.",-2=>"Observation output could not be created. Check disk space and permissions.",-4=>"Not enough memory to read this observation line. Close other applications and retry.",-5=>"The observation count exceeds the supported integer range.",_=>"Observation file could not be completely read or written. Check the input, disk space and permissions."});
// A zero count, or an output with no 80-character measurement line, gives null instead of a path.
if(status==0||!File.ReadLines(output,System.Text.Encoding.ASCII).Any(ObservationObjects.IsMeasurement))return null;
AppLog.Write("IMPORT", $"source={input}; accepted={status}; snapshot={output}");
return output;} finally {NativeLibrary.Free(library);}}}
