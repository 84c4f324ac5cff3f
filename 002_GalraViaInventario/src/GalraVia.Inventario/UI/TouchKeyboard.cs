using System.Runtime.InteropServices;

namespace GalraVia.Inventario.UI;

/// <summary>Cierra el teclado táctil de Windows (TabTip) si está abierto; si no lo encuentra, no hace nada.</summary>
public static class TouchKeyboard
{
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint FindWindow(string className, string? windowName);

    [DllImport("user32.dll")]
    private static extern bool PostMessage(nint window, uint message, nint wParam, nint lParam);

    public static void Dismiss()
    {
        var keyboard = FindWindow("IPTip_Main_Window", null);
        if (keyboard != 0) PostMessage(keyboard, 0x0112, 0xF060, 0);
    }
}
