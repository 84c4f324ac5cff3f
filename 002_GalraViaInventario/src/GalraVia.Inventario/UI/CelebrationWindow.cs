/*
 * Shows a borderless, non-activating popup listing one or more celebrations, each as a row of
 * country flags with names, a title and a message, below a mascot badge framed by confetti. The OK
 * button is docked at the bottom before the scrollable content is added, so the content fills the
 * remaining height and scrolls once the window reaches its 510-pixel cap. All visible text goes
 * through QuarilioLanguage.Text.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using GalraVia.Inventario.Services;

namespace GalraVia.Inventario.UI;
internal sealed class CelebrationWindow : Window
{
    public CelebrationWindow(IReadOnlyList<Celebration> celebrations)
    {
        // Height follows the content, so a short list gives a short window, but MaxHeight stops it
        // at 510 and the ScrollViewer takes over from there.
        Title = QuarilioLanguage.Text("QUARILIO · Celebraciones"); Width = 530; SizeToContent = SizeToContent.Height; MaxHeight = 510;
        WindowStyle = WindowStyle.None; ResizeMode = ResizeMode.NoResize; ShowInTaskbar = false; ShowActivated = false;
        Background = new SolidColorBrush(Color.FromRgb(6, 21, 43)); Foreground = Brushes.White;
        DialogPlacement.Wire(this);
        DockPanel root = new() { Margin = new Thickness(22), LastChildFill = true };
        Button ok = new() { Content=QuarilioLanguage.Text("Entendido"), MinHeight=46, Margin=new Thickness(0,14,0,0), Style=(Style)FindResource("JatPrimaryButton") };
        // The button must be added before the ScrollViewer: with LastChildFill the last child
        // takes the space left over, so this order keeps the button pinned below the scrolling
        // list.
        ok.Click += (_,_) => Close(); DockPanel.SetDock(ok, Dock.Bottom); root.Children.Add(ok);
        StackPanel content = new();
        Grid badge = new() { Height=135, Width=260 };
        badge.Children.Add(new Image { Source=MascotExpressions.For(NoticeKind.Success), Width=142, Stretch=Stretch.Uniform });
        string[] colors = ["#62D9FF","#FFCA72","#F59AC1"];
        // Six confetti pieces, three on each side: i<3 sits on the left tilted -35°, the rest on
        // the right tilted 35°, and i%3 picks both the colour and the offset (0 → margin 12/26, 1
        // → 25/50, 2 → 38/74), so each side gets a diagonal run.
        for (int i=0;i<6;i++) badge.Children.Add(new Border { Width=7, Height=13, CornerRadius=new CornerRadius(2), HorizontalAlignment=i<3?HorizontalAlignment.Left:HorizontalAlignment.Right, VerticalAlignment=VerticalAlignment.Top, Margin=new Thickness(12+i%3*13,26+i%3*24,12+i%3*13,0), Background=(Brush)new BrushConverter().ConvertFromString(colors[i%3])!, RenderTransform=new RotateTransform(i<3?-35:35) });
        content.Children.Add(badge);
        // An empty list still opens the window, showing only the badge and the button.
        foreach (Celebration celebration in celebrations)
        {
            WrapPanel flags = new() { HorizontalAlignment=HorizontalAlignment.Center, Margin=new Thickness(0,8,0,4) };
            foreach (string country in celebration.Countries)
            {
                StackPanel cell = new() { Orientation=Orientation.Horizontal, Margin=new Thickness(6,0,6,0) };
                // The flag file name is the country code lowercased, so "DO" loads do.png from the
                // embedded Flags assets.
                cell.Children.Add(new Image { Source=new BitmapImage(new Uri($"pack://application:,,,/GalraVia.Inventario;component/Assets/Flags/{country.ToLowerInvariant()}.png")), Width=25, Height=18, Stretch=Stretch.Uniform, Margin=new Thickness(0,0,6,0) });
                // Only "DO" gets its own name; every other code is labelled Estados Unidos.
                cell.Children.Add(new TextBlock { Text=QuarilioLanguage.Text(country=="DO"?"República Dominicana":"Estados Unidos"), Foreground=Brushes.LightSkyBlue });
                flags.Children.Add(cell);
            }
            content.Children.Add(flags);
            content.Children.Add(new TextBlock { Text=QuarilioLanguage.Text(celebration.Title), FontSize=24, FontWeight=FontWeights.Bold, TextAlignment=TextAlignment.Center, TextWrapping=TextWrapping.Wrap });
            content.Children.Add(new TextBlock { Text=QuarilioLanguage.Text(celebration.Message), FontSize=15, TextAlignment=TextAlignment.Center, TextWrapping=TextWrapping.Wrap, Margin=new Thickness(4,6,4,12) });
        }
        ScrollViewer scroll = new() { Content=content, PanningMode=PanningMode.VerticalOnly, VerticalScrollBarVisibility=ScrollBarVisibility.Auto };
        root.Children.Add(scroll);
        Content = new Border { Child=root, BorderBrush=Brushes.DeepSkyBlue, BorderThickness=new Thickness(2), CornerRadius=new CornerRadius(16), Background=(Brush)FindResource("JatSurface") };
    }
    void Ok(object sender, RoutedEventArgs e) => Close();
}
