// Stand-in for Control.DeviceDpi and Form.DpiChanged, which Mono's Windows Forms lacks: a method
// that merely mentions DeviceDpi fails as a whole under Mono. On .NET the real members are used
// from methods Mono never compiles; under Mono the screen's GDI+ resolution is used and DPI changes
// are not reported.
using System.Runtime.CompilerServices;

namespace FindOrbGui;

internal static class DisplayDpi
{
    static readonly bool Mono = Type.GetType("Mono.Runtime") is not null;

    internal static int Of(Control control)
    {
        if (!Mono) return Device(control);
        // The screen's graphics, not the control's: CreateGraphics would make the control's window
        // before it has a parent, and Mono then keeps it outside the form, never shown.
        using var graphics = Graphics.FromHwnd(IntPtr.Zero);
        return (int)Math.Round(graphics.DpiX);
    }

    internal static void WhenChanged(Form form, Action changed)
    {
        if (!Mono) Subscribe(form, changed);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    static int Device(Control control) => control.DeviceDpi;

    [MethodImpl(MethodImplOptions.NoInlining)]
    static void Subscribe(Form form, Action changed) => form.DpiChanged += (_, _) => changed();
}
