/*
 * Lets the user pick a date through the astronomical date picker and returns it marked as UTC, or
 * the initial value unchanged when cancelled.
 */
using System;
using System.Windows.Forms;
namespace FindOrbGui;
internal static class UtcPickerDialog
{
    internal static bool Choose(IWin32Window? owner, DateTime initial, out DateTime utc)
    {
        bool accepted = AstronomicalDatePicker.Choose(owner,
            AstronomicalDate.FromDateTime(initial), true, out AstronomicalDate chosen);
        utc = accepted ? DateTime.SpecifyKind(chosen.ToDateTime(), DateTimeKind.Utc) : initial;
        return accepted;
    }
}
