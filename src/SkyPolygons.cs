/*
 * Stores the star-density choice as a small JSON file and draws Milky Way outline polygons onto
 * the sky chart. The preference is either automatic, saved and loaded as a null limit, or a fixed
 * limit within a checked range. Drawing projects each ring onto the tangent plane at the chart
 * centre but keeps the divisor W. Each ring is clipped against the visible hemisphere and the four
 * window edges before the division, then converted to pixels and filled per polygon.
 */
using System.Drawing.Drawing2D;
using System.Linq;
using System.Text.Json;

namespace FindOrbGui;

internal readonly record struct SkyPoint(double Ra, double Dec, string Time);
internal readonly record struct CatalogStar(double Ra, double Dec, double Magnitude);

internal static class SkyPreferences
{
    private sealed record Preference(bool Automatic, double? Limit);
    /// <summary>
    /// The file goes in the test directory when one is set, otherwise under the home data folder.
    /// </summary>
    private static string PathName => Path.Combine(DesktopSessionStore.TestDirectory ?? Path.Combine(AppPaths.Home, "data"), "sky-density.json");
    internal static bool TryLoad(out double? limit)
    {
        limit = null;
        try
        {
            if (!File.Exists(PathName)) return false;
            var preference = JsonSerializer.Deserialize<Preference>(File.ReadAllText(PathName)) ?? throw new InvalidDataException("The saved star-density setting is invalid.");
            // A fixed limit must be finite and within −2 to 21; anything else is recorded as a
            // failure and leaves limit null.
            if (!preference.Automatic && (preference.Limit is not { } saved || !double.IsFinite(saved) || saved < -2 || saved > 21)) throw new InvalidDataException("The saved star-density setting is invalid.");
            limit = preference.Automatic ? null : preference.Limit;
            return true;
        }
        catch (Exception exception)
        {
            UserFailures.Record(exception, "Loading star density", "Automatic star density is used. Choose More stars or Fewer stars to save a new preference.");
            return false;
        }
    }
    internal static void Save(double? limit)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(PathName)!);
            // Writing a ".new" file and then moving it over the old one means an interrupted write
            // leaves the previous preference intact. Save(null) stores Automatic = true.
            File.WriteAllText(PathName + ".new", JsonSerializer.Serialize(new Preference(limit is null, limit)));
            File.Move(PathName + ".new", PathName, true);
        }
        catch (Exception exception)
        {
            UserFailures.Record(exception, "Saving star density", "The current star display remains available; the preference could not be saved. Correct disk space/permissions and choose the density again.");
        }
    }
}

internal static class SkyPolygons
{
    private readonly record struct Vector(double X, double Y, double W);
    /// <summary>
    /// ra and dec give the projection centre in degrees, east and north give the view centre on the
    /// tangent plane, and scale is pixels per tangent-plane unit, which sets the visible window
    /// bounds below.
    /// </summary>
    public static void Draw(Graphics graphics, MilkyWayLayer[] layers, RectangleF plot, double ra, double dec, double east, double north, double scale)
    {
        double ra0 = ra * Math.PI / 180, dec0 = dec * Math.PI / 180;
        var xMin = east - plot.Width / (2 * scale); var xMax = east + plot.Width / (2 * scale);
        var yMin = north - plot.Height / (2 * scale); var yMax = north + plot.Height / (2 * scale);
        // Returns homogeneous tangent-plane coordinates: X/W and Y/W are the projected position,
        // and W is the cosine of the angular distance from the centre. For the centre itself (a =
        // 0, b = dec0) this gives (0, 0, 1).
        Vector Project(AtlasCoord coord)
        {
            var a = coord.Ra * Math.PI / 180 - ra0;
            var b = coord.Dec * Math.PI / 180;
            var x = Math.Cos(b) * Math.Sin(a);
            var y = Math.Cos(dec0) * Math.Sin(b) - Math.Sin(dec0) * Math.Cos(b) * Math.Cos(a);
            var d = Math.Sin(dec0) * Math.Sin(b) + Math.Cos(dec0) * Math.Cos(b) * Math.Cos(a);
            return new(x, y, d);
        }
        // Each function is zero on one boundary and non-negative inside it. The W test runs first,
        // keeping only points less than 90° from the centre. Once W is positive, multiplying the
        // window bounds by W keeps the inequalities linear without dividing.
        Func<Vector, double>[] clips =
        {
            v => v.W - 1e-12,
            v => v.X - xMin * v.W,
            v => xMax * v.W - v.X,
            v => v.Y - yMin * v.W,
            v => yMax * v.W - v.Y
        };
        for (int layerIndex = 0; layerIndex < layers.Length; layerIndex++)
        {
            // Alpha rises by 5 per layer (14, 19, 24, …), so later layers paint more densely.
            using var brush = new SolidBrush(Color.FromArgb(14 + layerIndex * 5, 155, 176, 198));
            foreach (var polygon in layers[layerIndex].Polygons)
            {
                // Alternate (even-odd) fill makes the inner outlines of a polygon cut holes in the
                // outer ones.
                using var path = new GraphicsPath(FillMode.Alternate);
                foreach (var outline in polygon)
                {
                    var ring = outline.Select(Project).ToList();
                    foreach (var clip in clips)
                    {
                        // A ring with fewer than three vertices has no area, so further clipping
                        // is skipped.
                        if (ring.Count < 3) break;
                        var clipped = new List<Vector>();
                        // Starting from the last vertex makes the closing edge of the ring get
                        // tested too.
                        var prior = ring[^1];
                        var priorValue = clip(prior);
                        foreach (var vertex in ring)
                        {
                            var value = clip(vertex);
                            if (priorValue >= 0 != value >= 0)
                            {
                                // This is the point where the clip value reaches zero along the
                                // edge. For example, priorValue 2 and value −1 give 2/3. The signs
                                // differ, so the denominator is never zero.
                                var fraction = priorValue / (priorValue - value);
                                clipped.Add(new(
                                    prior.X + fraction * (vertex.X - prior.X),
                                    prior.Y + fraction * (vertex.Y - prior.Y),
                                    prior.W + fraction * (vertex.W - prior.W)));
                            }
                            // An inside vertex is added after any entry point, which keeps the
                            // ring order.
                            if (value >= 0) clipped.Add(vertex);
                            (prior, priorValue) = (vertex, value);
                        }
                        ring = clipped;
                    }
                    if (ring.Count < 3) continue;
                    // Dividing by W gives plane coordinates; both axes are subtracted, so east is
                    // drawn to the left and north upward.
                    var points = ring.Select(v => new PointF(
                        plot.Left + plot.Width / 2 - (float)((v.X / v.W - east) * scale),
                        plot.Top + plot.Height / 2 - (float)((v.Y / v.W - north) * scale))).ToArray();
                    path.AddPolygon(points);
                }
                // A polygon clipped entirely away adds no points and is not filled.
                if (path.PointCount > 0) graphics.FillPath(brush, path);
            }
        }
    }
}
