// Stand-in for shell-opening a file, folder or address (Process.Start with UseShellExecute): Mono
// 6.x on Linux never hands these to xdg-open and throws "Access denied" or "Cannot find the
// specified file" instead, so there xdg-open (Debian xdg-utils) is started directly; elsewhere the
// shell opens them as before.
using System.Diagnostics;

namespace FindOrbGui;

internal static class ShellOpen
{
    internal static Process? Start(ProcessStartInfo info) =>
        info.UseShellExecute && Type.GetType("Mono.Runtime") is not null && Environment.OSVersion.Platform == PlatformID.Unix
            ? Process.Start(new ProcessStartInfo("xdg-open", "\"" + info.FileName + "\"") { UseShellExecute = false })
            : Process.Start(info);
}
