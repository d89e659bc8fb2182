/*
 * Builds and reuses cached orbital element tables stored in run directories. MergeNewRuns folds
 * two worker outputs into the first directory, rejecting mismatched headers, conflicting rows or
 * an incomplete epoch set, then merges their binary continuation state through the native library.
 * Key digests the fit, provider, scale, observer and center into a cache key. FindCompatible and
 * ValidDirectory locate a run whose manifest key and file hashes match, Missing lists requested
 * epochs that run lacks, and Complete merges its prior rows into a new run and records the
 * manifest.
 */
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace FindOrbGui;

/// <summary>Exact-interval elements orbit series shared through the managed result cache.</summary>
internal static class ElementPropagationCache
{
 /// <summary>
 /// A return of 0 means success; any other value is treated as incompatible continuation states.
 /// </summary>
 [DllImport("findorb_core.dll", EntryPoint="findorb_merge_element_continuations", CallingConvention=CallingConvention.Cdecl,CharSet=CharSet.Ansi)]
 static extern int MergeContinuations(string? a,string? b,string output);
 internal static readonly string[] Tables={"element-series.csv","element-position-uncertainty.csv",
  "element-position-covariance.csv","element-extra.csv","element-distances.csv",
  "orbit-states.csv","element-dynamics.csv","element-state-covariance.csv","element-covariance.csv"};
 /// <summary>
 /// Every name here must appear in the manifest with a matching hash for a run to count as valid.
 /// </summary>
 static readonly string[] Files=[..Tables,"element-continuation.bin","element-photometry.txt","element-covariance-status.json"];
 internal const string SeriesVersion="elements-v8/";
 internal static void MergeNewRuns(string first,string second,IReadOnlyCollection<double> expected,bool epochsAreTt){
  foreach(string name in Tables){
   string[] a=File.ReadAllLines(Path.Combine(first,name)),b=File.ReadAllLines(Path.Combine(second,name));
   if(a.Length==0||b.Length==0||a[0]!=b[0])throw new InvalidDataException("Elements workers returned different table headers.");
   SortedDictionary<double,string> rows=[];
   // For orbit-states.csv with TT epochs, the epoch is read from column 1; every other case uses
   // column 0.
   int epochIndex=name=="orbit-states.csv"&&epochsAreTt?1:0;
   foreach(string line in a.Skip(1).Concat(b.Skip(1))){
    if(line.Length==0)continue;
    double epoch=double.Parse(line.Split(',')[epochIndex],CultureInfo.InvariantCulture);
    // An epoch returned by both workers is kept once if the two lines are identical text;
    // differing lines at that epoch abort the merge.
    if(!rows.TryAdd(epoch,line)&&rows[epoch]!=line)throw new InvalidDataException("Elements workers disagree at an overlapping epoch.");
   }
   // Set equality rejects extra epochs as well as missing ones.
   if(!rows.Keys.ToHashSet().SetEquals(expected))throw new InvalidDataException("Elements workers did not return the complete requested epoch set.");
   File.WriteAllLines(Path.Combine(first,name),[a[0],..rows.Values]);
  }
  string merged=Path.Combine(first,"element-continuation-merged.bin");
  if(MergeContinuations(Path.Combine(first,"element-continuation.bin"),Path.Combine(second,"element-continuation.bin"),merged)!=0)
   throw new InvalidDataException("Elements workers returned incompatible numerical continuation states.");
  // Overwrites the first worker's continuation file with the merged one.
  File.Move(merged,Path.Combine(first,"element-continuation.bin"),true);
 }
 internal static string Key(ObjectViewState state,string scale,string observer,string center)
  =>ViewWorkspace.Digest("element-continuation-v5/"+state.FitHash+"/"+state.ProviderStamp+"/"+scale+"/"+observer+"/"+center);
 sealed record Manifest(string Key,Dictionary<string,string> Hashes);
 internal static string? ValidDirectory(string series,string key)
 {
  if(series.Length==0)return null;
  // The series argument is a table file path, so its parent folder is the run folder holding the
  // manifest.
  string run=Path.GetDirectoryName(series)!,metadata=Path.Combine(run,"element-cache.json");
  try{
   if(!File.Exists(metadata))return null;
   Manifest? manifest=JsonSerializer.Deserialize<Manifest>(File.ReadAllText(metadata));
   // A missing hash entry, a missing file or a hash mismatch for any file in Files rejects the
   // run.
   return manifest?.Key==key&&Files.All(name=>manifest.Hashes.TryGetValue(name,out string? hash)&&File.Exists(Path.Combine(run,name))&&FitSolutionCache.Hash(Path.Combine(run,name))==hash)?run:null;
  }catch(Exception ex)when(ex is IOException||ex is UnauthorizedAccessException||ex is JsonException){AppLog.Error("ELEMENT-CACHE chat=my_find_orbit",ex);return null;}
 }
 internal static string? FindCompatible(string key)
 {
  // Run folders are named yyyyMMdd-HHmmss-fff-xxxxxx, so descending names walk the newest run first.
  string runs=Path.Combine(AppPaths.Home,"work","runs");
  if(!Directory.Exists(runs))return null;
  // Each run is checked through the path of its first table, and the first run that passes is
  // returned.
  return Directory.EnumerateDirectories(runs).OrderByDescending(run=>Path.GetFileName(run),StringComparer.Ordinal).Select(run=>ValidDirectory(Path.Combine(run,Tables[0]),key)).FirstOrDefault(run=>run!=null);
 }
 internal static double[] Missing(string? directory,IEnumerable<double> epochs)
 {
  // With no directory, nothing is cached and every requested epoch is reported missing; only
  // column 0 of the first table is read.
  HashSet<double> existing=directory==null?new HashSet<double>():File.ReadLines(Path.Combine(directory,Tables[0])).Skip(1).Select(line=>double.Parse(line.Split(',')[0],CultureInfo.InvariantCulture)).ToHashSet();
  return epochs.Where(epoch=>!existing.Contains(epoch)).ToArray();
 }
 internal static void Complete(string? previous,string run,string key)
 {
  if(previous!=null)foreach(string name in Tables){
   string[] rows=File.ReadAllLines(Path.Combine(run,name));SortedDictionary<double,string> ordered=[];
   // Rows from the new run come after prior rows, so at a shared epoch the new row replaces the
   // prior one; the header is taken from the new run.
   foreach(string row in File.ReadLines(Path.Combine(previous,name)).Skip(1).Concat(rows.Skip(1))){
    if(row.Length==0)continue; ordered[double.Parse(row.Split(',')[0],CultureInfo.InvariantCulture)]=row;
   } File.WriteAllLines(Path.Combine(run,name),[rows[0],..ordered.Values]);
  }
  // Finalize only after prior/new epoch merge and continuation state exist.
  File.WriteAllText(Path.Combine(run,"element-cache.json"),JsonSerializer.Serialize(new Manifest(key,Files.ToDictionary(n=>n,n=>FitSolutionCache.Hash(Path.Combine(run,n))))));
 }
}
