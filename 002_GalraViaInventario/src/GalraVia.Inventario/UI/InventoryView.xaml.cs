/*
 * A WPF user control that shows one inventory grid and switches it between products, bottles,
 * movements, expiry, audit and alerts queries. It enables stock actions for the selected product
 * according to the identity's permissions. ShowAsync reloads rows and tags each read with a
 * version, so a slower earlier read is discarded instead of replacing a newer one; selection
 * lookups use a second counter the same way. The action methods share a busy flag that disables
 * buttons and blocks reentry, check for a pending stock action, open a modal window and reload the
 * view when it saves. A 20-second timer refreshes the alert badge while no action runs, and column
 * generation hides id columns, translates headers and sets widths and formats.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using GalraVia.Inventario.Services;
using GalraVia.Inventario.UI;

namespace GalraVia.Inventario.UI;

public partial class InventoryView : UserControl
{
    private readonly InventoryIdentity session;
    private readonly ProductPhotoStore photos;
    private readonly StockActionRunner actions;
    /// <summary>
    /// Connection string read once in the constructor and passed to every service, diagnostics
    /// query and window created here.
    /// </summary>
    private readonly string cs;
    /// <summary>
    /// Started on Loaded and stopped on Unloaded, so alert polling runs only while the control is
    /// in the visual tree.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer alertTimer = new() { Interval = TimeSpan.FromSeconds(20) };
    private GalraVia.Inventario.Domain.Product? selectedProduct;
    /// <summary>
    /// One of the keys handled by ShowAsync's switch and compared with each navigation button's
    /// Tag; column generation also reads it to pick per-view rules.
    /// </summary>
    private string currentView = "products";
    /// <summary>
    /// Incremented by every ShowAsync call, which captures it. Example: clicking Bottles then Audit
    /// gives versions 1 and 2; if the bottles read finishes last, 1 != 2 and its rows are dropped.
    /// </summary>
    private int readVersion;
    /// <summary>
    /// Guards product lookups after a selection change; ShowAsync also increments it, so a lookup
    /// started against the old rows cannot set selectedProduct.
    /// </summary>
    private int selectionVersion;
    /// <summary>
    /// True while code sets ItemsSource or SelectedItem, so the SelectionChanged handler ignores
    /// selections made by code.
    /// </summary>
    private bool bindingRows;
    /// <summary>
    /// Set by the modal action methods for their whole run; it disables actions, skips timer ticks
    /// and ignores grid selection changes.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Prevents overlapping alert reads, since both the timer and ShowAsync call
    /// RefreshAlertsAsync.
    /// </summary>
    private bool readingAlerts;
    /// <summary>
    /// The single open alerts window, or null when none is open.
    /// </summary>
    private InventoryAlertsWindow? alertsWindow;

    /// <summary>
    /// Optional collaborators default to new instances; the default runner is built from the
    /// connection string and the identity.
    /// </summary>
    public InventoryView(InventoryIdentity identity, ProductPhotoStore? photoStore = null, StockActionRunner? runner = null)
    {
        InitializeComponent();
        session = identity;
        cs = InventoryConnection.RequiredConnectionString;
        photos = photoStore ?? new ProductPhotoStore();
        actions = runner ?? new StockActionRunner(cs, identity);
        // Runs before any data loads, so with no selection every product action starts disabled.
        UpdateActions();
        // Each Loaded event restarts the timer and reloads the current view, which is "products"
        // at first.
        Loaded += async (_,_) => { alertTimer.Start(); await ShowAsync(currentView); };
        Unloaded += (_, _) => alertTimer.Stop();
        // Ticks arriving while an action is busy are skipped rather than queued.
        alertTimer.Tick += async (_, _) => { if (!busy) await RefreshAlertsAsync(); };
    }

    /// <summary>
    /// Shows the message in the status bar and as a popup; the error flag only chooses the notice
    /// kind.
    /// </summary>
    private void Feedback(string message, bool error = false)
    {
        StatusText.Text = message;
        NotificationWindow.Present(Window.GetWindow(this), message, error ? NoticeKind.Error : NoticeKind.Success);
    }
    /// <summary>
    /// If the pending-action query itself fails, the recover button is shown with the error text
    /// instead of being hidden.
    /// </summary>
    private void CheckPending()
    {
        try
        {
            var pending = actions.Pending();
            RecoverButton.Visibility = pending == null ? Visibility.Collapsed : Visibility.Visible;
            PendingBanner.Text = pending == null ? "" : QuarilioLanguage.Text("Movimiento pendiente de verificación. ");
        }
        catch (Exception ex)
        {
            RecoverButton.Visibility = Visibility.Visible;
            PendingBanner.Text = UiMessages.Friendly(ex);
        }
    }
    /// <summary>
    /// Updates badge text, tooltip and accessible name together; the alerts window also calls this
    /// through its AlertCountChanged event.
    /// </summary>
    private void SetAlertCount(int count)
    {
        AlertCountText.Text = count.ToString();
        AlertsNavigation.ToolTip = QuarilioLanguage.Format("{0} alerta(s) de inventario", count);
        System.Windows.Automation.AutomationProperties.SetName(AlertsNavigation, QuarilioLanguage.Format("{0} alertas de inventario", count));
    }
    /// <summary>
    /// A second call while a read is running returns at once without waiting for the first.
    /// </summary>
    private async Task RefreshAlertsAsync()
    {
        if (readingAlerts) return;
        readingAlerts = true;
        try
        {
            var alerts = await new InventoryOperations(cs).AlertsAsync(5m, 30);
            SetAlertCount(alerts.Count);
        }
        catch
        {
            // Failures are swallowed and shown as "!" in the badge in place of a count.
            AlertCountText.Text = "!";
        }
        finally { readingAlerts = false; }
    }
    /// <summary>
    /// Product actions need not busy, a selection and the matching permission; New needs only not
    /// busy plus the permission, and Lots needs no permission.
    /// </summary>
    private void UpdateActions()
    {
        var canActOnProduct = !busy && selectedProduct != null;
        NewProductButton.IsEnabled = !busy && session.CanManageProducts;
        EditProductButton.IsEnabled = canActOnProduct && session.CanManageProducts;
        ReceiveButton.IsEnabled = canActOnProduct && session.CanReceive;
        AdjustButton.IsEnabled = canActOnProduct && session.CanAdjust;
        OpenBottleButton.IsEnabled = ShotButton.IsEnabled = canActOnProduct && session.CanOpenBottles;
        LotsButton.IsEnabled = canActOnProduct;
        SelectedProductLabel.Text = selectedProduct == null ? "Selecciona un producto para habilitar sus acciones." : "Seleccionado: " + selectedProduct.Name + " · Código: " + selectedProduct.Barcode;
    }
    private async Task<bool> ShowAsync(string view)
    {
        int version = ++readVersion;
        // The selected id is kept only when reloading the same view; switching views drops the
        // selection.
        int? keep = currentView == view ? selectedProduct?.Id : null;
        currentView = view;
        // The button whose Tag matches the view gets the primary style. "alerts" has no button in
        // this list, so none is highlighted for it.
        foreach (var button in new[] { ProductsNavigation, BottlesNavigation, MovementsNavigation, ExpiryNavigation, AuditNavigation })
            button.Style = (Style)FindResource(button.Tag?.ToString() == view ? "JatPrimaryButton" : "JatButton");
        try
        {
            var read = new InventoryReadService(cs);
            System.Collections.IEnumerable rows;
            switch (view)
            {
                case "products": ViewTitle.Text = QuarilioLanguage.Text("Productos y existencias"); rows = await read.OverviewAsync(); break;
                case "bottles": ViewTitle.Text = QuarilioLanguage.Text("Botellas abiertas (ml restantes)"); rows = await read.BottlesAsync(); break;
                case "movements": ViewTitle.Text = QuarilioLanguage.Text("Últimos movimientos"); rows = await read.MovementsAsync(150); break;
                case "expiry": ViewTitle.Text = QuarilioLanguage.Text("Vencimientos por producto · selecciona para gestionar sus lotes"); rows = await new InventoryDiagnostics(cs).ExpiringProductsAsync(); break;
                case "audit": ViewTitle.Text = QuarilioLanguage.Text("Auditoría de existencias"); rows = await new InventoryDiagnostics(cs).AuditAsync(); break;
                case "alerts": ViewTitle.Text = QuarilioLanguage.Text("Alertas de inventario"); rows = await new InventoryOperations(cs).AlertsAsync(5m, 30); break;
                // Unknown keys throw and are reported by the catch below like a failed read.
                default: throw new ArgumentException("Consulta desconocida.");
            }
            // A newer ShowAsync started during the await, so these rows are stale and nothing is
            // bound.
            if (version != readVersion) return false;
            bindingRows = true;
            InventoryGrid.ItemsSource = rows;
            bindingRows = false;
            // Selection is cleared and the selection counter bumped so any lookup still in flight
            // for the old rows is ignored.
            selectedProduct = null;
            selectionVersion++;
            UpdateActions();
            var count = InventoryGrid.Items.Count;
            EmptyMessage.Visibility = count == 0 ? Visibility.Visible : Visibility.Collapsed;
            EmptyMessage.Text = view == "products" ? "No hay productos. Pulsa Nuevo producto para registrar el primero." : "No hay registros para esta consulta.";
            // Row types differ per view, so the previous product's row is found by reflecting on a
            // ProductId property; rows without an int ProductId never match.
            if (keep is int id)
            {
                bindingRows = true;
                InventoryGrid.SelectedItem = rows.Cast<object>().FirstOrDefault(item => item.GetType().GetProperty("ProductId")?.GetValue(item) is int rowId && rowId == id);
                bindingRows = false;
                if (InventoryGrid.SelectedItem != null)
                {
                    // The product is fetched fresh and the read version checked again, since
                    // another reload may have begun during this await.
                    var product = await new InventoryService(cs).FindByIdAsync(id, default, false);
                    if (version != readVersion) return false;
                    selectedProduct = product;
                    UpdateActions();
                }
            }
            StatusText.Text = QuarilioLanguage.Format("{0} registro(s) · Datos actuales de SQL", count);
            CheckPending();
            await RefreshAlertsAsync();
            return true;
        }
        catch (Exception ex)
        {
            // Resets the flag in case the exception occurred while rows were being bound.
            bindingRows = false;
            Feedback(QuarilioLanguage.Text("No se pudo actualizar Inventario: ") + UiMessages.Friendly(ex), true);
            return false;
        }
    }
    /// <summary>
    /// Clears the selection first, so actions stay disabled until the product lookup finishes.
    /// </summary>
    private async void InventoryGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (bindingRows || busy) return;
        int version = ++selectionVersion;
        selectedProduct = null;
        UpdateActions();
        // Rows without an int ProductId, such as some diagnostic rows, leave no product selected.
        if (InventoryGrid.SelectedItem?.GetType().GetProperty("ProductId")?.GetValue(InventoryGrid.SelectedItem) is not int id) return;
        try
        {
            var product = await new InventoryService(cs).FindByIdAsync(id, default, false);
            if (version != selectionVersion) return;
            selectedProduct = product;
            UpdateActions();
            // In the expiry view, selecting a row opens lot management directly.
            if (currentView == "expiry") await ManageExpiryAsync();
        }
        catch (Exception ex) { Feedback(UiMessages.Friendly(ex), true); }
    }
    private async Task ManageExpiryAsync()
    {
        if (busy) return;
        busy = true;
        UpdateActions();
        try
        {
            // A pending stock action stops the window from opening; the exception is reported
            // through Feedback.
            actions.RequireNoPending();
            var window = new ExpiryManagementWindow(cs, RequireSelected()) { Owner = Window.GetWindow(this) };
            window.ShowDialog();
            if (window.Saved) { await ShowAsync(currentView); await RefreshAlertsAsync(); }
        }
        catch (Exception ex) { Feedback(UiMessages.Friendly(ex), true); }
        finally { busy = false; UpdateActions(); }
    }
    /// <summary>
    /// The exception message is shown to the user by each caller's catch.
    /// </summary>
    private Domain.Product RequireSelected() => selectedProduct ?? throw new InvalidOperationException("Selecciona un producto de la tabla.");
    /// <summary>
    /// With create true no product is loaded and the optional code is handed to the editor;
    /// otherwise the selected product is reread so the editor gets current data.
    /// </summary>
    private async Task EditAsync(bool create, string? code = null)
    {
        if (busy) return;
        busy = true;
        UpdateActions();
        try
        {
            actions.RequireNoPending();
            await actions.RequirePermissionAsync("products");
            var product = create ? null : await new InventoryService(cs).FindByIdAsync(RequireSelected().Id, default, false)
                ?? throw new InvalidOperationException("El producto ya no está disponible.");
            var window = new ProductEditorWindow(cs, session, product, code, photos, actions) { Owner = Window.GetWindow(this) };
            window.ShowDialog();
            if (window.Saved)
            {
                // ShowAsync clears the selection, so the saved product is restored afterwards and
                // its row selected with bindingRows set to avoid a second lookup.
                await ShowAsync("products");
                selectedProduct = window.SavedProduct;
                bindingRows = true;
                InventoryGrid.SelectedItem = InventoryGrid.Items.Cast<StockOverview>().FirstOrDefault(p => p.ProductId == selectedProduct?.Id);
                bindingRows = false;
                Feedback("Producto guardado.");
            }
        }
        catch (Exception ex) { Feedback(UiMessages.Friendly(ex), true); }
        finally { busy = false; UpdateActions(); CheckPending(); }
    }
    /// <summary>
    /// A recovery resumes the pending action itself, so it skips the pending check and loads that
    /// action's product by id instead of using the selection.
    /// </summary>
    private async Task MovementAsync(StockActionKind kind, StockAction? recovery = null)
    {
        if (busy) return;
        busy = true;
        UpdateActions();
        try
        {
            if (recovery == null) actions.RequireNoPending();
            var product = recovery == null ? RequireSelected() : await new InventoryService(cs).FindByIdAsync(recovery.ProductId, default, true)
                ?? throw new InvalidOperationException("Producto pendiente no disponible.");
            var window = new StockMovementWindow(cs, session, product, kind, actions, null, recovery) { Owner = Window.GetWindow(this) };
            window.ShowDialog();
            if (window.Saved) { await ShowAsync(currentView); Feedback("Movimiento registrado en SQL. Saldos actualizados."); }
        }
        catch (Exception ex) { Feedback(UiMessages.Friendly(ex), true); }
        finally { busy = false; UpdateActions(); CheckPending(); }
    }
    /// <summary>
    /// A blank box or a running action does nothing.
    /// </summary>
    private async Task FindAsync()
    {
        if (busy || string.IsNullOrWhiteSpace(BarcodeBox.Text)) return;
        try
        {
            var code = BarcodeBox.Text.Trim();
            var product = await new InventoryService(cs).FindByBarcodeAsync(code);
            // An unknown barcode opens the new-product editor with the scanned code.
            if (product == null) { await EditAsync(true, code); return; }
            await ShowAsync("products");
            // Not wrapped in bindingRows, so SelectionChanged runs and loads the found product.
            InventoryGrid.SelectedItem = InventoryGrid.Items.Cast<StockOverview>().FirstOrDefault(p => p.ProductId == product.Id);
        }
        catch (Exception ex) { Feedback(UiMessages.Friendly(ex), true); }
    }
    private async void NewProduct_Click(object sender, RoutedEventArgs e) => await EditAsync(true);
    private async void EditProduct_Click(object sender, RoutedEventArgs e) => await EditAsync(false);
    private async void Receive_Click(object sender, RoutedEventArgs e) => await MovementAsync(StockActionKind.Receive);
    private async void Adjust_Click(object sender, RoutedEventArgs e) => await MovementAsync(StockActionKind.Adjust);
    private async void OpenBottle_Click(object sender, RoutedEventArgs e) => await MovementAsync(StockActionKind.OpenBottle);
    private async void Shot_Click(object sender, RoutedEventArgs e) => await MovementAsync(StockActionKind.Shot);
    /// <summary>
    /// In the expiry view this button manages lots; elsewhere it starts a lot withdrawal movement.
    /// </summary>
    private async void Lots_Click(object sender, RoutedEventArgs e)
    {
        if (currentView == "expiry") await ManageExpiryAsync();
        else await MovementAsync(StockActionKind.WithdrawLot);
    }
    /// <summary>
    /// The pending action is reread at click time; if it has been cleared, nothing happens.
    /// </summary>
    private async void Recover_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var pending = actions.Pending();
            if (pending != null) await MovementAsync(pending.Kind, pending);
        }
        catch (Exception ex) { Feedback(UiMessages.Friendly(ex), true); }
    }
    private async void FindProduct_Click(object sender, RoutedEventArgs e) => await FindAsync();
    private async void Barcode_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Marking the key handled stops Enter from being processed further by other handlers.
        if (e.Key == System.Windows.Input.Key.Enter) { e.Handled = true; await FindAsync(); }
    }
    private async void Products_Click(object sender, RoutedEventArgs e) => await ShowAsync("products");
    private async void Bottles_Click(object sender, RoutedEventArgs e) => await ShowAsync("bottles");
    private async void Movements_Click(object sender, RoutedEventArgs e) => await ShowAsync("movements");
    private async void Expiry_Click(object sender, RoutedEventArgs e) => await ShowAsync("expiry");
    private async void Audit_Click(object sender, RoutedEventArgs e) => await ShowAsync("audit");
    private async void Refresh_Click(object sender, RoutedEventArgs e) => await ShowAsync(currentView);
    /// <summary>
    /// Only one alerts window exists; a second click brings it forward.
    /// </summary>
    private void Alerts_Click(object sender, RoutedEventArgs e)
    {
        if (alertsWindow != null)
        {
            alertsWindow.Activate();
            return;
        }
        alertsWindow = new InventoryAlertsWindow(cs, session, actions) { Owner = Window.GetWindow(this) };
        alertsWindow.AlertCountChanged += SetAlertCount;
        alertsWindow.InventoryChanged += async () => await ShowAsync(currentView);
        // Clearing the reference on close lets the next click create a new window.
        alertsWindow.Closed += (_, _) => alertsWindow = null;
        alertsWindow.Show();
    }
    private void Inventory_AutoGeneratingColumn(object sender, DataGridAutoGeneratingColumnEventArgs e)
    {
        var names = new Dictionary<string, string>
        {
            ["Barcode"] = "Código",
            ["Name"] = "Producto",
            ["Category"] = "Categoría",
            ["Price"] = "Precio",
            ["SealedUnits"] = "Unidades",
            ["OpenMl"] = "Abierto (ml)",
            ["ProductName"] = "Producto",
            ["RemainingMl"] = "Restante (ml)",
            ["OpenedAt"] = "Apertura",
            ["OpenedBy"] = "Responsable",
            ["QuantityDelta"] = "Cantidad",
            ["Reason"] = "Motivo",
            ["Actor"] = "Responsable",
            ["CreatedAt"] = "Fecha",
            ["ExpiredUnits"] = "Vencidas",
            ["Type"] = "Alerta",
            ["Quantity"] = "Cantidad",
            ["UpcomingUnits"] = "Próximas a vencer",
            ["Lots"] = "Lotes",
            ["Units"] = "Unidades",
            ["ExpiryDate"] = "Vencimiento",
            ["DaysRemaining"] = "Días restantes",
            ["ActiveBottles"] = "Botellas abiertas",
            ["VolumeMlDelta"] = "Volumen (ml)"
        };
        // Properties ending in "Id" are hidden in every view; the products view also shows only
        // its six listed columns.
        if (e.PropertyName.EndsWith("Id", StringComparison.Ordinal) || (currentView == "products" && !new[] { "Barcode", "Name", "Category", "Price", "SealedUnits", "OpenMl" }.Contains(e.PropertyName)))
        {
            e.Cancel = true;
            return;
        }
        // Properties missing from the table keep the default header, the property name.
        if (names.TryGetValue(e.PropertyName, out var header)) e.Column.Header = QuarilioLanguage.Text(header);
        // Star weights share the width. Example: Name at 2.4 against 1.1 gets about 2.2 times the
        // space of a default column, but never less than 150 pixels.
        var (weight, minimum) = e.PropertyName switch
        {
            "Name" or "ProductName" => (2.4, 150d),
            "Reason" => (1.8, 170d),
            "CreatedAt" or "OpenedAt" => (1.8, 160d),
            "ExpiryDate" => (1.6, 130d),
            "ActiveBottles" => (1.4, 150d),
            _ => (1.1, 110d)
        };
        e.Column.Width = new DataGridLength(weight, DataGridLengthUnitType.Star);
        e.Column.MinWidth = minimum;
        // Resizing, reordering and sorting by the user are all turned off for generated columns.
        e.Column.CanUserResize = e.Column.CanUserReorder = e.Column.CanUserSort = false;
        if (e.Column is DataGridTextColumn textColumn)
        {
            var style = new Style(typeof(TextBlock));
            style.Setters.Add(new Setter(MarginProperty, new Thickness(6, 0, 6, 0)));
            style.Setters.Add(new Setter(VerticalAlignmentProperty, VerticalAlignment.Center));
            style.Setters.Add(new Setter(TextBlock.TextTrimmingProperty, System.Windows.TextTrimming.CharacterEllipsis));
            var binding = new System.Windows.Data.Binding(e.PropertyName);
            // The tooltip binds to the same property, so trimmed text can still be read in full.
            style.Setters.Add(new Setter(ToolTipProperty, binding));
            if (currentView == "alerts") style.Setters.Add(new Setter(TextBlock.ForegroundProperty, System.Windows.Media.Brushes.LightPink));
            textColumn.ElementStyle = style;
            // Columns whose binding is not a plain Binding keep only the style set above.
            if (textColumn.Binding is not System.Windows.Data.Binding display) return;
            // The same converter goes on the display and tooltip bindings so both show the same
            // unit value; DateTime columns get a date-only format for expiry and date-time
            // elsewhere.
            if (e.PropertyName is "SealedUnits" or "ExpiredUnits" or "UpcomingUnits" or "Units" or "QuantityDelta" or "Quantity")
                display.Converter = binding.Converter = new WholeInventoryUnits();
            else if (e.PropertyType == typeof(DateTime))
                display.StringFormat = e.PropertyName == "ExpiryDate" ? "dd/MM/yyyy" : "dd/MM/yyyy HH:mm";
        }
    }
}
