/*
 * Backs a settings screen that loads business details, their change history, the logo and the
 * table list from three database services. It lets the user save edited business data, replace or
 * remove the logo, add tables, review and renew the installation license, switch language and open
 * the compensation policy window. A single busy flag keeps the save, logo, table and renewal
 * handlers from overlapping. The loaded snapshot in current is the baseline for spotting unsaved
 * edits, which gates reloading, saving and changing language. Business and logo saves send the
 * revision read at load time, and each successful write rereads the data to pick up the new
 * revision.
 */
using System.Windows;
using System.Windows.Controls;
using GalraVia.Inventario.Services;

namespace GalraVia.Inventario.UI;

public partial class SetupView : UserControl
{
    private readonly SessionSettingsService business =
        new(InventoryConnection.RequiredConnectionString);
    private readonly StaffAdministrationService staff =
        new(InventoryConnection.RequiredConnectionString);
    private readonly BusinessLogoService logos =
        new(InventoryConnection.RequiredConnectionString);
    /// <summary>
    /// Revision of the stored logo as last read; it is sent with each logo save and replaced by the
    /// revision read back afterwards.
    /// </summary>
    private int logoRevision;
    /// <summary>
    /// Last loaded business settings; it stays null until a load succeeds, which makes
    /// HasUnsavedChanges false and blocks saving.
    /// </summary>
    private BusinessSettings? current;
    private bool busy;
    /// <summary>
    /// Idempotency key for the business save, kept across retries while the form content in
    /// signature stays the same.
    /// </summary>
    private Guid? saveKey;
    private string? signature;

    public SetupView()
    {
        InitializeComponent();
        // Index 1 is selected when the preferred language is "en", otherwise index 0.
        LanguageChoice.SelectedIndex = QuarilioLanguage.Preferred == "en" ? 1 : 0;
        Loaded += async (_, _) =>
        {
            // Loaded can fire each time the control re-enters the visual tree, so reloading is
            // skipped while an operation runs or edits are pending; this keeps typed values from
            // being overwritten.
            if (!busy && !HasUnsavedChanges()) await LoadAsync();
        };
    }

    private async void ChangeLanguage_Click(object sender, RoutedEventArgs e)
    {
        // Returns when no tagged item is selected, the view is not hosted in a ShellWindow, or the
        // choice matches the current language.
        if (LanguageChoice.SelectedItem is not ComboBoxItem { Tag: string selected }
            || Window.GetWindow(this) is not ShellWindow shell
            || QuarilioLanguage.IsEnglish == (selected == "en")) return;
        // Changing language closes the session, so pending or in-flight business edits would be
        // lost.
        if (busy || HasUnsavedChanges())
        {
            NotificationWindow.Present(shell, QuarilioLanguage.Text("Guarda los cambios de Configuración antes de cambiar el idioma."), NoticeKind.Warning);
            return;
        }
        if (MascotDialog.Show(shell,
                QuarilioLanguage.Text("Al cambiar el idioma se cerrará tu sesión y se abrirá el inicio de sesión en el idioma elegido."),
                QuarilioLanguage.Text("Cambiar idioma"),
                MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
            await shell.CloseSessionAsync(selected);
    }

    /// <summary>
    /// Compares trimmed field text with the loaded values, so "Café " against a stored "Café"
    /// counts as unchanged. Reason is not compared, so editing only the reason is not a change.
    /// </summary>
    private bool HasUnsavedChanges() => current is not null
        && (BusinessName.Text.Trim() != current.Name
            || BusinessAddress.Text.Trim() != current.Address
            || BusinessPhone.Text.Trim() != current.Phone
            || Footer.Text.Trim() != current.ReceiptFooter
            || Jurisdiction.Text.Trim() != current.TaxJurisdiction);

    /// <summary>
    /// Reads settings, then the logo, then the tables, one after another. If a later read fails,
    /// the fields filled before it keep their new values and current is already replaced.
    /// </summary>
    private async Task LoadAsync()
    {
        try
        {
            var result = await business.ReadAsync();
            current = result.Current;
            History.ItemsSource = result.History;
            BusinessName.Text = current.Name;
            BusinessAddress.Text = current.Address;
            BusinessPhone.Text = current.Phone;
            Footer.Text = current.ReceiptFooter;
            Jurisdiction.Text = current.TaxJurisdiction;
            var logo = await logos.ReadAsync();
            logoRevision = logo.Revision;
            BusinessLogoPreview.Source = BusinessLogoImage.Load(logo.Image);
            Tables.ItemsSource = await staff.TablesAsync(true);
            Status.Text = QuarilioLanguage.Text("Configuración actualizada.");
        }
        catch (Exception error)
        {
            Status.Text = QuarilioLanguage.Text("No se pudo cargar la configuración.");
            NotificationWindow.Present(Window.GetWindow(this), UiMessages.Friendly(error), NoticeKind.Error);
        }
    }

    private async void SaveBusiness_Click(object sender, RoutedEventArgs e)
    {
        if (busy || current is null) return;
        if (!HasUnsavedChanges())
        {
            Status.Text = "No hay cambios en los datos del negocio para guardar.";
            NotificationWindow.Present(Window.GetWindow(this), Status.Text, NoticeKind.Information);
            return;
        }
        busy = true;
        try
        {
            // The key follows the exact form content, revision and reason included. Retrying after
            // a failure with nothing edited resends the same key, while any edit makes a new one.
            var body = $"{current.Revision}|{BusinessName.Text}|{BusinessAddress.Text}|{BusinessPhone.Text}|{Footer.Text}|{Jurisdiction.Text}|{Reason.Text}";
            if (body != signature) { saveKey = Guid.NewGuid(); signature = body; }
            await business.SaveBusinessAsync(saveKey!.Value, current.Revision, BusinessName.Text,
                BusinessAddress.Text, BusinessPhone.Text, Footer.Text, Jurisdiction.Text, Reason.Text);
            // Cleared after success so the next save starts with a fresh key.
            saveKey = null; signature = null;
            // The reload brings in the new revision and history entry, so a later save is checked
            // against the stored revision.
            await LoadAsync();
            Status.Text = QuarilioLanguage.Text("Datos del negocio guardados. Los recibos históricos no cambiaron.");
        }
        catch (Microsoft.Data.SqlClient.SqlException error) when (error.Number == 51708)
        { saveKey = null; signature = null; await LoadAsync(); Status.Text = QuarilioLanguage.Text("Los datos del negocio ya están guardados."); NotificationWindow.Present(Window.GetWindow(this), Status.Text, NoticeKind.Information); }
        catch (Exception error)
        {
            Status.Text = QuarilioLanguage.Text("No se guardaron los datos del negocio.");
            NotificationWindow.Present(Window.GetWindow(this), UiMessages.Friendly(error), NoticeKind.Error);
        }
        finally
        {
            busy = false;
        }
    }

    private void LicensePanel_Loaded(object sender, RoutedEventArgs e)
        => RefreshLicense();

    private void RefreshLicense()
    {
        LicenseDeviceId.Clear();
        RenewLicense.IsEnabled = CopyLicenseId.IsEnabled = false;
        LicenseMode.Text = string.Empty;
        LicenseTime.Text = QuarilioLanguage.Text("No se pudo consultar la licencia de este equipo.");
        if (Application.Current.Properties["QuarilioLicenseStatus"] is not LicenseStatus status) return;
        // Controls are reset to the failure state above before this point, so an early return or
        // an exception leaves the "could not query" text and the disabled buttons in place.
        try
        {
            var current = LicenseIssuerConfiguration.Open().Check(status.Mode);
            // Renewal is offered only for the STANDARD and SERVER modes.
            RenewLicense.IsEnabled = current.Mode == "STANDARD" || current.Mode == "SERVER";
            LicenseDeviceId.Text = current.InstallationId;
            CopyLicenseId.IsEnabled = LicenseDeviceId.Text.Length > 0;
            var state = current.State switch
            {
                "TRIAL" => QuarilioLanguage.Text("Prueba de 10 días"),
                "ACTIVE" => QuarilioLanguage.Text("Licencia activada"),
                "EXPIRED" => QuarilioLanguage.Text("Licencia vencida"),
                _ => QuarilioLanguage.Text("Requiere revisión")
            };
            var product = current.Mode == "SERVER" ? QuarilioLanguage.Text("Servidor") : QuarilioLanguage.Text("Estándar");
            LicenseMode.Text = $"{state} · {product}";
            // With an expiry date the remaining time is described; without one, the checker's own
            // message is shown through the language lookup.
            LicenseTime.Text = current.ExpiresUtc is { } expires
                ? DescribeLicenseTime(expires, current.Permitted)
                : QuarilioLanguage.Text(current.Message);
        }
        catch (Exception error) { _ = UiMessages.Friendly(error); }
    }

    private async void RenewLicense_Click(object sender, RoutedEventArgs e)
    {
        // owner is bound here because the catch block also uses it for its notification.
        if (busy || Window.GetWindow(this) is not { } owner
            || Application.Current.Properties["QuarilioLicenseStatus"] is not LicenseStatus previous) return;
        busy = true;
        try
        {
            // The permission check runs before the dialog opens; if it fails, the error is shown
            // and the finally block clears busy.
            await SecurityAccess.RequireCurrentPermissionAsync(InventoryConnection.RequiredConnectionString, "module.configuracion");
            var issuer = LicenseIssuerConfiguration.Open();
            var window = new LicenseActivationWindow(issuer, previous.Mode, issuer.Check(previous.Mode), true) { Owner = owner };
            // A cancelled dialog or one with no activated status returns here, and finally still
            // clears busy.
            if (window.ShowDialog() != true || window.ActivatedStatus is not { } activated) return;
            // The new status is stored application-wide so RefreshLicense and other readers of
            // this property see it.
            Application.Current.Properties["QuarilioLicenseStatus"] = activated;
            RefreshLicense();
            NotificationWindow.Present(owner, QuarilioLanguage.Text("Licencia activada correctamente."), NoticeKind.Success);
        }
        catch (Exception error)
        {
            NotificationWindow.Present(owner, UiMessages.Friendly(error), NoticeKind.Error);
        }
        finally { busy = false; }
    }

    /// <summary>
    /// Days are counted between local calendar dates, ignoring time of day. If the local expiry
    /// date is three days after today, the result is "Quedan 3 días". A count of 0 or below while
    /// still permitted gives "until the end of today". When not permitted, the expired text is used
    /// whatever the count.
    /// </summary>
    private static string DescribeLicenseTime(DateTimeOffset expires, bool permitted)
    {
        var localDate = expires.ToLocalTime().Date;
        var days = (localDate - DateTime.Today).Days;
        if (!permitted) return QuarilioLanguage.Format("Venció el {0:d}.", localDate);
        return days switch
        {
            > 1 => QuarilioLanguage.Format("Quedan {0} días. Último día de uso: {1:d}.", days, localDate),
            1 => QuarilioLanguage.Format("Queda 1 día. Último día de uso: {0:d}.", localDate),
            _ => QuarilioLanguage.Format("Disponible hasta el final de hoy, {0:d}.", localDate)
        };
    }

    private void CopyLicenseId_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The clipboard can be held by another process, and the failure then surfaces as an
            // ExternalException.
            Clipboard.SetText(LicenseDeviceId.Text);
            NotificationWindow.Present(Window.GetWindow(this), "ID de instalación copiado.", NoticeKind.Success);
        }
        catch (System.Runtime.InteropServices.ExternalException)
        {
            NotificationWindow.Present(Window.GetWindow(this), "No se pudo copiar el ID. Inténtalo otra vez.", NoticeKind.Warning);
        }
    }

    private async void AddTable_Click(object sender, RoutedEventArgs e)
    {
        if (busy) return;
        busy = true;
        try
        {
            // A non-numeric capacity is raised as ArgumentException so it takes the same error
            // path as service failures.
            if (!int.TryParse(Capacity.Text, out var persons))
                throw new ArgumentException(QuarilioLanguage.Text("Indica una capacidad válida."));
            await staff.AddTableAsync(TableName.Text, ZoneName.Text, persons, true);
            Tables.ItemsSource = await staff.TablesAsync(true);
            // Only the name is cleared; zone and capacity stay filled for the next entry.
            TableName.Clear();
            Status.Text = QuarilioLanguage.Text("Mesa agregada y disponible en Servicio.");
        }
        catch (Exception error)
        {
            Status.Text = QuarilioLanguage.Text("No se pudo completar la operación.");
            NotificationWindow.Present(Window.GetWindow(this), UiMessages.Friendly(error), NoticeKind.Error);
        }
        finally { busy = false; }
    }

    private async void SelectLogo_Click(object sender, RoutedEventArgs e)
    {
        // Checked before the file dialog opens; SaveLogoAsync checks again before it writes.
        if (busy) return;
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = QuarilioLanguage.Text("Seleccionar logo del negocio"),
            Filter = "Imágenes|*.png;*.jpg;*.jpeg;*.bmp",
            CheckFileExists = true
        };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
        // Import failures are reported here, while SaveLogoAsync reports its own save errors.
        try { await SaveLogoAsync(BusinessLogoImage.Import(dialog.FileName, 600)); }
        catch (Exception error) { NotificationWindow.Present(Window.GetWindow(this), UiMessages.Friendly(error), NoticeKind.Error); }
    }

    /// <summary>
    /// Passing null asks the service to remove the current logo.
    /// </summary>
    private async void RemoveLogo_Click(object sender, RoutedEventArgs e) => await SaveLogoAsync(null);

    private async Task SaveLogoAsync(byte[]? image)
    {
        if (busy) return;
        busy = true;
        try
        {
            await logos.SaveAsync(image, logoRevision);
            // Rereading after the save updates both the revision for the next save and the preview
            // from what was actually stored.
            var saved = await logos.ReadAsync();
            logoRevision = saved.Revision;
            BusinessLogoPreview.Source = BusinessLogoImage.Load(saved.Image);
            NotificationWindow.Present(Window.GetWindow(this),
                image is null ? QuarilioLanguage.Text("Logo retirado. Los comprobantes anteriores conservan su imagen.") : QuarilioLanguage.Text("Logo guardado. Se usará en nuevos recibos, precuentas e informes."), NoticeKind.Success);
        }
        catch (Exception error)
        {
            NotificationWindow.Present(Window.GetWindow(this), UiMessages.Friendly(error), NoticeKind.Error);
        }
        finally { busy = false; }
    }

    private void Policies_Click(object sender, RoutedEventArgs e)
    {
        // Opens a modal window with its own service instance and the session returned by
        // ApplicationSession.Require.
        new CompensationSettingsWindow(
            new ServiceStaffService(InventoryConnection.RequiredConnectionString),
            ApplicationSession.Require())
        { Owner = Window.GetWindow(this) }.ShowDialog();
    }
}
