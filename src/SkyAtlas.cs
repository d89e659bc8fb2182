/*
 * Holds three independent pieces: a modal storage-warning dialog, a lazily loaded offline star
 * atlas and a contrast/gamma filter for sky bitmaps. The dialog refuses to close until its confirm
 * button has been pressed three times or the abort button sets an Abort result. The atlas is read
 * from GeoJSON files in an "atlas" folder beside the executable the first time Current is read,
 * then cached for the process. If any atlas file fails, the whole atlas becomes empty after the
 * error is logged and recorded. The filter draws the source into a new ARGB bitmap and remaps its
 * colour bytes through a 256-entry table.
 */
namespace FindOrbGui;

using System.Runtime.InteropServices;
using System.Text.Json;

internal sealed record StorageRecoveryNotice(string Feature, string Original, string Reason, string Replacement);

/// <summary>Keeps the storage warning open until it is confirmed three times or the app is aborted.</summary>
internal sealed class StorageRecoveryDialog : Form
{
    internal int ConfirmationCount => confirmed;
    /// <summary>
    /// Only Confirm raises this count, and the FormClosing handler reads it to decide whether
    /// closing is allowed.
    /// </summary>
    private int confirmed;
    private readonly Button confirm = new() { AutoSize = true };
    private readonly System.Windows.Forms.Timer blink = new() { Interval = 500 };
    private readonly Label message = new()
    {
        Dock = DockStyle.Fill,
        AutoSize = false,
        Padding = new Padding(18),
        Font = new(SystemFonts.MessageBoxFont, FontStyle.Bold),
        ForeColor = Color.DarkRed
    };
    internal StorageRecoveryDialog(StorageRecoveryNotice notice)
    {
        // ControlBox = false removes the title-bar close button, so the two action buttons are the
        // intended way out.
        Text = "OrbitWorkbench · Storage warning"; Size = new(760, 400); MinimumSize = new(520, 320); TopMost = true; ControlBox = false; StartPosition = FormStartPosition.CenterParent;
        FlowLayoutPanel actions = new() { Dock = DockStyle.Bottom, AutoSize = true };
        Button abort = new() { Text = "Abort app", AutoSize = true };
        actions.Controls.AddRange([confirm, abort]);
        Controls.Add(message); Controls.Add(actions);
        // An empty Replacement selects the "saving is stopped" wording. The timestamp records when
        // the dialog was built, not when it is shown.
        message.Text =
$"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] OrbitWorkbench\n\nSession storage is unavailable.\nOriginal: {notice.Original}\nReason: {notice.Reason}\n\n" +
(notice.Replacement.Length > 0
    ? "Replacement: " + notice.Replacement + "\nThe session is being saved at this physical destination."
    : "No suitable physical replacement is available. Saving is stopped; calculations remain in memory.") +
"\n\nConfirm this warning three times, or abort the app.\nchat=example_channel";
        confirm.Text = "Confirm 1 of 3";
        confirm.Click += (_, _) => Confirm();
        abort.Click += (_, _) => { DialogResult = DialogResult.Abort; Close(); };
        UiToolTip tips = new();
        tips.SetToolTip(confirm, "Acknowledge each of the three storage-warning steps separately. Closing the window does not acknowledge them.");
        tips.SetToolTip(abort, "Close OrbitWorkbench through its normal shutdown and save safeguards.");
        blink.Tick += (_, _) => message.BackColor = message.BackColor == Color.MistyRose ? SystemColors.Control : Color.MistyRose;
        Shown += (_, _) => blink.Start();
        // Cancels every close attempt, including Alt+F4 and owner-driven closes, unless three
        // confirmations were counted or Abort was already set before Close.
        FormClosing += (_, e) => { if (confirmed < 3 && DialogResult != DialogResult.Abort) e.Cancel = true; };
        FormClosed += (_, _) => tips.Dispose();
        UiText.Apply(this);
    }
    internal void Confirm()
    {
        // For example, the first call makes the count 1 and relabels the button "2 of 3". The
        // third call sets OK and closes, which the closing guard then lets through.
        ++confirmed;
        if (confirmed >= 3) { DialogResult = DialogResult.OK; Close(); }
        else confirm.Text = $"{UiText.T("Confirm")} {confirmed + 1} {UiText.T("of")} 3";
    }
    protected override void Dispose(bool disposing)
    {
        // The timer is owned by this form, so it is released together with it.
        if (disposing) blink.Dispose();
        base.Dispose(disposing);
    }
}

/// <summary>RA/Dec in degrees.</summary>
internal readonly record struct AtlasCoord(double Ra, double Dec);
internal sealed record MilkyWayLayer(AtlasCoord[][][] Polygons);
internal sealed record SkyAtlasData(CatalogStar[] Stars, AtlasCoord[][] Constellations, AtlasCoord[][] MilkyWay, MilkyWayLayer[] Layers);
internal static class SkyAtlas
{
    /// <summary>
    /// Lazy runs Load at most once, on the first read of Current, and its default mode is
    /// thread-safe for concurrent first readers.
    /// </summary>
    private static readonly Lazy<SkyAtlasData> Data = new(Load);
    public static SkyAtlasData Current => Data.Value;
    private static SkyAtlasData Load()
    {
        try
        {
            string folder = Path.Combine(AppContext.BaseDirectory, "atlas");
            List<CatalogStar> stars = [];
            // Prefers the larger stars.8.json when it exists and otherwise falls back to
            // stars.6.json.
            string selected = File.Exists(Path.Combine(folder, "stars.8.json")) ? "stars.8.json" : "stars.6.json";
            using JsonDocument starsDocument = JsonDocument.Parse(File.ReadAllText(Path.Combine(folder, selected)));
            foreach (JsonElement f in starsDocument.RootElement.GetProperty("features").EnumerateArray())
            {
                JsonElement c = f.GetProperty("geometry").GetProperty("coordinates");
                double m = f.GetProperty("properties").GetProperty("mag").GetDouble();
                // GeoJSON coordinates are [longitude, latitude]: the first is normalized into RA
                // and the second is used as Dec unchanged.
                stars.Add(new(Normalize(c[0].GetDouble()), c[1].GetDouble(), m));
            }
            // mw.json is parsed twice: once flattened into separate rings and once with its
            // feature and polygon nesting kept.
            return new(stars.ToArray(),
                Paths(Path.Combine(folder, "constellations.lines.json"), false),
                Paths(Path.Combine(folder, "mw.json"), true),
                ReadLayers(Path.Combine(folder, "mw.json")));
        }
        catch (Exception ex)
        {
            // One exception in any file discards all atlas data, so callers get empty arrays
            // rather than a partial atlas.
            AppLog.Error("SKY-ATLAS", ex);
            UserFailures.Record(ex, "Offline star atlas", "Offline stars/constellations could not be loaded. Restore the atlas resources or repair the installation.", null, false);
            return new([], [], [], []);
        }
    }
    private static MilkyWayLayer[] ReadLayers(string path)
    {
        using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(path));
        // Reads each feature as polygons made of rings made of points, which matches MultiPolygon
        // geometry. Unlike Paths, it keeps rings of any length.
        return doc.RootElement.GetProperty("features").EnumerateArray().Select(feature =>
            new MilkyWayLayer(feature.GetProperty("geometry").GetProperty("coordinates").EnumerateArray()
                .Select(polygon => polygon.EnumerateArray().Select(ring => ring.EnumerateArray()
                    .Select(point => new AtlasCoord(Normalize(point[0].GetDouble()), point[1].GetDouble())).ToArray()).ToArray()).ToArray())).ToArray();
    }
    /// <summary>
    /// With polygons true, each part is a polygon whose rings are emitted separately. With false,
    /// each part is emitted as one line. Parts shorter than two points cannot be drawn as a segment
    /// and are dropped.
    /// </summary>
    private static AtlasCoord[][] Paths(string path, bool polygons)
    {
        List<AtlasCoord[]> list = [];
        using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(path));
        foreach (JsonElement f in doc.RootElement.GetProperty("features").EnumerateArray())
        {
            JsonElement g = f.GetProperty("geometry").GetProperty("coordinates");
            foreach (JsonElement part in g.EnumerateArray())
                foreach (JsonElement ring in polygons ? part.EnumerateArray().ToArray() : [part])
                {
                    AtlasCoord[] points = ring.EnumerateArray().Select(point => new AtlasCoord(Normalize(point[0].GetDouble()), point[1].GetDouble())).ToArray();
                    if (points.Length >= 2) list.Add(points);
                }
        }
        return list.ToArray();
    }
    /// <summary>
    /// Maps any RA into [0, 360). For example, -10 gives -10 % 360 = -10, then 350 % 360 = 350, and
    /// 370 gives 10.
    /// </summary>
    private static double Normalize(double ra) => ((ra % 360) + 360) % 360;
}
/// <summary>Applies display contrast and gamma to an opaque sky image without modifying the source file.</summary>
internal static class SkyImageAdjustments
{
    internal static Bitmap Apply(Bitmap source, double contrast, double gamma)
    {
        // Redrawing into 32bpp ARGB fixes the layout at four bytes per pixel for the byte loop
        // below.
        Bitmap result = new(source.Width, source.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using (System.Drawing.Graphics graphics = Graphics.FromImage(result)) graphics.DrawImage(source, new Rectangle(0, 0, source.Width, source.Height));
        byte[] map = new byte[256];
        for (int i = 0; i < map.Length; ++i)
            map[i] = (byte)Math.Clamp(Math.Round(255d * Math.Pow(Math.Clamp((i / 255d - 0.5d) * contrast + 0.5d, 0d, 1d), 1d / gamma)), 0d, 255d);
        Rectangle area = new(Point.Empty, result.Size);
        System.Drawing.Imaging.BitmapData data = result.LockBits(area, System.Drawing.Imaging.ImageLockMode.ReadWrite, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        try
        {
            byte[] pixels = new byte[data.Stride * data.Height];
            Marshal.Copy(data.Scan0, pixels, 0, pixels.Length);
            // In Format32bppArgb memory the bytes run B, G, R, A, so stepping by 4 remaps the
            // three colour bytes and leaves alpha untouched.
            for (int i = 0; i < pixels.Length; i += 4) { pixels[i] = map[pixels[i]]; pixels[i + 1] = map[pixels[i + 1]]; pixels[i + 2] = map[pixels[i + 2]]; }
            Marshal.Copy(pixels, 0, data.Scan0, pixels.Length);
        }
        finally { result.UnlockBits(data); }
        return result;
    }
}
