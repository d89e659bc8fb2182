/*
 * Applies process-wide WinForms settings: visual styles, GDI text rendering, per-monitor-v2 DPI
 * awareness.
 */
using System.Windows.Forms;

internal static class ApplicationConfiguration {
	public static void Initialize() {
		Application.EnableVisualStyles();
		Application.SetCompatibleTextRenderingDefault(false);
		Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
	}
}
