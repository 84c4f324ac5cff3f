/*
 * Builds a modal, code-only dialog that asks for the cashier's password when the amount to collect
 * is below the table total, showing the total, the discount and the amount. The password goes to
 * the caller's async authorizePassword callback: a non-null result closes the dialog with a true
 * result and is returned, while null or an exception keeps it open with a message so the cashier
 * can retry. Cancel, Escape or closing the window returns null.
 */
using GalraVia.Inventario.Services;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace GalraVia.Inventario.UI;

internal static class DiscountAuthorizationDialog
{
    internal static T? Show<T>(Window owner, CashierTable table, decimal amount, decimal discount, string method,
        Func<string, Task<T?>> authorizePassword) where T : class
    {
        var content = new StackPanel();
        var dialog = new Window
        {
            Title = QuarilioLanguage.Text("Autorizar descuento"),
            Owner = owner,
            Width = 465,
            Height = 430,
            WindowStyle = WindowStyle.None,
            ResizeMode = ResizeMode.NoResize,
            Foreground = Brushes.White,
            ShowInTaskbar = false
        };
        DialogPlacement.Wire(dialog);
        // Content decides the height; when CenterNow lowers MaxHeight on a small screen, the
        // ScrollViewer takes over.
        dialog.SizeToContent = SizeToContent.Height;
        dialog.Content = new Border
        {
            Padding = new Thickness(20),
            BorderThickness = new Thickness(1),
            BorderBrush = Brushes.SteelBlue,
            Background = (System.Windows.Media.Brush)dialog.FindResource("WelnetixSurface"),
            Child = new ScrollViewer
            {
                Content = content,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                PanningMode = PanningMode.VerticalOnly
            }
        };

        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
        header.Children.Add(new Image
        {
            Source = MascotExpressions.For(NoticeKind.Warning),
            Width = 64,
            Height = 64,
            Margin = new Thickness(0, 0, 12, 0)
        });
        var titles = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        var tableTitle = TableCaption.Format(table.TableLabel);
        // The alias is appended after a middle dot only when it is not blank.
        if (!string.IsNullOrWhiteSpace(table.CustomerAlias))
            tableTitle += " · " + table.CustomerAlias;
        titles.Children.Add(new TextBlock { Text = tableTitle, Foreground = Brushes.SkyBlue, TextWrapping = TextWrapping.Wrap });
        titles.Children.Add(new TextBlock { Text = QuarilioLanguage.Text("Autorizar descuento"), FontSize = 24, FontWeight = FontWeights.Bold });
        header.Children.Add(titles);
        content.Children.Add(header);
        content.Children.Add(new TextBlock
        {
            Text = QuarilioLanguage.Text("El importe a cobrar es menor que el total. Confirma si deseas aplicar la diferencia como descuento."),
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10)
        });
        AddAmount(QuarilioLanguage.Text("Total de la cuenta"), table.Total, Brushes.White);
        // The discount is shown negated, so a discount of 5 reads "$-5.00", with digits following
        // the current culture.
        AddAmount(QuarilioLanguage.Text("Descuento a autorizar"), -discount, Brushes.Gold);
        // Any method code not listed, including null, falls back to the cash wording.
        var paymentMethod = method switch
        {
            "TARJETA" => QuarilioLanguage.Text("con tarjeta"),
            "ZELLE" => QuarilioLanguage.Text("por Zelle"),
            "MIXTO" => QuarilioLanguage.Text("en pago mixto"),
            _ => QuarilioLanguage.Text("en efectivo")
        };
        AddAmount(QuarilioLanguage.Format("A cobrar {0}", paymentMethod), amount, Brushes.Aquamarine);

        content.Children.Add(new TextBlock { Text = QuarilioLanguage.Text("Tu contraseña de Caja"), Margin = new Thickness(0, 14, 0, 2) });
        var password = new PasswordBox { MinHeight = 44 };
        AutomationProperties.SetName(password, QuarilioLanguage.Text("Tu contraseña de Caja"));
        content.Children.Add(password);
        var error = new TextBlock
        {
            Foreground = Brushes.LightSalmon, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0)
        };
        AutomationProperties.SetLiveSetting(error, AutomationLiveSetting.Polite);
        content.Children.Add(error);
        var actions = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
        var cancel = new Button { Content = QuarilioLanguage.Text("Cancelar"), IsCancel = true, MinHeight = 44 };
        var authorize = new Button
        {
            Content = QuarilioLanguage.Format("Autorizar y cobrar ${0:N2}", amount),
            IsDefault = true,
            MinHeight = 44,
            Style = (Style)dialog.FindResource("WelnetixPrimaryButton")
        };
        actions.Children.Add(cancel);
        actions.Children.Add(authorize);
        content.Children.Add(actions);

        // The closure writes here only after the callback returns a non-null result; every other
        // path leaves it null.
        T? authorization = null;
        dialog.Loaded += (_, _) => password.Focus();
        dialog.Closed += (_, _) => password.Clear();
        authorize.Click += async (_, _) =>
        {
            // SecurePassword is read only to test for an empty entry and is disposed at the end of
            // the handler.
            using var securePassword = password.SecurePassword;
            if (securePassword.Length == 0)
            {
                error.Text = QuarilioLanguage.Text("Ingresa tu contraseña de Caja.");
                password.Focus();
                return;
            }
            // The callback takes a plain string, so the text is copied out and the box is cleared
            // before the await.
            string value = password.Password;
            password.Clear();
            // Disabling both controls blocks a second submission while the callback is still
            // running.
            authorize.IsEnabled = password.IsEnabled = false;
            error.Text = QuarilioLanguage.Text("Verificando autorización…");
            try
            {
                var auth = await authorizePassword(value);
                // Cancel or close during the await already made ShowDialog return null, so a late
                // result is ignored and the closed UI is left alone.
                if (!dialog.IsVisible)
                    return;
                // A null result means the password was not accepted; the dialog stays open for
                // another attempt.
                if (auth is null)
                {
                    error.Text = QuarilioLanguage.Text("No se pudo validar tu contraseña. Revisa los datos o cancela.");
                    return;
                }
                authorization = auth;
                // Setting DialogResult closes the modal dialog and makes ShowDialog return true.
                dialog.DialogResult = true;
            }
            catch (Exception ex)
            {
                if (dialog.IsVisible)
                    error.Text = UiMessages.Friendly(ex);
            }
            finally
            {
                // This re-enables input only while the dialog is still shown, that is after a
                // rejection or an error.
                if (dialog.IsVisible)
                {
                    authorize.IsEnabled = password.IsEnabled = true;
                    password.Focus();
                }
            }
        };
        // ShowDialog blocks until the dialog closes; only a true result hands back the stored
        // authorization.
        return dialog.ShowDialog() == true ? authorization : null;

        // Adds one label/amount row: the right-docked amount is added first, so the label, added
        // last, fills the remaining width.
        void AddAmount(string label, decimal amount, System.Windows.Media.Brush color)
        {
            var row = new DockPanel { Margin = new Thickness(0, 3, 0, 3), LastChildFill = true };
            var amountText = new TextBlock
            {
                Text = $"${amount:N2}", Foreground = color, FontWeight = FontWeights.Bold
            };
            DockPanel.SetDock(amountText, Dock.Right);
            row.Children.Add(amountText);
            row.Children.Add(new TextBlock { Text = label });
            content.Children.Add(row);
        }
    }
}
