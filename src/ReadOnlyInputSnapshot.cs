/*
 * Places a copy of an input file at target, keeping its creation and last-write times; for the two
 * named data files on Windows with matching path roots it first tries a hard link, falling back to
 * copying when that fails.
 */
using System.Runtime.InteropServices;

namespace FindOrbGui;

internal static class ReadOnlyInputSnapshot
{
    public static void Stage(string source, string target, bool replace = false)
    {
        var fileName = Path.GetFileName(source);
        var verifiedReadOnlyProvider = fileName is "bc405.dat"
            or "asteroid_ephemeris.txt";
        // Deleting first matters because CreateHardLink fails on an existing file; without
        // replace, an existing target makes File.Copy throw.
        if (replace && File.Exists(target)) File.Delete(target);
        if (verifiedReadOnlyProvider && OperatingSystem.IsWindows()
            && string.Equals(Path.GetPathRoot(source),
                Path.GetPathRoot(target), StringComparison.OrdinalIgnoreCase)
            && CreateHardLink(target, source, nint.Zero))
        {
            AppLog.Write("INPUT-SNAPSHOT", "Readonly provider hard link: " + fileName);
            return;
        }
        File.Copy(source, target, replace);
        var info = new FileInfo(source);
        File.SetCreationTimeUtc(target, info.CreationTimeUtc);
        File.SetLastWriteTimeUtc(target, info.LastWriteTimeUtc);
    }

    [DllImport("kernel32.dll", SetLastError = true,
        CharSet = CharSet.Unicode)]
    private static extern bool CreateHardLink(
        string target, string source, nint reserved);
}
