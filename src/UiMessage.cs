/*
 * Message box wrappers that pass the text and caption through UiText.T first, so callers can hand
 * over English strings.
 */
namespace FindOrbGui;

internal static class UiMessage
{
    public static DialogResult Show(string text, string caption, MessageBoxButtons buttons = MessageBoxButtons.OK,
        MessageBoxIcon icon = MessageBoxIcon.None) => MessageBox.Show(UiText.T(text), UiText.T(caption), buttons, icon);
    /// <summary>
    /// The fixed caption is not translated, and Button2 (No) is the default, so pressing Enter does
    /// not confirm.
    /// </summary>
    public static DialogResult ConfirmDiscard(IWin32Window owner, string text) => MessageBox.Show(
        owner, UiText.T(text), "OrbitWorkbench", MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
        MessageBoxDefaultButton.Button2);

    public static DialogResult Show(IWin32Window owner, string text, string caption, MessageBoxButtons buttons = MessageBoxButtons.OK,
        MessageBoxIcon icon = MessageBoxIcon.None) => MessageBox.Show(owner, UiText.T(text), UiText.T(caption), buttons, icon);
}
