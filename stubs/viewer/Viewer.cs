// Stand-in for the Windows programs OrbitWorkbench starts by name, which Linux lacks: Notepad
// (notepad.exe, "Open in editor" on text panes), Paint (mspaint.exe, "Open in editor" on graphic
// views) and the original Windows GUI program ("Original", see ../original). It only shows the
// file it is handed, text or image, read-only in a window, and prints its path on stdout.
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

static class Viewer
{
    [STAThread]
    static int Main(string[] args)
    {
        if (args.Length == 0 || !File.Exists(args[0])) { Console.Error.WriteLine("usage: Viewer FILE"); return 2; }
        string path = Path.GetFullPath(args[0]);
        Console.WriteLine("Showing " + path);
        Control view = Path.GetExtension(path).ToLowerInvariant() is ".png" or ".jpg" or ".jpeg" or ".bmp" or ".gif"
            ? new PictureBox { Image = Image.FromFile(path), SizeMode = PictureBoxSizeMode.Zoom }
            : new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Font = new Font(FontFamily.GenericMonospace, 9f), Text = File.ReadAllText(path) };
        view.Dock = DockStyle.Fill;
        var form = new Form { Text = Path.GetFileName(path) + " - " + FileVersionInfo.GetVersionInfo(Application.ExecutablePath).FileDescription, ClientSize = new Size(760, 520) };
        form.Controls.Add(view);
        Application.Run(form);
        return 0;
    }
}
