/*
 * Translates a status from the native calculation into an exception carrying a user-facing
 * message. Cancellation and the two coverage-limit statuses get their own exception types, so
 * callers can tell them apart from ordinary failures. Every other status becomes an
 * InvalidOperationException whose message ends with the run directory, where the run's files can
 * be found.
 */
namespace FindOrbGui;

/// <summary>Maps every non-success native status to one appropriate .NET exception type.</summary>
static class CoreErrors
{
    /// <summary>
    /// Returns the exception instead of throwing it, so the caller decides where to throw. Any code
    /// not listed, including zero or a positive value, yields the unrecognized-status message.
    /// </summary>
    internal static Exception Create(int code, string run)
    {
        // Cancellation surfaces as OperationCanceledException so ordinary cancellation handling
        // applies, and it carries no run directory.
        if (code == -50) return new OperationCanceledException("Calculation cancelled.");
        // Coverage limits use PlanetaryCoverageException; their messages state that completed
        // curves are kept, and no run directory is appended.
        if (code == -63) return new PlanetaryCoverageException(
            "The requested interval is outside the selected JPL ephemeris coverage. Shorten it or install a suitable ephemeris file; completed curves are retained.");
        if (code == -65) return new PlanetaryCoverageException(
            "The interval reached the selected asteroid data coverage limit. BC-405 is not extrapolated. Shorten the interval or explicitly select the longer16-body model; completed curves are retained.");
        // Codes with a shared cause share one message, as -14 and -15 do; the discard arm covers
        // every code not listed.
        var text = code switch
        {
            -10 => "Invalid calculation arguments. Check the input and settings.",
            -11 => "Required runtime data are missing. Repair the installation.",
            -12 => "The observations file could not be read. Check its path and permissions.",
            -13 => "The JPL ephemeris file is missing. Use Install astronomy data.",
            -15 or -14 => "The calculation directory could not be opened. Check disk space and permissions.",
            -16 => "The station coordinate data could not be prepared. Update station data.",
            -31 => "The selected force model is unsupported. Select an implemented force model.",
            -32 => "The force-model fit failed. Check the model parameters and observation arc.",
            -33 => "The constrained fit failed. Check the constraints and observations.",
            -34 => "This initial-orbit method requires a gravitational model with six parameters.",
            -35 => "The first Herget step failed. Check the two starting distances.",
            -36 => "The Herget correction failed. Try different starting distances or Auto-Solve.",
            -37 => "Vaisala found no initial orbit. Check the assumed distance or use Auto-Solve.",
            -38 => "Gauss found no valid initial orbit. At least three included, distinct positions with sufficient curvature are required. Try Auto-Solve.",
            -39 => "The saved fitted orbit could not be restored. Use Full step to rebuild it; no automatic refit was performed.",
            -40 => "Statistical ranging found no acceptable orbit. Check the distance, eccentricity and inclination limits.",
            -41 => "The velocity-change epoch is missing. Enter an epoch within the observation arc.",
            -42 => "The velocity-change epoch is outside the observation arc. Correct the epoch.",
            -43 => "The Monte Carlo output file could not be created. Check disk space and write permissions.",
            -44 => "Monte Carlo could not allocate memory. Close unused applications or reduce the data set.",
            -45 => "All Monte Carlo trial fits failed. Obtain a usable nominal orbit first.",
            -46 => "Statistical ranging could not allocate memory. Close unused applications and retry.",
            -47 => "The requested calculation action is unknown. Check the settings or report this error.",
            -60 => "Element propagation did not complete. Check the interval, fitted covariance and current log; previous results are retained.",
            -61 => "The original Windows residual report could not be written. Check disk space and write permissions.",
            -62 => "The encounter interval could not be completed. Check the time range and current log; previous results are retained.",
            -64 => "The selected asteroid ephemeris is unavailable, invalid or outside its coverage. Check the asteroid model, install its data, or shorten the interval. No substitute force model was used.",
            -66 => "The selected JPL ephemeris exists but its header or coverage could not be read. Use Install astronomy data to verify or repair the file; the previous results are retained.",
            _ => "The native calculation failed with an unrecognized status. Use Report with the current log and session."
        };
        // Only this path appends the run directory. Example: Create(-36, "runs/7") yields an
        // InvalidOperationException whose message is the Herget correction text, a newline, then
        // Run directory: runs/7.
        return new InvalidOperationException(text + "\nRun directory: " + run);
    }
}
