/*
 * Extends the main form with an about dialog, DPI-aware re-layout, management of the
 * orbital-element epoch range, and loading of ephemeris presets. Layout works from designer bounds
 * of undocked controls, captured once and rescaled from 96 DPI each time the DPI is applied.
 * Element-range events write the requested range and sigma limit into the active ObjectViewState,
 * then ask for an automatic view and a session save. The static helpers read the series CSV
 * (header skipped, epoch in the first column) and the sibling uncertainty CSV to widen or stop
 * that range. Preset loading applies JSON to the controls and restores the captured values if any
 * step fails.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace FindOrbGui;

internal sealed partial class MainForm : Form
{
    /// <summary>
    /// Builds a fixed-size modal dialog from a version label, two link labels and a licence label;
    /// the local Link function positions each link and adds it to the dialog.
    /// </summary>
    private void ShowAbout()
    {
        using Form dialog = new()
        {
            Text = "About OrbitWorkbench", Size = new(635,300), StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false, MaximizeBox = false
        };
        LinkLabel Link(string title, string address, int top)
        {
            LinkLabel link = new() { Text = title + "  " + address, Left = 18, Top = top, Width = 590, Height = 25 };
            // The captured address goes to ShellOpen.Start with UseShellExecute set, so the
            // operating system's default handler opens it rather than it being run as an
            // executable.
            link.LinkClicked += (_, _) => ShellOpen.Start(new ProcessStartInfo(address) { UseShellExecute = true });
            dialog.Controls.Add(link);
            return link;
        }
        // The capacity line compares the calculation worker maximum with the number of logical
        // processors on this machine.
        Label message = new()
        {
            Text = "OrbitWorkbench " + AppVersion +
                "\nGUI and integration: Alnelix Rentalix · SolvoLix" +
                "\nOrbit determination core: Dana Holt · Project Pluto" +
                $"\nCalculation capacity: {CalculationWorkers.MaximumWorkers}/{Environment.ProcessorCount} logical processors" +
                "\nContact: contact@orbitworkbench.example",
            Left = 18, Top = 21, Width = 590, Height = 88
        };
        dialog.Controls.Add(message);
        Link("Dana Holt's source on GitHub:", "https://github.com/dana-holt/find_orb", 137);
        Link("Project Pluto:", "https://www.projectpluto.com/find_orb.htm", 167);
        Label licence = new()
        {
            Text = "Dana Holt's Find_Orb source is licensed under GPL-2.0-or-later. Astronomy data are downloaded directly from their providers. Offline atlas: d3-celestial BSD license in atlas/LICENSE.",
            Left = 18, Top = 208, Width = 590, Height = 65
        };
        dialog.Controls.Add(licence);
        // The dialog is owned by this form, and the using declaration disposes it once ShowDialog
        // returns.
        UiText.ShowDialog(dialog, this);
    }
    internal int LayoutDpi => displayDpi;
    /// <summary>
    /// Converts a 96-DPI designer value to device pixels: at 144 DPI, 20 becomes 30; at 120 DPI, 6
    /// gives 7.5, which Math.Round (round-half-to-even) makes 8.
    /// </summary>
    private int Dpi(int logical) => (int)Math.Round(logical * displayDpi / 96d);
    /// <summary>
    /// Bounds are captured before any scaling so they stay at designer values. The HandleCreated
    /// hook covers a handle created later, and the direct call covers one that already exists.
    /// </summary>
    private void InitializeDisplayLayout()
    {
        CaptureDisplayBounds(this);
        HandleCreated += (_, _) => ApplyDisplayDpi(DisplayDpi.Of(this));
        if (IsHandleCreated) ApplyDisplayDpi(DisplayDpi.Of(this));
    }
    private void CaptureDisplayBounds(Control parent)
    {
        foreach (Control child in parent.Controls)
        {
            // Docked controls are skipped because docking sizes them. The recursion reaches nested
            // containers, and the dictionary key means a second capture overwrites rather than
            // duplicates.
            if (child.Dock == DockStyle.None) displayDesignBounds[child] = child.Bounds;
            CaptureDisplayBounds(child);
        }
    }
    private void ApplyDisplayDpi(int dpi)
    {
        // Ignores a disposed form and any call made while a pass is already running. The flag is
        // cleared in finally so an exception cannot leave scaling blocked.
        if (IsDisposed || applyingDisplayDpi) return;
        applyingDisplayDpi = true;
        // DPI values below 96 are raised to 96, so controls never shrink below their designer
        // size.
        displayDpi = Math.Max(96, dpi);
        SuspendLayout();
        try
        {
            foreach (var (control, rect) in displayDesignBounds)
            {
                if (control.IsDisposed) continue;
                // Height starts from the scaled designer height, for example 20 at 144 DPI gives
                // 30, and captioned one-line controls may then raise it.
                int height = Dpi(rect.Height);
                if (control is Button || control is CheckBox || control is RadioButton ||
                    control is TextBox { Multiline: false } || (control is Label label && !string.IsNullOrWhiteSpace(label.Text)))
                {
                    // Designer pixels assume 96 DPI. Preserve its caption
                    // metrics instead of scaling one-line controls into a
                    // blank clipping sliver at 125 % or 150 % displays.
                    height = Math.Max(height, control.Font.Height + Dpi(6));
                }
                // Position and width always come from the stored designer rectangle, not the
                // current bounds, so repeated DPI changes do not compound.
                control.SetBounds(Dpi(rect.X), Dpi(rect.Y), Dpi(rect.Width), height);
            }
            // ListBox measures each row itself; without refreshing its
            // private cache it may clip the first marker at 150%.
            observations.ItemHeight = observations.Font.Height + Dpi(2);
            var screen = Screen.FromControl(this).WorkingArea;
            // While an unpinned object window is open, 180 logical px are kept free at the right
            // of the working area. At 96 DPI on a 1920 px wide area starting at 0, workbenchRight
            // is 1740.
            int workbenchRight = screen.Right - (objectWindow is { IsDisposed: false, IsPinned: false } ? Dpi(180) : 0);
            int workbenchWidth = Math.Max(1, workbenchRight - screen.Left);
            // The 1180×680 logical minimum is capped to the free area so the minimum size never
            // exceeds what the screen can show.
            MinimumSize = new(Math.Min(Dpi(1180), workbenchWidth), Math.Min(Dpi(680), screen.Height));
            if (WindowState == FormWindowState.Normal)
            {
                int width = Math.Min(Width, workbenchWidth), height = Math.Min(Height, screen.Height);
                // Size is clamped first, then position, so the window stays on the working area.
                // When the strip is reserved, the left bound also moves right by the scaled 180
                // px.
                Bounds = new(Math.Clamp(Left, screen.Left + (workbenchRight == screen.Right ? 0 : Dpi(180)), screen.Right - width),
                    Math.Clamp(Top, screen.Top, screen.Bottom - height), width, height);
            }
        }
        finally { ResumeLayout(false); applyingDisplayDpi = false; }
        // Layout was resumed without performing it, so ResizeLayout does the relayout here.
        // Maximized bounds and the object window are then refreshed, and every view repaints at
        // the new scale.
        ResizeLayout();
        UpdateMaximizedBounds();
        objectWindow?.Follow(this);
        foreach (var view in new Control[] { orbitView, scatterView, skyView, elementsView, horizonView })
            view.Invalidate();
        AppLog.Write("DISPLAY-DPI",$"dpi={displayDpi}; bounds={Bounds}; client={ClientSize}; monitor={Screen.FromControl(this).DeviceName}");
    }
    /// <summary>
    /// The centre combo index and the view's centre code differ by 2 (index 2 is code 0, index 0 is
    /// code −2). The two handlers keep the combo and the view in step in both directions.
    /// </summary>
    private void InitializeElementRange()
    {
        elementsView.ConfigureCenter(center.SelectedIndex - 2);
        elementsView.CenterRequested += code =>
        {
            // Setting SelectedIndex also raises the SelectedIndexChanged handler registered below,
            // which configures the view with the same code.
            center.SelectedIndex = code + 2;
            elementsView.ConfigureCenter(code);
            RequestAutomaticView("Elements");
            QueueSessionSave();
        };
        center.SelectedIndexChanged += (_,_) => elementsView.ConfigureCenter(center.SelectedIndex - 2);
        // A manual range request turns off run-to-limit mode and clears the stop text and both
        // side-stop flags. A later automatic extension therefore starts from the new range, not
        // from an old stop.
        elementsView.RangeRequested += (first,last,automatic,limit) =>
        {
            var state = ActiveObject;
            if (state is null) return;
            state.ElementUntilLimit = false;
            state.ElementStart = first;
            state.ElementEnd = last;
            state.ElementAuto = automatic;
            state.ElementSigmaLimitAu = limit;
            state.ElementAutoStop = "";
            state.ElementAutoLeftStopped=state.ElementAutoRightStopped=false;
            RequestAutomaticView("Elements");
            QueueSessionSave();
        };
        elementsView.PropagateToLimitRequested += limit =>
        {
            var state = ActiveObject;
            if (state is null) { elementsView.ShowMessage("No observations loaded. Use Open… or MPC… first."); return; }
            // Turns on both automatic and run-to-limit mode and clears every previous stop,
            // including the one shown in the view, before requesting a recalculation.
            state.ElementAuto = true; state.ElementUntilLimit = true; state.ElementSigmaLimitAu = limit;
            state.ElementAutoStop=""; state.ElementAutoLeftStopped=state.ElementAutoRightStopped=false; elementsView.ShowStop("");
            RequestAutomaticView("Elements"); QueueSessionSave();
        };
    }
    /// <summary>
    /// Returns true when another extension pass should be computed. Each side whose edge lies
    /// within six months of the supported calendar bounds is marked stopped, and the mode ends once
    /// both sides are stopped. Each open side is pushed outward by PropagationWindow.Days, using
    /// the uncertainty envelope and the limit, with that side's six-month day count as the last
    /// argument.
    /// </summary>
    private static bool ExtendElementsToLimit(ObjectViewState state)
    {
        if (!state.ElementUntilLimit || !File.Exists(state.SeriesPath)) return false;
        // Any line whose first field is not an invariant-culture number makes double.Parse throw.
        var epochs = File.ReadLines(state.SeriesPath).Skip(1).Select(x => double.Parse(x.Split(',')[0], CultureInfo.InvariantCulture)).ToArray();
        if (epochs.Length==0) return false;
        var left=ElementEpochPlan.Civil(epochs.Min()); var right=ElementEpochPlan.Civil(epochs.Max());
        if (left.Julian < new AstronomicalDate(AstronomicalDate.MinimumJulian).AddMonths(6).Julian) { state.ElementAutoLeftStopped=true; state.ElementAutoStop="Automatic extension stopped: the supported calendar boundary has been reached. Completed epochs are retained."; }
        if (right.Julian > new AstronomicalDate(AstronomicalDate.MaximumJulian).AddMonths(-6).Julian) { state.ElementAutoRightStopped=true; state.ElementAutoStop="Automatic extension stopped: the supported calendar boundary has been reached. Completed epochs are retained."; }
        if (state.ElementAutoLeftStopped && state.ElementAutoRightStopped){ state.ElementUntilLimit=false; return false; }
        var envelope=Path.Combine(Path.GetDirectoryName(state.SeriesPath)!,"element-position-uncertainty.csv");
        // Only two-field rows are kept. An unparsable sigma becomes NaN instead of dropping the
        // row, and a missing envelope file yields an empty array.
        var sigma=File.Exists(envelope)?File.ReadLines(envelope).Skip(1).Select(l=>l.Split(',')).Where(p=>p.Length==2).Select(p=>(Epoch:double.Parse(p[0],CultureInfo.InvariantCulture),Sigma:double.TryParse(p[1],NumberStyles.Float,CultureInfo.InvariantCulture,out var y)?y:double.NaN)).ToArray():Array.Empty<(double,double)>();
        if(!state.ElementAutoLeftStopped) state.ElementStart=left.AddDays(-PropagationWindow.Days(sigma,true,state.ElementSigmaLimitAu,left.Julian-left.AddMonths(-6).Julian)).Julian;
        if(!state.ElementAutoRightStopped) state.ElementEnd=right.AddDays(PropagationWindow.Days(sigma,false,state.ElementSigmaLimitAu,right.AddMonths(6).Julian-right.Julian)).Julian;
        return true;
    }
    /// <summary>
    /// Returns false unless the error is a PlanetaryCoverageException raised in automatic or
    /// run-to-limit mode, so the caller handles other errors itself. Otherwise it stops both sides
    /// and shrinks the range to the epochs already written.
    /// </summary>
    private bool TryStopElementCoverage(ObjectViewState state, Exception error)
    {
        if (!state.ElementUntilLimit && !state.ElementAuto || error is not PlanetaryCoverageException) return false;
        state.ElementUntilLimit = false; state.ElementAutoLeftStopped = state.ElementAutoRightStopped = true;
        state.ElementAutoStop = "Automatic extension stopped: the selected astronomy data coverage has ended. " +
            error.Message + " Completed epochs are retained.";
        if (File.Exists(state.SeriesPath))
        {
            var completed = File.ReadLines(state.SeriesPath).Skip(1)
                .Select(line => double.Parse(line.Split(',')[0], CultureInfo.InvariantCulture)).ToArray();
            if (completed.Length != 0)
            {
                state.ElementStart = completed.Min();
                state.ElementEnd = completed.Max();
                if (showingElements)
                {
                    LoadElementDiagnostics(state);
                    elementsView.ConfigureRange(completed.Min(), completed.Max(), state.ElementAuto, state.ElementSigmaLimitAu);
                }
            }
        }
        if(showingElements) elementsView.ShowStop(state.ElementAutoStop);
        AppLog.Write("ELEMENT-LIMIT", state.ElementAutoStop); return true;
    }
    /// <summary>
    /// Merges the stored range with the baseline plan. In automatic mode, each pass grows at most
    /// six months past the epochs already computed, and only on a side LeftDirectionOpen or
    /// RightDirectionOpen allows; otherwise that side stays at the occupied edge. Without an
    /// envelope file, the occupied span falls back to the original plan.
    /// </summary>
    private static ElementEpochPlan ExtendElementPlan(ElementEpochPlan original, ObjectViewState state)
    {
        double low=Math.Min(original.Start,state.ElementStart??original.Start),high=Math.Max(original.End,state.ElementEnd??original.End);
        if(state.ElementAuto){var existing=File.Exists(state.SeriesPath)?File.ReadLines(state.SeriesPath).Skip(1).Select(x=>double.Parse(x.Split(',')[0],CultureInfo.InvariantCulture)).ToArray():Array.Empty<double>();var occupiedLow=existing.Length>0?existing.Min():original.Start;var occupiedHigh=existing.Length>0?existing.Max():original.End;
            var envelope=Path.Combine(Path.GetDirectoryName(state.SeriesPath)??"","element-position-uncertainty.csv");
            if(!File.Exists(envelope)){existing=Array.Empty<double>();occupiedLow=original.Start;occupiedHigh=original.End;}
            var sigma=File.Exists(envelope)?File.ReadLines(envelope).Skip(1).Select(line=>line.Split(',')).Where(p=>p.Length==2).Select(p=>(Epoch:double.Parse(p[0],CultureInfo.InvariantCulture),Sigma:double.TryParse(p[1],NumberStyles.Float,CultureInfo.InvariantCulture,out var y)?y:double.NaN)).OrderBy(x=>x.Epoch).ToArray():Array.Empty<(double,double)>();
            if(low < occupiedLow) low = LeftDirectionOpen(sigma,state.ElementSigmaLimitAu) ? Math.Max(low, ElementEpochPlan.Julian(ElementEpochPlan.Civil(occupiedLow).AddMonths(-6))) : occupiedLow;
            if(high > occupiedHigh) high = RightDirectionOpen(sigma,state.ElementSigmaLimitAu) ? Math.Min(high, ElementEpochPlan.Julian(ElementEpochPlan.Civil(occupiedHigh).AddMonths(6))) : occupiedHigh;
            low = Math.Min(low, occupiedLow); high = Math.Max(high, occupiedHigh);}
        // The SortedSet removes duplicates, so epochs already in the plan, the series or the daily
        // grid appear once.
        var epochs=new SortedSet<double>(original.Epochs){low,high};
        if(File.Exists(state.SeriesPath)) foreach(string line in File.ReadLines(state.SeriesPath).Skip(1)) epochs.Add(double.Parse(line.Split(',')[0],CultureInfo.InvariantCulture));
        // Starts at the first Julian day ending in .5 (0h UT) strictly above low: a low of
        // 2460000.5 gives 2460001.5, and 2460000.3 gives 2460000.5.
        for(double daily=Math.Floor(low-.5)+1.5;daily<high;daily+=1) epochs.Add(daily);
        // The description is set only when the final epochs reach past the original plan on either
        // side.
        return new(epochs.ToArray(),epochs.Min,epochs.Max,original.Expanded,original.Scale)
        {ExtensionDescription=epochs.Min<original.Start||epochs.Max>original.End?"extended interval · daily extra samples":""};
    }

    /// <summary>
    /// For each side, scans envelope samples outside the baseline from the baseline edge outward.
    /// The first sample that is non-finite or at or above the limit stops that side and pins its
    /// range edge to that epoch. Stop text is replaced only when a stop is found, with duplicate
    /// messages removed.
    /// </summary>
    private static void AssessElementAutoLimits(ElementEpochPlan baseline, ObjectViewState state)
    {
        if(!state.ElementAuto)return;
        var path=Path.Combine(Path.GetDirectoryName(state.SeriesPath) ?? "","element-position-uncertainty.csv");
        if(!File.Exists(path))return;
        var sigma=File.ReadLines(path).Skip(1).Select(line=>line.Split(','))
            .Select(p=>(Epoch:double.Parse(p[0],CultureInfo.InvariantCulture),Sigma:double.TryParse(p[1],NumberStyles.Float,CultureInfo.InvariantCulture,out var y)?y:double.NaN)).ToArray();
        var stops=new List<string>();
        foreach(bool left in new[]{true,false})
        {
            var candidate=sigma
                .Where(p=>left?p.Epoch<=baseline.Start:p.Epoch>=baseline.End)
                .OrderBy(p=>left?-p.Epoch:p.Epoch).FirstOrDefault(p=>!double.IsFinite(p.Sigma)||p.Sigma>=state.ElementSigmaLimitAu);
            // FirstOrDefault returns (0, 0) when no sample qualifies, which is taken to mean that
            // side has no stop.
            if(candidate.Epoch==0 && candidate.Sigma==0) continue;
            if(left){state.ElementAutoLeftStopped=true;state.ElementStart=candidate.Epoch;}
            else {state.ElementAutoRightStopped=true;state.ElementEnd=candidate.Epoch;}
            // A non-finite sigma is explained by PositionalCovarianceRecovery. A finite one is
            // reported with both values formatted as G6 and the civil date of the epoch.
            stops.Add(!double.IsFinite(candidate.Sigma)?PositionalCovarianceRecovery.StopExplanation(state.SeriesPath):string.Format(CultureInfo.InvariantCulture,
                "Automatic extension stopped: positional 1σ {0} AU exceeds the configured {1} AU limit at {2}. Existing epochs are retained.",
                candidate.Sigma.ToString("G6",CultureInfo.InvariantCulture),state.ElementSigmaLimitAu.ToString("G6",CultureInfo.InvariantCulture),ElementEpochPlan.Civil(candidate.Epoch).ToString("yyyy-MM-dd")));
        }
        if(stops.Count>0) state.ElementAutoStop=string.Join(Environment.NewLine,stops.Distinct());
    }
    /// <summary>
    /// Snapshots every saved control and the zone and PVGIS fields before applying anything. All
    /// values are read and range-checked before the first control is assigned. A property missing
    /// later still throws mid-assignment, which the catch block rolls back. The loading flag keeps
    /// its outer value for nested calls.
    /// </summary>
    internal void ApplyEphemerisSettings(JsonElement value)
    {
        EphemerisPresetFile.ValidateVersion(value);
        var originals=SavedControls().Select(p=>(control:p.Item2,value:CaptureControl(p.Item2))).ToArray();
        var originalZone=observerTimeZone;var originalElevation=pvgisElevation;var originalLatitude=pvgisLatitude;var originalLongitude=pvgisLongitude;var originalElevationText=ephemElevation.Text;
        bool oldLoading = loadingEphemerisSettings;loadingEphemerisSettings = true;
        try
        {
            if(!AstronomicalDate.TryParse(value.GetProperty("start").GetString(),out var start))throw new InvalidDataException("Invalid ephemeris start date.");
            var end=start;if(value.TryGetProperty("end",out var endText)&&!AstronomicalDate.TryParse(endText.GetString(),out end))throw new InvalidDataException("Invalid ephemeris end date.");
            // Stored Julian values, when present, take precedence over the parsed date text. The
            // end date defaults to the start date.
            if(value.TryGetProperty("startJulian",out var startJulian))start=new(startJulian.GetDouble());
            if(value.TryGetProperty("endJulian",out var endJulian))end=new(endJulian.GetDouble());
            // An unknown zone id makes FindSystemTimeZoneById throw, which triggers the rollback.
            var zone=value.TryGetProperty("zoneId",out var zoneId)?TimeZoneInfo.FindSystemTimeZoneById(zoneId.GetString()!):TimeZoneInfo.Local;
            var zoneText=value.GetProperty("timeZone").GetString();
            // Without a stored index, the label text chooses one: a UTC variant gives 1, a Zone…
            // variant gives 2, and anything else gives 0.
            int zoneIndex = value.TryGetProperty("timeZoneIndex",out var savedZone) ? savedZone.GetInt32() :
                UiText.IsVariant(zoneText,"UTC") ? 1 : UiText.IsVariant(zoneText,"Zone…") ? 2 : 0;
            if(zoneIndex<0 || zoneIndex>2)throw new InvalidDataException("Invalid ephemeris time zone selection.");
            int location=value.GetProperty("locationType").GetInt32(),output=value.GetProperty("outputType").GetInt32();
            if(location<0||location>=ephemLocationType.Items.Count||output<0||output>=ephemOutputType.Items.Count)
                throw new InvalidDataException("Invalid ephemeris output or observer type.");
            var flags=value.GetProperty("flags").EnumerateArray().Select(x=>x.GetInt32()).ToHashSet();
            ephemCalendar.JulianValue=ephemClock.JulianValue=start.Julian;ephemEndCalendar.JulianValue=ephemEndClock.JulianValue=end.Julian;
            ephemEndEnabled.Checked=value.TryGetProperty("autoEnd",out var autoEnd) && autoEnd.GetBoolean();
            observerTimeZone=zone;ephemTimeZone.SelectedIndex=zoneIndex;ephemSteps.Text=value.GetProperty("steps").GetString()!;
            ephemStep.Text=value.GetProperty("stepSize").GetString()!;ephemStation.Text=value.GetProperty("station").GetString()!;
            ephemLatitude.Text=value.GetProperty("latitude").GetString()!;ephemLongitude.Text=value.GetProperty("longitude").GetString()!;
            ephemLocationType.SelectedIndex=location;ephemOutputType.SelectedIndex=output;ephemMagLimit.Text=value.GetProperty("magnitudeLimit").GetString()!;
            foreach(var pair in ephemFlags) pair.Value.Checked=flags.Contains(pair.Key);
            // The stored elevation is discarded so it is fetched again for the applied location,
            // as the label says.
            pvgisElevation=default;ephemElevation.Text="PVGIS elevation: will load on Run";
        }
        catch
        {
            // Each control is restored from the invariant string form CaptureControl saved, parsed
            // according to its type. The bare throw then rethrows the original exception with its
            // stack trace.
            foreach(var (control,saved) in originals)
            {
                switch(control)
                {
                    case CheckBox box:box.Checked=bool.Parse(saved.Value);break;
                    case ComboBox box:box.SelectedIndex=int.Parse(saved.Value,CultureInfo.InvariantCulture);break;
                    case DateTimePicker picker:picker.Value=DateTime.Parse(saved.Value,CultureInfo.InvariantCulture,DateTimeStyles.RoundtripKind);break;
                    case AstronomicalDatePicker picker:picker.JulianValue=double.Parse(saved.Value,CultureInfo.InvariantCulture);break;
                    default:control.Text=saved.Value;break;
                }
            }
            observerTimeZone=originalZone;pvgisElevation=originalElevation;pvgisLatitude=originalLatitude;pvgisLongitude=originalLongitude;ephemElevation.Text=originalElevationText;throw;
        }
        finally { loadingEphemerisSettings = oldLoading; }
    }
}
