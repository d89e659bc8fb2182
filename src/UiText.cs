/*
 * Translates English interface text into the selected language from an embedded JSON catalog, and
 * keeps live WinForms controls, menu items, combo boxes and tooltips in step when the language
 * changes. T resolves a string by exact lookup, then by timestamp stripping, placeholder
 * templates, splitting into lines or sentences, and finally word-bounded phrase replacement
 * through a character trie. Apply binds each control or item to its English source text on first
 * sight, and every later write derives the display text from that source. SetLanguage walks the
 * tracked forms and tooltips and re-applies everything while IsApplying is set.
 */
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace FindOrbGui;

internal static class UiText
{
    /// <summary>
    /// The weak tables are keyed by object, so a binding disappears with its control and does not
    /// keep a closed form alive.
    /// </summary>
    private static readonly ConditionalWeakTable<Control, Binding> Controls = new();
    private static readonly ConditionalWeakTable<ToolStripItem, Binding> Items = new();
    /// <summary>
    /// Original combo item strings are captured once, so each language switch translates from
    /// English rather than from the previous translation.
    /// </summary>
    private static readonly ConditionalWeakTable<ComboBox, string[]> Combos = new();
    /// <summary>
    /// Bindings for text set through SetMessage; an empty key means something else has since
    /// replaced the text, and Apply then leaves it alone.
    /// </summary>
    private static readonly ConditionalWeakTable<Control, Binding> Messages = new();
    private static readonly List<WeakReference<UiToolTip>> Tips = [];
    private static readonly List<WeakReference<Form>> Forms = [];
    /// <summary>
    /// This is declared before Phrases and Templates because static initializers run in textual
    /// order and both of them read Catalog. Each value array holds one entry per non-English
    /// language, indexed by language minus one.
    /// </summary>
    private static readonly Dictionary<string, string[]> Catalog = Load();
    private static readonly PhraseNode Phrases = BuildPhrases();
    /// <summary>
    /// For example, the key "Loaded {0} rows" becomes ^Loaded\ (?&lt;p0&gt;.*?)\ rows$ with the
    /// prefix "Loaded ". Then "Loaded 12 rows" captures p0 = "12", which replaces {0} in the target
    /// string.
    /// </summary>
    private static readonly List<(Regex Match, string Prefix, string[] Target, string[] Keys)> Templates =
        Catalog.Where(pair => pair.Key.Contains("{0}")).Select(pair =>
        {
            var keys = Regex.Matches(pair.Key, "\\{\\d+\\}").Cast<Match>().Select(m => m.Value).Distinct().ToArray();
            string pattern = Regex.Escape(pair.Key);
            foreach (string key in keys) pattern = pattern.Replace(Regex.Escape(key), "(?<p" + key[1..^1] + ">.*?)");
            return (new Regex("^" + pattern + "$", RegexOptions.Singleline), pair.Key[..pair.Key.IndexOf('{')], pair.Value, keys);
        }).ToList();
    /// <summary>
    /// Zero passes every string through unchanged; any other value selects catalog column language
    /// - 1.
    /// </summary>
    private static int language;
    internal static bool IsApplying { get; private set; }
    /// <summary>
    /// Setting is true while this class writes Text itself, so the TextChanged handlers can tell
    /// their own writes from outside ones. RenderedTip keeps the last tooltip written, so a tooltip
    /// assigned from outside can be detected.
    /// </summary>
    private sealed class Binding { public bool Setting; public string Key = ""; public string TipKey = ""; public string RenderedTip = ""; }
    public static event Action? Changed;

    private static Dictionary<string, string[]> Load()
    {
        using Stream? stream = typeof(UiText).Assembly.GetManifestResourceStream("FindOrbGui.ui-translations.json");
        // A missing resource or null JSON gives an empty catalog, and T then returns its input
        // unchanged.
        return stream is null ? [] : JsonSerializer.Deserialize<Dictionary<string, string[]>>(stream) ?? [];
    }

    /// <summary>
    /// Trie node for one character of a phrase key; Values is set only where a whole key ends.
    /// </summary>
    private sealed class PhraseNode
    {
        public Dictionary<char, PhraseNode> Next { get; } = [];
        public string[]? Values;
    }

    private static PhraseNode BuildPhrases()
    {
        PhraseNode root = new();
        // Keys with placeholders go to Templates. Keys of two characters or fewer stay out of
        // phrase matching but still match through exact lookup in T.
        foreach (var pair in Catalog.Where(p => !p.Key.Contains('{') && p.Key.Length > 2))
        {
            PhraseNode node = root;
            foreach (char value in pair.Key)
            {
                if (!node.Next.TryGetValue(value, out PhraseNode? next)) node.Next[value] = next = new();
                node = next;
            }
            node.Values = pair.Value;
        }
        return root;
    }

    public static string T(string text)
    {
        // A null input returns an empty string, not null.
        if (string.IsNullOrEmpty(text) || language == 0) return text ?? "";
        if (Catalog.TryGetValue(text, out string[]? exact)) return exact[language - 1];
        // A leading log timestamp is kept verbatim and the rest is translated on its own, so
        // timestamped lines still hit exact keys.
        Match timestamp = Regex.Match(text, @"^\[\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}\] ");
        if (timestamp.Success) return timestamp.Value + T(text[timestamp.Length..]);
        foreach ((Regex match, string prefix, string[] target, string[] keys) in Templates)
        {
            // Checking the literal prefix first avoids running every template regex; the prefix is
            // empty when a key starts with a placeholder.
            if (prefix.Length > 0 && !text.StartsWith(prefix, StringComparison.Ordinal)) continue;
            Match parsed = match.Match(text);
            if (!parsed.Success) continue;
            string result = target[language - 1];
            foreach (string key in keys) result = result.Replace(key, parsed.Groups["p" + key[1..^1]].Value);
            return result;
        }
        // The capture group keeps the separators, so "Done. Saved." splits into "Done.", " ",
        // "Saved.", and each sentence is translated separately before being rejoined.
        string[] parts = Regex.Split(text, @"(\r?\n|(?<=\.) )");
        return parts.Length > 1 ? string.Concat(parts.Select(part => string.IsNullOrWhiteSpace(part) ? part : T(part))) : TranslateTerms(text);
    }

    private static string TranslateTerms(string text)
    {
        var protectedValues = new List<string>();
        // URLs and drive paths are swapped for private-use markers around an index, so phrase
        // replacement cannot alter them; they are restored after the scan.
        text = Regex.Replace(text, @"https?://[^\s<>]+|[A-Za-z]:\\[^\r\n]+",
            match => { protectedValues.Add(match.Value); return "\uE000" + (protectedValues.Count - 1) + "\uE001"; });
        static bool Word(char value) => char.IsLetterOrDigit(value) || value == '_';
        StringBuilder result = new(text.Length);
        for (int index = 0; index < text.Length;)
        {
            PhraseNode node = Phrases;
            string[]? phraseMatch = null;
            int phraseEnd = index;
            // A phrase may only start where the previous character is not a letter, digit or
            // underscore.
            if (index == 0 || !Word(text[index - 1]))
            for (int pos = index; pos < text.Length && node.Next.TryGetValue(text[pos], out node); pos++)
            {
                // Later matches overwrite earlier ones, so the longest phrase ending at a word
                // boundary wins. With keys "Save" and "Save as", the text "Save as file" matches
                // end 4 and then end 7, so "Save as" is used.
                if (node.Values is null || (pos + 1 < text.Length && Word(text[pos + 1]))) continue;
                phraseMatch = node.Values; phraseEnd = pos + 1;
            }
            if (phraseMatch is null) result.Append(text[index++]);
            else { result.Append(phraseMatch[language - 1]); index = phraseEnd; }
        }
        text = result.ToString();
        // Markers are replaced by index, reversing the substitution made above.
        for (int index = 0; index < protectedValues.Count; index++) text = text.Replace("\uE000" + index + "\uE001", protectedValues[index]);
        return text;
    }

    internal static string F(string text, params object[] values) => AstronomyDataStatus.Format(text, values);
    internal static bool IsVariant(string text, string key) =>
        text == key || Catalog.TryGetValue(key, out string[]? values) && values.Contains(text);
    internal static string English(Control control) => Controls.TryGetValue(control, out Binding? binding) ? binding.Key : control.Text;

    public static void SetLanguage(int index)
    {
        // Out-of-range indexes are clamped rather than rejected.
        language = Math.Clamp(index, UiLanguage.English, UiLanguage.Spanish);
        IsApplying = true;
        try
        {
            // Form entries that have been collected or disposed are pruned here.
            foreach (WeakReference<Form> item in Forms.ToArray())
                if (item.TryGetTarget(out Form? form) && !form.IsDisposed) Apply(form);
                else Forms.Remove(item);
            // This also covers open forms that were never passed to Apply.
            foreach (Form form in Application.OpenForms) Apply(form);
            // Tooltips that have been collected are pruned; the rest re-render from their stored
            // English text.
            foreach (WeakReference<UiToolTip> item in Tips.ToArray())
                if (item.TryGetTarget(out UiToolTip? tip)) tip.RefreshLanguage(); else Tips.Remove(item);
            Changed?.Invoke();
        }
        finally { IsApplying = false; }
    }

    public static void Apply(Control control)
    {
        // A message is re-applied only while its SetMessage key is still in force.
        if (Messages.TryGetValue(control, out Binding? message) && message.Key.Length > 0) Set(control, message);
        if (control is Form form && !Forms.Any(w => w.TryGetTarget(out Form? f) && f == form)) Forms.Add(new(form));
        // The binding key is taken from Text on the first visit, so Apply must first see a control
        // while it still shows English text. Afterwards any outside Text assignment becomes the
        // new key and is translated at once.
        if (control is (Label or ButtonBase or GroupBox or Form) and not ActivityStatus)
        {
            if (!Controls.TryGetValue(control, out Binding? binding))
            {
                binding = new() { Key = control.Text };
                Controls.Add(control, binding);
                control.TextChanged += (_, _) => { if (!binding.Setting) { binding.Key = control.Text; Set(control, binding); } };
                // Children added later are bound and translated as they arrive.
                control.ControlAdded += (_, e) => { if (e.Control is not null) Apply(e.Control); };
            }
            Set(control, binding);
        }
        if (control is ToolStrip toolStrip) foreach (ToolStripItem item in toolStrip.Items) ApplyItem(item);
        if (control.ContextMenuStrip is ToolStrip menu) foreach (ToolStripItem item in menu.Items) ApplyItem(item);
        // Only combos whose items are all strings are translated, and a combo listing "Deutsch" is
        // left untouched.
        if (control is ComboBox combo && combo.Items.Count > 0 &&
            combo.Items.Cast<object>().All(i => i is string) && !combo.Items.Contains("Deutsch"))
        {
            if (!Combos.TryGetValue(combo, out string[]? values))
            {
                values = combo.Items.Cast<string>().ToArray();
                Combos.Add(combo, values);
            }
            // Replacing an item can change the selection, so the previous index is restored.
            int selected = combo.SelectedIndex;
            for (int item = 0; item < values.Length && item < combo.Items.Count; item++) combo.Items[item] = T(values[item]);
            if (combo.SelectedIndex != selected) combo.SelectedIndex = selected;
        }
        foreach (Control child in control.Controls) Apply(child);
        if (control is Form) ControlHelp.Ensure(control);
        control.Invalidate();
    }

    private static void Set(Control control, Binding binding)
    {
        binding.Setting = true;
        try { control.Text = T(binding.Key); }
        finally { binding.Setting = false; }
    }

    /// <summary>
    /// Sets a translated message on a text box. When the text is later changed by anything other
    /// than this class, the key is cleared, so a language switch leaves that edit alone.
    /// </summary>
    public static void SetMessage(TextBoxBase control, string text)
    {
        if (!Messages.TryGetValue(control, out Binding? binding))
        {
            binding = new();
            Messages.Add(control, binding);
            control.TextChanged += (_, _) => { if (!binding.Setting) binding.Key = ""; };
        }
        binding.Key = text;
        Set(control, binding);
    }

    private static void ApplyItem(ToolStripItem item)
    {
        if (!Items.TryGetValue(item, out Binding? binding)) { binding = new() { Key = item.Text ?? "" }; Items.Add(item, binding);
            item.TextChanged += (_, _) => { if (!binding.Setting) { binding.Key = item.Text ?? ""; SetItem(item, binding); } };
        }
        SetItem(item, binding);
        if (item is ToolStripDropDownItem menu) foreach (ToolStripItem child in menu.DropDownItems) ApplyItem(child);
    }

    private static void SetItem(ToolStripItem item, Binding binding)
    {
        binding.Setting = true;
        try
        {
            item.Text = T(binding.Key);
            // A tooltip that differs from the one last rendered was set from outside and becomes
            // the new source key. Comparing against RenderedTip keeps repeated calls from
            // re-translating translated text.
            if (item.ToolTipText != binding.RenderedTip) binding.TipKey = item.ToolTipText ?? "";
            binding.RenderedTip = HoverText.Format(T(binding.TipKey));
            item.ToolTipText = binding.RenderedTip;
        }
        finally { binding.Setting = false; }
    }

    internal static void Register(UiToolTip tip) => Tips.Add(new(tip));

    public static DialogResult ShowDialog(Form dialog, IWin32Window? owner = null)
    {
        // Applying before ShowDialog translates the dialog and registers the form for later
        // language switches.
        Apply(dialog);
        return dialog.ShowDialog(owner);
    }

    public static DialogResult ShowDialog(CommonDialog dialog, IWin32Window? owner = null)
    {
        // Only the title and filter of file dialogs are translated; other common dialogs are shown
        // as they are.
        if (dialog is FileDialog file) { file.Title = T(file.Title); file.Filter = T(file.Filter); }
        return dialog.ShowDialog(owner);
    }
}
