/*
 * Runs a WPF LAN terminal that drives a remote server through one LanTerminalClient, with a single
 * sign-in at a time as staff, cashier, inventory or admin. Nearly every button handler goes
 * through RunAsync, which lets only one operation run at a time and reports failures in
 * ConnectionStatus. Payments, refunds, stock receipts and stock movements are written to a local
 * pending journal under a fresh Guid key before they are sent. An entry is removed only when the
 * server confirms the result or definitively rejects it. While any entry is pending, further
 * operations of those kinds are refused until a reconcile handler asks the server what happened.
 * Table openings, order lines, reservations, business settings and pay policies keep an in-memory
 * uncertain flag instead, which blocks repeats until the matching refresh clears it.
 */
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using GalraVia.Inventario.Services;

namespace GalraVia.Inventario.UI;

public partial class LanTerminalWindow : Window
{
    /// <summary>
    /// Pending payments. Pay records an entry before submitting and resolves it on confirmation or
    /// on a confirmed rejection. While it holds any entry, Pay, Refund, CloseShift and Receipt
    /// refuse to run; Reconcile_Click clears it.
    /// </summary>
    readonly RegisterPendingPaymentJournal journal = new();
    /// <summary>
    /// Pending refunds, kept under the same rules as the payment journal. Any entry blocks Pay,
    /// Refund and CloseShift until RefundReconcile_Click resolves it.
    /// </summary>
    readonly RegisterPendingRefundJournal refundJournal = new();
    /// <summary>
    /// Pending lot receipts. This journal and inventoryOperationJournal each block both new
    /// receipts and new stock movements while non-empty.
    /// </summary>
    readonly InventoryPendingReceiptJournal inventoryJournal = new();
    readonly InventoryPendingOperationJournal inventoryOperationJournal = new();
    /// <summary>
    /// Pending shift close per cashier id. A non-null Read result turns CloseShift into a resume of
    /// the stored close, and it makes RequireNoPendingShiftClose block opening shifts, paying and
    /// refunding.
    /// </summary>
    readonly RegisterPendingShiftClose shiftClosing;
    readonly LanTerminalClient api;
    /// <summary>
    /// Secondary customer screen, or null when none is open. Its own Closed handler sets this back
    /// to null.
    /// </summary>
    CustomerDisplayWindow? lanCustomerDisplay;
    /// <summary>
    /// Polls cashier tables every 3 seconds. It is started at cashier login and stopped by
    /// SignOutAsync and when the window closes.
    /// </summary>
    readonly System.Windows.Threading.DispatcherTimer cashierRefresh = new()
    { Interval = TimeSpan.FromSeconds(3) };
    /// <summary>
    /// Settings as last read from the server. Its Revision is sent with each update, and
    /// ConfigurationSave_Click refuses to run while it is null.
    /// </summary>
    LanBusinessSettings? currentBusiness;
    LanCompensationEmployee? currentCompensationEmployee;
    /// <summary>
    /// Set when a request without a journal fails before its result is known. Compensation is
    /// cleared by RefreshCompensationEmployeesAsync, configuration by RefreshConfigurationAsync,
    /// booking only after the user confirms a manual check in ReservationsRefresh_Click, and the
    /// two staff flags by StaffRefresh_Click.
    /// </summary>
    bool uncertainCompensation;
    bool uncertainBooking;
    bool uncertainConfiguration;
    /// <summary>
    /// Reentrancy guard set by RunAsync and by ChangeLanguage_Click. A RunAsync call made while it
    /// is true returns without running its action, so clicks and timer ticks during an operation
    /// are dropped rather than queued.
    /// </summary>
    bool busy;
    bool uncertainStaffOpen;
    bool uncertainStaffOrder;
    /// <summary>
    /// Id of the open shift, or null when none is known. It is loaded from CurrentShiftAsync at
    /// login and refresh, set by OpenShift, and cleared by CloseShift only when it matches the
    /// closed shift.
    /// </summary>
    long? shiftId;
    /// <summary>
    /// Sale id from the latest confirmed payment or reconciliation in this session, used by
    /// Receipt_Click. SignOutAsync clears it.
    /// </summary>
    long? lastSale;
    /// <summary>
    /// Kept across failed OpenShift attempts so a retry after an unconfirmed opening sends the same
    /// key. It is cleared only once a shift is confirmed or recovered.
    /// </summary>
    Guid? openingShiftKey;
    /// <summary>
    /// The one active login. IsRole requires both a matching Role and an ExpiresUtc still in the
    /// future.
    /// </summary>
    private LanLogin? session;

    public LanTerminalWindow(string serverUrl)
    {
        // The selected index is 1 when English is the preferred language and 0 otherwise.
        InitializeComponent();
        LanguageChoice.SelectedIndex = QuarilioLanguage.Preferred == "en" ? 1 : 0;
        api = new LanTerminalClient(serverUrl);
        // The name passed combines a LAN prefix with the server origin, so pending closes made
        // against one server are kept apart from those of another.
        shiftClosing = new RegisterPendingShiftClose("LAN|" + api.ServerOrigin);
        cashierRefresh.Tick += async (_, _) =>
        {
            // Checking role and expiry here instead of calling IsRole keeps the poll from writing
            // a sign-in prompt into ConnectionStatus every 3 seconds after a session ends.
            if (busy || session is not { Role: "cashier" } || session.ExpiresUtc <= DateTimeOffset.UtcNow) return;
            await RunAsync(RefreshCashierAsync);
        };
        // Reservations default to tomorrow.
        BookingDate.SelectedDate = DateTime.Today.AddDays(1);
        // Reads the server health and the staff list once the window loads. A failure only shows
        // in ConnectionStatus.
        Loaded += async (_, _) => await RunAsync(async () =>
        {
            ConnectionStatus.Text = QuarilioLanguage.Format("Servidor API: {0}", await api.HealthAsync());
            StaffPicker.ItemsSource = await api.StaffDirectoryAsync();
        });
        // The touch window opens as a modal dialog, so it is queued at ContextIdle to let the main
        // window finish loading and rendering first. LaunchTouch_Click refuses to open it if a
        // session already exists.
        Loaded += (_, _) => Dispatcher.BeginInvoke(new Action(() => LaunchTouch_Click(this, new RoutedEventArgs())), System.Windows.Threading.DispatcherPriority.ContextIdle);
        // Order matters here. The timer stops before the client is disposed, and logout is best
        // effort, with its errors ignored because the window is already gone.
        Closed += async (_, _) =>
        {
            cashierRefresh.Stop();
            try { await api.LogoutAsync(); } catch { }
            lanCustomerDisplay?.Close(); lanCustomerDisplay = null; api.Dispose();
        };
    }

    async void ChangeLanguage_Click(object sender, RoutedEventArgs e)
    {
        // Returns when another operation runs or when the chosen tag already matches the current
        // language. This handler manages busy itself instead of using RunAsync so that its errors
        // go to a notification window.
        if (busy || LanguageChoice.SelectedItem is not ComboBoxItem { Tag: string language } ||
            QuarilioLanguage.IsEnglish == (language == "en")) return;
        if (MascotDialog.Show(this, QuarilioLanguage.Text("Al cambiar el idioma se cerrará tu sesión y se volverá a abrir la terminal en el idioma elegido."), QuarilioLanguage.Text("Cambiar idioma"), MessageBoxButton.YesNo, MessageBoxImage.Information) != MessageBoxResult.Yes) return;
        busy = true;
        try
        {
            // The replacement window starts with every uncertain flag false, and SignOutAsync
            // resets some of them, so switching now would drop these warnings.
            if (uncertainStaffOpen || uncertainStaffOrder || uncertainBooking || uncertainConfiguration || uncertainCompensation)
            {
                NotificationWindow.Present(this, QuarilioLanguage.Text("Verifica las operaciones pendientes antes de cambiar el idioma."), NoticeKind.Warning);
                return;
            }
            // The origin is captured so the rebuilt window connects to the same server.
            var endpoint = api.ServerOrigin;
            await SignOutAsync();
            // Stops if this window was closed while sign-out was awaited.
            if (!IsVisible) return;
            QuarilioLanguage.Save(language);
            // The language is saved and reinitialized before the new window is constructed, so its
            // text is produced in the chosen language.
            QuarilioLanguage.Initialize();
            var replacement = new LanTerminalWindow(endpoint);
            // The replacement becomes the main window before this one closes.
            Application.Current.MainWindow = replacement;
            replacement.Show();
            Close();
        }
        catch (Exception ex) { NotificationWindow.Present(this, UiMessages.Friendly(ex), NoticeKind.Error); }
        finally { busy = false; }
    }

    /// <summary>
    /// Shows the selected table label and total on the customer screen, or no label and 0 when
    /// nothing is selected. Without an explicit message, the default asks the customer to check the
    /// total with the cashier.
    /// </summary>
    void UpdateLanCustomerDisplay(string? message = null)
    {
        if (lanCustomerDisplay is null) return;
        var table = CashierTables.SelectedItem as LanCashierTable;
        lanCustomerDisplay.Update(table?.TableLabel, table?.Total ?? 0,
            message ?? QuarilioLanguage.Text("Verifique el total con Caja"));
    }

    void CashierDisplay_Click(object sender, RoutedEventArgs e)
    {
        // A second click brings the existing customer screen to the front instead of opening
        // another one.
        if (!IsRole("cashier")) return;
        if (lanCustomerDisplay is not null)
        {
            lanCustomerDisplay.Activate();
            return;
        }
        var screens = System.Windows.Forms.Screen.AllScreens;
        // With a single monitor, nothing opens and the cashier is told to extend the desktop.
        if (screens.Length < 2)
        {
            CashierStatus.Text = QuarilioLanguage.Text("Conecta un segundo monitor y extiende el escritorio en Windows.");
            return;
        }
        // Screen.WorkingArea is in device pixels while WPF positions use device-independent units,
        // so each value is divided by this window's DPI scale. For example, 1920 px at a 1.5 scale
        // gives a width of 1280.
        var area = screens.First(x => !x.Primary).WorkingArea;
        var dpi = System.Windows.Media.VisualTreeHelper.GetDpi(this);
        lanCustomerDisplay = new CustomerDisplayWindow
        {
            Left = area.Left / dpi.DpiScaleX, Top = area.Top / dpi.DpiScaleY,
            Width = area.Width / dpi.DpiScaleX, Height = area.Height / dpi.DpiScaleY,
            WindowState = WindowState.Normal
        };
        // Resetting the field lets the next click open a fresh window after the customer screen is
        // closed.
        lanCustomerDisplay.Closed += (_, _) => lanCustomerDisplay = null;
        // The window is shown in Normal state at the computed bounds and only then maximized, so
        // it maximizes on the secondary monitor rather than on the primary one.
        lanCustomerDisplay.Show();
        lanCustomerDisplay.WindowState = WindowState.Maximized;
        UpdateLanCustomerDisplay();
        CashierStatus.Text = QuarilioLanguage.Text("Pantalla secundaria activa, solo totales informativos.");
    }

    void LaunchTouch_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Both this window's session and the client's session must be absent before the touch
            // screen opens, so no existing login stays active underneath it.
            if (session is not null || api.Session is not null)
            {
                ConnectionStatus.Text = QuarilioLanguage.Text("Confirma el cierre de Caja/Inventario/Administración antes de abrir Meseros.");
                return;
            }
            var window = new MeserosTouchWindow(api.ServerOrigin) { Owner = this };
            window.ShowDialog();
        }
        catch (Exception ex)
        { ConnectionStatus.Text = QuarilioLanguage.Text("No se pudo abrir la pantalla táctil: ") + UiMessages.Friendly(ex); }
    }

    void LanReports_Click(object sender, RoutedEventArgs e)
    {
        if (!IsRole("admin")) return;
        new ReportsWindow(api) { Owner = this }.ShowDialog();
    }

    /// <summary>
    /// Side effect: when the check fails, ConnectionStatus is set to a sign-in prompt naming the
    /// role. Unknown roles are shown as passed. Handlers that only return on false rely on this
    /// prompt as their feedback.
    /// </summary>
    bool IsRole(string role)
    {
        if (session?.Role == role && session.ExpiresUtc > DateTimeOffset.UtcNow) return true;
        ConnectionStatus.Text = QuarilioLanguage.Format("Inicia sesión en {0} para realizar esta acción.", QuarilioLanguage.Text(role switch { "cashier" => "Caja", "staff" => "Personal", "admin" => "Administración", "inventory" => "Inventario", _ => role }));
        return false;
    }

    /// <summary>
    /// Validation errors thrown by handlers end up here. UnauthorizedAccessException gets the
    /// session message, and any other exception goes through UiMessages.Friendly. Handlers that
    /// rethrow after writing their own status keep that status, because this method writes to
    /// ConnectionStatus.
    /// </summary>
    async Task RunAsync(Func<Task> action)
    {
        if (busy) return;
        busy = true;
        try { await action(); }
        catch (UnauthorizedAccessException) { ConnectionStatus.Text = QuarilioLanguage.Text("Acceso denegado o sesión vencida. Vuelve a iniciar sesión."); }
        catch (Exception ex)
        { ConnectionStatus.Text = QuarilioLanguage.Text("No se pudo completar: ") + UiMessages.Friendly(ex); }
        finally { busy = false; }
    }

    async Task SignOutAsync()
    {
        // The timer stops first so no poll runs against a session that is being torn down.
        cashierRefresh.Stop();
        try { await api.LogoutAsync(); }
        finally
        {
            lanCustomerDisplay?.Close();
            lanCustomerDisplay = null;
            session = null;
            shiftId = null; lastSale = null; openingShiftKey = null;
            ReprintClosingButton.IsEnabled = false;
            CloseShiftButton.Content = QuarilioLanguage.Text("CERRAR TURNO");
            currentBusiness = null; uncertainConfiguration = false; uncertainBooking = false;
            currentCompensationEmployee = null;
            uncertainCompensation = false;
            ConfigEmployeePicker.ItemsSource = null;
            StaffTables.ItemsSource = null; CashierTables.ItemsSource = null; MenuPicker.ItemsSource = null;
            WaitressPicker.ItemsSource = null;
            VenueTables.ItemsSource = null; ReservationsList.ItemsSource = null;
            StockGrid.ItemsSource = null; StockAlertsGrid.ItemsSource = null; InventoryMovesGrid.ItemsSource = null;
            InventoryReceiptStatus.Text = QuarilioLanguage.Text("Sin sesión de inventario.");
            InventoryOperationStatus.Text = QuarilioLanguage.Text("Sin sesión de inventario.");
            ConfigurationStatus.Text = QuarilioLanguage.Text("Sin sesión administrativa.");
            InventoryStatus.Text = QuarilioLanguage.Text("Sin sesión de inventario.");
            StaffPin.Clear(); CashierPassword.Clear(); InventoryPassword.Clear(); AdminPassword.Clear();
            RefundSupervisorPassword.Clear();
            ConfigConfirmPassword.Clear();
            ConfigPolicyPassword.Clear();
            StaffStatus.Text = QuarilioLanguage.Text("Sesión cerrada.");
            CashierStatus.Text = QuarilioLanguage.Text("Sesión cerrada.");
            SelectedTabLabel.Text = QuarilioLanguage.Text("Selecciona una mesa.");
            ActiveShiftLabel.Text = QuarilioLanguage.Text("Turno: sin sesión");
        }
    }

    async void Logout_Click(object sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        await SignOutAsync();
        ConnectionStatus.Text = QuarilioLanguage.Text("Sesión terminada. Operaciones pendientes guardadas localmente.");
    });

    async void StaffLogin_Click(object sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        // The employee pick is validated before any existing session is ended.
        if (StaffPicker.SelectedItem is not LanStaff person) throw new ArgumentException("Selecciona un empleado.");
        if (session is not null) await SignOutAsync();
        try
        {
            session = await api.LoginStaffAsync(person.Id, StaffPin.Password);
            StaffStatus.Text = QuarilioLanguage.Text("PIN aceptado: ") + person.Name;
            await RefreshStaffAsync();
            await RefreshReservationsAsync();
        }
        finally { StaffPin.Clear(); }
    });

    async Task RefreshStaffAsync()
    {
        if (!IsRole("staff")) return;
        MenuPicker.ItemsSource = await api.MenuAsync();
        StaffTables.ItemsSource = await api.StaffTablesAsync();
        // The non-null session is guaranteed because IsRole passed above.
        StaffStatus.Text = QuarilioLanguage.Text("Mesas y productos actualizados. ") + session!.DisplayName;
    }

    async void StaffRefresh_Click(object sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        await RefreshStaffAsync();
        // This is the only place the staff flags are lifted, after a successful reload, leaving
        // the user to confirm by eye whether the uncertain table or line exists.
        if (uncertainStaffOrder || uncertainStaffOpen)
        {
            StaffStatus.Text = QuarilioLanguage.Text("Lista actualizada. Verifica visualmente si la operación incierta ya consta en la mesa antes de intentar otra.");
            uncertainStaffOrder = false;
            uncertainStaffOpen = false;
        }
    });

    async void OpenTable_Click(object sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        if (!IsRole("staff")) return;
        if (uncertainStaffOpen || uncertainStaffOrder) throw new InvalidOperationException("Verifica primero la operación incierta y actualiza mesas.");
        var name = NewTableName.Text.Trim();
        // The name must be 1 to 80 characters after trimming.
        if (name.Length == 0 || name.Length > 80) throw new ArgumentException("Nombre de mesa inválido.");
        LanCreatedTable? result = null;
        try
        {
            result = await api.OpenTableAsync(name);
            NewTableName.Clear();
            await RefreshStaffAsync();
            StaffStatus.Text = QuarilioLanguage.Text("Mesa abierta #") + result.TabId;
        }
        catch (Exception) when (result is null)
        {
            uncertainStaffOpen = true;
            StaffStatus.Text = QuarilioLanguage.Text("Resultado de apertura incierto. ACTUALIZA Y VERIFICA LA MESA; no repitas automáticamente.");
            throw;
        }
    });

    async void AddLine_Click(object sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        if (!IsRole("staff")) return;
        if (uncertainStaffOrder || uncertainStaffOpen) throw new InvalidOperationException("Antes de otro pedido actualiza y verifica la mesa.");
        if (StaffTables.SelectedItem is not LanTable tab || MenuPicker.SelectedItem is not LanMenuProduct product)
            throw new ArgumentException("Selecciona mesa y producto.");
        // Accepts a quantity from 1 to 10000 and a serving from 0 to 1,000,000 with at most three
        // decimals, parsed in the current culture. For example, 44.125 passes while 44.1255 fails
        // the rounding check.
        if (!int.TryParse(OrderQuantity.Text, out var quantity) || quantity <= 0 || quantity > 10000 ||
            !decimal.TryParse(OrderServingMl.Text, System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.CurrentCulture, out var serving) ||
            serving < 0 || serving > 1000000 || decimal.Round(serving, 3) != serving)
            throw new ArgumentException("Cantidad o porción inválida.");
        // A new key is created per click and sent with the table version. It is shown in the
        // status on failure so the line can be looked up instead of being resent.
        var key = Guid.NewGuid();
        var added = false;
        try
        {
            await api.AddLineAsync(tab.Id, key, tab.Version, product.Id, quantity, serving);
            added = true;
            await RefreshStaffAsync();
            StaffStatus.Text = QuarilioLanguage.Format("Producto agregado a mesa {0}.", tab.Table);
        }
        catch when (!added)
        {
            uncertainStaffOrder = true;
            StaffStatus.Text = QuarilioLanguage.Text("Resultado del pedido incierto (clave ") + key + "). Consulta la mesa; NO dupliques el pedido.";
            throw;
        }
    });

    async void MiniClose_Click(object sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        if (!IsRole("staff")) return;
        if (StaffTables.SelectedItem is not LanTable tab) throw new ArgumentException("Selecciona una mesa.");
        var receipt = await api.MiniCloseAsync(tab.Id);
        // Consolidated lines are formatted as quantity x description and line total, with currency
        // in the current culture. The dialog is informational only, and payment happens at the
        // cashier.
        var lines = string.Join(Environment.NewLine, receipt.ConsolidatedLines().Select(x => $"{x.Quantity} x {x.Description}   {x.Total:C}"));
        var heading = string.Join("\n", ThermalReceiptDocument.AccountHeading(receipt));
        MessageBox.Show($"{heading}\nPERSONAL: {receipt.Staff}\n{lines}\nTOTAL: {receipt.Total:C}\n\nResumen informativo: el cobro se realiza en Caja.",
            QuarilioLanguage.Text("QUARILIO · Mini-cierre"), MessageBoxButton.OK, MessageBoxImage.Information);
    });

    async void CashierLogin_Click(object sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        if (session is not null) await SignOutAsync();
        try
        {
            // After login, the order is: enable reprinting, relabel the close button if a close is
            // still pending, start the poll, load the shift, load the tables, then warn about
            // pending journals. The timer's ticks are ignored until this operation ends, since
            // busy stays true.
            session = await api.LoginCashierAsync(CashierUser.Text.Trim(), CashierPassword.Password);
            CashierStatus.Text = QuarilioLanguage.Text("Cajero autorizado: ") + session.DisplayName;
            ReprintClosingButton.IsEnabled = true;
            if (shiftClosing.Read(session.UserId) is not null) CloseShiftButton.Content = QuarilioLanguage.Text("Recuperar cierre");
            cashierRefresh.Start();
            var shift = await api.CurrentShiftAsync();
            shiftId = shift.ShiftId;
            ActiveShiftLabel.Text = QuarilioLanguage.Text("Turno: ") + (shiftId?.ToString() ?? QuarilioLanguage.Text("SIN ABRIR"));
            await RefreshCashierAsync();
            var pending = journal.ReadAll();
            // The warnings only inform here. The actual blocking is done by the journal checks in
            // Pay, Refund and CloseShift.
            if (pending.Count > 0) PaymentStatus.Text = QuarilioLanguage.Format("ALERTA: {0} cobro(s) pendiente(s) de conciliación local. No puedes cobrar hasta resolverlos.", pending.Count);
            var pendingRefunds = refundJournal.ReadAll();
            if (pendingRefunds.Count > 0) RefundStatus.Text = QuarilioLanguage.Format("ALERTA: {0} devolución(es) pendiente(s). Solo conciliar; no emitir otras devoluciones.", pendingRefunds.Count);
        }
        finally { CashierPassword.Clear(); }
    });

    /// <summary>
    /// Remembers the selected waitress key and table id, then replaces each list only when its
    /// contents differ by element equality. That way the 3-second poll does not reset the selection
    /// or scroll position when nothing changed.
    /// </summary>
    async Task RefreshCashierAsync()
    {
        if (!IsRole("cashier")) return;
        var waitressKey = (WaitressPicker.SelectedItem as LanWaitress)?.Key;
        var selectedTable = (CashierTables.SelectedItem as LanCashierTable)?.Id;
        var waitresses = await api.WaitressesAsync();
        if (WaitressPicker.ItemsSource is not IEnumerable<LanWaitress> currentWaitresses ||
            !currentWaitresses.SequenceEqual(waitresses))
        {
            // Replacing the source can raise Waitress_Changed, but that handler goes through
            // RunAsync and is dropped while busy is true, which is why this method loads the
            // tables itself below.
            WaitressPicker.ItemsSource = waitresses;
            WaitressPicker.SelectedItem = waitresses.FirstOrDefault(x => x.Key == waitressKey);
        }
        if (WaitressPicker.SelectedItem is not LanWaitress selected)
        { CashierTables.ItemsSource = null; return; }
        var tables = await api.CashierTablesAsync(selected.Key);
        // If the user picked another waitress while the request was in flight, this stale table
        // list is discarded.
        if (((WaitressPicker.SelectedItem as LanWaitress)?.Key != selected.Key)) return;
        if (CashierTables.ItemsSource is not IEnumerable<LanCashierTable> currentTables ||
            !currentTables.SequenceEqual(tables))
        {
            CashierTables.ItemsSource = tables;
            CashierTables.SelectedItem = tables.FirstOrDefault(x => x.Id == selectedTable);
        }
    }

    async void CashierRefresh_Click(object sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        if (!IsRole("cashier")) return;
        var shift = await api.CurrentShiftAsync();
        shiftId = shift.ShiftId;
        ActiveShiftLabel.Text = QuarilioLanguage.Text("Turno: ") + (shiftId?.ToString() ?? QuarilioLanguage.Text("SIN ABRIR"));
        await RefreshCashierAsync();
    });

    async void Waitress_Changed(object sender, SelectionChangedEventArgs e) => await RunAsync(async () =>
    {
        // Loads the tables for a waitress picked by the user. Selection changes raised while
        // another operation runs are dropped by RunAsync.
        if (!IsRole("cashier") || WaitressPicker.SelectedItem is not LanWaitress selected) return;
        CashierTables.ItemsSource = await api.CashierTablesAsync(selected.Key);
    });

    void CashierTable_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (CashierTables.SelectedItem is LanCashierTable tab)
            SelectedTabLabel.Text = QuarilioLanguage.Format("Mesa {0} · Total {1:C}\nVersión {2} · {3}", tab.TableLabel, tab.Total, tab.Version, tab.WaitressLabel);
        else SelectedTabLabel.Text = QuarilioLanguage.Text("Selecciona una mesa.");
        UpdateLanCustomerDisplay();
    }

    /// <summary>
    /// Parses a non-negative amount with at most two decimals in the current culture, where
    /// thousands separators are allowed. For example, 12.50 passes, while 12.505 and -1 throw an
    /// error naming the field label.
    /// </summary>
    static decimal Money(string text, string label)
    {
        if (!decimal.TryParse(text, System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.CurrentCulture, out var value) || value < 0 ||
            decimal.Round(value, 2) != value)
            throw new ArgumentException("Monto inválido: " + label);
        return value;
    }

    async void OpenShift_Click(object sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        if (!IsRole("cashier")) return;
        RequireNoPendingShiftClose();
        if (shiftId is not null) throw new InvalidOperationException("Ya tienes un turno abierto.");
        var opening = Money(OpeningCash.Text, "fondo inicial");
        // The existing key is kept if a previous attempt was not confirmed, so a retry sends the
        // same key.
        openingShiftKey ??= Guid.NewGuid();
        try
        {
            var shift = await api.OpenShiftAsync(openingShiftKey.Value, opening);
            shiftId = shift.ShiftId; openingShiftKey = null;
            ActiveShiftLabel.Text = QuarilioLanguage.Text("Turno: ") + shiftId;
            CashierStatus.Text = QuarilioLanguage.Text("Turno abierto.");
        }
        catch
        {
            var current = await api.CurrentShiftAsync();
            shiftId = current.ShiftId;
            if (shiftId is not null)
            {
                openingShiftKey = null;
                ActiveShiftLabel.Text = QuarilioLanguage.Text("Turno recuperado: ") + shiftId;
                return;
            }
            CashierStatus.Text = QuarilioLanguage.Text("Apertura sin confirmar; conserva la clave y vuelve a comprobar el turno.");
            throw;
        }
    });

    async void CloseShift_Click(object sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        if (!IsRole("cashier")) return;
        var cashierId = session!.UserId;
        var pending = shiftClosing.Read(cashierId);
        // Without a pending close, this path requires a known shift, empty journals, a valid
        // counted cash amount and a confirmation. It then records the close before anything is
        // sent. With a pending close, the stored shift and amounts are resubmitted without asking
        // again.
        if (pending is null)
        {
            if (shiftId is not { } sessionShift) return;
            if (journal.ReadAll().Count > 0 || refundJournal.ReadAll().Count > 0)
                throw new InvalidOperationException("Hay cobros o devoluciones inciertos. Debes conciliarlos antes de cerrar turno.");
            var cash = Money(CountedCash.Text, "efectivo contado");
            if (MascotDialog.Show(this, QuarilioLanguage.Text("¿Cerrar el turno actual tras comprobar los cobros?"),
                    QuarilioLanguage.Text("QUARILIO · Cierre"), MessageBoxButton.YesNo, MessageBoxImage.Question) !=
                MessageBoxResult.Yes) return;
            pending = shiftClosing.Record(cashierId, sessionShift, cash, null);
        }
        // The button is relabeled before the await, so if confirmation fails it keeps offering
        // recovery.
        CloseShiftButton.Content = QuarilioLanguage.Text("Recuperar cierre");
        var closed = await shiftClosing.ConfirmAsync(cashierId, pending,
            item => api.CloseShiftAsync(item.OperationKey, item.ShiftId, item.CountedCash, item.Note),
            shift => api.ClosingReceiptAsync(shift));
        CloseShiftButton.Content = QuarilioLanguage.Text("CERRAR TURNO");
        // shiftId is cleared only when it is the shift that was closed. A resumed close for an
        // older shift leaves the current one open.
        if (shiftId == pending.ShiftId) shiftId = null;
        if (shiftId is null) ActiveShiftLabel.Text = QuarilioLanguage.Text("Turno cerrado.");
        new SaleReceiptWindow(closed.Summary, closed.CashierName) { Owner = this }.ShowDialog();
    });

    async void ReprintClosing_Click(object sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        long shift;
        if (IsRole("cashier"))
        {
            // The history dialog fetches closed shifts page by page through the before argument.
            // Cancelling it returns null and nothing is shown.
            var selected = await ClosingHistoryDialog.SelectAsync(this,
                before => api.ClosedShiftsAsync(before));
            if (selected is not { } id) return;
            shift = id;
        }
        else return;
        await ShowClosingReceiptAsync(shift);
    });

    void RequireNoPendingShiftClose()
    {
        // Uses session without a null check, so callers must pass IsRole first. Every caller does.
        if (shiftClosing.Read(session!.UserId) is not null)
            throw new InvalidOperationException(QuarilioLanguage.Text("Recupera el cierre pendiente antes de continuar."));
    }

    async Task ShowClosingReceiptAsync(long shift)
    {
        // Errors are shown in CashierStatus and not rethrown, because the shift is already closed
        // by the time this runs.
        try
        {
            var closed = await api.ClosingReceiptAsync(shift) ?? throw new InvalidOperationException(QuarilioLanguage.Text("Turno no encontrado."));
            new SaleReceiptWindow(closed.Summary, closed.CashierName) { Owner = this }.ShowDialog();
        }
        catch (Exception ex)
        { CashierStatus.Text = QuarilioLanguage.Text("El turno está cerrado. No se pudo abrir el recibo. ") + UiMessages.Friendly(ex); }
    }

    async void Pay_Click(object sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        // The guard order is role and shift, then any pending close, then both journals, then the
        // table selection. A missing role also raises the open-shift message here.
        if (!IsRole("cashier") || shiftId is null) throw new InvalidOperationException("Debes abrir un turno.");
        RequireNoPendingShiftClose();
        if (journal.ReadAll().Count > 0 || refundJournal.ReadAll().Count > 0)
            throw new InvalidOperationException("Hay una operación financiera pendiente. Debes conciliar antes de cobrar.");
        if (CashierTables.SelectedItem is not LanCashierTable tab) throw new ArgumentException("Selecciona una mesa.");
        var method = (PaymentMethod.SelectedItem as ComboBoxItem)?.Tag as string ?? "";
        decimal paymentCash = 0, paymentCard = 0;
        decimal paymentZelle = 0;
        decimal receivedCash;
        decimal payment;
        string? paymentReference = null;
        switch (method)
        {
            // Cash: the payment is capped at the total, and change is the tendered amount minus
            // the payment. For example, with a total of 37.50, tendering 50 gives a payment of
            // 37.50 and change of 12.50, while tendering 30 gives 30 with 7.50 remaining.
            case "EFECTIVO":
                receivedCash = Money(TenderedCash.Text, "efectivo entregado");
                payment = Math.Min(receivedCash, tab.Total);
                break;
            case "TARJETA":
            {
                // Card: 0 means the full total, and anything above the total is refused.
                receivedCash = Money(TenderedCash.Text, "importe con tarjeta");
                if (receivedCash == 0) receivedCash = tab.Total;
                if (receivedCash > tab.Total) throw new ArgumentException("El importe con tarjeta supera el total.");
                payment = receivedCash;
                break;
            }
            case "MIXTO":
            case "ZELLE":
            {
                // Split methods: the dialog supplies the parts. receivedCash adds card and Zelle
                // to the cash actually handed over, so change equals handed-over cash minus the
                // cash part. For example, cash 20 with 25 handed over plus card 10 gives a payment
                // of 30, 35 received and change of 5. Cancelling the dialog returns quietly.
                var splitWindow = new PaymentSplitWindow(tab.Total, method == "ZELLE") { Owner = this };
                if (splitWindow.ShowDialog() != true || splitWindow.Payment is not { } split) return;
                paymentCash = split.Cash; paymentCard = split.Card;
                paymentZelle = split.Zelle;
                payment = paymentCash + paymentCard + paymentZelle;
                receivedCash = split.ReceivedCash + paymentCard + paymentZelle;
                paymentReference = split.Reference;
                break;
            }
            default: throw new ArgumentException("Medio de pago inválido.");
        }
        if (payment <= 0) throw new ArgumentException("Ingresa un importe mayor que cero.");
        // The table is read again, and the payment is refused if its status, version or line sum
        // differs from what the cashier list showed.
        var latest = await api.TabAsync(tab.Id);
        if (latest.Status != "ABIERTA" || latest.Version != tab.Version ||
            latest.Lines.Sum(x => x.LineTotal) != tab.Total)
            throw new InvalidOperationException("La mesa cambió desde la consulta anterior. Actualízala antes de cobrar.");
        var remaining = tab.Total - payment;
        string? discountPassword = null;
        // Any shortfall is sent as a discount and needs a password from the authorization dialog.
        // Cancelling that dialog returns null and aborts. A full payment only needs a yes/no
        // confirmation.
        if (remaining > 0)
        {
            discountPassword = DiscountAuthorizationDialog.Show(this,
                new CashierTable(tab.Id, tab.TableLabel, tab.WaitressLabel, tab.Version, tab.Total, null),
                payment, remaining, method, secret => Task.FromResult(secret));
            if (discountPassword is null) return;
        }
        else if (MessageBox.Show(QuarilioLanguage.Format("¿Confirmar cobro de {0:C} de la mesa {1}?", payment, tab.TableLabel),
                     QuarilioLanguage.Text("QUARILIO · Cobro seguro"), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;
        var key = Guid.NewGuid();
        // The journal entry is written before the request, so any failure leaves an entry that
        // blocks financial work until Reconcile_Click settles it.
        journal.RecordBeforeSubmit(key, tab.Id, session!.UserId, shiftId!.Value);
        try
        {
            // Separate cash and card amounts are sent only for the mixed method, and null
            // otherwise.
            var sale = await api.PayAsync(tab.Id, key, tab.Version, shiftId.Value, method, receivedCash,
                method == "MIXTO" ? paymentCash : null,
                method == "MIXTO" ? paymentCard : null,
                zelleAmount: paymentZelle, zelleReference: paymentReference, discountAmount: remaining, discountPassword: discountPassword);
            // Resolved first, because the sale is confirmed. A failure refreshing the list
            // afterwards only appends a note and does not reopen the entry.
            journal.MarkResolved(key);
            lastSale = sale.SaleId;
            RefundSaleId.Text = sale.SaleId.ToString(System.Globalization.CultureInfo.InvariantCulture);
            PaymentStatus.Text = QuarilioLanguage.Format("COBRO CONFIRMADO · Venta #{0}. Cambio: {1:C}", sale.SaleId, receivedCash - payment);
            TenderedCash.Text = "0";
            lanCustomerDisplay?.Update(tab.TableLabel, 0, "Pago confirmado. Gracias por su visita.");
            try { await RefreshCashierAsync(); }
            catch { PaymentStatus.Text += " La venta sigue confirmada, pero no se pudo actualizar la lista de mesas."; }
        }
        catch (LanConfirmedPaymentRejection confirmed)
        {
            journal.MarkResolved(key);
            PaymentStatus.Text = QuarilioLanguage.Text(confirmed.Message);
        }
        catch (Exception ex)
        {
            // Any other failure leaves the journal entry in place and rethrows after showing the
            // key.
            PaymentStatus.Text = QuarilioLanguage.Text("COBRO INCIERTO (clave ") + key + "). Debes pulsar CONCILIAR antes de toda otra operación. " + UiMessages.Friendly(ex);
            throw;
        }
    });

    async void Reconcile_Click(object sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        if (!IsRole("cashier")) return;
        // The oldest pending payment is handled first. Only the cashier who recorded it may
        // reconcile it.
        var pending = journal.ReadAll().OrderBy(x => x.CreatedUtc).FirstOrDefault();
        if (pending is null) { PaymentStatus.Text = QuarilioLanguage.Text("No hay cobros pendientes."); return; }
        if (session!.UserId != pending.CashierId) throw new UnauthorizedAccessException("El cobro pendiente corresponde a otro cajero. Inicia sesión con ese cajero.");
        var decision = await api.ReconcileAsync(pending.OperationKey, pending.TabId);
        // A cancelled decision means the server did not record the sale, so the entry is dropped
        // and the tables are reloaded.
        if (decision.Cancelled)
        {
            journal.MarkResolved(pending.OperationKey);
            await RefreshCashierAsync();
            PaymentStatus.Text = QuarilioLanguage.Text("El cobro no se registró. Si ya se pagó por fuera de QUARILIO, verifica ese pago antes de continuar.");
            return;
        }
        // The entry is resolved only when the server ties the key to this table and returns a sale
        // id. In every other case it stays and keeps blocking.
        if (decision.OperationMatchesTab && decision.SaleId is { } sale)
        {
            journal.MarkResolved(pending.OperationKey);
            lastSale = sale;
            PaymentStatus.Text = QuarilioLanguage.Format("Cobro #{0} confirmado por el servidor. Pendientes restantes: {1}.", sale, journal.ReadAll().Count);
            await RefreshCashierAsync();
            return;
        }
        PaymentStatus.Text = QuarilioLanguage.Text("Resultado NO certificado para ") + pending.OperationKey + ". El bloqueo permanece; intervención supervisora. No repetir el pago.";
    });

    async void Receipt_Click(object sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        if (!IsRole("cashier") || lastSale is not { } sale) throw new InvalidOperationException("No hay venta confirmada de esta sesión.");
        // Printing is refused while any payment is unresolved.
        if (journal.ReadAll().Count > 0) throw new InvalidOperationException("Concilia cobros pendientes antes de imprimir.");
        var receipt = await api.ReceiptAsync(sale);
        new SaleReceiptWindow(receipt) { Owner = this }.ShowDialog();
    });

    async Task RefreshReservationsAsync()
    {
        if (!IsRole("staff")) return;
        VenueTables.ItemsSource = await api.VenueBoardAsync();
        ReservationsList.ItemsSource = await api.ReservationsAsync();
        BookingStatus.Text = QuarilioLanguage.Text("Tablero actualizado. Para pagos y anticipos usa Caja.");
    }

    async void ReservationsRefresh_Click(object sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        await RefreshReservationsAsync();
        // uncertainBooking is cleared only if the user answers Yes after the refreshed list is
        // shown. A failed refresh leaves it set.
        if (uncertainBooking && MessageBox.Show(QuarilioLanguage.Text("Existe una solicitud de reserva sin resultado confirmado. Comprueba visualmente la lista actualizada y verifica el cliente, mesa y horario. ¿Confirmas que revisaste la situación antes de crear otra reserva?"), QuarilioLanguage.Text("QUARILIO · Verificación manual"), MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes) uncertainBooking = false;
    });

    async void BookReservation_Click(object sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        if (!IsRole("staff")) return;
        if (uncertainBooking) throw new InvalidOperationException("Primero actualiza y verifica la reserva incierta.");
        if (VenueTables.SelectedItem is not LanVenueTable table || table.Blocked) throw new ArgumentException("Selecciona una mesa disponible para reservar.");
        var customer = BookingCustomer.Text.Trim();
        // The customer name must be 2 to 150 characters after trimming.
        if (customer.Length is < 2 or > 150) throw new ArgumentException("Cliente inválido.");
        // The hour must be HH:mm in invariant format, for example 21:30, and is added to the
        // picked date.
        if (BookingDate.SelectedDate is not { } date ||
            !TimeSpan.TryParseExact(BookingHour.Text.Trim(), @"hh\:mm",
                System.Globalization.CultureInfo.InvariantCulture, out var time) || time >= TimeSpan.FromDays(1))
            throw new ArgumentException("Fecha u hora incorrecta. Usa HH:mm.");
        var localStart = DateTime.SpecifyKind(date.Date.Add(time), DateTimeKind.Unspecified);
        // Local times skipped by a clock change (invalid) or repeated by one (ambiguous) have no
        // single UTC value, so they are refused rather than converted.
        if (TimeZoneInfo.Local.IsInvalidTime(localStart) || TimeZoneInfo.Local.IsAmbiguousTime(localStart))
            throw new ArgumentException("La hora elegida es ambigua por el cambio de horario. Elige otra.");
        var startUtc = TimeZoneInfo.ConvertTimeToUtc(localStart, TimeZoneInfo.Local);
        // The duration is 1 to 24 whole hours, added to the UTC start to get the end. Guests range
        // from 1 to 100.
        if (!int.TryParse(BookingDuration.Text, out var hours) || hours is < 1 or > 24 ||
            !int.TryParse(BookingGuests.Text, out var guests) || guests is < 1 or > 100)
            throw new ArgumentException("Duración o número de personas inválidos.");
        var deposit = Money(BookingDeposit.Text, "depósito exigido");
        var minimum = Money(BookingMinimum.Text, "consumo mínimo");
        if (MessageBox.Show(QuarilioLanguage.Format("¿Reservar {0} para {1} el {2:dd/MM/yyyy HH:mm}? Esto NO realiza un cobro.", table.Table, customer, localStart), QuarilioLanguage.Text("QUARILIO · Reserva"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        LanReservationCreated created;
        try
        { created = await api.ReserveAsync(table.Id, customer, BookingPhone.Text.Trim(), startUtc, startUtc.AddHours(hours), guests, null, deposit, minimum); }
        catch
        {
            uncertainBooking = true;
            BookingStatus.Text = QuarilioLanguage.Text("RESERVA INCIERTA: consulta la lista antes de intentar otra. No repetir automáticamente.");
            throw;
        }
        try { await RefreshReservationsAsync(); }
        catch { BookingStatus.Text = QuarilioLanguage.Text("Reserva confirmada; no se pudo actualizar la lista."); return; }
        BookingStatus.Text = QuarilioLanguage.Format("Reserva #{0} confirmada; sin cobro automático.", created.ReservationId);
    });

    async Task ChangeReservationAsync(string next)
    {
        if (!IsRole("staff")) return;
        // Only reservations in state RESERVADA may change. That state is also sent to the server
        // as the expected current state alongside the new one.
        if (ReservationsList.SelectedItem is not LanVenueReservation reservation || reservation.State != "RESERVADA") throw new ArgumentException("Selecciona una reserva en estado RESERVADA.");
        if (MessageBox.Show(QuarilioLanguage.Format("¿Cambiar reserva #{0} a {1}?", reservation.Id, QuarilioLanguage.Text(next)), QuarilioLanguage.Text("QUARILIO · Cambio de estado"), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        await api.ReservationStatusAsync(reservation.Id, "RESERVADA", next);
        await RefreshReservationsAsync();
    }
    async void ReservationAttended_Click(object sender, RoutedEventArgs e) => await RunAsync(() => ChangeReservationAsync("ATENDIDA"));
    async void ReservationCancel_Click(object sender, RoutedEventArgs e) => await RunAsync(() => ChangeReservationAsync("CANCELADA"));
    async void ReservationNoShow_Click(object sender, RoutedEventArgs e) => await RunAsync(() => ChangeReservationAsync("NO_SHOW"));

    async Task<RefundableBottle> ReadRefundBottleAsync(long saleId)
    {
        // The scanned code is normalized, and the server preview must find it among the refundable
        // bottles of this sale. Otherwise the status turns salmon and the same text is thrown.
        var scanned = BottleTrackingService.NormalizeCode(RefundBarcode.Text);
        var bottle = (await api.PreviewRefundAsync(saleId, scanned)).Match;
        if (bottle is null)
        {
            RefundStatus.Foreground = System.Windows.Media.Brushes.LightSalmon;
            RefundStatus.Text = QuarilioLanguage.Text("El código no corresponde a una botella reembolsable de esta factura.");
            throw new InvalidOperationException(RefundStatus.Text);
        }
        return bottle;
    }

    async Task VerifyRefundBottleAsync()
    {
        if (!IsRole("cashier") ||
            !long.TryParse(RefundSaleId.Text, out var saleId) || saleId <= 0)
            throw new InvalidOperationException("Selecciona la factura original.");
        var bottle = await ReadRefundBottleAsync(saleId);
        RefundStatus.Foreground = System.Windows.Media.Brushes.Aquamarine;
        RefundStatus.Text = QuarilioLanguage.Format("Botella verificada · {0} · {1:C}", bottle.Name, bottle.Price);
        // Proposes a refund split in the order cash, card, transfer, each capped by what the sale
        // paid that way. For example, price 40 with cash 25 and card 30 gives cash 25, card 15 and
        // Zelle 0.
        var cash = Math.Min(bottle.Price, bottle.Cash);
        var card = Math.Min(bottle.Price - cash, bottle.Card);
        var zelle = Math.Min(bottle.Price - cash - card, bottle.Transfer);
        // The "0.00" format uses the current culture, which matches how Money parses these fields
        // back in Refund_Click.
        RefundCash.Text = cash.ToString("0.00");
        RefundCard.Text = card.ToString("0.00");
        RefundZelle.Text = zelle.ToString("0.00");
    }

    async void VerifyRefundBottle_Click(object sender, RoutedEventArgs e) =>
        await RunAsync(VerifyRefundBottleAsync);

    async void RefundBarcode_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != System.Windows.Input.Key.Enter) return;
        // Marking Enter as handled keeps it from also acting on other controls.
        e.Handled = true;
        await RunAsync(VerifyRefundBottleAsync);
    }

    async void Refund_Click(object sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        if (!IsRole("cashier") || shiftId is null) throw new InvalidOperationException("Debes abrir turno de Caja.");
        RequireNoPendingShiftClose();
        if (journal.ReadAll().Count > 0 || refundJournal.ReadAll().Count > 0)
            throw new InvalidOperationException("Conciliación pendiente: no se admite otra operación financiera.");
        if (!long.TryParse(RefundSaleId.Text, out var saleId) || saleId <= 0)
            throw new ArgumentException("ID de venta inválido.");
        // The bottle is read again from the server here rather than taken from the earlier
        // verification.
        var bottle = await ReadRefundBottleAsync(saleId);
        var cash = Money(RefundCash.Text, "efectivo a devolver");
        var card = Money(RefundCard.Text, "tarjeta a devolver");
        var zelle = Money(RefundZelle.Text, "Zelle a devolver");
        // The three parts must add up exactly to the bottle price, and no part may exceed what the
        // sale paid by that method. For example, with price 40 and card paid 10, cash 25 plus card
        // 15 is refused.
        if (cash + card + zelle != bottle.Price || cash > bottle.Cash || card > bottle.Card || zelle > bottle.Transfer)
            throw new ArgumentException("El desglose debe igualar el importe verificado y respetar lo pagado por cada medio.");
        var reason = RefundReason.Text.Trim();
        // A reason of 5 to 400 characters and a non-empty supervisor name and password are
        // required before the confirmation dialog.
        if (reason.Length is < 5 or > 400) throw new ArgumentException("Motivo obligatorio (5–400 caracteres).");
        var supervisor = RefundSupervisorUser.Text.Trim();
        if (supervisor.Length == 0 || RefundSupervisorPassword.Password.Length == 0)
            throw new ArgumentException("Se exige supervisor diferente del cajero.");
        if (MessageBox.Show(QuarilioLanguage.Format("¿Registrar devolución por {0:C} de {1}, factura #{2}?",
                bottle.Price, bottle.Name, saleId), QuarilioLanguage.Text("QUARILIO · Devolución autorizada"), MessageBoxButton.YesNo,
                MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        var key = Guid.NewGuid();
        // Journaled before sending, under the same rules as payments.
        refundJournal.RecordBeforeSubmit(key, saleId, shiftId.Value, session!.UserId);
        try
        {
            var refund = await api.RefundAsync(key, saleId, shiftId.Value, cash, card, zelle, reason,
                supervisor, RefundSupervisorPassword.Password, bottle.Code, bottle.LineId);
            refundJournal.MarkResolved(key);
            RefundStatus.Text = QuarilioLanguage.Format("DEVOLUCIÓN CONFIRMADA #{0}. Comprobante original #{1}.",
                refund.RefundId, saleId);
            RefundReason.Clear(); RefundBarcode.Clear(); RefundCash.Text = "0"; RefundCard.Text = "0"; RefundZelle.Text = "0";
        }
        catch (LanConfirmedRefundRejection rejected)
        {
            refundJournal.MarkResolved(key);
            RefundStatus.Foreground = System.Windows.Media.Brushes.LightSalmon;
            RefundStatus.Text = QuarilioLanguage.Text(rejected.Message);
        }
        catch (Exception ex)
        { RefundStatus.Text = QuarilioLanguage.Format("DEVOLUCIÓN INCIERTA ({0}). Debes conciliar antes de otra operación. {1}", key, UiMessages.Friendly(ex)); throw; }
        finally { RefundSupervisorPassword.Clear(); }
    });

    async void RefundReconcile_Click(object sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        if (!IsRole("cashier")) return;
        // Takes the first pending refund as ReadAll returns it, while payment reconciliation
        // orders its entries by CreatedUtc.
        var pending = refundJournal.ReadAll().FirstOrDefault();
        if (pending is null) { RefundStatus.Text = QuarilioLanguage.Text("No hay devoluciones pendientes."); return; }
        if (pending.CashierId != session!.UserId) throw new UnauthorizedAccessException("La devolución pendiente pertenece a otro cajero.");
        var check = await api.ReconcileRefundAsync(pending.OperationKey, pending.SaleId, pending.ShiftId);
        if (check.Cancelled) { refundJournal.MarkResolved(pending.OperationKey); RefundStatus.Text = QuarilioLanguage.Text("La devolución no se registró. Verifica si ya entregaste el reembolso antes de continuar."); return; }
        // The entry is resolved only for a cancellation or when the server ties the key to this
        // sale and returns a refund id. Otherwise the block stays.
        if (!check.OperationMatchesSale || check.RefundId is not { } refund) { RefundStatus.Text = QuarilioLanguage.Text("El servidor NO confirmó la devolución. Conserva el bloqueo y solicita revisión supervisora; no la repitas."); return; }
        refundJournal.MarkResolved(pending.OperationKey);
        RefundStatus.Text = QuarilioLanguage.Format("Devolución #{0} confirmada y conciliada. Pendientes: {1}.", refund, refundJournal.ReadAll().Count);
    });

    async void InventoryLogin_Click(object sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        if (session is not null) await SignOutAsync();
        try
        {
            session = await api.LoginInventoryAsync(InventoryUser.Text.Trim(), InventoryPassword.Password);
            await RefreshInventoryAsync();
            var pending = inventoryJournal.ReadAll();
            // Pending receipts and pending movements are reported separately, and either one
            // blocks new inventory work.
            if (pending.Count > 0) InventoryReceiptStatus.Text = QuarilioLanguage.Format("Alerta: {0} recepción(es) pendientes de conciliación.", pending.Count);
            var pendingOperations = inventoryOperationJournal.ReadAll();
            if (pendingOperations.Count > 0) InventoryOperationStatus.Text = QuarilioLanguage.Format("Alerta: {0} movimiento(s) por conciliar; no registrar otros.", pendingOperations.Count);
        }
        finally { InventoryPassword.Clear(); }
    });

    async Task RefreshInventoryAsync()
    {
        if (!IsRole("inventory")) return;
        StockGrid.ItemsSource = await api.StockAsync();
        StockAlertsGrid.ItemsSource = await api.StockAlertsAsync();
        // Passes 100 to the movements query.
        InventoryMovesGrid.ItemsSource = await api.InventoryMovementsAsync(100);
        InventoryStatus.Text = QuarilioLanguage.Text("Consulta de inventario actualizada desde SQL vía API. Sin cambios de stock.");
    }

    async void InventoryRefresh_Click(object sender, RoutedEventArgs e) => await RunAsync(RefreshInventoryAsync);

    void InventoryUnits_AutoGeneratingColumn(object? sender, DataGridAutoGeneratingColumnEventArgs e)
    {
        if (e.PropertyName is "SealedUnits" or "ExpiredUnits" or "Units" or "Quantity" or "QuantityDelta" &&
            e.Column is DataGridTextColumn { Binding: System.Windows.Data.Binding binding })
            binding.Converter = new WholeInventoryUnits();
    }

    async void InventoryReceive_Click(object sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        if (!IsRole("inventory")) return;
        if (inventoryJournal.ReadAll().Count > 0 || inventoryOperationJournal.ReadAll().Count > 0)
            throw new InvalidOperationException("Concilia todas las operaciones de inventario pendientes antes de registrar otra.");
        if (StockGrid.SelectedItem is not LanStock product) throw new ArgumentException("Selecciona el producto de la tabla.");
        // NumberStyles.None with the invariant culture accepts digits only, so a sign, separators
        // and decimals are all rejected. For example, 1,000 fails. The range is 1 to
        // 1,000,000,000.
        if (!int.TryParse(ReceiptUnits.Text.Trim(), System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var qty) || qty <= 0 || qty > 1000000000)
            throw new ArgumentException("Indica una cantidad entera de unidades.");
        // The expiry date is optional, and only its date part is sent.
        DateTime? expiry = ReceiptExpiry.SelectedDate?.Date;
        if (MessageBox.Show(QuarilioLanguage.Format("¿Registrar {0} unidades de {1}? Esta entrada afecta el inventario.",
                qty, product.Name), QuarilioLanguage.Text("QUARILIO · Recepción"), MessageBoxButton.YesNo,
                MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        var key = Guid.NewGuid();
        inventoryJournal.RecordBeforeSubmit(key, product.ProductId, qty, session!.UserId);
        try
        {
            var result = await api.ReceiveLotAsync(key, product.ProductId, qty, expiry);
            // A result that was not applied is thrown inside the try, so the catch below treats it
            // as uncertain and the journal entry stays until reconciled.
            if (!result.Applied) throw new InvalidOperationException("Clave de recepción previamente utilizada. Conciliar.");
            inventoryJournal.MarkResolved(key);
            InventoryReceiptStatus.Text = QuarilioLanguage.Format("Recepción confirmada · {0} · {1} unidades.", product.Name, qty);
        }
        catch
        {
            InventoryReceiptStatus.Text = QuarilioLanguage.Format("RECEPCIÓN INCIERTA ({0}). No repetir; conciliar con SQL.", key);
            throw;
        }
        // The receipt is already resolved here, so a failed refresh only changes the message.
        try { await RefreshInventoryAsync(); }
        catch { InventoryReceiptStatus.Text = QuarilioLanguage.Text("Recepción confirmada en servidor; no se pudo refrescar el inventario."); }
    });

    async void InventoryReconcile_Click(object sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        if (!IsRole("inventory")) return;
        var pending = inventoryJournal.ReadAll().FirstOrDefault();
        if (pending is null) { InventoryReceiptStatus.Text = QuarilioLanguage.Text("Sin recepciones pendientes."); return; }
        if (pending.OperatorId != session!.UserId) throw new UnauthorizedAccessException("La recepción pendiente pertenece a otro operario.");
        // The key, product and unit count are sent so the server can check the exact receipt
        // recorded. The entry is resolved only if it is confirmed.
        var confirmedReceipt = await api.ReconcileInventoryReceiptAsync(pending.OperationKey, pending.ProductId, pending.Units);
        if (!confirmedReceipt.Confirmed)
        {
            InventoryReceiptStatus.Text = QuarilioLanguage.Text("La recepción NO está confirmada. Mantener bloqueo y solicitar revisión supervisora.");
            return;
        }
        inventoryJournal.MarkResolved(pending.OperationKey);
        InventoryReceiptStatus.Text = QuarilioLanguage.Text("Recepción verificada en SQL, sin repetir el movimiento.");
        await RefreshInventoryAsync();
    });

    async Task SubmitInventoryOperationAsync(string kind, decimal amount)
    {
        if (!IsRole("inventory")) return;
        if (inventoryJournal.ReadAll().Count > 0 || inventoryOperationJournal.ReadAll().Count > 0)
            throw new InvalidOperationException("Concilia primero inventario pendiente, sin repetir operaciones anteriores.");
        if (StockGrid.SelectedItem is not LanStock product)
            throw new ArgumentException("Selecciona un producto en la tabla de existencias.");
        // Amounts range from 0 to 1,000,000,000 with at most three decimals. A shot must be above
        // 0, opening must be exactly 1, and a count may be 0. An unknown kind throws in the switch
        // below before anything is journaled.
        if (amount < 0 || amount > 1000000000 || decimal.Round(amount, 3) != amount ||
            (kind == "SHOT" && amount <= 0) || (kind == "OPEN" && amount != 1))
            throw new ArgumentException("Cantidad o mililitros invalidos.");
        var action = kind switch
        {
            "COUNT" => "ajustar el conteo físico a " + WholeInventoryUnits.Format(amount, null),
            "OPEN" => QuarilioLanguage.Text("abrir una botella"),
            "SHOT" => QuarilioLanguage.Format("consumir {0:N3} ml", amount),
            _ => throw new ArgumentException()
        };
        if (MessageBox.Show(QuarilioLanguage.Format("¿Confirmas {0} de {1}?", action, product.Name),
                QuarilioLanguage.Text("QUARILIO · Movimiento de inventario"), MessageBoxButton.YesNo,
                MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        var key = Guid.NewGuid();
        // Journaled before sending. A reply that was not applied counts as success here, because
        // it means the key was already confirmed, unlike in InventoryReceive_Click.
        inventoryOperationJournal.RecordBeforeSubmit(key, product.ProductId, kind, amount, session!.UserId);
        try
        {
            var result = kind switch
            {
                "COUNT" => await api.ReconcileCountAsync(key, product.ProductId, amount),
                "OPEN" => await api.OpenBottleAsync(key, product.ProductId),
                "SHOT" => await api.ConsumeShotAsync(key, product.ProductId, amount),
                _ => throw new ArgumentException()
            };
            inventoryOperationJournal.MarkResolved(key);
            InventoryOperationStatus.Text = result.Applied
                ? "Inventario actualizado y confirmado por el servidor."
                : "La clave ya estaba confirmada. No se repitio la operacion.";
        }
        catch
        {
            InventoryOperationStatus.Text = QuarilioLanguage.Format("OPERACION INCIERTA ({0}). Conservar bloqueo; conciliar con SQL por API.", key);
            throw;
        }
        // The refresh runs after resolution, so its failure only changes the message.
        try { await RefreshInventoryAsync(); }
        catch { InventoryOperationStatus.Text = QuarilioLanguage.Text("Operacion confirmada; falló la consulta posterior. No repetir."); }
    }

    async void InventoryCount_Click(object sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        // Digits only, as in receipts, so negative counts cannot be entered. 0 is allowed.
        if (!int.TryParse(PhysicalCount.Text.Trim(), System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var count) || count > 1000000000)
            throw new ArgumentException("Indica un conteo entero de unidades.");
        await SubmitInventoryOperationAsync("COUNT", count);
    });

    async void InventoryOpenBottle_Click(object sender, RoutedEventArgs e) =>
        await RunAsync(() => SubmitInventoryOperationAsync("OPEN", 1));

    async void InventoryShot_Click(object sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        // Shot millilitres are parsed in the current culture. Range and rounding are checked by
        // SubmitInventoryOperationAsync.
        if (!decimal.TryParse(ShotMilliliters.Text, System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.CurrentCulture, out var quantity))
            throw new ArgumentException("Mililitros invalidos.");
        await SubmitInventoryOperationAsync("SHOT", quantity);
    });

    async void InventoryOperationReconcile_Click(object sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        if (!IsRole("inventory")) return;
        var pending = inventoryOperationJournal.ReadAll().FirstOrDefault();
        if (pending is null) { InventoryOperationStatus.Text = QuarilioLanguage.Text("No hay otras operaciones pendientes."); return; }
        if (pending.OperatorId != session!.UserId) throw new UnauthorizedAccessException("El movimiento pendiente pertenece a otro operador.");
        // Sends the key together with the stored product, kind and amount. The entry is resolved
        // only when the server confirms that exact movement.
        var confirmed = await api.ReconcileInventoryOperationAsync(pending.OperationKey, pending.ProductId, pending.Kind, pending.Amount);
        if (!confirmed.Confirmed)
        {
            InventoryOperationStatus.Text = QuarilioLanguage.Text("La base no confirma este movimiento. Mantener bloqueo y solicitar revisión supervisora.");
            return;
        }
        inventoryOperationJournal.MarkResolved(pending.OperationKey);
        InventoryOperationStatus.Text = QuarilioLanguage.Text("Movimiento verificado por su huella y clave en SQL, sin aplicar otro cambio.");
        await RefreshInventoryAsync();
    });

    async void AdminLogin_Click(object sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        if (session is not null) await SignOutAsync();
        try
        {
            // Admin login loads the settings and then the employee policies. A failure in either
            // still leaves the session set.
            session = await api.LoginAdminAsync(AdminUser.Text.Trim(), AdminPassword.Password);
            await RefreshConfigurationAsync();
            await RefreshCompensationEmployeesAsync();
        }
        finally { AdminPassword.Clear(); }
    });

    /// <summary>
    /// Copies the current settings into the edit fields and remembers them for their revision.
    /// Apart from sign-out, this is the only place uncertainConfiguration is cleared, with a
    /// reminder appended to the status when it had been set.
    /// </summary>
    async Task RefreshConfigurationAsync()
    {
        if (!IsRole("admin")) return;
        var result = await api.BusinessSettingsAsync();
        currentBusiness = result.Current;
        ConfigName.Text = result.Current.Name;
        ConfigAddress.Text = result.Current.Address;
        ConfigPhone.Text = result.Current.Phone;
        ConfigFooter.Text = result.Current.ReceiptFooter;
        ConfigJurisdiction.Text = result.Current.TaxJurisdiction;
        ConfigurationStatus.Text = QuarilioLanguage.Format("Revisión {0}. Configuración leída con autorización supervisora.", result.Current.Revision);
        if (uncertainConfiguration) ConfigurationStatus.Text += " Verifica los campos y su revisión antes de guardar nuevos cambios.";
        uncertainConfiguration = false;
    }

    async void ConfigurationRefresh_Click(object sender, RoutedEventArgs e) => await RunAsync(RefreshConfigurationAsync);

    async void ConfigurationSave_Click(object sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        if (!IsRole("admin") || currentBusiness is null) throw new InvalidOperationException("Consulta antes la configuración vigente.");
        if (uncertainConfiguration) throw new InvalidOperationException("Hay un cambio incierto: vuelve a consultar la revisión SQL.");
        var name = ConfigName.Text.Trim();
        var address = ConfigAddress.Text.Trim();
        var phone = ConfigPhone.Text.Trim();
        var footer = ConfigFooter.Text.Trim();
        var jurisdiction = ConfigJurisdiction.Text.Trim();
        var reason = ConfigReason.Text.Trim();
        // Allowed lengths are name 2 to 100, address up to 200, phone up to 40, footer up to 200,
        // jurisdiction up to 80 and reason 10 to 400, all after trimming.
        if (name.Length is < 2 or > 100 || address.Length > 200 || phone.Length > 40 ||
            footer.Length > 200 || jurisdiction.Length > 80 || reason.Length is < 10 or > 400)
            throw new ArgumentException("Datos o motivo de configuración inválidos.");
        if (string.IsNullOrWhiteSpace(ConfigConfirmPassword.Password)) throw new UnauthorizedAccessException("Confirma la contraseña del administrador.");
        if (MessageBox.Show(QuarilioLanguage.Text("¿Guardar los cambios para comprobantes FUTUROS? Las ventas anteriores no cambian."),
                QuarilioLanguage.Text("QUARILIO · Configuración"), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        var key = Guid.NewGuid();
        try
        {
            // The revision read earlier is sent with the update. Any failure in this try,
            // including the refresh after a successful update, marks the change as uncertain.
            await api.UpdateBusinessAsync(key, currentBusiness.Revision, name, address, phone, footer, jurisdiction,
                ConfigConfirmPassword.Password, reason);
            ConfigReason.Clear();
            await RefreshConfigurationAsync();
        }
        catch
        {
            uncertainConfiguration = true;
            ConfigurationStatus.Text = QuarilioLanguage.Format("ACTUALIZACIÓN INCIERTA ({0}). Consulta la revisión antes de hacer otro cambio.", key);
            throw;
        }
        finally { ConfigConfirmPassword.Clear(); }
    });

    /// <summary>
    /// Reselects the previously shown employee by id, or else the first active one. Setting
    /// SelectedItem also raises ConfigStaff_Changed. With no employee, the status says so and the
    /// flag is cleared.
    /// </summary>
    async Task RefreshCompensationEmployeesAsync()
    {
        if (!IsRole("admin")) return;
        var previous = currentCompensationEmployee?.Id;
        var employees = await api.CompensationEmployeesAsync();
        ConfigEmployeePicker.ItemsSource = employees;
        ConfigEmployeePicker.SelectedItem = employees.FirstOrDefault(x => x.Id == previous) ??
            employees.FirstOrDefault(x => x.Active);
        if (ConfigEmployeePicker.SelectedItem is not LanCompensationEmployee employee)
        {
            ConfigPolicyStatus.Text = QuarilioLanguage.Text("No hay personal autorizado en la base de datos.");
            uncertainCompensation = false;
            return;
        }
        ApplyCompensationEmployee(employee);
        var report = await api.CompensationReportAsync(employee.Id);
        ConfigPolicyStatus.Text = QuarilioLanguage.Format("Política vigente de {0}. Histórico de 30 días disponible; atribuciones no verificadas: {1}.", employee.Name, report.UnverifiedAttributions);
        // Reaching this point with both requests done is what lifts the compensation block.
        uncertainCompensation = false;
    }

    void ApplyCompensationEmployee(LanCompensationEmployee employee)
    {
        currentCompensationEmployee = employee;
        // Commission mode selects index 1, and any other mode selects 0. The rate field shows 0
        // outside commission mode, matching the save rule that normal pay requires 0 %.
        ConfigPolicyMode.SelectedIndex = employee.Mode == "COMISION" ? 1 : 0;
        ConfigCommissionRate.Text = employee.Mode == "COMISION"
            ? employee.Commission.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture) : "0";
        ConfigTipsEnabled.IsChecked = employee.TipsEnabled;
    }

    void ConfigStaff_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (ConfigEmployeePicker.SelectedItem is LanCompensationEmployee employee)
        {
            ApplyCompensationEmployee(employee);
            // Shows the selected employee's current commission and tips. Clearing the selection
            // also clears currentCompensationEmployee, which makes ConfigPolicySave_Click refuse
            // to run.
            ConfigPolicyStatus.Text = $"Seleccionado: {employee.Name} · comisión vigente {employee.Commission:0.##}% · propinas {(employee.TipsEnabled ? "sí" : "no")}.";
        }
        else currentCompensationEmployee = null;
    }

    async void ConfigStaffRefresh_Click(object sender, RoutedEventArgs e) =>
        await RunAsync(RefreshCompensationEmployeesAsync);

    async void ConfigPolicySave_Click(object sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        // Only an active employee's policy can be saved, and only under an admin session.
        if (!IsRole("admin") || currentCompensationEmployee is not { Active: true })
            throw new UnauthorizedAccessException("Selecciona un empleado activo con sesión de administración.");
        if (uncertainCompensation) throw new InvalidOperationException("Cambio previo incierto. Actualiza primero la política vigente.");
        var employee = currentCompensationEmployee;
        var mode = (ConfigPolicyMode.SelectedItem as ComboBoxItem)?.Tag?.ToString();
        // The rate is parsed with only a decimal point allowed, so no sign or thousands separator.
        // It must be between 0 and 100 with at most two decimals, for example 12.5 but not 12.345,
        // and normal mode requires exactly 0.
        if (mode is not ("NORMAL" or "COMISION") ||
            !decimal.TryParse(ConfigCommissionRate.Text, System.Globalization.NumberStyles.AllowDecimalPoint,
                System.Globalization.CultureInfo.CurrentCulture, out var percent) ||
            percent is < 0 or > 100 || decimal.Round(percent, 2) != percent ||
            (mode == "NORMAL" && percent != 0))
            throw new ArgumentException("Modalidad o porcentaje inválido (0–100, máximo dos decimales). Pago normal exige 0 %.");
        var tips = ConfigTipsEnabled.IsChecked ?? false;
        // A form identical to the loaded values returns before any reason or password is asked
        // for.
        if (mode == employee.Mode && percent == employee.Commission && tips == employee.TipsEnabled)
        { ConfigPolicyStatus.Text = QuarilioLanguage.Text("No hay cambios de política."); return; }
        var reason = ConfigPolicyReason.Text.Trim();
        if (reason.Length < 10 || reason.Length > 400) throw new ArgumentException("Especifica el motivo (10–400 caracteres).");
        if (string.IsNullOrWhiteSpace(ConfigPolicyPassword.Password)) throw new UnauthorizedAccessException("Confirma contraseña administrativa.");
        if (MessageBox.Show(QuarilioLanguage.Format("¿Actualizar {0}: {1}, comisión {2:0.##}% y propinas {3}? El historial previo no se modifica.",
                employee.Name, QuarilioLanguage.Text(mode), percent, QuarilioLanguage.Text(tips ? "sí" : "no")),
                QuarilioLanguage.Text("QUARILIO · Política de remuneración"), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        var key = Guid.NewGuid();
        try
        {
            // Sends the values as they were loaded alongside the new ones. The employee was
            // captured before the await, so the later refresh cannot change the name shown in the
            // messages.
            await api.UpdateCompensationAsync(employee.Id, key, employee.Mode, employee.Commission,
                employee.TipsEnabled, mode, percent, tips, ConfigPolicyPassword.Password, reason);
            ConfigPolicyReason.Clear();
            await RefreshCompensationEmployeesAsync();
            ConfigPolicyStatus.Text = QuarilioLanguage.Format("Política de {0} actualizada y auditada.", employee.Name);
        }
        catch
        {
            uncertainCompensation = true;
            ConfigPolicyStatus.Text = QuarilioLanguage.Format("Cambio incierto ({0}). Consulta política e historial antes de volver a guardar.", key);
            throw;
        }
        finally { ConfigPolicyPassword.Clear(); }
    });
}
