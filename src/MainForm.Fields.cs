namespace FindOrbGui;

/// <summary>
/// The main window's controls and state. Inputs are saved and restored by field name
/// (SavedControls), so their names and types stay as they are; ephemStart follows the pickers whose
/// handlers clear it.
/// </summary>
sealed partial class MainForm
{
    // Containers and chrome
    readonly Panel canvas = new() { AutoScroll = true };
    readonly Panel left = new(), right = new();
    readonly Panel top = new();
    readonly Panel detailHost = new() { AutoScroll = true };
    readonly GroupBox orbitBox = new() { Text = "Orbital elements" };
    readonly GroupBox stationBox = new() { Text = "Station data / notes" };
    readonly Button topCollapse = new() { Text = "▴" }, orbitCollapse = new() { Text = "▴" },
        outputCollapse = new() { Text = "▴" }, stationCollapse = new() { Text = "▴" };
    bool topClosed, orbitClosed, outputClosed, stationClosed, settingsClosed;
    readonly Button settingsFold = new();
    readonly Panel stationSplitter = new() { Cursor = Cursors.HSplit };
    int stationPaneHeight = 85;
    int splitterStartY, splitterStartHeight;
    GroupBox? ephemerisPanel, extrasPanel, settingsPanel, rangingPanel;
    /// <summary>
    /// One slot per layout choice, five in all.
    /// </summary>
    readonly Button[] layoutButtons = new Button[5];
    readonly List<Button> viewButtons = [];
    readonly Dictionary<Button, (int Column, int Columns)> rightButtonCells = [];
    Button? horizonButton, originalGuiButton, starChartButton, realSkyButton;
    readonly ActivityStatus status = new();
    readonly LinkLabel messagesLink = new() { Visible = false };
    /// <summary>
    /// 30 seconds, so long tooltips stay readable.
    /// </summary>
    readonly UiToolTip tooltips = new() { AutoPopDelay = 30000 };
    readonly ToolStripMenuItem widthMenu = new("Fit font to output");

    // Views
    readonly Label objectLabel = new() { AutoEllipsis = true };
    readonly Label orbitQuality = new() { ForeColor = Color.DarkRed };
    readonly RichTextBox elements = new();
    readonly ObservationHeaderView observationHeader = new();
    readonly ObservationList observations = new()
    {
        DrawMode = DrawMode.OwnerDrawFixed, SelectionMode = SelectionMode.MultiExtended,
        HorizontalScrollbar = true, IntegralHeight = false
    };
    readonly TextBox ephemerisText = new() { Multiline = true, ReadOnly = true };
    readonly OrbitView orbitView = new();
    readonly ElementsView elementsView = new();
    readonly HorizonView horizonView = new();
    readonly ResidualScatterView scatterView = new();
    readonly SkyView skyView = new();
    readonly RichTextBox stationsText = new(), stationDetails = new();
    readonly CheckBox allStationNotes = new() { Text = "All selected stations", AutoSize = true, Top = 0 };

    // Calculation inputs (saved by name)
    readonly TextBox epoch = new() { Text = "+0" }, r1 = new(), r2 = new();
    readonly Dictionary<string, CheckBox> perturbations = [];
    readonly CheckBox debias = new() { Text = "Debias" };
    readonly Label biasUnavailable = new() { Text = "⚠", ForeColor = Color.DarkRed, Visible = false };
    readonly CheckBox useSigmas = new() { Text = "Use sigmas" };
    readonly Label sigmaUnavailable = new() { Text = "⚠", ForeColor = Color.DarkRed, Visible = false };
    readonly CheckBox precise = new() { Text = "Precise residuals" }, overobserving = new() { Text = "Over-observing" },
        alternativeElements = new() { Text = "Alternative elements" };
    readonly TextBox elementPrecision = new() { Text = "7" }, filter = new() { Text = "3" }, outlier = new() { Text = "3" },
        blunderProbability = new() { Text = "1" }, overobservingSpan = new() { Text = "1" },
        overobservingCeiling = new() { Text = "5" }, noise = new() { Text = "1" }, selectedSigma = new() { Text = "1" };
    readonly TextBox reference = new(), constraints = new(), vaisalaDistance = new(), srMinRange = new(),
        srMaxRange = new(), srMaxEccentricity = new(), srMaxInclination = new();
    readonly TextBox sigmaFile = new() { Text = "sigma.txt" };
    readonly CheckBox statisticalRanging = new() { Text = "Statistical ranging" };
    readonly AstronomicalDatePicker deltaVEpoch = new() { CustomFormat = "yyyy-MM-dd HH:mm:ss" };
    /// <summary>
    /// All of these are pick-only lists built by List().
    /// </summary>
    readonly ComboBox center = List(), forceModel = List(), asteroidProvider = List(), cometMagnitude = List(),
        filterMethod = List(), language = List(), ephemTimeZone = List(), ephemLocationType = List(),
        ephemOutputType = List();

    // Ephemeris panel
    readonly AstronomicalDatePicker ephemCalendar = new() { CustomFormat = "yyyy-MM-dd" },
        ephemClock = new() { CustomFormat = "HH:mm:ss" },
        ephemEndCalendar = new() { CustomFormat = "yyyy-MM-dd" },
        ephemEndClock = new() { CustomFormat = "HH:mm:ss" };
    readonly CheckBox ephemEndEnabled = new() { Text = "End" };
    readonly TextBox ephemStart = new();
    readonly TextBox ephemSteps = new() { Text = "10" }, ephemStep = new() { Text = "1d" }, ephemStation = new() { Text = "500" },
        ephemLatitude = new(), ephemLongitude = new(), ephemMagLimit = new() { Text = "22" };
    readonly Label ephemElevation = new() { Text = "PVGIS elevation: will load on Run" };
    readonly Dictionary<int, CheckBox> ephemFlags = [];
    TimeZoneInfo observerTimeZone = TimeZoneInfo.Local;
    bool loadingEphemerisSettings;
    double? pvgisElevation, pvgisLatitude, pvgisLongitude;

    // History, workspace and display state
    readonly ToolStripMenuItem historyBack = new("◀"), historyForward = new("▶"), historyMenu = new("Object history");
    readonly Dictionary<string, ObjectHistoryEntry> objectHistory = [];
    readonly List<string> objectVisits = [];
    /// <summary>
    /// -1 means no visit has been recorded yet. Otherwise this is an index into objectVisits.
    /// </summary>
    int historyCursor = -1;
    bool navigatingHistory;
    ObservationObjects? objectDocument;
    ObjectSelectionWindow? objectWindow;
    readonly Dictionary<string, ObjectViewState> objectViews = [];
    string activeObjectKey = "";
    string? currentFile;
    string originalSource = "", sourceHash = "";
    CalculationResult? currentResult;
    string? currentObject;
    readonly List<ObservationRow> rows = [], displayRows = [];
    /// <summary>
    /// Excluded keys match case-sensitively. Station notes and colours below ignore case, so "i41"
    /// and "I41" share one entry.
    /// </summary>
    readonly HashSet<string> excluded = new(StringComparer.Ordinal);
    readonly Dictionary<string, double> sigmaOverrides = [];
    readonly Dictionary<string, string> stationNotes = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, Color> stationColors = new(StringComparer.OrdinalIgnoreCase);
    readonly List<(int Start, int End, string Code)> stationRanges = [];
    string? selectedStation, stationSelectionKey;
    readonly List<StationEntry> allStations = [];
    ConfirmationObject[] confirmationEntries = [];
    bool confirmationDownloading, confirmationRefreshing;
    SkyPoint[] skyTrack = [];
    int sortField = -1;
    bool sortDescending;
    bool showObs80 = true, showResiduals = true, showDeltaT;
    UnitMode unitMode = UnitMode.Automatic;
    /// <summary>
    /// Seven display-field switches. The constructor overwrites them from showResiduals and
    /// showDeltaT: 0–2 follow residuals, 3–5 follow delta T, and 6 is on when either is. These
    /// initial values are what that rule gives for the default flags.
    /// </summary>
    readonly bool[] visibleFields = [true, true, true, false, false, false, true];
    bool colorsEnabled = true;
    ScatterMode scatterMode;
    float? savedFontSize;
    string selectedStereoMode = "Mono";
    string uiLanguage = "en";
    bool renderingRows, sidebarModeOverride;
    bool showingElements, showingEphemeris, showingHorizon, showingOrbit, showingRealSky, showingScatter,
        showingSky, showingStations;

    // Session, calculation and DPI state
    DesktopSession? savedSession;
    bool restoringSession, restoreMaximized, sessionDirty, sessionSaveFailed;
    /// <summary>
    /// Saves are coalesced: a change waits one second before the session is written.
    /// </summary>
    readonly System.Windows.Forms.Timer sessionSaveDelay = new() { Interval = 1000 };
    Task? sessionWriteTask;
    long sessionSaveRevision;
    bool isBusy, importPending, cancelRequested, changingWorkspaceView, launchingOriginal, prefetchingElements;
    /// <summary>
    /// objectRevision goes up on every switch of the active object, both from the object window and
    /// from a session restore.
    /// </summary>
    long objectRevision, configurationRevision, orbitTimeRevision, stopRevision;
    long eventMenuRequest;
    string latestFailure = "";
    Task? activeCalculation, automaticViewTask, orbitTimeTask, orbitEncounterTask;
    CancellationTokenSource? automaticCancellation, orbitEpochCancellation;
    readonly Dictionary<string, OrbitScene> orbitTimeScenes = [];
    OrbitScene? propagatedOrbitScene;
    string propagatedOrbitKey = "";
    double? pendingOrbitTime;
    ObjectViewState? pendingOrbitEncounters;
    readonly List<(Button Pause, Button Cancel)> propagationButtons = [];
    /// <summary>
    /// SelectObjectsFromWindow stops objectSelectionDelay on each tick, so it fires once, 250 ms
    /// after the last selection change in the object window.
    /// </summary>
    readonly System.Windows.Forms.Timer elementPrefetchDelay = new() { Interval = 1500 },
        objectSelectionDelay = new() { Interval = 250 };
    string? originalExecutable, requestedAutomaticView;
    /// <summary>
    /// Starts at 96, the 100 % scaling baseline. AutoScaleMode is None, so the window's own DPI
    /// layout does the scaling.
    /// </summary>
    int displayDpi = 96;
    bool applyingDisplayDpi;
    /// <summary>
    /// Design-time bounds per control, kept so that DPI changes rescale from these and not from
    /// already-scaled sizes.
    /// </summary>
    readonly Dictionary<Control, Rectangle> displayDesignBounds = [];

    /// <summary>
    /// DropDownList lets the user pick only listed entries. No free text can reach these settings.
    /// </summary>
    static ComboBox List() => new() { DropDownStyle = ComboBoxStyle.DropDownList };
}
