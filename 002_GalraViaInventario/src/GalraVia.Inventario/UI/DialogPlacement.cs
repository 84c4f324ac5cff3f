/*
 * Centers WPF dialogs on their owner's monitor and keeps them inside its working area. Wire
 * centers once on Loaded and again after size changes, while CenterNow caps MaxWidth and MaxHeight
 * from the monitor's pixel area converted to logical units, then moves the native window using its
 * measured pixel rect. Each window's first-seen limits live in a weak table, so later calls
 * compare against those rather than against caps that were already lowered.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace GalraVia.Inventario.UI;

/// <summary>Keeps WPF dialog sizing and native placement on one logical desktop.</summary>
public static class DialogPlacement
{
    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(nint window, out NativeRect rect);

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(
        nint window, nint after, int x, int y, int width, int height, uint flags);

    private static readonly ConditionalWeakTable<Window, Limits> limits = new();

    public static void Wire(Window window)
    {
        // SizeChanged can fire many times in one layout pass; this flag folds them into a single
        // recentering queued at Loaded priority, after layout settles.
        bool queued = false;
        window.Loaded += (_, _) => CenterNow(window);
        window.SizeChanged += (_, _) =>
        {
            if (!window.IsLoaded || queued)
                return;
            queued = true;
            window.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () =>
            {
                queued = false;
                if (window.IsVisible) CenterNow(window);
            });
        };
    }

    public static void CenterNow(Window window)
    {
        var handle = new WindowInteropHelper(window).Handle;
        // No native window exists yet, so there is nothing to measure or move.
        if (handle == IntPtr.Zero)
            return;

        var owner = window.Owner is null
            ? handle
            : new WindowInteropHelper(window.Owner).Handle;
        var area = System.Windows.Forms.Screen.FromHandle(owner).WorkingArea;
        var dpi = System.Windows.Media.VisualTreeHelper.GetDpi(window);
        var original = limits.GetValue(window, w => new Limits(w.MaxWidth, w.MaxHeight));

        // With a 1366 px wide area at 125% scaling the cap is 1366 / 1.25 − 20 = 1072.8 logical
        // units, but never below 300 and never above the window's original MaxWidth.
        window.MaxWidth = Math.Min(original.Width, Math.Max(300, area.Width / dpi.DpiScaleX - 20));
        window.MaxHeight = Math.Min(original.Height, Math.Max(200, area.Height / dpi.DpiScaleY - 20));
        window.UpdateLayout();
        if (!GetWindowRect(handle, out var rect))
            return;

        // Both sides are in pixels; a window larger than the area gets an offset of 0 and is
        // pinned to the area's top-left corner.
        int x = area.Left + Math.Max(0, (area.Width - (rect.Right - rect.Left)) / 2);
        int y = area.Top + Math.Max(0, (area.Height - (rect.Bottom - rect.Top)) / 2);
        SetWindowPos(handle, IntPtr.Zero, x, y, 0, 0, 0x0001 | 0x0004 | 0x0010);
    }

    private sealed record Limits(double Width, double Height);

    private struct NativeRect
    {
        public int Left, Top, Right, Bottom;
    }
}
