using System.Diagnostics;
using System.Drawing.Imaging;

namespace FindOrbGui;

/// <summary>
/// Problem report: a screenshot of the owner taken before the dialog opens, the current session log
/// and an optional session archive, collected in the reports folder. The mail draft is opened in the
/// default mail program; mailto cannot carry attachments, so the folder holding them is opened too
/// and the user attaches and sends them there.
/// </summary>
internal sealed class ReportDialog : Form
{
    private static string Folder => Path.Combine(AppPaths.Home, "logs", "reports");
    private readonly TextBox recipient = new() { Text = "reports@mail.example" };
    private readonly TextBox comment = new() { Multiline = true, AcceptsReturn = true, ScrollBars = ScrollBars.Vertical };
    private readonly ListBox attachments = new() { HorizontalScrollbar = true };
    private readonly Button draft = new() { Text = "Open mail draft", AutoSize = true };
    private readonly Button close = new() { Text = "Close", AutoSize = true };
    private readonly Label message = new() { AutoSize = false, ForeColor = Color.DarkRed };
    private readonly string stamp;
    private readonly string? screenshot;
    private readonly string? sessionArchive;
    private readonly int dpi;

    private ReportDialog(string stamp, string? screenshot, string? sessionArchive, string failure)
    {
        this.stamp = stamp;
        this.screenshot = screenshot;
        this.sessionArchive = sessionArchive;
        dpi = DisplayDpi.Of(this);
        Text = "Report a problem";
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = MaximizeBox = false;
        ClientSize = new(Scaled(560), Scaled(430));
        MinimumSize = new(Scaled(440), Scaled(360));
        // Captions sit directly above their fields, so ControlHelp attaches each caption's help.
        var recipientLabel = new Label { Text = "Recipient", AutoSize = true, Location = new(Scaled(12), Scaled(10)) };
        recipient.SetBounds(Scaled(12), Scaled(28), Scaled(536), Scaled(23));
        var commentLabel = new Label { Text = "Comment / steps to reproduce", AutoSize = true, Location = new(Scaled(12), Scaled(60)) };
        comment.SetBounds(Scaled(12), Scaled(78), Scaled(536), Scaled(150));
        var attachmentsLabel = new Label { Text = "Attachments", AutoSize = true, Location = new(Scaled(12), Scaled(236)) };
        attachments.SetBounds(Scaled(12), Scaled(254), Scaled(536), Scaled(80));
        message.SetBounds(Scaled(12), Scaled(338), Scaled(536), Scaled(40));
        message.Text = failure;
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft };
        buttons.Controls.AddRange([close, draft]);
        recipient.Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top;
        comment.Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top | AnchorStyles.Bottom;
        attachments.Anchor = message.Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom;
        attachmentsLabel.Anchor = AnchorStyles.Left | AnchorStyles.Bottom;
        Controls.AddRange([recipientLabel, recipient, commentLabel, comment, attachmentsLabel, attachments, message, buttons]);
        foreach (var file in Attachments()) attachments.Items.Add(file);
        CancelButton = close;
        close.Click += (_, _) => Close();
        draft.Click += (_, _) => OpenDraft();
    }

    private int Scaled(int logical) => (int)Math.Round(logical * dpi / 96d);

    internal static void OpenWithSession(IWin32Window owner, string? sessionArchive)
    {
        string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss-fff");
        string? screenshot = null, failure = "";
        // The screenshot is taken before the dialog covers the window.
        try
        {
            if (owner is Control { IsDisposed: false, Width: > 0, Height: > 0 } control)
            {
                Directory.CreateDirectory(Folder);
                string path = Path.Combine(Folder, "screenshot-" + stamp + ".png");
                // Only the part on the screen is taken: a maximised window's frame reaches past the
                // screen's edges, and X refuses to read outside them.
                var area = Rectangle.Intersect(control.Bounds, Screen.FromControl(control).Bounds);
                using var bitmap = new Bitmap(area.Width, area.Height);
                using (var graphics = Graphics.FromImage(bitmap)) graphics.CopyFromScreen(area.Location, Point.Empty, area.Size);
                bitmap.Save(path, ImageFormat.Png);
                screenshot = path;
            }
        }
        catch (Exception error)
        {
            AppLog.Error("REPORT-SCREENSHOT", error);
            failure = UserFailures.Record(error, "Problem report screenshot", "The report can still be prepared without a screenshot.").Inline;
        }
        AppLog.Write("REPORT", "Opened; screenshot=" + (screenshot ?? "none") + "; session=" + (sessionArchive ?? "none"));
        using var dialog = new ReportDialog(stamp, screenshot, sessionArchive, failure);
        UiText.ShowDialog(dialog, owner);
    }

    /// <summary>Existing attachment files: the current session log (a copy in the reports folder
    /// once the draft is prepared), the screenshot and the session archive.</summary>
    private IEnumerable<string> Attachments()
    {
        string logCopy = Path.Combine(Folder, "log-" + stamp + ".log");
        string? log = File.Exists(logCopy) ? logCopy : AppLog.Path;
        return new[] { log, screenshot, sessionArchive }.Where(file => !string.IsNullOrEmpty(file) && File.Exists(file)).Select(file => file!);
    }

    private void OpenDraft()
    {
        try
        {
            // The log keeps growing in logs/gui, so a copy taken now joins the other attachments in
            // the reports folder.
            Directory.CreateDirectory(Folder);
            if (AppLog.Path.Length > 0 && File.Exists(AppLog.Path))
                File.Copy(AppLog.Path, Path.Combine(Folder, "log-" + stamp + ".log"), true);
            var files = Attachments().ToArray();
            attachments.Items.Clear();
            foreach (var file in files) attachments.Items.Add(file);
            string body = comment.Text.Replace("\r\n", "\n").Replace("\n", "\r\n") + "\r\n\r\n" +
                UiText.T("Please attach these files from the opened folder:") + "\r\n" +
                string.Join("\r\n", files.Select(Path.GetFileName)) + "\r\n\r\n" +
                "OrbitWorkbench " + (typeof(ReportDialog).Assembly.GetName().Version?.ToString() ?? "unknown") + " · " + Environment.OSVersion;
            string mail = "mailto:" + Uri.EscapeDataString(recipient.Text.Trim()) +
                "?subject=" + Uri.EscapeDataString("OrbitWorkbench problem report " + stamp) +
                "&body=" + Uri.EscapeDataString(body);
            ShellOpen.Start(new ProcessStartInfo(mail) { UseShellExecute = true });
            ShellOpen.Start(new ProcessStartInfo(Folder) { UseShellExecute = true });
            AppLog.Write("REPORT", "Mail draft to " + recipient.Text.Trim() + "; attachments=" + string.Join(" | ", files));
            message.Text = "";
        }
        catch (Exception error)
        {
            AppLog.Error("REPORT", error);
            var notice = UserFailures.Record(error, "Problem report", "The comment and the attachments in the reports folder are retained.");
            message.Text = notice.Inline;
            UiMessage.Show(this, notice.Detail, "OrbitWorkbench", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
}
