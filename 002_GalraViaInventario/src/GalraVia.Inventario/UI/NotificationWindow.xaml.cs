/*
 * Shows at most one notice window per owner, and each call reuses and restyles it rather than
 * opening another. Present finds an existing notice among the owner's windows or creates one, then
 * UpdateNotice sets the title, colour, symbol, mascot image and message for the kind and restarts
 * the shared eight-second timer. Only Information and Success notices close on their own; Warning
 * and Error notices stay until dismissed.
 */
using GalraVia.Inventario.Services;
using System.Windows;

namespace GalraVia.Inventario.UI;

public partial class NotificationWindow : Window
{
    public NoticeKind Kind { get; private set; }
    /// <summary>
    /// One timer is shared by every update of this window, and its Tick closes the window.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer timer =
        new() { Interval = TimeSpan.FromSeconds(8) };

    public NotificationWindow()
    {
        InitializeComponent();
        DialogPlacement.Wire(this);
        MascotPortrait.Source = MascotExpressions.For(NoticeKind.Information);
        timer.Tick += (_, _) => Close();
        // Stopping on close keeps the timer from firing after the window is gone.
        Closed += (_, _) => timer.Stop();
    }

    /// <summary>
    /// Muestra o sustituye la notificación sobre la ventana dueña. Si la ventana
    /// dueña no está visible no muestra nada.
    /// </summary>
    public static NotificationWindow? Present(Window? owner, string message,
                                              NoticeKind kind)
    {
        if (owner == null || !owner.IsVisible) return null;
        // Reusing the owned notice makes repeated calls replace its text instead of stacking
        // windows.
        var window = owner.OwnedWindows.OfType<NotificationWindow>().FirstOrDefault()
                    ?? new NotificationWindow { Owner = owner };
        window.UpdateNotice(message, kind);
        if (!window.IsVisible) window.Show();
        return window;
    }
    public void UpdateNotice(string message, NoticeKind kind)
    {
        Kind = kind;
        // Information and any other unlisted kind take the blue "i" styling.
        var (title, color, symbol) = kind switch
        {
            NoticeKind.Success => ("Operación realizada", "#48E1BA", "✓"),
            NoticeKind.Warning => ("Atención", "#FFBC66", "!"),
            NoticeKind.Error => ("No se pudo completar", "#FF7088", "!"),
            _ => ("Información", "#48BFFF", "i")
        };
        MascotPortrait.Source = MascotExpressions.For(kind);
        var brush = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)
            System.Windows.Media.ColorConverter.ConvertFromString(color));
        NoticeTitle.Text = QuarilioLanguage.Text(title);
        NoticeTitle.Foreground = NoticeBorder.BorderBrush = KindBadge.Background = brush;
        KindSymbol.Text = symbol;
        NoticeMessage.Text = QuarilioLanguage.Text(message);
        // Stopping first resets the countdown, so each update gets the full eight seconds again.
        timer.Stop(); if (kind is NoticeKind.Information or NoticeKind.Success) timer.Start();
    }
    private void Dismiss_Click(object sender, RoutedEventArgs e) => Close();
}
