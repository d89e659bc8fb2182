using System.Drawing;
using System.Net;
using System.Net.Sockets;
using FindOrbGui;
using Xunit;

namespace Tests;

/// <summary>The program's own online clients against the service stand-in that Runner starts on 127.0.0.1.</summary>
public class ServiceTests
{
    [Fact]
    public async Task Station_refresh_installs_the_served_tables()
    {
        // force: true runs the refresh whether or not one is due.
        await StationDataManager.RefreshIfDueAsync(force: true);
        foreach (var name in new[] { "ObsCodes.htm", "ObsCodesF.html", "rovers.txt", "details.txt", "scopes.txt", "progcode.txt", "refresh.json" })
            Assert.True(File.Exists(Path.Combine(DataProvenance.DirectoryPath, "stations", name)), name);
        // Station 568's description is read back from the tables just installed.
        Assert.Contains("Maunakea", StationDataManager.ReadDescriptions()["568"]);
        Assert.True(StandIn.Saw("/www.minorplanetcenter.net/iau/lists/ObsCodes.html -> 200"));
    }

    [Fact]
    public async Task Astronomy_data_installs_verified_and_a_corrupted_download_is_refused()
    {
        var items = AstronomyDataInstaller.Items;
        // Only item 4 is requested by file name, and the call returns 1 for the single install.
        Assert.Equal(1, await AstronomyDataInstaller.InstallMissingAsync(new Progress<AstronomyInstallProgress>(), default, [items[4].FileName]));
        Assert.True(AstronomyDataInstaller.IsInstalled(items[4]));
        // Same size, one byte changed on the server: the pinned hash refuses it.
        string served = Path.Combine(StandIn.Data, "ssd.jpl.nasa.gov/ftp/eph/planets/Linux/de441", items[3].FileName);
        // Flipping the lowest bit of the last byte keeps the file size, so only the hash can
        // detect the change.
        var bytes = File.ReadAllBytes(served); bytes[^1] ^= 1; File.WriteAllBytes(served, bytes);
        var error = await Assert.ThrowsAsync<InvalidDataException>(() => AstronomyDataInstaller.InstallMissingAsync(new Progress<AstronomyInstallProgress>(), default, [items[3].FileName]));
        Assert.Equal("JPL DE441 received data failed the pinned SHA-256 check. The existing data remain installed.", error.Message);
        // After the refusal, no file exists at the target.
        Assert.False(File.Exists(AstronomyDataInstaller.Target(items[3])));
    }

    [Fact]
    public async Task Sky_tiles_Gaia_stars_PVGIS_terrain_and_map_tiles_come_from_the_stand_in()
    {
        // Sixteen points on a 4-by-4 grid 0.01 degrees apart, starting at RA 150 and Dec 20; for
        // example i = 5 gives RA 150.01 and Dec 20.01.
        var sky = Enumerable.Range(0, 16).Select(i => (Ra: 150 + i % 4 * 0.01, Dec: 20 + i / 4 * 0.01)).ToArray();
        Bitmap? image = null;
        await HipsSurvey.LoadSurveyAsync(HipsSurveys.Available[0], 4, 4, 0.01, sky, default, (bitmap, _) => image = bitmap);
        // Every pixel of the 4-by-4 result must be opaque, so every sky point received image data.
        Assert.All(Enumerable.Range(0, 16), i => Assert.Equal(255, image!.GetPixel(i % 4, i / 4).A));
        Assert.True(StandIn.Saw("/alasky.cds.unistra.fr/DSS/DSSColor/Norder4/"));

        var stars = await GaiaRegionCache.GetAsync(150, 20, 2, 16, default);
        Assert.True(stars.Length > 10);
        // Every returned star must be brighter than magnitude 16 and lie within a distance of 4 of
        // the centre.
        Assert.All(stars, star => Assert.True(star.Magnitude < 16 && GaiaRegionCache.Distance(150, 20, star.Ra, star.Dec) < 4));
        Assert.True(StandIn.Saw("/gaia.ari.uni-heidelberg.de/tap/sync"));

        var horizon = await TerrainHorizon.GetAsync(19.8, -155.5, default);
        // The horizon comes back as 48 samples.
        Assert.Equal(48, horizon.Length);
        double D = Math.PI / 180;
        Assert.Equal(Math.Round(150 + 1800 * Math.Pow(Math.Sin(19.8 * 2.3 * D) * Math.Cos(-155.5 * 1.7 * D), 2)), await TerrainHorizon.GetElevationAsync(19.8, -155.5, default));

        using var tile = Image.FromStream(new MemoryStream(await OnlineMapCache.GetAsync("https://tile.openstreetmap.org/6/4/27.png", ".png", 2_000_000)));
        // A map tile is 256 by 256 pixels.
        Assert.Equal(new Size(256, 256), tile.Size);
        Assert.True(StandIn.Saw("/tile.openstreetmap.org/6/4/27.png -> 200"));
    }

    [Fact]
    public async Task Without_a_server_the_sky_image_falls_back_with_the_program_message()
    {
        // Port 0 makes the system pick a free port; the listener is stopped again so that nothing
        // listens there.
        var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start(); int port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
        var error = await Assert.ThrowsAsync<IOException>(() => SkyProviderFallback.TileAsync($"http://127.0.0.1:{port}/DSS/DSSColor/Norder3/Dir0/Npix1.jpg", default));
        Assert.Equal("The Aladin image servers are unavailable. A catalogue chart will be used instead.", error.Message);
        // The inner exception is classified as a connection failure of the online map download.
        var notice = UserFailures.Describe(error.InnerException!, "CDS / Aladin", "A catalogue chart is used.");
        Assert.Equal(("connection", "Online map download"), (notice.Kind, notice.Feature));
    }
}
