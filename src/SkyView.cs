/*
 * Draws a zoomable, pannable chart of an ephemeris track on a gnomonic tangent-plane projection
 * centred on the track's circular-mean RA and mean Dec. LoadAsync sets that centre and the initial
 * field. Later view changes (wheel, drag, buttons, resize, survey or magnitude choice) go through
 * QueueDetails, which restarts a short timer whose tick calls LoadViewportDetails to fetch a
 * survey image or catalogue stars for the visible field. A generation counter, bumped by Clear and
 * LoadAsync, and a viewport revision, bumped on every queued change, let late asynchronous results
 * be thrown away. OnPaint draws the image or the atlas chart, a coordinate grid, the track with
 * hoverable markers and labels, and a status line, while view settings round-trip as
 * invariant-culture strings.
 */
using System.Diagnostics;

namespace FindOrbGui;

/// <summary>
/// Owns its header controls, timers and bitmaps and releases them in Dispose; all state is meant to
/// be touched on the UI thread, with download progress marshalled back through BeginInvoke.
/// </summary>
internal sealed class SkyView : Control
{
    /// <summary>
    /// AutoPopDelay is in milliseconds, so each tooltip stays up for 30 s, which suits the
    /// multi-sentence texts set in the constructor.
    /// </summary>
    private readonly UiToolTip tooltip = new() { AutoPopDelay = 30000 };
    /// <summary>
    /// Rebuilt on every paint from the track points inside the plot; each entry pairs a 14×14 px
    /// hit box around a 7 px dot with its point, and OnMouseMove searches from the end so the
    /// last-drawn marker wins where boxes overlap.
    /// </summary>
    private readonly List<(RectangleF Bounds, SkyPoint Point)> markers = [];
    /// <summary>
    /// An empty track means nothing is loaded, which makes QueueDetails and LoadViewportDetails
    /// return without loading anything.
    /// </summary>
    private SkyPoint[] track = [];
    /// <summary>
    /// The raw provider frame; adjustedSurvey below is a contrast/gamma copy rebuilt when a slider
    /// moves or a new frame arrives, and OnPaint draws the copy when present. Both are disposed
    /// before being replaced.
    /// </summary>
    private Bitmap? survey;
    private Bitmap? adjustedSurvey;
    private string loadedSurveyCredit = "CDS / Aladin";
    /// <summary>
    /// Hidden until SetMode(true); the fixed offsets put it in the header row above the plot, which
    /// starts at y = 47.
    /// </summary>
    private readonly ComboBox surveyChoice = new() { DropDownStyle = ComboBoxStyle.DropDownList, Left = 96, Top = 24, Width = 190, Height = 22, Visible = false };
    /// <summary>
    /// Values are percentages: 25–400 become factors 0.25–4.00 by dividing by 100, so 100 is
    /// neutral and a double-click restores it.
    /// </summary>
    private readonly TrackBar contrastControl = new() { Left = 350, Top = 24, Width = 108, Height = 21, Minimum = 25, Maximum = 400, Value = 100, AutoSize = false, TickStyle = TickStyle.None, Visible = false };
    private readonly TrackBar gammaControl = new() { Left = 515, Top = 24, Width = 108, Height = 21, Minimum = 25, Maximum = 400, Value = 100, AutoSize = false, TickStyle = TickStyle.None, Visible = false };
    private readonly Label contrastLabel = new() { Text = "Contrast", Left = 293, Top = 28, Width = 57, Height = 16, ForeColor = Color.White, Visible = false };
    private readonly Label gammaLabel = new() { Text = "Gamma", Left = 464, Top = 28, Width = 50, Height = 16, ForeColor = Color.White, Visible = false };
    /// <summary>
    /// Offline atlas stars, later merged with downloaded stars; painting and calibration filter
    /// them by MagnitudeLimit.
    /// </summary>
    private CatalogStar[] catalogStars = [];
    /// <summary>
    /// Null means the limit follows zoom; otherwise it is held in −2..21 and persisted through
    /// SkyPreferences.
    /// </summary>
    private double? manualMagnitude;
    /// <summary>
    /// Set by More/Fewer stars and catalogue refresh; it lets LoadViewportDetails query the
    /// catalogue even when the visible field is 3° or wider.
    /// </summary>
    private bool explicitStarRequest;
    /// <summary>
    /// Counted while painting, so the label shows the count from the most recent paint.
    /// </summary>
    internal int VisibleStarCount { get; private set; }
    /// <summary>
    /// Faintest limit actually loaded; ChangeMagnitude steps from the smaller of this and the
    /// current limit so a step starts from what is really shown.
    /// </summary>
    private double? loadedMagnitudeLimit;
    private readonly Label magnitudeLimit = new() { AutoSize = true, Top = 6, ForeColor = Color.White, Anchor = AnchorStyles.Top | AnchorStyles.Right };
    private readonly Button starDensity = new() { Text = "*", Width = 28, Height = 22, Top = 3, Anchor = AnchorStyles.Top | AnchorStyles.Right };
    public event Action? SettingsChanged;

    /// <summary>
    /// Automatic limit 18 + 2·log10(zoom) capped at 21: zoom 1 gives 18.0, zoom 10 gives 20.0, and
    /// from about zoom 31.6 upward it stays 21.
    /// </summary>
    private double MagnitudeLimit => manualMagnitude ?? Math.Min(21, 18 + 2 * Math.Log10(zoom));

    /// <summary>
    /// Doubles use "R" in the invariant culture so they parse back exactly in any locale; the
    /// automatic limit is stored as "auto", which RestoreSettings' number parse rejects and turns
    /// back into null.
    /// </summary>
    public Dictionary<string, string> CaptureSettings() => new()
    {
        ["sky.limit"] = manualMagnitude?.ToString("R", System.Globalization.CultureInfo.InvariantCulture) ?? "auto",
        ["sky.survey"] = surveyChoice.SelectedIndex.ToString(),
        ["sky.contrast"] = contrastControl.Value.ToString(),
        ["sky.gamma"] = gammaControl.Value.ToString(),
        ["sky.zoom"] = zoom.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
        ["sky.east"] = panEast.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
        ["sky.north"] = panNorth.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
    };

    public void RestoreSettings(IReadOnlyDictionary<string, string> settings)
    {
        // Gives the fallback when the key is missing or its text is not an integer.
        int Read(string key, int fallback)
        {
            return settings.TryGetValue(key, out string? text) && int.TryParse(text, out int value) ? value : fallback;
        }

        // Kept whole until the next LoadAsync, which applies zoom and pan and then clears it;
        // those values need the field size, which is only known once a track is loaded.
        restoredView = settings.ToDictionary(p => p.Key, p => p.Value);
        // "auto", unparsable, NaN or infinite text gives null (automatic); finite values are
        // clamped to −2..21, so 25 becomes 21.
        manualMagnitude = settings.TryGetValue("sky.limit", out string? limit)
            && double.TryParse(limit, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double magnitude)
            && double.IsFinite(magnitude)
            ? Math.Clamp(magnitude, -2, 21) : null;
        // A successfully loaded stored preference overrides the value just read from the settings.
        if (SkyPreferences.TryLoad(out double? persistedMagnitude)) manualMagnitude = persistedMagnitude;
        UpdateMagnitudeLabel();
        // An out-of-range stored index is clamped to the first or last survey; changing
        // SelectedIndex raises SelectedIndexChanged, which queues a reload.
        surveyChoice.SelectedIndex = Math.Clamp(Read("sky.survey", 0), 0, surveyChoice.Items.Count - 1);
        // Assigning a different Value raises ValueChanged, which rebuilds the adjusted image and
        // raises SettingsChanged.
        contrastControl.Value = Math.Clamp(Read("sky.contrast", 100), 25, 400);
        gammaControl.Value = Math.Clamp(Read("sky.gamma", 100), 25, 400);
    }

    /// <summary>
    /// The tangent point in degrees; fieldDegrees is the field height at zoom 1.
    /// </summary>
    private double centerRa, centerDec, fieldDegrees = 1;
    /// <summary>
    /// Plot width/height at load time; it sets the east pan limit and the minimum zoom after later
    /// resizes.
    /// </summary>
    private double initialAspect = 1;
    /// <summary>
    /// Zoom stays within 1..1000; the pan offsets are in tangent-plane units (tangents of angles),
    /// not degrees.
    /// </summary>
    private double zoom = 1, panEast, panNorth;
    private Dictionary<string, string>? restoredView;
    private Point? dragFrom;
    private double brightestMagnitude;
    private bool realImage;
    private bool catalogFallback;
    private string catalogCredit = "Star atlas";
    /// <summary>
    /// Part of the detail key and checked before results are applied, so downloads started for a
    /// previous track are discarded.
    /// </summary>
    private int generation;
    private string message = "Compute an observable ephemeris first.";
    private string observerCaption = "Observer: not specified";
    private IReadOnlyList<TrackLabel> labels = [];
    /// <summary>
    /// Debounce: QueueDetails restarts this timer, so a burst of wheel steps or drag moves leads to
    /// one load 550 ms after the last.
    /// </summary>
    private readonly System.Windows.Forms.Timer detailDelay = new() { Interval = 550 };
    /// <summary>
    /// While a load runs, each tick toggles the status text between red and the background colour.
    /// </summary>
    private readonly System.Windows.Forms.Timer activityBlink = new() { Interval = 650 };
    private bool loadingDetails;
    private CancellationTokenSource? detailCancellation;
    private bool activityLit = true;
    /// <summary>
    /// Key of the last applied load; an equal key skips the reload, and setting it to "" forces
    /// one.
    /// </summary>
    private string detailKey = "";
    /// <summary>
    /// Bumped by every QueueDetails and by Clear; a load compares it with its captured copy to
    /// decide whether its result still matches the view.
    /// </summary>
    private int viewportRevision;

    public bool IsLoading => loadingDetails;
    /// <summary>
    /// Stops the debounce and cancels the running load; the revision is unchanged, so that load's
    /// cancellation handler may replace this message.
    /// </summary>
    public void CancelDetails()
    {
        detailDelay.Stop();
        detailCancellation?.Cancel();
        activityBlink.Stop();
        message = "Sky download stopped.";
        Invalidate();
    }

    public void SetObserver(string text)
    {
        observerCaption = text;
        Invalidate();
    }

    public bool HasTrack => track.Length != 0;
    /// <summary>
    /// In image mode this reports a loaded frame, otherwise a non-empty star list.
    /// </summary>
    public bool HasSurvey => realImage ? survey is not null : catalogStars.Length != 0;

    /// <summary>
    /// Bumping both counters makes any in-flight load drop its result; bitmaps are disposed and all
    /// data emptied.
    /// </summary>
    public void Clear()
    {
        generation++;
        catalogFallback = false;
        viewportRevision++;
        detailDelay.Stop();
        detailCancellation?.Cancel();
        activityBlink.Stop();
        survey?.Dispose();
        adjustedSurvey?.Dispose(); adjustedSurvey = null;
        survey = null;
        catalogStars = [];
        track = [];
        Invalidate();
    }

    private (double RaDegrees, double DecDegrees)[] surveyCorners = [];

    /// <summary>
    /// Loads the stored magnitude, turns on double buffering, wires resize, mouse and timer events,
    /// and builds the header buttons, star menu and survey controls.
    /// </summary>
    public SkyView()
    {
        if (SkyPreferences.TryLoad(out double? persistedMagnitude)) manualMagnitude = persistedMagnitude;
        DoubleBuffered = true; ResizeRedraw = true; SetStyle(ControlStyles.OptimizedDoubleBuffer, true); TabStop = true; BackColor = Color.FromArgb(14, 24, 47);
        // Wheel messages go to the focused control, so the view takes focus on pointer entry once
        // a track exists.
        MouseEnter += (_, _) => { if (track.Length != 0) Focus(); };
        // A resize changes the plot's aspect, so pan limits, the visible star set and the fetched
        // field must be recomputed.
        Resize += (_, _) => { ConstrainPan(); CalibrateMagnitudes(); QueueDetails(); };
        // The timer is stopped before awaiting so it cannot tick again mid-load;
        // LoadViewportDetails restarts it when another load is needed.
        detailDelay.Tick += async (_, _) => { detailDelay.Stop(); await LoadViewportDetails(); };
        activityBlink.Tick += (_, _) => { activityLit = !activityLit; Invalidate(); };

        const int controlHeight = 22;
        // Left is computed from the width at construction, and the right anchor then keeps the
        // button's distance from the right edge as the view resizes.
        Button reset = new() { Text = "Reset", Width = 48, Height = controlHeight, Left = Width - 52, Top = 3, Anchor = AnchorStyles.Top | AnchorStyles.Right };
        Button plus = new() { Text = "+", Width = 25, Height = controlHeight, Left = Width - 108, Top = 3, Anchor = AnchorStyles.Top | AnchorStyles.Right };
        Button minus = new() { Text = "−", Width = 25, Height = controlHeight, Left = Width - 80, Top = 3, Anchor = AnchorStyles.Top | AnchorStyles.Right };
        foreach (Button button in new[] { plus, minus, reset }) { button.BackColor = SystemColors.Control; button.ForeColor = SystemColors.ControlText; button.UseVisualStyleBackColor = false; }
        // Zooms by 1.5 about the plot centre; minus applies the inverse.
        plus.Click += (_, _) => ZoomAt(1.5, Point.Round(new PointF(Plot.Left + Plot.Width / 2, Plot.Top + Plot.Height / 2)));
        minus.Click += (_, _) => ZoomAt(1 / 1.5, Point.Round(new PointF(Plot.Left + Plot.Width / 2, Plot.Top + Plot.Height / 2)));
        reset.Click += (_, _) => ResetView();
        Controls.AddRange([plus, minus, reset]);

        Controls.AddRange([starDensity, magnitudeLimit]);
        UiContextMenu starsMenu = new();
        // Half-magnitude steps: positive deltas admit fainter stars.
        starsMenu.Items.Add("More stars", null, (_, _) => ChangeMagnitude(0.5));
        starsMenu.Items.Add("Fewer stars", null, (_, _) => ChangeMagnitude(-0.5));
        starsMenu.Items.Add("Refresh Gaia catalogue", null, (_, _) => RefreshGaia());
        // Back to automatic: clears both the field and the stored preference, then recalibrates
        // and reloads.
        starsMenu.Items.Add("Automatic limiting magnitude", null, (_, _) => { manualMagnitude = null; SkyPreferences.Save(null); UpdateMagnitudeLabel(); CalibrateMagnitudes(); QueueDetails(); Invalidate(); });
        starDensity.Click += (_, _) => starsMenu.Show(starDensity, new Point(0, starDensity.Height));
        tooltip.SetToolTip(starDensity, "Choose more or fewer stars in half-magnitude steps. The limiting magnitude is displayed alongside. Automatic follows zoom; Gaia queries and the local cache use the selected limit.");
        Resize += (_, _) => UpdateMagnitudeLabel();
        // The menu is not in Controls, so it is disposed with the view explicitly.
        Disposed += (_, _) => starsMenu.Dispose();

        Controls.AddRange([surveyChoice, contrastLabel, contrastControl, gammaLabel, gammaControl]);
        surveyChoice.Items.AddRange(HipsSurveys.Available);
        surveyChoice.SelectedIndex = 0;
        // Clearing the key forces a reload even though the viewport is unchanged.
        surveyChoice.SelectedIndexChanged += (_, _) => { detailKey = ""; QueueDetails(); AppLog.Write("SKY-SURVEY", surveyChoice.Text); };
        contrastControl.ValueChanged += (_, _) => ApplyImageAdjustments();
        gammaControl.ValueChanged += (_, _) => ApplyImageAdjustments();
        contrastControl.DoubleClick += (_, _) => contrastControl.Value = 100;
        gammaControl.DoubleClick += (_, _) => gammaControl.Value = 100;
        tooltip.SetToolTip(surveyChoice, "Choose an actual CDS/Aladin survey: full-sky DSS2 Color or DSS2 Red; deeper Pan-STARRS DR1 color north of declination −30°. A footprint gap remains blank; no other survey is silently substituted. Each provider has its own cached tile URLs.");
        tooltip.SetToolTip(contrastControl, "Display contrast, 0.25–4.00, neutral 1.00. Double-click restores neutral. Changes pixels only; ephemeris coordinates and cached provider images remain unchanged.");
        tooltip.SetToolTip(gammaControl, "Display gamma, 0.25–4.00, neutral 1.00. Increase to brighten faint detail. Double-click restores neutral. This cannot recover saturated pixels in the source JPEG.");
        tooltip.SetToolTip(reset, "Restore the complete initial field. Wheel: zoom at the pointer. Left drag: pan within the initial field.");
    }

    /// <summary>
    /// Cancelling lets the running load stop; its frame and progress callbacks also check
    /// IsDisposed before touching state.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            detailCancellation?.Cancel();
            survey?.Dispose();
            adjustedSurvey?.Dispose();
            tooltip.Dispose();
            detailDelay.Dispose();
            activityBlink.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Switches between the survey image and the catalogue chart; QueueDetails(false) lets a
    /// running load finish, after which LoadViewportDetails retries through the timer.
    /// </summary>
    public void SetMode(bool real)
    {
        if (realImage != real)
        {
            realImage = real;
            detailKey = "";
            QueueDetails(false);
        }
        foreach (Control control in new Control[] { surveyChoice, contrastControl, gammaControl, contrastLabel, gammaLabel })
            control.Visible = real;
        // Provisional; UpdateMagnitudeLabel recomputes this visibility, adding the case where
        // image mode fell back to the catalogue.
        starDensity.Visible = magnitudeLimit.Visible = !real;
        UpdateMagnitudeLabel();
        Invalidate();
    }

    /// <summary>
    /// Sets the cache's static refresh flag and forces a new key so the next load queries the
    /// catalogue again.
    /// </summary>
    internal void RefreshGaia()
    {
        GaiaRegionCache.ForceRefresh = true;
        explicitStarRequest = true;
        detailKey = ""; QueueDetails();
    }

    /// <summary>
    /// Example: automatic limit 18.3 with nothing fainter loaded, delta +0.5 gives 18.8, doubled
    /// 37.6, rounded 38, halved 19.0; if only 17.0 was loaded, the step starts there and gives
    /// 17.5.
    /// </summary>
    private void ChangeMagnitude(double delta)
    {
        double current = Math.Min(MagnitudeLimit, loadedMagnitudeLimit ?? MagnitudeLimit);
        explicitStarRequest = true;
        detailKey = "";
        manualMagnitude = Math.Clamp(Math.Round((current + delta) * 2) / 2, -2, 21);
        SkyPreferences.Save(manualMagnitude);
        UpdateMagnitudeLabel();
        CalibrateMagnitudes();
        QueueDetails();
        Invalidate();
    }

    private void UpdateMagnitudeLabel()
    {
        // Magnitude controls show in catalogue mode, and in image mode only while the catalogue
        // fallback is active.
        starDensity.Visible = magnitudeLimit.Visible = !realImage || catalogFallback;
        // The prefix comes from the catalogue credit text: "UCAC ≤ " when it contains that text,
        // otherwise "G ≤ ".
        magnitudeLimit.Text = (catalogCredit.Contains("UCAC", StringComparison.Ordinal) ? "UCAC ≤ " : "G ≤ ")
            + MagnitudeLimit.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)
            + " mag · " + VisibleStarCount.ToString(System.Globalization.CultureInfo.InvariantCulture) + " stars";
        // Placed left of the zoom buttons, about 120 px from the right edge and never at a
        // negative x; the star button sits 32 px further left.
        magnitudeLimit.Left = Math.Max(0, Width - 120 - magnitudeLimit.PreferredWidth);
        starDensity.Left = magnitudeLimit.Left - 32;
    }

    /// <summary>
    /// Returns empty when ephemeri.json is missing; a document without ephemeris.entries makes
    /// GetProperty throw. Entries are object properties in document order, only those with both RA
    /// and Dec are kept, and a missing ISO_time becomes "".
    /// </summary>
    public static SkyPoint[] ReadTrack(string runDirectory)
    {
        string path = Path.Combine(runDirectory, "ephemeri.json");
        if (!File.Exists(path)) return [];
        using var document = System.Text.Json.JsonDocument.Parse(File.ReadAllText(path));
        var entries = document.RootElement.GetProperty("ephemeris").GetProperty("entries");
        return [.. entries.EnumerateObject()
            .Where(entry => entry.Value.TryGetProperty("RA", out _) && entry.Value.TryGetProperty("Dec", out _))
            .Select(entry => new SkyPoint(
                entry.Value.GetProperty("RA").GetDouble(),
                entry.Value.GetProperty("Dec").GetDouble(),
                entry.Value.TryGetProperty("ISO_time", out System.Text.Json.JsonElement time) ? time.GetString() ?? "" : ""))];
    }

    /// <summary>
    /// Resets all loaded data, derives centre and initial field from the track, applies any
    /// restored view once, then loads details directly instead of waiting for the debounce.
    /// </summary>
    public async Task LoadAsync(SkyPoint[] points)
    {
        generation++;
        catalogFallback = false;
        track = points;
        survey?.Dispose();
        survey = null;
        adjustedSurvey?.Dispose();
        adjustedSurvey = null;
        catalogStars = [];
        if (track.Length == 0)
        {
            message = "No RA/Dec ephemeris positions are available.";
            Invalidate();
            return;
        }
        // An RA mean ignores wrapping (350° and 10° have a mean of 180°) and
        // also distorts the astronomical image because RA is azimuthal.  Use a
        // circular mean, then display a tangent-plane image about that point.
        double[] radians = [.. track.Select(point => point.Ra * Math.PI / 180)];
        // Example: RA 350° and 10° have sines summing to 0 and cosines to about 1.97, so Atan2
        // gives 0° rather than the plain mean 180°.
        centerRa = Math.Atan2(radians.Sum(Math.Sin), radians.Sum(Math.Cos)) * 180 / Math.PI;
        // Atan2 yields −180..180, mapped here to 0..360.
        if (centerRa < 0) centerRa += 360;
        centerDec = track.Average(point => point.Dec);
        // Largest offset from the centre in degrees, taking east offsets as wrapped RA differences
        // scaled by cos Dec.
        double farthest = track.Max(point => Math.Max(
            Math.Abs(WrappedRa(point.Ra - centerRa) * Math.Cos(centerDec * Math.PI / 180)),
            Math.Abs(point.Dec - centerDec)));
        // Doubled to a full width with a 35% margin and held in 0.2–30°: a track reaching 2° from
        // centre gives 2 × 2 × 1.35 = 5.4°.
        fieldDegrees = Math.Clamp(farthest * 2 * 1.35, 0.2, 30);
    initialAspect = (double)Plot.Width / Plot.Height;
        // ResetView also queues a delayed load, but the timer is stopped before the direct load
        // below.
        ResetView();
        if (restoredView is not null)
        {
            double Read(string key, double fallback) => restoredView.TryGetValue(key, out string? text)
                && double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double value)
                && double.IsFinite(value) ? value : fallback;
            // Restored zoom is bounded below by the zoom that keeps the visible width within the
            // initial width for the current aspect, and above by 1000.
            zoom = Math.Clamp(Read("sky.zoom", 1), Math.Max(1, (double)Plot.Width / Plot.Height / initialAspect), 1000);
            panEast = Read("sky.east", 0);
            panNorth = Read("sky.north", 0);
            restoredView = null;
        }

        // Catalogue mode shows the offline atlas at once, before any download finishes.
        if (!realImage)
        {
            catalogStars = SkyAtlas.Current.Stars;
            loadedMagnitudeLimit = catalogStars.Length == 0 ? null : catalogStars.Max(star => star.Magnitude);
        }
        CalibrateMagnitudes();
        // The Gaia note appears only for fields under 3°, the automatic query threshold at zoom 1.
        message = realImage ? "Loading CDS / Aladin sky survey…"
            : fieldDegrees < 3 ? "Offline atlas shown · loading Gaia DR3 from CDS…" : "";
        Invalidate();
        detailDelay.Stop();
        await LoadViewportDetails();
    }

    /// <summary>
    /// SettingsChanged fires first, so listeners hear of every view change even without a track;
    /// the revision bump marks running loads as stale.
    /// </summary>
    private void QueueDetails(bool cancelObsolete = true)
    {
        SettingsChanged?.Invoke();
        viewportRevision++;
        if (cancelObsolete) detailCancellation?.Cancel();
        if (track.Length == 0) return;
        detailDelay.Stop();
        detailDelay.Start();
    }

    /// <summary>
    /// Only one load runs at a time; a request arriving while busy restarts the timer so it is
    /// retried after the current load.
    /// </summary>
    private async Task LoadViewportDetails()
    {
        if (loadingDetails || track.Length == 0)
        {
            if (loadingDetails) detailDelay.Start();
            return;
        }
        // Captured so that messages and the fallback path stay tied to the mode this load started
        // in.
        bool requestReal = realImage;
        double effectiveField = fieldDegrees / zoom;
        // Do not query a large Gaia patch automatically; Gaia is queried once the
        // visible field is below 3 degrees, or when stars were requested explicitly
        // or a manual limiting magnitude is set.
        if (!realImage && effectiveField >= 3 && !explicitStarRequest)
            if (manualMagnitude is null) return;
        // Sky position at the plot centre, including pan.
        var center = WorldAt(Plot.Left + Plot.Width / 2f, Plot.Top + Plot.Height / 2f);
        float aspect = Plot.Width / Plot.Height;
        double magnitude = MagnitudeLimit;
        UpdateMagnitudeLabel();
        HipsDefinition selectedSurvey = (HipsDefinition)surveyChoice.SelectedItem!;
        // Any change in generation, mode, survey, centre, field, aspect or limit yields a new key
        // and so a new load.
        string key = $"{generation}/{realImage}/{selectedSurvey.Root}/{center.RaDegrees:R}/{center.DecDegrees:R}/{effectiveField:R}/{aspect:R}/{magnitude:R}";
        if (key == detailKey) return;
        int revision = viewportRevision;
        int requestGeneration = generation;
        loadingDetails = true;
        activityBlink.Start();
        // Each load owns its token source and publishes it so QueueDetails, Clear and
        // CancelDetails can cancel it; it is disposed when the method ends.
        using var cancellation = new CancellationTokenSource();
        detailCancellation = cancellation;
        var stopwatch = Stopwatch.StartNew();
        // Starting at −1 s lets the first progress report pass the 200 ms throttle.
        TimeSpan lastProgress = TimeSpan.FromSeconds(-1);
        message = requestReal ? "Loading detailed CDS / Aladin image…"
            : $"Loading Gaia stars to G = {magnitude:0.0}…";
        Invalidate();
        // Drops reports for stale, finished or cancelled loads, throttles to one per 200 ms except
        // the report where bytes equal total, and posts the text change to the UI thread,
        // re-checking the same conditions there because state may change before it runs.
        Action<long, long?> progress = (bytes, total) =>
        {
            if (IsDisposed || revision != viewportRevision || !loadingDetails || cancellation.IsCancellationRequested) return;
            TimeSpan now = stopwatch.Elapsed;
            if (now - lastProgress < TimeSpan.FromMilliseconds(200) && bytes != total) return;
            lastProgress = now;
            if (IsHandleCreated) BeginInvoke(new Action(() =>
            {
                if (IsDisposed || revision != viewportRevision || !loadingDetails || cancellation.IsCancellationRequested) return;
                // Sizes are in MiB (1048576 bytes): 3145728 bytes shows as 3.00 MB.
                message = $"Downloading {(requestReal ? "CDS / Aladin image" : "Gaia catalogue")} · {bytes / 1048576.0:0.00} MB"
                    + $"{(total is { } known ? $" / {known / 1048576.0:0.00} MB" : "")} · {stopwatch.Elapsed.TotalSeconds:0}s";
                Invalidate();
            }));
        };
        try
        {
            if (requestReal)
            {
                var plot = Plot;
                int width = (int)plot.Width, height = (int)plot.Height;
                // One sky position per pixel centre (the +0.5), row-major at y·width+x, so an
                // 800×500 plot yields 400000 positions.
                var points = new (double RaDegrees, double DecDegrees)[width * height];
                for (int y = 0; y < height; y++) for (int x = 0; x < width; x++)
                        points[y * width + x] = WorldAt(plot.Left + x + .5f, plot.Top + y + .5f);
                // Top-left, top-right and bottom-left define the parallelogram DrawImage maps the
                // bitmap onto; OnPaint reprojects them with the current pan and zoom, so an older
                // image moves with the view until a new one arrives.
                var corners = new[] { WorldAt(plot.Left, plot.Top), WorldAt(plot.Right, plot.Top), WorldAt(plot.Left, plot.Bottom) };
                // When every pixel lies south of the survey's minimum declination, the load fails
                // at once, and the catch below falls back to the catalogue.
                if (selectedSurvey.MinimumDec is { } surveyMinimum && points.All(point => point.DecDegrees < surveyMinimum))
                    throw new InvalidDataException($"{selectedSurvey.Name} does not cover this field. Choose DSS2 Color or DSS2 Red.");
                // effectiveField/height is degrees per pixel; the callback receives frames with a
                // phase text, and each accepted frame replaces the one shown.
                await HipsSurvey.LoadSurveyAsync(selectedSurvey, width, height, effectiveField / height, points, cancellation.Token, (frame, phase) =>
                {
                    // Frames for an older view or track are disposed rather than shown.
                    if (revision != viewportRevision || requestGeneration != generation || IsDisposed)
                    {
                        frame.Dispose(); return;
                    }
                    survey?.Dispose(); survey = frame; surveyCorners = corners;
                    loadedSurveyCredit = selectedSurvey.Credit; catalogFallback = false; UpdateMagnitudeLabel();
                    // The adjusted copy is built here so painting only draws it.
                    adjustedSurvey?.Dispose(); adjustedSurvey = SkyImageAdjustments.Apply(frame, contrastControl.Value / 100.0, gammaControl.Value / 100.0);
                    message = phase; Invalidate();
                });
            }
            else
            {
                // Half-diagonal of the plot plus 3%: field 1° with aspect 1.6 gives 1 × √3.56 / 2
                // × 1.03 ≈ 0.97°.
                double radiusDegrees = effectiveField * Math.Sqrt(1 + aspect * aspect) / 2 * 1.03;
                StarField loaded = await LocalStarCatalogs.GetAsync(center.RaDegrees, center.DecDegrees, radiusDegrees, magnitude, cancellation.Token, progress);
                CatalogStar[] stars = loaded.Stars; catalogCredit = loaded.Source;
                if (revision != viewportRevision || requestGeneration != generation || IsDisposed) return;
                loadedMagnitudeLimit = magnitude;
                // Atlas stars come first, so when a downloaded star's RA and Dec round to the same
                // 7 decimals, the atlas entry is kept.
                catalogStars = [.. SkyAtlas.Current.Stars.Concat(stars).DistinctBy(star => (Math.Round(star.Ra, 7), Math.Round(star.Dec, 7)))];
                CalibrateMagnitudes();
            }
            // The key is recorded only if the view did not change meanwhile; otherwise the finally
            // block schedules another load.
            if (revision == viewportRevision) { detailKey = key; message = ""; }
        }
        catch (OperationCanceledException canceled) when (cancellation.IsCancellationRequested)
        {
            // Only this load's own cancellation lands here; other OperationCanceledExceptions
            // reach the general handler.
            if (revision == viewportRevision && !IsDisposed)
                message = UserFailures.Record(canceled,
                    requestReal ? "CDS / Aladin image" : "Gaia catalogue query", "The current view is retained.", null, true).Inline;
        }
        catch (Exception problem)
        {
            if (revision == viewportRevision && !IsDisposed)
                message = UserFailures.Record(problem, requestReal ? "CDS / Aladin image" : "Gaia catalogue query", "The current view and loaded data are retained.", null, false).Inline;
            AppLog.Error("SKY-DETAIL", problem);
            // A failed image load that was not cancelled falls back to catalogue stars for the
            // same field, and catalogFallback switches painting and magnitude controls to the
            // chart.
            if (requestReal && revision == viewportRevision && !IsDisposed && !cancellation.IsCancellationRequested)
            {
                try
                {
                    message = "Sky image unavailable · loading catalogue fallback…";
                    Invalidate();
                    double radiusDegrees = effectiveField * Math.Sqrt(1 + aspect * aspect) / 2 * 1.03;
                    StarField fallback = await LocalStarCatalogs.GetAsync(
                        center.RaDegrees, center.DecDegrees, radiusDegrees, magnitude,
                        cancellation.Token, progress);
                    // Returning here still runs the finally block, which clears the busy state.
                    if (revision != viewportRevision || requestGeneration != generation || IsDisposed) return;
                    catalogFallback = true;
                    catalogCredit = fallback.Source;
                    loadedMagnitudeLimit = magnitude;
                    catalogStars = [.. SkyAtlas.Current.Stars.Concat(fallback.Stars)
                        .DistinctBy(star => (Math.Round(star.Ra, 7), Math.Round(star.Dec, 7)))];
                    CalibrateMagnitudes();
                    message = $"Real Sky image unavailable · catalogue fallback: {fallback.Source}";
                    // The fallback counts as a completed load, so the same view is not retried
                    // until its key changes.
                    detailKey = key;
                }
                catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
                catch (Exception starFailure)
                {
                    // Last resort: only the offline atlas; no key is recorded, so the next view
                    // change tries again.
                    AppLog.Error("SKY-CATALOG-FALLBACK", starFailure);
                    catalogFallback = true;
                    catalogStars = SkyAtlas.Current.Stars;
                    catalogCredit = "Offline atlas";
                    message = "Real Sky and catalogue servers unavailable · offline atlas shown. Use Install astronomy data / Star catalogues.";
                }
            }
        }
        finally
        {
            // Unpublishes the token source only if no newer load has replaced it.
            loadingDetails = false;
            if (ReferenceEquals(detailCancellation, cancellation)) detailCancellation = null;
            if (!IsDisposed)
            {
                activityBlink.Stop();
                Invalidate();
                // The view changed during this load, so another one is scheduled.
                if (revision != viewportRevision) detailDelay.Start();
            }
        }
    }

    /// <summary>
    /// Folds an angle into −180..180: 350 becomes −10 and −190 becomes 170.
    /// </summary>
    private static double WrappedRa(double degrees)
    {
        while (degrees > 180) degrees -= 360;
        while (degrees < -180) degrees += 360;
        return degrees;
    }

    // Reads tab-separated RA, Dec and magnitude rows, skipping '#' comment and '-' separator rows.
    internal static CatalogStar[] ReadStars(string tsv)
    {
        var stars = new List<CatalogStar>();
        using var reader = new StringReader(tsv);
        while (reader.ReadLine() is { } line)
        {
            if (line.StartsWith('#') || line.StartsWith('-')) continue;
            string[] columns = line.Trim().Split('\t');
            // Rows with fewer than three columns or an unparsable number are skipped; extra
            // columns are ignored.
            if (columns.Length < 3) continue;
            if (!double.TryParse(columns[0].Trim(), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out double ra)) continue;
            if (!double.TryParse(columns[1].Trim(), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out double dec)) continue;
            if (!double.TryParse(columns[2].Trim(), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out double magnitude)) continue;
            stars.Add(new CatalogStar(ra, dec, magnitude));
        }
        return stars.ToArray();
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        // Dividing the pixel delta by PixelScale gives tangent units; given Project's signs, the
        // sky follows the pointer in both axes.
        if (dragFrom is Point origin)
        {
            panEast += (e.X - origin.X) / PixelScale;
            panNorth += (e.Y - origin.Y) / PixelScale;
            dragFrom = e.Location;
            ConstrainPan();
            CalibrateMagnitudes();
            QueueDetails();
            // Hover tips are cleared while dragging.
            tooltip.SetToolTip(this, null);
            Invalidate();
            return;
        }

        // The default tuple has empty bounds, so a miss clears the tooltip; Dec is printed with an
        // explicit sign.
        var marker = markers.LastOrDefault(marker => marker.Bounds.Contains(e.Location));
        tooltip.SetToolTip(this, marker.Bounds.IsEmpty
            ? null
            : $"{marker.Point.Time}\nRA {marker.Point.Ra:F5}° · Dec {marker.Point.Dec:+0.00000;-0.00000;0}°");
    }

    /// <summary>
    /// Margins: 96 px left for Dec labels, 47 px top for the header rows, 14 px right and 76 px
    /// bottom for RA labels, legend and status, never smaller than 50×50.
    /// </summary>
    private RectangleF Plot => new(96, 47, Math.Max(50, Width - 110), Math.Max(50, Height - 123));
    /// <summary>
    /// Tangent of half the field height: a 2° field gives tan 1° ≈ 0.01746.
    /// </summary>
    private double InitialHalf => Math.Tan(fieldDegrees * Math.PI / 360);
    private double ViewHalf => InitialHalf / zoom;
    /// <summary>
    /// Pixels per tangent unit: a 500 px plot, 2° field and zoom 1 give 500 / 0.0349 ≈ 14320.
    /// </summary>
    private double PixelScale => Plot.Height / (2 * ViewHalf);

    /// <summary>
    /// Gnomonic projection about the centre; points 90° or more away (cosine ≤ 0) give NaN, which
    /// callers reject with IsFinite or plot containment tests.
    /// </summary>
    private ValueTuple<double, double> Tangent(double raDegrees, double decDegrees)
    {
        double deltaRa = (raDegrees - centerRa) * Math.PI / 180;
        double dec = decDegrees * Math.PI / 180, decCenter = centerDec * Math.PI / 180;
        double cosine = Math.Sin(decCenter) * Math.Sin(dec) + Math.Cos(decCenter) * Math.Cos(dec) * Math.Cos(deltaRa);
        if (cosine <= 0) return (double.NaN, double.NaN);
        return (Math.Cos(dec) * Math.Sin(deltaRa) / cosine,
            (Math.Cos(decCenter) * Math.Sin(dec) - Math.Sin(decCenter) * Math.Cos(dec) * Math.Cos(deltaRa)) / cosine);
    }

    private PointF Project(double ra, double dec)
    {
        var (east, north) = Tangent(ra, dec);
        // East grows to the left and north upward, both measured from the panned view centre.
        return new PointF(Plot.Left + Plot.Width / 2 - (float)((east - panEast) * PixelScale),
            Plot.Top + Plot.Height / 2 - (float)((north - panNorth) * PixelScale));
    }

    /// <summary>
    /// Inverse of Project: pixel to tangent coordinates, then inverse gnomonic; adding 360 before
    /// the modulus keeps RA in 0..360.
    /// </summary>
    private (double RaDegrees, double DecDegrees) WorldAt(float x, float y)
    {
        double east = panEast - (x - Plot.Left - Plot.Width / 2f) / PixelScale;
        double north = panNorth - (y - Plot.Top - Plot.Height / 2f) / PixelScale;
        double decCenter = centerDec * Math.PI / 180;
        double denominator = Math.Cos(decCenter) - north * Math.Sin(decCenter);
        return ((centerRa + Math.Atan2(east, denominator) * 180 / Math.PI + 360) % 360,
            Math.Atan2(Math.Sin(decCenter) + north * Math.Cos(decCenter), Math.Sqrt(denominator * denominator + east * east)) * 180 / Math.PI);
    }

    public void ResetView()
    {
        zoom = 1;
        panEast = panNorth = 0;
        ConstrainPan();
        CalibrateMagnitudes();
        Invalidate();
        QueueDetails();
    }

    /// <summary>
    /// Keeps the sky point under the pointer fixed: it finds that point's tangent coordinates,
    /// changes zoom, then solves the pan that puts it back at the same pixel; ConstrainPan may
    /// shift it near the field edges.
    /// </summary>
    private void ZoomAt(double factor, Point point)
    {
        double oldScale = PixelScale;
        float x = point.X - Plot.Left - Plot.Width / 2, y = point.Y - Plot.Top - Plot.Height / 2;
        double centerEast = panEast - x / oldScale, centerNorth = panNorth - y / oldScale;
        // Example: loaded at aspect 1.5 and now 2.0, zoom cannot go below 1.33, so the view never
        // shows more width than the initial field.
        zoom = Math.Clamp(zoom * factor, Math.Max(1, (double)Plot.Width / Plot.Height / initialAspect), 1000);
        panEast = centerEast + x / PixelScale;
        panNorth = centerNorth + y / PixelScale;
        ConstrainPan();
        CalibrateMagnitudes();
        Invalidate();
        QueueDetails();
    }

    /// <summary>
    /// Keeps the view inside the initial field rectangle, whose east half-extent is InitialHalf ×
    /// initialAspect; when the view is as large as the field, the limits are 0 and pan is centred.
    /// </summary>
    private void ConstrainPan()
    {
        zoom = Math.Max(zoom, Math.Max(1, (double)Plot.Width / Plot.Height / initialAspect));
        double limitEast = Math.Max(0, InitialHalf * initialAspect - ViewHalf * Plot.Width / Plot.Height);
        double limitNorth = Math.Max(0, InitialHalf - ViewHalf);
        panEast = Math.Clamp(panEast, -limitEast, limitEast);
        panNorth = Math.Clamp(panNorth, -limitNorth, limitNorth);
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        // One notch (Delta 120) zooms by 1.25; negative deltas zoom out.
        if (Plot.Contains(e.Location)) ZoomAt(Math.Pow(1.25, e.Delta / 120.0), e.Location);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button != MouseButtons.Left || !Plot.Contains(e.Location)) return;
        Focus();
        dragFrom = e.Location;
        // Capturing the mouse keeps drag events coming when the pointer leaves the control.
        Capture = true;
        Cursor = Cursors.Hand;
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        dragFrom = null;
        Capture = false;
        Cursor = Cursors.Default;
    }

    protected override void OnMouseCaptureChanged(EventArgs e)
    {
        base.OnMouseCaptureChanged(e);
        // Losing capture ends the drag even without a mouse-up.
        if (!Capture) { dragFrom = null; Cursor = Cursors.Default; }
    }

    /// <summary>
    /// Finds the brightest star within the limit whose tangent position lies inside the visible
    /// rectangle; 0 if none. StarDiameter uses it as the 10 px reference.
    /// </summary>
    private void CalibrateMagnitudes()
    {
        var visible = catalogStars.Where(star => star.Magnitude <= MagnitudeLimit).Select(star =>
        {
            var (east, north) = Tangent(star.Ra, star.Dec);
            return (star.Magnitude, east, north);
        }).Where(value => double.IsFinite(value.Magnitude)
            && Math.Abs(value.east - panEast) <= ViewHalf * Plot.Width / Plot.Height
            && Math.Abs(value.north - panNorth) <= ViewHalf).Select(value => value.Magnitude).ToArray();
        brightestMagnitude = visible.Length == 0 ? 0 : visible.Min();
    }

    /// <summary>
    /// 10 px × 10^(−0.16·Δm), clamped to 0.5–10: a star 5 mag fainter than the reference is about
    /// 1.6 px, and from about 8.1 mag fainter every star is 0.5 px.
    /// </summary>
    private float StarDiameter(double magnitude) => (float)Math.Clamp(
        10 * Math.Pow(10, -0.16 * (magnitude - brightestMagnitude)), 0.5, 10);

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.Clear(realImage ? Color.Black : Color.FromArgb(14, 24, 47));
        markers.Clear();
        var plot = Plot;
        // Real mode without fallback and without a frame draws no background image, only grid and
        // track.
        if (realImage && !catalogFallback && survey is not null)
        {
            PointF[] quadrilateral = [.. surveyCorners.Select(point => Project(point.RaDegrees, point.DecDegrees))];
            g.SetClip(plot); g.DrawImage(adjustedSurvey ?? survey, quadrilateral); g.ResetClip();
        }
        else if (!realImage || catalogFallback)
        {
            SkyAtlasData atlas = SkyAtlas.Current;
            g.SetClip(plot);
            SkyPolygons.Draw(g, atlas.Layers, plot, centerRa, centerDec, panEast, panNorth, PixelScale);
            using (Pen pen = new(Color.FromArgb(95, 116, 173, 222), 1)) foreach (AtlasCoord[] path in atlas.Constellations)
                for (int i = 1; i < path.Length; i++)
                {
                    // Segments are kept only within fieldDegrees × aspect in RA and fieldDegrees
                    // in Dec of the track centre, measured on the initial field whatever the zoom.
                    AtlasCoord a = path[i - 1], b = path[i];
                    // Reject segments too far from the centre of the current field.
                    if (Math.Abs(WrappedRa(a.Ra - centerRa)) > fieldDegrees * plot.Width / plot.Height ||
                        Math.Abs(WrappedRa(b.Ra - centerRa)) > fieldDegrees * plot.Width / plot.Height ||
                        Math.Abs(a.Dec - centerDec) > fieldDegrees || Math.Abs(b.Dec - centerDec) > fieldDegrees) continue;
                    // Points 90° or more from the centre project to NaN and fail the IsFinite test
                    // below.
                    var p = Project(a.Ra, a.Dec); var q = Project(b.Ra, b.Dec);
                    // A segment crossing RA=0 must not be drawn as a jump across the chart.
                    if (float.IsFinite(p.X) && float.IsFinite(q.X) && Math.Abs(p.X - q.X) < plot.Width / 2)
                        g.DrawLine(pen, p, q);
                }
            // Counts only stars drawn inside the plot during this paint.
            VisibleStarCount = 0;
            foreach (CatalogStar star in catalogStars.Where(star => star.Magnitude <= MagnitudeLimit))
            {
                var point = Project(star.Ra, star.Dec);
                if (!plot.Contains(point)) continue;
                VisibleStarCount++;
                float diameter = StarDiameter(star.Magnitude);
                using var starBrush = new SolidBrush(Color.FromArgb(225, 235, 255));
                g.FillEllipse(starBrush, point.X - diameter / 2, point.Y - diameter / 2, diameter, diameter);
            }
            g.ResetClip();
        }

        using var gridPen = new Pen(Color.FromArgb(realImage ? 160 : 105, 130, 180, 230), 1);
        // The edge midpoints are sampled because along a straight top or bottom edge the
        // declination can peak or dip mid-edge rather than at a corner.
        var corners = new[] { WorldAt(plot.Left, plot.Top), WorldAt(plot.Right, plot.Top), WorldAt(plot.Left, plot.Bottom), WorldAt(plot.Right, plot.Bottom), WorldAt(plot.Left + plot.Width / 2, plot.Top), WorldAt(plot.Left + plot.Width / 2, plot.Bottom) };
        // Unwrap RA around the ephemeris centre before taking the limits.  A
        // plain min/max maps a field crossing RA=0 into a nearly whole-circle
        // loop, which then looks like grid lines never moved.
        double minRa = centerRa + corners.Min(point => WrappedRa(point.RaDegrees - centerRa));
        double maxRa = centerRa + corners.Max(point => WrappedRa(point.RaDegrees - centerRa));
        double clippedMinDec = Math.Max(-90, corners.Min(point => point.DecDegrees));
        double clippedMaxDec = Math.Min(90, corners.Max(point => point.DecDegrees));
        // Aims at about six RA and five Dec grid lines; the flag is true for RA and false for Dec,
        // as in the labels below.
        double raStep = SkyScale.Tick((maxRa - minRa) / 6, true);
        double decStep = SkyScale.Tick((clippedMaxDec - clippedMinDec) / 5, false);
        g.SetClip(plot);
        // Starts at the first multiple of the step at or above the minimum.
        for (double ra = Math.Ceiling(minRa / raStep) * raStep; ra <= maxRa; ra += raStep)
        {
            // Each meridian is a 41-point polyline across the Dec range and is skipped entirely if
            // any point fails to project.
            var points = Enumerable.Range(0, 41).Select(index => Project(ra, clippedMinDec + index * (clippedMaxDec - clippedMinDec) / 40)).ToArray();
            if (points.All(point => float.IsFinite(point.X) && float.IsFinite(point.Y))) g.DrawLines(gridPen, points);
        }
        for (double dec = Math.Ceiling(clippedMinDec / decStep) * decStep; dec <= clippedMaxDec; dec += decStep)
        {
            // Parallels use 81 points across the RA span.
            var points = Enumerable.Range(0, 81).Select(index => Project(minRa + index * (maxRa - minRa) / 80, dec)).ToArray();
            if (points.All(point => float.IsFinite(point.X) && float.IsFinite(point.Y))) g.DrawLines(gridPen, points);
        }
        g.ResetClip();
        var center = WorldAt(plot.Left + plot.Width / 2, plot.Top + plot.Height / 2);
        // RA labels go below the plot, where each meridian meets the centre Dec; Dec labels go
        // left of it, where each parallel meets the centre RA.
        for (double ra = Math.Ceiling(minRa / raStep) * raStep; ra <= maxRa; ra += raStep)
        {
            var point = Project(ra, center.DecDegrees);
            if (point.X >= plot.Left && point.X <= plot.Right)
                g.DrawString(UiText.T(SkyScale.Label(ra, true, raStep)), Font, Brushes.LightBlue, point.X - 28, plot.Bottom + 3);
        }
        for (double dec = Math.Ceiling(clippedMinDec / decStep) * decStep; dec <= clippedMaxDec; dec += decStep)
        {
            var point = Project(center.RaDegrees, dec);
            if (point.Y >= plot.Top && point.Y <= plot.Bottom)
                g.DrawString(UiText.T(SkyScale.Label(dec, false, decStep)), Font, Brushes.LightBlue, plot.Left - 91, point.Y - 7);
        }
        // Projected once and reused for segments, dots, hit boxes and labels.
        var projectedTrack = this.track.Select(point => Project(point.Ra, point.Dec)).ToArray();
        using var trackPen = new Pen(Color.FromArgb(255, 108, 72), 2.2f);
        g.SetClip(plot);
        for (int index = 1; index < projectedTrack.Length; index++)
            if (float.IsFinite(projectedTrack[index - 1].X) && float.IsFinite(projectedTrack[index].X)) g.DrawLine(trackPen, projectedTrack[index - 1], projectedTrack[index]);
        for (int index = 0; index < projectedTrack.Length; index++)
        {
            var point = projectedTrack[index];
            if (plot.Contains(point))
            {
                g.FillEllipse(Brushes.Gold, point.X - 3.5f, point.Y - 3.5f, 7, 7);
                // The hit box is twice the dot size for easier hovering.
                markers.Add((new RectangleF(point.X - 7, point.Y - 7, 14, 14), this.track[index]));
            }
        }
        using (Font markerFont = new("Segoe UI", 7.5f))
        using (SolidBrush labelBrush = new(Color.FromArgb(195, 14, 24, 47)))
        {
            // Every visible tick remains individually hoverable; the label
            // layout only decides which short labels are legible.
            labels = TrackLabels.Layout(g, markerFont, this.track, projectedTrack, plot);
            foreach (TrackLabel label in labels)
            {
                g.FillRectangle(labelBrush, label.Bounds);
                g.DrawString(UiText.T(label.Text), markerFont, Brushes.White, label.Bounds.Location);
            }
        }
        g.ResetClip();
        // Credit line, truncated with an ellipsis before the zoom buttons.
        TextRenderer.DrawText(g, UiText.T(realImage && !catalogFallback ? loadedSurveyCredit + " · ICRS · UTC"
            : (catalogCredit + " · catalogue chart · ICRS · UTC")), Font,
            new Rectangle(8, 4, Math.Max(10, Width - 125), 21), Color.White,
            TextFormatFlags.EndEllipsis);
        TextRenderer.DrawText(g, UiText.T(observerCaption), Font,
            new Rectangle(9, 27, Width - 18, 18), Color.LightBlue,
            TextFormatFlags.EndEllipsis);
        // Legend example: brightest 3.2 and faintest 12.4 give bright 3 and faint 13; Nice(10/8) =
        // 2, bright drops to 2, and six swatches show 2, 4, 6, 8, 10, 12.
        if (!realImage || catalogFallback)
        {
            // Refreshes the label with the star count just computed.
            UpdateMagnitudeLabel();
            int bright = (int)Math.Floor(brightestMagnitude);
            int faint = (int)Math.Ceiling(catalogStars.Length == 0 ? bright + 6 : catalogStars.Max(star => star.Magnitude));
            int magnitudeStep = Math.Max(1, (int)SkyView.Nice(Math.Max(1, (faint - bright) / 8.0)));
            bright = (int)Math.Floor(bright / (double)magnitudeStep) * magnitudeStep;
            int swatchCount = (faint - bright) / magnitudeStep + 1;
            float spacing = Math.Min(70, (plot.Width - 95) / Math.Max(1, swatchCount));
            g.DrawString(UiText.T("Magnitude"), Font, Brushes.White, plot.Left, Height - 49);
            for (int i = 0; i < swatchCount; i++)
            {
                int magnitude = bright + i * magnitudeStep;
                float x = plot.Left + 105 + i * spacing, dot = StarDiameter(magnitude);
                g.FillEllipse(Brushes.White, x - dot / 2, Height - 43 - dot / 2, dot, dot);
                g.DrawString(UiText.T(magnitude.ToString(System.Globalization.CultureInfo.InvariantCulture)), Font, Brushes.White, x + 10, Height - 50);
            }
        }
        using Font statusFont = new(Font, loadingDetails ? FontStyle.Bold : FontStyle.Regular);
        // Shows the message or the usage hint; while loading, the text is bold and blinks between
        // red and the background colour.
        TextRenderer.DrawText(g, UiText.T(message.Length > 0 ? message : $"Wheel: zoom · Left drag: pan · initial field boundary · zoom {zoom:0.##}×"), statusFont, new Rectangle(9, Height - 24, Width - 18, 20),
            loadingDetails ? (activityLit ? Color.Red : BackColor) : Color.LightGray, TextFormatFlags.EndEllipsis);
    }

    /// <summary>
    /// Rebuilt from the raw frame every time, so adjustments never compound.
    /// </summary>
    private void ApplyImageAdjustments()
    {
        adjustedSurvey?.Dispose();
        adjustedSurvey = survey is null ? null : SkyImageAdjustments.Apply(survey, contrastControl.Value / 100.0, gammaControl.Value / 100.0);
        SettingsChanged?.Invoke();
        Invalidate();
    }

    /// <summary>
    /// Rounds up to 1, 2, 5 or 10 times a power of ten: 0.37 gives 0.5 and 1.25 gives 2; ranges at
    /// or below zero use 1e-6 for the exponent.
    /// </summary>
    internal static double Nice(double range)
    {
        double magnitude = Math.Pow(10, Math.Floor(Math.Log10(Math.Max(range, .000001))));
        double normalized = range / magnitude;
        return (normalized <= 1 ? 1 : normalized <= 2 ? 2 : normalized <= 5 ? 5 : 10) * magnitude;
    }
}
