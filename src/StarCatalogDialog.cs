/*
 * A dialog that lists registered local star catalogues and lets the user rescan them, register an
 * existing folder, or download and install a new one. Each button runs one action and carries a
 * tooltip, and Reload refreshes the list after every change. A single CancellationTokenSource
 * marks a running download. While it is set, the other buttons are disabled, and both the close
 * button and closing the window cancel the transfer instead. Failures are recorded and shown in an
 * error box.
 */
namespace FindOrbGui;

internal sealed class StarCatalogDialog : Form
{
    /// <summary>
    /// Non-null only while Download runs; the close, closing and re-entry checks all test it.
    /// </summary>
    private CancellationTokenSource? cancellation;
    private readonly ListBox catalogues = new() { Dock = DockStyle.Fill };
    private readonly ActivityStatus state = new() { Dock = DockStyle.Bottom, Height = 55 };
    private readonly FlowLayoutPanel buttons = new() { Dock = DockStyle.Bottom, AutoSize = true, WrapContents = true };
    /// <summary>
    /// Owned by the form and disposed in Dispose; the 30 s delay leaves time to read the long help
    /// texts.
    /// </summary>
    private readonly UiToolTip tips = new() { AutoPopDelay = 30000 };

    internal StarCatalogDialog()
    {
        Text = "Star catalogues";
        Size = new Size(780, 420);
        MinimumSize = new Size(500, 320);
        StartPosition = FormStartPosition.CenterParent;
        var intro = new Label
        {
            Dock = DockStyle.Top,
            Height = 65,
            Text = "Local catalogues are read directly; no second copy is required. Gaia DR3 uses alternative VizieR servers and a persistent field cache. UCAC4 is an optional offline replacement (5.5 GB download; about 9 GB installed)."
        };
        // The fill list is added first so that it is docked last and takes the space left by the
        // top label and the bottom bars.
        Controls.AddRange([catalogues, intro, state, buttons]);
        Add("Refresh", Reload, "Detect catalogue paths from Tycho and Astrometrica configurations and list registered local catalogues. No program settings are modified.");
        Add("Use local catalogue…", Register, "Select an existing Gaia DR2 / GRAPPA RADX or UCAC4 folder. The catalogue remains at its original location and is read only.");
        // Download handles its own failures and cancellation, so the lambda only adapts it to an
        // Action.
        Add("Download UCAC4…", async () => await Download(), "Download UCAC4 from Tycho Tracker, extract it automatically, verify every installed record file and register it. Choose the destination first; existing catalogues are preserved. Several gigabytes and considerable time are required.");
        // Acts as a cancel button while a download runs and as a close button otherwise.
        Add("Close / cancel", () => { if (cancellation is null) Close(); else cancellation.Cancel(); }, "Close this window, or cancel the active transfer. Incomplete downloads are not registered.");
        // Closing during a download is refused and turned into a cancellation; the window can
        // close once Download clears the token.
        FormClosing += (_, e) => { if (cancellation is not null) { cancellation.Cancel(); e.Cancel = true; } };
        tips.SetToolTip(catalogues, "Actual catalogue name, binary format and local path. Gaia G and UCAC model magnitudes are different passbands; the displayed catalogue source identifies the active photometry.");
        Reload();
        UiText.Apply(this);
    }

    private void Add(string text, Action action, string help)
    {
        // The Tag lets Download find the cancel button by matching this exact text.
        var button = new Button { Text = text, AutoSize = true, Tag = text == "Close / cancel" ? "cancel" : null };
        buttons.Controls.Add(button);
        button.Click += (_, _) => action();
        tips.SetToolTip(button, help);
    }

    private void Reload()
    {
        catalogues.Items.Clear();
        foreach (var catalogue in LocalStarCatalogs.Discover())
            catalogues.Items.Add($"{catalogue.Name} · {catalogue.Format} · {catalogue.Directory}");
        state.Text = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {catalogues.Items.Count} local catalogue(s).";
    }

    private void Register()
    {
        using var folders = new FolderBrowserDialog { Description = UiText.T("Choose the catalogue root (contains u4b or N0.00)") };
        if (folders.ShowDialog(this) != DialogResult.OK) return;
        // A folder counts as RADX if it has an N0.00 subfolder, and as UCAC4 if z001 is in it or
        // in u4b; RADX wins when both match.
        var radx = Directory.Exists(Path.Combine(folders.SelectedPath, "N0.00"));
        var ucac = File.Exists(Path.Combine(folders.SelectedPath, "u4b", "z001")) || File.Exists(Path.Combine(folders.SelectedPath, "z001"));
        if (!radx && !ucac)
        {
            UiMessage.Show(this, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] This folder is not a supported GRAPPA RADX or UCAC4 catalogue.\nchat=my_find_orbit", "OrbitWorkbench", icon: MessageBoxIcon.Information);
            return;
        }
        try
        {
            LocalStarCatalogs.Register(new(radx ? "Gaia DR2 / GRAPPA" : "UCAC4", radx ? "radx" : "ucac4", folders.SelectedPath));
            Reload();
        }
        catch (Exception error) { Failure(error); }
    }

    private void Failure(Exception error)
    {
        var failure = UserFailures.Record(error, "Star catalogue installation",
            "Existing catalogues and observations are retained. Incomplete data are not registered.");
        UiMessage.Show(this, failure.Detail, "OrbitWorkbench", icon: MessageBoxIcon.Error);
    }

    private async Task Download()
    {
        // A second click during an active transfer does nothing.
        if (cancellation is not null) return;
        using var folder = new FolderBrowserDialog { Description = UiText.T("Choose the destination for UCAC4 (at least 16 GB free)") };
        if (folder.ShowDialog(this) != DialogResult.OK) return;
        // Installs into a new subfolder; if that subfolder already exists the install is refused,
        // so earlier data is not overwritten.
        var target = Path.Combine(folder.SelectedPath, "OrbitWorkbench-UCAC4");
        if (Directory.Exists(target))
        {
            UiMessage.Show(this, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] Destination already exists. Use local catalogue or choose another parent folder.\nchat=my_find_orbit", "OrbitWorkbench", icon: MessageBoxIcon.Information);
            return;
        }
        cancellation = new();
        var token = cancellation.Token;
        // Leaves only the button tagged cancel enabled.
        foreach (Control control in buttons.Controls) control.Enabled = Equals(control.Tag, "cancel");
        try
        {
            using var work = state.Work("Downloading UCAC4…");
            var progress = new Progress<string>(text => state.Text = text);
            // Installation runs on a pool thread, and Progress posts its text through the context
            // captured here, so label updates reach the UI thread.
            await Task.Run(() => StarCatalogDownload.InstallUcac4(target, progress, token), token);
            // Registration happens only after the install completes without throwing.
            LocalStarCatalogs.Register(new("UCAC4", "ucac4", target));
            Reload();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // Reached only when this dialog's own token was cancelled; other cancellations go to
            // Failure.
            state.Text = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] Catalogue download cancelled; existing data retained.";
        }
        catch (Exception error) { Failure(error); }
        finally
        {
            // Clearing the token allows closing again, and every button is re-enabled whatever the
            // outcome.
            cancellation.Dispose(); cancellation = null;
            foreach (Control control in buttons.Controls) control.Enabled = true;
        }
    }

    protected override void Dispose(bool disposing)
    {
        // Only the tooltip component is disposed here; the base Form disposes its child controls.
        if (disposing) tips.Dispose();
        base.Dispose(disposing);
    }
}
