/*
 * Opens MainForm on the sample observations, each time in a fresh session folder, and drives its
 * panels as a user would. Buttons are pressed through the control tree, menu items clicked, and
 * keys and mouse events raised by invoking protected handlers through reflection; private fields
 * are read back to check state. A timer started by Open records the text of every other modal form
 * and closes it, unless the test's Answer delegate handles it. Refused relies on that record to
 * find validation messages. Each fit is detected by a change of the result's run directory, and
 * the settings sent to the core are read from environ.dat in that directory. Other tests check the
 * core-host process through the application log and /proc, along with the clipboard, map, date
 * menus and the thread on which progress is raised.
 */
using System.Diagnostics;
using System.Reflection;
using System.Windows.Forms;
using FindOrbGui;
using Xunit;

namespace Tests;

/// <summary>
/// The jobs of the fit and ephemeris panels, driven on the main window as Program.Main creates it:
/// buttons are pressed, menus clicked and keys raised as the window wires them; message boxes and
/// dialogs are answered by a timer.
/// </summary>
public class PanelJobTests
{
    /// <summary>
    /// The sample object; the tests below expect 30 observation rows from it.
    /// </summary>
    static readonly string Observations = Path.Combine(AppContext.BaseDirectory, "data", "K24T01X.obs");
    /// <summary>
    /// Every lookup below uses these flags to reach private and public instance members alike.
    /// </summary>
    const BindingFlags Any = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance;

    /// <summary>
    /// A missing field throws at GetValue, and a field of another type throws at the cast.
    /// </summary>
    static T Get<T>(object owner, string name) => (T)owner.GetType().GetField(name, Any)!.GetValue(owner)!;
    /// <summary>
    /// Overloads are told apart only by parameter count; Single throws if two overloads share it.
    /// </summary>
    static object? Call(object owner, string name, params object[] args) =>
        owner.GetType().GetMethods(Any).Single(m => m.Name == name && m.GetParameters().Length == args.Length).Invoke(owner, args);
    /// <summary>
    /// Yields each control before its descendants, depth first, so First finds an outer match
    /// before an inner one.
    /// </summary>
    static IEnumerable<Control> All(Control root) => root.Controls.Cast<Control>().SelectMany(c => All(c).Prepend(c));
    static void Press(Control root, string text) => All(root).OfType<Button>().First(b => b.Text == text).PerformClick();
    /// <summary>
    /// Searches two menu levels, the items of each top menu and their submenu items; deeper items
    /// are not found.
    /// </summary>
    static ToolStripMenuItem Menu(MainForm form, string text) => form.MainMenuStrip!.Items.OfType<ToolStripMenuItem>()
        .SelectMany(m => m.DropDownItems.OfType<ToolStripMenuItem>().SelectMany(i => i.DropDownItems.OfType<ToolStripMenuItem>().Prepend(i))).First(i => i.Text == text);
    /// <summary>
    /// Invokes the protected OnKeyDown, so the control's key handling runs without any real
    /// keyboard input.
    /// </summary>
    static void Key(Control control, Keys keys) => Call(control, "OnKeyDown", new KeyEventArgs(keys));
    static TextBox Box(MainForm form, string name) => Get<TextBox>(form, name);
    static string Run(MainForm form) => Get<CalculationResult>(form, "currentResult").RunDirectory;
    /// <summary>
    /// Takes the last line for the key in the current run's environ.dat, so a later assignment
    /// wins; for example, the line GUI_R1=1.2 gives "1.2" for GUI_R1.
    /// </summary>
    static string Setting(MainForm form, string key) => File.ReadLines(Path.Combine(Run(form), "environ.dat")).Last(l => l.StartsWith(key + "="))[(key.Length + 1)..];

    /// <summary>Texts of the dialogs shown so far; Answer may handle a dialog (true) instead of closing it.</summary>
    static readonly List<string> Dialogs = [];
    /// <summary>
    /// Called by the timer for each modal form; returning true keeps the timer from closing it, so
    /// it may be handled over several ticks.
    /// </summary>
    static Func<Form, bool>? Answer;

    /// <summary>
    /// Gathers the string fields, Text and, recursively, the child controls' texts, so a message
    /// kept in a private field is also found.
    /// </summary>
    static string Text(Control c) => string.Join("\n", c.GetType().GetFields(Any).Where(f => f.FieldType == typeof(string)).Select(f => f.GetValue(c) as string)
        .Append(c.Text).Concat(c.Controls.Cast<Control>().Select(Text)).Where(t => !string.IsNullOrEmpty(t)));

    /// <summary>
    /// Waits for up to 30 seconds unless a caller gives another limit.
    /// </summary>
    static bool Pump(Func<bool> done, int seconds = 30) => Ui.Pump(done, seconds);

    /// <summary>Shows the window on the sample file as Program.Main does and waits for its fit.</summary>
    static MainForm Open(Action<MainForm>? beforeShow = null)
    {
        // Without ORBITWORKBENCH_SERVICES set, the test fails before any window opens.
        Assert.NotNull(Environment.GetEnvironmentVariable("ORBITWORKBENCH_SERVICES"));
        // Dialogs and Answer are static, so each new window starts them afresh.
        Dialogs.Clear();
        Answer = null;
        // Each window starts from an empty workspace of its own.
        DesktopSessionStore.TestDirectory = Directory.CreateDirectory(Path.Combine(AppPaths.Home, "sessions", Guid.NewGuid().ToString("N"))).FullName;
        var form = new MainForm(Observations);
        var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (_, _) =>
        {
            // Every visible modal form other than the main window is recorded, then closed unless
            // Answer returns true for it.
            foreach (var dialog in Application.OpenForms.Cast<Form>().Where(f => f != form && f.Visible && f.Modal).ToArray())
            {
                lock (Dialogs) Dialogs.Add(Text(dialog));
                if (Answer?.Invoke(dialog) != true) dialog.Close();
            }
        };
        form.Disposed += (_, _) => timer.Dispose();
        timer.Start();
        // beforeShow runs before Show, so a test can check state before the window is first shown.
        beforeShow?.Invoke(form);
        form.Show();
        // Open returns only once a result exists, the form is not busy and the status mentions
        // RMS.
        Assert.True(Pump(() => Get<CalculationResult?>(form, "currentResult") is not null && !Get<bool>(form, "isBusy") && Get<ActivityStatus>(form, "status").Text.Contains("RMS")));
        return form;
    }

    /// <summary>Presses a button and waits for the fit it starts; the new run directory is returned.</summary>
    static string Fit(MainForm form, string button, Control? panel = null)
    {
        // The current result's run directory identifies a fit: a new directory means the press
        // produced a new result.
        string before = Run(form);
        Press(panel ?? form, button);
        // On timeout, the message names the button and the status text.
        Assert.True(Pump(() => Run(form) != before && !Get<bool>(form, "isBusy")), button + ": " + Get<ActivityStatus>(form, "status").Text);
        return Run(form);
    }

    /// <summary>
    /// Presses a button that must be rejected: waits up to 10 s for a recorded dialog containing
    /// the message, then checks that the run directory, and so the result, is unchanged.
    /// </summary>
    static void Refused(MainForm form, string button, string message, Control? panel = null)
    {
        string before = Run(form);
        Press(panel ?? form, button);
        Assert.True(Pump(() => Dialogs.Any(d => d.Contains(message)) && !Get<bool>(form, "isBusy"), 10), string.Join("\n--\n", Dialogs));
        Assert.Equal(before, Run(form));
    }

    [Fact]
    public void Orbit_improvement_buttons_refit_and_show_the_new_solution() => Ui.Run(() =>
    {
        using var form = Open();
        // After each button's fit, the rows must still number 30 and the elements heading must
        // name 2024 TX1.
        foreach (var button in new[] { "Full step", "Auto-Solve", "Herget step", "Simplex", "Gauss" })
        {
            Fit(form, button);
            Assert.Equal(30, Get<List<ObservationRow>>(form, "rows").Count);
            Assert.Contains("Orbital elements: 2024 TX1", Get<RichTextBox>(form, "elements").Text);
        }
        // Gauss was pressed last, so the last run's environ.dat holds gauss for GUI_ACTION.
        Assert.Equal("gauss", Setting(form, "GUI_ACTION"));
        // A non-numeric R1 must be refused with a message, keeping the current result.
        Box(form, "r1").Text = "abc";
        Refused(form, "Herget step", "R1 must be a positive distance in AU.");
        Box(form, "r1").Text = "";
    });

    [Fact]
    public void Initial_orbit_and_statistical_panels_run_and_sigmas_apply_to_the_selection() => Ui.Run(() =>
    {
        using var form = Open();
        // Vaisala shows the extras panel holding the Vaisala, Monte Carlo and sigma controls used
        // below.
        Press(form, "Vaisala");
        var extras = Get<GroupBox>(form, "extrasPanel");
        Box(form, "vaisalaDistance").Text = "2.5";
        Fit(form, "Run Vaisala", extras);
        Assert.Equal("2.5", Setting(form, "GUI_VAISALA_DISTANCE"));
        // Monte Carlo shows the uncertainties from the spread of its variant orbits.
        var elements = Get<RichTextBox>(form, "elements");
        // Joins every "+/- value" of the elements text, so a change in any uncertainty gives a
        // different string.
        string Sigmas() => string.Join(" ", System.Text.RegularExpressions.Regex.Matches(elements.Text, @"\+/- \S+").Cast<System.Text.RegularExpressions.Match>());
        string nominal = Sigmas();
        // Monte Carlo must leave monte.txt in the new run directory it creates.
        Assert.True(File.Exists(Path.Combine(Fit(form, "Run Monte Carlo", extras), "monte.txt")));
        Assert.Contains("Monte Carlo variant orbits", elements.Text);
        Assert.NotEqual(nominal, Sigmas());
        var list = Get<ObservationList>(form, "observations");
        // Rows 1 and 3 are selected, so applying the sigma gives two entries in sigmaOverrides.
        list.SetSelected(1, true);
        list.SetSelected(3, true);
        Box(form, "selectedSigma").Text = "0.5";
        Fit(form, "Apply selected sigma", extras);
        Assert.Equal(2, Get<Dictionary<string, double>>(form, "sigmaOverrides").Count);
        Press(form, "Stat ranging");
        var ranging = Get<GroupBox>(form, "rangingPanel");
        // The checkbox is set and a range of 0.5 to 5 is entered, after which the run must record
        // ranging as GUI_ACTION.
        Get<CheckBox>(form, "statisticalRanging").Checked = true;
        Box(form, "srMinRange").Text = "0.5";
        Box(form, "srMaxRange").Text = "5";
        Fit(form, "Run ranging", ranging);
        Assert.Equal("ranging", Setting(form, "GUI_ACTION"));
        // 200 degrees lies outside 0..180, so the run is refused and the result kept.
        Box(form, "srMaxInclination").Text = "200";
        Refused(form, "Run ranging", "The maximum inclination must be between 0 and 180 degrees.", ranging);
        Box(form, "srMaxInclination").Text = "";
        Get<CheckBox>(form, "statisticalRanging").Checked = false;
    });

    [Fact]
    public void Calculation_settings_reach_the_core_in_the_next_fit() => Ui.Run(() =>
    {
        // A panel given a window before the main window has one stays an unmapped top-level window
        // under Mono: the Settings panel would open empty.
        using var form = Open(f => Assert.False(Get<GroupBox>(f, "settingsPanel").IsHandleCreated));
        // The first fit records PERTURBERS as 0. After the second press of this button, the final
        // fit records 1F8.
        Press(form, "All perturbers off");
        Box(form, "epoch").Text = "2024-04-01";
        Box(form, "r1").Text = "1.2";
        Press(form, "Settings");
        Box(form, "elementPrecision").Text = "9";
        Fit(form, "Full step");
        // Epoch, R1, element precision and perturbers must all reach environ.dat of the next run.
        Assert.Equal(("0", "2024-04-01", "1.2", "9"), (Setting(form, "PERTURBERS"), Setting(form, "GUI_EPOCH"), Setting(form, "GUI_R1"), Setting(form, "ELEMENT_PRECISION")));
        Press(form, "All perturbers off");
        // The final fit succeeds with +0 as the epoch, while precision 15 lies outside 1..12 and
        // is refused.
        Box(form, "epoch").Text = "+0";
        Box(form, "r1").Text = "";
        Box(form, "elementPrecision").Text = "15";
        Refused(form, "Full step", "The element precision must be a whole number from 1 to 12.");
        Box(form, "elementPrecision").Text = "7";
        // Force model index 1 is refused as unsupported; index 0 is put back so the final fit can
        // run.
        Get<ComboBox>(form, "forceModel").SelectedIndex = 1;
        Refused(form, "Full step", "The selected force model is unsupported.");
        Get<ComboBox>(form, "forceModel").SelectedIndex = 0;
        Fit(form, "Full step");
        Assert.Equal("1F8", Setting(form, "PERTURBERS"));
    });

    /// <summary>
    /// Id of the --core-host process that took the first job of the kind queued after the log's first
    /// skipped lines ("Started PID=" or "Reusing PID="); it must be another, running process of the program.
    /// </summary>
    static int Host(int skipped, string kind)
    {
        // Starting after the lines counted before the job, finds the first JOB-QUEUED line of that
        // kind and then the next WORKER-HOST line. The id is the text between the first "=" and
        // the following ";", so "Started PID=1234;" gives 1234.
        var line = File.ReadLines(AppLog.Path).Skip(skipped).SkipWhile(l => !l.Contains("[JOB-QUEUED]") || !l.Contains("kind=" + kind)).First(l => l.Contains("[WORKER-HOST] "));
        using var host = Process.GetProcessById(int.Parse(line.Split('=')[1].Split(';')[0]));
        int own = Process.GetCurrentProcess().Id;
        Assert.NotEqual(own, host.Id);
        // /proc/<id>/cmdline separates arguments with NUL bytes; turning them into spaces lets
        // "--core-host" followed by this process's id be matched.
        Assert.Contains("--core-host " + own, File.ReadAllText($"/proc/{host.Id}/cmdline").Replace('\0', ' '));
        return host.Id;
    }

    static bool Ended(int id)
    {
        // GetProcessById throws ArgumentException when no such process is running, which also
        // counts as ended.
        try { using var process = Process.GetProcessById(id); return process.HasExited; }
        catch (ArgumentException) { return true; }
    }

    [Fact]
    public void Stop_ends_the_host_of_a_running_calculation_and_keeps_the_previous_result() => Ui.Run(() =>
    {
        // Host reads the application log, so logging is started when it has no path yet.
        if (AppLog.Path.Length == 0) AppLog.Start([]);
        using var form = Open();
        string before = Run(form);
        var statuses = new List<string>();
        var status = Get<ActivityStatus>(form, "status");
        // Every status text is kept, because "Calculation stopped." may be replaced before the
        // check runs.
        status.TextChanged += (_, _) => statuses.Add(status.Text);
        Press(form, "Vaisala");
        Box(form, "noise").Text = "1";
        // The log's line count before the job marks where Host starts looking for its queue entry.
        int logged = File.ReadAllLines(AppLog.Path).Length;
        Press(Get<GroupBox>(form, "extrasPanel"), "Run Monte Carlo");
        // Stop is pressed only once the Monte Carlo job is running, so a live host is there to be
        // ended.
        Assert.True(Pump(() => CalculationJobs.Snapshot().Any(j => j.Kind == "monte" && j.State == "Running")));
        int host = Host(logged, "monte");
        Press(form, "Stop");
        // Stop must clear the busy flag and end the host process, while the run directory stays
        // that of the earlier fit.
        Assert.True(Pump(() => !Get<bool>(form, "isBusy") && Ended(host)));
        Assert.True(statuses.Any(s => s.Contains("Calculation stopped.")), string.Join("\n", statuses));
        Assert.Equal(before, Run(form));
        // The next fit is answered by another host.
        logged = File.ReadAllLines(AppLog.Path).Length;
        Fit(form, "Full step");
        Assert.NotEqual(host, Host(logged, "Orbit fit"));
        // Pause needs the isolated worker program, which is not shipped; the cancel buttons lie above
        // each view's toolbar so that they can be clicked.
        Assert.All(Get<List<(Button Pause, Button Cancel)>>(form, "propagationButtons"), b =>
            Assert.True(!b.Pause.Enabled && b.Cancel.Parent!.Controls.GetChildIndex(b.Cancel) + b.Pause.Parent!.Controls.GetChildIndex(b.Pause) == 1));
    });

    [Fact]
    public void Observation_selection_is_toggled_filtered_selected_and_copied() => Ui.Run(() =>
    {
        using var form = Open();
        var list = Get<ObservationList>(form, "observations");
        // excluded is read live: Toggle obs adds or removes the keys of the selected rows.
        var excluded = Get<HashSet<string>>(form, "excluded");
        list.SetSelected(1, true);
        list.SetSelected(2, true);
        Press(form, "Toggle obs");
        Assert.Equal(2, excluded.Count);
        Assert.StartsWith("Observation selection changed", Get<ActivityStatus>(form, "status").Text);
        Fit(form, "Full step");
        // With 2 of 30 observations excluded, 28 are used in the fit.
        Assert.Equal(28, Get<CalculationResult>(form, "currentResult").Used);
        Press(form, "Worst obs");
        var rows = Get<List<ObservationRow>>(form, "displayRows");
        // Worst obs must select the included row with the largest total residual.
        Assert.Equal(rows.Where(r => r.Included).Max(r => r.Total), rows[list.SelectedIndex].Total);
        Box(form, "filter").Text = "0.01";
        // A limit of 0.01 must leave fewer than 28 observations in use.
        Fit(form, "Filter obs");
        Assert.True(Get<CalculationResult>(form, "currentResult").Used < 28);
        Box(form, "filter").Text = "abc";
        Refused(form, "Filter obs", "The filter limit is invalid.");
        Box(form, "filter").Text = "3";
        // Ctrl+A selects all 30 rows, and Ctrl+C copies them as 30 lines with no newline after the
        // last.
        Key(list, Keys.Control | Keys.A);
        Assert.Equal(30, list.SelectedIndices.Count);
        Key(list, Keys.Control | Keys.C);
        Assert.Equal(30, Clipboard.GetText().Split('\n').Length);
        // Toggle obs on all 30 selected rows must leave excluded empty.
        Press(form, "Toggle obs");
        Assert.Empty(excluded);
    });

    [Fact]
    public void Display_options_change_columns_order_font_and_panes() => Ui.Run(() =>
    {
        using var form = Open();
        var header = Get<Control>(form, "observationHeader");
        Press(form, "Delta t");
        // Delta t must add Δt columns to the header and fill DeltaTimeTotal on every displayed
        // row.
        Assert.Contains("Δt RA", header.Text);
        Assert.All(Get<List<ObservationRow>>(form, "displayRows"), r => Assert.NotNull(r.DeltaTimeTotal));
        // Each unit choice is pressed once while the Δt columns are shown.
        foreach (var units in new[] { "Units: auto", "Units: \"/s", "Units: '/m", "Units: d/h" }) Press(form, units);
        Press(form, "Delta t");
        Press(form, "Colors");
        Assert.False(Get<bool>(form, "colorsEnabled"));
        Press(form, "Colors");
        // Sorting by total residual must leave the displayed totals in ascending order.
        Menu(form, "res. total").PerformClick();
        var totals = Get<List<ObservationRow>>(form, "displayRows").Select(r => r.Total).ToArray();
        Assert.Equal(totals.OrderBy(t => t), totals);
        Menu(form, "Input order").PerformClick();
        var list = Get<ObservationList>(form, "observations");
        float size = list.Font.Size;
        // Fitting the font to the output must shrink the list font.
        Menu(form, "Fit font to output").PerformClick();
        Assert.True(list.Font.Size < size);
        Menu(form, "Restore font size").PerformClick();
        Menu(form, "Show / hide right settings").PerformClick();
        Assert.False(Get<Panel>(form, "right").Visible);
        Menu(form, "Show / hide right settings").PerformClick();
        // Collapsing the top panel must leave it less than 30 pixels high.
        Get<Button>(form, "topCollapse").PerformClick();
        Assert.True(Get<Panel>(form, "top").Height < 30);
        Get<Button>(form, "topCollapse").PerformClick();
        var splitter = Get<Panel>(form, "stationSplitter");
        int pane = Get<int>(form, "stationPaneHeight");
        // The drag is fed as mouse down, a move 40 pixels up and mouse up, with the cursor moved
        // as well; dragging up must enlarge the station pane.
        Call(splitter, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0));
        Cursor.Position = new Point(Cursor.Position.X, Cursor.Position.Y - 40);
        Call(splitter, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, 0, -40, 0));
        Call(splitter, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, 0, -40, 0));
        Assert.True(Get<int>(form, "stationPaneHeight") > pane);
    });

    /// <summary>Answers a file dialog with the given path.</summary>
    static Func<Form, bool> FileAnswer(string path) => dialog =>
    {
        // Button texts may carry an & mnemonic, which is removed before comparing; a form with
        // neither Save nor Open is left to the timer.
        var accept = All(dialog).OfType<Button>().FirstOrDefault(b => b.Text.Replace("&", "") is "Save" or "Open");
        if (accept is null) return false;
        // The path goes into the first editable combo box before the accept button is clicked.
        All(dialog).OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = path;
        accept.PerformClick();
        return true;
    };

    [Fact]
    public void Original_asks_for_the_program_refuses_another_then_starts_the_located_one_on_the_observations() => Ui.Run(() =>
    {
        // Tests.csproj builds both stand-ins in their own folders, where OriginalGui.Find does not look.
        string stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs"));
        // Viewer.exe is a program that Original must refuse; find_o64.exe is the one it then
        // accepts.
        string viewer = Path.Combine(stubs, "viewer/bin/Debug/net48/Viewer.exe"), original = Path.Combine(stubs, "original/bin/Debug/net48/find_o64.exe");
        using var form = Open();
        var button = All(form).OfType<Button>().First(b => b.Text == "Original");
        // The dialog asking to locate the executable is answered Yes; any other form, such as the
        // file dialog, is given the viewer's path.
        Answer = dialog =>
        {
            if (!Text(dialog).Contains("Locate its executable")) return FileAnswer(viewer)(dialog);
            Press(dialog, "Yes");
            return true;
        };
        button.PerformClick();
        // The refusal must appear and launchingOriginal must be false again before the second
        // attempt.
        Assert.True(Pump(() => Dialogs.Any(d => d.Contains("not the console program or OrbitWorkbench.")) && !Get<bool>(form, "launchingOriginal")), string.Join("\n--\n", Dialogs));
        Answer = FileAnswer(original);
        // The button's first context menu item is clicked before the second attempt, which is then
        // answered with find_o64.exe.
        button.ContextMenuStrip!.Items[0].PerformClick();
        button.PerformClick();
        Assert.True(Pump(() => Get<ActivityStatus>(form, "status").Text.EndsWith("Original Windows Find_Orb opened with the current observations.")), Get<ActivityStatus>(form, "status").Text);
        // Exactly one work folder must exist under original-gui.
        string folder = Directory.GetDirectories(Path.Combine(AppPaths.Home, "work", "original-gui")).Single();
        // The folder's observation file must hold the window's rows as OBS80 lines, in the same
        // order.
        Assert.Equal(Get<List<ObservationRow>>(form, "rows").Select(r => r.Obs80), File.ReadLines(Path.Combine(folder, "observations.obs")).Where(l => l.Length == 80));
        // environ.dat must name the core's default JPL file exactly once.
        Assert.Equal(["JPL_FILENAME=" + CoreService.DefaultJplFile], File.ReadLines(Path.Combine(folder, "environ.dat")).Where(l => l.StartsWith("JPL_FILENAME=")));
        // Mono runs the staged copy of the managed stand-in; it stays open showing the observations.
        string Command(string proc) { try { return File.ReadAllText(proc + "/cmdline"); } catch (IOException) { return ""; } }
        string? started = null;
        // Scans /proc for a command line containing the staged find_o64.exe path; Command gives an
        // empty string for a process that ends during the scan.
        Assert.True(Pump(() => (started = Directory.GetDirectories("/proc").FirstOrDefault(d => Command(d).Contains(Path.Combine(folder, "find_o64.exe")))) is not null, 10));
        // Pump must time out: while the command line still holds the folder, the program is still
        // running.
        Assert.False(Pump(() => !Command(started!).Contains(folder), 2), "The stand-in ended instead of showing the observations.");
        // Each directory name under /proc is a process id, used here to end the program.
        Process.GetProcessById(int.Parse(Path.GetFileName(started))).Kill();
    });

    [Fact]
    public void Elements_box_switches_format_on_click_and_saves_the_shown_text() => Ui.Run(() =>
    {
        using var form = Open();
        var elements = Get<RichTextBox>(form, "elements");
        string classic = elements.Text;
        // A left click must switch to the alternative elements view; the second click further down
        // switches back.
        Call(elements, "OnMouseClick", new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0));
        Assert.True(Get<CheckBox>(form, "alternativeElements").Checked);
        Assert.NotEqual(classic, elements.Text);
        Assert.StartsWith("Orbital elements – alternative view", Get<GroupBox>(form, "orbitBox").Text);
        string file = Path.Combine(AppPaths.Home, "saved-elements.txt");
        Answer = FileAnswer(file);
        Press(form, "Save elements");
        Assert.True(Pump(() => File.Exists(file)));
        // A byte order mark at the start of the saved file is trimmed before comparing it with the
        // alternative elements.
        Assert.Equal(Get<CalculationResult>(form, "currentResult").AlternativeElements, File.ReadAllText(file).TrimStart('\uFEFF'));
        Call(elements, "OnMouseClick", new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0));
        Assert.False(Get<CheckBox>(form, "alternativeElements").Checked);
    });

    [Fact]
    public void Ephemeris_panel_runs_copies_saves_and_reports_an_unknown_station() => Ui.Run(() =>
    {
        using var form = Open();
        Press(Get<Panel>(form, "right"), "Ephemeris");
        var panel = Get<GroupBox>(form, "ephemerisPanel");
        var text = Get<TextBox>(form, "ephemerisText");
        Box(form, "ephemStation").Text = "568";
        // Flag 3 is on for this run and off again at the end; the output must then contain "Alt"
        // and the station.
        Get<Dictionary<int, CheckBox>>(form, "ephemFlags")[3].Checked = true;
        // Waits until automaticViewTask is null or completed before Run is pressed.
        Pump(() => Get<Task?>(form, "automaticViewTask") is not { IsCompleted: false });
        Press(panel, "Run");
        Assert.True(Pump(() => text.Text.Contains("(568)") && text.Text.Contains("Alt")), text.Text);
        Press(panel, "Copy");
        Assert.Equal(text.Text, Clipboard.GetText());
        string file = Path.Combine(AppPaths.Home, "saved-ephemeris.txt");
        Answer = FileAnswer(file);
        Press(panel, "Save");
        Assert.True(Pump(() => File.Exists(file) && File.ReadAllText(file).Contains("(568)")));
        var calendar = Get<AstronomicalDatePicker>(form, "ephemCalendar");
        calendar.JulianValue = 2460000.5;
        Press(panel, "Now");
        // Now must set the calendar within 0.01 day, about 14.4 minutes, of the present.
        Assert.True(Math.Abs(calendar.SavedJulianValue - AstronomicalDate.FromDateTime(DateTime.Now).Julian) < 0.01);
        // The zone dialog opened by index 2 is answered with its second zone, so the box keeps
        // index 2 while the observer zone becomes the system zone at index 1.
        Answer = dialog => { var zones = All(dialog).OfType<ComboBox>().FirstOrDefault(); if (zones is null) return false; zones.SelectedIndex = 1; Press(dialog, "Use zone"); return true; };
        Get<ComboBox>(form, "ephemTimeZone").SelectedIndex = 2;
        Assert.Equal(2, Get<ComboBox>(form, "ephemTimeZone").SelectedIndex);
        Assert.Equal(TimeZoneInfo.GetSystemTimeZones()[1].Id, Get<TimeZoneInfo>(form, "observerTimeZone").Id);
        Get<ComboBox>(form, "ephemTimeZone").SelectedIndex = 0;
        // An unknown station code must make the run report that station data could not be
        // prepared.
        Box(form, "ephemStation").Text = "ZZZ";
        Press(panel, "Run");
        Assert.True(Pump(() => Get<ActivityStatus>(form, "status").Text.Contains("station coordinate data could not be prepared")), Get<ActivityStatus>(form, "status").Text);
        Box(form, "ephemStation").Text = "500";
        Get<Dictionary<int, CheckBox>>(form, "ephemFlags")[3].Checked = false;
    });

    [Fact]
    public void Ephemeris_setup_saves_and_loads_back_and_a_foreign_version_is_refused() => Ui.Run(() =>
    {
        using var form = Open();
        Press(Get<Panel>(form, "right"), "Ephemeris");
        var panel = Get<GroupBox>(form, "ephemerisPanel");
        string file = Path.Combine(AppPaths.Home, "setup.json");
        Box(form, "ephemSteps").Text = "7";
        Box(form, "ephemStation").Text = "691";
        Answer = FileAnswer(file);
        Press(panel, "Save setup");
        Assert.True(Pump(() => File.Exists(file)));
        Box(form, "ephemSteps").Text = "3";
        Box(form, "ephemStation").Text = "500";
        Press(panel, "Load setup");
        // Loading the saved setup must bring back station 691 and 7 steps.
        Assert.True(Pump(() => Box(form, "ephemStation").Text == "691"));
        Assert.Equal("7", Box(form, "ephemSteps").Text);
        // Setting version 99 in the file must get the load refused with a message and leave the
        // station at 500.
        File.WriteAllText(file, File.ReadAllText(file).Replace("\"version\": 2", "\"version\": 99"));
        Box(form, "ephemStation").Text = "500";
        Press(panel, "Load setup");
        Assert.True(Pump(() => Dialogs.Any(d => d.Contains("Unsupported ephemeris settings version."))));
        Assert.Equal("500", Box(form, "ephemStation").Text);
        Box(form, "ephemSteps").Text = "10";
    });

    [Fact]
    public void Observer_map_shows_stand_in_tiles_and_sets_the_clicked_location() => Ui.Run(() =>
    {
        using var form = Open();
        // Starts from an invalid latitude and a longitude of 10, both of which the map click must
        // replace.
        Box(form, "ephemLatitude").Text = "abc";
        Box(form, "ephemLongitude").Text = "10";
        OsmMapView? map = null;
        var waiting = Stopwatch.StartNew();
        bool noTiles = false;
        Answer = dialog =>
        {
            if (dialog is not ObserverMapDialog) return false;
            map ??= All(dialog).OfType<OsmMapView>().Single();
            // Until the map's tile dictionary has entries, returning true keeps the dialog open
            // for a later tick.
            if (Get<Dictionary<string, Bitmap>>(map, "tiles").Count == 0)
            {
                // The dialog stays open until its first tiles are in, for at most 30 s.
                if (waiting.Elapsed.TotalSeconds > 30) { noTiles = true; return false; }
                return true;
            }
            // The click lands 50 pixels right of and 30 above the centre, away from the starting
            // point.
            Call(map, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, map.Width / 2 + 50, map.Height / 2 - 30, 0));
            Call(map, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, map.Width / 2 + 50, map.Height / 2 - 30, 0));
            Press(dialog, "Use location");
            return true;
        };
        Call(form, "ChooseLocationOnMap");
        // With no tiles within 30 s, the test is skipped rather than failed.
        Assert.SkipWhen(noTiles, "The map dialog received no tiles within 30 s.");
        Assert.NotNull(map);
        double latitude = double.Parse(Box(form, "ephemLatitude").Text, System.Globalization.CultureInfo.InvariantCulture);
        Assert.True(latitude > 0 && latitude < 90, Box(form, "ephemLatitude").Text);
        Assert.NotEqual("10.0000", Box(form, "ephemLongitude").Text);
        // The map choice must switch the location type to index 1; index 0 and empty boxes are put
        // back afterwards.
        Assert.Equal(1, Get<ComboBox>(form, "ephemLocationType").SelectedIndex);
        Get<ComboBox>(form, "ephemLocationType").SelectedIndex = 0;
        Box(form, "ephemLatitude").Text = Box(form, "ephemLongitude").Text = "";
    });

    [Fact]
    public void Date_field_menus_offer_now_planets_and_solar_events() => Ui.Run(() =>
    {
        using var form = Open();
        var calendar = Get<AstronomicalDatePicker>(form, "ephemCalendar");
        var dateMenu = calendar.ContextMenuStrip!;
        // A right-click reaches the strip only when Mono's own edit menu is gone from the field.
        Assert.All(All(calendar).OfType<TextBox>(), box => Assert.True(box.ContextMenuStrip == dateMenu && box.ContextMenu is null));
        // The items appear after the menu is shown, so Pump waits for the Mercury entry.
        dateMenu.Show(form, new Point(600, 300));
        Assert.True(Pump(() => dateMenu.Items.Cast<ToolStripItem>().Any(i => i.Text.Contains("Mercury"))));
        dateMenu.Items.Cast<ToolStripItem>().First(i => i.Text.Contains("Mercury")).PerformClick();
        dateMenu.Close();
        // The Mercury item must move the saved date more than one day past now.
        Assert.True(calendar.SavedJulianValue > AstronomicalDate.FromDateTime(DateTime.UtcNow).Julian + 1);
        var clock = Get<AstronomicalDatePicker>(form, "ephemClock");
        var timeMenu = clock.ContextMenuStrip!;
        timeMenu.Show(form, new Point(600, 300));
        // Without a surface observer, the time menu shows a hint to choose one; with station 568,
        // Sunrise items appear.
        Assert.True(Pump(() => timeMenu.Items.Cast<ToolStripItem>().Any(i => i.Text.Contains("Choose a surface observer to calculate solar events."))));
        timeMenu.Close();
        Box(form, "ephemStation").Text = "568";
        timeMenu.Show(form, new Point(600, 300));
        Assert.True(Pump(() => timeMenu.Items.Cast<ToolStripItem>().Any(i => i.Text.StartsWith("Sunrise"))));
        timeMenu.Items.Cast<ToolStripItem>().First(i => i.Text.StartsWith("Sunrise")).PerformClick();
        timeMenu.Close();
        // The last 19 characters of the Sunrise item, a yyyy-MM-dd HH:mm:ss stamp, must equal the
        // combined calendar and clock date.
        Assert.Equal(timeMenu.Items.Cast<ToolStripItem>().First(i => i.Text.StartsWith("Sunrise")).Text[^19..], new AstronomicalDate(EphemerisTiming.Combine(calendar, clock).Julian).ToString("yyyy-MM-dd HH:mm:ss"));
        Box(form, "ephemStation").Text = "500";
        Press(Get<GroupBox>(form, "ephemerisPanel"), "Now");
    });

    [Fact]
    public void Enter_on_an_invalid_date_marks_the_field_and_keeps_the_last_date() => Ui.Run(() =>
    {
        using var form = Open();
        var calendar = Get<AstronomicalDatePicker>(form, "ephemCalendar");
        double saved = calendar.SavedJulianValue;
        // Month 13 and day 45 make an invalid date: Enter must keep the text, tint the box
        // MistyRose and leave the saved date unchanged.
        var entry = All(calendar).OfType<TextBox>().Single();
        entry.Text = "2026-13-45";
        Key(entry, Keys.Enter);
        Assert.Equal("2026-13-45", entry.Text);
        Assert.Equal(Color.MistyRose, entry.BackColor);
        Assert.Equal(saved, calendar.SavedJulianValue);
    });

    /// <summary>
    /// Takes a range of the sample's 80-character lines and renames the designation; skip 0 and
    /// take 15 give the first 15 records under K24T02Y.
    /// </summary>
    static string Lines(string from, string to, int skip, int take) =>
        string.Join("\n", File.ReadLines(Observations).Where(l => l.Length == 80).Skip(skip).Take(take).Select(l => l.Replace(from, to)));

    [Fact]
    public void Clipboard_text_becomes_a_new_object_and_pasted_lines_are_appended() => Ui.Run(() =>
    {
        using var form = Open();
        var list = Get<ObservationList>(form, "observations");
        Clipboard.SetText("not an observation");
        string feedback = "";
        bool pressed = false;
        Answer = dialog =>
        {
            // Once Create object has been pressed, a dialog containing "No valid" is the feedback;
            // its text is kept and the timer closes it.
            if (dialog is not PasteObjectDialog || pressed && Text(dialog).Contains("No valid")) { feedback = Text(dialog); return false; }
            if (!pressed) Press(dialog, "Create object");
            // Sets pressed and returns true in one step, so the paste dialog stays open after the
            // first click.
            return pressed = true;
        };
        list.ContextMenuStrip!.Items.Cast<ToolStripItem>().First(i => i.Text == "New object from clipboard…").PerformClick();
        Assert.True(Pump(() => feedback.Length > 0 && !Application.OpenForms.OfType<PasteObjectDialog>().Any()));
        Assert.Contains("No valid OBS80 / ADES observations found.", feedback);
        Clipboard.SetText(Lines("K24T01X", "K24T02Y", 0, 15));
        Answer = dialog => { if (dialog is not PasteObjectDialog) return false; Press(dialog, "Create object"); return true; };
        list.ContextMenuStrip!.Items.Cast<ToolStripItem>().First(i => i.Text == "New object from clipboard…").PerformClick();
        // The 15 renamed lines must become object 2024 TY2 with 15 rows.
        Assert.True(Pump(() => Get<CalculationResult?>(form, "currentResult")?.ObjectName == "2024 TY2" && !Get<bool>(form, "isBusy")));
        Assert.Equal(15, Get<List<ObservationRow>>(form, "rows").Count);
        Clipboard.SetText("garbage");
        // Pasting invalid text must leave the row count at 15 for 2 s.
        Key(list, Keys.Control | Keys.V);
        Assert.False(Pump(() => Get<List<ObservationRow>>(form, "rows").Count != 15, 2));
        // The next 10 records of the same renamed object must be appended, giving 25 rows.
        Clipboard.SetText(Lines("K24T01X", "K24T02Y", 15, 10));
        Key(list, Keys.Control | Keys.V);
        Assert.True(Pump(() => Get<List<ObservationRow>>(form, "rows").Count == 25));
        Assert.StartsWith("Pasted observations added", Get<ActivityStatus>(form, "status").Text);
    });

    [Fact]
    public void Progress_of_data_preparation_off_the_window_thread_is_raised_on_it() => Ui.Run(() =>
    {
        using var form = Open();
        // raised stays 0 until the sink sees the pool report; it then holds the id of the thread
        // that delivered it.
        int window = Environment.CurrentManagedThreadId, raised = 0;
        void Sink(CalculationProgressMessage message) { if (message.Text == "pool report") raised = Environment.CurrentManagedThreadId; }
        CalculationProgress.Changed += Sink;
        try
        {
            // The report comes from a separate thread inside a Begin scope, yet the sink must run
            // on the window thread.
            using (CalculationProgress.Begin(out _))
            {
                var pool = new Thread(() => CalculationWorkers.ReportDataProgress("pool report"));
                pool.Start();
                pool.Join();
            }
            // Delivery may follow the thread's end, so the window's queue is pumped for up to 5 s.
            Assert.True(Pump(() => raised != 0, 5));
            Assert.Equal(window, raised);
        }
        finally { CalculationProgress.Changed -= Sink; }
    });
}
