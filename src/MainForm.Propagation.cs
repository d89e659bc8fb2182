/*
 * Drives the form's background work around a fitted orbit: moving the orbit view's time marker,
 * launching a separate external program with the current observations, importing pasted
 * observations, choosing a planetary ephemeris file, and the shared pause and cancel controls.
 * Time-marker requests are coalesced. RequestOrbitEpoch stores only the latest date, cancels the
 * running job and starts one CalculateOrbitTimes loop, which drains pendingOrbitTime and caches
 * the resulting scenes by fit, provider stamp and date. The loop compares the shared counters
 * orbitTimeRevision and objectRevision after each await, so it drops results that a newer request
 * or a different object has replaced. UpdatePropagationControls reads the same task fields to
 * enable the pause and cancel buttons in all three tabs.
 */
using System.Globalization;
namespace FindOrbGui;
sealed partial class MainForm:Form{
    /// <summary>
    /// Only the newest date is kept, so an older pending date is overwritten. Bumping
    /// orbitTimeRevision lets a loop still waiting on an earlier job treat that result as stale.
    /// The running job is cancelled rather than awaited, and a second loop starts only when none is
    /// active.
    /// </summary>
    void RequestOrbitEpoch(double epoch){
        pendingOrbitTime=epoch;orbitView.MarkTimePending();orbitTimeRevision++;orbitEpochCancellation?.Cancel();
        if(orbitTimeTask==null||orbitTimeTask.IsCompleted)orbitTimeTask=CalculateOrbitTimes();
        UpdatePropagationControls();
    }
    /// <summary>
    /// Task.Yield lets the caller store the returned task before the loop touches shared fields.
    /// Any exception stops the loop and marks the time as failed in the view. The finally block
    /// clears orbitTimeTask and, if a date is still pending, posts a restart through BeginInvoke so
    /// the restart runs after this task has completed.
    /// </summary>
    async Task CalculateOrbitTimes(){
        // objectVersion is captured once per loop. A later object change breaks out of the loop,
        // and the restart then captures the new revision.
        await Task.Yield();long objectVersion=objectRevision;
        try{
            while(pendingOrbitTime.HasValue){
                double date=pendingOrbitTime.GetValueOrDefault();
                // Breaking here keeps pendingOrbitTime set, so the finally block schedules a new
                // loop for the new object instead of dropping the request.
                if(IsDisposed||objectVersion!=objectRevision)break;
                // The date is cleared before any await, so a request that arrives during the job
                // sets it again and keeps the loop going. A missing fit or missing options ends
                // the loop with the date already consumed.
                pendingOrbitTime=null;long revision=orbitTimeRevision;var state=ActiveObject;if(state?.Fit==null||state.FitOptions==null)return;
                // A fit model whose name begins with "<" is rejected. The exception reaches the
                // outer catch, which stops the loop and reports the error.
                if(state.FitModel.StartsWith("<",StringComparison.Ordinal))throw new InvalidDataException("Verify the imported/stale orbit with Full step or an automatic ephemeris calculation before moving its time marker.");
                // Formatting with "R" and the invariant culture gives the same round-trippable
                // text on any locale. A changed fit hash or provider stamp therefore never reuses
                // an old scene.
                string key=state.FitHash+"/"+state.ProviderStamp+"/"+date.ToString("R",CultureInfo.InvariantCulture);
                // A cache hit shows the stored scene at once and moves on without running a job.
                // When elements are synchronised, the propagated trajectory is added to the shown
                // scene.
                if(orbitTimeScenes.TryGetValue(key,out var scene)){if(showingOrbit)orbitView.ShowTimeScene(orbitView.SyncElements&&propagatedOrbitScene!=null?scene.WithTrajectory(propagatedOrbitScene):scene);continue;}
                // Each job gets its own folder named by a new GUID, so repeated jobs do not share
                // an epoch file.
                string dir=Path.Combine(AppPaths.Home,"work","orbit-time",Guid.NewGuid().ToString("N"));Directory.CreateDirectory(dir);string epochFile=Path.Combine(dir,"epoch.txt");File.WriteAllText(epochFile,date.ToString("R",CultureInfo.InvariantCulture));
                // The fit's environment is copied, so the fit's own options stay unchanged. The
                // initializer then sets the GUI_ entries and overwrites any existing entries with
                // these keys; GUI_ELEMENT_EPOCH_FILE points at the file just written.
                var env=new Dictionary<string,string>(state.FitOptions.Environment.ToDictionary(p => p.Key, p => p.Value)){["GUI_ACTION"]="",["GUI_ELEMENT_CENTER"]="0",["GUI_ELEMENT_EPOCH_FILE"]=epochFile,["GUI_ELEMENT_TIMESCALE"]="UTC",["GUI_ORBIT_STATES"]="1",["GUI_INTERACTIVE_EPOCH"]="1",["GUI_ORBIT_MARKER_ONLY"]="1"};
                // `with` produces a modified copy of the options record. The token is published in
                // orbitEpochCancellation so RequestOrbitEpoch can cancel this job, and `using var`
                // disposes it at the end of each pass.
                var epochOptions=UseAppliedFit(state.FitOptions with{Environment=env,ExtraFullSteps=0,EphemerisStation=null},state.Fit);using var token=new CancellationTokenSource();orbitEpochCancellation=token;CalculationResult result;
                // CalculationOverride, when set, replaces the job runner and receives no token.
                // Cancellation from this job's own token only resumes the loop with whatever date
                // is now pending. The finally clears the shared field only if it still holds this
                // token, so a newer job's token survives.
                try{result=CalculationOverride==null?await CalculationJobs.RunAsync(Path.Combine(state.Fit.RunDirectory,"observations.obs"),epochOptions,token.Token):await CalculationOverride(Path.Combine(state.Fit.RunDirectory,"observations.obs"),epochOptions);}
                catch(OperationCanceledException) when(token.IsCancellationRequested){continue;}finally{if(orbitEpochCancellation==token)orbitEpochCancellation=null;}
                // After the await, a changed object or closed form discards the result and ends
                // the loop. A newer request skips loading this stale result and proceeds to the
                // newer date.
                if(objectVersion!=objectRevision||IsDisposed)return;if(revision!=orbitTimeRevision)continue;
                // The snapshot is read from the fit's and the job's run directories on the thread
                // pool, keeping the UI responsive while files load.
                var loaded=await Task.Run(()=>OrbitScene.LoadTimeSnapshot(state.Fit.RunDirectory,result.RunDirectory,epochOptions.JplFile));
                // The scene is cached even when it is not shown, so returning to this date later
                // is a cache hit. Status and session save happen only when the scene is displayed.
                orbitTimeScenes[key]=loaded;if(revision==orbitTimeRevision&&showingOrbit){orbitView.ShowTimeScene(orbitView.SyncElements&&propagatedOrbitScene!=null?loaded.WithTrajectory(propagatedOrbitScene):loaded);status.Text="Orbit time: "+loaded.Epoch+" · integrated fitted state; planets from DE430";QueueSessionSave();}
            }
        }catch(Exception ex){AppLog.Error("ORBIT-TIME",ex);if(!IsDisposed){orbitView.TimeFailed();status.Text=$"[{Stamp()}] Orbit time stopped/error: {ex.Message} · chat=my_find_orbit";}}
        finally{orbitTimeTask=null;if(!IsDisposed){UpdatePropagationControls();if(pendingOrbitTime.HasValue&&IsHandleCreated)BeginInvoke(new Action(()=>{if(pendingOrbitTime.HasValue&&(orbitTimeTask==null||orbitTimeTask.IsCompleted))orbitTimeTask=CalculateOrbitTimes();}));}}
    }
    /// <summary>
    /// Applies the availability styling now, adds a right-click menu for locating the executable,
    /// and searches for it in the background once the form is first shown, so startup is not
    /// blocked.
    /// </summary>
    void InitializeOriginalGui(Button button){
        originalGuiButton=button;
        SetOriginalAvailability();
        var menu=new UiContextMenu();menu.Items.Add("Locate original Find_Orb…",null,(_,__)=>LocateOriginalGui());button.ContextMenuStrip=menu;
        Shown+=async (_,__)=>{originalExecutable=await Task.Run(OriginalGui.Find);if(!IsDisposed)SetOriginalAvailability();};
    }
    /// <summary>
    /// A null button means initialisation has not happened, so nothing is styled. Colour,
    /// accessible description and tooltip all depend only on whether originalExecutable is null.
    /// </summary>
    void SetOriginalAvailability(){if(originalGuiButton==null)return;originalGuiButton.ForeColor=originalExecutable==null?SystemColors.GrayText:SystemColors.ControlText;originalGuiButton.AccessibleDescription=originalExecutable==null?"Original Find_Orb not located; click to choose its executable.":"Launch original Windows Find_Orb with the current observations.";tooltips.SetToolTip(originalGuiButton,originalExecutable==null?"Open Bill Gray's real original Windows Find_Orb window with the current observations. The original GUI has not been located. Click for an explanation and a file chooser, or right-click to locate its executable.":"Open Bill Gray's real original Windows Find_Orb window with the current observations, including companion records and manual exclusions. It runs separately in an isolated working folder. Changes there are not automatically imported into OrbitWorkbench. Right-click to choose another executable.");}
    /// <summary>
    /// Returns true only when the user picks a file and Remember succeeds. A failure shows a
    /// warning and leaves originalExecutable unchanged.
    /// </summary>
    bool LocateOriginalGui(){using var dialog=new OpenFileDialog{Title="Locate original Windows Find_Orb",Filter="Windows program (*.exe)|*.exe",CheckFileExists=true};if(UiText.ShowDialog(dialog,this)!=DialogResult.OK)return false;try{OriginalGui.Remember(dialog.FileName);originalExecutable=dialog.FileName;SetOriginalAvailability();return true;}catch(Exception ex){Notice(ex.Message,MessageBoxIcon.Warning);return false;}}
    async Task OpenOriginalGui(){
        // launchingOriginal ignores repeat clicks while a launch is in progress, and the finally
        // block resets it.
        if(launchingOriginal)return;launchingOriginal=true;
        try{
            // The search runs again on every launch, so a program moved or removed since startup
            // is noticed.
            originalExecutable=await Task.Run(OriginalGui.Find);SetOriginalAvailability();
            // When the program is not found, the launch continues only if the user answers Yes and
            // then picks a file; either refusal ends it silently.
            if(originalExecutable==null&&(UiMessage.Show(this,NoticeText("Original opens Bill Gray's real Windows Find_Orb application in a separate window with the current observations. This optional program was not found. Locate its executable on your disk now?"),"OrbitWorkbench",MessageBoxButtons.YesNo,MessageBoxIcon.Information)!=DialogResult.Yes||!LocateOriginalGui()))return;
            if(objectDocument==null||currentFile==null){Notice("Load observations before opening the original Find_Orb window.",MessageBoxIcon.Information);return;}
            using(status.Work("Preparing observations for original Windows Find_Orb…")){
                // The snapshot includes current exclusions and sigma overrides, so the external
                // program sees the same data set as the form.
                string snapshot=objectDocument.Snapshot(excluded,sigmaOverrides);var executable=originalExecutable!;string jpl=CoreService.DefaultJplFile;
                // Observatory data is updated in the executable's own folder before the working
                // folder is prepared.
                status.Text="Checking and updating observatory data for original Find_Orb…";await StationDataManager.EnsureOriginalAsync(snapshot,Path.GetDirectoryName(executable)!);
                // Disposing the Process object at the end of the block releases only its handle;
                // the launched program keeps running.
                string workDirectory=await Task.Run(()=>OriginalGui.Prepare(executable,snapshot,jpl));using var process=OriginalGui.Launch(executable,workDirectory);
                AppLog.Write("ORIGINAL-GUI",$"pid={process.Id}; executable={executable}; working_directory={workDirectory}");status.Text="["+Stamp()+"] "+UiText.T("Original Windows Find_Orb opened with the current observations.");
            }
        }catch(Exception ex){AppLog.Error("ORIGINAL-GUI chat=my_find_orbit",ex);Notice(ex.Message,MessageBoxIcon.Warning);}
        finally{launchingOriginal=false;}
    }
    async Task NewObjectFromClipboard(){
        // importPending blocks overlapping imports. A running automatic view calculation is
        // stopped and awaited first, so isBusy is checked only afterwards.
        if(importPending)return;if(automaticViewTask is{IsCompleted:false}pending){RequestStop();await pending;}
        if(isBusy){status.Text="Stop the current calculation before pasting observations. Clipboard and observations are retained.";return;}
        // Element prefetch is paused during the dialog and rescheduled in the finally block, even
        // on cancellation or error.
        elementPrefetchDelay.Stop();try{
            // A clipboard read failure is logged, and the dialog then opens with empty text.
            string text="";try{if(Clipboard.ContainsText())text=Clipboard.GetText();}catch(Exception ex){AppLog.Error("CLIPBOARD-READ",ex);}
            using var dialog=new PasteObjectDialog(text);if(UiText.ShowDialog(dialog,this)==DialogResult.OK&&dialog.PreparedSnapshot!=null)await ImportPreparedObservations(dialog.PreparedSnapshot,dialog.PreparedSnapshot);
        }finally{ScheduleElementPrefetch();}
    }
    /// <summary>
    /// Does nothing when the clipboard holds no text.
    /// </summary>
    Task PasteObservations()=>Clipboard.ContainsText()?AppendObservationText(Clipboard.GetText()):Task.CompletedTask;
    /// <summary>
    /// Calculated rows are grouped by their exact 80-column line into queues, so duplicates are
    /// matched in order. For example, two identical lines with one calculated row give the first
    /// line the calculated row and the second a placeholder.
    /// </summary>
    void FillPendingObservations(IReadOnlyList<ObservationRow>? calculated=null){
        if(objectDocument==null)return;var computed=(calculated??Array.Empty<ObservationRow>()).GroupBy(r=>r.Obs80).ToDictionary(g=>g.Key,g=>new Queue<ObservationRow>(g));rows.Clear();
        // Placeholders have NaN residuals, a station code from columns 78–80 and date text from
        // columns 16–32, so each line needs at least 80 characters. Included is always recomputed
        // from the excluded set, overriding the calculated row's flag.
        foreach(string line in objectDocument.SelectedMeasurements)rows.Add((computed.TryGetValue(line,out var q)&&q.Count>0?q.Dequeue():new ObservationRow(line,true,double.NaN,double.NaN,double.NaN,null,null,null,null,line.Substring(77,3),line[15..32].Trim())) with{Included=!excluded.Contains(line)});
        RenderLines();LoadStationNotes("");scatterView.SetData(rows,stationColors,colorsEnabled);
    }
    /// <summary>
    /// Asteroid provider index 1 with the Asteroids perturbation checked returns installer item 3's
    /// target regardless of dates.
    /// </summary>
    string RequiredPlanetaryFile(){if(asteroidProvider.SelectedIndex==1&&perturbations["Asteroids"].Checked)return AstronomyDataInstaller.Target(AstronomyDataInstaller.Items[3]);
        // Only finite element and encounter bounds enter the date span.
        var values=new List<double>();var state=ActiveObject;if(state!=null)foreach(double? candidate in new[]{state.ElementStart,state.ElementEnd,state.EncounterStart,state.EncounterEnd})if(candidate is double y&&double.IsFinite(y))values.Add(y);
        try{
            // Start text beginning with "JD" is parsed as a Julian number, otherwise as an
            // astronomical date. If both parses fail, the picker's value stays.
            double start=SelectedEphemerisJulian();if(ephemStart.Text.Trim() is {Length:>0}t){if(t.StartsWith("JD",StringComparison.OrdinalIgnoreCase)&&double.TryParse(t[2..].Trim(),NumberStyles.Float,CultureInfo.InvariantCulture,out double j))start=j;else if(AstronomicalDate.TryParse(t,out var d))start=d.Julian;}
            // An invalid start throws before it is added. The catch below then drops the ephemeris
            // range but keeps element and encounter dates already collected.
            if(!double.IsFinite(start))throw new InvalidDataException("Invalid ephemeris epoch.");values.Add(start);
            // Without an explicit end, the last epoch is start+(count-1)*step. For example, start
            // 2460000.5 with 11 steps of 1 day gives 2460010.5. A zero or unparsable count adds
            // nothing.
            if(ephemEndEnabled.Checked)values.Add(SelectedEphemerisJulian(true));
            else if(int.TryParse(ephemSteps.Text,NumberStyles.Integer,CultureInfo.InvariantCulture,out int count)&&count>0){double last=start+(count-1)*EphemerisTiming.StepDays(ephemStep.Text);if(double.IsFinite(last))values.Add(last);}
        }catch(Exception ex)when(ex is InvalidDataException or ArgumentOutOfRangeException or FormatException){}
        // With no dates collected the default file is returned; otherwise the provider choice
        // depends only on the earliest and latest dates.
        return values.Count==0?CoreService.DefaultJplFile:AstronomyProviderSelection.Choose(values.Min(),values.Max());
    }
    void InitializePropagationControls(){
        foreach(var host in new Control[]{elementsView,orbitView,encountersView}){
            // Each of the three tabs gets its own pause and cancel pair, and every pair drives the
            // same runner state.
            var pause=new Button{Text="Ⅱ",Width=32,Height=23,UseVisualStyleBackColor=false};var cancel=new Button{Text="■",Width=32,Height=23};host.Controls.AddRange(new Control[]{pause,cancel});pause.BringToFront();cancel.BringToFront();propagationButtons.Add((pause,cancel));
            // Buttons stay at the top right using DPI-scaled offsets and are placed again on
            // resize or font change.
            void Place(){pause.Location=new Point(host.ClientSize.Width-Dpi(96),Dpi(4));cancel.Location=new Point(host.ClientSize.Width-Dpi(58),Dpi(4));}
            host.Resize+=(_,__)=>Place();host.FontChanged+=(_,__)=>Place();Place();
            tooltips.SetToolTip(pause,"Pause or resume the shared Elements, Orbit and Encounters calculation. Completed results and the exact numerical state are retained. Camera movement and the date slider remain usable. The same pause state appears in all three tabs.");
            tooltips.SetToolTip(cancel,"Cancel the shared Elements, Orbit and Encounters calculation, including automatic extension and pending orbit dates. Completed results remain available. This differs from Pause: continuing requires a new calculation request.");
            // Pause toggles the runner's pause flag, while cancel goes through
            // RequestStopCore(true).
            pause.Click+=(_,__)=>{NativeProcessRunner.SetPaused(!NativeProcessRunner.IsPaused);UpdatePropagationControls();};
            cancel.Click+=(_,__)=>{RequestStopCore(true);UpdatePropagationControls();};
        }
        // The handler is removed when the form closes, so runner activity no longer reaches the
        // closed form.
        NativeProcessRunner.ActivityChanged+=PropagationActivityChanged;FormClosed+=(_,__)=>NativeProcessRunner.ActivityChanged-=PropagationActivityChanged;UpdatePropagationControls();
    }
    /// <summary>
    /// BeginInvoke moves the update onto the UI thread. An InvalidOperationException from a handle
    /// destroyed between the check and the call is ignored.
    /// </summary>
    void PropagationActivityChanged(){if(!IsDisposed&&IsHandleCreated)try{BeginInvoke(new Action(UpdatePropagationControls));}catch(InvalidOperationException){}}
    void UpdatePropagationControls(){
        bool enabled=isBusy||NativeProcessRunner.IsRunning||automaticViewTask is{IsCompleted:false}||orbitTimeTask is{IsCompleted:false}||orbitEncounterTask is{IsCompleted:false};
        // With nothing running, the pause flag is cleared, so the next calculation does not start
        // paused.
        if(!enabled&&NativeProcessRunner.IsPaused)NativeProcessRunner.SetPaused(false);
        foreach(var buttons in propagationButtons){
            // Pause additionally requires the runner to be Available; cancel needs only activity.
            buttons.Pause.Enabled=enabled&&NativeProcessRunner.Available;buttons.Cancel.Enabled=enabled;
            buttons.Pause.Text=NativeProcessRunner.IsPaused?"▶":"Ⅱ";buttons.Pause.BackColor=NativeProcessRunner.IsPaused?Color.RoyalBlue:SystemColors.Control;buttons.Pause.ForeColor=NativeProcessRunner.IsPaused?Color.White:SystemColors.ControlText;
        }
        // While paused, every update overwrites the status text with the paused message.
        elementsView.SetComputationPaused(NativeProcessRunner.IsPaused,enabled);if(NativeProcessRunner.IsPaused)status.Text="Paused · Elements / Orbit / Encounters · Resume continues the same calculation.";
    }
    void InitializeStationScope(){stationBox.Controls.Add(allStationNotes);allStationNotes.CheckedChanged+=(_,__)=>RefreshSelectedStation();
        // The checkbox is right-aligned with a scaled margin but never placed left of 220 scaled
        // pixels.
        stationBox.Resize+=(_,__)=>{allStationNotes.Left=Math.Max(Dpi(220),stationBox.ClientSize.Width-allStationNotes.PreferredSize.Width-Dpi(34));allStationNotes.BringToFront();};
        Explain(allStationNotes,"Show the station metadata from every observation in the selected object combination, including excluded measurements. Off: show only the selected observation's station. Bill Gray details.txt and scopes.txt remain the preferred telescope source; original imported headers are retained separately.");}
    /// <summary>
    /// Imported header lines are appended only to stations already in stationNotes; stations
    /// without a note get none.
    /// </summary>
    void MergeSelectedStationHeaders(){
        if(objectDocument==null)return;
        foreach(var(station,lines)in objectDocument.SelectedStationMetadata())
            if(stationNotes.TryGetValue(station,out string? current)&&lines.Length>0)stationNotes[station]=current+Environment.NewLine+UiText.T("Imported observation headers")+":"+Environment.NewLine+string.Join(Environment.NewLine,lines.Select(s=>"   "+s));
        // The combined-notes checkbox is reset only when the selected objects change, checked when
        // more than one is selected. Otherwise the user's choice is kept.
        string key=string.Join("/",objectDocument.SelectedObjects.Select(o=>o.Key));if(key!=stationSelectionKey){stationSelectionKey=key;allStationNotes.Checked=objectDocument.SelectedCount>1;}
    }
    /// <summary>
    /// Returns false when the combined view is off, leaving single-station display to the caller.
    /// Otherwise it lists every note, sorted case-insensitively by station.
    /// </summary>
    bool ShowCombinedStationNotes(){
        if(!allStationNotes.Checked)return false;stationDetails.Clear();
        foreach((string? station,string? note)in stationNotes.OrderBy(p=>p.Key,StringComparer.OrdinalIgnoreCase)){
            // Only the selected station's note is coloured, and only when colours are enabled.
            stationDetails.SelectionStart=stationDetails.TextLength;stationDetails.SelectionColor=colorsEnabled&&station==selectedStation&&stationColors.TryGetValue(station,out Color c)?c:SystemColors.WindowText;
            stationDetails.AppendText(note+Environment.NewLine+Environment.NewLine);
        }
        // The caret returns to the top, so the list opens at the first station.
        stationDetails.SelectionLength=0;stationDetails.SelectionStart=0;stationDetails.ScrollToCaret();stationBox.Text=UiText.T("Station data / notes")+" · "+stationNotes.Count+" "+UiText.T("stations");return true;
    }
    /// <summary>
    /// Index 1 is UTC and index 0 is local time; any other index uses observerTimeZone.
    /// </summary>
    TimeZoneInfo EphemerisDisplayZone=>ephemTimeZone.SelectedIndex==1?TimeZoneInfo.Utc:ephemTimeZone.SelectedIndex==0?TimeZoneInfo.Local:observerTimeZone;
    /// <summary>
    /// Orbit and encounter pickers show UTC, while ephemeris pickers follow EphemerisDisplayZone.
    /// Calendar menus convert a chosen UTC date into that zone before writing, and clock menus
    /// write the date as given.
    /// </summary>
    void InitializeTimeMenus(){
        foreach(Control picker in orbitView.TimeInputs)AttachObservationMenu(picker,()=>orbitView.TargetJulian,date=>orbitView.ChooseTargetJulian(date),()=>TimeZoneInfo.Utc);
        AttachObservationMenu(ephemClock,()=>EphemerisTiming.Combine(ephemCalendar,ephemClock).Julian,date=>ephemCalendar.JulianValue=ephemClock.JulianValue=date,()=>EphemerisDisplayZone);
        AttachObservationMenu(ephemEndClock,()=>EphemerisTiming.Combine(ephemEndCalendar,ephemEndClock).Julian,date=>ephemEndCalendar.JulianValue=ephemEndClock.JulianValue=date,()=>EphemerisDisplayZone);
        AttachAstronomicalTimeMenu(ephemCalendar,()=>EphemerisTiming.Combine(ephemCalendar,ephemClock).Julian,date=>ephemCalendar.JulianValue=ephemClock.JulianValue=UtcToCivilZone(date,EphemerisDisplayZone),()=>EphemerisDisplayZone);
        AttachAstronomicalTimeMenu(ephemEndCalendar,()=>EphemerisTiming.Combine(ephemEndCalendar,ephemEndClock).Julian,date=>ephemEndCalendar.JulianValue=ephemEndClock.JulianValue=UtcToCivilZone(date,EphemerisDisplayZone),()=>EphemerisDisplayZone);
        AttachObservationMenu(encountersView.StartUtc,()=>encountersView.StartUtc.JulianValue,date=>encountersView.StartUtc.JulianValue=date,()=>TimeZoneInfo.Utc);
        AttachObservationMenu(encountersView.EndUtc,()=>encountersView.EndUtc.JulianValue,date=>encountersView.EndUtc.JulianValue=date,()=>TimeZoneInfo.Utc);
    }
    /// <summary>
    /// The menu is rebuilt on every opening, so it shows the current value in the current zone. A
    /// Local DateTime is converted to UTC first, and any other kind is treated as UTC. A conversion
    /// failure appears as a disabled item.
    /// </summary>
    void AttachTimeMenu(Control control,Func<DateTime> current,Action<DateTime> choose,Func<TimeZoneInfo> zone){
        long request=0;var menu=new UiContextMenu{};
        control.ContextMenuStrip=menu;
        menu.Opening+=(_,__)=>{
            ++request;var menuItems=menu.Items;menuItems.Clear();
            DateTime d=current();
            TimeZoneInfo display=zone();try{DateTime converted=d;if(!ReferenceEquals(display,TimeZoneInfo.Utc))converted=TimeZoneInfo.ConvertTimeFromUtc(d.Kind==DateTimeKind.Local?d.ToUniversalTime():DateTime.SpecifyKind(d,DateTimeKind.Utc),display);
                menuItems.Add(new ToolStripMenuItem("Editable date and time: "+converted.ToString("dd MMMM yyyy HH:mm:ss",CultureInfo.InvariantCulture)){Enabled=false});
            }catch(Exception exception){menuItems.Add(new ToolStripMenuItem("Editable date unavailable: "+exception.Message){Enabled=false});}
        };
    }}
