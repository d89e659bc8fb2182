/*
 * Builds the main window's left column and keeps its collapsible layout in step. BuildLeft places
 * each control once in 96-DPI design units through Put and wires the controls' events: the top
 * input panel, the orbital-elements box, a row of view buttons, a stack of output views that share
 * one rectangle, and a station-notes box with a drag splitter and a status line. The collapse
 * buttons and the splitter only change flags or stationPaneHeight and then call ReflowLeftPanes.
 * ReflowLeftPanes turns that state into pane heights, arrow glyphs and visibility, calls
 * ResizeLayout, and then reveals one output view.
 */
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace FindOrbGui;

internal sealed partial class MainForm : Form
{
    /// <summary>
    /// Runs once to create the left column; the final ReflowLeftPanes call applies the initial
    /// collapse state, so the sizes given to Put here are only starting values.
    /// </summary>
    private void BuildLeft()
    {
        // The top panel's height of 106 is replaced by ReflowLeftPanes with 21 or 112 scaled by
        // Dpi. The click handler only flips topClosed, and the reflow applies the change.
        Put(left, top, 0, 0, 1000, 106); Put(top, topCollapse, 969, 0, 24, 20); topCollapse.Click += (_, _) => { topClosed = !topClosed; ReflowLeftPanes(); };
        Button(top, "Open…", 8, 22, 78, (_, _) => OpenFile(), "Open an MPC OBS80 observation file.");
        objectLabel.Font = new Font(Font, FontStyle.Bold); Put(top, objectLabel, 8, 50, 105, 22);
        top.Controls.Add(orbitQuality);
        string[] names = { "Mercury", "Venus", "Earth", "Mars", "Jupiter", "Saturn", "Uranus", "Neptune", "Pluto", "Moon", "Asteroids" };
        // Lays out four boxes per row, with 91 units between columns and 22 between rows. For
        // example Moon, at i=9, lands at x=120+1·91=211 and y=21+2·22=65. Only indices 2 to 7,
        // Earth through Neptune, start checked. Each box is stored in perturbations under its
        // display name, which later lookups rely on.
        for (int i = 0; i < names.Length; i++) { var c = new CheckBox { Text = names[i], Checked = i is >= 2 and <= 7 }; Put(top, c, 120 + (i % 4) * 91, 21 + (i / 4) * 22, 90, 20); perturbations[names[i]] = c; tooltips.SetToolTip(c, "Include " + names[i] + " as a gravitational perturber in the next orbit calculation."); }
        // Asteroid perturbers are offered if at least one of the three ephemeris files resolves to
        // an existing path. Otherwise the box is disabled and a small gray caption explains why.
        bool asteroidData = new[] { "bc405.dat", "asteroid_ephemeris.txt", "bc405sub.dat" }.Any(name => File.Exists(CoreService.ResolveAstronomyData(name)));
        perturbations["Asteroids"].Enabled = asteroidData;
        if (!asteroidData)
        {
            Explain(perturbations["Asteroids"], "Unavailable: asteroid-perturber ephemeris is missing (bc405.dat, asteroid_ephemeris.txt or bc405sub.dat).");
            var reason = Caption(top, "data missing", 390, 65, 90);
            reason.Font = new Font("Segoe UI", 7); reason.ForeColor = SystemColors.GrayText;
            Explain(reason, "Asteroid perturbers are unavailable because bc405.dat, asteroid_ephemeris.txt and bc405sub.dat are absent from runtime data.");
        }
        Button(top, "All perturbers off", 120, 85, 165, (_, _) => TogglePerturbers(), "First click disables optional gravitational perturbers. Click again to restore the previous selection. Full step applies the change.");
        Button(top, "MPC…", 8, 78, 78, async (_, _) => await DownloadMpcObservations(), "Find an object at the Minor Planet Center by normal or packed designation and import its OBS80 observations.");
        Explain(Caption(top, "Epoch", 497, 20, 50), epoch, "Epoch at which orbital elements are reported. +0 asks the source core to choose automatically; a specific date fixes the output epoch.");
        Put(top, epoch, 548, 20, 108, 22);
        Explain(Caption(top, "R1", 497, 45, 50), r1, "First assumed distance in astronomical units for a Herget or Vaisala initial orbit. It is used when that orbit method runs.");
        Put(top, r1, 548, 45, 108, 22);
        Explain(Caption(top, "R2", 497, 70, 50), r2, "Second assumed distance in astronomical units for a Herget initial orbit. It is used together with R1 when that method runs.");
        Put(top, r2, 548, 70, 108, 22); Caption(top, "AU", 660, 45, 25); Caption(top, "AU", 660, 70, 25); Caption(top, "DE430", 684, 20, 50);
        Put(left, orbitBox, 0, 112, 1000, 184); Put(orbitBox, orbitCollapse, 969, 0, 24, 20); orbitCollapse.Click += (_, _) => { orbitClosed = !orbitClosed; ReflowLeftPanes(); };
        elements.Multiline = true; elements.ReadOnly = true; elements.ScrollBars = RichTextBoxScrollBars.None; elements.WordWrap = false; elements.Font = new Font("Consolas", 8.5f);
        Put(orbitBox, elements, 7, 18, 980, 159);
        // A left click here toggles the alternativeElements checkbox and does not recompute
        // anything. Other mouse buttons are ignored.
        elements.MouseClick += (_, e) => { if (e.Button == MouseButtons.Left) alternativeElements.Checked = !alternativeElements.Checked; };
        tooltips.SetToolTip(elements, "Click to switch between the classic and alternative element format of the same computed orbit, without recalculating.");
        tooltips.SetToolTip(orbitBox, "Orbital elements of the current solution. Click inside the text to switch between the two source-core formats.");
        // The header text is built from visibleFields, showObs80 and unitMode as they stand when
        // this runs. Each view button is collected in viewButtons.
        observationHeader.Font=new Font("Consolas",8); observationHeader.Text=ResidualLineFormat.Header(visibleFields,showObs80,unitMode); viewButtons.Add(Button(left,"Observations",4,299,106,(_,_)=>ShowObservationView(),"Return to the observation and residual lines after viewing an ephemeris."));
        // The Star chart and Real sky buttons join viewButtons too, but they start disabled. The
        // output collapse button, like the others, only flips its flag and reflows.
        viewButtons.Add(Button(left,"Ephemeris",114,299,90,(_,_)=>ShowEphemerisView(),"Show the most recently computed ephemeris in the main output area.")); viewButtons.Add(Button(left,"Orbit",208,299,65,async(_,_)=>await ShowOrbitView(),"Show the osculating orbit and DE430 planetary paths. Drag to rotate and use the wheel to zoom.")); viewButtons.Add(Button(left,"Elements",277,299,66,async(_,_)=>await ShowElementsPlot(),"Osculating elements at ephemeris epochs, normalized individually. Hover for values and propagated 1-sigma errors.")); viewButtons.Add(Button(left,"Residuals",347,299,80,(_,_)=>ShowScatterView(),"Show signed RA/Dec residuals with equal scaling. Click again for the RA/Dec Δt scatter view. Hover a point for its OBS80 observation.")); starChartButton=Button(left,"Star chart",431,299,82,async(_,_)=>await ShowSkyView(false),"Show the ephemeris track on an equally scaled ICRS atlas with offline bright stars, constellation lines and Milky Way; Gaia DR3 adds faint stars in narrow fields."); realSkyButton=Button(left,"Real sky",517,299,76,async(_,_)=>await ShowSkyView(true),"Show the ephemeris track and coordinate grid on a DSS2 survey image supplied by CDS/Aladin."); viewButtons.Add(starChartButton); viewButtons.Add(realSkyButton); Put(left,outputCollapse,969,299,24,23); outputCollapse.Click+=(_,_)=>{outputClosed=!outputClosed;ReflowLeftPanes();};starChartButton.Enabled=realSkyButton.Enabled=false;
        Put(left,observationHeader,0,325,1000,20);
        tooltips.SetToolTip(observationHeader,"OBS80 shows all 80 original columns; compact mode shows date, station and observed coordinates. Residuals are signed east/north offsets and their magnitude. The two component time shifts divide each residual by its own coordinate motion; total Δt is the core's along-track projection. PA is measured from north through east. An x marks an excluded observation.");
        // Row height follows the font plus two DPI-scaled pixels, so the spacing between rows
        // scales with the display.
        observations.Font=new Font("Consolas",8); observations.ItemHeight=observations.Font.Height+Dpi(2);
        Put(left,observations,0,346,1000,400);
        ephemerisText.Multiline = true; ephemerisText.ReadOnly = true; ephemerisText.WordWrap = false; ephemerisText.ScrollBars = ScrollBars.Both; ephemerisText.Font = new Font("Consolas", 8);
        // Every output view is placed on the same rectangle at 0,346, size 1000×400, and starts
        // hidden. ReflowLeftPanes decides which one is visible.
        Put(left, ephemerisText, 0, 346, 1000, 400); ephemerisText.Visible = false;
        Put(left, orbitView, 0, 346, 1000, 400); orbitView.Visible = false;
        Put(left, elementsView, 0, 346, 1000, 400); elementsView.Visible = false;
        Put(left, scatterView, 0, 346, 1000, 400); scatterView.Visible = false;
        Put(left, skyView, 0, 346, 1000, 400); skyView.Visible = false;
        stationsText.ReadOnly = true; stationsText.WordWrap = false; stationsText.ScrollBars = RichTextBoxScrollBars.Both; stationsText.Font = new Font("Consolas", 8); stationsText.BorderStyle=BorderStyle.Fixed3D;
        Put(left, stationsText, 0, 346, 1000, 400); stationsText.Visible = false;
        // Converts the click point to a character index and looks for the stationRanges entry
        // whose half-open range Start to End contains it. SelectStation is called only when that
        // entry has a non-blank Code.
        stationsText.MouseClick += (_, e) => { if (e.Button != MouseButtons.Left) return; int position = stationsText.GetCharIndexFromPosition(e.Location); var range = stationRanges.FirstOrDefault(range => position >= range.Start && position < range.End); if (!string.IsNullOrWhiteSpace(range.Code)) SelectStation(range.Code); };
        Put(left, stationSplitter, 0, 693, 1000, 7);
        // Saves the screen Y and the pane height at the start of the drag and captures the mouse,
        // so move events keep arriving after the cursor leaves the thin splitter.
        stationSplitter.MouseDown += (_, e) => { if (e.Button != MouseButtons.Left) return; splitterStartY = Cursor.Position.Y; splitterStartHeight = stationPaneHeight; stationSplitter.Capture = true; };
        // Dragging upward enlarges the pane. The screen-pixel delta is converted to design units
        // with ×96/displayDpi; at 144 DPI, moving up 60 px adds 40 units. The result is clamped to
        // at least 85, and the upper bound is also floored at 85 so the range can never invert on
        // a short column.
        stationSplitter.MouseMove += (_, e) => { if (!stationSplitter.Capture || e.Button != MouseButtons.Left) return; stationPaneHeight = Math.Clamp(splitterStartHeight + (int)Math.Round((splitterStartY - Cursor.Position.Y) * 96d / displayDpi), 85, Math.Max(85, left.Height - observations.Top - 190)); ResizeLayout(); };
        stationSplitter.MouseUp += (_, _) => stationSplitter.Capture = false; tooltips.SetToolTip(stationSplitter, "Drag upward to enlarge the selected station's notes.");
        Put(left, stationBox, 0, 700, 1000, 85);
        Put(stationBox, stationCollapse, 969, 0, 24, 20); stationCollapse.Click += (_,_)=>{stationClosed=!stationClosed;ReflowLeftPanes();};
        stationDetails.Multiline = true; stationDetails.ReadOnly = true; stationDetails.ScrollBars = RichTextBoxScrollBars.Vertical; stationDetails.Font = new Font("Consolas", 8);
        Put(stationBox, stationDetails, 7, 17, 980, 62);
        status.Text = "Ready"; Put(left, status, 3, 790, 990, 20);
        ReflowLeftPanes();
    }

    private void ReflowLeftPanes()
    {
        // A collapsed pane keeps 21 units, enough for its header row and collapse button. The
        // orbit box is restacked 6 units below the top panel's current bottom.
        top.Height=Dpi(topClosed?21:112); orbitBox.Top=top.Bottom+Dpi(6);
        orbitBox.Height=Dpi(orbitClosed?21:184); elements.Visible=!orbitClosed; LayoutViewNavigation();
        // The splitter is shown only when both the station pane and the output area are open,
        // because dragging it resizes the space between the two.
        stationBox.Height=Dpi(stationClosed?21:stationPaneHeight); stationSplitter.Visible=!stationClosed&&!outputClosed;
        // Collapsing the output area hides every output view, including horizonView, originalView
        // and encountersView.
        foreach (var output in new Control[]{observations,ephemerisText,orbitView,scatterView,skyView,elementsView,stationsText,horizonView,originalView,encountersView}) if(outputClosed)output.Visible=false;
        // ▾ marks a collapsed pane and ▴ an open one.
        topCollapse.Text=topClosed?"▾":"▴"; orbitCollapse.Text=orbitClosed?"▾":"▴"; outputCollapse.Text=outputClosed?"▾":"▴"; stationCollapse.Text=stationClosed?"▾":"▴";
        ResizeLayout();
        // When the output area is open, one view is revealed in a fixed order of precedence:
        // original, encounters, ephemeris, horizon, elements, orbit, scatter, sky (star chart or
        // real sky), stations, and otherwise observations. Both sky modes use the same skyView
        // control.
        if(!outputClosed){if(showingOriginal)originalView.Visible=true;else if(showingEncounters)encountersView.Visible=true;else if(showingEphemeris)ephemerisText.Visible=true;else if(showingHorizon)horizonView.Visible=true;else if(showingElements)elementsView.Visible=true;else if(showingOrbit)orbitView.Visible=true;else if(showingScatter)scatterView.Visible=true;else if(showingSky||showingRealSky)skyView.Visible=true;else if(showingStations)stationsText.Visible=true;else observations.Visible=true;}
    }
}
