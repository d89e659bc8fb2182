/*
 * Finds the time spans in which an object's computed sky position lies above a terrain horizon
 * profile. Read loads a horizon CSV. RefineAsync finds sign changes of altitude minus terrain
 * height between samples and bisects each one, using a caller-supplied evaluator at the midpoint
 * times. GetAsync runs this against the native calculation and caches the result under a digest of
 * its inputs. Describe formats the windows for display.
 */
using System.Globalization;
using System.Text.Json;

namespace FindOrbGui;

sealed record HorizonSample(double Jd, double Azimuth, double Altitude);
sealed record TerrainWindow(double Start, double End, bool ClippedStart, bool ClippedEnd);

static class HorizonWindows {
	internal static HorizonSample[] Read(string file){
		// Skips the header row. Each row needs exactly four fields, of which the first three are
		// read as Julian date, azimuth and altitude.
		return File.ReadLines(file).Skip(1).Select(line=>line.Split(','))
			.Select(r=>r.Length!=4?throw new InvalidDataException("Invalid detailed horizon row."):new HorizonSample(double.Parse(r[0],CultureInfo.InvariantCulture),double.Parse(r[1],CultureInfo.InvariantCulture),double.Parse(r[2],CultureInfo.InvariantCulture)))
			.Select(p=>!double.IsFinite(p.Jd)||!double.IsFinite(p.Azimuth)||!double.IsFinite(p.Altitude)||p.Altitude<-90||p.Altitude>90?throw new InvalidDataException("Invalid detailed horizon values."):p)
			.OrderBy(p=>p.Jd).ToArray();
	}
	/// <summary>
	/// A positive value means the sample is above the terrain, and exactly zero counts as not
	/// above.
	/// </summary>
	static double Clearance(HorizonSample p,TerrainPoint[] terrain)=>p.Altitude-TerrainHorizon.At(terrain,p.Azimuth);
	internal static async Task<TerrainWindow[]> RefineAsync(HorizonSample[] samples,TerrainPoint[] terrain,Func<double[],CancellationToken,Task<HorizonSample[]>> evaluate,CancellationToken token){
		if(samples.Length<2||terrain.Length<2)return [];
		samples=samples.OrderBy(p=>p.Jd).ToArray();
		if(samples.Zip(samples.Skip(1)).Any(p=>p.Second.Jd<=p.First.Jd))throw new InvalidDataException("Horizon times must be distinct.");
		// Each adjacent pair whose clearance sign differs holds one crossing. Either the earlier or
		// the later sample may be the one above terrain. Several crossings between two grid
		// points cancel out and are not seen.
		var brackets=samples.Zip(samples.Skip(1)).Where(p=>(Clearance(p.First,terrain)>0)!=(Clearance(p.Second,terrain)>0)).Select(p=>(Earlier:p.First,Later:p.Second)).ToArray();
		// Bisects until every bracket spans at most one second (days times 86400), so a 60-second
		// bracket needs six rounds and ends at about 0.94 s. Each round sends all wide midpoints
		// in one evaluate call.
		while(brackets.Any(p=>(p.Later.Jd-p.Earlier.Jd)*86400>1)){
			token.ThrowIfCancellationRequested();
			int[] pending=Enumerable.Range(0,brackets.Length).Where(i=>(brackets[i].Later.Jd-brackets[i].Earlier.Jd)*86400>1).ToArray();
			double[] epochs=pending.Select(i=>(brackets[i].Earlier.Jd+brackets[i].Later.Jd)/2).ToArray();
			var refined=await evaluate(epochs,token);
			// Results are paired with brackets by index, so the evaluator must return one sample
			// per epoch, in order, within 1e-8 day.
			if(refined.Length!=epochs.Length||refined.Where((p,i)=>Math.Abs(p.Jd-epochs[i])>1e-8).Any())throw new InvalidDataException("Native terrain-crossing times do not match the request.");
			// The midpoint replaces the end with the same clearance sign, so each end stays on its
			// own side. The tuple is a copy and must be stored back.
			for(int i=0;i<pending.Length;++i){int bracket=pending[i];var p=brackets[bracket];if((Clearance(refined[i],terrain)>0)==(Clearance(p.Earlier,terrain)>0))p.Earlier=refined[i];else p.Later=refined[i];brackets[bracket]=p;}
		}
		// A first sample above terrain opens a window at the range start, marked as clipped.
		var windows=new List<TerrainWindow>();double? start=Clearance(samples[0],terrain)>0?samples[0].Jd:null;bool clipped=start.HasValue;
		// Each crossing is placed at the midpoint of its final bracket. An earlier end above
		// terrain means a set, and anything else means a rise.
		foreach(var p in brackets){double epoch=(p.Earlier.Jd+p.Later.Jd)/2;if(Clearance(p.Earlier,terrain)>0){if(start is not null)windows.Add(new TerrainWindow(start.Value,epoch,clipped,false));start=null;}
			else{start=epoch;clipped=false;}}
		// A window still open after the last crossing ends at the final sample and is marked
		// clipped there.
		if(start is not null)windows.Add(new TerrainWindow(start.Value,samples[^1].Jd,clipped,true));
		return windows.ToArray();
	}
	internal static async Task<TerrainWindow[]> GetAsync(CalculationResult result,CalculationOptions options,TerrainPoint[] terrain,CancellationToken token){
		string fit=Path.Combine(result.RunDirectory,"fit.bin");
		// The digest covers the fit, ephemeris file, native library, station, location, observer
		// files (or "missing"), terrain and samples, so any change gives a new cache file.
		var (samples,digest)=await Task.Run(()=>{
			var horizon=Read(Path.Combine(result.RunDirectory,"horizon-points.csv"));
			string observerFiles=string.Join('/',new[]{"ObsCodes.htm","ObsCodesF.html","rovers.txt","cospar.txt"}.Select(name=>Path.Combine(result.RunDirectory,name)).Select(path=>File.Exists(path)?FitSolutionCache.Hash(path):"missing"));
			string inputs=FitSolutionCache.Hash(fit)+"/"+FitSolutionCache.Hash(options.JplFile)+"/"+FitSolutionCache.Hash(Path.Combine(AppContext.BaseDirectory,"findorb_core.dll"))+"/"+options.EphemerisStation+"/"+options.Environment.GetValueOrDefault("GUI_EPHEM_LOCATION","")+"/"+observerFiles+"/"+JsonSerializer.Serialize(terrain)+"/"+JsonSerializer.Serialize(horizon);
			return(horizon,ViewWorkspace.Digest("terrain-windows-v2/"+inputs));
		},token);
		string cache=Path.Combine(AppPaths.Home,"cache","horizon-windows");Directory.CreateDirectory(cache);string file=Path.Combine(cache,digest+".json");
		// A checksum mismatch, bad JSON, read error or invalid window is logged, and the windows
		// are then recomputed.
		if(File.Exists(file)){try{using var doc=JsonDocument.Parse(await File.ReadAllTextAsync(file,token));string? p=doc.RootElement.GetProperty("payload").GetString();if(ViewWorkspace.Digest(p)!=doc.RootElement.GetProperty("sha256").GetString())throw new InvalidDataException("Terrain-window cache checksum mismatch.");var value=JsonSerializer.Deserialize<TerrainWindow[]>(p);if(value==null||value.Any(w=>!double.IsFinite(w.Start)||!double.IsFinite(w.End)||w.End<w.Start))throw new InvalidDataException("Invalid cached terrain windows.");return value;}catch(Exception e) when(e is IOException or JsonException or InvalidDataException){AppLog.Error("TERRAIN-WINDOW-CACHE",e);}}
		var windows=await RefineAsync(samples,terrain,async(epochs,cancellation)=>{
			string work=Path.Combine(AppPaths.Home,"work","horizon-windows",Guid.NewGuid().ToString("N"));Directory.CreateDirectory(work);string times=Path.Combine(work,"epochs.txt");await File.WriteAllLinesAsync(times,epochs.Select(jd=>"JD "+jd.ToString("R",CultureInfo.InvariantCulture)),cancellation);
			// The native run reuses the caller's environment, reads the stored fit, evaluates the
			// horizon at the listed epochs and disables parallelism.
			var values=new Dictionary<string,string>(options.Environment.ToDictionary(p => p.Key, p => p.Value)){["GUI_ACTION"]="",["GUI_FIT_READ"]=fit,["GUI_EPHEM_HORIZON_REFINEMENT"]="1",["GUI_EPHEM_HORIZON_TIME_FILE"]=times,["GUI_EPHEM_OBSERVER_DIRECTORY"]=result.RunDirectory,["EPHEM_START"]="JD "+epochs[0].ToString("R",CultureInfo.InvariantCulture),["EPHEM_STEP_SIZE"]="tterrain-epochs.txt",["EPHEM_STEPS"]=epochs.Length.ToString(CultureInfo.InvariantCulture),["EPHEM_OPTIONS"]="3",["GUI_PARALLEL_DISABLE"]="1"};
			values.Remove("GUI_PARALLEL_FORCE");values.Remove("GUI_ELEMENT_EPOCH_FILE");if(values.TryGetValue("SETTINGS2",out string? settings)){var fields=settings.Split(' ',StringSplitOptions.RemoveEmptyEntries);if(fields.Length>1){fields[1]="99";values["SETTINGS2"]=string.Join(' ',fields);}}
			var job=await CalculationJobs.RunAsync(Path.Combine(result.RunDirectory,"observations.obs"),options with{Environment=values,ExtraFullSteps=0,Excluded=null,SigmaOverrides=null},cancellation);
			return Read(Path.Combine(job.RunDirectory,"horizon-points.csv"));
		},token);
		// The windows are written to a uniquely named temporary file and then moved over the
		// target, so a partly written cache file is not left in place.
		token.ThrowIfCancellationRequested();string payload=JsonSerializer.Serialize(windows);string temp=file+"."+Guid.NewGuid().ToString("N")+".new";await File.WriteAllTextAsync(temp,JsonSerializer.Serialize(new{payload,sha256=ViewWorkspace.Digest(payload)}),token);File.Move(temp,file,true);return windows;
	}
	/// <summary>
	/// A window clipped at either end gets a note, and an empty result gives a single notice.
	/// </summary>
	internal static string Describe(TerrainWindow[] windows)=>UiText.T("Time windows above PVGIS terrain")+"\r\n\r\n"+(windows.Length==0?UiText.T("No above-terrain interval found on this ephemeris grid."):string.Join("\r\n",windows.Select(w=>Utc(w.Start)+" – "+Utc(w.End)+(w.ClippedStart||w.ClippedEnd?" · "+UiText.T("clipped to ephemeris range"):""))))+"\r\n\r\n"+UiText.T("Crossings are refined with native object positions to a bracket of at most 1 second. Short windows between equal-sign grid points can be missed. Terrain is interpolated from PVGIS; nearby buildings/trees, darkness, magnitude and orbit uncertainty are not visibility guarantees.");
	internal static string Utc(double jd)=>ElementEpochPlan.Civil(jd).ToString("yyyy-MM-dd HH:mm:ss")+" UTC";
}
