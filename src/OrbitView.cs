/*
 * Draws a Sun-centred three-dimensional view of an object's orbit and the planet paths inside a
 * WinForms control, with camera yaw, tilt, zoom, pan, a movable camera centre, box zoom and four
 * stereo modes. Scenes arrive from outside through ShowScene, ShowTimeScene and UpdateTrajectory.
 * The time slider, date picker and calendar button pick a Julian date, and after a 350 ms debounce
 * that date goes out through EpochRequested so a worker can compute a new snapshot. SetTimeRange
 * enables the time controls and fixes the slider span once observations are known, and
 * SetPropagationTimeRange can only widen that span. Every invalidation raises SettingsChanged, and
 * CaptureSettings and RestoreSettings carry the camera state as invariant-culture strings.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.Runtime.InteropServices;

namespace FindOrbGui;

/// <summary>Three-dimensional parallax view of the fitted orbit.</summary>
sealed class OrbitView : Control
{
    /// <summary>
    /// Indexed by planet number in scene.PlanetPaths and scene.PlanetNow, so a scene is expected to
    /// carry at most eight planets.
    /// </summary>
    static readonly Color[] PlanetColors =
        { Color.Gray, Color.DarkGoldenrod, Color.RoyalBlue, Color.IndianRed,
          Color.Peru, Color.DarkKhaki, Color.Teal, Color.SteelBlue };
    /// <summary>
    /// Keyed by the same four mode strings that the StereoMode setter accepts; UpdateStereoButtons
    /// uses the key to find the highlighted button.
    /// </summary>
    readonly Dictionary<string, Button> stereoButtons = new();
    readonly Button calendarButton = new Button { Text = "…", Width = 28, Height = 23 };
    /// <summary>
    /// Holds one of "Mono", "LR", "RL" or "Red/Green"; DrawViews branches on it on every paint.
    /// </summary>
    string stereoMode = "Mono";
    OrbitScene? scene;
    string message = "Choose Orbit to load the current solution.";
    /// <summary>
    /// Yaw and tilt are in radians. Zoom multiplies the fitted scale, and every place that sets it
    /// clamps it to 0.05–10000.
    /// </summary>
    double yaw, tilt, zoom = 1;
    /// <summary>
    /// Last mouse position of a plain rotate drag; null when no rotate drag is in progress.
    /// </summary>
    Point? dragStart;
    /// <summary>
    /// True only while RenderSquareBitmap draws, so DrawOrbit uses fixed margins instead of the
    /// on-screen control layout.
    /// </summary>
    bool renderingExport;

    /// <summary>
    /// Creates one toggle button per stereo mode plus the calendar button, and gives each a
    /// tooltip.
    /// </summary>
    void InitializeOrbitAdditions()
    {
        foreach (var value in new[] { "Mono", "LR", "RL", "Red/Green" })
        {
            // Copied into a local so each button's click handler sets its own mode rather than a
            // shared loop value.
            string chosen = value;
            var button = new Button { Text = value == "Red/Green" ? "R/G" : value, Width = 44,
                Height = 23, UseVisualStyleBackColor = false };
            stereoButtons[value] = button;
            Controls.Add(button);
            // Going through the StereoMode setter refreshes the button highlights and repaints the
            // control.
            button.Click += delegate { StereoMode = chosen; };
            controlTips.SetToolTip(button, value == "Mono"
                ? "Normal single camera view. Drag rotates the three-dimensional scene; the date is unchanged."
                : value == "LR"
                ? "Parallel-eye stereo: left eye image on the left, right eye image on the right. Both views use the same physical epoch."
                : value == "RL"
                ? "Cross-eye stereo: right eye image on the left, left eye image on the right. Both views use the same physical epoch."
                : "Red/green anaglyph: red channel for the left eye, green for the right. Wear red/green glasses; physical positions and date are unchanged.");
        }
        Controls.Add(calendarButton);
        calendarButton.Click += delegate {
            // A date picked in the calendar goes through ChooseTargetJulian, the same debounced
            // path the slider uses.
            if (AstronomicalDatePicker.Choose(FindForm(), new AstronomicalDate(TargetJulian), true,
                out var selected))
                ChooseTargetJulian(selected.Julian);
        };
        controlTips.SetToolTip(calendarButton,
            "Choose Target UTC with a calendar and a clock. The observation slider keeps its original first-to-last range, while the calendar can request another epoch supported by the ephemeris.");
        UpdateStereoButtons();
    }

    /// <summary>
    /// Marks the active mode with a blue background and white text; all other buttons get system
    /// colours.
    /// </summary>
    void UpdateStereoButtons()
    {
        foreach (var pair in stereoButtons)
        {
            bool selected = pair.Key == stereoMode;
            pair.Value.BackColor = selected ? Color.RoyalBlue : SystemColors.Control;
            pair.Value.ForeColor = selected ? Color.White : SystemColors.ControlText;
        }
    }

    /// <summary>
    /// Scales pixel sizes by the display DPI. For example, at 144 DPI the scale is 1.5, so D(44)
    /// gives 66. Buttons are placed right to left, starting 81 scaled pixels in from the right
    /// edge.
    /// </summary>
    void LayoutOrbitAdditions()
    {
        double scale = DisplayDpi.Of(this) / 96.0;
        int D(int value) => (int)Math.Round(value * scale);
        // Lay the compact view action buttons out from the right edge.
        int right = Width - D(81);
        // Walking the values in reverse places the last-added button nearest the right edge. Each
        // button steps `right` left by its width plus a 3-pixel gap.
        foreach (var button in stereoButtons.Values.Reverse())
        {
            // Width is the larger of 44 scaled pixels and the caption width plus 8; height is at
            // least 23 or the font height plus 6.
            button.Size = new Size(Math.Max(D(44),
                TextRenderer.MeasureText(button.Text, button.Font).Width + D(8)),
                Math.Max(D(23), button.Font.Height + D(6)));
            right -= button.Width;
            button.Location = new Point(Math.Max(0, right), D(3));
            right -= D(3);
        }

        // `right` now marks the left edge of the stereo buttons. When the source and box buttons
        // plus 15 pixels cannot fit to its left, they move to a second row.
        bool secondRow = right < orbitSource.PreferredSize.Width + boxZoom.PreferredSize.Width + D(15);
        // When the mono/LR/RL/red-green buttons leave no room, move the source and box controls
        // to the row below, anchored to the right edge so they cannot slide under the image-mode buttons.
        if (secondRow)
            right = Width - D(81);
        // 29 scaled pixels places the second row just below the first row, which starts at 3 and
        // is 23 high.
        int buttonTop = D(secondRow ? 29 : 3);
        // orbitSource is placed first, so it sits rightmost and boxZoom sits to its left.
        foreach (var button in new[] { orbitSource, boxZoom })
        {
            button.Size = new Size(Math.Max(D(75),
                TextRenderer.MeasureText(button.Text, button.Font).Width + D(12)),
                Math.Max(D(23), button.Font.Height + D(6)));
            right -= button.Width;
            button.Location = new Point(Math.Max(0, right), buttonTop);
            right -= D(3);
        }

        // Runs after LayoutControls, so these bounds replace the slider position set there. The
        // calendar button follows the picker, and the slider takes the remaining width.
        calendarButton.SetBounds(timePicker.Right + D(3), timePicker.Top,
            Math.Max(D(28), calendarButton.Font.Height + D(8)), timePicker.Height);
        timeSlider.SetBounds(calendarButton.Right + D(4), timePicker.Top,
            Math.Max(D(10), Width - calendarButton.Right - D(12)),
            Math.Max(D(22), timePicker.Height));
        // Must follow the button placement, because LayoutTranslation puts the hint below the
        // lowest button bottom.
        LayoutTranslation();
    }

    /// <summary>
    /// Any other string throws ArgumentOutOfRangeException and leaves the current mode unchanged.
    /// </summary>
    public string StereoMode
    {
        get => stereoMode;
        set
        {
            if (value is not ("Mono" or "LR" or "RL" or "Red/Green"))
                throw new ArgumentOutOfRangeException(nameof(value));
            stereoMode = value;
            UpdateStereoButtons();
            Invalidate();
        }
    }

    /// <summary>
    /// Shows degrees. Its ±180 range matches the clamp in SyncAngles and the yaw wrap used by
    /// dragging and animation.
    /// </summary>
    readonly NumericUpDown yawInput = new NumericUpDown { Minimum = -180, Maximum = 180,
        DecimalPlaces = 1, Increment = 1, Width = 58, Height = 22 };
    /// <summary>
    /// Limited to ±89°, which covers the ±1.55 rad tilt clamp (about ±88.8°).
    /// </summary>
    readonly NumericUpDown tiltInput = new NumericUpDown { Minimum = -89, Maximum = 89,
        DecimalPlaces = 1, Increment = 1, Width = 58, Height = 22 };
    readonly Label yawLabel = new() { Text = "View rotation (°)", Width = 126, Height = 20 };
    readonly Label tiltLabel = new() { Text = "View tilt (°)", Width = 100, Height = 20 };
    readonly Button playButton = new() { Text = "Rotate view ▶", Width = 108, Height = 22 };
    readonly Button stopButton = new() { Text = "Reset view", Width = 85, Height = 22 };
    readonly Label timeLabel = new() { Text = "Target UTC", Width = 82, Height = 20 };
    readonly Label displayedTime = new() { Height = 20, BackColor = Color.White, AutoEllipsis = true };
    readonly Label zoomLabel = new() { Width = 90, Height = 20 };
    /// <summary>
    /// Each 100 ms tick adds 2π/1440 rad (0.25°), so one full turn takes 1440 ticks, or 144
    /// seconds.
    /// </summary>
    readonly System.Windows.Forms.Timer animation = new() { Interval = 100 };
    readonly UiToolTip controlTips = new();
    /// <summary>
    /// Positions 0 to 1,000,000 map linearly onto firstTime..lastTime in Julian days.
    /// </summary>
    readonly TrackBar timeSlider = new() { Minimum = 0, Maximum = 1_000_000,
        TickStyle = TickStyle.None, AutoSize = false, Height = 22 };
    readonly AstronomicalDatePicker timePicker = new() { CustomFormat = "yyyy-MM-dd HH:mm:ss 'UTC'",
        Width = 205 };
    /// <summary>
    /// Debounce timer: every time change restarts it, and EpochRequested is raised only once the
    /// input has been quiet for 350 ms.
    /// </summary>
    readonly System.Windows.Forms.Timer timeDelay = new() { Interval = 350 };
    /// <summary>
    /// Slider span in Julian days. It equals the observation span after SetTimeRange and can be
    /// wider after SetPropagationTimeRange.
    /// </summary>
    double firstTime, lastTime;
    /// <summary>
    /// Julian date currently requested; the slider and the picker are both kept in step with it.
    /// </summary>
    public double SelectedTime { get; private set; }
    internal Control TargetTimeControl => timePicker;
    internal Control[] TimeInputs => new Control[] { timePicker, timeLabel, calendarButton };
    /// <summary>
    /// Marks the picker value as UTC without converting it.
    /// </summary>
    internal DateTime TargetUtc => DateTime.SpecifyKind(timePicker.Value, DateTimeKind.Utc);
    internal double TargetJulian => timePicker.JulianValue;
    /// <summary>
    /// Moves both time controls to the date, shows the pending caption and restarts the debounce,
    /// so the worker request follows 350 ms later.
    /// </summary>
    internal void ChooseTargetJulian(double jd)
    {
        SyncTime(jd);
        MarkTimePending();
        timeDelay.Stop();
        timeDelay.Start();
    }
    /// <summary>
    /// Converts the UTC time to a Julian date, then follows the same path as ChooseTargetJulian.
    /// </summary>
    internal void ChooseTargetUtc(DateTime utc)
    {
        SyncTime(ElementEpochPlan.Julian(DateTime.SpecifyKind(utc, DateTimeKind.Utc)));
        MarkTimePending();
        timeDelay.Stop();
        timeDelay.Start();
    }
    /// <summary>
    /// Set while code writes to the picker or the slider, so their ValueChanged handlers return
    /// early instead of echoing the change back and restarting the debounce.
    /// </summary>
    bool syncingTime;
    /// <summary>
    /// The observation span alone; SetPropagationTimeRange never lets the slider span shrink below
    /// it.
    /// </summary>
    double observationFirst;
    double observationLast;
    /// <summary>
    /// A saved time from settings, kept until SetTimeRange uses it and then cleared.
    /// </summary>
    double? restoredTime;
    /// <summary>
    /// Null until SetTimeRange has found at least one observation date and enabled the slider.
    /// </summary>
    internal DateTime? ObservationFirstUtc => timeSlider.Enabled
        ? ElementEpochPlan.Date(observationFirst) : (DateTime?)null;
    internal DateTime? ObservationLastUtc => timeSlider.Enabled
        ? ElementEpochPlan.Date(observationLast) : (DateTime?)null;

    /// <summary>Requests a UTC time snapshot from the propagation worker.</summary>
    public event Action<double>? EpochRequested;
    /// <summary>
    /// Raised on every invalidation and when the source toggle changes.
    /// </summary>
    public event Action? SettingsChanged;

    /// <summary>Captures only the explicit and scene-agnostic viewing state. Tooltips,
    /// track-bar geometry and all ephemeris calculations are deliberately left alone.</summary>
    public Dictionary<string, string> CaptureSettings()
    {
        // The "R" format with the invariant culture lets RestoreSettings parse the same double on
        // any locale.
        var values = new Dictionary<string, string>
        {
            ["orbit.yaw"] = yaw.ToString("R", CultureInfo.InvariantCulture),
            ["orbit.tilt"] = tilt.ToString("R", CultureInfo.InvariantCulture),
            ["orbit.zoom"] = zoom.ToString("R", CultureInfo.InvariantCulture),
            ["orbit.stereo"] = StereoMode,
            ["orbit.elements"] = SyncElements.ToString(),
            ["orbit.panX"] = panX.ToString("R", CultureInfo.InvariantCulture),
            ["orbit.panY"] = panY.ToString("R", CultureInfo.InvariantCulture)
        };
        values["orbit.cameraX"] = cameraX.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
        values["orbit.cameraY"] = cameraY.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
        values["orbit.cameraZ"] = cameraZ.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
        // SelectedTime is persisted once an observation range is known; a later update can then
        // request that exact snapshot.
        if (timeSlider.Enabled)
            values["orbit.time"] = SelectedTime.ToString("R", CultureInfo.InvariantCulture);
        return values;
    }

    bool restoredZoom;
    bool syncingAngles;

    /// <summary>
    /// Entries that are missing, unparsable or not finite fall back to defaults: pan and camera
    /// values go to 0, and angles and zoom keep their current values.
    /// </summary>
    public void RestoreSettings(IReadOnlyDictionary<string, string> settings)
    {
        static double Number(IReadOnlyDictionary<string, string> s, string key, double fallback) =>
            s.TryGetValue(key, out var raw) && double.TryParse(raw, NumberStyles.Float,
                CultureInfo.InvariantCulture, out double value) && double.IsFinite(value)
                ? value : fallback;
        // The source flag changes only when a valid boolean string is stored; otherwise the
        // current value stays.
        if (settings.TryGetValue("orbit.elements", out var savedElements) && bool.TryParse(savedElements, out bool useElements))
            SyncElements = useElements;
        panX = Number(settings, "orbit.panX", 0);
        panY = Number(settings, "orbit.panY", 0);
        cameraX = Number(settings, "orbit.cameraX", 0);
        cameraY = Number(settings, "orbit.cameraY", 0);
        cameraZ = Number(settings, "orbit.cameraZ", 0);
        // Restored angles are clamped to the same limits as the inputs: yaw ±π, tilt ±1.55 rad
        // (just under ±89°), zoom 0.05 to 10000.
        yaw = Math.Clamp(Number(settings, "orbit.yaw", yaw), -Math.PI, Math.PI);
        tilt = Math.Clamp(Number(settings, "orbit.tilt", tilt), -1.55, 1.55);
        zoom = Math.Clamp(Number(settings, "orbit.zoom", zoom), 0.05, 10000);
        // Apply the durable camera after the first scene is selected, otherwise the
        // normal ShowScene path deliberately resets it to a new-object default.
        restoredZoom = true;
        // An unknown mode string is ignored here rather than passed to the throwing setter.
        if (settings.TryGetValue("orbit.stereo", out var savedMode) && savedMode is
            ("Mono" or "LR" or "RL" or "Red/Green"))
            StereoMode = savedMode;
        // An unparsable saved time becomes NaN, and SetTimeRange then skips it in favour of the
        // next choice.
        if (settings.ContainsKey("orbit.time"))
            restoredTime = Number(settings, "orbit.time", double.NaN);
        // Pushes the restored angles into the numeric inputs. syncingAngles keeps their handlers
        // from overwriting yaw and tilt with the rounded decimal values.
        SyncAngles();
        Invalidate();
    }

    /// <summary>
    /// Every repaint request, including animation ticks and drags, is reported as a possible
    /// settings change, so subscribers receive it often.
    /// </summary>
    protected override void OnInvalidated(InvalidateEventArgs e)
    {
        base.OnInvalidated(e);
        SettingsChanged?.Invoke();
    }

    public OrbitView()
    {
        DoubleBuffered = true;
        ResizeRedraw = true;
        BackColor = Color.White;
        TabStop = true;
        Controls.AddRange(new Control[] { yawLabel, yawInput,
            tiltLabel, tiltInput, playButton, stopButton,
            timeLabel, timePicker, timeSlider, displayedTime, zoomLabel });
        // Both stay disabled until SetTimeRange finds at least one parseable observation date.
        timePicker.Enabled = timeSlider.Enabled = false;
        timeDelay.Tick += (_, _) =>
        {
            // Stopping first makes the timer fire once per burst of changes, not every 350 ms.
            timeDelay.Stop();
            EpochRequested?.Invoke(SelectedTime);
        };
        timeSlider.ValueChanged += (_, _) =>
        {
            if (syncingTime) return;
            // Linear map from slider position to date. For example, with a span of
            // 2460000–2460100, position 250000 gives 2460025.
            SelectedTime = firstTime + (lastTime - firstTime) * timeSlider.Value / 1_000_000.0;
            syncingTime = true;
            timePicker.JulianValue = SelectedTime;
            syncingTime = false;
            // The visible epoch and immediate button state change now, while the expensive
            // integration worker is deliberately debounced so a rapid slider gesture
            // cannot invalidate and discard a stream of differential-correctors fits.
            MarkTimePending();
            timeDelay.Stop();
            timeDelay.Start();
        };
        timePicker.ValueChanged += (_, _) =>
        {
            if (syncingTime) return;
            SelectedTime = timePicker.JulianValue;
            syncingTime = true;
            // The inverse map, rounded and clamped so a picker date outside the span pins the
            // slider to one end. A zero-length span puts it at 0.
            timeSlider.Value = lastTime > firstTime
                ? (int)Math.Clamp(Math.Round((SelectedTime - firstTime) /
                    (lastTime - firstTime) * 1_000_000), 0, 1_000_000)
                : 0;
            syncingTime = false;
            MarkTimePending();
            timeDelay.Stop();
            timeDelay.Start();
        };
        controlTips.SetToolTip(timeSlider,
            "UTC time over the complete first-to-last observation interval. A released/debounced slider invokes the native integrator from the fitted orbit; no geometric rotation substitutes for time propagation. The clock permits exact seconds.");
        foreach (Control c in new Control[] { yawLabel, yawInput })
            controlTips.SetToolTip(c,
                "Rotate the camera around the ecliptic pole. All paths and position markers rotate together on screen; the physical date and positions do not advance. Zero views the reference direction; negative angles rotate the other way.");
        foreach (Control c in new Control[] { tiltLabel, tiltInput })
            controlTips.SetToolTip(c,
                "Tilt the camera above or below the ecliptic plane. This changes the viewing direction, not the orbital inclination or date. At zero you look straight down on the ecliptic.");
        controlTips.SetToolTip(playButton,
            "Start or pause slow camera rotation. This is a rotating view of the same instant. Use Target UTC or the time slider to move the object and planets to another date.");
        controlTips.SetToolTip(stopButton,
            "Stop camera rotation and restore rotation, tilt and zoom. The selected physical date remains unchanged.");
        foreach (Control c in new Control[] { timeLabel, timePicker })
            controlTips.SetToolTip(c,
                "Requested physical date in UTC. Changing it integrates the fitted object orbit and samples planetary positions at that date. Displayed epoch below names the result actually on screen while the next date is being calculated.");
        controlTips.SetToolTip(displayedTime,
            "The epoch of the positions actually displayed, distinct from the requested Target UTC while integration is running. The initial osculating-element epoch is TT until a UTC time snapshot is ready.");
        controlTips.SetToolTip(zoomLabel,
            "Display magnification only. Use the mouse wheel to zoom. Zoom does not change the physical date or fitted orbit.");
        // Converts degrees to radians. The handlers return early while SyncAngles writes the
        // inputs.
        yawInput.ValueChanged += (_, _) => { if (syncingAngles) return; yaw = (double)yawInput.Value * Math.PI / 180.0; Invalidate(); };
        tiltInput.ValueChanged += (_, _) => { if (syncingAngles) return; tilt = (double)tiltInput.Value * Math.PI / 180.0; Invalidate(); };
        playButton.Click += delegate {
            animation.Enabled = !animation.Enabled;
            playButton.Text = animation.Enabled ? "Pause view ❚❚" : "Rotate view ▶";
        };
        // Unlike a double-click ResetView, this also stops the animation, restores the play
        // caption and clears viewRegionSelected.
        stopButton.Click += delegate { animation.Stop(); playButton.Text = "Rotate view ▶"; yaw = tilt = 0; zoom = 1; panX = panY = 0; viewRegionSelected = false; ResetTranslation(); SyncAngles(); Invalidate(); };
        animation.Tick += delegate
        {
            yaw += 2 * Math.PI / 1440;
            // Wraps back into −π..π so yawInput never sees a value beyond 180°.
            if (yaw > Math.PI) yaw -= 2 * Math.PI;
            SyncAngles();
            Invalidate();
        };
        Resize += delegate { LayoutControls(); };
        UiText.Changed += LayoutControls;
        // Each 120-unit wheel notch multiplies zoom by 1.2. For example, two notches toward the
        // user (Delta −240) divide zoom by 1.44.
        MouseWheel += delegate(object? _, MouseEventArgs args) { zoom = Math.Clamp(zoom * Math.Pow(1.2, args.Delta / 120.0), 0.05, 10000); Invalidate(); };
        // Translation (Ctrl or Alt) gets the press first, then region selection (box mode or
        // Shift). Otherwise a left press starts a rotate drag, except in the bottom 86 pixels,
        // where the controls sit.
        MouseDown += delegate(object? _, MouseEventArgs args) { if (BeginTranslation(args) || BeginRegion(args)) { Focus(); return; } if (args.Button == MouseButtons.Left && args.Y < Height - 86) dragStart = args.Location; Focus(); };
        // Ends whichever gesture is active; only a rotate drag needs dragStart cleared.
        MouseUp += delegate(object? _, MouseEventArgs _) {if(EndTranslation()||EndRegion())return;dragStart=null;};
        MouseMove += delegate(object? _, MouseEventArgs args)
        {
            if (MoveTranslation(args) || MoveRegion(args)) return;
            if (dragStart is not Point start) return;
            // Each pixel turns the view by 0.008 rad, about 0.46°. Horizontal motion changes yaw
            // (wrapped) and vertical motion changes tilt (clamped to ±1.55).
            yaw += (args.X - start.X) * .008;
            if (yaw > Math.PI) yaw -= 2 * Math.PI;
            if (yaw < -Math.PI) yaw += 2 * Math.PI;
            tilt = Math.Clamp(tilt + (args.Y - start.Y) * .008, -1.55, 1.55);
            // Storing the new point makes each move add only its own increment.
            dragStart = args.Location;
            SyncAngles();
            Invalidate();
        };
        DoubleClick += delegate { ResetView(); };
        // Order matters: LayoutTranslation, reached during layout, reads the bottoms of the
        // stereo, box and source buttons created here.
        InitializeOrbitAdditions();
        InitializeRegionControls();
        InitializeTranslation();
    }

    void LayoutControls()
    {
        // Measure captions using their actual font, with a small margin for padding and the
        // antialiasing difference between TextRenderer and System.Windows.Forms.Label.
        // If a label cannot fit, its control slides just far enough to preserve a complete
        // caption rather than clipping words.
        int CaptionWidth(Control c, int minimum) =>
            Math.Max(minimum, TextRenderer.MeasureText(c.Text, c.Font).Width + 4);

        // The bottom 81 pixels hold two control rows and the epoch caption; the first row starts
        // there.
        int row = Math.Max(0, Height - 81);
        int x = 5;
        yawLabel.SetBounds(x, row + 3, CaptionWidth(yawLabel, 126), 20); x = yawLabel.Right + 1;
        yawInput.SetBounds(x, row, 58, 22); x = yawInput.Right + 8;
        tiltLabel.SetBounds(x, row + 3, CaptionWidth(tiltLabel, 100), 20); x = tiltLabel.Right + 1;
        tiltInput.SetBounds(x, row, 58, 22); x = tiltInput.Right + 10;
        playButton.SetBounds(x, row, CaptionWidth(playButton, 108), 22); x = playButton.Right + 5;
        stopButton.SetBounds(x, row, CaptionWidth(stopButton, 85), 22); x = stopButton.Right + 8;
        zoomLabel.SetBounds(x, row + 3, Math.Max(0, Width - x - 5), 20);
        timeLabel.SetBounds(5, row + 30, 82, 20);
        // These picker and slider positions are later adjusted by LayoutOrbitAdditions to make
        // room for the calendar button.
        timePicker.SetBounds(88, row + 27, 180, 22);
        timeSlider.SetBounds(275, row + 27, Math.Max(10, Width - 283), 22);
        displayedTime.SetBounds(5, row + 55, Math.Max(0, Width - 10), 20);
        LayoutOrbitAdditions();
        UpdateDisplayCaption();
    }

    /// <summary>
    /// Turns the epoch caption dark red with a "calculating" note until a time scene arrives or
    /// TimeFailed is called.
    /// </summary>
    public void MarkTimePending()
    {
        timePending = true;
        UpdateDisplayCaption();
    }

    public void TimeFailed()
    {
        timePending = false;
        UpdateDisplayCaption();
    }

    void UpdateDisplayCaption()
    {
        zoomLabel.Text = UiText.T($"Zoom {zoom:0.00}×");
        displayedTime.ForeColor = timePending ? Color.DarkRed : Color.Black;
        // Shows the displayed scene's epoch, not the requested one, so the two can differ while a
        // calculation runs.
        displayedTime.Text = UiText.T(scene == null ? "No positions calculated." :
            "Displayed epoch: " + EpochCaption(scene)) +
            (timePending ? " · " + UiText.T("Calculating Target UTC…") : "");
    }

    /// <summary>
    /// A scene without a finite UTC epoch carries only its element epoch; the trailing Z is
    /// stripped and the epoch is labelled TT.
    /// </summary>
    static string EpochCaption(OrbitScene value) =>
        !double.IsFinite(value.EpochUtc)
            ? value.Epoch.TrimEnd('Z', 'z') + " TT"
            : value.Epoch;

    void SyncAngles()
    {
        syncingAngles = true;
        // Degrees are clamped to the input ranges before assignment, because NumericUpDown rejects
        // values outside its limits.
        yawInput.Value = Math.Clamp((decimal)(yaw * 180.0 / Math.PI), -180, 180);
        tiltInput.Value = Math.Clamp((decimal)(tilt * 180.0 / Math.PI), -89, 89);
        syncingAngles = false;
    }

    /// <summary>
    /// Restores angles, zoom, pan and the camera centre, but leaves animation and
    /// viewRegionSelected as they were.
    /// </summary>
    public void ResetView() { yaw = tilt = 0; zoom = 1; panX = panY = 0; ResetTranslation(); SyncAngles(); Invalidate(); }

    /// <summary>
    /// Drops the scene and disables the time controls; they come back only through a later
    /// SetTimeRange.
    /// </summary>
    public void ShowMessage(string text)
    {
        message = text;
        scene = null;
        timePicker.Enabled = timeSlider.Enabled = false;
        UpdateDisplayCaption();
        Invalidate();
    }

    /// <summary>
    /// Zoom resets to 1 for a new scene unless RestoreSettings ran just before; the first scene
    /// uses up that flag.
    /// </summary>
    public void ShowScene(OrbitScene value)
    {
        message = "";
        scene = value;
        if (!restoredZoom) zoom = 1.0;
        restoredZoom = false;
        UpdateDisplayCaption();
        Invalidate();
    }

    /// <summary>Applies a snapshot computed at SelectedTime and marks the controls as no
    /// longer waiting for an older worker result.</summary>
    public void ShowTimeScene(OrbitScene value) =>
        ApplyTimeScene(value, preserveTarget: false);

    /// <summary>
    /// Because scale divides by InitialRadius, zoom is scaled in proportion when a region is
    /// selected. For example, zoom 4 with old radius 2 and new radius 3 becomes 6, so the pixels
    /// per AU stay the same.
    /// </summary>
    void ApplyTimeScene(OrbitScene value, bool preserveTarget)
    {
        // A user-selected magnified region is a camera, not an epoch snapshot. Preserve the
        // visible scale as long as the native scene still uses its existing normalisation.
        if (viewRegionSelected && scene != null && scene.InitialRadius > 0 && value.InitialRadius > 0)
            zoom = Math.Clamp(zoom * value.InitialRadius / scene.InitialRadius, 0.05, 10000);
        scene = value;
        message = "";
        // Trajectory updates pass true, so the pending flag, SelectedTime and both time controls
        // stay untouched.
        if (!preserveTarget)
        {
            timePending = false;
            if (timeSlider.Enabled && double.IsFinite(value.EpochUtc)) SyncTime(value.EpochUtc);
        }
        UpdateDisplayCaption();
        Invalidate();
    }

    /// <summary>
    /// When the shown scene already sits at SelectedTime (within 1e-10 days), its positions are
    /// kept and only the trajectory comes from the new value.
    /// </summary>
    internal void UpdateTrajectory(OrbitScene value)
    {
        // A longer inquiry interval is a camera-range revision, not a user time request. Keep
        // the current UTC/TT position so dragging the slider cannot jump to an arbitrary epoch.
        bool sameInstant = scene != null && double.IsFinite(scene.EpochUtc) &&
            Math.Abs(scene.EpochUtc - SelectedTime) < 1e-10;
        ApplyTimeScene(sameInstant ? scene!.WithTrajectory(value) : value, preserveTarget: true);
    }

    /// <summary>
    /// Writes the picker and the slider under the syncingTime guard, so no new request is
    /// scheduled.
    /// </summary>
    void SyncTime(double epoch)
    {
        SelectedTime = epoch;
        syncingTime = true;
        timePicker.JulianValue = SelectedTime;
        timeSlider.Value = lastTime > firstTime
            ? (int)Math.Clamp(Math.Round((SelectedTime - firstTime) / (lastTime - firstTime) *
                1_000_000), 0, 1_000_000)
            : 0;
        syncingTime = false;
    }

    /// <summary>Derives the surveyed observation interval and seeds the inquiry time from
    /// the current scene when possible, otherwise from the first observation.</summary>
    public void SetTimeRange(IEnumerable<ObservationRow> observations)
    {
        // A previous time counts only if the controls were enabled; otherwise it is NaN.
        double previous = timePicker.Enabled ? SelectedTime : double.NaN;
        // Dates are parsed with the invariant culture and treated as UTC; rows that do not parse
        // are dropped.
        var times = observations.Select(r => DateTime.TryParse(r.Date, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var date)
            ? ElementEpochPlan.Julian(date) : double.NaN).Where(double.IsFinite).ToArray();
        syncingTime = true;
        timePicker.Enabled = timeSlider.Enabled = times.Length > 0;
        if (times.Length > 0)
        {
            observationFirst = firstTime = times.Min();
            observationLast = lastTime = times.Max();
            // Priority order: a restored setting, then the previous selection, then the current
            // scene's UTC epoch, then the first observation.
            double selected = restoredTime is { } stored && double.IsFinite(stored) ? stored
                : double.IsFinite(previous) ? previous
                : scene != null && double.IsFinite(scene.EpochUtc) ? scene.EpochUtc
                : firstTime;
            SyncTime(selected);
            // The restored time is used only once; later calls fall back to the previous
            // selection.
            restoredTime = null;
        }
        syncingTime = false;
    }

    /// <summary>Extends the propagation scheduling range with completed Elements epochs without
    /// changing the surveyed observation span or the last computed scene.</summary>
    internal void SetPropagationTimeRange(double first, double last)
    {
        // Invalid or reversed ranges are ignored, so the slider span never becomes undefined.
        if (!double.IsFinite(first) || !double.IsFinite(last) || last < first) return;
        // Takes the union with the observation span. For example, observations 2460000–2460100 and
        // elements up to 2460300 give a 300-day span.
        firstTime = Math.Min(observationFirst, first);
        lastTime = Math.Max(observationLast, last);
        syncingTime = true;
        try
        {
            // Only the slider thumb moves. With the span above, SelectedTime 2460050 gives
            // round(50/300·1e6) = 166667, and the picker and SelectedTime keep their values.
            timeSlider.Value = lastTime > firstTime
                ? (int)Math.Clamp(Math.Round((SelectedTime - firstTime) / (lastTime - firstTime) *
                    1_000_000), 0, 1_000_000)
                : 0;
        }
        finally { syncingTime = false; }
        controlTips.SetToolTip(timeSlider,
            "UTC over the observations and completed Elements interval. The selected UTC stays fixed when propagation extends this range. Dragging schedules a separate nominal-orbit worker; the Elements calculation continues. Exact Target UTC remains editable.");
    }

    protected override void Dispose(bool disposing)
    {
        // Release the shared UiText subscriptions rather than keeping the old control
        // reachable and relayouting later.
        if (disposing)
        {
            UiText.Changed -= LayoutControls;
            UiText.Changed -= UpdateSourceCaption;
            // The timers and tooltip component are owned by this control and are released together
            // with it.
            animation.Dispose();
            timeDelay.Dispose();
            controlTips.Dispose();
        }
        base.Dispose(disposing);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        // Refresh the date/zoom caption before drawing so that it follows scene changes.
        UpdateDisplayCaption();
        DrawViews(e.Graphics, Width, Height);
        // The rubber band is drawn over the views in control coordinates while a box drag is in
        // progress.
        if (!rubberBand.IsEmpty)
            using (var pen = new Pen(Color.RoyalBlue) { DashStyle = DashStyle.Dash })
                e.Graphics.DrawRectangle(pen, rubberBand);
    }

    /// <summary>
    /// The bitmap side is the larger of width and height. The Graphics object is disposed here, and
    /// the caller owns the returned bitmap.
    /// </summary>
    public Bitmap RenderSquareBitmap()
    {
        int side = Math.Max(Width, Height);
        var image = new Bitmap(side, side);
        using (var graphics = Graphics.FromImage(image))
        {
            renderingExport = true;
            try { DrawViews(graphics, side, side); }
            finally { renderingExport = false; }
            return image;
        }
    }

    void DrawViews(Graphics g, int width, int height)
    {
        if (StereoMode == "LR" || StereoMode == "RL")
        {
            // A small parallax in each direction plus whole-panel clipping draws the same
            // projection for each eye.
            double eye = StereoMode == "LR" ? -StereoDiagram.EyeSeparation : StereoDiagram.EyeSeparation;
            var state = g.Save(); g.SetClip(new Rectangle(0, 0, width / 2, height));
            DrawOrbit(g, width / 2, height, eye); g.Restore(state);
            // The right half is shifted by width/2. With an odd width, it gets the extra pixel.
            state = g.Save(); g.TranslateTransform(width / 2, 0);
            g.SetClip(new Rectangle(0, 0, width - width / 2, height));
            DrawOrbit(g, width - width / 2, height, -eye); g.Restore(state);
        }
        else if (StereoMode == "Red/Green")
        {
            // Each eye is drawn into its own bitmap, then each pixel is merged: left gray goes
            // into red and right gray into green.
            using var left = new Bitmap(width, height);
            using var right = new Bitmap(width, height);
            using (var graphics = Graphics.FromImage(left)) DrawOrbit(graphics, width, height, -StereoDiagram.EyeSeparation);
            using (var graphics = Graphics.FromImage(right)) DrawOrbit(graphics, width, height, StereoDiagram.EyeSeparation);
            var full = new Rectangle(0, 0, width, height);
            var red = left.LockBits(full, ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
            var green = right.LockBits(full, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            var redData = new byte[red.Stride * height];
            var greenData = new byte[green.Stride * height];
            Marshal.Copy(red.Scan0, redData, 0, redData.Length);
            Marshal.Copy(green.Scan0, greenData, 0, greenData.Length);
            for (int index = 0; index < redData.Length; index += 4)
            {
                // In Format32bppArgb memory the bytes run B, G, R, A, so the first three bytes are
                // averaged to a gray level. Blue is zeroed and alpha keeps its drawn value.
                int leftValue = (redData[index] + redData[index + 1] + redData[index + 2]) / 3;
                int rightValue = (greenData[index] + greenData[index + 1] + greenData[index + 2]) / 3;
                redData[index] = 0; redData[index + 1] = (byte)rightValue;
                redData[index + 2] = (byte)leftValue;
            }
            Marshal.Copy(redData, 0, red.Scan0, redData.Length);
            left.UnlockBits(red); right.UnlockBits(green);
            g.DrawImageUnscaled(left, 0, 0);
        }
        else DrawOrbit(g, width, height, 0);
    }

    /// <summary>
    /// Projection subtracts the camera centre, rotates about ecliptic Z by yaw, then tilts. The
    /// depth term times eye shifts x for parallax; at tilt 0, depth is just z.
    /// </summary>
    void DrawOrbit(Graphics g, int width, int height, double eye)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.FillRectangle(Brushes.White, 0, 0, width, height);
        if (scene == null) { g.DrawString(UiText.T(message), Font, Brushes.DimGray, 16, 16); return; }
        // Both are assigned below, before any projection runs; the local functions capture them.
        double scale = 0;
        PointF center = PointF.Empty;
        (double X, double Y) Project(OrbitPoint point) {
            double c = Math.Cos(yaw), s = Math.Sin(yaw);
            double x = point.X - cameraX, y = point.Y - cameraY, z = point.Z - cameraZ;
            double rx = x * c - y * s, ry = x * s + y * c;
            double depth = ry * Math.Sin(tilt) + z * Math.Cos(tilt);
            return (center.X + (rx + eye * depth) * scale,
                    center.Y + (ry * Math.Cos(tilt) - z * Math.Sin(tilt)) * scale);
        }
        PointF ProjectPoint(OrbitPoint point) {
            var (x, y) = Project(point);
            return new PointF((float)x, (float)y);
        }
        // Exports use fixed 26- and 29-pixel margins. The screen uses GraphTop and a 90-pixel
        // bottom strip, matching DrawingArea.
        var graphTop = renderingExport ? 26 : GraphTop;
        var plot = new RectangleF(0, graphTop, width, Math.Max(20, height - graphTop - (renderingExport ? 29 : 90)));
        var plotState = g.Save();
        g.SetClip(plot);
        // Pixels per AU: a diameter of 2·InitialRadius fits the smaller of width−45 and plot
        // height−20. For example, min(800, 400) with radius 2 gives 100 px/AU at zoom 1.
        scale = Math.Min(width - 45, plot.Height - 20) / (2 * scene.InitialRadius) * zoom;
        // Pan is stored as a fraction of the panel width and plot height, so it survives resizing.
        center = new PointF((float)(width / 2.0 + panX * width), (float)(plot.Top + plot.Height / 2.0 + panY * plot.Height));
        using var reference = new Pen(Color.FromArgb(225, 225, 225));
        g.DrawLine(reference, 0, center.Y, width, center.Y);
        g.DrawLine(reference, center.X, 0, center.X, height);
        // Keep the Sun marker drawn last, preventing planet paths from hiding it.
        for (int planet = scene.PlanetPaths.Length - 1; planet >= 0; planet--)
        {
            // Planet paths are drawn partly transparent (alpha 175), so overlapping paths remain
            // visible.
            using var pen = new Pen(Color.FromArgb(175, PlanetColors[planet]), 1.2f);
            var points = scene.PlanetPaths[planet].Select(ProjectPoint).ToArray();
            if (points.Length > 1) g.DrawLines(pen, points);
            var now = ProjectPoint(scene.PlanetNow[planet]);
            using var brush = new SolidBrush(PlanetColors[planet]);
            g.FillEllipse(brush, now.X - 3, now.Y - 3, 6, 6);
            // Only planets with indices 2 through 5 get a name label.
            if (planet is >= 2 and <= 5) g.DrawString(UiText.T(OrbitScene.PlanetNames[planet]), Font, brush, now.X + 5, now.Y + 2);
        }
        using var nearPen = new Pen(Color.DarkRed, 2.2f);
        using var farPen = new Pen(Color.DarkRed, 1.1f);
        // Asks the scene for a path covering the visible radius in AU: the larger panel side
        // divided by pixels per AU.
        var objectPath = scene.PathForRadius(Math.Max(width, height) / scale);
        // Split each chord where it crosses the ecliptic; parts below it are drawn thinner.
        for (int knot = 1; knot < objectPath.Length; knot++)
        {
            var previous = objectPath[knot - 1]; var current = objectPath[knot];
            if (previous.Z < 0 != current.Z < 0)
            {
                // Linear interpolation to z = 0. For example, previous Z 1 and current Z −3 give
                // fraction 0.25. A point with z exactly 0 counts as above the ecliptic.
                double fraction = previous.Z / (previous.Z - current.Z);
                var intersection = new OrbitPoint(previous.X + fraction * (current.X - previous.X),
                    previous.Y + fraction * (current.Y - previous.Y), 0);
                DrawProjectedCurve(previous, intersection, previous.Z < 0 ? farPen : nearPen);
                DrawProjectedCurve(intersection, current, current.Z < 0 ? farPen : nearPen);
            }
            else DrawProjectedCurve(previous, current, previous.Z < 0 ? farPen : nearPen);
        }
        if (scene.ObjectNow is { } objectNow)
        {
            var objectPoint = ProjectPoint(objectNow);
            g.FillEllipse(Brushes.DarkRed, objectPoint.X - 5, objectPoint.Y - 5, 10, 10);
            g.DrawString(UiText.T(scene.ObjectName), Font, Brushes.DarkRed, objectPoint.X + 7, objectPoint.Y - 12);
        }
        g.FillEllipse(Brushes.Gold, center.X - 6, center.Y - 6, 12, 12);
        g.DrawEllipse(Pens.Goldenrod, center.X - 6, center.Y - 6, 12, 12);
        // Removes the plot clip so the title and footer can draw in the margins.
        g.Restore(plotState);
        g.DrawString(UiText.T(scene.ObjectName + " · Sun-centered orbit · DE430 planet paths"), Font, Brushes.Black, 8, 8);
        g.DrawString(UiText.T($"View rotation {yaw * 180.0 / Math.PI:+0.0;-0.0;0.0}° · " +
            $"View tilt {tilt * 180.0 / Math.PI:+0.0;-0.0;0.0}° · " +
            $"Displayed epoch: {EpochCaption(scene)}"), Font, Brushes.DimGray, 8, height - Font.Height - 8);

        // Draws one projected chord, clipped to the panel.
        void DrawProjectedCurve(OrbitPoint a, OrbitPoint b, Pen pen)
        {
            var first = Project(a); var second = Project(b);
            // The range starts as the whole segment, t from 0 to 1; each edge test can only narrow
            // it.
            var range = new OrbitView.ClippedSegment { low = 0, high = 1 };
            double dx = second.X - first.X, dy = second.Y - first.Y;
            // Clips against the full panel, 0..width and 0..height, and draws nothing when an edge
            // test rejects the segment.
            if (ClipLine(-dx, first.X, ref range) && ClipLine(dx, width - first.X, ref range) &&
                ClipLine(-dy, first.Y, ref range) && ClipLine(dy, height - first.Y, ref range))
                g.DrawLine(pen, (float)(first.X + range.low * dx), (float)(first.Y + range.low * dy),
                    (float)(first.X + range.high * dx), (float)(first.Y + range.high * dy));
        }
    }

    /// <summary>
    /// Parameter interval along a projected segment that remains inside the clip edges.
    /// </summary>
    struct ClippedSegment
    {
        public double high;
        public double low;
    }

    /// <summary>
    /// p is the signed change toward one edge and q the room left inside it. For example, first.X
    /// −50 and second.X 50 give p −100 and q −50, so low becomes 0.5.
    /// </summary>
    static bool ClipLine(double p, double q, ref OrbitView.ClippedSegment range)
    {
        // Liang-Barsky clipping of one projected line against one panel edge.
        if (p == 0) return q >= 0;
        double ratio = q / p;
        if (p < 0) { if (ratio > range.high) return false; range.low = Math.Max(range.low, ratio); }
        else { if (ratio < range.low) return false; range.high = Math.Min(range.high, ratio); }
        return true;
    }

    /// <summary>
    /// Setting the flag updates only the caption; SourceChanged is raised by the button handler,
    /// not here.
    /// </summary>
    internal bool SyncElements
    {
        get => syncElements;
        set
        {
            syncElements = value;
            orbitSource.Text = UiText.T(value ? "Source: Elements" : "Source: fitted orbit");
        }
    }

    /// <summary>
    /// Re-applies the caption when UiText changes, so the text follows the current language.
    /// </summary>
    void UpdateSourceCaption() =>
        orbitSource.Text = UiText.T(SyncElements ? "Source: Elements" : "Source: fitted orbit");

    internal event Action? SourceChanged;

    // Selection and drag are deliberately resilient to resizing and device-specific work areas.
    // No absolute geometry or plot extent is hardcoded.
    int GraphTop => Math.Max(26, Math.Max(navigationHint.Bottom,
        Math.Max(boxZoom.Bottom, orbitSource.Bottom)) + 3);
    /// <summary>
    /// The on-screen plot rectangle, matching the one DrawOrbit uses when not exporting; all mouse
    /// gestures test against it.
    /// </summary>
    Rectangle DrawingArea => new(0, GraphTop, Width, Math.Max(20, Height - GraphTop - 90));
    void InitializeRegionControls()
    {
        Controls.AddRange(new Control[] { boxZoom, orbitSource });
        UiText.Changed += UpdateSourceCaption;
        controlTips.SetToolTip(boxZoom,
            "Select an interesting region by dragging a rectangle. Click this button, or hold Shift while dragging. Reset view restores the complete field. Zoom changes only the camera and never stops automatic Elements propagation.");
        controlTips.SetToolTip(orbitSource,
            "Switch between the integrated Elements trajectory and the current fitted orbit. Elements mode uses every completed propagated epoch and updates as propagation progresses. Until a propagated series exists, the current fitted orbit is shown. Camera zoom and rotation are retained while the trajectory updates.");
        // Box mode stays on until clicked again; the light blue background shows it is active.
        boxZoom.Click += delegate { boxMode = !boxMode; boxZoom.BackColor = boxMode ? Color.LightSkyBlue : SystemColors.Control; };
        orbitSource.Click += delegate {
            SyncElements = !SyncElements;
            // Raises SettingsChanged directly, because toggling the source does not invalidate the
            // control.
            SourceChanged?.Invoke();
            SettingsChanged?.Invoke();
        };
    }

    void InitializeTranslation()
    {
        Controls.Add(navigationHint);
        navigationHint.Text = "Drag: rotate · Ctrl+drag: X/Y · Alt+drag: Z · wheel: zoom";
        controlTips.SetToolTip(navigationHint, NavigationHelp);
    }

    /// <summary>
    /// Needs the left button, a point inside the plot, and Ctrl or Alt; Alt selects Z movement.
    /// Mouse capture keeps move events coming outside the control.
    /// </summary>
    bool BeginTranslation(MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left || !DrawingArea.Contains(e.Location) ||
            (ModifierKeys & (Keys.Control | Keys.Alt)) == 0) return false;
        translating = e.Location; translatingZ = (ModifierKeys & Keys.Alt) != 0;
        Capture = true; return true;
    }

    bool MoveTranslation(MouseEventArgs e)
    {
        if (translating is not Point start || scene == null) return false;
        var plot = DrawingArea;
        // Uses the same scale formula as DrawOrbit. The 1e-12 floor keeps the divisions below
        // finite.
        double pixelsPerAu = Math.Max(1e-12, Math.Min(Width - 45, plot.Height - 20) /
            (2 * scene.InitialRadius) * zoom);
        double screenDx = (e.X - start.X) / pixelsPerAu;
        double screenDy = (e.Y - start.Y) / pixelsPerAu;
        // Alt-drag moves the camera along Z. For example, dragging down 100 pixels at 100 px/AU
        // adds 1 AU.
        if (translatingZ) cameraZ += (e.Y - start.Y) / pixelsPerAu;
        else {
            // Convert the screen displacement back through the camera rotation.
            double tiltCorrectedDy = screenDy / Math.Max(.05, Math.Cos(tilt));
            // Subtracting from the camera centre makes the scene follow the cursor. For example,
            // at yaw 0 and 100 px/AU, a 50-pixel drag right lowers cameraX by 0.5 AU.
            cameraX -= Math.Cos(yaw) * screenDx + Math.Sin(yaw) * tiltCorrectedDy;
            cameraY -= -Math.Sin(yaw) * screenDx + Math.Cos(yaw) * tiltCorrectedDy;
        }
        // Each move applies only its own increment, like the rotate drag.
        translating = e.Location;
        LayoutTranslation();
        Invalidate();
        return true;
    }

    bool EndTranslation()
    {
        if (translating is not Point) return false;
        translating = null; Capture = false; return true;
    }

    void ResetTranslation() => cameraX = cameraY = cameraZ = 0;

    void LayoutTranslation()
    {
        // The hint sits 3 pixels below the lowest button, or at 29 if no button exists. Its
        // tooltip is refreshed with the current camera centre.
        int top = stereoButtons.Values.Select(button => button.Bottom)
            .Append(orbitSource.Bottom).Append(boxZoom.Bottom).DefaultIfEmpty(26).Max() + 3;
        navigationHint.SetBounds(5, top, Math.Max(1, Width - 10), Math.Max(Font.Height + 3, 18));
        controlTips.SetToolTip(navigationHint, NavigationHelp +
            $"\nCamera centre: X={cameraX.ToString("G8", CultureInfo.InvariantCulture)}, " +
            $"Y={cameraY.ToString("G8", CultureInfo.InvariantCulture)}, " +
            $"Z={cameraZ.ToString("G8", CultureInfo.InvariantCulture)} AU");
    }

    bool BeginRegion(MouseEventArgs e)
    {
        // Needs the left button, box mode or Shift held, and a start point inside the plot.
        if (e.Button != MouseButtons.Left ||
            ((!boxMode && (ModifierKeys & Keys.Shift) == 0) || !DrawingArea.Contains(e.Location)))
            return false;
        boxStart = e.Location; rubberBand = Rectangle.Empty; Capture = true; return true;
    }

    bool MoveRegion(MouseEventArgs e)
    {
        if (boxStart is not Point start) return false;
        // Normalises the corner order and clips the rectangle to the plot.
        rubberBand = Rectangle.Intersect(DrawingArea,
            Rectangle.FromLTRB(Math.Min(start.X, e.X), Math.Min(start.Y, e.Y), Math.Max(start.X, e.X), Math.Max(start.Y, e.Y)));
        Invalidate(); return true;
    }

    bool EndRegion()
    {
        if (boxStart is not Point) return false;
        boxStart = null; Capture = false;
        // Boxes of 6 pixels or less in either direction are treated as clicks and do not zoom.
        if (rubberBand.Width > 6 && rubberBand.Height > 6) ZoomRegion(rubberBand);
        rubberBand = Rectangle.Empty; Invalidate(); return true;
    }

    /// <summary>
    /// The multiplier is the smaller of the two ratios, so the whole box fits. For example, plot
    /// 800×400 and box 200×200 give min(4, 2) = 2.
    /// </summary>
    internal void ZoomRegion(Rectangle area)
    {
        var plot = DrawingArea;
        var visible = Rectangle.Intersect(plot, area); if (visible.Width < 6 || visible.Height < 6) return;
        // The next view draws under the current scale, so divide by it rather than applying the
        // selection a second time. This keeps magnification and translation stable after a resize.
        double multiplier = Math.Min((double)plot.Width / visible.Width,
            (double)plot.Height / visible.Height);
        double finalZoom = Math.Clamp(zoom * multiplier, 0.05, 10000);
        // Recomputed after clamping, so the pan matches the zoom change that actually happens.
        multiplier = finalZoom / zoom;
        // Shifts the box centre to the plot centre, then scales. For example, a box centre at x
        // 600 in an 800-wide plot gives (400−600)/800 · 2 = −0.5.
        panX = (panX + (plot.Left + plot.Width / 2.0 - visible.Left - visible.Width / 2.0) / plot.Width) * multiplier;
        viewRegionSelected = true;
        panY = (panY + (plot.Top + plot.Height / 2.0 - visible.Top - visible.Height / 2.0) / plot.Height) * multiplier;
        zoom = finalZoom;
        Invalidate();
    }

    internal OrbitPoint CameraCenter => new(cameraX, cameraY, cameraZ);

    /// <summary>
    /// syncElements starts true. viewRegionSelected is set by ZoomRegion and cleared only by the
    /// Reset view button.
    /// </summary>
    bool boxMode, syncElements = true, viewRegionSelected, timePending;
    readonly Button boxZoom = new Button { Text = "Box zoom", AutoSize = true, Height = 23 };
    readonly Button orbitSource = new Button { Text = "Source: Elements", AutoSize = true, Height = 23 };
    Point? boxStart;
    Rectangle rubberBand;
    /// <summary>
    /// Pan offsets as fractions of the panel width and plot height.
    /// </summary>
    double panX, panY;
    /// <summary>
    /// Camera centre in AU in ecliptic coordinates; all zero puts the Sun at the centre.
    /// </summary>
    double cameraX, cameraY, cameraZ;
    /// <summary>
    /// Last mouse point of a translation drag; null when none is active.
    /// </summary>
    Point? translating;
    bool translatingZ;
    readonly Label navigationHint = new Label { AutoEllipsis = true, ForeColor = Color.DimGray };
    const string NavigationHelp = "Move the camera centre away from the Sun. " +
        "Ctrl + left-drag shifts in the ecliptic X/Y plane; Alt + left-drag vertically shifts along ecliptic Z. " +
        "Ordinary left-drag rotates around that centre. Shift + drag selects a zoom box. " +
        "Reset view restores the Sun as centre. The fitted orbit, dates and ongoing propagation are unchanged. Coordinates are in AU.";
}
