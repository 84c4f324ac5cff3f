/*
 * A dialog that takes one stock movement for one product (receive, adjust, open bottle, shot or
 * lot withdrawal), builds a StockAction with a new Guid key and hands it to StockActionRunner.
 * When the window is built with a recovery action, or a failed run leaves that same action pending
 * in the runner, the fields lock and Submit runs the identical action again with its original key.
 * LoadAsync shows the product's balance and, for withdrawals, the lots filtered by alert type.
 * While a run is in progress, busy blocks resubmitting, reloading, cancelling and closing. Saved
 * tells the caller whether the run succeeded.
 */
using Microsoft.Data.SqlClient;

using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using GalraVia.Inventario.Domain;
using GalraVia.Inventario.Services;

namespace GalraVia.Inventario.UI;

public partial class StockMovementWindow : Window
{
    /// <summary>
    /// Set only after ExecuteAsync completes without throwing.
    /// </summary>
    public bool Saved { get; private set; }
    private readonly string cs;
    private readonly InventoryIdentity user;
    private readonly Product product;
    private readonly StockActionKind kind;
    private readonly StockActionRunner runner;
    private readonly string? alertType;
    /// <summary>
    /// Once non-null, the action is fixed and SubmitAsync reuses it instead of reading the fields.
    /// It goes back to null only when a failure leaves no matching pending action.
    /// </summary>
    private StockAction? command;
    private bool busy;

    /// <summary>
    /// Receive needs CanReceive, Adjust and WithdrawLot need CanAdjust, and OpenBottle and Shot
    /// need CanOpenBottles.
    /// </summary>
    private bool CanSubmit => kind == StockActionKind.Receive ? user.CanReceive
        : kind is StockActionKind.Adjust or StockActionKind.WithdrawLot ? user.CanAdjust : user.CanOpenBottles;

    public StockMovementWindow(string connectionString, InventoryIdentity identity, Product item,
                               StockActionKind action, StockActionRunner? actionRunner = null, string? alert = null,
                               StockAction? recovery = null)
    {
        InitializeComponent();
        cs = connectionString;
        user = identity;
        product = item;
        kind = action;
        runner = actionRunner ?? new StockActionRunner(cs, user);
        alertType = alert;
        command = recovery;
        MovementTitle.Text = kind switch
        {
            StockActionKind.Receive => QuarilioLanguage.Text("Entrada de mercancía"),
            StockActionKind.Adjust => QuarilioLanguage.Text("Descontar existencias"),
            StockActionKind.OpenBottle => QuarilioLanguage.Text("Abrir botella"),
            StockActionKind.Shot => QuarilioLanguage.Text("Registrar consumo de trago"),
            _ => QuarilioLanguage.Text("Revisar lotes y registrar retiro"),
        };
        Title = "QUARILIO · " + MovementTitle.Text;
        ProductTitle.Text = product.Name + " · " + product.Barcode;
        SubmitButton.Content = kind switch
        {
            StockActionKind.Receive => QuarilioLanguage.Text("Registrar entrada"),
            StockActionKind.Adjust => QuarilioLanguage.Text("Descontar unidades"),
            StockActionKind.OpenBottle => QuarilioLanguage.Text("Abrir botella"),
            StockActionKind.Shot => QuarilioLanguage.Text("Registrar trago"),
            _ => QuarilioLanguage.Text("Registrar retiro"),
        };
        ExpiryPanel.Visibility = kind == StockActionKind.Receive ? Visibility.Visible : Visibility.Collapsed;
        ExpiryTitle.Text = product.TracksExpiry ? QuarilioLanguage.Text("Vencimiento del lote (obligatorio)")
            : QuarilioLanguage.Text("Vencimiento del lote (opcional)");
        // The chained assignment shows or hides both the lots and reason panels together.
        LotsPanel.Visibility = ReasonPanel.Visibility = kind == StockActionKind.WithdrawLot ? Visibility.Visible : Visibility.Collapsed;
        QuantityTitle.Text = kind == StockActionKind.Shot ? QuarilioLanguage.Text("Cantidad servida (ml)") : QuarilioLanguage.Text("Cantidad de unidades");
        // A shot defaults to 50 ml and takes decimals. Every other kind counts whole units, and
        // for OpenBottle the 1 cannot be edited.
        QuantityBox.Text = kind == StockActionKind.Shot ? "50" : "1";
        QuantityBox.IsReadOnly = kind == StockActionKind.OpenBottle;
        QuantityBox.Tag = kind == StockActionKind.Shot ? "Decimal" : "Digits";
        // In recovery mode the fields show the stored action and stay disabled, so the retry
        // cannot change what is sent.
        if (command is not null)
        {
            QuantityBox.Text = kind == StockActionKind.Shot
                ? command.Quantity.ToString("0.###", CultureInfo.CurrentCulture)
                : WholeInventoryUnits.Format(command.Quantity);
            ExpiryDate.SelectedDate = command.ExpiryDate;
            ReasonBox.Text = command.Reason ?? "";
            Fields.IsEnabled = false;
            SubmitButton.Content = "Verificar / reintentar";
        }
        SubmitButton.IsEnabled = CanSubmit;
        DialogPlacement.Wire(this);
        SourceInitialized += (_, _) => DesktopWindowAppearance.Apply(this);
        Loaded += async (_, _) => await LoadAsync();
        // Closing is cancelled while a run is in progress, so the window cannot go away before its
        // result is known.
        Closing += (_, e) => { if (busy) { e.Cancel = true; Status.Text = QuarilioLanguage.Text("Espera a que termine el movimiento."); } };
    }

    public async Task LoadAsync()
    {
        try
        {
            var read = new InventoryReadService(cs);
            // Reads the whole overview and picks this product; if it is missing, "not available"
            // is shown.
            var stock = (await read.OverviewAsync()).FirstOrDefault(p => p.ProductId == product.Id);
            Balance.Text = stock is null ? QuarilioLanguage.Text("Producto no disponible.")
                : QuarilioLanguage.Format("Disponibles: {0} unidades · Abierto: {1:0.###} ml · Vencidas: {2}",
                    WholeInventoryUnits.Format(stock.SealedUnits), stock.OpenMl, WholeInventoryUnits.Format(stock.ExpiredUnits));
            if (kind == StockActionKind.WithdrawLot)
            {
                var lots = await read.LotsAsync(product.Id);
                var today = DateTime.Today;
                // "VENCIDO" keeps lots that expired before today. "PROXIMO_VENCIMIENTO" keeps lots
                // expiring from today through today plus 30 days, both ends included. Lots with no
                // expiry are excluded by both, and any other alert value keeps all lots.
                LotsGrid.ItemsSource = lots.Where(l => alertType switch
                {
                    "VENCIDO" => l.ExpiryDate is { } date && date < today,
                    "PROXIMO_VENCIMIENTO" => l.ExpiryDate is { } date && date >= today && date <= today.AddDays(30),
                    _ => true,
                }).ToArray();
                // Selecting the first lot fires Lot_Changed, which fills in its units. This is
                // skipped in recovery mode so the stored quantity stays.
                if (command is null) LotsGrid.SelectedIndex = LotsGrid.Items.Count > 0 ? 0 : -1;
            }
        }
        catch (Exception exception) { Status.Text = QuarilioLanguage.Text("No se pudo consultar el saldo: ") + UiMessages.Friendly(exception); }
    }

    private void Lot_Changed(object sender, SelectionChangedEventArgs e)
    {
        // The quantity follows the selected lot, except in recovery mode, where it must stay as
        // stored.
        if (command is null && LotsGrid.SelectedItem is InventoryLot lot)
            QuantityBox.Text = WholeInventoryUnits.Format(lot.Units);
    }

    public async Task SubmitAsync()
    {
        if (busy) return;
        try
        {
            if (command is null)
            {
                var decimalAmount = kind == StockActionKind.Shot;
                var text = QuantityBox.Text.Trim();
                // A comma is turned into a point and the text is parsed with the invariant
                // culture, so "37,5" becomes 37.5. For unit kinds NumberStyles.None allows only
                // digits, so "2.5" or "-1" fails.
                if (decimalAmount) text = text.Replace(',', '.');
                var style = decimalAmount ? NumberStyles.AllowDecimalPoint : NumberStyles.None;
                // The value must be above 0, at most 1,000,000,000 and have at most three
                // decimals: 12.3456 rounds to 12.346, which differs, so it is rejected.
                if (!decimal.TryParse(text, style, CultureInfo.InvariantCulture, out var quantity)
                    || quantity <= 0 || quantity > 1_000_000_000m || decimal.Round(quantity, 3) != quantity)
                    throw new ArgumentException(decimalAmount ? QuarilioLanguage.Text("Indica un volumen positivo con hasta tres decimales.") : QuarilioLanguage.Text("Indica una cantidad entera de unidades."));
                long? lotId = null;
                string? reason = null;
                if (kind == StockActionKind.WithdrawLot)
                {
                    if (LotsGrid.SelectedItem is not InventoryLot selectedLot)
                        throw new ArgumentException(QuarilioLanguage.Text("Selecciona un lote."));
                    lotId = selectedLot.LotId;
                    reason = ReasonBox.Text.Trim();
                    if (reason.Length < 3) throw new ArgumentException(QuarilioLanguage.Text("Escribe el motivo del retiro (al menos 3 caracteres)."));
                    if (quantity > selectedLot.Units) throw new ArgumentException(QuarilioLanguage.Text("La cantidad supera las unidades del lote."));
                    // Declining returns before busy is set; the finally block still runs and Close
                    // is not reached.
                    if (MascotDialog.Show(this, $"¿Retirar {quantity:0.###} unidades de {product.Name}, lote {lotId}?\nMotivo: {reason}",
                        QuarilioLanguage.Text("Confirmar retiro de inventario"), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
                }
                // The key is created once here. Expiry is sent only for Receive, as a date with no
                // time part.
                command = new StockAction(Guid.NewGuid(), user.UserId, user.UserName, product.Id, kind, quantity,
                    kind == StockActionKind.Receive ? ExpiryDate.SelectedDate?.Date : null, lotId, reason);
            }
            busy = true;
            SubmitButton.IsEnabled = CancelButton.IsEnabled = Fields.IsEnabled = false;
            await runner.ExecuteAsync(command);
            Saved = true;
        }
        catch (Exception exception)
        {
            try
            {
                // If the runner still holds this same key as pending, the command is kept and the
                // fields locked so a retry reuses the key. Otherwise the command is dropped and
                // the fields unlocked for editing. If the pending check itself throws, the fields
                // stay locked.
                var pending = runner.Pending();
                if (pending is not null && command is not null && pending.Key == command.Key)
                {
                    Fields.IsEnabled = false;
                    SubmitButton.Content = "Verificar / reintentar";
                    Status.Text = QuarilioLanguage.Text("Resultado pendiente. Reintenta la misma operación; su clave original se conserva. ") + UiMessages.Friendly(exception);
                }
                else { command = null; Fields.IsEnabled = true; Status.Text = UiMessages.Friendly(exception); }
            }
            catch { Fields.IsEnabled = false; Status.Text = QuarilioLanguage.Text("No se pudo verificar el registro pendiente. Requiere revisión administrativa."); }
            NotificationWindow.Present(this, Status.Text, NoticeKind.Error);
        }
        finally
        {
            busy = false;
            SubmitButton.IsEnabled = CanSubmit;
            CancelButton.IsEnabled = true;
        }
        // Close runs after the finally block has cleared busy; otherwise the Closing handler would
        // cancel it.
        if (Saved) Close();
    }

    private async void Submit_Click(object sender, RoutedEventArgs e) => await SubmitAsync();
    private async void Reload_Click(object sender, RoutedEventArgs e) { if (!busy) await LoadAsync(); }
    private void Cancel_Click(object sender, RoutedEventArgs e) { if (!busy) Close(); }
}
