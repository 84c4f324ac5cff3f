/*
 * Keeps the main window on the primary screen and manages at most one service window, built on
 * demand by the injected factory, then placed on a chosen screen and maximized. A second open
 * request brings the existing window forward instead of building another. Its Closed handler
 * clears the reference, so a later request builds a fresh one. Screens come from Windows Forms,
 * and windows are moved with SetWindowPos to the working area's top-left corner.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using Forms = System.Windows.Forms;

namespace GalraVia.Inventario.UI;

/// <summary>Coloca la ventana principal en la pantalla primaria y abre o cierra la ventana de Servicios en la primaria o en la exterior.</summary>
public sealed class WorkstationWindows
{
    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(nint window, nint after, int x, int y, int width, int height, uint flags);

    private readonly Func<Window>? createService;
    private Window? service;

    public WorkstationWindows(Func<Window>? createService = null) => this.createService = createService;

    public bool ServiceIsOpen => service is not null;

    public static bool HasExteriorScreen => Forms.Screen.AllScreens.Any(screen => !screen.Primary);

    public static void PlaceMainOnPrimary(Window window)
    {
        if (Forms.Screen.PrimaryScreen is { } primary && !Forms.Screen.FromHandle(new WindowInteropHelper(window).EnsureHandle()).Primary)
            Place(window, primary);
    }

    public Task OpenAsync(Window owner)
    {
        Open(Forms.Screen.FromHandle(new WindowInteropHelper(owner).EnsureHandle()));
        return Task.CompletedTask;
    }

    public Task<bool> OpenExteriorAsync(Window owner)
    {
        var exterior = Forms.Screen.AllScreens.FirstOrDefault(screen => !screen.Primary);
        if (exterior is null) return Task.FromResult(false);
        Open(exterior);
        return Task.FromResult(true);
    }

    public Task<bool> TryCloseAsync()
    {
        service?.Close();
        // A Closing handler on the window can cancel Close; service is cleared only if the window
        // really closed, so the result reports that, and it is true when nothing was open.
        return Task.FromResult(service is null);
    }

    private void Open(Forms.Screen screen)
    {
        if (service is not null)
        {
            service.Activate();
            return;
        }
        var window = createService?.Invoke()
            ?? throw new InvalidOperationException("La estación de Servicios no está disponible en este equipo.");
        window.WindowStartupLocation = WindowStartupLocation.Manual;
        Place(window, screen);
        window.Closed += (_, _) => { if (service == window) service = null; };
        service = window;
        window.Show();
        // Maximizing after Show makes the window fill the screen it was just moved to.
        window.WindowState = WindowState.Maximized;
    }

    private static void Place(Window window, Forms.Screen screen)
    {
        var maximized = window.WindowState == WindowState.Maximized;
        if (maximized) window.WindowState = WindowState.Normal;
        var area = screen.WorkingArea;
        // The flags are SWP_NOSIZE, SWP_NOZORDER and SWP_NOACTIVATE, so only the position changes;
        // a window that was maximized is restored first and maximized again afterwards.
        SetWindowPos(new WindowInteropHelper(window).EnsureHandle(), 0, area.Left, area.Top, 0, 0, 0x0001 | 0x0004 | 0x0010);
        if (maximized) window.WindowState = WindowState.Maximized;
    }
}
