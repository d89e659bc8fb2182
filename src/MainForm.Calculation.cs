/*
 * Runs an orbit calculation for the current input and shows its results in the form.
 * RecalculateCore snapshots the object document with the shared `excluded` set and
 * `sigmaOverrides`, refreshes station data, and builds options. Where it can, it seeds the fit
 * from the previous fit.bin. It then calls the core service, or CalculationOverride when that is
 * set, and keeps the result only if the object revision has not changed in the meantime.
 * DisplayResult and LoadStationNotes fill the observation, element, ephemeris, sky and station
 * views from the run directory. The toggle and filter methods edit `excluded` and
 * `sigmaOverrides`; only the next Recalculate refits with those edits.
 */
using System.Media;
using System.Diagnostics;
using System.Globalization;
using System.Drawing;
using System.Windows.Forms;
using System.Collections.Concurrent;
using System.Text.Json;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Linq;
namespace FindOrbGui;
sealed partial class MainForm:Form{
 /// <summary>
 /// When UpdatePolicy blocks, the method only explains why. A pending import makes it do nothing. A
 /// call made while a run is busy becomes a stop request, so two calculations never run side by
 /// side.
 /// </summary>
 async Task RecalculateCore(int extraFullSteps=0,bool withEphemeris=false,string action=""){
  if(UpdatePolicy.Blocked){UpdatePolicy.Explain(this);return;}
  if(importPending) return;
  if(isBusy){RequestStop();return;}
  // The captured revision is compared after the await, so a result for an object that changed
  // during the run is dropped.
  if(currentFile==null)return;latestFailure="";isBusy=true;var revision=objectRevision;cancelRequested=false;
  // The handler reads `acceptProgress` each time a message arrives. The finally block sets it to
  // false before unsubscribing, so any late message is passed on as not accepted.
  using var routeScope=CalculationProgress.Begin(out var route);using var operation=status.Work($"Calculating… core capacity {CalculationWorkers.MaximumWorkers}/{Environment.ProcessorCount} workers");var acceptProgress=true;Action<CalculationProgressMessage> onProgress=message=>HandleBusyCalculationProgress(route,acceptProgress,message);;CalculationProgress.Changed+=onProgress;try{
   // The snapshot folds the current exclusions and sigma overrides into the input the core will
   // read.
   if(objectDocument!=null)currentFile=objectDocument.Snapshot(excluded,sigmaOverrides);
   status.Text="Checking station data…";await StationDataManager.RefreshIfDueAsync(currentFile);
   status.Text=withEphemeris ? "Determining orbit, then generating ephemerides…" : "Determining orbit…";
   var options=Options(extraFullSteps,withEphemeris,action);
   options=await PrepareCalculationDataAsync(options);
   var provider=await Task.Run(()=>ViewWorkspace.ProvidersWithProgress(options,CancellationToken.None));
   ObjectViewState previous=null;
   // Reuse needs all of these: extra full steps with no named action, an existing fit with the
   // same model and provider stamp, no GUI_CONSTRAINTS, and GUI_FORCE_MODEL empty or "0". Because
   // of short-circuiting, `previous` stays null when extraFullSteps is 0.
   bool reuse=extraFullSteps>0&&action.Length==0&&(previous=ActiveObject)?.Fit!=null&&previous.FitModel==ViewWorkspace.Model(options)&&previous.ProviderStamp==provider&&string.IsNullOrWhiteSpace(options.Environment.GetValueOrDefault("GUI_CONSTRAINTS"))&&options.Environment.GetValueOrDefault("GUI_FORCE_MODEL","0") is ""or"0";
   // The prior fit.bin seeds the run only if it still exists and its hash matches the stored
   // FitHash. The environment is copied into a new dictionary, so the options built earlier are
   // left unchanged.
   if(reuse){var priorFit=Path.Combine(previous.Fit.RunDirectory,"fit.bin");if(File.Exists(priorFit)&&FitSolutionCache.Hash(priorFit)==previous.FitHash)options=options with{Environment=new Dictionary<string,string>(options.Environment.ToDictionary(p => p.Key, p => p.Value)){["GUI_FIT_SEED"]=priorFit,["GUI_FIT_SEED_SHA256"]=previous.FitHash}};}
   AppLog.Write("CALC-START",$"Input={currentFile}; action={action}; ephemeris={withEphemeris}; extraSteps={extraFullSteps}; settings={string.Join("; ",options.Environment.Select(pair=>pair.Key+"="+pair.Value))}");
   var calculated=CalculationOverride==null ? await CoreService.CalculateAsync(currentFile,options) : await CalculationOverride(currentFile,options);
   // The return still passes through finally, so the busy flag and progress handler are released
   // even for a discarded result.
   if(revision!=objectRevision||IsDisposed)return;
   currentResult=objectDocument==null?calculated:objectDocument.Restore(calculated);
   if(ActiveObject is({} activeFit))StoreFit(activeFit,currentResult,options,provider);
   // With exactly one selected object, that object takes the name the core reported.
   if(objectDocument?.SelectedCount==1&&objectWindow!=null){objectDocument.SelectedObjects[0].Name=currentResult.ObjectName;objectWindow.RefreshNames();}
   var presentation=Stopwatch.StartNew();
   var selectedView=SelectedView;
   // DisplayResult switches views itself, so the Elements or Ephemeris view chosen before the run
   // is restored afterwards.
   changingWorkspaceView=true;try{DisplayResult(currentResult,withEphemeris);}finally{changingWorkspaceView=false;}
   if(selectedView=="Elements")ShowElementsPlot();else if(selectedView=="Ephemeris")ShowEphemerisView();
   RecordActiveObject();
   QueueSessionSave();
   if(action=="gauss")status.Text+=" · Gauss initial orbit; refine with Full step";
   AppLog.Write("PERF",$"presentation_ms={presentation.Elapsed.TotalMilliseconds:F1}; stations_visible={showingStations}; map_loaded_on_demand=true");
   AppLog.Write("CALC-DONE",$"Run={currentResult.RunDirectory}; rows={currentResult.Rows.Count}; used={currentResult.Used}; rms={currentResult.Rms:R}");
  }catch(Exception exception){AppLog.Error("CALC-ERROR",exception);if(cancelRequested || exception is OperationCanceledException){status.Text="Calculation stopped.";return;}var notice=UserFailures.Record(exception,"Orbit calculation","Previous results are retained; this calculation did not complete.");status.Text=notice.Inline;Notice(notice.Detail,MessageBoxIcon.Error);}
  finally{acceptProgress=false;CalculationProgress.Changed-=onProgress;isBusy=false;if(!IsDisposed)UpdateWorkspaceStatus();}
 }
 /// <summary>
 /// Builds an aligned text table from ephemeri.json. Its columns are the union of property names
 /// across all entries, in first-seen order. Each width is the longest of the name and all cell
 /// texts, and a missing property becomes a blank cell. Example: field "ra" with values "12.5" and
 /// "3.25" gets width 4. A missing file, zero entries or any parse error returns `fallback`.
 /// </summary>
 static string FormatMachineEphemeris(string runDirectory,string fallback){var path=Path.Combine(runDirectory,"ephemeri.json");if(!File.Exists(path))return fallback;try{using var document=JsonDocument.Parse(File.ReadAllText(path));var ephemeris=document.RootElement.GetProperty("ephemeris");var entries=ephemeris.GetProperty("entries").EnumerateObject().Select(entry=>entry.Value).ToArray();if(entries.Length==0)return fallback;
  var fields=entries.SelectMany(entry=>entry.EnumerateObject().Select(field=>field.Name)).Distinct().ToArray();
  var widths=fields.Select(name=>new[]{name.Length}.Concat(entries.Select(entry=>(entry.TryGetProperty(name,out var value)?value.ToString():"").Length)).Max()).ToArray();
  var output=new System.Text.StringBuilder();output.Append("# ").Append(ephemeris.TryGetProperty("obscode",out var code)? code.GetString():"").Append(" · ").AppendLine(ephemeris.TryGetProperty("packed",out var packed)? packed.GetString():"");
  // Each cell is right-padded to its column width and joined with single spaces; the last column
  // is padded too.
  string Row(IEnumerable<string> cells)=>string.Join(' ',cells.Select((cell,index)=>cell+new string(' ',widths[index]-cell.Length)));
  output.AppendLine(Row(fields));output.AppendLine(Row(widths.Select(width=>new string('─',width))));
  foreach(var entry in entries){output.AppendLine(Row(fields.Select(name=>entry.TryGetProperty(name,out var value)?value.ToString():"")));}
  return output.ToString();
 }catch(Exception exception){AppLog.Error("EPHEMERIS-FORMAT",exception);return fallback;}}
 /// <summary>
 /// Rows the core reports as not included are added to `excluded`, so the next snapshot keeps them
 /// out. Nothing is removed from `excluded` here.
 /// </summary>
 void DisplayResult(CalculationResult result,bool withEphemeris){
  rows.Clear();rows.AddRange(result.Rows);foreach(var row in rows.Where(row=>!row.Included))excluded.Add(row.Obs80);RenderLines();objectLabel.Text=result.ObjectName;Explain(objectLabel,objectDocument?.SelectedNames ?? result.ObjectName);ShowElementView();elementsView.Clear();
  var residualPath=Path.Combine(result.RunDirectory,"residual.txt");
  var residualText=File.Exists(residualPath)?File.ReadAllText(residualPath) : "";
  LoadStationNotes(residualText);
  var ephemerisPath=Path.Combine(result.RunDirectory,"ephemeri.txt");ephemerisText.Text=File.Exists(ephemerisPath)?File.ReadAllText(ephemerisPath) : "";
  // With flag 17 checked, the machine table replaces the plain text. If the table can't be built,
  // the plain text already loaded stays.
  if(withEphemeris&&ephemFlags[17].Checked)ephemerisText.Text=FormatMachineEphemeris(result.RunDirectory,ephemerisText.Text);
  // The observer label takes the first line of ephemeri.txt with leading '#' removed, or an empty
  // string when the file is absent.
  skyView.Clear();var header=(File.Exists(ephemerisPath)?File.ReadLines(ephemerisPath).FirstOrDefault() : null) ?? "";
  skyView.SetObserver(ephemLocationType.SelectedIndex==1 ? $"Observer: {ephemLatitude.Text}° latitude, {ephemLongitude.Text}° longitude · PVGIS {pvgisElevation:0} m" : "Observer: "+header.TrimStart('#').Trim());
  // The sky track is read only for ephemeris runs. A read failure is logged and leaves an empty
  // track, which disables both chart buttons.
  try{skyTrack=withEphemeris ? SkyView.ReadTrack(result.RunDirectory) : [];}catch(Exception exception){skyTrack=[];AppLog.Error("SKY-TRACK",exception);}
  if(starChartButton!=null)starChartButton.Enabled=skyTrack.Length!=0;if(realSkyButton!=null)realSkyButton.Enabled=skyTrack.Length!=0;
  scatterView.SetData(rows,stationColors,colorsEnabled);
  status.Text=$"{result.Rows.Count} observations · {result.Used} used · RMS {ResidualLineFormat.Angle(result.Rms)} · DE430";
  if(withEphemeris)ShowEphemerisView();else ShowObservationView();
 }
 /// <summary>
 /// Sets notes only for stations that appear in the rows. Downloaded descriptions come first, then
 /// notes from residual.txt overwrite them, then a placeholder goes in for any station still
 /// without a note.
 /// </summary>
 void LoadStationNotes(string residualText){
  stationNotes.Clear();stationColors.Clear();
  var rowStations=rows.Select(row=>row.Station).Where(code=>code.Length>0).ToHashSet(StringComparer.OrdinalIgnoreCase);
  foreach(var note in StationDataManager.ReadDescriptions())if(rowStations.Contains(note.Key))stationNotes[note.Key]=note.Value;
  var notes=StationDetails.ReadRunNotes(residualText).ToDictionary(p=>p.Key,p=>p.Value,StringComparer.OrdinalIgnoreCase);StationDetails.CompleteMissingTelescopes(notes);
  foreach(var note in notes)if(rowStations.Contains(note.Key))stationNotes[note.Key]=note.Value;
  foreach(var code in rows.Select(row=>row.Station).Where(code=>code.Length>0).Distinct())stationNotes.TryAdd(code,$"({code}) No station notes were supplied by the source core.");
  MergeSelectedStationHeaders();
  MpecStationHistory.Enrich(stationNotes);
  allStations.Clear();allStations.AddRange(stationNotes.Keys.Select(code=>new StationEntry(code)));
  // Each station's display name is the first non-empty line of its note, or "Station " plus its
  // code.
  scatterView.SetStationNames(stationNotes.ToDictionary(pair=>pair.Key,pair=>pair.Value.Split(new[]{'\r','\n'},StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()??"Station "+pair.Key));
  foreach(var code in stationNotes.Keys.OrderBy(code=>code,StringComparer.OrdinalIgnoreCase).ToArray())stationColors[code]=StationColor(code);
  // The current selection is kept while its station still has notes; otherwise the first row's
  // station is chosen, which is null when there are no rows.
  if(selectedStation==null||!stationNotes.ContainsKey(selectedStation))selectedStation=rows.FirstOrDefault()?.Station;
  RefreshSelectedStation();RenderStations();observations.Invalidate();scatterView.SetData(rows,stationColors,colorsEnabled);
 }
 /// <summary>
 /// Hashes the code with 32-bit FNV-1a over its UTF-16 characters. hash%360 picks a hue that is
 /// mapped to RGB with chroma .64 plus .03 offset. Example: hue 0 gives (170,7,7), with relative
 /// luminance about .087. While luminance (sRGB linearised, Rec. 709 weights) stays above .18, each
 /// channel is scaled by .94. Green-heavy hues therefore come out darker, while the same code
 /// always gets the same color.
 /// </summary>
 static Color StationColor(string code){uint hash=2166136261;foreach(var character in code){hash^=character;hash*=16777619;}double hue=(hash%360)/60.0,chroma=.64,second=chroma*(1-Math.Abs(hue%2-1));var(red,green,blue)=((int)hue%6) switch{0 =>(chroma,second,0.0),1 =>(second,chroma,0.0),2 =>(0.0,chroma,second),3 =>(0.0,second,chroma),4 =>(second,0.0,chroma),_ =>(chroma,0.0,second)};int r=(int)((red+.03)*255),g=(int)((green+.03)*255),b=(int)((blue+.03)*255);double Linear(int component){double value=component/255.0;return value<=.04045 ? value/12.92 : Math.Pow((value+.055)/1.055,2.4);}while(.2126*Linear(r)+.7152*Linear(g)+.0722*Linear(b)>.18){r=(int)(r*.94);g=(int)(g*.94);b=(int)(b*.94);}return Color.FromArgb(r,g,b);}
 /// <summary>
 /// Guards against no selection and against an index beyond the displayed rows.
 /// </summary>
 void SelectStationFromObservation(){var index=observations.SelectedIndex;if(index>=0&&index<displayRows.Count)SelectStation(displayRows[index].Station);}
 /// <summary>
 /// Codes without notes are ignored, so the selection always names a known station.
 /// </summary>
 void SelectStation(string code){if(!stationNotes.ContainsKey(code))return;selectedStation=code;RefreshSelectedStation();AppLog.Write("STATION",code);}
 /// <summary>
 /// When combined notes are shown, they replace the single-station display.
 /// </summary>
 void RefreshSelectedStation(){if(ShowCombinedStationNotes())return;
  if(selectedStation!=null&&stationNotes.TryGetValue(selectedStation,out var text)){stationDetails.Text=text;stationDetails.ForeColor=colorsEnabled&&stationColors.TryGetValue(selectedStation,out var color)?color:SystemColors.WindowText;stationBox.Text="Station data / notes – "+selectedStation;}else{stationDetails.Text="Select an observation or a station.";stationDetails.ForeColor=SystemColors.WindowText;stationBox.Text="Station data / notes";}}
 /// <summary>
 /// Does nothing while the stations panel is hidden. The color is set at the caret before each
 /// append. Each note's start and end offsets are stored with its code in stationRanges.
 /// </summary>
 void RenderStations(){if(!showingStations)return;stationRanges.Clear();stationsText.Clear();foreach(var code in stationNotes.Keys.OrderBy(code=>code,StringComparer.OrdinalIgnoreCase)){int start=stationsText.TextLength;stationsText.SelectionStart=start;stationsText.SelectionColor=colorsEnabled&&stationColors.TryGetValue(code,out var color)?color:SystemColors.WindowText;stationsText.AppendText(stationNotes[code]+Environment.NewLine+Environment.NewLine);stationRanges.Add((start,stationsText.TextLength,code));}stationsText.SelectionStart=0;stationsText.SelectionLength=0;stationsText.ScrollToCaret();}
 string CurrentElementText()=>currentResult!=null ? alternativeElements.Checked ? currentResult.AlternativeElements : currentResult.ClassicElements:"";
 /// <summary>
 /// Element text is cut at the first line starting with '#', "MOIDs:" or "Elements written:". The
 /// header line shows the object name and element center.
 /// </summary>
 void ShowElementView(){if(currentResult==null)return;UpdateOrbitQuality();var values=CurrentElementText().Replace("\r\n","\n").Split('\n').TakeWhile(line=>!line.StartsWith('#')&&!line.StartsWith("MOIDs:")&&!line.StartsWith("Elements written:")).ToArray();var elementCenter=ElementPresentation.Center(currentResult.RunDirectory);elements.Text=UiText.T(currentResult.ObjectName)+" · "+UiText.T("Element center")+": "+UiText.T(elementCenter)+Environment.NewLine+string.Join(Environment.NewLine,values).TrimEnd();ElementPresentation.EmphasizeSignificant(elements,currentResult.RunDirectory,3);orbitBox.Text=alternativeElements.Checked ? "Orbital elements – alternative view (click: classic)" : "Orbital elements – classic view (click: alternative)";}
 /// <summary>
 /// Picks the included, non-excluded row with the largest finite Total, then selects it and scrolls
 /// it to the top.
 /// </summary>
 void SelectWorst(){ShowObservationView();if(displayRows.Count==0)return;var row=displayRows.Where(row=>row.Included&&!excluded.Contains(row.Obs80)&&double.IsFinite(row.Total)).MaxBy(row=>row.Total);if(row==null){Notice("No included observation is available.",MessageBoxIcon.Information);return;}int index=displayRows.IndexOf(row);observations.ClearSelected();observations.SetSelected(index,true);observations.TopIndex=index;}
 /// <summary>
 /// The limit must parse in invariant culture and be non-negative. Rows whose Total exceeds it are
 /// excluded, but only when their Obs80 line is 80 characters. A NaN Total never compares greater,
 /// so it stays. Filtering only adds exclusions and then refits.
 /// </summary>
 void FilterObservations(){if(!double.TryParse(filter.Text,NumberStyles.Float,CultureInfo.InvariantCulture,out var limit)||limit<0){Notice("The filter limit is invalid.",MessageBoxIcon.Warning);return;}foreach(var row in rows)if(row.Total>limit&&row.Obs80.Length==80)excluded.Add(row.Obs80);Recalculate();}
 /// <summary>
 /// If every item is selected, all selected lines are re-included. Otherwise each distinct selected
 /// line flips: Add returns false when it is already excluded, and then it is removed.
 /// </summary>
 void ToggleSelected(){bool allSelected=observations.Items.Count>0&&observations.SelectedIndices.Count==observations.Items.Count;foreach(var code in observations.SelectedObservationIndexes().Select(index=>displayRows[index].Obs80).Distinct(StringComparer.Ordinal))if(code.Length==80){if(allSelected)excluded.Remove(code);else if(!excluded.Add(code))excluded.Remove(code);}ApplyPendingSelection();}
 /// <summary>
 /// If any of the station's rows is still included, all of them are excluded; if none is, all are
 /// re-included.
 /// </summary>
 void ToggleStation(string code){var stationRows=rows.Where(row=>row.Station.Equals(code,StringComparison.OrdinalIgnoreCase)&&row.Obs80.Length==80).ToArray();if(stationRows.Length==0)return;bool include=stationRows.Any(row=>!excluded.Contains(row.Obs80));foreach(var row in stationRows){if(include)excluded.Add(row.Obs80);else excluded.Remove(row.Obs80);}ApplyPendingSelection();}
 /// <summary>
 /// Rebuilds the Included flag on both row lists from `excluded`. No refit happens; the status
 /// tells the user to run Full step.
 /// </summary>
 void ApplyPendingSelection(){for(int i=0;i<rows.Count;i++)rows[i]=rows[i] with{Included=!excluded.Contains(rows[i].Obs80)};for(int i=0;i<displayRows.Count;i++)displayRows[i]=displayRows[i] with{Included=!excluded.Contains(displayRows[i].Obs80)};observations.Invalidate();scatterView.SetData(rows,stationColors,colorsEnabled);status.Text="Observation selection changed · orbit/residuals unchanged · press Full step to refit";RecordActiveObject();QueueSessionSave();}
 /// <summary>
 /// Sigma must be finite and positive. Overrides apply only to 80-character lines, and the orbit is
 /// recalculated only if at least one was set.
 /// </summary>
 void SetSelectedSigmas(){if(!double.TryParse(selectedSigma.Text,NumberStyles.Float,CultureInfo.InvariantCulture,out var sigma)||!double.IsFinite(sigma)||sigma<=0){Notice("The selected sigma must be positive (arcseconds).",MessageBoxIcon.Warning);return;}var changed=false;foreach(int index in observations.SelectedIndices){var code=displayRows[index].Obs80;if(code.Length==80){sigmaOverrides[code]=sigma;changed=true;}}if(changed)Recalculate();}
 static void Unsupported(string action)=>Notice(action+" is not yet connected to the source core.",MessageBoxIcon.Warning);
 /// <summary>
 /// Lines are copied in ascending index order, whatever order they were selected in; nothing is
 /// copied when the text is empty.
 /// </summary>
 void CopySelection(){var text=string.Join(Environment.NewLine,observations.SelectedIndices.Cast<int>().OrderBy(index=>index).Select(index=>ResidualLineFormat.Observation(displayRows[index],visibleFields,showObs80,unitMode)));if(text.Length>0)Clipboard.SetText(text);}
 /// <summary>
 /// Whitespace-only text is refused; the file is written as UTF-8.
 /// </summary>
 void SaveText(string text,string defaultName){if(string.IsNullOrWhiteSpace(text)){Notice("No data are available.",MessageBoxIcon.Information);return;}using var dialog=new SaveFileDialog{FileName=defaultName,Filter="Text (*.txt)|*.txt|All files (*.*)|*.*"};if(UiText.ShowDialog(dialog,this)==DialogResult.OK)File.WriteAllText(dialog.FileName,text,System.Text.Encoding.UTF8);}
 void Export(string format){if(rows.Count==0){Notice("No observations are loaded.",MessageBoxIcon.Information);return;}var extension=format.ToLowerInvariant();using var dialog=new SaveFileDialog{FileName="findorb-residuals."+extension,Filter=$"{format} (*.{extension})|*.{extension}"};if(UiText.ShowDialog(dialog,this)==DialogResult.OK)TableExporter.Export(dialog.FileName,format,rows);}
 /// <summary>
 /// The language selector's index picks the help folder code, from en to es.
 /// </summary>
 void ShowHelp(){var code=new[]{"en","de","fr","it","ru","es"}[language.SelectedIndex];var page=Path.Combine(AppPaths.Website,code,"help.html");if(File.Exists(page)){ShellOpen.Start(new ProcessStartInfo(page){UseShellExecute=true});AppLog.Write("HELP",page);}else Notice("The local product guide is missing: "+page,MessageBoxIcon.Information);}
}
