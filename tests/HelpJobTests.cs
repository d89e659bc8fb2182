/*
 * Drives the main window in this process, and the program as separate processes, through the MPC
 * import, object selection, NEOCP / PCCP lists, messages, problem report, help, language, update,
 * shared status and command-line jobs. Each test body goes to Ui.Run and opens a MainForm with
 * Open. It acts on the window through private fields and methods reached by reflection, and waits
 * with Pump, which keeps the message loop running until a condition holds or time runs out. Modal
 * handles dialogs that block the calling code. Opener puts a recording xdg-open first on PATH, so
 * the addresses the program opens can be checked.
 */
using System.Diagnostics;
using System.Reflection;
using System.Text.Json;
using FindOrbGui;
using Xunit;

namespace Tests;

/// <summary>
/// Classes in this collection do not run alongside other tests, because these tests change
/// process-wide state. That state includes PATH, XDG_DATA_HOME, DesktopSessionStore.TestDirectory,
/// UserFailures and the clipboard.
/// </summary>
[CollectionDefinition("Window jobs", DisableParallelization = true)]
public class WindowJobs;

/// <summary>
/// The MPC, object-window, message, report, help, language, update and command-line jobs, each
/// from the window or the command line as the program joins it. Tests that reach online services
/// run only when ORBITWORKBENCH_SERVICES points at the service stand-in.
/// </summary>
[Collection("Window jobs")]
public class HelpJobTests
{
    static readonly string Observations = Path.Combine(AppContext.BaseDirectory, "data", "K24T01X.obs");

    [Fact]
    public void Mpc_imports_an_object_by_packed_designation_and_explains_an_unknown_name() => Ui.Run(() =>
    {
        NeedsStandIn();
        var form = Open();
        try
        {
            // The dialog is left to close itself after Find at MPC, and the import then continues
            // in the main window. The wait below therefore polls for a result and an idle window,
            // for up to 30 seconds.
            Modal(() => Find<Button>(form, "MPC…").PerformClick(), dialog =>
            {
                Find<TextBox>(dialog, "").Text = "K24Y04R";
                Find<Button>(dialog, "Find at MPC").PerformClick();
                return 0;
            }, close: false);
            Pump(() => Field<object>(form, "currentResult") is not null && Idle(form), 30);
            Assert.Equal("2024 YR4", Field<Label>(form, "objectLabel").Text);
            // Exactly one file whose name starts with the packed designation may exist in the MPC
            // work folder, and it must hold 24 lines.
            Assert.Equal(24, File.ReadAllLines(Directory.GetFiles(Path.Combine(AppPaths.Home, "work", "mpc"), "K24Y04R-*.obs").Single()).Length);
            // A second search, for a name that is not found, must leave the dialog open with a
            // status saying so and a Retry at MPC button. The main window must keep the object
            // imported before.
            var (status, button) = Modal(() => Find<Button>(form, "MPC…").PerformClick(), dialog =>
            {
                Find<TextBox>(dialog, "").Text = "Nosuchname";
                Find<Button>(dialog, "Find at MPC").PerformClick();
                // Pumping inside the look callback keeps the dialog's messages flowing until the
                // retry button appears, for up to 20 seconds. Find returns null until then.
                Pump(() => Find<Button>(dialog, "Retry at MPC") is not null, 20);
                return (Find<ActivityStatus>(dialog, null).Text, Find<Button>(dialog, "Retry at MPC"));
            });
            Assert.Contains("not found", status);
            Assert.NotNull(button);
            Assert.Equal("2024 YR4", Field<Label>(form, "objectLabel").Text);
        }
        finally { Close(form); }
    });

    [Fact]
    public void Object_window_chooses_combines_and_selects_all_objects_of_a_file() => Ui.Run(() =>
    {
        var form = Open();
        try
        {
            // The pasted text holds the sample measurements twice under two designations, so the
            // object window lists two objects without any fit being started.
            Paste(form, TwoObjects());
            var window = Field<ObjectSelectionWindow>(form, "objectWindow");
            var list = Field<ListBox>(window, "objects");
            var document = Field<ObservationObjects>(form, "objectDocument");
            string label() => Field<Label>(form, "objectLabel").Text;
            // Selecting only the second object makes it current. Selecting the first as well
            // combines both, and the label then joins their names in list order with " + ".
            list.ClearSelected();
            list.SetSelected(1, true);
            Pump(() => label() == document.Objects[1].Name, 5);
            Assert.Equal(document.Objects[1].Name, label());
            list.SetSelected(0, true);
            Pump(() => document.SelectedCount == 2, 5);
            Assert.Equal(document.Objects[0].Name + " + " + document.Objects[1].Name, label());
            list.ClearSelected();
            list.SetSelected(0, true);
            Pump(() => document.SelectedCount == 1, 5);
            // OnKeyDown is protected, so it is invoked by reflection to send Ctrl+A straight to
            // the list. Every object must then be selected: 2 objects and 2 × 30 = 60
            // measurements.
            typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(list, [new KeyEventArgs(Keys.Control | Keys.A)]);
            Pump(() => document.SelectedCount == 2, 5);
            Assert.Equal(2, document.SelectedCount);
            Assert.Equal(60, document.SelectedMeasurements.Count);
        }
        finally { Close(form); }
    });

    [Fact]
    public void Object_window_keeps_the_current_object_when_every_object_is_unselected() => Ui.Run(() =>
    {
        var form = Open();
        try
        {
            Paste(form, TwoObjects());
            var list = Field<ListBox>(Field<ObjectSelectionWindow>(form, "objectWindow"), "objects");
            string current = Field<Label>(form, "objectLabel").Text;
            // With nothing selected the window must select again rather than stay empty, so the
            // wait ends once any index is selected. The label must be unchanged, and the
            // document's selected count must agree with the list.
            list.ClearSelected();
            Pump(() => list.SelectedIndices.Count > 0, 5);
            Assert.Equal(current, Field<Label>(form, "objectLabel").Text);
            Assert.Equal(Field<ObservationObjects>(form, "objectDocument").SelectedCount, list.SelectedIndices.Count);
        }
        finally { Close(form); }
    });

    [Fact]
    public void Current_NEOCP_and_PCCP_lists_load_refresh_and_import_a_chosen_object() => Ui.Run(() =>
    {
        NeedsStandIn();
        var form = Open();
        try
        {
            Paste(form, File.ReadAllText(Observations));
            var window = Field<ObjectSelectionWindow>(form, "objectWindow");
            var list = Field<ListBox>(window, "objects");
            // The context menu item is clicked directly. The list items then become MpcNamedObject
            // entries for the current NEOCP / PCCP objects.
            list.ContextMenuStrip!.Items.Cast<ToolStripItem>().First(item => item.Text == "Current NEOCP / PCCP").PerformClick();
            Pump(() => list.Items.Count > 0, 20);
            // The designations are sorted before comparing, so the order in which the entries
            // arrive does not matter.
            Assert.Equal(["P22kQxB", "P22kRa4", "P22lmPc"], list.Items.Cast<MpcNamedObject>().Select(entry => entry.Designation).OrderBy(d => d));
            Find<Button>(window, "Refresh NEOCP / PCCP").PerformClick();
            // The refresh is checked through the main status line, which must start with the count
            // of 3 entries.
            Pump(() => Field<ActivityStatus>(form, "status").Text.StartsWith("NEOCP / PCCP: 3"), 20);
            // Choosing an entry by its designation imports it into the window. The label must
            // switch to that designation and a result must exist within 30 seconds.
            list.SelectedIndex = list.Items.Cast<MpcNamedObject>().ToList().FindIndex(entry => entry.Designation == "P22lmPc");
            Pump(() => Field<Label>(form, "objectLabel").Text == "P22lmPc" && Field<object>(form, "currentResult") is not null, 30);
            Assert.Equal("P22lmPc", Field<Label>(form, "objectLabel").Text);
        }
        finally { Close(form); }
    });

    [Fact]
    public void Messages_list_recorded_failures_copy_them_and_count_down_after_recovery() => Ui.Run(() =>
    {
        var form = Open();
        try
        {
            // Recording a failure must make the Messages link in the main window visible, with a
            // count in its text.
            UserFailures.Record(new IOException("The disk is full."), "Window job test", "Nothing else is affected.");
            var link = Field<LinkLabel>(form, "messagesLink");
            Pump(() => link.Visible, 5);
            Assert.StartsWith("Messages (", link.Text);
            // OnLinkClicked is protected, so it is invoked by reflection as a click on the link's
            // first area. The clipboard is read inside the callback, before the dialog closes,
            // right after Copy all incidents has filled it.
            string copied = Modal(() => typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.NonPublic | BindingFlags.Instance)!
                .Invoke(link, [new LinkLabelLinkClickedEventArgs(link.Links[0])]), dialog =>
            {
                Assert.Contains("The disk is full.", Find<TextBox>(dialog, null).Text);
                Find<Button>(dialog, "Copy all incidents").PerformClick();
                return Clipboard.GetText();
            });
            Assert.Contains("Window job test", copied);
            // Once every recorded notice is verified as recovered, the Messages dialog opened from
            // the Help menu must show its single label with verified resolved and a countdown that
            // has reached 0.
            foreach (var notice in UserFailures.Snapshot()) UserFailures.VerifyRecovery(notice, "Verified by the test.");
            string recovery = Modal(() => Menu(form, "Help", "Messages…").PerformClick(), dialog =>
            {
                // A condition that is never true makes Pump a plain 1.5-second wait that keeps
                // processing messages, so the dialog's countdown can run.
                Pump(() => false, 1.5);
                return dialog.Controls.OfType<Label>().Single().Text;
            });
            Assert.Contains("Status: verified resolved", recovery);
            Assert.Contains("Closes in: 0", recovery);
        }
        finally { Close(form); }
    });

    [Fact]
    public void Report_gathers_the_session_log_and_a_screenshot_and_opens_the_mail_draft() => Ui.Run(() =>
    {
        var form = Open();
        try
        {
            Paste(form, File.ReadAllText(Observations));
            // A maximised window's frame begins off the screen; the screenshot takes the visible part.
            form.Location = new Point(-8, -8);
            // Deleting the record file first means every line in it comes from this test.
            string opened = Opener();
            File.Delete(opened);
            var attachments = Modal(() => Find<Button>(form, "Report").PerformClick(), dialog =>
            {
                var files = Find<ListBox>(dialog, null).Items.Cast<string>().ToArray();
                Find<Button>(dialog, "Open mail draft").PerformClick();
                return files;
            });
            // Exactly three attachments are expected, in this order: the session log at
            // AppLog.Path, a screenshot image, and a non-empty session file.
            Assert.Equal(3, attachments.Length);
            Assert.Equal(AppLog.Path, attachments[0]);
            Assert.StartsWith("screenshot-", Path.GetFileName(attachments[1]));
            Assert.StartsWith("session-", Path.GetFileName(attachments[2]));
            // More than 5 distinct colours among the 100 sampled points means window content was
            // captured rather than a blank or single-colour area.
            using (var screenshot = new Bitmap(attachments[1]))
                Assert.True(Colours(screenshot) > 5, "the screenshot shows the window");
            Assert.True(new FileInfo(attachments[2]).Length > 0);
            // The wait ends once the opener has recorded two addresses, so the draft line can be
            // searched for among them.
            Pump(() => File.Exists(opened) && File.ReadAllLines(opened).Length == 2, 5);
            // The draft and the folder are two openers started together, so either may record first.
            Assert.Contains(File.ReadAllLines(opened), line => line.StartsWith("mailto:reports%40mail.example?subject=OrbitWorkbench%20problem%20report"));
        }
        finally { Close(form); }
    });

    [Fact]
    public void About_help_and_log_open_from_the_button_the_menu_and_the_command_line_switch() => Ui.Run(() =>
    {
        var form = Open();
        try
        {
            // The texts of all direct child controls of whichever dialog opens are joined, so a
            // line can be found wherever it is placed.
            string About(Action open) => Modal(open, dialog => string.Join("\n", dialog.Controls.Cast<Control>().Select(c => c.Text)));
            string version = typeof(MainForm).Assembly.GetName().Version!.ToString(3);
            Assert.Contains("OrbitWorkbench " + version, About(() => Find<Button>(form, "About").PerformClick()));
            Assert.Contains("Calculation capacity:", About(() => Menu(form, "Help", "About").PerformClick()));
            // --about reaches the dialog by this name (Program.Main).
            Assert.Contains("OrbitWorkbench " + version, About(() => typeof(MainForm).GetMethod("ShowAbout", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(form, null)));
            string opened = Opener();
            File.Delete(opened);
            // The Help menu item and the Open log button each open one address. Both lists are
            // sorted before comparing, because the two opens may be recorded in either order.
            Menu(form, "Help", "Help").PerformClick();
            Find<Button>(form, "Open log").PerformClick();
            Pump(() => File.Exists(opened) && File.ReadAllLines(opened).Length == 2, 5);
            string page = Path.Combine(AppContext.BaseDirectory, "website", "en", "help.html");
            Assert.Equal(new[] { AppLog.Path, page }.OrderBy(line => line), File.ReadAllLines(opened).OrderBy(line => line));
            Assert.Contains("<h1>OrbitWorkbench help</h1>", File.ReadAllText(page));
        }
        finally { Close(form); }
    });

    [Fact]
    public void Language_setting_translates_the_window_reaches_the_core_and_opens_its_help_page() => Ui.Run(() =>
    {
        NeedsStandIn();
        var form = Open();
        // The combo box is taken before try so that finally can always switch back to index 0,
        // English, for later tests.
        var language = Field<ComboBox>(form, "language");
        try
        {
            Paste(form, File.ReadAllText(Observations));
            var status = Field<ActivityStatus>(form, "status");
            Find<Button>(form, "Settings").PerformClick();
            // Index 1 switches the window to German. The wait ends when the status uses the German
            // word for observations and the window is idle.
            language.SelectedIndex = 1;
            Pump(() => status.Text.Contains(" Beobachtungen · ") && Idle(form), 30);
            // Options is private, so it is invoked by reflection to get the CalculationOptions the
            // window builds. Its environment must carry LANGUAGE=de to the core.
            var options = (CalculationOptions)typeof(MainForm).GetMethod("Options", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(form, [0, false, ""])!;
            Assert.Equal("de", options.Environment["LANGUAGE"]);
            Assert.Equal("Datei", form.MainMenuStrip!.Items[0].Text);
            Assert.NotNull(Find<Button>(form, "Voller Schritt"));
            // The optional prefix lets the status match whether or not it begins with the
            // current-fit phrase. The sample gives 30 observations, all used.
            Assert.Matches("^(Aktuelle Bahnlösung · )?30 Beobachtungen · 30 verwendet · RMS ", status.Text);
            string opened = Opener();
            File.Delete(opened);
            // Menus are found by their exact text, so the German captions are needed here. The
            // single recorded line must be the German help page.
            Menu(form, "Hilfe", "Hilfe").PerformClick();
            Pump(() => File.Exists(opened), 5);
            Assert.Equal(Path.Combine(AppContext.BaseDirectory, "website", "de", "help.html"), File.ReadAllText(opened).Trim());
            language.SelectedIndex = 0;
            Pump(() => status.Text.Contains(" observations · ") && Idle(form), 30);
            Assert.Equal("File", form.MainMenuStrip!.Items[0].Text);
            Assert.NotNull(Find<Button>(form, "Full step"));
            Assert.Matches("^(Current fitted orbit · )?30 observations · 30 used · RMS ", status.Text);
        }
        finally { language.SelectedIndex = 0; Close(form); }
    });

    [Fact]
    public void Update_check_keeps_a_recorded_newer_version_whose_90_days_have_passed_and_the_fit_is_refused() => Ui.Run(() =>
    {
        string path = Path.Combine(AppPaths.Home, "settings", "update-policy.json");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        string yesterday = DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd");
        // The file says the check ran yesterday and that version 99.0 was first seen 91 days ago.
        // That is one day past the 90 days in the test name, so calculations must be blocked.
        File.WriteAllText(path, JsonSerializer.Serialize(new { Checked = yesterday, NewVersion = "99.0", Detected = DateTimeOffset.Now.AddDays(-91) }));
        try
        {
            // After the check, Blocked must be set and the file must carry today's date while
            // keeping 99.0. A notice for the Published version check feature must also be
            // recorded.
            UpdatePolicy.CheckAsync().GetAwaiter().GetResult();
            Assert.True(UpdatePolicy.Blocked);
            using (var saved = JsonDocument.Parse(File.ReadAllText(path)))
            {
                Assert.Equal(DateTime.Now.ToString("yyyy-MM-dd"), saved.RootElement.GetProperty("Checked").GetString());
                Assert.Equal("99.0", saved.RootElement.GetProperty("NewVersion").GetString());
            }
            Assert.Contains(UserFailures.Snapshot(), notice => notice.Feature == "Published version check");
            var form = Open();
            try
            {
                // Full step must be refused with a message box. MessageText reads that box's text.
                string refusal = Modal(() => Find<Button>(form, "Full step").PerformClick(), MessageText);
                Assert.Contains("OrbitWorkbench 99.0 is available. This old version requires an update before calculating.", refusal);
            }
            finally { Close(form); }
        }
        finally
        {
            // The file is rewritten with only yesterday's check, and the check runs again, so the
            // tests that follow see the policy recomputed without a newer version.
            File.WriteAllText(path, JsonSerializer.Serialize(new { Checked = yesterday }));
            UpdatePolicy.CheckAsync().GetAwaiter().GetResult();
        }
    });

    [Fact]
    public void Share_MPC_availability_setting_switches_the_shared_report_for_all_apps() => Ui.Run(() =>
    {
        string? previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        string shared = Path.Combine(Path.GetTempPath(), "owb-shared-" + Guid.NewGuid().ToString("N"));
        // XDG_DATA_HOME points at a fresh temporary folder, so the shared files are written there.
        // The old value is restored in finally.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", shared);
        var form = Open();
        try
        {
            var share = Find<CheckBox>(form, "Share MPC availability (all apps)");
            Assert.True(share.Checked);
            // Unchecking must write false to enabled.txt, and a report made then must not create
            // reports.jsonl. After rechecking, the next report must add a line recording its 3
            // bytes.
            share.Checked = false;
            MpcStatusReport.Report([1, 2, 3], 5);
            string folder = Path.Combine(shared, "SolvoLix", "mpc-status");
            Assert.Equal("false", File.ReadAllText(Path.Combine(folder, "enabled.txt")));
            Assert.False(File.Exists(Path.Combine(folder, "reports.jsonl")));
            share.Checked = true;
            MpcStatusReport.Report([1, 2, 3], 5);
            Assert.Contains("\"bytes\":3", File.ReadAllText(Path.Combine(folder, "reports.jsonl")));
        }
        finally { Close(form); Environment.SetEnvironmentVariable("XDG_DATA_HOME", previous); }
    });

    [Fact]
    public void Station_tables_are_refreshed_from_the_services_before_a_fit() => Ui.Run(() =>
    {
        NeedsStandIn();
        var form = Open();
        try
        {
            Paste(form, File.ReadAllText(Observations));
            // A full step must refresh the station tables first. Afterwards the stations folder
            // holds ObsCodes.htm with the service's content and a refresh.json record.
            Find<Button>(form, "Full step").PerformClick();
            Pump(() => Field<object>(form, "currentResult") is not null, 30);
            string stations = Path.Combine(AppPaths.Home, "data", "stations");
            Assert.Contains("Maunakea", File.ReadAllText(Path.Combine(stations, "ObsCodes.htm")));
            Assert.True(File.Exists(Path.Combine(stations, "refresh.json")));
        }
        finally { Close(form); }
    });

    [Fact]
    public void Command_line_help_worker_data_folder_file_and_data_installation() => Ui.Run(() =>
    {
        string home = Path.Combine(Path.GetTempPath(), "owb-cli-" + Guid.NewGuid().ToString("N"));
        // --help must print the usage on standard output and also write it to cli-help.txt in the
        // given home. Run waits for this process to end.
        var help = Run(home, "--help");
        Assert.Contains("--install-data all|choose", help.StandardOutput.ReadToEnd());
        Assert.Contains("--data-folder", File.ReadAllText(Path.Combine(home, "cli-help.txt")));

        Directory.CreateDirectory(home);
        string request = Path.Combine(home, "request.json"), reply = Path.Combine(home, "reply.json"), jpl = Path.Combine(home, "linux_p1550p2650.430");
        File.WriteAllText(jpl, "planetary ephemeris stand-in");
        // The worker reads a JSON request naming the input, the options and the reply path. It
        // must exit with 0 after writing a reply whose Result names the sample's object.
        File.WriteAllText(request, JsonSerializer.Serialize(new { Input = Observations, Options = new { JplFile = jpl, Environment = new Dictionary<string, string>() }, Reply = reply }));
        Assert.Equal(0, Run(home, "--core-worker", request).ExitCode);
        using (var answer = JsonDocument.Parse(File.ReadAllText(reply)))
            Assert.Equal("2024 TX1", answer.RootElement.GetProperty("Result").GetProperty("ObjectName").GetString());

        string opened = Opener();
        File.Delete(opened);
        // Started with the sample file and --data-folder, the window must log an import with
        // accepted=30 and open the data folder under home through the recording opener.
        string log = Window(home, [Observations, "--data-folder"], text => text.Contains("[IMPORT]") && File.Exists(opened));
        Assert.Contains("accepted=30", log);
        Assert.Equal(Path.Combine(home, "data"), File.ReadAllText(opened).Trim());

        // A separate home keeps the data installation apart from the earlier runs. The wait ends
        // at the first data log line, and neither log may hold a UI error or a fatal entry.
        string installing = Window(home + "-data", ["--install-data", "all"], text => text.Contains("[DATA-"));
        Assert.Contains("JPL DE430", installing);
        Assert.DoesNotContain("[UI-ERROR]", installing + log);
        Assert.DoesNotContain("[FATAL]", installing + log);
    });

    // ---- the window as Program.Main makes it, and what a user does with it ----

    static void NeedsStandIn()
    {
        // Assert.Skip marks the test skipped rather than failed when no services base address is
        // set.
        if (ServiceEndpoints.Base is null) Assert.Skip("Needs ORBITWORKBENCH_SERVICES pointing at the service stand-in.");
    }

    // The session log first, then MainForm, shown; each window keeps its session in its own folder.
    static MainForm Open()
    {
        // An empty AppLog.Path means no log has been started in this process yet, so the log
        // starts only once.
        if (AppLog.Path.Length == 0) AppLog.Start([]);
        // A new GUID-named folder for each window keeps sessions saved by one test from being
        // restored by the next.
        DesktopSessionStore.TestDirectory = Path.Combine(Path.GetTempPath(), "owb-session-" + Guid.NewGuid().ToString("N"));
        // null hands the window no input file, so it opens empty.
        var form = new MainForm(null);
        form.Show();
        // Half a second of message pumping lets the shown window finish its start-up work before
        // the test acts.
        Pump(() => false, 0.5);
        return form;
    }

    static void Close(MainForm form)
    {
        form.Close();
        form.Dispose();
        DesktopSessionStore.TestDirectory = null!;
    }

    // Pasted observations (Ctrl+V in the Original view) become the window's object file without a fit.
    static void Paste(MainForm form, string text)
    {
        // AppendObservationText is private and returns a Task. The loop is pumped until the task
        // completes, for up to 10 seconds, and GetResult then rethrows any failure from it.
        var pasting = (Task)typeof(MainForm).GetMethod("AppendObservationText", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(form, [text])!;
        Pump(() => pasting.IsCompleted, 10);
        pasting.GetAwaiter().GetResult();
    }

    // The sample observations and the same lines under a second designation.
    static string TwoObjects()
    {
        string text = File.ReadAllText(Observations);
        // Replacing the designation in a copy gives a second object with identical measurements,
        // so the text holds twice the sample's lines.
        return text + text.Replace("K24T01X", "K24T02Y");
    }

    /// <summary>
    /// The window is idle when its private isBusy flag is false and automaticViewTask is either
    /// null or finished.
    /// </summary>
    static bool Idle(MainForm form) => !Field<bool>(form, "isBusy") && Field<Task?>(form, "automaticViewTask") is null or { IsCompleted: true };

    static void Pump(Func<bool> done, double seconds)
    {
        var end = DateTime.Now.AddSeconds(seconds);
        // The loop returns as soon as done is true or the time is over, without saying which, so
        // callers check their own condition afterwards. The 10 ms sleep keeps the loop from
        // spinning.
        while (!done() && DateTime.Now < end) { Application.DoEvents(); Thread.Sleep(10); }
    }

    // Runs open, which shows a modal dialog; look reads and operates the dialog, which is closed
    // afterwards unless it closes itself.
    static T Modal<T>(Action open, Func<Form, T> look, bool close = true)
    {
        T result = default!;
        bool seen = false;
        // The timer is started before open because open blocks in the dialog's own message loop.
        // Ticks still run there every 100 ms and hand the newest visible modal form to look.
        using var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (_, _) =>
        {
            if (seen || Application.OpenForms.Cast<Form>().LastOrDefault(form => form.Modal && form.Visible) is not { } dialog) return;
            // seen makes look run only once, even if another tick arrives before the timer stops.
            seen = true;
            timer.Stop();
            result = look(dialog);
            if (close && !dialog.IsDisposed) dialog.Close();
        };
        timer.Start();
        open();
        // If open returns before any tick found a modal form, the test fails here.
        Assert.True(seen, "No dialog appeared.");
        return result;
    }

    // Whether the control is painted on the screen: its area holds more than its background.
    static bool Drawn(Control control)
    {
        // The control's screen rectangle is clipped to the primary screen, so only its visible
        // part is captured. Math.Max(1, …) keeps the bitmap valid when nothing is visible.
        var area = Rectangle.Intersect(control.RectangleToScreen(control.ClientRectangle), Screen.PrimaryScreen.Bounds);
        using var shot = new Bitmap(Math.Max(1, area.Width), Math.Max(1, area.Height));
        using (var graphics = Graphics.FromImage(shot)) graphics.CopyFromScreen(area.Location, Point.Empty, area.Size);
        return Colours(shot) > 2;
    }

    /// <summary>
    /// Samples 100 points along the diagonal: point i is at (i·W/100, i·H/100). For example, i = 50
    /// on a 760×520 image gives (380, 260). Since i stops at 99 every point stays inside the image,
    /// and the count of distinct colours is at most 100.
    /// </summary>
    static int Colours(Bitmap image) => Enumerable.Range(0, 100).Select(i => image.GetPixel(i * image.Width / 100, i * image.Height / 100)).Distinct().Count();

    /// <summary>
    /// Reads the text from a private msgbox_text field, so it works only on a message box form
    /// whose type declares that field.
    /// </summary>
    static string MessageText(Form box) => (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(box)!;

    /// <summary>
    /// Matches the top-level menu and then its drop-down item by exact text. First throws when
    /// either is missing.
    /// </summary>
    static ToolStripMenuItem Menu(Form form, string menu, string item) =>
        form.MainMenuStrip!.Items.OfType<ToolStripMenuItem>().First(top => top.Text == menu).DropDownItems.OfType<ToolStripMenuItem>().First(entry => entry.Text == item);

    /// <summary>
    /// Only fields declared on the owner's own runtime type are found, not private fields of a base
    /// class. A wrong name throws instead of returning a default.
    /// </summary>
    static T Field<T>(object owner, string name) =>
        (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(owner)!;

    // The first control of type T with this text (any text when null), depth first.
    static T Find<T>(Control root, string? text) where T : Control =>
        root.Controls.Cast<Control>().Select(child => child is T match && (text is null || match.Text == text) ? match : Find<T>(child, text)).FirstOrDefault(found => found is not null)!;

    // A stand-in for xdg-open on PATH, recording each address it is given in the returned file.
    static string Opener()
    {
        string folder = Path.Combine(AppPaths.Home, "opener");
        string script = Path.Combine(folder, "xdg-open");
        Directory.CreateDirectory(folder);
        // The script appends its first argument to a file named after itself plus .calls, so every
        // open adds one line there.
        File.WriteAllText(script, "#!/bin/sh\necho \"$1\" >> \"$0.calls\"\n");
        Process.Start("chmod", "+x " + script)!.WaitForExit();
        // The folder is put at the front of PATH only once, because the StartsWith check stops
        // repeated calls from adding it again.
        if (!Environment.GetEnvironmentVariable("PATH")!.StartsWith(folder + ":"))
            Environment.SetEnvironmentVariable("PATH", folder + ":" + Environment.GetEnvironmentVariable("PATH"));
        return script + ".calls";
    }

    // The program as a separate process, with its own home; services go to the stand-in or, without
    // it, to a closed local port.
    static Process Run(string home, params string[] arguments)
    {
        // Each argument is wrapped in double quotes so a path with spaces stays one argument.
        var start = new ProcessStartInfo("mono", string.Join(" ", new[] { Path.Combine(AppContext.BaseDirectory, "OrbitWorkbench.exe") }.Concat(arguments).Select(a => "\"" + a + "\"")))
        { UseShellExecute = false, RedirectStandardOutput = true };
        start.EnvironmentVariables["ORBITWORKBENCH_HOME"] = home;
        start.EnvironmentVariables["ORBITWORKBENCH_SERVICES"] = ServiceEndpoints.Base?.ToString() ?? "http://127.0.0.1:9";
        var process = Process.Start(start)!;
        // With --data-folder or --install-data the window keeps running, so Run returns at once
        // and Window later kills the process. Other modes are waited on for up to 60 seconds.
        if (!arguments.Contains("--data-folder") && !arguments.Contains("--install-data")) process.WaitForExit(60000);
        return process;
    }

    // Starts the window from the command line and returns its log once ready says so (or after 30 s).
    static string Window(string home, string[] arguments, Func<string, bool> ready)
    {
        using var process = Run(home, arguments);
        // The log is the text of every *.log file under logs/gui in the home, joined together, or
        // empty before that folder exists.
        string log() => Directory.Exists(Path.Combine(home, "logs", "gui")) ? string.Concat(Directory.GetFiles(Path.Combine(home, "logs", "gui"), "*.log").Select(File.ReadAllText)) : "";
        var end = DateTime.Now.AddSeconds(30);
        while (!ready(log()) && DateTime.Now < end && !process.HasExited) Thread.Sleep(200);
        // The process is killed if it is still running, and WaitForExit makes sure it has ended
        // before the final read of the log.
        if (!process.HasExited) process.Kill();
        process.WaitForExit();
        return log();
    }
}
