/*
 * Apply reads the native handle behind a WPF window and passes DWM window attribute 20 with the
 * value 1 to DwmSetWindowAttribute, sizing that value as one int.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace GalraVia.Inventario.UI;

internal static class DesktopWindowAppearance
{
    public static void Apply(Window window)
    {
        var handle = new WindowInteropHelper(window).Handle;
        int enabled = 1;
        DwmSetWindowAttribute(handle, 20, ref enabled, sizeof(int));
    }

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint handle, int attribute, ref int value, int size);
}
