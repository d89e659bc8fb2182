/*
 * Plots an object's azimuth and altitude across the sky from the archived ephemeris of a
 * calculation run, and overlays a terrain horizon that is either fetched from PVGIS or taken from
 * a saved local profile. Load reads the run's ephemeri.json, and horizon-points.csv if present,
 * and resolves the observer and latitude. LoadTerrainAsync then obtains the terrain and starts
 * LoadWindowsAsync, which computes time windows above the terrain in the background and writes
 * them back into the run directory. Both background loads share one blink timer and are guarded by
 * cancellation sources and a revision counter, so stale results are dropped. OnPaint rebuilds the
 * tooltip hit areas on every repaint.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;

namespace FindOrbGui;

/// <summary>
/// Draws object azimuth/height versus terrain horizon for the observer selected in ephemeri.json.
/// It reads the archived ephemeris file; it never runs Find_Orb or claims unsupported geometry.
/// </summary>
internal sealed class HorizonView:Control {
    /// <summary>
    /// Object samples in ephemeris order, drawn as a connected path; replaced on every Load.
    /// </summary>
    private HorizonPoint[] points=[];
    private double latitude;
    private string observer="";
    private TerrainPoint[] terrain=[];
    private readonly Button windowButton=new() { Text="Terrain windows…", AutoSize=true };
    /// <summary>
    /// The last loaded run and its options; they decide which location source is used and where
    /// window results are written.
    /// </summary>
    private CalculationResult? windowResult;
    private CalculationOptions? windowOptions;
    private TerrainWindow[] windows=[];
    private string windowMessage="Terrain time windows not calculated.";
    /// <summary>
    /// Run directory plus terrainKey; when it matches the request, LoadWindowsAsync returns without
    /// recalculating.
    /// </summary>
    private string windowKey="";
    private CancellationTokenSource? windowCancellation;
    /// <summary>
    /// Generation counter bumped by Clear and by Load of a different run; async work captures it
    /// and drops its result if the counter moved meanwhile.
    /// </summary>
    private long windowRevision;
    private bool windowsLoading;
    /// <summary>
    /// Optional busy indicator supplied by the host: it is invoked with a status text, and the
    /// returned handle is disposed when the work ends.
    /// </summary>
    internal Func<string,IDisposable>? Activity;
    private string terrainMessage="Terrain horizon not loaded.";
    /// <summary>
    /// Latitude/longitude text of the terrain in use or being fetched; empty means nothing is
    /// cached.
    /// </summary>
    private string terrainKey="";
    private CancellationTokenSource? terrainCancellation;
    /// <summary>
    /// Shared by the terrain and window loads; each load stops it only when the other is no longer
    /// running.
    /// </summary>
    private readonly System.Windows.Forms.Timer terrainBlink=new() { Interval=650 };
    private bool terrainLoading;
    private bool terrainLit=true;
    private readonly UiToolTip tips=new() { AutoPopDelay=30000 };
    /// <summary>
    /// Tooltip targets rebuilt in each OnPaint; terrain samples are added before object points.
    /// </summary>
    private readonly List<(RectangleF Area,string Text)> hits=[];

    public HorizonView() {
        DoubleBuffered=ResizeRedraw=true;
        BackColor=Color.White;
        Controls.Add(windowButton);
        windowButton.Click+=delegate { ShowWindows(); };
        windowButton.Enabled=false;
        tips.SetToolTip(windowButton, "Time windows above PVGIS terrain. Native Alt/Az positions refine detected crossings; short windows between coarse samples can be missed. Use a finer ephemeris grid. Nearby buildings and trees are not modeled.");
        // Keeps the windows button at the bottom right, on the same row as the window message
        // drawn at Height-63.
        Resize+=delegate { windowButton.SetBounds(Math.Max(6,Width-windowButton.Width-6),Math.Max(0,Height-63),windowButton.Width,24); };
        windowButton.SizeChanged+=delegate { windowButton.Left=Math.Max(6,Width-windowButton.Width-6); Invalidate(); };
        // LastOrDefault picks the most recently added area, so an object point wins over an
        // overlapping terrain sample; when nothing is hit, the default tuple's null text becomes
        // an empty tooltip.
        MouseMove+=(_,e) => tips.SetToolTip(this, hits.LastOrDefault(x => x.Area.Contains(e.Location)).Text??"");
        terrainBlink.Tick+=delegate { terrainLit=!terrainLit; Invalidate(); };
        InitializeLocalProfile();
    }

    /// <summary>
    /// Cancels both background loads and bumps the revision, so any result still in flight is
    /// discarded instead of repopulating the cleared view.
    /// </summary>
    internal void Clear() {
        windowCancellation?.Cancel();
        terrainCancellation?.Cancel();
        windowRevision++;
        points=[];
        terrain=[];
        windows=[];
        observer="";
        windowResult=null; windowOptions=null; windowKey=terrainKey=""; windowsLoading=terrainLoading=false;
        terrainBlink.Stop();
        windowButton.Enabled=false;
        windowMessage="Terrain time windows not calculated.";
        terrainMessage="Terrain horizon not loaded.";
        Invalidate();
    }

    /// <summary>
    /// Clearing the key lets the next LoadWindowsAsync start a fresh calculation instead of
    /// treating the cancelled one as current.
    /// </summary>
    internal void StopWindows() { windowCancellation?.Cancel(); windowKey=""; }

    private async Task LoadWindowsAsync() {
        CalculationResult? result=windowResult; CalculationOptions? options=windowOptions;
        // Needs a visible control, a loaded run, at least two terrain samples and the run's
        // detailed positions file; otherwise it does nothing.
        if(!Visible || result==null || options==null || terrain.Length<2 || !File.Exists(Path.Combine(result.RunDirectory,"horizon-points.csv"))) return;
        // terrainKey holds only coordinates, so local and PVGIS terrain at one site give the same
        // key; callers that switch the source clear windowKey first.
        string key=result.RunDirectory+"/"+terrainKey;
        if(windowKey==key) return;
        windowCancellation?.Cancel();
        using CancellationTokenSource cancellation=new();
        windowCancellation=cancellation;
        windowKey=key;
        long revision=windowRevision;
        // Copied so that a terrain swap during the calculation cannot change the input under it.
        TerrainPoint[] terrainSnapshot=terrain.ToArray();
        windows=[];
        windowsLoading=true;
        windowButton.Enabled=false;
        windowMessage="Refining terrain crossings in background…";
        terrainBlink.Start();
        Invalidate();
        using IDisposable? busy=Activity?.Invoke("Refining terrain crossings in background…");
        try {
            TerrainWindow[] loaded=await HorizonWindows.GetAsync(result,options,terrainSnapshot,cancellation.Token);
            // A Clear or a Load of another run during the await makes this result stale; it is
            // dropped without touching the current state.
            if(IsDisposed || revision!=windowRevision) return;
            windows=loaded;
            windowMessage=$"Terrain time windows: {loaded.Length} · crossings refined to 1 second";
            windowButton.Enabled=true;
            // Results are also saved as JSON and as readable text beside the run's other output.
            File.WriteAllText(Path.Combine(result.RunDirectory,"horizon-windows.json"),JsonSerializer.Serialize(loaded));
            File.WriteAllText(Path.Combine(result.RunDirectory,"horizon-windows.txt"),HorizonWindows.Describe(loaded));
        } catch(OperationCanceledException) when (cancellation.IsCancellationRequested) {
            if(!IsDisposed && revision==windowRevision) { windowMessage="Terrain-window calculation stopped; click Horizon to retry."; windowKey=""; }
        } catch(Exception ex) {
            if(!IsDisposed && revision==windowRevision) { windowMessage=UserFailures.Record(ex,"Terrain time windows",
                "Object altitudes and the terrain profile remain available. Click Horizon to retry the time windows.",null,false).Inline; windowKey=""; }
        } finally {
            // Only the call whose source is still current resets the loading state; an older call
            // that was replaced must not end the newer one's indicator.
            if(!IsDisposed && ReferenceEquals(windowCancellation,cancellation)) { windowCancellation=null; windowsLoading=false; if(!terrainLoading)terrainBlink.Stop(); Invalidate(); }
        }
    }

    /// <summary>
    /// Opens a non-modal dialog owned by the parent form with the windows known when it was opened;
    /// Copy puts the text on the clipboard.
    /// </summary>
    private void ShowWindows() {
        Form dialog=new() { Text="Terrain windows…", Size=new(800,420), StartPosition=FormStartPosition.CenterParent };
        TextBox text=new() { Multiline=true, ReadOnly=true, ScrollBars=ScrollBars.Both, Dock=DockStyle.Fill, Text=HorizonWindows.Describe(windows) };
        Button copy=new() { Text="Copy", Dock=DockStyle.Bottom }; copy.Click+=delegate { Clipboard.SetText(text.Text); };
        dialog.Controls.Add(text); dialog.Controls.Add(copy); UiText.Apply(dialog); dialog.Show(FindForm());
    }

    /// <summary>
    /// Uses the location archived with the loaded run when there is one, otherwise the location
    /// from the current options; with no location the terrain is cleared and any fetch is
    /// cancelled.
    /// </summary>
    public async Task LoadTerrainAsync(CalculationOptions? options) {
        if(!(windowResult!=null ? TerrainHorizon.TryArchivedLocation(options,observer,windowResult.RunDirectory,out double lat,out double lon)
                                : TerrainHorizon.TryLocation(options,observer,out lat,out lon))) {
            terrainCancellation?.Cancel();
            terrainKey="";
            terrain=[];
            terrainMessage="No terrain horizon for this observer.";
            Invalidate();
            return;
        }
        // Round-trip formatting with the invariant culture gives one stable key per exact
        // coordinate pair, for example 45.5/-7.25.
        string key=lat.ToString("R",CultureInfo.InvariantCulture)+"/"+lon.ToString("R",CultureInfo.InvariantCulture);
        // An enabled local profile takes precedence and is applied again on every call, so no
        // PVGIS fetch starts.
        if(TryLocalProfile(lat,lon,key)) return;
        // Same site already loaded or being fetched: no refetch, and an already loaded terrain
        // only triggers the window calculation, which returns early on its own key.
        if(key==terrainKey && (terrain.Length!=0 || terrainLoading)) { if(terrain.Length!=0) LoadWindowsAsync(); return; }
        terrainCancellation?.Cancel();
        terrainCancellation?.Dispose();
        using CancellationTokenSource cancellation=new();
        terrainCancellation=cancellation;
        terrainKey=key;
        terrain=[];
        terrainLoading=true;
        terrainMessage="Loading PVGIS terrain horizon…";
        terrainBlink.Start();
        Invalidate();
        try {
            TerrainPoint[] loaded=await TerrainHorizon.GetAsync(lat,lon,cancellation.Token);
            // The terrain is accepted only if no newer request replaced this one, whether by
            // cancellation or by a different key.
            if(!IsDisposed && !cancellation.IsCancellationRequested && terrainKey==key) {
                terrain=loaded;
                terrainMessage="Terrain: PVGIS DEM · nearby buildings/trees are not included.";
                LoadWindowsAsync();
            }
        } catch(OperationCanceledException) when (cancellation.IsCancellationRequested) {
        } catch(Exception ex) {
            // The error text is shown only while this request is still the current one.
            if(!IsDisposed && terrainKey==key)
                terrainMessage=UserFailures.Record(ex,"PVGIS terrain horizon","Object altitudes remain displayed. Terrain heights are unavailable; click Horizon to retry.",null,false).Inline;
        } finally {
            // As in LoadWindowsAsync, only the request that still owns the source clears the
            // loading state and the shared timer.
            if(!IsDisposed && ReferenceEquals(terrainCancellation,cancellation)) {
                terrainCancellation=null;
                terrainLoading=false;
                if(!windowsLoading)terrainBlink.Stop();
                Invalidate();
            }
        }
    }

    internal static double CenteredAzimuth(double azimuth,double latitude) {
        // Azimuths are North-based. Northern sites are centered on South (180°),
        // southern sites on North (0°), so culminating paths stay continuous.
        int center=latitude>=0 ? 180 : 0;
        // Maps to -180..180 around the centre. North: azimuth 10 gives (10-180+540)%360-180 =
        // -170, azimuth 180 gives 0. South: azimuth 350 gives (350+540)%360-180 = -10.
        return (azimuth-center+540)%360-180;
    }

    internal static bool TryLatitude(CalculationOptions options,string code,out double lat) {
        lat=0;
        // A location option such as "N45.5 ..." is tried first: its first token loses its leading
        // letter and is parsed, so "S12" gives -12, while any letter other than S keeps the value
        // positive.
        if(options?.Environment.TryGetValue("GUI_EPHEM_LOCATION",out string? loc)==true && !string.IsNullOrEmpty(loc)) {
            string token=loc.Split(' ',StringSplitOptions.RemoveEmptyEntries)[0];
            if(token.Length>1 && double.TryParse(token[1..],NumberStyles.Float,CultureInfo.InvariantCulture,out lat)) {
                if(token[0]=='S') lat=-lat;
                return true;
            }
        }
        // Code 500 and codes that are not three characters long are never looked up in the station
        // table.
        if(code=="500" || code.Length!=3) return false;
        string file=StationDataManager.Resource("ObsCodes.htm");
        if(!File.Exists(file)) return false;
        // The first line starting with the code and a space is used; the fixed columns after it
        // are read as the two parallax constants.
        string? line=File.ReadLines(file).FirstOrDefault(x => x.Length>30 && x.StartsWith(code+" "));
        // If both constants are zero, no latitude can be derived, so the lookup fails.
        if(line==null || !double.TryParse(line.Substring(13,8),NumberStyles.Float,CultureInfo.InvariantCulture,out double rho) ||
           !double.TryParse(line.Substring(21,9),NumberStyles.Float,CultureInfo.InvariantCulture,out double z) || (rho==0 && z==0)) return false;
        // MPC's parallax constants are rho·cos(phi') and rho·sin(phi') in equatorial radii.
        // The geodetic latitude follows from tan(phi) = z / ((1-f)²·rho).
        const double invF=298.257223563;
        // The geodetic latitude in degrees comes from Atan2, so a zero rho·cos term still gives
        // ±90 instead of dividing by zero.
        lat=Math.Atan2(z,rho*Math.Pow(1-(1/invF),2))*180/Math.PI;
        return true;
    }

    /// <summary>
    /// Returns true only if at least one az/alt sample was loaded; false leaves the view with no
    /// object points.
    /// </summary>
    public bool Load(CalculationResult result,CalculationOptions? options) {
        // Window results belong to one run directory; a different run invalidates them and any
        // calculation still in flight.
        if(windowResult?.RunDirectory!=result.RunDirectory) {
            windowCancellation?.Cancel();
            windowRevision++;
            windowKey="";
            windows=[];
            windowButton.Enabled=false;
            windowMessage="Terrain time windows not calculated.";
        }
        windowResult=result;
        windowOptions=options;
        points=[];
        string path=Path.Combine(result.RunDirectory,"ephemeri.json");
        if(!File.Exists(path)) return false;
        using JsonDocument doc=JsonDocument.Parse(File.ReadAllText(path));
        JsonElement eph=doc.RootElement.GetProperty("ephemeris");
        // The station chosen in the options wins; otherwise the ephemeris' own obscode is used, or
        // an empty string.
        observer=options?.EphemerisStation ?? (eph.TryGetProperty("obscode",out JsonElement code)?code.GetString() ?? "" : "");
        // Without a latitude the plot cannot choose its centre azimuth, so loading stops before
        // any points are read.
        if(!(TerrainHorizon.TryArchivedLocation(options,observer,result.RunDirectory,out latitude,out _) ||
             TryLatitude(options,observer,out latitude))) return false;
        // Entries whose alt or az is missing or not numeric are skipped; the time falls back to an
        // empty string.
        points=eph.GetProperty("entries").EnumerateObject()
            .Where(x => x.Value.TryGetProperty("alt",out var a) && a.ValueKind==JsonValueKind.Number &&
                        x.Value.TryGetProperty("az",out var z) && z.ValueKind==JsonValueKind.Number)
            .Select(x => new HorizonPoint(x.Value.GetProperty("az").GetDouble(),x.Value.GetProperty("alt").GetDouble(),x.Value.TryGetProperty("ISO_time",out var t)?t.GetString()??"":""))
            .ToArray();
        string detail=Path.Combine(result.RunDirectory,"horizon-points.csv");
        if(File.Exists(detail)) {
            try {
                // The header row is skipped; every other row must be julian date, azimuth,
                // altitude and a 0/1 flag.
                string[][] rows=File.ReadLines(detail).Skip(1).Select(line => line.Split(',')).ToArray();
                List<HorizonPoint> above=[];
                foreach(string[] f in rows) {
                    // One bad row throws, so the detailed file is used completely or not at all.
                    if(f.Length!=4 || !double.TryParse(f[0],NumberStyles.Float,CultureInfo.InvariantCulture,out double jd) ||
                       !double.TryParse(f[1],NumberStyles.Float,CultureInfo.InvariantCulture,out double azimuth) ||
                       !double.TryParse(f[2],NumberStyles.Float,CultureInfo.InvariantCulture,out double altitude) ||
                       !double.IsFinite(jd) || !double.IsFinite(azimuth) || !double.IsFinite(altitude) ||
                       altitude is < -90 or > 90 || f[3] is not ("0"or"1"))
                        throw new InvalidDataException("Detailed object horizon positions are invalid.");
                    // Rows flagged 1 replace the formatted entries with unrounded positions.
                    if(f[3]=="1") above.Add(new HorizonPoint((azimuth+360)%360,altitude,
                        ElementEpochPlan.Civil(jd).ToString("yyyy-MM-dd HH:mm:ss")+" UTC"));
                }
                // The flagged rows must correspond one to one with the formatted entries; a count
                // mismatch keeps the formatted points.
                if(above.Count!=points.Length) throw new InvalidDataException("Detailed object horizon positions are incomplete.");
                points=above.ToArray();
            } catch(Exception ex) {
                // The formatted ephemeris remains valid; its rounded az/alt values stay displayed.
                UserFailures.Record(ex,"Horizon object positions",
                    "The formatted ephemeris altitudes remain available; precise horizon positions could not be read.",null,false);
            }
        }
        Invalidate();
        return points.Length!=0;
    }

    protected override void OnPaint(PaintEventArgs e) {
        base.OnPaint(e);
        hits.Clear();
        Graphics g=e.Graphics;
        // Fixed margins for the axis labels; width and height are held at 30 pixels or more so a
        // tiny control still gets a plot area.
        RectangleF plot=new(48,35,Math.Max(30,Width-67),Math.Max(30,Height-122));
        g.DrawString(UiText.T($"Horizon · observer {observer} · latitude {latitude:+0.000;-0.000;0}° · {(latitude>=0?"South":"North")} centered"),Font,Brushes.Black,6,7);
        for(int altitude=0; altitude<=90; altitude+=15) {
            float y=plot.Bottom-plot.Height*altitude/90f;
            g.DrawLine(Pens.LightGray,plot.Left,y,plot.Right,y);
            g.DrawString(UiText.T(altitude+"°"),Font,Brushes.Black,5,y-7);
        }
        for(int centered=-180; centered<=180; centered+=45) {
            float x=plot.Left+plot.Width*(centered+180)/360f;
            g.DrawLine(Pens.LightGray,x,plot.Top,x,plot.Bottom);
            // Centred positions are turned back into real azimuths: north of the equator the left
            // edge reads 0° and the middle 180°.
            int displayed=(centered+(latitude>=0 ? 180 : 0)+360)%360;
            g.DrawString(UiText.T(displayed+"°"),Font,Brushes.Black,x-12,plot.Bottom+5);
        }
        g.DrawRectangle(Pens.Gray,plot.X,plot.Y,plot.Width,plot.Height);
        PointF? last=null;
        double lastAzimuth=0;
        // The clip keeps negative altitudes and terrain spikes inside the frame.
        g.SetClip(plot);
        if(terrain.Length!=0) {
            // Both plot edges show this azimuth: 0° for northern sites, 180° for southern ones.
            int edgeAzimuth=latitude>=0 ? 0 : 180;
            double ground=TerrainHorizon.At(terrain,edgeAzimuth);
            // Samples at exactly ±180 are dropped and replaced by two endpoints at the edge
            // height, so the dashed line spans the full width and meets itself at the wrap.
            List<(double Az,double Alt)> wrapped=terrain.Select(p => (Az: CenteredAzimuth(p.Azimuth,latitude),Alt: p.Altitude)).Where(p => p.Az>-180 && p.Az<180).OrderBy(p => p.Az).ToList();
            wrapped.Insert(0,(-180,ground)); wrapped.Add((180,ground));
            PointF[] edge=wrapped.Select(p => new PointF(plot.Left+(float)((p.Az+180)/360)*plot.Width,plot.Bottom-(float)(p.Alt/90)*plot.Height)).ToArray();
            using Pen groundPen=new(Color.Olive,1.5f) { DashStyle=System.Drawing.Drawing2D.DashStyle.Dash };
            g.DrawLines(groundPen,edge);
            foreach(TerrainPoint p in terrain) {
                double centered=CenteredAzimuth(p.Azimuth,latitude);
                float x=plot.Left+(float)((centered+180)/360)*plot.Width;
                float y=plot.Bottom-(float)(p.Altitude/90)*plot.Height;
                hits.Add((new(x-5,y-5,10,10),UiText.T($"Terrain azimuth: {p.Azimuth:0.0}°\nTerrain altitude: {p.Altitude:0.00}°\n{(localTerrain?"User supplied local skyline profile.":"PVGIS terrain sample; nearby buildings and trees are not included.")}")));
            }
        }
        foreach(HorizonPoint p in points) {
            double centered=CenteredAzimuth(p.Azimuth,latitude);
            PointF point=new(plot.Left+(float)((centered+180)/360)*plot.Width,
                             plot.Bottom-(float)(p.Altitude/90)*plot.Height);
            // A jump of 180° or more in centred azimuth means the path wrapped across the plot
            // edge, so no line is drawn between the two points.
            if(last is PointF previous && Math.Abs(centered-lastAzimuth)<180)
                g.DrawLine(Pens.RoyalBlue,previous,point);
            g.FillEllipse(Brushes.DarkBlue,point.X-2,point.Y-2,4,4);
            last=point;
            lastAzimuth=centered;
            // When the terrain height at this azimuth is not finite, the tooltip leaves out
            // terrain and clearance.
            double ground=TerrainHorizon.At(terrain,p.Azimuth);
            hits.Add((new(point.X-6,point.Y-6,12,12),$"{p.Time}\nAz: {p.Azimuth:0.0000}°\nAlt: {p.Altitude:0.0000}°" +
                (double.IsFinite(ground)?$"\nTerrain altitude: {ground:0.00}°\nClearance: {p.Altitude-ground:+0.00;-0.00;0.00}°":"")));
        }
        g.ResetClip();
        g.DrawString(UiText.T(localTerrain
            ? "Object altitude: solid blue · local horizon: dashed · each point has its own UTC, azimuth and altitude."
            : "Object altitude: solid blue · PVGIS terrain: dashed · each point has its own UTC, azimuth and altitude."),
            Font,Brushes.DimGray,6,Height-39);
        using Font emphasized=new(Font,FontStyle.Bold);
        // Loading messages blink in bold red so they stand out from the final grey messages.
        if(!windowsLoading || terrainLit)
            g.DrawString(UiText.T(windowMessage),windowsLoading?emphasized:Font,windowsLoading?Brushes.Red:Brushes.DimGray,new RectangleF(6,Height-63,Math.Max(0,Width-windowButton.Width-18),22));
        if(!terrainLoading || terrainLit)
            g.DrawString(UiText.T(terrainMessage),terrainLoading?emphasized:Font,terrainLoading?Brushes.Red:Brushes.DimGray,6,Height-20);
    }

    protected override void Dispose(bool disposing) {
        // Cancelling lets pending loads end; their guards see IsDisposed and skip any UI update.
        if(disposing) { terrainCancellation?.Cancel(); windowCancellation?.Cancel(); terrainBlink.Dispose(); tips.Dispose(); }
        base.Dispose(disposing);
    }

    internal event Action? SettingsChanged;
    /// <summary>
    /// Only an imported local profile for the current location is saved into the session; any
    /// failure is logged and yields an empty set.
    /// </summary>
    internal Dictionary<string,string> CaptureSettings() {
        try { if(LocalLocation(out double lat,out double lon) && LocalHorizonProfiles.Load(lat,lon) is LocalHorizonProfile profile)
                return new() { ["horizon.localProfile"]=JsonSerializer.Serialize(new SessionHorizon(lat,lon,profile)) }; }
        catch(Exception ex) { AppLog.Error("HORIZON-SESSION",ex); }
        return [];
    }
    internal void RestoreSettings(IReadOnlyDictionary<string,string> settings) {
        if(!settings.TryGetValue("horizon.localProfile",out string? value)) return;
        try {
            // Anything longer than 8·1024·1024 characters is refused before it is deserialised.
            if(value.Length>8*1024*1024) throw new InvalidDataException("The session horizon profile exceeds 8 MiB.");
            SessionHorizon saved=JsonSerializer.Deserialize<SessionHorizon>(value)??throw new InvalidDataException("The session horizon is empty.");
            if(!double.IsFinite(saved.Latitude) || saved.Latitude<-90 || saved.Latitude>90 ||
               !double.IsFinite(saved.Longitude) || saved.Longitude<-180 || saved.Longitude>180)
                throw new InvalidDataException("The session horizon observer coordinates are invalid.");
            // The profile is only stored for its coordinates; it is picked up the next time the
            // terrain is loaded for that location.
            LocalHorizonProfiles.Save(saved.Latitude,saved.Longitude,saved.Profile);
        } catch(Exception ex) { UserFailures.Record(ex,"Restoring local horizon",
            "The other session data remain available; import a valid local horizon or select PVGIS.",null,false); }
    }
    /// <summary>
    /// Serialised session form of a local profile together with the coordinates it belongs to.
    /// </summary>
    private sealed record SessionHorizon(double Latitude,double Longitude,LocalHorizonProfile Profile);

    private readonly Button localHorizon=new() { Text="Local horizon…", AutoSize=true };
    private readonly Button terrainSourceButton=new() { Text="PVGIS", AutoSize=true };
    private bool localTerrain;
    private void InitializeLocalProfile() {
        Controls.AddRange(new Control[] { localHorizon, terrainSourceButton });
        // The two buttons are placed to the left of the windows button, so layout is recalculated
        // whenever that button moves or the import button changes size.
        Resize+=delegate { Align(); }; windowButton.LocationChanged+=delegate { Align(); }; localHorizon.SizeChanged+=delegate { Align(); };
        Align();
        tips.SetToolTip(localHorizon,"Load a local angular skyline profile or geographic elevation raster for this observer. Profiles support TXT/CSV/DAT/HZN/HOR/HRZ/HORIZON/MASK, PVGIS or horizon JSON, and Stellarium polygonal landscape.ini / ZIP, as in Wettersonde. Example: azimuth;altitude then 0;5,90;2,180;8,270;3. Azimuth is North=0°, East=90°, clockwise; Stellarium/PVGIS units are converted. Elevation maps support adjoining uncompressed SRTM HGT tiles and geographic WGS84 ESRI ASCII ASC, with metre heights. Choose a search radius; the observer height comes from PVGIS plus2m. Raster results are cached; missing terrain is flagged. GeoTIFF/projected rasters must first be converted/reprojected. Sources are never modified.");
        tips.SetToolTip(terrainSourceButton,"Switch between the imported local horizon for this observer and cached PVGIS terrain. The imported profile is retained, so it can be selected again. Local profiles may include buildings and trees; PVGIS terrain does not. Terrain windows are recalculated for the selected profile.");
        // Selecting any .hgt or .asc file takes the raster path and uses all selected files;
        // otherwise exactly one profile file is read on a worker thread.
        localHorizon.Click+=async delegate {
            if(!LocalLocation(out double lat, out double lon)) { UserFailures.Record(new InvalidDataException("Calculate an ephemeris for an Earth station or geographic observer before attaching a local horizon."),"Local horizon","The previous horizon remains available.",null,false); return; }
            using OpenFileDialog dialog=new() { Title="Local horizon profile or elevation raster", Multiselect=true, Filter="Profiles and geographic elevation maps|*.txt;*.csv;*.dat;*.hzn;*.hor;*.hrz;*.horizon;*.mask;*.ini;*.json;*.zip;*.hgt;*.asc|Geographic elevation rasters|*.hgt;*.asc|All files|*.*" };
            if(UiText.ShowDialog(dialog,FindForm())!=DialogResult.OK) return;
            try {
                using var busy=Activity?.Invoke("Reading local horizon profile or elevation raster…");
                LocalHorizonProfile loaded;
                if(dialog.FileNames.Any(f => Path.GetExtension(f).Equals(".hgt",StringComparison.OrdinalIgnoreCase) || Path.GetExtension(f).Equals(".asc",StringComparison.OrdinalIgnoreCase))) {
                    double? radius=ChooseRasterRadius();
                    if(radius is null) return;
                    using CancellationTokenSource cancellation=new();
                    long revision=windowRevision;
                    double observerElevation=await TerrainHorizon.GetElevationAsync(lat,lon,cancellation.Token);
                    loaded=await ElevationRaster.ImportAsync(dialog.FileNames,lat,lon,observerElevation,radius.Value,cancellation.Token);
                    // A run change while sampling makes the imported profile stale, so it is not
                    // saved.
                    if(IsDisposed || revision!=windowRevision) return; // catalog/location changed while sampling
                } else {
                    if(dialog.FileNames.Length!=1) throw new InvalidDataException("Select one angular horizon profile, or a group of adjoining elevation rasters.");
                    loaded=await Task.Run(() => LocalHorizonProfiles.Read(dialog.FileName));
                }
                LocalHorizonProfiles.Save(lat,lon,loaded);
                // Both keys are cleared so LoadTerrainAsync and the window calculation cannot
                // short-circuit on the unchanged coordinates.
                terrainKey=""; windowKey=""; await LoadTerrainAsync(windowOptions);
                // Tells the host that CaptureSettings now returns different data.
                SettingsChanged?.Invoke();
            } catch(Exception ex) { UserFailures.Record(ex,"Importing local horizon","The previous horizon remains available. Check the file format and angle units.",null,false); }
        };
        // Without a saved profile the click acts like an import; otherwise it flips Enabled, and
        // TryLocalProfile then either applies the profile or falls through to PVGIS.
        terrainSourceButton.Click+=async delegate {
            if(!LocalLocation(out double lat,out double lon)) return;
            try {
                LocalHorizonProfile? saved=LocalHorizonProfiles.Load(lat,lon);
                if(saved==null) { localHorizon.PerformClick(); return; }
                LocalHorizonProfiles.Save(lat,lon,saved with { Enabled=!saved.Enabled });
                terrainKey=""; windowKey="";
                await LoadTerrainAsync(windowOptions);
                SettingsChanged?.Invoke();
            } catch(Exception ex) { UserFailures.Record(ex,"Changing horizon source","The current profile remains available.",null,false); }
        };
    }

    /// <summary>
    /// Returns the radius in kilometres (1 to 300, default 100), or null if the dialog is
    /// cancelled.
    /// </summary>
    private double? ChooseRasterRadius() {
        using Form dialog=new() { Text="Elevation raster horizon", AutoScaleMode=AutoScaleMode.Dpi, ClientSize=new(430,130),
            StartPosition=FormStartPosition.CenterParent, MinimizeBox=false, MaximizeBox=false, FormBorderStyle=FormBorderStyle.FixedDialog };
        Label prompt=new() { Text="Terrain search radius (km)", AutoSize=true, Left=12, Top=15 };
        NumericUpDown radius=new() { Minimum=1, Maximum=300, Value=100, Left=270, Top=12, Width=100 };
        Button calculate=new() { Text="Calculate",DialogResult=DialogResult.OK,Left=270,Top=80,Width=100 };
        Button cancel=new() { Text="Cancel",DialogResult=DialogResult.Cancel,Left=160,Top=80,Width=100 };
                    tips.SetToolTip(radius,"Select adjoining WGS84 SRTM HGT tiles or a geographic ESRI ASCII grid covering the observer and the chosen radius. Heights are metres; projected grids must be reprojected first. The observer elevation comes from cached PVGIS with2m eye height. The geometric skyline includes Earth curvature, excludes atmospheric refraction, and is cached by source content, location, elevation and radius. Missing terrain is explicitly flagged, never assumed flat.");
        tips.SetToolTip(prompt,"Select adjoining WGS84 SRTM HGT tiles or a geographic ESRI ASCII grid covering the observer and the chosen radius. Heights are metres; projected grids must be reprojected first. The observer elevation comes from cached PVGIS with2m eye height. The geometric skyline includes Earth curvature, excludes atmospheric refraction, and is cached by source content, location, elevation and radius. Missing terrain is explicitly flagged, never assumed flat.");
        tips.SetToolTip(calculate,"Select adjoining WGS84 SRTM HGT tiles or a geographic ESRI ASCII grid covering the observer and the chosen radius. Heights are metres; projected grids must be reprojected first. The observer elevation comes from cached PVGIS with2m eye height. The geometric skyline includes Earth curvature, excludes atmospheric refraction, and is cached by source content, location, elevation and radius. Missing terrain is explicitly flagged, never assumed flat.");
        tips.SetToolTip(cancel,"Keep the current terrain profile without importing a new elevation map.");
        dialog.Controls.AddRange(new Control[] { prompt, radius, calculate, cancel }); dialog.AcceptButton=calculate; dialog.CancelButton=cancel;
        UiText.Apply(dialog);
        return dialog.ShowDialog(FindForm())!=DialogResult.OK?null:(double)radius.Value;
    }

    /// <summary>
    /// Uses the same location rule as LoadTerrainAsync, so the profile is saved under the
    /// coordinates it will later be looked up with.
    /// </summary>
    private bool LocalLocation(out double lat,out double lon)
        => windowResult==null ? TerrainHorizon.TryLocation(windowOptions,observer,out lat,out lon)
           : TerrainHorizon.TryArchivedLocation(windowOptions,observer,windowResult.RunDirectory,out lat,out lon);

    /// <summary>
    /// A cache read error is logged and treated as no profile. A disabled or missing profile sets
    /// the label to PVGIS and returns false so the caller fetches PVGIS.
    /// </summary>
    private bool TryLocalProfile(double lat,double lon,string key) {
        LocalHorizonProfile? profile;
        try { profile=LocalHorizonProfiles.Load(lat,lon); }
        catch(Exception ex) { AppLog.Error("HORIZON-LOCAL-CACHE",ex); profile=null; }
        if(profile==null || !profile.Enabled) {
            localTerrain=false; terrainSourceButton.Text="PVGIS"; return false;
        }
        // Any PVGIS fetch in progress is cancelled, and the profile's points become the terrain at
        // once without a loading phase.
        terrainCancellation?.Cancel(); terrain=profile.Points; terrainKey=key; terrainLoading=false;
        localTerrain=true; terrainSourceButton.Text=UiText.T("Local");
        terrainMessage=UiText.T("Local horizon")+": "+profile.Name;
        LoadWindowsAsync(); Invalidate(); return true;
    }

    /// <summary>
    /// The local horizon button sits 5 pixels left of the windows button and the source button 5
    /// pixels left of that, neither going past the left margin of 6.
    /// </summary>
    private void Align() {
        localHorizon.SetBounds(Math.Max(6,windowButton.Left-localHorizon.Width-5),Math.Max(0,Height-63),localHorizon.Width,Math.Max(24,localHorizon.Height));
        terrainSourceButton.SetBounds(Math.Max(6,localHorizon.Left-terrainSourceButton.Width-5),localHorizon.Top,terrainSourceButton.Width,24);
    }
}
