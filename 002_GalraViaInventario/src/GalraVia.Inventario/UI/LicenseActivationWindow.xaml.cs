/*
 * Shows a modal license-activation dialog for STANDARD or SERVER mode. It displays the current
 * license state and installation ID, and lets the user copy the ID, paste a serial or open the
 * license website. On Activate it calls the service's Activate and then Check. ActivatedStatus is
 * set only when that re-check reports ACTIVE. Until then the Closing handler refuses to close the
 * window unless the caller passed allowCancel, so callers read ActivatedStatus after ShowDialog
 * returns true.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using GalraVia.Inventario.Services;

namespace GalraVia.Inventario.UI;

public partial class LicenseActivationWindow : Window
{
    /// <summary>
    /// Used as the button tooltip, as the address handed to the shell, and as the fallback text
    /// when no browser can be started.
    /// </summary>
    const string WebsiteUrl = "https://licencias.example/producto/";
    readonly CommercialLicenseService? service;
    readonly string mode;

    public LicenseStatus? ActivatedStatus { get; private set; }

    public LicenseActivationWindow(CommercialLicenseService service, string mode,
        LicenseStatus current, bool allowCancel = false)
    {
        // Only these two mode strings are accepted; any other value throws before
        // InitializeComponent runs.
        if (mode is not ("STANDARD" or "SERVER"))
            throw new ArgumentException("La licencia se activa en el equipo principal.", nameof(mode));
        InitializeComponent();
        LicenseWebsite.ToolTip = WebsiteUrl;
        this.service = service;
        this.mode = mode;
        InstallationId.Text = current.InstallationId;
        CancelRenewal.Visibility = allowCancel ? Visibility.Visible : Visibility.Collapsed;
        // While allowCancel is false, every close attempt, including setting DialogResult, is
        // cancelled until ActivatedStatus is non-null. Activate_Click therefore assigns
        // ActivatedStatus before it sets DialogResult.
        Closing += (_, args) => args.Cancel = !allowCancel && ActivatedStatus is null;
        ActivationMascot.Source = MascotExpressions.For(NoticeKind.Information);
        LicenseState.Text = current.State switch
        {
            "ACTIVE" => QuarilioLanguage.Text("Estado actual · Licencia activa"),
            "TRIAL" => QuarilioLanguage.Text("Estado actual · Prueba activa"),
            _ => QuarilioLanguage.Text("Estado actual · Activación pendiente")
        };
        // The expiry date is appended in local time after the translated status message; a status
        // without ExpiresUtc shows the message alone.
        LicenseReason.Text = QuarilioLanguage.Text(current.Message) + (current.ExpiresUtc is { } expires
            ? " " + QuarilioLanguage.Format("Fecha de vencimiento: {0:g}.", expires.ToLocalTime())
            : "");
        DeviceName.Text = QuarilioLanguage.Format("Equipo · {0}", Environment.MachineName);
        DialogPlacement.Wire(this);
        Loaded += (_, _) => SerialInput.Focus();
    }

    void InstallationId_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e) =>
        InstallationId.SelectAll();

    void CopyId_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Clipboard access throws ExternalException when the clipboard cannot be opened; that
            // case becomes a retry message instead of an unhandled error.
            Clipboard.SetText(InstallationId.Text);
            Feedback.Text = QuarilioLanguage.Text("ID de instalación copiado.");
        }
        catch (ExternalException)
        {
            Feedback.Text = QuarilioLanguage.Text("No se pudo copiar el ID. Inténtalo otra vez.");
        }
    }

    void PasteSerial_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var serial = Clipboard.GetText().Trim();
            // An empty clipboard or text longer than the box's MaxLength leaves the current serial
            // unchanged and only shows a hint.
            if (serial.Length == 0 || serial.Length > SerialInput.MaxLength)
            {
                Feedback.Text = QuarilioLanguage.Text(
                    "Copia un serial de licencia válido y vuelve a pegarlo.");
                return;
            }
            SerialInput.Text = serial;
            Feedback.Text = "";
        }
        catch (ExternalException)
        {
            Feedback.Text = QuarilioLanguage.Text("No se pudo pegar el serial. Inténtalo otra vez.");
        }
    }

    void LicenseWebsite_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // UseShellExecute is needed so the URL is opened by the system's default handler; the
            // returned Process, possibly null, is disposed at once.
            using var _ = Process.Start(new ProcessStartInfo(WebsiteUrl) { UseShellExecute = true });
        }
        catch (Win32Exception exception)
        {
            UiMessages.Friendly(exception);
            Feedback.Text = QuarilioLanguage.Format(
                "No se pudo abrir el navegador. Abre esta dirección: {0}", WebsiteUrl);
        }
    }

    void Activate_Click(object sender, RoutedEventArgs e)
    {
        var serial = SerialInput.Text.Trim();
        if (serial.Length == 0)
        {
            Feedback.Text = QuarilioLanguage.Text("Ingresa el serial de licencia.");
            SerialInput.Focus();
            return;
        }
        try
        {
            // Activation is confirmed by a fresh Check in the same mode. A non-ACTIVE result such
            // as TRIAL throws InvalidOperationException, which falls to the last catch and shows
            // the save-failure text.
            service!.Activate(serial, mode);
            var checkedStatus = service.Check(mode);
            if (checkedStatus.State != "ACTIVE") throw new InvalidOperationException("No se confirmó la licencia.");
            ActivatedStatus = checkedStatus;
        }
        catch (LicenseValidityReductionException exception)
        {
            // This exception's own message is translated and shown, and the window stays open for
            // another attempt.
            Feedback.Text = QuarilioLanguage.Text(exception.Message);
            return;
        }
        catch (Exception exception) when (exception is ArgumentException or FormatException or UnauthorizedAccessException)
        {
            // Argument, format and access errors point the user to the serial's validity, term,
            // machine and mode.
            UiMessages.Friendly(exception);
            Feedback.Text = QuarilioLanguage.Text(
                "Verifica que el serial sea válido, esté vigente y corresponda a este equipo y modalidad.");
            return;
        }
        catch (Exception exception)
        {
            UiMessages.Friendly(exception);
            Feedback.Text = QuarilioLanguage.Text(
                "No se pudo guardar la activación. Inténtalo otra vez o contacta con soporte.");
            return;
        }
        // Reached only after ActivatedStatus is set, so the Closing handler lets this close go
        // through.
        DialogResult = true;
    }
}
