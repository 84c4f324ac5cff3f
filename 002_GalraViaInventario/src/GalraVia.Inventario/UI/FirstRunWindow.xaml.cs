/*
 * Code-behind for the first-run dialog that creates the first administrator through
 * InitialAccessService and then tries to generate and display recovery codes. Save_Click validates
 * the fields, disables both buttons and blocks closing while it works. It closes with DialogResult
 * true unless an exception occurs and the service still reports that a first administrator is
 * needed. CreatedUser holds the trimmed user name once creation returns true.
 */
using GalraVia.Inventario.Services;
using System.Windows;
using System.Windows.Controls;

namespace GalraVia.Inventario.UI
{
    public partial class FirstRunWindow : Window
    {
        private readonly InitialAccessService access;
        private bool saving;
     public string? CreatedUser{get;private set;}
        public FirstRunWindow(InitialAccessService access)
        {
            InitializeComponent();this.access=access;DialogPlacement.Wire(this);
            Loaded+=(_,_)=>BusinessName.Focus();Closing+=(_,e)=>e.Cancel=saving;
        }

        private async void Save_Click(object sender, RoutedEventArgs e)
        {
            if(saving)return;
            // The password must have at least 8 characters and match the confirmation. The three
            // text fields only need to be non-blank.
            if(string.IsNullOrWhiteSpace(BusinessName.Text)||string.IsNullOrWhiteSpace(AdminName.Text)||string.IsNullOrWhiteSpace(AdminUser.Text)||AdminPassword.Password.Length<8||AdminPassword.Password!=ConfirmPassword.Password)
            {NotificationWindow.Present(this,QuarilioLanguage.Text("Completa todos los campos y verifica que ambas contraseñas coincidan y tengan al menos 8 caracteres."),NoticeKind.Warning);return;}

            saving=true;SaveSetup.IsEnabled=CancelSetup.IsEnabled=false;SaveSetup.Content=QuarilioLanguage.Text("Guardando…");
            try
            {
                if(await access.CreateFirstAdministratorAsync(BusinessName.Text,AdminName.Text,AdminUser.Text,AdminPassword.Password))
                {
                    CreatedUser=AdminUser.Text.Trim();
                    try
                    {
                        // A null result is turned into an exception so it reaches the same warning
                        // as a failure. The account stays created either way.
                        var codes=await access.Recovery.GenerateAsync(CreatedUser,AdminPassword.Password)
                            ??throw new InvalidOperationException();
                        var recovery=new PasswordRecoveryWindow(this,access.ConnectionString,CreatedUser);
                        recovery.ShowCodes(codes);
                        recovery.ShowDialog();
                    }
                    catch(Exception)
                    {
                        NotificationWindow.Present(this,QuarilioLanguage.Text("La cuenta está creada. Genera tus códigos de recuperación al entrar a Seguridad."),NoticeKind.Warning);
                    }
                }
            }
            catch(Exception)
            {
                // After an error, the service is asked again whether setup is still needed. If
                // that check also throws, setup is treated as still needed. If it is not needed,
                // the window falls through and closes as a success.
                bool stillNeeded;
                try{stillNeeded=await access.NeedsFirstAdministratorAsync();}
                catch(Exception){stillNeeded=true;}
                if(stillNeeded)
                {NotificationWindow.Present(this,QuarilioLanguage.Text("No se pudo completar la configuración inicial. Vuelve a intentarlo."),NoticeKind.Error);return;}
            }
            finally
            {AdminPassword.Clear();ConfirmPassword.Clear();saving=false;SaveSetup.IsEnabled=CancelSetup.IsEnabled=true;SaveSetup.Content=QuarilioLanguage.Text("Crear administrador");}
            // This line is also reached when CreateFirstAdministratorAsync returns false; in that
            // case CreatedUser stays null.
            this.DialogResult=true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
