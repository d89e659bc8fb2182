/*
 * Turns sky positions into HEALPix NESTED indices and uses them to build a viewport image from 512
 * × 512 HiPS JPEG tiles. LoadSurveyAsync picks a target order from the pixel scale. For up to
 * three orders, coarse to fine, it maps each viewport point to a pixel at order + 9, groups the
 * points by tile (index >> 18), downloads the tiles four at a time and decodes each into an ARGB
 * buffer. It then copies one tile pixel per point into a display buffer that persists across
 * orders, and publishes a bitmap after every batch. Per-tile failures are counted and raised only
 * after the last order.
 */
namespace FindOrbGui;

/// <summary>A sky-image survey source; the Nested HiPS tile protocol is identical across them.</summary>
internal sealed record HipsDefinition(string Name, string Root, int MaximumOrder, string Credit,
    /// <summary>Lower declination bound (degrees), or null if the survey covers the whole sky.</summary>
    double? MinimumDec = null)
{
    /// <summary>
    /// Returning Name makes the record show as its survey name wherever it is formatted as text.
    /// </summary>
    public override string ToString() => Name;
}

/// <summary>Sky-image surveys served as 512px HiPS tiles.</summary>
internal static class HipsSurveys
{
    /// <summary>Available surveys; the first one is the default.</summary>
    internal static readonly HipsDefinition[] Available =
    {
        new("DSS2 Color", "https://alasky.cds.unistra.fr/DSS/DSSColor", 9, "DSS · STScI/NASA · CDS/Aladin"),
        new("DSS2 Red", "https://alasky.cds.unistra.fr/DSS/DSS2Merged", 9, "DSS2 Red · STScI/NASA · CDS/Aladin"),
        new("Pan-STARRS DR1 color", "https://alasky.cds.unistra.fr/Pan-STARRS/DR1/color-i-r-g", 11,
            "PS1 Science Consortium · MAST/STScI · CDS/Aladin", -30), // PS1 survey dec limit
    };
}

internal static class HipsSurvey
{
    internal const string Root = "https://alasky.cds.unistra.fr/DSS/DSSColor";

    /// <summary>Non-recursive HEALPix NESTED index of a sky position (degrees) at the given order.</summary>
    internal static ulong Nested(double ra, double dec, int order)
    {
        // Ns = 2^order is the pixel count along one side of a base face. Shifting an int limits
        // order to below 31, and interleave reads only the low `order` bits of x and y.
        int Ns = 1 << order;
        double z = Math.Sin(dec * Math.PI / 180d);
        double az = Math.Abs(z);
        // phi is RA folded into [0, 4) in units of 90°, so negative RA wraps: -30 becomes 330,
        // which gives phi ≈ 3.667.
        double phi = ((ra % 360d) + 360d) % 360d / 90d;
        int face;
        long x, y;
        ulong interleave(int xv, int yv)
        {
            ulong ix = 0;
            for (int b = 0; b < order; b++)
            {
                ix |= (ulong)((xv >> b) & 1) << (2 * b);
                ix |= (ulong)((yv >> b) & 1) << (2 * b + 1);
            }
            return ix;
        }
        // |sin dec| ≤ 2/3 selects the equatorial belt; anything beyond is a polar cap with its own
        // projection.
        if (az <= 2d / 3d)
        {
            double temp1 = Ns * (0.5 + phi), temp2 = Ns * z * 0.75;
            long jp = (long)Math.Floor(temp1 - temp2), jm = (long)Math.Floor(temp1 + temp2);
            long ifp = jp >> order, ifm = jm >> order;
            // The high bits of jp and jm pick the face. Equal values give an equatorial face 4–7,
            // jp < jm gives a northern face 0–3, and otherwise a southern face 8–11.
            face = ifp == ifm ? (int)(ifp | 4) : ifp < ifm ? (int)ifp : (int)(ifm + 8);
            // Subtraction binds tighter than &, so this is jm & (Ns - 1), the position within the
            // face. y is mirrored so it counts from the opposite edge.
            x = jm & Ns - 1; y = Ns - (jp & Ns - 1) - 1;
        }
        else
        {
            // ntt is the 90° quadrant, capped at 3, and tp is the fractional position inside it.
            int ntt = Math.Min(3, (int)phi); double tp = phi - ntt;
            double tmp = Ns * Math.Sqrt(3 * (1 - az));
            long jp = Math.Min(Ns - 1, (long)(tp * tmp)), jm = Math.Min(Ns - 1, (long)((1 - tp) * tmp));
            // Northern cap points land on faces 0–3 with mirrored coordinates. Southern ones land
            // on faces 8–11 unmirrored.
            if (z >= 0) { face = ntt; x = Ns - jm - 1; y = Ns - jp - 1; }
            else { face = ntt + 8; x = jp; y = jm; }
        }
        // The face occupies the bits above 2·order. At order 0 the index is just the face number.
        return ((ulong)face << 2 * order) | interleave((int)x, (int)y);
    }

    /// <summary>De-interleaves a nested HEALPix index into 512px tile coordinates.</summary>
    internal static (int X, int Y) ImagePixel(ulong nested)
    {
        int x = 0, y = 0;
        // Reads only the low 18 bits, the position inside a tile at order + 9. Even bits go to y
        // and odd bits to x, the reverse of how Nested interleaves them. For example, low bits
        // 0b10 give x = 1, y = 0.
        for (int b = 0; b < 9; b++)
        {
            y |= (int)((nested >> (2 * b)) & 1) << b;
            x |= (int)((nested >> ((2 * b) + 1)) & 1) << b;
        }
        return (x, y);
    }

    /// <summary>
    /// Redraws any JPEG pixel format into 32bpp ARGB so every tile buffer has 512·512·4 bytes with
    /// a 2048-byte stride. The size check throws, and the caller records that as a failed tile.
    /// </summary>
    private static byte[] Decode(byte[] bytes)
    {
        using var input = new MemoryStream(bytes);
        using var source = System.Drawing.Image.FromStream(input);
        if (source.Width != 512 || source.Height != 512) throw new InvalidDataException("HiPS tile is not 512 × 512.");
        using var normalized = new System.Drawing.Bitmap(512, 512, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using (var graphics = System.Drawing.Graphics.FromImage(normalized)) graphics.DrawImage(source, new System.Drawing.Rectangle(0, 0, 512, 512));
        var data = normalized.LockBits(new System.Drawing.Rectangle(0, 0, 512, 512),
            System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        var pixels = new byte[512 * 512 * 4];
        System.Runtime.InteropServices.Marshal.Copy(data.Scan0, pixels, 0, pixels.Length);
        normalized.UnlockBits(data);
        return pixels;
    }

    /// <summary>Fetches, assembles and publishes DSS2-Color tiles for the viewport's sky positions.</summary>
    internal static Task LoadAsync(int width, int height, double pixelDegrees, (double Ra, double Dec)[] sky,
        CancellationToken cancellation, Action<System.Drawing.Bitmap, string> publish)
        => LoadSurveyAsync(HipsSurveys.Available[0], width, height, pixelDegrees, sky, cancellation, publish);

    /// <summary>Fetches, assembles and publishes any survey's tiles — progressive across three
    /// refinements, capped by a wall clock so a slow range never hangs the viewport.</summary>
    internal static async Task LoadSurveyAsync(HipsDefinition definition, int width, int height, double pixelDegrees,
        (double Ra, double Dec)[] sky, CancellationToken cancellation, Action<System.Drawing.Bitmap, string> publish)
    {
        // Both the caller's token and a 45-second timer cancel the load. Cancellation is not
        // caught per tile, so it ends the whole load.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        deadline.CancelAfter(TimeSpan.FromSeconds(45));
        CancellationToken token = deadline.Token;
        // Worked example: pixelDegrees = 0.001 gives log2(114.5) ≈ 6.84, which rounds up to order
        // 7. The result is clamped between 3 and the survey's MaximumOrder.
        int target = Math.Clamp((int)Math.Ceiling(Math.Log2(0.1145162109375 / pixelDegrees)), 3, definition.MaximumOrder);
        long bytesRead = 0;
        // Holds one ARGB value per entry of sky, so sky must list width × height points in
        // row-major order to match the bitmap copy below.
        var display = new byte[width * height * 4]; // retained from the previous order: missing tiles keep the coarser pixels
        int failures = 0;
        Exception? firstFailure = null;
        // Runs at most three orders. Target 7 loads 5, 6 and 7, while target 3 loads only order 3.
        for (int order = Math.Max(3, target - 2); order <= target; order++)
        {
            int current = order;
            // Adding 9 orders addresses single pixels inside a 512-wide tile. Shifting right by 18
            // (two bits per order) then yields the tile index at order `current`.
            ulong[] mapping = await Task.Run(() => sky.Select(point => Nested(point.Ra, point.Dec, current + 9)).ToArray(), token);
            ulong[] required = mapping.Select(pixel => pixel >> 18).Distinct().ToArray();
            var tiles = new Dictionary<ulong, byte[]>();
            int completed = 0;
            foreach (ulong[] batch in required.Chunk(4))
            {
                token.ThrowIfCancellationRequested();
                var downloads = batch.Select(async tile =>
                {
                    try
                    {
                        // Tiles are grouped into directories of 10 000. For example, tile 123456
                        // is fetched from Dir120000.
                        byte[] content = await SkyProviderFallback.TileAsync($"{definition.Root}/Norder{current}/Dir{tile / 10000 * 10000}/Npix{tile}.jpg", token);
                        Interlocked.Add(ref bytesRead, content.Length);
                        return (tile, Decode(content));
                    }
                    catch (Exception exception) when (exception is not OperationCanceledException)
                    {
                        AppLog.Error("HIPS-TILE", exception);
                        // Only the first failure is kept as the reported cause; later ones just
                        // add to the count.
                        Interlocked.CompareExchange(ref firstFailure, exception, null);
                        Interlocked.Increment(ref failures);
                        return (tile, null);
                    }
                });
                foreach (var finished in await Task.WhenAll(downloads))
                {
                    completed++;
                    if (finished.Item2 is not null) tiles[finished.tile] = finished.Item2;
                }
                // Nothing loaded from this order's first batch: give up so the caller can fall back
                // to a catalogue chart.
                if (tiles.Count == 0 && completed == batch.Length)
                    throw new IOException("No sky image tiles could be loaded from either Aladin server. Switching to a catalogue chart.", firstFailure);
                // Rebuilds the whole bitmap after every batch. Points whose tile has not loaded
                // keep whatever the display buffer already holds from an earlier order or batch.
                var bitmap = await Task.Run(() =>
                {
                    for (int i = 0; i < mapping.Length; i++)
                        if (tiles.TryGetValue(mapping[i] >> 18, out var pixels))
                        {
                            var (x, y) = ImagePixel(mapping[i]);
                            // Byte offset of the tile pixel, e.g. x = 3, y = 2 gives (2·512 + 3)·4
                            // = 4108.
                            int source = (y * 512 + x) * 4, destination = i * 4;
                            Buffer.BlockCopy(pixels, source, display, destination, 4);
                        }
                    var result = new System.Drawing.Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                    var locked = result.LockBits(new System.Drawing.Rectangle(0, 0, width, height), System.Drawing.Imaging.ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                    System.Runtime.InteropServices.Marshal.Copy(display, 0, locked.Scan0, display.Length);
                    result.UnlockBits(locked);
                    return result;
                }, token);
                // Progress text reports the tiles done in this order and the bytes downloaded so
                // far, in MiB.
                publish(bitmap, $"Loading {definition.Name} / Aladin HiPS · order {current}/{target} · tiles {completed}/{required.Length} · {bytesRead / 1048576.0:0.00} MB");
            }
        }
        AppLog.Write("HIPS", $"Complete viewport: survey={definition.Name}; source={definition.Root}; {width}×{height}; order={target}; bytes={bytesRead}; failed_tiles={failures}; cached by provider tile URL");
        // Partial tile loss is raised only after every order has been published, so the caller
        // still has the assembled image.
        if (failures > 0) throw UserFailures.Context(firstFailure ?? new IOException($"{failures} HiPS tiles unavailable; retained the loaded view."), $"CDS / Aladin {definition.Name}", definition.Root);
    }
}
