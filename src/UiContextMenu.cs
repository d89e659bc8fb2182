/*
 * Context menu whose items are re-translated through UiText each time it opens.
 */
namespace FindOrbGui;

internal sealed class UiContextMenu : ContextMenuStrip
{
    protected override void OnOpening(System.ComponentModel.CancelEventArgs e) { base.OnOpening(e); UiText.Apply(this); }
}
