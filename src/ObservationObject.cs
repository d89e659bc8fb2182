/*
 * Groups a snapshot's 80-character records into per-object entries, names them through a native
 * designation unpacker, and tracks the selected objects by key. Read builds the instance. Select
 * must run before Snapshot or Restore, because it sets the selected keys and the designation
 * written onto every kept record. Snapshot writes a filtered copy with directives and remembers
 * the excluded records. Restore uses them to map each calculated row back to its exact source
 * line.
 */
using System.Runtime.InteropServices;
using System.Text;
namespace FindOrbGui;
/// <summary>
/// Key is the grouping key, Packed is the first 12 columns of the object's first measurement, and
/// Count is its number of measurements.
/// </summary>
internal sealed class ObservationObject {
public ObservationObject(string key, string packed, string name, int count) {Key=key;Packed=packed;Name=name;Count=count;}
public string Key{get;}
public string Packed{get;}
public string Name{get;set;}
public int Count{get;}
public override string ToString()=>$"{Name} ({Count})";}
internal sealed class ObservationObjects {private readonly string[] lines;
public IReadOnlyList<ObservationObject>Objects{get;}
public string SourcePath{get;private set;}="";
private HashSet<string>selected=new();
public int SelectedCount=>selected.Count;
public IReadOnlyList<ObservationObject>SelectedObjects=>Objects.Where(item=>selected.Contains(item.Key)).ToArray();
public string SelectedNames=>string.Join(" + ",Objects.Where(item=>selected.Contains(item.Key)).Select(item=>item.Name));
public IReadOnlyList<string>SelectedMeasurements=>lines.Where(line=>IsMeasurement(line)&&selected.Contains(Key(line))).ToArray();
public string Append(string snapshot){
var imports=Path.Combine(AppPaths.Home,"work","imports");
Directory.CreateDirectory(imports);
var output=Path.Combine(imports,"pasted-"+Guid.NewGuid().ToString("N")+".obs");
File.WriteAllLines(output,lines.Concat(File.ReadAllLines(snapshot,Encoding.ASCII)),Encoding.ASCII);
return output;}
private string canonical="";
private HashSet<string>excluded=new();
private ObservationObjects(string[] source,IReadOnlyList<ObservationObject>objects){lines=source;Objects=objects;}
[UnmanagedFunctionPointer(CallingConvention.Cdecl,CharSet=CharSet.Ansi)]
private delegate int Unpack(string packed,StringBuilder name,int capacity);
/// <summary>
/// Uses the first five columns when they hold anything, otherwise the trimmed columns 6 to 12.
/// Callers pass only 80-character records.
/// </summary>
internal static string Key(string line){var number=line[..5];return string.IsNullOrWhiteSpace(number)?line[5..12].Trim():number.Trim();}
internal static bool IsCompanion(string line)=>line.Length==80&&line[14]is'r'or's'or'v';
internal static bool IsMeasurement(string line)=>line.Length==80&&!IsCompanion(line);
/// <summary>
/// Upper-casing column 15 lets a companion marked 'r', 's' or 'v' match the measurement marked 'R',
/// 'S' or 'V' that has the same columns 1–12, 16–31 and 78–80.
/// </summary>
private static string PairKey(string line)=>line[..12]+char.ToUpperInvariant(line[14])+line[15..31]+line[77..80];
public static ObservationObjects Read(string snapshot){var lines=File.ReadAllLines(snapshot,Encoding.ASCII);
var groups=lines.Where(IsMeasurement).GroupBy(Key).ToArray();
var library=NativeLibrary.Load(Path.Combine(AppContext.BaseDirectory,"findorb_core.dll"));
try{var unpack=Marshal.GetDelegateForFunctionPointer<Unpack>(NativeLibrary.GetExport(library,"findorb_unpack_designation"));
return new ObservationObjects(lines,groups.Select(group=>{var packed=group.First()[..12];var name=new StringBuilder(256);
var display=unpack(packed,name,name.Capacity)==0?name.ToString().Trim():group.Key;
return new ObservationObject(group.Key,packed,display.Length==0?group.Key:display,group.Count());}).ToArray()){SourcePath=snapshot};}
finally{NativeLibrary.Free(library);}}
/// <summary>
/// The designation comes from the first selected object in list order, not from the first index
/// given. An empty selection makes First throw.
/// </summary>
public void Select(IEnumerable<int> indexes){selected=indexes.Select(index=>Objects[index].Key).ToHashSet(StringComparer.Ordinal);
canonical=Objects.First(item=>selected.Contains(item.Key)).Packed;}
public string Snapshot(IReadOnlyCollection<string> omitted,IReadOnlyDictionary<string,double> sigmas){
excluded = omitted.ToHashSet(StringComparer.Ordinal);
var root = Path.Combine(AppPaths.Home, "work", "object-selection");
Directory.CreateDirectory(root);
var output = Path.Combine(root, Guid.NewGuid().ToString("N") + ".obs");
using var writer = new StreamWriter(output, false, Encoding.ASCII);
// Only the first measurement for each pair key is kept. A companion is looked up through it, so a
// sigma or exclusion set on a measurement also wraps its companion.
var measurementsByPair = lines.Where(IsMeasurement).GroupBy(PairKey).ToDictionary(g => g.Key, g => g.First());
foreach (var line in lines) {
if (line.Length != 80) { writer.WriteLine(line); continue; }
if (!selected.Contains(Key(line))) continue;
var original = IsCompanion(line) && measurementsByPair.TryGetValue(PairKey(line), out var measurement) ? measurement : line;
if (sigmas.TryGetValue(original, out var sigma))
writer.WriteLine("#Posn sigma " + sigma.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
if (excluded.Contains(original)) writer.WriteLine("#suppress_obs");
// Columns 1–12 are replaced by the chosen designation, so all selected objects are written as a
// single object.
writer.WriteLine(canonical + line[12..]);
if (excluded.Contains(original)) writer.WriteLine("#include_obs");
if (sigmas.ContainsKey(original)) writer.WriteLine("#override_sigma");}
AppLog.Write("OBJECT-SELECTION", $"objects={SelectedCount}; names={SelectedNames}; input={output}");
return output;}
/// <summary>
/// A COD line starts a new block, and OBS, MEA, TEL and CON lines join it until the next COD. A
/// selected measurement whose station columns equal that code copies the block into a set for the
/// code, so repeated lines are kept once.
/// </summary>
internal IReadOnlyDictionary<string,string[]> SelectedStationMetadata() {
var selectedCodes=new Dictionary<string,HashSet<string>>(StringComparer.OrdinalIgnoreCase);
string? currentCode=null;
var block=new List<string>();
foreach(var line in lines) {
if(line.StartsWith("COD ",StringComparison.Ordinal)) {
currentCode=line[4..].Trim().Split(' ')[0];block.Clear();continue;}
if(line.Length!=80) {
if(line.Length>4&&(line[..4] is "OBS "or"MEA "or"TEL "or"CON ")) block.Add(line);continue;}
if(!IsMeasurement(line)||!selected.Contains(Key(line)))continue;
var code=line[77..80].Trim();
if(code.Length==0||currentCode==null||!code.Equals(currentCode,StringComparison.OrdinalIgnoreCase))continue;
if(!selectedCodes.TryGetValue(code,out var stationLines)) selectedCodes[code]=stationLines=new(StringComparer.Ordinal);
foreach(var metadataLine in block) stationLines.Add(metadataLine);}
return selectedCodes.ToDictionary(pair=>pair.Key,pair=>pair.Value.ToArray(),StringComparer.OrdinalIgnoreCase);}
/// <summary>
/// Drops columns 1–12, which Snapshot rewrote, and blanks column 65. A calculated row then matches
/// its source whatever those columns hold.
/// </summary>
private static string Signature(string raw)=>new(raw[12..].ToCharArray().Select((c,i)=>i==52?' ':c).ToArray());
public CalculationResult Restore(CalculationResult result){
var originals=lines.Where(line=>IsMeasurement(line) && selected.Contains(Key(line))).GroupBy(Signature).ToDictionary(group=>group.Key,group=>group.ToList());
var rows=result.Rows.Select(row=>{
    if(row.Obs80.Length!=80||!originals.TryGetValue(Signature(row.Obs80),out var matches)||matches.Count==0)throw new InvalidDataException("Calculated observation could not be matched to its original source record.");
    // Prefers a source record whose exclusion state agrees with the row, then removes it so each
    // duplicate is used once. With two identical records, one excluded, the excluded row gets the
    // excluded record and the included row gets the other.
    int index=matches.FindIndex(raw=>excluded.Contains(raw)==!row.Included);
    if(index<0)index=0;
    var exact=matches[index];matches.RemoveAt(index);
    return row with{Obs80=exact};}).ToArray();
// Leftover records mean the result had fewer rows than there are selected measurements.
if(originals.Values.Any(group=>group.Count!=0))throw new InvalidDataException("The core did not retain every selected observation.");
return result with{Rows=rows,ObjectName=SelectedCount>1?$"Combined ({SelectedCount}): {SelectedNames}":result.ObjectName};}}
