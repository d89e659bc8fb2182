/*
 * Fetches a Minor Planet Center starting orbit, checks it and caches it as a seed file, then finds
 * that file again for an observation input. TryDownloadAsync reads a size-capped reply and passes
 * the JSON to Parse, which accepts only one narrow format and layout. The file is named by Key
 * from the packed designation. ForInput rebuilds that name from the input's first observation-like
 * line, so both must yield the same trimmed text.
 */
using System;
using System.Windows.Forms;
using System.Net.Http;
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;

namespace FindOrbGui;
static class MpcStartingOrbit
{
    internal static string DirectoryPath => Path.Combine(AppPaths.Home, "cache", "mpc-starting-orbits");
    /// <summary>
    /// SHA-256 of the trimmed designation as 64 uppercase hex characters gives a fixed-length file
    /// name for any designation.
    /// </summary>
    static string Key(string designation) => Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(designation.Trim())));
    internal static MpcOrbitSeed Parse(JsonElement root)
    {
        // Takes the first object entry whose mpc_orb array holds exactly one orbit; First throws
        // InvalidOperationException if none qualifies.
        var orbit = root.EnumerateArray().First(item => item.ValueKind == JsonValueKind.Object && item.TryGetProperty("mpc_orb", out var orb) && orb.GetArrayLength() == 1).GetProperty("mpc_orb")[0];
        // The time system is read only for MJD epochs, and both TT and TDT are accepted.
        var epochData = orbit.GetProperty("epoch_data"); var timeform = epochData.GetProperty("timeform").GetString(); var timescale = timeform == "MJD" ? epochData.GetProperty("timesystem").GetString() : null;
        if (timeform != "MJD" || (timescale != "TDT" && timescale != "TT")) throw new InvalidDataException("MPC starting orbit has an unsupported epoch time scale or representation; independent orbit search will be used.");
        var version = orbit.GetProperty("software_data").GetProperty("mpcorb_version").GetString(); if (version != "0.7") throw new InvalidDataException("MPC starting orbit uses an unverified exchange-format version; independent orbit search will be used.");
        var system = orbit.GetProperty("system_data");
        // The obliquity must be within 1e-6 arcseconds of 84381.448. It is read as raw text, so a
        // JSON string or number both parse.
        if (system.GetProperty("refframe").GetString() != "ICRF" || system.GetProperty("refsys").GetString() != "Ecliptic" || !double.TryParse(system.GetProperty("EclipticObliquityArcseconds").ToString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var obliquityArcsec) || Math.Abs(obliquityArcsec - 84381.448) > 1e-6) throw new InvalidDataException("MPC starting orbit has unsupported reference axes; independent orbit search will be used.");
        // Exact order is needed because the state array is later used by index as position then
        // velocity.
        var cartesian = orbit.GetProperty("CAR"); var names = cartesian.GetProperty("coefficient_names"); if (!names.EnumerateArray().Select(item => item.GetString()).ToArray().SequenceEqual(["x", "y", "z", "vx", "vy", "vz"])) throw new InvalidDataException("MPC starting orbit has an unexpected Cartesian coefficient order; independent orbit search will be used.");
        // MJD becomes a Julian date, e.g. 60000.0 becomes 2460000.5.
        var state = cartesian.GetProperty("coefficient_values").EnumerateArray().Select(v => v.GetDouble()).ToArray(); var epoch = epochData.GetProperty("epoch").GetDouble() + 2400000.5;
        // Prefers the packed permanent number, falling back to the provisional one when blank.
        var idData = orbit.GetProperty("designation_data"); var packed = idData.GetProperty("packed_permid").GetString(); if (string.IsNullOrWhiteSpace(packed)) packed = idData.GetProperty("packed_primary_provisional_designation").GetString();
        // Requires six finite values, an epoch in AstronomicalDate's range, and a packed
        // designation of at most 12 characters with no whitespace or control characters. The
        // position vector must also be nonzero.
        var rSquared = state.Take(3).Sum(x => x * x); if (state.Length != 6 || state.Any(x => !double.IsFinite(x)) || !double.IsFinite(epoch) || epoch is < AstronomicalDate.MinimumJulian or > AstronomicalDate.MaximumJulian || string.IsNullOrWhiteSpace(packed) || packed.Length > 12 || packed.Any(c => char.IsWhiteSpace(c) || char.IsControl(c)) || rSquared <= 0) throw new InvalidDataException("MPC starting orbit has incomplete or invalid identity/state metadata; independent orbit search will be used.");
        return new(packed, epoch, state);
    }
    internal static async Task TryDownloadAsync(string designation, System.IProgress<string>? progress)
    {
        try
        {
            // With ResponseHeadersRead the client timeout ends at the headers, so the 12-second
            // token also bounds body reads.
            using var client = new HttpClient(new MpcStatusHandler()) { Timeout = TimeSpan.FromSeconds(12) };
            using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(12));
            using var request = new HttpRequestMessage(HttpMethod.Get, "https://data.minorplanetcenter.net/api/get-orb");
            request.Content = new StringContent(JsonSerializer.Serialize(new
            {
                data = designation
            }), System.Text.Encoding.UTF8, "application/json");
            using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, deadline.Token);
            UserFailures.EnsureSuccess(response, "MPC starting orbit", "https://data.minorplanetcenter.net/api/get-orb");
            // The declared length is checked first; the loop check still caps bodies with a
            // missing or wrong length.
            if (response.Content.Headers.ContentLength > 2000000) throw new InvalidDataException("MPC starting-orbit response is unexpectedly large.");
            using var stream = await response.Content.ReadAsStreamAsync(deadline.Token);
            using var memory = new MemoryStream();
            var buffer = new byte[16 * 1024]; int read;
            while ((read = await stream.ReadAsync(buffer, deadline.Token)) > 0)
            {
                memory.Write(buffer, 0, read);
                if (memory.Length > 2000000) throw new InvalidDataException("MPC starting-orbit response is unexpectedly large.");
            }
            using var document = JsonDocument.Parse(memory.ToArray());
            var seed = Parse(document.RootElement);
            Directory.CreateDirectory(DirectoryPath);
            var path = Path.Combine(DirectoryPath, Key(seed.PackedDesignation) + ".seed");
            // The seed is written to a unique temporary file, then moved over the target, so
            // readers see the old or complete new seed. Finally deletes any leftover temporary.
            var staged = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                // Four lines: header tag, packed designation, epoch, and the space-separated
                // state, all round-trip invariant text.
                await File.WriteAllLinesAsync(staged, ["OWMPCSEED001", seed.PackedDesignation, seed.EpochTt.ToString("R", System.Globalization.CultureInfo.InvariantCulture), string.Join(" ", seed.State.Select(x => x.ToString("R", System.Globalization.CultureInfo.InvariantCulture)))]);
                File.Move(staged, path, true);
            }
            finally { if (File.Exists(staged)) File.Delete(staged); }
            AppLog.Write("MPC-SEED", $"MPC_ORB0.7; ecliptic ICRF J2000; AU/AU-day; TT; initial guess only; designation={seed.PackedDesignation}");
        }
        catch (Exception error) when (error is HttpRequestException or OperationCanceledException or JsonException or IOException or UnauthorizedAccessException or InvalidOperationException or KeyNotFoundException or FormatException)
        {
            // Only the listed exception kinds are logged and reported as progress; any other
            // exception propagates to the caller.
            AppLog.Error("MPC-SEED-FALLBACK chat=my_find_orbit", error);
            progress?.Report("MPC starting orbit unavailable or unsupported; using independent orbit search.");
        }
    }
    internal static string? ForInput(string input)
    {
        foreach (var line in File.ReadLines(input))
        {
            // Only the first line at least 80 characters long with a digit at index 15 is used;
            // its first 12 characters are the designation.
            if (line.Length >= 80 && char.IsDigit(line[15]))
            {
                var designation = line[..12].Trim(); var path = Path.Combine(DirectoryPath, Key(designation) + ".seed");
                return File.Exists(path) ? path : null;
            }
        }
        return null;
    }
}
