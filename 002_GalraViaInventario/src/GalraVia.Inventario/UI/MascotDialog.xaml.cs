/*
 * Shows a modal, message-box-style dialog with a translated title and message, a portrait chosen
 * by icon and a matching border colour. The static Show overloads pick an owner, run the dialog
 * with ShowDialog and return Answer. The button handlers set Answer before they close the window.
 * Portraits are cut once from a 2×2 sprite sheet and shared through MascotExpressions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace GalraVia.Inventario.UI;

public partial class MascotDialog : Window
{
    /// <summary>
    /// Answer is preset in the constructor, so closing the window without a button still returns No
    /// for Yes/No dialogs and OK otherwise.
    /// </summary>
    public MessageBoxResult Answer { get; private set; }
    private readonly bool question;

    public MascotDialog(string title, string message, MessageBoxButton buttons, MessageBoxImage icon)
    {
        InitializeComponent();
        DialogPlacement.Wire(this);
        question = buttons == MessageBoxButton.YesNo;
        DialogTitle.Text = QuarilioLanguage.Text(title);
        DialogMessage.Text = QuarilioLanguage.Text(message);
        // Only Error and Warning keep their own look; every other icon, including Question and
        // Information, gets the Success portrait and a blue border.
        var kind = icon switch { MessageBoxImage.Error => NoticeKind.Error, MessageBoxImage.Warning => NoticeKind.Warning, _ => NoticeKind.Success };
        Portrait.Source = MascotExpressions.For(kind);
        DialogBorder.BorderBrush = new SolidColorBrush(kind == NoticeKind.Error ? Color.FromRgb(255, 112, 136) : kind == NoticeKind.Warning ? Color.FromRgb(255, 188, 102) : Color.FromRgb(54, 191, 255));
        NoButton.Visibility = question ? Visibility.Visible : Visibility.Collapsed;
        YesButton.Content = question ? QuarilioLanguage.Text("Sí, confirmar") : QuarilioLanguage.Text("Aceptar");
        Answer = question ? MessageBoxResult.No : MessageBoxResult.OK;
        Loaded += (_, _) =>
        {
            // Clamps size to the owner or work area; e.g. an owner 600 high gives min(550, 576) =
            // 550, leaving 550 − 180 = 370 for the message scroll, and an owner 400 wide gives
            // max(320, 376) = 376.
            MaxHeight = Math.Max(220, Math.Min(550, (Owner?.ActualHeight ?? SystemParameters.WorkArea.Height) - 24));
            Width = Math.Min(560, Math.Max(320, (Owner?.ActualWidth ?? SystemParameters.WorkArea.Width) - 24));
            MessageScroll.MaxHeight = Math.Max(70, MaxHeight - 180);
            // In questions the No button takes focus, so a keypress on the focused button answers
            // No rather than confirming.
            if (question) NoButton.Focus(); else YesButton.Focus();
        };
    }

    public static MessageBoxResult Show(string message, string title, MessageBoxButton buttons, MessageBoxImage icon)
        => Show(Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive) ?? Application.Current.MainWindow, message, title, buttons, icon);

    public static MessageBoxResult Show(Window? owner, string message, string title, MessageBoxButton buttons, MessageBoxImage icon)
    {
        var dialog = new MascotDialog(title, message, buttons, icon);
        // An owner that is hidden is ignored and the dialog centres on screen instead.
        if (owner is not null && owner.IsVisible) dialog.Owner = owner;
        else dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        dialog.ShowDialog();
        return dialog.Answer;
    }

    private void Accept_Click(object sender, RoutedEventArgs e)
    {
        Answer = question ? MessageBoxResult.Yes : MessageBoxResult.OK;
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // Without a question, cancelling still reports OK, the same as accepting.
        Answer = question ? MessageBoxResult.No : MessageBoxResult.OK;
        DialogResult = false;
    }

    private void Title_Drag(object sender, MouseButtonEventArgs e) { if (e.ButtonState == MouseButtonState.Pressed) DragMove(); }
}

public static class MascotExpressions
{
    /// <summary>
    /// Lazy decodes the sheet only on the first For call.
    /// </summary>
    static readonly Lazy<IReadOnlyDictionary<NoticeKind, ImageSource>> portraits = new(CreatePortraits);

    public static ImageSource For(NoticeKind kind) => portraits.Value[kind];

    private static IReadOnlyDictionary<NoticeKind, ImageSource> CreatePortraits()
    {
        var sheet = new BitmapImage(new Uri("pack://application:,,,/GalraVia.Inventario;component/Assets/MascotExpressions-v1.png"));
        sheet.Freeze();
        // Integer halving drops the last pixel row or column when a dimension is odd.
        int width = sheet.PixelWidth / 2, height = sheet.PixelHeight / 2;
        var result = new Dictionary<NoticeKind, ImageSource>();
        // Quadrants are (column, row): Success top-left, Warning top-right, Error bottom-left,
        // Information bottom-right.
        foreach (var (kind, column, row) in new[] { (NoticeKind.Success, 0, 0), (NoticeKind.Warning, 1, 0), (NoticeKind.Error, 0, 1), (NoticeKind.Information, 1, 1) })
        {
            var crop = new CroppedBitmap(sheet, new Int32Rect(column * width, row * height, width, height));
            // Freezing makes each crop immutable, so the cached images can be shared by every
            // dialog and used across threads.
            crop.Freeze();
            result[kind] = crop;
        }
        return result;
    }
}
