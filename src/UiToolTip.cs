/*
 * ToolTip that keeps each control's English help text and shows its translation, re-rendering
 * every stored text when the language changes. The constructor registers the instance with UiText,
 * which calls RefreshLanguage from SetLanguage. A static weak table holds the latest source text
 * per control across all instances for HasHelp and SourceHelp.
 */
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

namespace FindOrbGui;

internal sealed class UiToolTip : ToolTip
{
    private readonly Dictionary<Control, string?> texts = [];
    private sealed class BindingText { internal string Text = ""; }
    private static readonly ConditionalWeakTable<Control, BindingText> Registered = new();
    public UiToolTip() { UiText.Register(this); ShowAlways = true; }
    public new void SetToolTip(Control control, string? text)
    {
        // Unchanged text is skipped, so repeated calls neither re-render nor reset the date
        // picker's help.
        if (texts.TryGetValue(control, out string? previous) && previous == text) return;
        texts[control] = text;
        Registered.GetOrCreateValue(control).Text = text ?? "";
        base.SetToolTip(control, Translate(text));
        if (control is AstronomicalDatePicker picker) picker.SetFieldHelp(text ?? "");
    }

    internal static bool HasHelp(Control control) =>
        Registered.TryGetValue(control, out BindingText? text) && !string.IsNullOrWhiteSpace(text.Text);

    internal static string SourceHelp(Control control) =>
        Registered.TryGetValue(control, out BindingText? text) ? text.Text : "";

    public new void Show(string text, IWin32Window control, Point point) => base.Show(Translate(text), control, point);
    public new void Show(string text, IWin32Window control, int x, int y, int duration) => base.Show(Translate(text), control, x, y, duration);

    private static string Translate(string? text)
    {
        string translated = UiText.T(text!);
        // If the translation of a perturber sentence still contains the English body name, only
        // that name is swapped for its own translation. HoverText.Format then formats the result.
        Match body = Regex.Match(text ?? "", @"^Include (Mercury|Venus|Earth|Mars|Jupiter|Saturn|Uranus|Neptune|Pluto|Moon|Asteroids) as a gravitational perturber");
        return HoverText.Format(body.Success ? translated.Replace(body.Groups[1].Value, UiText.T(body.Groups[1].Value)) : translated);
    }
    /// <summary>
    /// Controls that have been disposed are skipped, but their entries are kept.
    /// </summary>
    internal void RefreshLanguage()
    {
        foreach (KeyValuePair<Control, string?> pair in texts)
            if (!pair.Key.IsDisposed) base.SetToolTip(pair.Key, Translate(pair.Value));
    }
}
