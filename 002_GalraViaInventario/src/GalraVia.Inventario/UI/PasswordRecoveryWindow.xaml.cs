/*
 * Runs either code generation or password recovery, depending on whether a user is passed to the
 * constructor. With a user, the current password is checked by the service, which returns new
 * codes; ShowCodes then swaps the form for a code list that can be printed. Without a user,
 * recovery takes two clicks: first the code is verified, then a new password is saved with that
 * same code. The busy flag and the panel visibility decide what each click on Action does.
 */
using GalraVia.Inventario.Services;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace GalraVia.Inventario.UI;

/// <summary>Genera e imprime códigos de recuperación o restablece la contraseña con uno de ellos.</summary>
public partial class PasswordRecoveryWindow : Window
{
    private readonly PasswordRecoveryService service;
    private readonly string? user;
    /// <summary>
    /// True while a service call is awaited; both the Closing handler and Action_Click check it.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Once set, Action only confirms, and the load-time focus goes to Action.
    /// </summary>
    private bool showingCodes;
    internal PasswordRecoveryWindow(Window owner, string connectionString, string? user = null)
    {
        InitializeComponent(); Owner = owner;
        service = new PasswordRecoveryService(connectionString); this.user = user;
        DialogPlacement.Wire(this);
        // Blocks every close while a call is in flight, including the title-bar close button.
        Closing += (_, e) => e.Cancel = busy;
        Heading.Text = user == null ? QuarilioLanguage.Text("Recuperar contraseña") : QuarilioLanguage.Text("Códigos de recuperación");
        Hint.Text = user == null ? QuarilioLanguage.Text("Escribe uno de los códigos que guardaste.") : QuarilioLanguage.Text("Generar códigos nuevos invalida los anteriores. Confirma tu contraseña actual.");
        Action.Content = user == null ? QuarilioLanguage.Text("Verificar código") : QuarilioLanguage.Text("Generar códigos");
        GeneratePanel.Visibility = user == null ? Visibility.Collapsed : Visibility.Visible;
        CodePanel.Visibility = user == null ? Visibility.Visible : Visibility.Collapsed;
        // If ShowCodes ran before the window loaded, focus goes to Action; otherwise recovery mode
        // focuses the code box and generation mode focuses the current-password box.
        Loaded += (_, _) =>
            (showingCodes ? Action : user == null ? Code : (UIElement)CurrentPassword).Focus();
    }

    /// <summary>Sustituye el formulario con los códigos recién generados.</summary>
    internal void ShowCodes(string[] codes)
    {
        showingCodes = true;
        Heading.Text = QuarilioLanguage.Text("Códigos de recuperación");
        Hint.Text = QuarilioLanguage.Text("Guárdalos fuera de esta computadora. Cada código se muestra una sola vez y permite recuperar tu cuenta una vez.");
        GeneratePanel.Visibility = Visibility.Collapsed;
        CodesPanel.Visibility = Visibility.Visible;
        // With Cancel hidden, the confirming Action button is the visible way out.
        Cancel.Visibility = Visibility.Collapsed;
        Codes.Text = string.Join(Environment.NewLine, codes);
        Action.Content = QuarilioLanguage.Text("Ya los guardé");
        Action.Focus();
    }

    /// <summary>
    /// Picks the step: user set means generate; password panel hidden means verify the code;
    /// otherwise save the new password.
    /// </summary>
    private async void Action_Click(object sender, RoutedEventArgs e)
    {
        if (busy) return;
        if (showingCodes) { DialogResult = true; return; }
        // The flag plus the disabled buttons stop a second click from starting a parallel call.
        Status.Text = ""; busy = true; Action.IsEnabled = Cancel.IsEnabled = false;
        try
        {
            if (user != null)
            {
                var codes = await service.GenerateAsync(
                    user, CurrentPassword.Password, ApplicationSession.Token);
                // A null result means the password was not accepted, and the form stays editable.
                if (codes == null)
                {
                    Status.Text = QuarilioLanguage.Text("No se pudo verificar la contraseña."); return;
                }
                ShowCodes(codes);
                return;
            }
            else if (PasswordPanel.Visibility != Visibility.Visible)
            {
                // A null password makes this the verification step; the code stays in the code box
                // and is sent again with the new password.
                if (!await service.RecoverAsync(Code.Text, null))
                {
                    Status.Text = QuarilioLanguage.Text("El código es inválido o ya fue usado."); return;
                }
                CodePanel.Visibility = Visibility.Collapsed;
                PasswordPanel.Visibility = Visibility.Visible;
                Hint.Text = QuarilioLanguage.Text("Elige una contraseña de 8 caracteres o más.");
                Action.Content = QuarilioLanguage.Text("Guardar contraseña"); NewPassword.Focus();
                return;
            }
            else
            {
                // A password must have at least 8 characters and match the confirmation: a
                // 7-character password fails, and so does an 8-character one with a different
                // confirmation.
                if (NewPassword.Password.Length < 8 || NewPassword.Password != Confirmation.Password)
                {
                    Status.Text = QuarilioLanguage.Text("Verifica que ambas contraseñas coincidan y tengan al menos 8 caracteres."); return;
                }
                if (!await service.RecoverAsync(Code.Text, NewPassword.Password))
                {
                    // If the code is rejected at save time, the form returns to step one with the
                    // code box empty.
                    Code.Clear();
                    PasswordPanel.Visibility = Visibility.Collapsed;
                    CodePanel.Visibility = Visibility.Visible;
                    Hint.Text = QuarilioLanguage.Text("Escribe uno de los códigos que guardaste.");
                    Action.Content = QuarilioLanguage.Text("Verificar código");
                    Status.Text = QuarilioLanguage.Text("El código es inválido o ya fue usado.");
                    Code.Focus(); return;
                }
            }
            // Busy is cleared before DialogResult closes the window, or the Closing handler would
            // cancel the close.
            busy = false; DialogResult = true;
        }
        catch (Exception) { Status.Text = QuarilioLanguage.Text("No se pudo completar la operación. Si perdiste la conexión al guardar, intenta entrar con la contraseña nueva antes de repetirla."); }
        finally
        {
            // The early returns also pass through here, so the password boxes are cleared and the
            // buttons re-enabled on every path.
            CurrentPassword.Clear(); NewPassword.Clear();
            Confirmation.Clear(); busy = false;
            Action.IsEnabled = Cancel.IsEnabled = true;
        }
    }

    /// <summary>Imprime los códigos; si falla o se cancela, permanecen visibles.</summary>
    private void Print_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var dialog = new System.Windows.Controls.PrintDialog();
            // A cancelled print dialog leaves the codes on screen.
            if (dialog.ShowDialog() != true) return;
            var document = new FlowDocument { Foreground = Brushes.Black };
            document.Blocks.Add(new Paragraph(new Run(QuarilioLanguage.Text("QUARILIO · Códigos de recuperación"))));
            document.Blocks.Add(new Paragraph(new Run($"Emitido: {DateTime.Now:dd/MM/yyyy HH:mm}")));
            document.Blocks.Add(new Paragraph(new Run(Codes.Text))
            { FontFamily = new System.Windows.Media.FontFamily("Consolas") });
            // The FlowDocument is paginated through its IDocumentPaginatorSource; the second
            // argument is the print job description.
            dialog.PrintDocument(((IDocumentPaginatorSource)document).DocumentPaginator,
                QuarilioLanguage.Text("QUARILIO · Códigos de recuperación"));
        }
        catch (Exception) { Status.Text = QuarilioLanguage.Text("No se pudieron imprimir los códigos. Puedes anotarlos antes de cerrar."); }
    }
}
