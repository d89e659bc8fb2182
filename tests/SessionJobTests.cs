/*
 * Drives the real MainForm through session restore, autosave, object history and named sessions,
 * and reads private fields, properties and methods by reflection rather than through the screen.
 * Every test runs inside OnUiThread, seeds the saved workspace with Fresh, opens the window with
 * Start and ends with Close, so the next Start reads what the previous window wrote. Pump keeps
 * the message loop running until a condition holds. WhileModal and Click answer modal dialogs from
 * timer ticks, because a modal dialog blocks the calling code until it closes.
 */
using System.Diagnostics;
using System.Reflection;
using FindOrbGui;
using Xunit;

namespace Tests;

/// <summary>
/// Session jobs through the main window as Program.Main creates it: the last workspace at start,
/// autosave and exit, object history, named sessions. A restart is a closed window followed by a
/// new one. The workspaces hold observations without a fit, so nothing needs astronomy data or a
/// network service.
/// </summary>
[Collection("MainForm")]
public class SessionJobTests
{
    /// <summary>
    /// The sample observation file is copied next to the test assembly.
    /// </summary>
    static readonly string Observations = Path.Combine(AppContext.BaseDirectory, "data", "K24T01X.obs");
    /// <summary>
    /// One test replaces this folder with a plain file so that saving fails.
    /// </summary>
    static string SessionFolder => Path.Combine(AppPaths.Home, "data", "workspace-session");

    // A replacement session folder, when the program needs one, stays inside the test home.
    static SessionJobTests() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(AppPaths.Home, "local-data"));

    [Fact]
    public void Start_without_a_file_brings_back_the_last_workspace() => OnUiThread(() =>
    {
        // The seeded session sets the selection, the view, the window bounds, the Moon perturber
        // and the ephemeris station, and each of these is checked after Start.
        Fresh(Workspace("start", "K24T01X", "K24T02Y"), ["K24T02Y"], "Residuals", new(10, 50, 1190, 700),
            new() { ["perturber:Moon"] = new("check", "True"), ["ephemStation"] = new("text", "691") });
        var form = Start();
        Assert.Equal(["K24T02Y"], Document(form).SelectedObjects.Select(o => o.Key));
        Assert.True(Moon(form).Checked);
        Assert.Equal("691", Get<TextBox>(form, "ephemStation").Text);
        Assert.Equal("Residuals", View(form));
        Assert.Equal(new Point(10, 50), form.Location);
        // The changes below must survive Close and the next Start, so they are saved at exit.
        Moon(form).Checked = false;
        form.Location = new Point(5, 70);
        Close(form);

        form = Start();
        Assert.Equal(["K24T02Y"], Document(form).SelectedObjects.Select(o => o.Key));
        Assert.False(Moon(form).Checked);
        Assert.Equal("Residuals", View(form));
        Assert.Equal(new Point(5, 70), form.Location);
        Close(form);
    });

    [Fact]
    public void Work_is_saved_as_it_goes_and_at_exit_and_a_failed_save_shows_the_recovery_notice() => OnUiThread(() =>
    {
        Fresh(Workspace("autosave", "K24T01X"));
        var form = Start();
        Moon(form).Checked = true;
        // Waits until the autosave has reached disk with Moon checked.
        Assert.True(Pump(() => DesktopSessionStore.Load() is { } saved && saved.Controls.TryGetValue("perturber:Moon", out var moon) && moon.Value == "True"), "autosave");
        // Waits until no write is pending and nothing is marked unsaved, so that deleting the
        // folder next does not race a write in progress.
        Assert.True(Pump(() => Get<Task?>(form, "sessionWriteTask") is not { IsCompleted: false } && !Get<bool>(form, "sessionDirty")), "autosave done");

        Directory.Delete(SessionFolder, true);
        // A file with the folder's name makes the next save fail.
        File.WriteAllText(SessionFolder, "");
        bool warned = false;
        try
        {
            // Unchecking Moon triggers a save that fails. The handler sees the recovery dialog and
            // sets warned, which ends the Pump.
            WhileModal(form, () => { Moon(form).Checked = false; Pump(() => warned); }, window =>
            {
                var dialog = Assert.IsType<StorageRecoveryDialog>(window);
                dialog.Confirm(); dialog.Confirm(); dialog.Confirm();
                return warned = true;
            });
            Assert.True(warned, "recovery notice");
            // The exit save goes to the replacement folder that the failed save led to.
            Click(form, "Exit");
            Assert.True(Pump(() => form.IsDisposed), "exit");
            // The replacement folder holds the session now, and a restart reads it from there.
            form = Start();
            // Moon stays unchecked because the last change was saved in the replacement folder.
            Assert.False(Moon(form).Checked);
            Close(form);
        }
        finally { File.Delete(SessionFolder); }
    });

    [Fact]
    public void Object_history_goes_back_and_forward_and_lists_the_objects() => OnUiThread(() =>
    {
        // Three objects at list indices 0, 1 and 2, with K24T01X active first.
        Fresh(Workspace("history", "K24T01X", "K24T02Y", "K24T03Z"));
        var form = Start();
        SelectInObjectWindow(form, 1);
        SelectInObjectWindow(form, 2);
        // History is K24T01X, K24T02Y, K24T03Z; going back from K24T03Z gives K24T02Y.
        Get<ToolStripMenuItem>(form, "historyBack").PerformClick();
        Assert.True(Active(form, "K24T02Y"), "back");
        Key(form, Keys.Control | Keys.Z);
        Assert.True(Active(form, "K24T01X"), "Ctrl+Z");
        Key(form, Keys.Control | Keys.Y);
        Assert.True(Active(form, "K24T02Y"), "Ctrl+Y");
        Get<ToolStripMenuItem>(form, "historyForward").PerformClick();
        Assert.True(Active(form, "K24T03Z"), "forward");
        var menu = Get<ToolStripMenuItem>(form, "historyMenu");
        menu.ShowDropDown();
        var items = menu.DropDownItems.OfType<ToolStripMenuItem>().ToArray();
        menu.HideDropDown();
        // The menu lists the newest entry first.
        Assert.Equal(["2024 TZ3 (30)", "2024 TY2 (30)", "2024 TX1 (30)"], items.Select(i => i.Text));
        // The check mark shows the current entry.
        Assert.True(items[0].Checked);
        // Picking the oldest entry jumps straight to K24T01X.
        items[2].PerformClick();
        Assert.True(Active(form, "K24T01X"), "history list");
        Close(form);

        form = Start();
        Assert.True(Active(form, "K24T01X"), "restart");
        Get<ToolStripMenuItem>(form, "historyBack").PerformClick();
        // History survives the restart: the entry before K24T01X is K24T03Z, the object active
        // before the jump from the list.
        Assert.True(Active(form, "K24T03Z"), "back after restart");
        Close(form);
    });

    [Fact]
    public void Named_sessions_are_saved_loaded_backed_up_deleted_exported_and_imported() => OnUiThread(() =>
    {
        // vault holds the named sessions, files takes backups and exports, and imports is where
        // the document of an imported session is expected to live.
        string vault = Path.Combine(AppPaths.Home, "data", "named-sessions"), files = Path.Combine(AppPaths.Home, "job-data"), imports = Path.Combine(AppPaths.Home, "work", "session-imports");
        // Starting with an empty vault makes the list counts below exact.
        if (Directory.Exists(vault)) Directory.Delete(vault, true);
        Fresh(Workspace("named", "K24T01X"), view: "Residuals");
        var form = Start();
        string? path = null;
        // Each step runs on a timer tick in the Named sessions dialog, but only once its Ready
        // test holds for that dialog.
        var steps = new Queue<(Func<Form, bool> Ready, Action<Form> Act)>();
        void Step(Action<Form> act, Func<Form, bool>? ready = null) => steps.Enqueue((ready ?? (_ => true), act));
        string[] listed(Form d) => All(d).OfType<ListBox>().Single().Items.Cast<string>().ToArray();
        void select(Form d, string name) { var list = All(d).OfType<ListBox>().Single(); list.SelectedItem = name; }
        void save(Form d, string name) { All(d).OfType<TextBox>().Single().Text = name; Click(d, "Save named"); }
        // This name and the blank name below are refused, which gives the two notices counted at
        // the end.
        Step(d => save(d, "Untitled session"));
        Step(d => save(d, " "));
        // alpha is saved with Moon checked and beta with Moon unchecked, so the final load can be
        // recognised by Moon being checked.
        Step(d => { Moon(form).Checked = true; save(d, "alpha"); });
        Step(d => { Moon(form).Checked = false; save(d, "beta"); });
        // path is set before the click so that the file dialog handler types it.
        Step(d => { select(d, "alpha"); path = Path.Combine(files, "alpha-backup.owb-session"); Click(d, "Backup"); }, d => listed(d).Length == 2);
        Step(d => { select(d, "beta"); path = Path.Combine(files, "beta.owb-session"); Click(d, "Export…"); }, _ => File.Exists(path));
        Step(d => { select(d, "beta"); Click(d, "Delete"); }, _ => File.Exists(path));
        // Import waits until the deletion has left one entry and removed beta's file from the
        // vault.
        Step(d => { path = Path.Combine(files, "beta.owb-session"); Click(d, "Import…"); }, d => listed(d).Length == 1 && !File.Exists(Path.Combine(vault, "beta.owb-session")));
        // Load waits until the import has brought the list back to two entries.
        Step(d => { select(d, "alpha"); Click(d, "Load"); }, d => listed(d).Length == 2);
        bool loaded = false;
        // The run action opens the dialog, then waits until alpha's state and an imported source
        // are in place.
        WhileModal(form, () => { Menu(form, "File", "Sessions…").PerformClick(); loaded = Pump(() => Document(form).SourcePath.StartsWith(imports) && Moon(form).Checked && View(form) == "Residuals"); }, window =>
        {
            // Message boxes and file dialogs are answered again on each tick until they are gone.
            if (window.GetType().Name == "MessageBoxForm") { Click(window, window.Controls.OfType<Button>().Any(b => b.Text == "Yes") ? "Yes" : "OK"); return false; }
            // Any window other than the sessions dialog or a message box is a file dialog.
            if (window.Text != "Named sessions")
            {
                // The path goes into the first plain ComboBox whose text does not start with
                // OrbitWorkbench; Open is pressed for an import and Save otherwise.
                All(window).OfType<ComboBox>().First(c => c.GetType() == typeof(ComboBox) && !c.Text.StartsWith("OrbitWorkbench")).Text = path;
                Click(window, window.Text.StartsWith("Import") ? "Open" : "Save");
                return false;
            }
            // At most one step runs per tick, so each step sees the list as the previous step left
            // it.
            if (steps.Count > 0 && steps.Peek().Ready(window)) steps.Dequeue().Act(window);
            // A dialog still open after the loaded session applied is closed by hand.
            else if (steps.Count == 0 && Moon(form).Checked) window.Close();
            return false;
        });
        // Every queued step must have run.
        Assert.Empty(steps);
        Assert.True(loaded, "load: " + string.Join("\n", Notices()));
        Assert.Equal(2, Notices().Count(n => n.EndsWith("This name cannot be used.")));
        Assert.True(File.Exists(Path.Combine(files, "alpha-backup.owb-session")));
        Close(form);

        form = Start();
        Assert.True(Moon(form).Checked);
        Assert.StartsWith(imports, Document(form).SourcePath);
        Close(form);
        // beta is back in the vault after the import, beside alpha.
        Assert.Equal(["alpha", "beta"], Directory.GetFiles(vault, "*.owb-session").Select(Path.GetFileNameWithoutExtension).OrderBy(n => n));
    });

    // ---- the window as the program runs it ----

    /// <summary>
    /// Runs body on the one STA thread all windows here share: Mono's Windows Forms sends every
    /// await continuation to the thread that created the first control. An exception the window
    /// did not handle fails the test.
    /// </summary>
    static void OnUiThread(Action body)
    {
        // Ui.Run is qualified from global because the Tests name also exists as a namespace.
        global::Tests.Ui.Run(() =>
        {
            var crashes = new List<Exception>();
            ThreadExceptionEventHandler record = (_, e) => crashes.Add(e.Exception);
            // Exceptions the window does not handle reach this handler and are collected, so they
            // fail the test instead of being lost.
            Application.ThreadException += record;
            try { body(); if (crashes.Count > 0) throw new AggregateException("Unhandled exception in the window", crashes); }
            finally
            {
                Application.ThreadException -= record;
                // Open forms are disposed even after a failure, so the next test starts with no
                // windows.
                foreach (Form open in Application.OpenForms.Cast<Form>().ToArray()) open.Dispose();
            }
        });
    }

    /// <summary>Observations of the given objects: the sample's lines under each designation.</summary>
    static string Workspace(string name, params string[] designations)
    {
        var lines = File.ReadAllLines(Observations);
        string path = Path.Combine(Directory.CreateDirectory(Path.Combine(AppPaths.Home, "job-data")).FullName, name + ".obs");
        // Lines that are not 80 characters long are kept once. For each designation, every
        // 80-column line is copied with K24T01X replaced, so ("K24T01X", "K24T02Y") gives the
        // original lines plus a renamed copy.
        File.WriteAllLines(path, lines.Where(l => l.Length != 80).Concat(designations.SelectMany(d => lines.Where(l => l.Length == 80).Select(l => l.Replace("K24T01X", d)))));
        return path;
    }

    /// <summary>The only saved workspace: these observations and settings, no history.</summary>
    static void Fresh(string source, string[]? selected = null, string view = "Observations", WindowPlacement? window = null, Dictionary<string, SavedControl>? controls = null)
    {
        // The workspace lives in the program's own session folder, whatever an earlier test chose.
        DesktopSessionStore.TestDirectory = null;
        // Deleting the folder before saving leaves this session as the only saved state.
        if (Directory.Exists(SessionFolder)) Directory.Delete(SessionFolder, true);
        DesktopSessionStore.Save(new DesktopSession
        {
            Source = source, SourceHash = FitSolutionCache.Hash(source), SelectedKeys = selected ?? [], ActiveView = view, Window = window, Controls = controls ?? new()
        });
    }

    /// <summary>Program.Main's window without a file, shown until the saved workspace is back.</summary>
    static MainForm Start()
    {
        // The log is started once per process.
        if (AppLog.Path.Length == 0) AppLog.Start([]);
        var form = new MainForm(null);
        AppLog.ContextProvider = form.DiagnosticState;
        form.Show();
        // The failure text gives the status bar, the last five error, session or notice lines of
        // the log, and whether a saved session was found.
        Assert.True(Pump(() => Get<object>(form, "objectDocument") is not null), "restore at start: " + Get<Control>(form, "status").Text + " | " + string.Join("\n", File.ReadLines(AppLog.Path).Where(l => l.Contains("ERROR") || l.Contains("SESSION") || l.Contains("NOTICE")).Reverse().Take(5)) + (Get<object>(form, "savedSession") is null ? " no session" : ""));
        return form;
    }

    static void Close(Form form)
    {
        form.Close();
        // Close can end asynchronously, so the test waits until the form is disposed.
        Assert.True(Pump(() => form.IsDisposed), "close");
    }

    /// <summary>
    /// Waits at most 20 seconds by default.
    /// </summary>
    static bool Pump(Func<bool> until, int seconds = 20) => Ui.Pump(until, seconds);

    /// <summary>Runs run while a timer hands the newest other open window to handle until handle returns true for it.</summary>
    static void WhileModal(Form owner, Action run, Func<Form, bool> handle)
    {
        // The timer ticks on the UI thread every 100 ms and keeps ticking while run is blocked in
        // a modal loop.
        using var timer = new System.Windows.Forms.Timer { Interval = 100 };
        var done = new HashSet<Form>();
        timer.Tick += (_, _) =>
        {
            // The newest visible window that is not the owner, the object window or one already
            // handled is offered to handle; a window stays offered on each tick until handle
            // returns true.
            if (Application.OpenForms.Cast<Form>().LastOrDefault(f => f != owner && f.Visible && f is not ObjectSelectionWindow && !done.Contains(f)) is { } open && handle(open))
                done.Add(open);
        };
        timer.Start();
        run();
    }

    /// <summary>Clicks after the current event, so a modal window the click opens is handled by later timer ticks.</summary>
    static void Click(Control root, string text)
    {
        // The button is matched by its exact text, and First throws if none exists.
        var button = All(root).OfType<Button>().First(b => b.Text == text);
        button.BeginInvoke(new Action(button.PerformClick));
    }

    static ToolStripMenuItem Menu(Form form, string menu, string item) =>
        form.MainMenuStrip!.Items.OfType<ToolStripMenuItem>().First(m => m.Text == menu).DropDownItems.OfType<ToolStripMenuItem>().First(m => m.Text == item);

    /// <summary>A key as the window receives it (after a click into the observation list).</summary>
    static void Key(Form form, Keys keys)
    {
        // Setting the active control makes the key behave as it would inside the observation list;
        // the private ProcessCmdKey is then called with an empty message.
        form.ActiveControl = Get<Control>(form, "observations");
        var message = new Message();
        form.GetType().GetMethod("ProcessCmdKey", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(form, [message, keys]);
    }

    static void SelectInObjectWindow(Form form, int index)
    {
        var list = Get<ListBox>(Get<ObjectSelectionWindow>(form, "objectWindow"), "objects");
        // Clearing first leaves exactly one selected object.
        list.ClearSelected();
        list.SetSelected(index, true);
        Assert.True(Active(form, Document(form).Objects[index].Key), "object window");
    }

    /// <summary>
    /// The navigatingHistory field must be false too, so a check does not pass in the middle of a
    /// history step.
    /// </summary>
    static bool Active(Form form, string key) => Pump(() => Document(form).SelectedObjects.Select(o => o.Key).SequenceEqual([key]) && !Get<bool>(form, "navigatingHistory"));

    static ObservationObjects Document(Form form) => Get<ObservationObjects>(form, "objectDocument");

    /// <summary>
    /// Perturber check boxes are keyed by body name.
    /// </summary>
    static CheckBox Moon(Form form) => Get<Dictionary<string, CheckBox>>(form, "perturbations")["Moon"];

    static string View(Form form) => (string)form.GetType().GetProperty("SelectedView", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(form)!;

    /// <summary>
    /// Notices are the log lines tagged with [NOTICE].
    /// </summary>
    static string[] Notices() => File.ReadAllLines(AppLog.Path).Where(l => l.Contains("] [NOTICE] ")).ToArray();

    /// <summary>
    /// Walks the whole control tree depth first, placing each parent before its children.
    /// </summary>
    static IEnumerable<Control> All(Control root) => root.Controls.Cast<Control>().SelectMany(c => All(c).Prepend(c));

    /// <summary>
    /// Only the runtime type's own private instance fields are searched; a missing name throws with
    /// the type and field named.
    /// </summary>
    static T Get<T>(object target, string field) =>
        (T)(target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic) ?? throw new MissingFieldException(target.GetType().Name, field)).GetValue(target)!;
}
