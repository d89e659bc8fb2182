/*
 * Walks a control tree and gives each interactive control that lacks help a tooltip, drawn from a
 * fixed description table, the nearest caption label, the container's help or a type-based
 * fallback. Each root control keeps one tooltip object, which is disposed with that root. Sibling
 * labels showing the matched caption get the same text, so a field and its label explain the same
 * thing. Calling Ensure again after controls are added fills in only those still without help.
 */
using System.Runtime.CompilerServices;

namespace FindOrbGui;

/// <summary>One shared help system. Interactive controls get direct tooltips, taken from a known
/// description, their caption's input help, their container's help or a control-specific text.
/// Labels that carry the same caption receive the same tooltip.</summary>
static class ControlHelp
{
    /// <summary>
    /// Maps each root control to its single tooltip; the weak table keeps no root alive, so a
    /// collected window drops its entry.
    /// </summary>
    static readonly ConditionalWeakTable<Control, UiToolTip> Owners = new();
    /// <summary>
    /// Keys are compared ordinally and case-sensitively, so the zoom-out key matches only the minus
    /// sign character, not a hyphen.
    /// </summary>
    static readonly Dictionary<string, string> Descriptions = new(StringComparer.Ordinal)
    {
        ["Close"] = "Close this window. During a data download this button first requests cancellation; already installed files are retained.",
        ["Cancel"] = "Cancel this operation or close the dialog without applying its pending selection. Existing observations and results are retained.",
        ["Copy"] = "Copy the displayed text or selected rows to the Windows clipboard for use in an editor or another application.",
        ["Save"] = "Choose a destination file and save the current displayed results.",
        ["Now"] = "Set the date and clock to the current instant. The selected time zone determines the displayed clock; calculations use UTC.",
        ["Use UTC"] = "Accept the selected calendar date and clock time as UTC and request the corresponding orbital positions.",
        ["Use location"] = "Apply the map marker's latitude and longitude as the observer location. PVGIS will supply the terrain elevation.",
        ["Home"] = "Recenter the map on the chosen observer location without changing its coordinates.",
        ["Retry"] = "Retry the unavailable map tiles. Previously loaded tiles and the selected observer coordinates are retained.",
        ["+"] = "Zoom in around the centre of this map. The chosen location and ephemeris coordinates remain unchanged.",
        ["−"] = "Zoom out around the centre of this map. The chosen location and ephemeris coordinates remain unchanged.",
        ["Refresh NEOCP / PCCP"] = "Download the complete current NEOCP and PCCP object lists. Existing lists remain available if the retrieval fails. Choose a row to load that object's observations.",
        ["All selected stations"] = "Show notes for the union of observatory codes present in all currently combined objects. Turn off to show only the selected observation's station.",
        ["Retry saving session"] = "Retry writing the complete current session after a previous storage failure. The current in-memory observations and calculations are retained.",
        ["Save named"] = "Save all current objects, observations, exclusions, calculation results and view settings as a named session. Astronomy provider files are not duplicated.",
        ["Load"] = "Restore the selected named session, including its observations, exclusions and verified calculation results.",
        ["Backup"] = "Create a separate backup of the selected named session. The original session remains available.",
        ["Delete"] = "Remove the selected named session from the session list. Its backup remains available; the currently open workspace is retained.",
        ["Export…"] = "Save the selected session, or the current workspace, as an .owb-session archive for another user. The archive includes observations and cached results; provider files remain separate.",
        ["Import…"] = "Open an .owb-session archive and verify its observations and cached results before restoring the workspace.",
        ["Open mail draft"] = "Prepare a message in the default mail program with your comment, current log, screenshot and session archive when available. Review and send it yourself in that program.",
        ["Ephemeris interval"] = "Use the complete current ephemeris time interval as the encounter-search interval, then calculate the minimum distances.",
        ["Optimal width / Reset"] = "Fit each visible table column to its complete header and data. Click again to restore exactly the widths used before this optimization.",
        ["Columns…"] = "Choose which encounter columns to show. Hidden columns remain available and can be restored from this menu.",
        ["Stop selected job"] = "Request cancellation of the selected background calculation only. Completed results and other independent downloads are retained.",
        ["Recipient"] = "Recipient address for the problem report, initially reports@mail.example. The message is prepared in your mail program for review before sending.",
        ["Comment / steps to reproduce"] = "Describe what you did, what you expected and what happened. This text is attached to the prepared problem report.",
        ["Start UTC"] = "Start of the encounter search in UTC. The minimum is searched over the entire start-to-end interval for every listed body.",
        ["End UTC"] = "End of the encounter search in UTC; it must be later than the start. Extend this interval if a minimum occurs at its boundary.",
        ["▴"] = "Collapse this section to give the remaining views more space. Its observations, settings and calculated results are retained. Click the remaining section bar to expand it again.",
        ["▾"] = "Expand this section and restore its controls or results. The neighbouring sections adjust to the available window space.",
        ["All astronomy data installed"] = "All selected astronomy data packages have been verified and are already installed. No download is necessary. Close returns to the workspace."
    };
    /// <summary>
    /// Uses the indexer, so an unknown key throws KeyNotFoundException instead of returning null
    /// like the lookups in Ensure.
    /// </summary>
    internal static string Describe(string key) => Descriptions[key];
    /// <summary>
    /// ButtonBase also covers check boxes and radio buttons; labels are excluded and get tooltips
    /// only by sharing a field's caption.
    /// </summary>
    internal static bool IsInteractive(Control c) =>
        c is ButtonBase or TextBoxBase or ComboBox or NumericUpDown or DateTimePicker
            or AstronomicalDatePicker or MonthCalendar or TrackBar or ListBox;
    internal static void Ensure(Control root)
    {
        // A disposed root has already raised Disposed, so a tooltip created now would never be
        // released through that event.
        if (root.IsDisposed) return;
        // The factory runs only on the first call for a root; later calls reuse the same tooltip
        // instead of stacking new ones.
        var tip = Owners.GetValue(
            root,
            owner =>
            {
                // AutoPopDelay is in milliseconds, so long descriptions stay visible for thirty
                // seconds.
                var created = new UiToolTip { AutoPopDelay = 30000 };
                owner.Disposed += (_, _) => created.Dispose();
                return created;
            });
        void Walk(Control c)
        {
            // Controls for which HasHelp reports help keep it; non-interactive containers get no
            // tooltip, but their children are still visited below.
            if (IsInteractive(c) && !UiToolTip.HasHelp(c))
            {
                var english = UiText.English(c);
                var label = FindCaption(c);
                // Lookup order: the control's own English text, its caption, input help for that
                // caption, the container's help, then a type-based fallback; the first non-null
                // result wins.
                var text = Descriptions.GetValueOrDefault(english)
                           ?? Descriptions.GetValueOrDefault(label);
                if (text is null && label.Length > 0)
                {
                    var input = MainForm.InputHelp(label);
                    // An InputHelp result equal to the caption itself is taken to mean no help
                    // exists for it.
                    if (input != label) text = input;
                }
                if (text is null && c.Parent is { } container && UiToolTip.HasHelp(container))
                    text = UiToolTip.SourceHelp(container);
                text ??= Special(c, root, label);
                // If every source returns null the control stays without a tooltip, and a later
                // Ensure call tries again.
                if (text is not null)
                {
                    tip.SetToolTip(c, text);
                    // Example: a label reading Start UTC left of a picker gives both the picker
                    // and that label the Start UTC description; labels already carrying help keep
                    // theirs.
                    if (label.Length > 0 && c.Parent is not null)
                        foreach (var related in c.Parent.Controls.OfType<Label>()
                                     .Where(x => UiText.English(x) == label && !UiToolTip.HasHelp(x)))
                            tip.SetToolTip(related, text);
                }
            }
            // Recursion covers the whole subtree, including children of controls that just
            // received a tooltip.
            foreach (Control child in c.Controls) Walk(child);
        }
        Walk(root);
    }
    /// <summary>
    /// Returns null when no rule matches. Order matters where rules overlap: the session-window
    /// text box rule precedes the generic read-only rule, so a read-only name box there still gets
    /// session text.
    /// </summary>
    static string? Special(Control c, Control root, string label)
    {
        if (c is MonthCalendar)
            return "Choose the UTC calendar day. Set hours, minutes and seconds in the clock below, then use Use UTC to accept the instant.";
        if (c is ObservationList)
            return "Current observations and residuals. Ctrl+A selects every observation; Ctrl and Shift select a block. Toggle changes inclusion without recalculating; Full step applies it to a new fit. Ctrl+V imports OBS80 or ADES observations. Right-click offers selected-observation and station actions.";
        if (c is DateTimePicker)
            return "Choose the date and clock time using the calendar or arrow controls. The adjacent time-zone label states whether this is UTC or local time.";
        // ListBox text depends on the root window, so the same control type is described
        // differently in the object selector and the session dialog.
        if (c is ListBox && root is ObjectSelectionWindow)
            return "Choose an object to display its observations and calculations. Ctrl and Shift select multiple file objects as one combined orbit. Right-click switches between the file selection and current NEOCP/PCCP lists.";
        if (c is ListBox && UiText.English(root) == "Named sessions")
            return "Select a saved session to load, back up, export or delete. The name field below can name a new saved workspace.";
        if (c is TextBoxBase && UiText.English(root) == "Named sessions")
            return "Name for the saved session or exported archive. Use a distinct descriptive name to keep several independent workspaces.";
        if (c is TextBoxBase { ReadOnly: true })
            return "Read-only results or diagnostic details. Select text and use Ctrl+C or the context menu to copy it; the original data remain unchanged.";
        // Tests the displayed Text, not the English text, so the em dash must appear in the shown
        // caption.
        if (c is CheckBox && c.Text.Contains('—'))
            return "Select this astronomy data package for direct download, verification and installation in the application's data folder. Installed valid files are reused. Downloads can take several minutes.";
        if (c is Button && UiText.English(c).StartsWith("Download and install", StringComparison.Ordinal))
            return "Download the selected missing astronomy files from their providers, verify them, extract archives and install them in the correct folder. Existing verified files are retained. Cancel stops the current download.";
        return null;
    }

    /// <summary>
    /// Returns the English text of the nearest qualifying sibling label, or an empty string, which
    /// callers treat as no caption.
    /// </summary>
    static string FindCaption(Control c)
    {
        // A control without a parent has no siblings to search.
        if (c.Parent is null) return "";
        // Prefer a label immediately left of a field, then one directly above it.
        var caption = c.Parent.Controls.OfType<Label>()
            .Where(l => !string.IsNullOrWhiteSpace(l.Text) && l.Right <= c.Left + 8 && Math.Abs(l.Top - c.Top) < 14)
            .OrderBy(l => Math.Abs(l.Top - c.Top) * 100 + Math.Abs(l.Right - c.Left))
            .FirstOrDefault();
        // The left-side search scores row offset times 100 plus gap, so a label 2 pixels higher
        // and 4 to the left scores 204 and beats a level one 300 away. This fallback takes the
        // closest label ending at most 4 pixels below the field top and less than 34 above it,
        // overlapping it horizontally.
        caption ??= c.Parent.Controls.OfType<Label>()
            .Where(l => l.Bottom <= c.Top + 4 && c.Top - l.Bottom < 34 && l.Left <= c.Right && l.Right >= c.Left)
            .OrderBy(l => c.Top - l.Bottom)
            .FirstOrDefault();
        // English text is returned so it compares with the description table's English keys.
        return caption is null ? "" : UiText.English(caption);
    }
}
