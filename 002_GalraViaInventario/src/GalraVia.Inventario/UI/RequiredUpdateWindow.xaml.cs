/*
 * Decides at startup whether the app may run, using a release check signed with an RSA public key
 * embedded in the assembly. ReleaseUpdates uses a local cache file and, when a connection string
 * exists, a durable store read from SQL. If a required release is reported, this window blocks
 * startup. It downloads the installer, starts it, and then closes. Closing the window during a
 * download cancels the download instead of closing right away.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using GalraVia.Inventario.Services;

namespace GalraVia.Inventario.UI;

/// <summary>Blocks startup until the server-required release is verified and installed.</summary>
public partial class RequiredUpdateWindow : Window
{
    private readonly ReleaseUpdates updates;
    private readonly ReleaseUpdate release;
    /// <summary>
    /// Not null only while Install_Click is running. OnClosing uses it to detect a download in
    /// progress.
    /// </summary>
    private CancellationTokenSource? download;
    /// <summary>
    /// Set when the user tries to close during a download, so Install_Click closes the window once
    /// the cancelled download finishes.
    /// </summary>
    private bool exitRequested;

    private RequiredUpdateWindow(ReleaseUpdates updates, ReleaseUpdate release)
    {
        InitializeComponent();
        this.updates = updates;
        this.release = release;
        DialogPlacement.Wire(this);
        Portrait.Source = MascotExpressions.For(NoticeKind.Information);
        UpdateStatus.Text = QuarilioLanguage.Format("La versión {0} está disponible. Instálala para continuar con QUARILIO.", release.Version);
    }

    /// <summary>
    /// Returns true only when there is no embedded key or the check is verified. A required update
    /// shows the window and always returns false. An unverified check asks the user to retry, and
    /// answering No returns false.
    /// </summary>
    internal static async Task<bool> AllowStartupAsync()
    {
        var assembly = typeof(RequiredUpdateWindow).Assembly;
        using var publicKey = assembly.GetManifestResourceStream("QUARILIO_UPDATE_PUBLIC.pem");
        if (publicKey is null) return true;
        using var reader = new StreamReader(publicKey);
        using var rsa = RSA.Create();
        rsa.ImportFromPem(await reader.ReadToEndAsync());
        // Redirect responses are not followed by this client.
        using var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        var cache = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "QUARILIO", "Updates", "latest.json");
        var connection = InventoryConnection.ConnectionString;
        var updates = connection is null
            ? new ReleaseUpdates(client, rsa, cache)
            : new ReleaseUpdates(client, rsa, cache, () => SqlReleaseManifestStore.ReadDurableAsync(connection));
        var version = assembly.GetName().Version!;
        var installed = new Version(version.Major, version.Minor, version.Build);
        while (true)
        {
            var result = await updates.CheckAsync(installed);
            if (result.RequiredUpdate is { } update)
            {
                new RequiredUpdateWindow(updates, update).ShowDialog();
                return false;
            }
            if (result.Verified) return true;
            if (MascotDialog.Show(
                    QuarilioLanguage.Text("No se pudo verificar la versión obligatoria de QUARILIO. ¿Quieres reintentar?"),
                    QuarilioLanguage.Text("QUARILIO · Actualización"),
                    MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) break;
        }
        return false;
    }

    private async void Install_Click(object sender, RoutedEventArgs e)
    {
        // Cancellation has two sources: this 30-minute limit and a close request in OnClosing.
        using var operation = new CancellationTokenSource(TimeSpan.FromMinutes(30));
        download = operation;
        InstallButton.IsEnabled = false;
        DownloadProgress.Visibility = Visibility.Visible;
        UpdateStatus.Text = QuarilioLanguage.Text("Descargando y verificando el instalador…");
        string? downloaded = null;
        var started = false;
        try
        {
            var directory = Path.Combine(Path.GetTempPath(), "QUARILIO-Updates");
            Directory.CreateDirectory(directory);
            // A GUID prefix gives each attempt its own file, so a retry never reuses an earlier
            // download.
            downloaded = Path.Combine(directory, $"{Guid.NewGuid():N}-{release.FileName}");
            await using var installer = await updates.DownloadAsync(release, downloaded, operation.Token);
            // A close request that arrives after the download finishes still stops the installer
            // from starting.
            operation.Token.ThrowIfCancellationRequested();
            using var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = downloaded,
                UseShellExecute = true,
                Arguments = "/SILENT /NOCANCEL /NORESTART /NOFORCECLOSEAPPLICATIONS /JATVIXUPDATE"
            }) ?? throw new IOException("No se pudo iniciar el instalador.");
            started = true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or HttpRequestException
            or CryptographicException or System.ComponentModel.Win32Exception or OperationCanceledException)
        {
            UpdateStatus.Text = QuarilioLanguage.Text("No se pudo iniciar la actualización. Puedes reintentar o salir de QUARILIO.");
            InstallButton.Content = QuarilioLanguage.Text("Reintentar");
        }
        finally
        {
            download = null;
            DownloadProgress.Visibility = Visibility.Collapsed;
            InstallButton.IsEnabled = true;
            // Removes a download that was never started. Failures to delete are ignored.
            if (!started && downloaded is not null)
            {
                try { File.Delete(downloaded); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }
        // A cancellation caused only by the 30-minute limit leaves the window open for a retry. A
        // cancellation caused by a close request closes it.
        if (started || (operation.IsCancellationRequested && exitRequested)) Close();
    }

    private void Exit_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// The first close during a download is cancelled and passed to Install_Click. Once its finally
    /// block clears `download`, the Close it calls goes through.
    /// </summary>
    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        if (download is not null)
        {
            e.Cancel = true;
            exitRequested = true;
            download.Cancel();
        }
        base.OnClosing(e);
    }
}
