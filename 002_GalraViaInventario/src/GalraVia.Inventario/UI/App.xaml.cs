/*
 * Chooses the startup path from a terminal mode read from an environment variable or the
 * local-machine registry. CLIENT opens only the LAN terminal window against the configured server
 * URL and skips licensing and sign-in. Any other mode checks the license and lets a required
 * update stop startup. It then runs the first-administrator wizard when InitialAccessService asks
 * for it, and hands any created user to LoginFlow.SignIn. An exception on either path is shown in
 * a dialog and ends the application.
 */
using System.Windows;
using GalraVia.Inventario.Services;
using Microsoft.Win32;

namespace GalraVia.Inventario.UI;

/// <summary>Inicio: terminal LAN en modo CLIENT; licencia, actualización, primer uso e inicio de sesión en STANDARD/SERVER.</summary>
public partial class App : Application
{
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        try
        {
            QuarilioLanguage.Initialize();
            // The value is trimmed and uppercased, so " client " counts as CLIENT. A missing
            // setting means STANDARD.
            var mode = Setting("QUARILIO_TERMINAL_MODE", "Mode")?.Trim().ToUpperInvariant() ?? "STANDARD";
            if (mode == "CLIENT")
            {
                var serverUrl = Setting("QUARILIO_SERVER_URL", "ServerUrl")
                    ?? throw new InvalidOperationException("Falta la dirección del servidor QUARILIO (ServerUrl) en este equipo.");
                MainWindow = new LanTerminalWindow(serverUrl.Trim());
                // This window is the only one opened on this path, so closing it ends the
                // application.
                ShutdownMode = ShutdownMode.OnMainWindowClose;
                MainWindow.Show();
                return;
            }
            LoginFlow.RequireLicense(mode);
            if (!await RequiredUpdateWindow.AllowStartupAsync()) { Shutdown(); return; }
            string? initialUser = null;
            // A null or empty connection string skips the first-run check and goes straight to
            // sign-in.
            if (InventoryConnection.ConnectionString is { Length: > 0 } connectionString
                && await new InitialAccessService(connectionString).NeedsFirstAdministratorAsync())
            {
                var firstRun = new FirstRunWindow(new InitialAccessService(connectionString));
                // Any dialog result other than true, such as closing the wizard, shuts down
                // instead of signing in.
                if (firstRun.ShowDialog() != true) { Shutdown(); return; }
                initialUser = firstRun.CreatedUser;
            }
            LoginFlow.SignIn(initialUser);
        }
        catch (Exception ex)
        {
            MascotDialog.Show(null, UiMessages.Friendly(ex), QuarilioLanguage.Text("QUARILIO · Inicio"), MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown();
        }
    }

    /// <summary>
    /// The environment variable wins over the registry. A registry value that is missing or not a
    /// string yields null.
    /// </summary>
    static string? Setting(string variable, string name) =>
        Environment.GetEnvironmentVariable(variable)
        ?? Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\RENTATRO\QUARILIO", name, null) as string;
}
