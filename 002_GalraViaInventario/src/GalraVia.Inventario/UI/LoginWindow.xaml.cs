/*
 * Runs the sign-in side of the app. LoginFlow makes sure a permitted license exists, then shows
 * LoginWindow until the user authenticates, switches language or gives up, and then installs the
 * shell window as the application's main window. The license status from RequireLicense is kept in
 * Application.Current.Properties under "QuarilioLicenseStatus"; the expiry notice, the login
 * window's status label and its pre-sign-in license check all read it from there. LoginWindow
 * themes itself by season, probes the database with a trivial query, remembers the user name in a
 * local file and authenticates through InitialAccessService. LocalDisplayPreferences stores small
 * per-user text values under the local application-data folder.
 */
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Threading;
using GalraVia.Inventario.Services;
using System;
using System.Linq;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Data.SqlClient;
using Forms = System.Windows.Forms;

namespace GalraVia.Inventario.UI;

internal static class LocalDisplayPreferences
{
    /// <summary>
    /// Shared by Read and Save; LoginWindow.UserPreference builds its path in this same folder.
    /// </summary>
    static readonly string Folder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QUARILIO");

    internal static string? Read(string name)
    {
        // A missing file or folder raises FileNotFoundException or DirectoryNotFoundException,
        // both IOExceptions, so absence reads as null just like an access failure.
        try { return File.ReadAllText(Path.Combine(Folder, name)).Trim(); }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    internal static void Save(string name, string value)
    {
        Directory.CreateDirectory(Folder);
        var path = Path.Combine(Folder, name);
        // The value is written to a uniquely named temporary file and then moved over the target,
        // so the target is replaced whole rather than left half-written.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temporary, value);
            File.Move(temporary, path, overwrite: true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    /// <summary>
    /// Keeps the last key in memory, so the notice stays suppressed for this process even when the
    /// file could not be written.
    /// </summary>
    static string? lastLicenseNotice;

    internal static bool MarkLicenseNotice(string key)
    {
        // Returns true only the first time a key is seen. Save errors are swallowed, so the notice
        // is still shown once rather than failing.
        if (lastLicenseNotice == key || Read("license-notice.txt") == key) return false;
        lastLicenseNotice = key;
        try { Save("license-notice.txt", key); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        return true;
    }
}

internal static class LoginFlow
{
    public static LicenseStatus RequireLicense(string mode, Window? owner = null)
    {
        var service = LicenseIssuerConfiguration.Open();
        var status = service.Check(mode);
        // Permitted statuses skip the dialog. Otherwise activation is mandatory, because the
        // dialog is built without allowCancel; anything short of a confirmed ActivatedStatus
        // throws.
        if (!status.Permitted)
        {
            var dialog = new LicenseActivationWindow(service, mode, status);
            if (owner is not null) dialog.Owner = owner;
            if (dialog.ShowDialog() != true || dialog.ActivatedStatus is not { } activated)
                throw new InvalidOperationException("No se confirmó la activación de QUARILIO.");
            status = activated;
        }
        // Written on every call, so CheckLicenseBeforeSignIn refreshes the stored value that
        // ShowLicenseExpiryNotice and UpdateLicenseStatus read.
        Application.Current.Properties["QuarilioLicenseStatus"] = status;
        return status;
    }

    public static void ShowLicenseExpiryNotice(Window owner)
    {
        // Only TRIAL or ACTIVE statuses that carry an expiry date qualify; anything else returns
        // silently.
        if (Application.Current.Properties["QuarilioLicenseStatus"] is not LicenseStatus
            { State: "TRIAL" or "ACTIVE", ExpiresUtc: { } expires } status) return;
        var today = DateTime.Today;
        var lastDay = expires.ToLocalTime().Date;
        if (!IsWithinExpiryNotice(lastDay, today)) return;
        // The key joins installation, state, expiry and today's date. The notice therefore appears
        // at most once per day for the same license, and a renewal that changes the expiry
        // produces a new key.
        if (!LocalDisplayPreferences.MarkLicenseNotice(FormattableString.Invariant(
                $"{status.InstallationId}|{status.State}|{expires:O}|{today:yyyy-MM-dd}")))
            return;
        var what = status.State == "TRIAL" ? "Tu prueba de QUARILIO está por terminar."
            : "Tu licencia de QUARILIO está por vencer.";
        MascotDialog.Show(owner,
            QuarilioLanguage.Text(what) + "\n" +
            QuarilioLanguage.Format("Último día de uso: {0:d}. Puedes activar o renovar en Configuración → Licencia.", lastDay),
            QuarilioLanguage.Text("Aviso de vencimiento"),
            MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    internal static bool IsWithinExpiryNotice(DateTime lastDay, DateTime today)
    {
        // Whole days from today to the last day. For a last day of 10 June: on 7 June days is 3
        // and the notice shows; on 6 June it is 4, and on 11 June it is -1, both outside the
        // range.
        var days = (lastDay.Date - today.Date).Days;
        return days is >= 0 and <= 3;
    }

    public static InventoryIdentity? PromptForIdentity(string? initialUser = null)
    {
        var app = Application.Current;
        // Each language switch discards the login window and builds a new one after
        // QuarilioLanguage.Initialize, so its texts use the new language; the typed user name is
        // carried over.
        while (true)
        {
            var login = new LoginWindow(initialUser);
            app.MainWindow = login;
            var accepted = login.ShowDialog() == true;
            // Identity is assigned before DialogResult becomes true, so an accepted window has it
            // set.
            if (accepted) return login.Identity;
            if (!login.ReopenForLanguage) return null;
            initialUser = login.EnteredUser;
            QuarilioLanguage.Initialize();
        }
    }

    public static void ReturnToLogin(ShellWindow previous, bool applyLanguage = false)
    {
        var app = Application.Current;
        // The shell is the current main window; switching to explicit shutdown first keeps closing
        // it from ending the application.
        app.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        previous.Close();
        if (previous.IsVisible)
        {
            // If a nested window cancels closing (for example unsaved changes),
            // keep the existing shell open and stop, because no new identity was
            // successfully authenticated for this transition.
            app.MainWindow = previous;
            app.ShutdownMode = ShutdownMode.OnMainWindowClose;
            throw new InvalidOperationException("Finaliza las operaciones antes de cerrar sesión.");
        }
        if (applyLanguage) QuarilioLanguage.Initialize();
        SignIn();
    }

    public static void SignIn(string? initialUser = null)
    {
        var app = Application.Current;
        var identity = PromptForIdentity(initialUser);
        if (identity is null)
        {
            app.Shutdown();
            return;
        }
        var next = new ShellWindow(identity);
        app.MainWindow = next;
        next.Show();
        // Set only after the new shell is shown and registered as the main window, so from now on
        // closing the shell ends the app.
        app.ShutdownMode = ShutdownMode.OnMainWindowClose;
    }
}

public partial class LoginWindow : Window
{
    /// <summary>
    /// Guards against re-entry while SignIn_Click awaits; the language and recovery handlers also
    /// do nothing while it is set.
    /// </summary>
    private bool busy;
    public InventoryIdentity? Identity { get; private set; }
    internal bool ReopenForLanguage { get; private set; }
    internal string EnteredUser => UserName.Text;

    public LoginWindow(string? initialUser = null)
    {
        InitializeComponent();
        LanguageLabel.Content = QuarilioLanguage.IsEnglish ? "English" : "Español";
        ApplySeason(DateOnly.FromDateTime(DateTime.Today));
        ConnectionStatus.Text = string.IsNullOrWhiteSpace(InventoryConnection.ConnectionString)
            ? QuarilioLanguage.Text("Base de datos pendiente de configurar en este equipo.")
            : QuarilioLanguage.Text("La conexión y los permisos se comprobarán al ingresar.");
        // The remembered user is loaded first, so an initialUser passed after a language switch
        // overrides it and focus goes straight to the password.
        Loaded += async (_, _) =>
        {
            LoadRememberedUser();
            if (initialUser is null) UserName.Focus();
            else { UserName.Text = initialUser; Password.Focus(); }
            await ProbeStatusAsync();
        };
        SourceInitialized += (_, _) =>
        {
            // Screen working area is in device pixels while Width and Height are
            // device-independent, hence the DPI scale. Example: area 1280x680, window 1100x760 at
            // 125% needs 1375x950 pixels; the ratios are 0.93 and 0.716, so both sides shrink by
            // 0.716. Math.Min with 1 means the window is never enlarged.
            var workingArea = Forms.Screen.FromHandle(new WindowInteropHelper(this).Handle).WorkingArea;
            var dpi = VisualTreeHelper.GetDpi(this);
            var scale = Math.Min(1, Math.Min(workingArea.Width / (Width * dpi.DpiScaleX), workingArea.Height / (Height * dpi.DpiScaleY)));
            Width *= scale;
            Height *= scale;
        };
    }

    internal void ApplySeason(DateOnly date)
    {
        // March–May, June–August and September–November pick sheets 0–2. December 24–26 picks the
        // Christmas sheet 4, and every other day of December, January and February picks winter
        // sheet 3.
        var (sheet, season, accentHex, mutedHex, darkHex, start, end) = date.Month switch
        {
            >= 3 and <= 5 => (0, QuarilioLanguage.Text("Primavera"), "#40D2F9", "#D4F080", "#0D1F3A", "#04ACDF", "#0863D5"),
            >= 6 and <= 8 => (1, QuarilioLanguage.Text("Verano"), "#40D2F9", "#FFD75D", "#0D1F3A", "#04ACDF", "#0863D5"),
            >= 9 and <= 11 => (2, QuarilioLanguage.Text("Otoño"), "#F5A548", "#FFC778", "#241B24", "#CF6D0F", "#A5440D"),
            12 when date.Day is >= 24 and <= 26 => (4, QuarilioLanguage.Text("Navidad"), "#40D2F9", "#FFD583", "#0D1F3A", "#04ACDF", "#0863D5"),
            _ => (3, QuarilioLanguage.Text("Invierno"), "#88E2FF", "#B6EEFF", "#0A203A", "#058CBF", "#075EC3")
        };
        var sheetImage = new BitmapImage(new Uri("pack://application:,,,/GalraVia.Inventario;component/Assets/LoginSeasonBackgrounds.png"));
        // The background image is read as a grid three cells wide and two high. A sheet index maps
        // to column index % 3 and row index / 3; for example sheet 4 is column 1, row 1.
        int cellWidth = sheetImage.PixelWidth / 3, cellHeight = sheetImage.PixelHeight / 2;
        SeasonBackdrop.ImageSource = new CroppedBitmap(sheetImage, new Int32Rect(sheet % 3 * cellWidth, sheet / 3 * cellHeight, cellWidth, cellHeight));
        BrandLogo!.Source = new BitmapImage(new Uri($"pack://application:,,,/GalraVia.Inventario;component/Assets/{(sheet == 4 ? "LoginChristmasLogo.png" : "Mascota_Original_Usuario.png")}"));

        var accent = new SolidColorBrush(ColorFromHex(accentHex));
        var muted = new SolidColorBrush(ColorFromHex(mutedHex));
        SignInPanel.BorderBrush = UserName.BorderBrush = Password.BorderBrush = accent;
        SignInPanel.Background = new SolidColorBrush(ColorFromHex(darkHex));
        SeasonBadge.BorderBrush = SeasonDivider.Background = SeasonEdition.Foreground = muted;
        // Eight-digit strings are read by ColorConverter as ARGB, so the badge background carries
        // its own alpha.
        SeasonBadge.Background = new SolidColorBrush(ColorFromHex(sheet == 4 ? "#D8661423" : "#D907162C"));
        SeasonEdition.Text = QuarilioLanguage.Format("Edición {0}", season);
        Resources["LoginSeasonLink"] = accent;
        // An angle of 0 runs the gradient horizontally from the start colour to the end colour.
        SignIn.Background = new LinearGradientBrush(ColorFromHex(start), ColorFromHex(end), 0);
        SignIn.BorderBrush = accent;
    }

    /// <summary>
    /// ConvertFromString throws for a string it cannot parse; the season table only supplies '#'
    /// colour strings.
    /// </summary>
    internal static Color ColorFromHex(string hex) => (Color)ColorConverter.ConvertFromString(hex);

    private void UserName_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        // Marked handled so Enter in the user box only moves focus to the password.
        e.Handled = true;
        Password.Focus();
    }

    private async void SignIn_Click(object sender, RoutedEventArgs e)
    {
        // The handler is async void, so the busy flag and the disabled inputs keep a second click
        // from starting another attempt while authentication awaits.
        if (busy) return;
        if (string.IsNullOrWhiteSpace(UserName.Text) || Password.SecurePassword.Length == 0)
        {
            Error.Text = QuarilioLanguage.Text("Escribe tu usuario y contraseña.");
            return;
        }
        busy = true;
        SignIn.IsEnabled = UserName.IsEnabled = Password.IsEnabled = false;
        Error.Text = QuarilioLanguage.Text("Validando acceso…");
        try
        {
            // The license is rechecked before any database work; a failed check has already
            // written its own error text.
            if (!CheckLicenseBeforeSignIn()) return;

            var connectionString = InventoryConnection.ConnectionString;
            if (string.IsNullOrWhiteSpace(connectionString))
            {
                Error.Text = QuarilioLanguage.Text("Configura la base de datos de QUARILIO antes de iniciar sesión.");
                return;
            }

            Identity = await new InitialAccessService(connectionString).AuthenticateAsync(UserName.Text, Password.Password);
            if (Identity is null)
            {
                Error.Text = QuarilioLanguage.Text("Acceso no autorizado. Verifica tus credenciales y permisos con el administrador.");
                return;
            }
            SaveRememberedUser();
            // Closing with true makes PromptForIdentity return Identity. The remembered user is
            // saved only on this successful path.
            DialogResult = true;
        }
        catch
        {
            // Any exception from the license, connection or authentication steps ends here with
            // one generic message.
            Error.Text = QuarilioLanguage.Text("No se pudo verificar el acceso. Revisa la conexión y la configuración de la base de QUARILIO.");
        }
        finally
        {
            // Runs on every exit, including the early returns and success, so the password box is
            // always emptied and the inputs re-enabled.
            Password.Clear();
            busy = false;
            SignIn.IsEnabled = UserName.IsEnabled = Password.IsEnabled = true;
        }
    }

    private static string UserPreference => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QUARILIO", "login-user.txt");

    private void LoadRememberedUser()
    {
        try
        {
            // The presence of the file alone ticks the remember box; read errors are ignored and
            // leave the fields empty.
            if (File.Exists(UserPreference))
            {
                UserName.Text = File.ReadAllText(UserPreference);
                RememberUser.IsChecked = true;
            }
        }
        catch { }
    }

    private void SaveRememberedUser()
    {
        try
        {
            // Unticking the box deletes any earlier remembered name; file errors are ignored so
            // they never block sign-in.
            if (RememberUser.IsChecked == true)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(UserPreference)!);
                File.WriteAllText(UserPreference, UserName.Text.Trim());
            }
            else if (File.Exists(UserPreference)) File.Delete(UserPreference);
        }
        catch { }
    }

    private async System.Threading.Tasks.Task ProbeStatusAsync()
    {
        VersionLabel.Text = QuarilioLanguage.Format("Versión: {0}", typeof(LoginWindow).Assembly.GetName().Version?.ToString(3) ?? "1.0.0");
        UpdateLicenseStatus();
        try
        {
            var connectionString = InventoryConnection.ConnectionString;
            if (string.IsNullOrWhiteSpace(connectionString))
            {
                ConnectionStatus.Text = QuarilioLanguage.Text("Conexión: pendiente de configurar");
                return;
            }

            await using var connection = new SqlConnection(connectionString);
            // Opening a connection and running SELECT 1 shows whether the server can be reached
            // and queried. Any exception, including a malformed connection string, reports the
            // connection as not available.
            await connection.OpenAsync();
            await using var command = new SqlCommand("SELECT 1", connection);
            await command.ExecuteScalarAsync();
            ConnectionStatus.Text = QuarilioLanguage.Text("Conexión: disponible");
        }
        catch
        {
            ConnectionStatus.Text = QuarilioLanguage.Text("Conexión: no disponible");
        }
    }

    private void UpdateLicenseStatus()
    {
        // Without a stored status the label keeps its current text.
        if (Application.Current.Properties["QuarilioLicenseStatus"] is not LicenseStatus status) return;
        // A TRIAL without an expiry date falls through to the requires-attention text.
        LicenseStatusLabel.Text = status.State switch
        {
            "TRIAL" when status.ExpiresUtc.HasValue => QuarilioLanguage.Format("Licencia: prueba hasta {0:d}", status.ExpiresUtc.Value.ToLocalTime()),
            "ACTIVE" => QuarilioLanguage.Text("Licencia: activa"),
            _ => QuarilioLanguage.Text("Licencia: requiere atención")
        };
    }

    private bool CheckLicenseBeforeSignIn()
    {
        // With no stored status there is nothing to recheck and sign-in proceeds. Otherwise the
        // license is checked again in the stored mode, which may show the activation dialog owned
        // by this window.
        if (Application.Current.Properties["QuarilioLicenseStatus"] is not LicenseStatus status) return true;
        try
        {
            LoginFlow.RequireLicense(status.Mode, this);
            UpdateLicenseStatus();
            return true;
        }
        catch (Exception)
        {
            Error.Text = QuarilioLanguage.Text("No se pudo comprobar la licencia de QUARILIO. Solicita ayuda al administrador.");
            return false;
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();

    private void ChangeLanguage_Click(object sender, RoutedEventArgs e)
    {
        if (busy) return;
        // Toggles between the two supported languages based on the current one.
        var language = QuarilioLanguage.IsEnglish ? "es" : "en";
        var target = language == "en" ? "English" : "Español";
        if (MascotDialog.Show(this, QuarilioLanguage.Format("¿Abrir el inicio de sesión en {0}?", target), QuarilioLanguage.Text("Idioma"), MessageBoxButton.YesNo, MessageBoxImage.Information) != MessageBoxResult.Yes) return;
        try
        {
            QuarilioLanguage.Save(language);
            // Closing without a DialogResult makes ShowDialog return false; ReopenForLanguage
            // tells PromptForIdentity to build a new window instead of returning null.
            ReopenForLanguage = true;
            Close();
        }
        catch (Exception ex)
        {
            Error.Text = UiMessages.Friendly(ex);
        }
    }

    /// <summary>
    /// DragMove requires a pressed mouse button, so the state is checked first.
    /// </summary>
    private void Brand_Drag(object sender, MouseButtonEventArgs e) { if (e.ButtonState == MouseButtonState.Pressed) DragMove(); }

    private void Recovery_Click(object sender, RoutedEventArgs e)
    {
        if (busy) return;
        // A button tagged "usuario" only shows the user-name help; any other sender goes on to
        // password recovery, which needs a configured connection.
        if (sender is FrameworkElement button && button.Tag as string == "usuario")
        {
            MascotDialog.Show(this, QuarilioLanguage.Text("Contacte al administrador del negocio para consultar su usuario."), QuarilioLanguage.Text("Recuperar usuario"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var connectionString = InventoryConnection.ConnectionString;
        if (string.IsNullOrWhiteSpace(connectionString))
        {
            Error.Text = QuarilioLanguage.Text("La conexión de QUARILIO no está configurada.");
            return;
        }

        var recovery = new PasswordRecoveryWindow(this, connectionString, null);
        // A true result means the password was changed, so the old password text is cleared and
        // the user is pointed back to signing in.
        if (recovery.ShowDialog() == true)
        {
            Password.Clear();
            NotificationWindow.Present(this, QuarilioLanguage.Text("Contraseña actualizada. Inicia sesión con tu nueva contraseña."), NoticeKind.Success);
            UserName.Focus();
        }
    }
}
