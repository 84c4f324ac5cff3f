using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Threading;
using GalraVia.Inventario.Services;

namespace GalraVia.Inventario.UI;

internal static class LocalDisplayPreferences
{
    static readonly string Folder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QUARILIO");

    internal static string? Read(string name)
    {
        try { return File.ReadAllText(Path.Combine(Folder, name)).Trim(); }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    internal static void Save(string name, string value)
    {
        Directory.CreateDirectory(Folder);
        var path = Path.Combine(Folder, name);
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temporary, value);
            File.Move(temporary, path, overwrite: true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    static string? lastLicenseNotice;

    internal static bool MarkLicenseNotice(string key)
    {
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
        if (!status.Permitted)
        {
            var dialog = new LicenseActivationWindow(service, mode, status);
            if (owner is not null) dialog.Owner = owner;
            if (dialog.ShowDialog() != true || dialog.ActivatedStatus is not { } activated)
                throw new InvalidOperationException("No se confirmó la activación de QUARILIO.");
            status = activated;
        }
        Application.Current.Properties["QuarilioLicenseStatus"] = status;
        return status;
    }

    public static void ShowLicenseExpiryNotice(Window owner)
    {
        if (Application.Current.Properties["QuarilioLicenseStatus"] is not LicenseStatus
            { State: "TRIAL" or "ACTIVE", ExpiresUtc: { } expires } status) return;
        var today = DateTime.Today;
        var lastDay = expires.ToLocalTime().Date;
        if (!IsWithinExpiryNotice(lastDay, today)) return;
        if (!LocalDisplayPreferences.MarkLicenseNotice(FormattableString.Invariant(
                $"{status.InstallationId}|{status.State}|{expires:O}|{today:yyyy-MM-dd}")))
            return;
        var what = status.State == "TRIAL" ? "Tu prueba de QUARILIO está por terminar."
            : "Tu licencia de QUARILIO está por vencer.";
        MascotDialog.Show(owner,
            QuarilioLanguage.Text(what) + "\n" +
            QuarilioLanguage.Format("Último día de uso: {0:d}. Puedes activar o renovar en Configuración → Licencia.", lastDay),
            QuarilioLanguage.Text("Aviso de vencimiento"),
            icon: MessageBoxImage.Warning);
    }

    internal static bool IsWithinExpiryNotice(DateTime lastDay, DateTime today)
    {
        var days = (lastDay.Date - today.Date).Days;
        return days is >= 0 and <= 3;
    }

    public static InventoryIdentity? PromptForIdentity(string? initialUser = null)
    {
        var app = Application.Current;
        while (true)
        {
            var login = new LoginWindow(initialUser);
            app.MainWindow = login;
            var accepted = login.ShowDialog() == true;
            if (accepted) return login.Identity;
            if (!login.ReopenForLanguage) return null;
            initialUser = login.EnteredUser;
            QuarilioLanguage.Initialize();
        }
    }

    public static void ReturnToLogin(ShellWindow previous, bool applyLanguage = false)
    {
        var app = Application.Current;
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
        var identity = PromptForIdentity();
        if (identity is null)
        {
            app.Shutdown();
            return;
        }
        var next = new ShellWindow(identity);
        app.MainWindow = next;
        next.Show();
        app.ShutdownMode = ShutdownMode.OnMainWindowClose;
    }
}
