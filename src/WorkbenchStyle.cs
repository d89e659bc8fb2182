namespace FindOrbGui;

/// <summary>Colours shared by the views: white panels, WhiteSmoke bars, DimGray secondary text
/// and a light blue selection.</summary>
static class WorkbenchStyle
{
    internal static readonly Color Panel = Color.White;
    internal static readonly Color Text = SystemColors.ControlText;
    internal static readonly Color Control = Color.WhiteSmoke;
    internal static readonly Color MutedText = Color.DimGray;
    internal static readonly Color AccentBlue = Color.FromArgb(210, 226, 247);
}

static class ControlMetrics
{
    internal static readonly Padding Zero = new(0);
    internal const int InfoBarHeight = 28;
    internal static Button ActionButton() => new() { BackColor = WorkbenchStyle.Panel, ForeColor = WorkbenchStyle.Text, FlatStyle = FlatStyle.Flat, Margin = Zero, TextAlign = ContentAlignment.MiddleCenter };
    /// <summary>
    /// Converts pixels at 96 DPI to the control's display; at 144 DPI, 82 becomes 123.
    /// </summary>
    internal static int Dpi(int logical, Control c) => (int)Math.Round(logical * DisplayDpi.Of(c) / 96d);
    internal static Label Label(string text) => new() { Text = text, AutoSize = true, Anchor = AnchorStyles.Left };
    /// <summary>
    /// Adds the controls in order; an int after a control sets its right margin in logical pixels.
    /// </summary>
    internal static void Row(FlowLayoutPanel row, params object[] items)
    {
        for (int i = 0; i < items.Length; i++)
        {
            if (items[i] is not Control c) continue;
            if (i + 1 < items.Length && items[i + 1] is int gap) c.Margin = new(c.Margin.Left, c.Margin.Top, Dpi(gap, row), c.Margin.Bottom);
            row.Controls.Add(c);
        }
    }
}
