/*
 * A dialog lets the user pick an observer latitude and longitude on an OpenStreetMap view. The
 * dialog wires its toolbar buttons to the map view's zoom, home and retry methods, and it
 * refreshes a coordinate label whenever the view raises its location-changed event. The view
 * tracks its center as a Web Mercator world pixel at the current zoom. Painting draws the cached
 * 256-pixel tiles that cover the control, starts background downloads for missing ones, then draws
 * a crosshair at the chosen location. A short left click sets the location, and a drag pans the
 * map.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Windows.Forms;

namespace FindOrbGui;

internal sealed class ObserverMapDialog : Form
{
    private readonly OsmMapView map;
    public double Latitude => map.Latitude;
    public double Longitude => map.Longitude;
    private readonly Label coordinates = new() { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };

    public ObserverMapDialog(double latitude, double longitude)
    {
        Text = "Choose observer location — OpenStreetMap";
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(900, 560);
        MinimumSize = new Size(660, 400);
        map = new OsmMapView(latitude, longitude) { Dock = DockStyle.Fill };
        map.ObserverLocationChanged += (_, _) => UpdateCoordinates();
        var tools = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 34 };
        AddButton("+", () => map.ChangeZoom(1));
        AddButton("−", () => map.ChangeZoom(-1));
        AddButton("Home", map.Home);
        AddButton("Retry", map.Retry);
        tools.Controls.Add(new Label { Text = "Wheel: zoom · drag: move · click: choose location", AutoSize = true, Margin = new Padding(12, 9, 0, 0) });

        var bottom = new Panel { Dock = DockStyle.Bottom, Height = 38 };
        var ok = new Button { Text = "Use location", DialogResult = DialogResult.OK, Width = 115, Dock = DockStyle.Right };
        bottom.Controls.Add(coordinates);
        bottom.Controls.Add(ok);
        Controls.Add(map); Controls.Add(tools); Controls.Add(bottom);
        AcceptButton = ok;
        UpdateCoordinates();

        void AddButton(string text, Action action)
        {
            var b = new Button { Text = text, Width = 60, Height = 27 };
            b.Click += (_, _) => action();
            tools.Controls.Add(b);
        }
    }
    /// <summary>
    /// Positive values get a plus sign and exact zero prints as "0". The invariant culture keeps
    /// the decimal point on any locale, so 51.5 shows as "+51.500000".
    /// </summary>
    private void UpdateCoordinates() => coordinates.Text = $"  Latitude {Latitude.ToString("+0.000000;-0.000000;0", CultureInfo.InvariantCulture)}°   " + $"Longitude {Longitude.ToString("+0.000000;-0.000000;0", CultureInfo.InvariantCulture)}°";
}

internal sealed class OsmMapView : Control
{
    private readonly Dictionary<string, Bitmap> tiles = [];
    private readonly HashSet<string> pending = [], failed = [];
    /// <summary>
    /// No more than four tile downloads run at once; any further Fetch calls wait for a free slot.
    /// </summary>
    private readonly SemaphoreSlim downloadSlots = new(4, 4);
    private int zoom = 3;
    /// <summary>
    /// The world pixel, at the current zoom, that sits at the middle of the control.
    /// </summary>
    private double centerX, centerY;
    public double Latitude { get; private set; }
    public double Longitude { get; private set; }
    public event EventHandler? ObserverLocationChanged;
    private Point? drag;
    private Point dragStart;
    private string warning = "";
    public OsmMapView(double latitude, double longitude)
    {
        DoubleBuffered = true;
        ResizeRedraw = true;
        SetStyle(ControlStyles.Selectable, true);
        Latitude = latitude;
        Longitude = longitude;
        // A start location other than 0,0 opens zoomed in to level 6; otherwise the world view at
        // level 3 is kept.
        if (latitude != 0 || longitude != 0) zoom = 6;
        Home();
        MouseEnter += (_, _) => Focus();
    }

    /// <summary>
    /// The world is 256·2^zoom pixels square. Latitude is clamped to ±85.05112878° so that the
    /// logarithm stays finite at the poles. For example, 0°,0° at zoom 3 gives (1024, 1024), the
    /// middle of a 2048-pixel world.
    /// </summary>
    public static (double X, double Y) WorldPixel(double latitude, double longitude, int zoom)
    {
        double size = 256.0 * (1 << zoom);
        double latitudeRadians = Math.Clamp(latitude, -85.05112878, 85.05112878) * Math.PI / 180;
        double mercator = Math.Log((1 + Math.Sin(latitudeRadians)) / (1 - Math.Sin(latitudeRadians))) / (4 * Math.PI);
        return ((longitude + 180) / 360 * size, (0.5 - mercator) * size);
    }

    /// <summary>
    /// This inverts WorldPixel, and it wraps longitude into [-180, 180). For example, x = 0 gives
    /// -180, and y = size/2 gives latitude 0.
    /// </summary>
    public static (double Latitude, double Longitude) Coordinates(double x, double y, int zoom)
    {
        double size = 256.0 * (1 << zoom);
        double latitude = Math.Atan(Math.Sinh(Math.PI * (1 - 2 * y / size))) * 180 / Math.PI;
        double longitude = ((((x / size) * 360) % 360) + 360) % 360 - 180;
        return (latitude, longitude);
    }

    public void Home() { (centerX, centerY) = WorldPixel(Latitude, Longitude, zoom); Invalidate(); }
    /// <summary>
    /// Emptying the failed set lets the next paint request those tiles again.
    /// </summary>
    public void Retry() { failed.Clear(); warning = ""; Invalidate(); }
    public void ChangeZoom(int delta) => ZoomAt(delta, new Point(Width / 2, Height / 2));
    /// <summary>
    /// The world point under the given screen point stays under it. Zooming from 3 to 4 gives a
    /// factor of 2, which doubles that point's world pixel, and the center is shifted to match. At
    /// a clamped limit (2 or 19) the factor is 1 and nothing moves.
    /// </summary>
    private void ZoomAt(int delta, Point point)
    {
        int newZoom = Math.Clamp(zoom + delta, 2, 19);
        double factor = Math.Pow(2, newZoom - zoom);
        centerX = (centerX + point.X - Width / 2.0) * factor - point.X + Width / 2.0;
        centerY = (centerY + point.Y - Height / 2.0) * factor - point.Y + Height / 2.0;
        zoom = newZoom;
        ClampCenter();
        Invalidate();
    }

    /// <summary>
    /// X wraps so that panning east or west goes round the world. Y is clamped so that the center
    /// cannot leave the top or bottom edge.
    /// </summary>
    private void ClampCenter()
    {
        double size = 256.0 * (1 << zoom);
        centerX = (centerX % size + size) % size;
        centerY = Math.Clamp(centerY, 0, size);
    }

    /// <summary>
    /// Using only the sign makes each wheel event change the zoom by exactly one level, whatever
    /// the size of the delta.
    /// </summary>
    protected override void OnMouseWheel(MouseEventArgs e) { base.OnMouseWheel(e); ZoomAt(Math.Sign(e.Delta), e.Location); }
    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button != MouseButtons.Left) return;
        // Capturing the mouse keeps move and up events coming after the pointer leaves the
        // control.
        drag = dragStart = e.Location; Capture = true; Cursor = Cursors.Hand;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (drag is not { } start) return;
        // The map moves opposite to the mouse. Storing the latest position makes each move apply
        // only its own increment.
        centerX -= e.X - start.X; centerY -= e.Y - start.Y; drag = e.Location; ClampCenter(); Invalidate();
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (drag is null) return;
        // A total movement under 5 pixels counts as a click. The screen point becomes a world
        // pixel and then coordinates, so a real drag never changes the location.
        if (Math.Abs(e.X - dragStart.X) + Math.Abs(e.Y - dragStart.Y) < 5)
        {
            (Latitude, Longitude) = Coordinates(centerX + e.X - Width / 2.0, centerY + e.Y - Height / 2.0, zoom);
            ObserverLocationChanged?.Invoke(this, EventArgs.Empty);
        }
        drag = null; Capture = false; Cursor = Cursors.Default; Invalidate();
    }

    /// <summary>
    /// Called from OnPaint without being awaited. The key is marked pending before the wait, so
    /// repeated paints do not queue the same tile twice. A failed key stays out of further requests
    /// until Retry is pressed.
    /// </summary>
    private async Task Fetch(string key, int x, int y, int z)
    {
        pending.Add(key);
        await downloadSlots.WaitAsync();
        try
        {
            if (IsDisposed) return;
            using var stream = new MemoryStream(await OnlineMapCache.GetAsync($"https://tile.openstreetmap.org/{z}/{x}/{y}.png", ".png", 2_000_000));
            using var image = Image.FromStream(stream);
            // The image is copied into a standalone Bitmap so that the stream and the decoded
            // image can be disposed.
            if (!IsDisposed) tiles[key] = new Bitmap(image);
        }
        catch (Exception ex)
        {
            failed.Add(key);
            var notice = UserFailures.Record(ex, "OpenStreetMap location map",
                "Loaded tiles and chosen coordinates are retained. Press Retry for unavailable tiles.", $"https://tile.openstreetmap.org/{z}/{x}/{y}.png", false);
            // OnPaint shows this text across the top of the map.
            warning = $"[{UserFailures.Local(notice.Last):yyyy-MM-dd HH:mm:ss}] {notice.Reason} Press Retry; loaded tiles/coordinates retained. See Messages.";
            AppLog.Error("OSM-MAP chat=my_find_orbit", ex);
        }
        finally
        {
            // Runs whatever the outcome, so the slot is freed and the key can be requested again
            // or shown.
            downloadSlots.Release();
            pending.Remove(key);
            if (!IsDisposed) Invalidate();
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        g.Clear(Color.FromArgb(233, 236, 229));
        // The world pixel at the control's top-left corner.
        double minX = centerX - Width / 2.0, minY = centerY - Height / 2.0;
        int tileCount = 1 << zoom;
        // These loops span every tile that overlaps the control. For example, with minX = -100 and
        // Width = 600, the columns run from -1 to 1.
        for (int ty = (int)Math.Floor(minY / 256); ty <= (int)Math.Floor((minY + Height - 1) / 256); ty++)
        for (int tx = (int)Math.Floor(minX / 256); tx <= (int)Math.Floor((minX + Width - 1) / 256); tx++)
        {
            // Rows above or below the world are skipped. Columns wrap, so with 8 tiles column -1
            // maps to 7.
            if (ty < 0 || ty >= tileCount) continue;
            int wrappedX = (tx % tileCount + tileCount) % tileCount;
            string key = $"{zoom}/{wrappedX}/{ty}";
            var rect = new Rectangle((int)Math.Round(tx * 256 - minX), (int)Math.Round(ty * 256 - minY), 256, 256);
            if (tiles.TryGetValue(key, out var bitmap)) g.DrawImageUnscaled(bitmap, rect.Location);
            else { g.DrawRectangle(Pens.LightGray, rect); if (!pending.Contains(key) && !failed.Contains(key)) Fetch(key, wrappedX, ty, zoom); }
        }
        var observer = WorldPixel(Latitude, Longitude, zoom);
        double world = 256.0 * tileCount;
        double dx = observer.X - centerX;
        // Moves the marker to the copy of the world nearest the center. With a world of 2048
        // pixels, dx = 1900 becomes -148.
        dx -= Math.Round(dx / world) * world;
        float x = (float)(Width / 2.0 + dx), y = (float)(Height / 2.0 + observer.Y - centerY);
        using var pen = new Pen(Color.Crimson, 3);
        g.DrawEllipse(pen, x - 7, y - 7, 14, 14); g.DrawLine(pen, x - 13, y, x + 13, y); g.DrawLine(pen, x, y - 13, x, y + 13);
        TextRenderer.DrawText(g, "© OpenStreetMap contributors", Font, new Rectangle(Width - 205, Height - 24, 200, 22), Color.Black, Color.White, TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
        if (warning.Length > 0)
            TextRenderer.DrawText(g, warning, Font, new Rectangle(8, 6, Width - 16, 25), Color.DarkRed, Color.White, TextFormatFlags.EndEllipsis);
    }

    protected override void Dispose(bool disposing)
    {
        // The cached tile bitmaps belong to this control and are disposed with it.
        if (disposing) foreach (var bitmap in tiles.Values) bitmap.Dispose();
        base.Dispose(disposing);
    }
}
