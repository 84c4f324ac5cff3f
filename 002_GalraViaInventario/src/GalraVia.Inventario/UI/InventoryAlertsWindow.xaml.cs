/*
 * Shows the pending inventory alerts in a grid and lets the user act on the selected one.
 * RefreshAsync loads the alerts, fills the grid, summary, empty-state panel and mascot, and
 * reports the alert count through AlertCountChanged. ResolveSelectedAsync opens a stock receipt
 * dialog for AGOTADO and BAJO_STOCK alerts and an expiry dialog for any other type, then reloads
 * and raises InventoryChanged if the dialog saved. A shared busy flag stops refresh and resolve
 * from overlapping, and UpdateAction derives the resolve button's label and enabled state from it
 * and the selection.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using GalraVia.Inventario.Services;

namespace GalraVia.Inventario.UI;

public partial class InventoryAlertsWindow : Window
{
    public event Action<int>? AlertCountChanged;
    public event Action? InventoryChanged;

    private readonly string connectionString;
    private readonly InventoryIdentity user;
    private readonly StockActionRunner actions;
    /// <summary>
    /// Set while a refresh or resolve runs; both methods return at once when it is already set.
    /// </summary>
    private bool busy;

    public InventoryAlertsWindow(
        string cs,
        InventoryIdentity? identity = null,
        StockActionRunner? runner = null)
    {
        InitializeComponent();
        DialogPlacement.Wire(this);
        // With no identity passed, the session's identity is used, and the runner created on the
        // next line shares that same user.
        user = identity ?? ApplicationSession.Require();
        actions = runner ?? new StockActionRunner(cs, user);
        AlertMascot.Source = MascotExpressions.For(NoticeKind.Warning);
        connectionString = cs;
        SourceInitialized += (_, _) => DesktopWindowAppearance.Apply(this);
        // Alerts are first loaded when the window is loaded, not in the constructor.
        Loaded += async (_, _) => await RefreshAsync();
    }

    /// <summary>
    /// Unrecognised type codes are shown unchanged as their raw code.
    /// </summary>
    public static string Describe(string type) => type switch
    {
        "AGOTADO" => QuarilioLanguage.Text("Producto agotado"),
        "BAJO_STOCK" => QuarilioLanguage.Text("Existencias bajas"),
        "VENCIDO" => QuarilioLanguage.Text("Producto vencido"),
        "PROXIMO_VENCIMIENTO" => QuarilioLanguage.Text("Próximo a vencer"),
        _ => type
    };

    public async Task RefreshAsync()
    {
        if (busy) return;
        busy = true;
        RefreshAlertsButton.IsEnabled = ResolveAlertButton.IsEnabled = false;
        try
        {
            var service = new InventoryOperations(connectionString);
            var alerts = await service.AlertsAsync();
            AlertsGrid.ItemsSource = alerts.Select(a => new InventoryAlertNotice(
                a.ProductId, a.ProductName, Describe(a.Type), a.Quantity) { Type = a.Type }).ToArray();
            AlertSummary.Text = alerts.Count == 0
                ? QuarilioLanguage.Text("No hay alertas pendientes.")
                : QuarilioLanguage.Format("{0} alerta(s) requieren atención", alerts.Count);
            EmptyState.Visibility = alerts.Count == 0
                ? Visibility.Visible
                : Visibility.Collapsed;
            // The count is only reported on success, so after a failed load listeners keep the
            // previous count.
            AlertCountChanged?.Invoke(alerts.Count);
            AlertMascot.Source = MascotExpressions.For(
                alerts.Count > 0 ? NoticeKind.Alert : NoticeKind.Success);
            AlertStatus.Text = QuarilioLanguage.Format(
                "Actualizado: {0:dd/MM/yyyy HH:mm}", DateTime.Now);
        }
        catch (Exception error)
        {
            AlertMascot.Source = MascotExpressions.For(NoticeKind.Error);
            AlertStatus.Text = QuarilioLanguage.Text("No se pudieron actualizar las alertas: ") +
                UiMessages.Friendly(error);
            NotificationWindow.Present(this, AlertStatus.Text, NoticeKind.Error);
        }
        finally
        {
            busy = false;
            RefreshAlertsButton.IsEnabled = true;
            // busy is cleared first, so UpdateAction can re-enable the resolve button when a
            // selection remains.
            UpdateAction();
        }
    }

    private void UpdateAction()
    {
        var alert = AlertsGrid.SelectedItem as InventoryAlertNotice;
        ResolveAlertButton.Content = alert?.Type switch
        {
            "AGOTADO" or "BAJO_STOCK" => QuarilioLanguage.Text("Agregar existencias"),
            "PROXIMO_VENCIMIENTO" => QuarilioLanguage.Text("Revisar lotes"),
            "VENCIDO" => QuarilioLanguage.Text("Registrar retiro"),
            _ => QuarilioLanguage.Text("Atender alerta")
        };
        // Receiving needs CanReceive, PROXIMO_VENCIMIENTO is allowed for anyone, and VENCIDO or
        // unknown types need CanAdjust; a user with CanReceive but not CanAdjust who selects a
        // VENCIDO alert gets a disabled button.
        ResolveAlertButton.IsEnabled = !busy && alert is not null && alert.Type switch
        {
            "AGOTADO" or "BAJO_STOCK" => user.CanReceive,
            _ => alert?.Type == "PROXIMO_VENCIMIENTO" || user.CanAdjust
        };
    }

    private void Selection_Changed(object sender, SelectionChangedEventArgs e) => UpdateAction();

    public async Task ResolveSelectedAsync()
    {
        if (busy || AlertsGrid.SelectedItem is not InventoryAlertNotice alert) return;

        // Stays false if a check throws or the dialog closes without saving.
        var changed = false;
        busy = true;
        UpdateAction();
        try
        {
            // Runs before any product lookup or dialog, so if it throws no dialog opens and only
            // the error notice is shown.
            actions.RequireNoPending();
            var products = new InventoryService(connectionString);
            var product = await products.FindByIdAsync(alert.ProductId)
                ?? throw new InvalidOperationException(
                    QuarilioLanguage.Text("El producto ya no está disponible."));
            if (alert.Type is "AGOTADO" or "BAJO_STOCK")
            {
                var receipt = new StockMovementWindow(
                    connectionString, user, product, StockActionKind.Receive,
                    actions, alert.Type) { Owner = this };
                receipt.ShowDialog();
                changed = receipt.Saved;
            }
            else
            {
                var expiry = new ExpiryManagementWindow(connectionString, product)
                {
                    Owner = this
                };
                expiry.ShowDialog();
                changed = expiry.Saved;
            }
        }
        catch (Exception error)
        {
            NotificationWindow.Present(this, UiMessages.Friendly(error), NoticeKind.Error);
        }
        finally
        {
            // busy must be cleared here, or the RefreshAsync below would return without reloading.
            busy = false;
            UpdateAction();
        }

        // The list reloads even when resolving failed or was cancelled, so it reflects current
        // stock.
        await RefreshAsync();
        if (changed)
        {
            InventoryChanged?.Invoke();
            NotificationWindow.Present(this,
                QuarilioLanguage.Text("Movimiento registrado. Las alertas se han actualizado con las existencias actuales."),
                NoticeKind.Success);
        }
    }

    private async void Resolve_Click(object sender, RoutedEventArgs e) => await ResolveSelectedAsync();

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await RefreshAsync();

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
