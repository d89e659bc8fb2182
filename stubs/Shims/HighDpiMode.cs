// Stand-in for Application.SetHighDpiMode and HighDpiMode, which .NET Framework 4.8 lacks.
// On Windows it asks user32 for the awareness; elsewhere (Mono) it reports false.
#if NETFRAMEWORK
using System.Runtime.InteropServices;

namespace System.Windows.Forms;

internal enum HighDpiMode { DpiUnaware, SystemAware, PerMonitor, PerMonitorV2, DpiUnawareGdiScaled }

internal static class HighDpiModeShim
{
    extension(Application)
    {
        public static bool SetHighDpiMode(HighDpiMode mode)
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) return false;
            IntPtr context = mode switch
            {
                HighDpiMode.DpiUnaware => new IntPtr(-1),
                HighDpiMode.SystemAware => new IntPtr(-2),
                HighDpiMode.PerMonitor => new IntPtr(-3),
                HighDpiMode.PerMonitorV2 => new IntPtr(-4),
                _ => new IntPtr(-5),
            };
            try { return SetProcessDpiAwarenessContext(context); }
            catch (EntryPointNotFoundException) { return false; }
        }
    }

    [DllImport("user32")] static extern bool SetProcessDpiAwarenessContext(IntPtr context);
}
#endif
