/*
 * Sizes this window from its owner's monitor before it is shown: the owner's working area is
 * converted from pixels to logical units, then DialogPlacement centers the window and caps its
 * size.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace GalraVia.Inventario.UI;

public partial class DevolucionWindow : Window
{
    public DevolucionWindow(Window owner)
    {
        InitializeComponent();
        Owner = owner;
        var area = System.Windows.Forms.Screen.FromHandle(new System.Windows.Interop.WindowInteropHelper(owner).Handle).WorkingArea;
        var dpi = System.Windows.Media.VisualTreeHelper.GetDpi(owner);
        var width = area.Width / dpi.DpiScaleX;
        var height = area.Height / dpi.DpiScaleY;
        // A 1920×1040 px working area at 150% scaling is 1280×693 logical units; 693 is under 700,
        // so the window becomes 1260×673 rather than sixty percent of the area with the 620×560
        // minimums.
        bool small = width < 1100 || height < 700;
        Width = small ? width - 20 : Math.Max(620, width * 0.6);
        Height = small ? height - 20 : Math.Max(560, height * 0.6);
        DialogPlacement.Wire(this);
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
