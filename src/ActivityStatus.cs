/*
 * Shows a status line that turns into a painted progress footer while any tracked operation is
 * open. Callers open an operation with Work or Run and dispose the returned scope; a shared
 * counter means that only the first open and the last close change the font, colour, blink timer
 * and elapsed clock. Each assignment to Text parses a "phase: done/total" prefix and an optional
 * "ETA …s" figure into progress fields, and OnPaint draws a bar, percentage, remaining time and
 * expected end from them. The 650 ms timer toggles the text colour and forces the repaints that
 * keep elapsed time and the moving segment current.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text.RegularExpressions;

namespace FindOrbGui;

// A reference-counted footer state: the first operation highlights the busy state and starts elapsed time, and the last operation restores both.
internal sealed class ActivityStatus : Label {
	private readonly System.Windows.Forms.Timer timer = new() { Interval = 650 };
	private readonly Stopwatch elapsed = new();
	private int operations;
	private Font idleFont;
	private Font busyFont;
	private Color idleColor;
	private bool lit;
	private string description = "";
	/// <summary>
	/// Holds the full translated description as a tooltip, since the painted line can be cut off
	/// with an ellipsis.
	/// </summary>
	private readonly UiToolTip phaseTips = new() { AutoPopDelay = 60000 };
	private string progressPhase = "";
	private long completed;
	private long total;
	/// <summary>
	/// Count and clock at the start of the current phase; together they give the observed rate used
	/// when the text carries no ETA.
	/// </summary>
	private long phaseFirst;
	private readonly Stopwatch phaseClock = new();
	private double? remaining;
	internal string Details {
		get => phaseTips.GetToolTip(this) ?? "";
		set => phaseTips.SetToolTip(this, HoverText.Format(value));
	}
	public override string Text {
		get => base.Text;
		[param: AllowNull]
		set {
			// Null becomes empty so the progress regexes and the translation never receive null.
			description = value ?? "";
			Details = UiText.T(description);
			ReadProgress();
			RenderText();
			Invalidate();
		}
	}

	private void RenderText() {
		base.Text = operations <= 0
			? UiText.T(description)
			: $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {UiText.T(description)} · {UiText.T("elapsed")} {elapsed.Elapsed.TotalSeconds:0}s";
	}
	public ActivityStatus() {
		// User painting lets OnPaint replace the plain label while an operation runs.
		SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
		// A static event; Dispose unsubscribes so the control is not kept reachable after
		// disposal.
		UiText.Changed += RenderText;
		timer.Tick += (_, _) => {
			lit = !lit;
			ForeColor = lit ? Color.Red : SystemColors.Window;
			RenderText();
			Invalidate();
		};
	}
	public IDisposable Run(string description, bool showProgress = true) => Work(description);
	public IDisposable Work(string description) {
		Text = description;
		// The post-increment makes only the 0→1 transition capture the idle look; nested
		// operations reuse the busy state.
		if (operations++ == 0) {
			idleFont = Font;
			idleColor = ForeColor;
			busyFont = new(Font, FontStyle.Bold);
			Font = busyFont;
			elapsed.Restart();
			lit = true;
			ForeColor = Color.Red;
			timer.Start();
			RenderText();
		}
		return new Scope(this);
	}
	private void End() {
		if (--operations != 0)
			return;
		// The counter still drops after disposal, but a disposed control's font and colour are
		// left alone.
		if (IsDisposed)
			return;
		timer.Stop();
		elapsed.Stop();
		RenderText();
		// The idle font is restored before the bold one is disposed, so the control never holds a
		// disposed font.
		Font = idleFont;
		ForeColor = idleColor;
		ResetProgress();
		Invalidate();
		busyFont?.Dispose();
		busyFont = null;
	}
	protected override void Dispose(bool disposing) {
		if (disposing) {
			UiText.Changed -= RenderText;
			timer.Dispose();
			phaseTips.Dispose();
			busyFont?.Dispose();
		}
		base.Dispose(disposing);
	}
	private sealed class Scope : IDisposable {
		private ActivityStatus? status;
		public Scope(ActivityStatus owner) => status = owner;
		public void Dispose() {
			status?.End();
			// Clearing the owner makes a second Dispose harmless and stops the counter from being
			// decremented twice.
			status = null;
		}
	}
	// Returns null when no bounded progress count is known.
	internal double? Percent => total <= 0 ? null : 100.0 * completed / total;
	private void ResetProgress() {
		completed = total = phaseFirst = 0;
		remaining = null;
		progressPhase = "";
		phaseClock.Reset();
	}
	private void ReadProgress() {
		// For "Fitting: 3/12 ETA 45s" the groups are "Fitting", 3 and 12; text without this prefix
		// clears all progress, so the bar falls back to the moving segment.
		var match = Regex.Match(description, @"^([^:\r\n]+):\s*(\d+)/(\d+)");
		if (!match.Success) {
			ResetProgress();
			return;
		}
		string phase = match.Groups[1].Value;
		long newCompleted = long.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
		long newTotal = long.Parse(match.Groups[3].Value, CultureInfo.InvariantCulture);
		// A new phase name, a changed total or a count that goes backwards restarts the rate
		// baseline.
		if (progressPhase != phase || total != newTotal || newCompleted < completed) {
			phaseClock.Restart();
			phaseFirst = newCompleted;
			remaining = null;
		}
		progressPhase = phase;
		total = newTotal;
		// A count above the total is stored as the total, e.g. 15/12 becomes 12/12.
		completed = Math.Clamp(newCompleted, 0, Math.Max(0, newTotal));
		var etaMatch = Regex.Match(description, @"ETA\s+([\d.]+)s");
		// An explicit ETA wins; otherwise the rate is extrapolated, e.g. baseline 2, now 6 of 12
		// after 20 s gives 20·6/4 = 30 s.
		if (etaMatch.Success && double.TryParse(etaMatch.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double eta) && double.IsFinite(eta))
			remaining = Math.Max(0, eta);
		else if (completed > phaseFirst)
			remaining = phaseClock.Elapsed.TotalSeconds * (total - completed) / (completed - phaseFirst);
		if (completed == total)
			remaining = 0;
	}
	// Right-hand summary: percentage, remaining time and expected end.
	private string Metrics() {
		string determining = UiText.T("being determined");
		string eta = determining, end = determining;
		if (remaining is double r && double.IsFinite(r) && r >= 0) {
			// 8 640 000 s is 100 days; longer estimates are shown as plain seconds to three
			// significant digits.
			eta = r < 8640000 ? TimeSpan.FromSeconds(r).ToString(@"d\:hh\:mm\:ss") : r.ToString("G3", CultureInfo.InvariantCulture) + "s";
			// Skips the end time when adding the estimate would pass DateTime.MaxValue and throw.
			if (r < (DateTime.MaxValue - DateTime.Now).TotalSeconds)
				end = DateTime.Now.AddSeconds(r).ToString("yyyy-MM-dd HH:mm:ss");
		}
		return (Percent is double p ? p.ToString("0.0", CultureInfo.InvariantCulture) + "%" : "%: " + determining)
			+ " · ETA " + eta + " · " + UiText.T("End") + " " + end;
	}

	protected override void OnPaint(PaintEventArgs e) {
		if (operations == 0) {
			base.OnPaint(e);
			return;
		}
		// One pixel less than the size keeps the outline inside the client area.
		var rect = new Rectangle(0, 0, Math.Max(1, Width - 1), Math.Max(1, Height - 1));
		e.Graphics.FillRectangle(SystemBrushes.Window, rect);
		using (var fill = new SolidBrush(Color.FromArgb(180, 216, 245))) {
			// The bar spans the inner width, e.g. Width 202 at 25 % fills 50 pixels.
			if (Percent is double bounded)
				e.Graphics.FillRectangle(fill, 1, 1, (int)Math.Round(Math.Max(0, Width - 2) * bounded / 100), Math.Max(1, Height - 2));
			else {
				// Unknown work receives a slowly moving active segment rather than a static 100 % bar.
				int segment = Math.Max(8, Width / 10);
				// The segment moves one pixel every 12 ms and wraps within the width left for it.
				int segmentLeft = (int)(elapsed.Elapsed.TotalMilliseconds / 12) % Math.Max(1, Width - segment);
				e.Graphics.FillRectangle(fill, segmentLeft, 1, segment, Math.Max(1, Height - 2));
			}
		}
		e.Graphics.DrawRectangle(SystemPens.ControlDark, rect);
		string details = Metrics();
		// The right-hand summary never takes more than 52 % of the width.
		int detailsWidth = Math.Min(Math.Max(0, (int)(Width * .52)), TextRenderer.MeasureText(details, Font).Width + 8);
		var detailsRect = new Rectangle(Math.Max(2, Width - detailsWidth - 2), 1, detailsWidth, Math.Max(1, Height - 2));
		// Drops a parenthesized percentage and everything after it, because the right-hand summary
		// already shows the percentage.
		string displayedDescription = Regex.Replace(description, @"\s*\([^)]*%\).*?$", "");
		TextRenderer.DrawText(e.Graphics, $"[{DateTime.Now:HH:mm:ss}] {UiText.T(displayedDescription)}", Font,
			new Rectangle(3, 1, Math.Max(0, detailsRect.Left - 6), Math.Max(1, Height - 2)),
			ForeColor, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
		TextRenderer.DrawText(e.Graphics, details, Font, detailsRect, SystemColors.ControlText,
			TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.Right | TextFormatFlags.EndEllipsis);
	}
}
