/*
 * Runs the cashier screen. It lists staff members with open tables, then one person's tables,
 * loads a chosen tab and charges it in cash, by card, as a mixed split or as ZELLE through
 * RegisterTabService. It also opens and closes shifts, shows receipts and handles bottle returns
 * and refunds. Each charge is written to a payment journal before it is submitted, so a charge
 * with an unknown outcome blocks later operations until ReconcilePaymentAsync asks the database
 * what happened. The `busy` flag allows one user operation at a time, and every navigation bumps
 * `boardRevision` so that late async results from an older view are dropped.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using GalraVia.Inventario.Services;
using Microsoft.Data.SqlClient;

namespace GalraVia.Inventario.UI;

public partial class CashierView : UserControl
{
    /// <summary>
    /// Staff key whose tables are on the board. Null means the staff board is showing, and
    /// Card_Click uses that to decide whether a tapped card names a person or a table.
    /// </summary>
    private string? waitress;
    /// <summary>
    /// Snapshot of the table the cashier opened, including the Version read at selection. Refreshes
    /// and PayAsync compare fresh database reads against it before anything is charged.
    /// </summary>
    private CashierTable? selected;
    /// <summary>
    /// Set while a user-started operation runs. Handlers, board loads and refreshes return early
    /// while it is true, so one operation at a time runs in this view.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Operation key for the current charge attempt, created on table selection. It is cleared only
    /// by a confirmed, rejected or reconciled charge or by ResetSelection, so a retry after a
    /// failure that happens before submission reuses the same key.
    /// </summary>
    private Guid? pendingOperation;
    /// <summary>
    /// Id of the latest confirmed sale. The receipt buttons use it, and the refund dialog uses it
    /// to preselect the invoice.
    /// </summary>
    private long? lastSale;
    /// <summary>
    /// True while at least one charge has an unknown outcome. New charges, refunds, shift changes,
    /// board refreshes and clearing are refused, and Refresh turns into reconciliation.
    /// </summary>
    private bool paymentOutcomeUncertain;
    /// <summary>
    /// Tab that ReconcilePaymentAsync checks next. It comes from the head of recoveryQueue after a
    /// restart, or from the failed charge in PayAsync.
    /// </summary>
    private long? uncertainTabId;
    /// <summary>
    /// Operation key paired with uncertainTabId. The reconciliation service looks it up to learn
    /// whether that submission produced a sale.
    /// </summary>
    private Guid? uncertainOperationKey;
    /// <summary>
    /// Identity bound by InitializeSessionAsync. HasCashierSession requires the application's
    /// current identity to still have the same user id.
    /// </summary>
    private InventoryIdentity? authenticatedCashier;
    /// <summary>
    /// Lets code outside the view see whether an operation is running or a charge outcome is still
    /// unresolved.
    /// </summary>
    public bool HasBlockingOperation => busy || paymentOutcomeUncertain;
    public bool HasActiveOperation => busy;
    /// <summary>
    /// Completes once with the result of the first session initialization.
    /// RunContinuationsAsynchronously keeps awaiting code from running inside the Loaded handler's
    /// call.
    /// </summary>
    public Task<bool> Ready => initialization.Task;
    private readonly TaskCompletionSource<bool> initialization =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Unfiltered cards for the board, holding either staff cards or table cards depending on
    /// waitress. ApplyFilter derives the displayed list from it.
    /// </summary>
    private readonly List<BoardCard> visibleCards = new();
    private readonly RegisterCashierReadService reader;
    private readonly RegisterTabService tabs;
    /// <summary>
    /// Record of charges submitted but not yet resolved. Entries left by an earlier run are found
    /// by CheckRecoveryJournal when the view loads.
    /// </summary>
    private readonly RegisterPendingPaymentJournal paymentJournal = new();
    /// <summary>
    /// This cashier's unresolved journal entries. They are reconciled strictly one at a time, from
    /// the head.
    /// </summary>
    private readonly Queue<PendingPaymentRecord> recoveryQueue = new();
    private readonly RegisterCashierSessionService cashierSessions =
        new(InventoryConnection.RequiredConnectionString);
    /// <summary>
    /// Board polling every three seconds. It is started on each Loaded and stopped on Unloaded.
    /// </summary>
    private readonly DispatcherTimer dashboardTimer = new()
    {
        Interval = TimeSpan.FromSeconds(3)
    };
    /// <summary>
    /// Lines of the selected tab as loaded. SameConsumption compares a fresh read against them
    /// element by element.
    /// </summary>
    private IReadOnlyList<RegisterTabLine> selectedLines =
        Array.Empty<RegisterTabLine>();
    /// <summary>
    /// Prevents overlapping refreshes. The timer and RequestBoardRefresh can both start one.
    /// </summary>
    private bool refreshingBoard;
    /// <summary>
    /// Incremented by navigations, selections, payments, Clear and Unloaded. Async methods capture
    /// it and drop their result if it changed while they awaited.
    /// </summary>
    private int boardRevision;
    /// <summary>
    /// Remembers a refresh asked for while another was running, so the finally block of
    /// RefreshBoardAsync runs one more pass.
    /// </summary>
    private bool refreshRequested;
    /// <summary>
    /// Cached staff cards. DashboardAsync shows them at once before the fresh list arrives.
    /// </summary>
    private IReadOnlyList<BoardCard> staffCards = Array.Empty<BoardCard>();
    /// <summary>
    /// Set while the split payment dialog is modal. Board refresh skips so the selection is not
    /// reset under the dialog.
    /// </summary>
    private bool splitDialogOpen;
    /// <summary>
    /// Limits error popups during polling. Only the first failure in a run of refresh failures is
    /// shown, and a successful refresh clears the flag.
    /// </summary>
    private bool boardRefreshFailed;
    /// <summary>
    /// Sale whose receipt is being fetched. A second click for the same sale returns instead of
    /// opening a duplicate receipt window.
    /// </summary>
    private long? loadingReceiptSale;

    /// <summary>
    /// Builds the read and tab services from the required connection string and wires the view
    /// lifecycle to session initialization, polling and cancellation of stale work.
    /// </summary>
    public CashierView(InventoryIdentity identity)
    {
        InitializeComponent();
        var connection = InventoryConnection.RequiredConnectionString;
        reader = new RegisterCashierReadService(connection);
        tabs = new RegisterTabService(connection);
        // Loaded can fire again when the control re-enters the visual tree. This flag limits
        // journal checking and session binding to the first time.
        var initialized = false;
        Loaded += async (_, _) =>
        {
            if (initialized) return;
            initialized = true;
            // Runs before session binding, so a leftover journal entry blocks charging even if
            // binding then fails.
            CheckRecoveryJournal();
            var ready = await InitializeSessionAsync(identity);
            // The staff board is loaded only after a successful binding. Ready then reports the
            // result, and RefreshBoardAsync stays idle unless it is true.
            if (ready) await DashboardAsync();
            initialization.TrySetResult(ready);
        };
        // The timer handler is async void in effect. RefreshBoardAsync catches its own failures,
        // so a tick never throws into the dispatcher.
        dashboardTimer.Tick += async (_, _) => await RefreshBoardAsync();
        // Unlike initialization, polling restarts on every Loaded, so a view that is re-shown
        // resumes refreshing.
        Loaded += (_, _) => dashboardTimer.Start();
        Unloaded += (_, _) =>
        {
            dashboardTimer.Stop();
            // Bumping the revision on unload makes any board, selection or receipt load still
            // awaiting discard its result.
            boardRevision++;
        };
    }

    /// <summary>
    /// Startup check of the payment journal. Any entry, or a journal that cannot be read, puts the
    /// view into the blocked state. Which cashier owns each entry is settled later in
    /// InitializeSessionAsync.
    /// </summary>
    private void CheckRecoveryJournal()
    {
        try
        {
            var pending = paymentJournal.ReadAll();
            if (pending.Count == 0) return;
            // Conservative startup default: a journal entry is never treated as a safe retry.
            paymentOutcomeUncertain = true;
            Status.Text = QuarilioLanguage.Format("ATENCIÓN: {0} cobro(s) pendiente(s) de conciliación después de reiniciar. Inicia sesión con el cajero original; no repitas pagos.", pending.Count);
        }
        catch (Exception exception)
        {
            // A read failure is handled like an unresolved charge, so the view blocks rather than
            // allowing a charge that might duplicate one.
            paymentOutcomeUncertain = true;
            ShowFailure(QuarilioLanguage.Text("No se pudo revisar el registro de cobros pendientes. Bloqueo preventivo: ") + UiMessages.Friendly(exception));
        }
    }

    /// <summary>
    /// Binds the view to the signed-in cashier. It clears the session fields, authorizes the
    /// application session on its own connection, recovers an open shift, loads this cashier's
    /// pending charges and fills the header. Any failure clears the fields again and returns false.
    /// busy is held throughout so no button acts on a half-bound session.
    /// </summary>
    private async Task<bool> InitializeSessionAsync(InventoryIdentity identity)
    {
        authenticatedCashier = null;
        lastSale = null;
        ReprintClosingButton.IsEnabled = false;
        CashierId.Clear();
        CashierName.Clear();
        ShiftId.Clear();
        busy = true;
        try
        {
            // The connection serves only the AuthorizeAsync call and is disposed when the try
            // block ends.
            await using var guard = new SqlConnection(InventoryConnection.RequiredConnectionString);
            await guard.OpenAsync();
            await ApplicationSession.AuthorizeAsync(
                guard, false);
            // Looks up a shift already open in the database for this user, so ShiftId is restored
            // instead of asking for a new opening.
            var recoveredShift = await cashierSessions.GetOpenShiftAsync(identity.UserId);
            var pending = paymentJournal.ReadAll();
            if (pending.Count > 0)
            {
                // All journal entries must belong to this user or binding fails. For example, with
                // two entries for user 7 and one for user 9, both of them get the several-cashiers
                // error, and any third user gets the other-cashier error.
                var own = pending.Where(x => x.CashierId == identity.UserId).ToArray();
                if (own.Length == 0)
                    throw new UnauthorizedAccessException(QuarilioLanguage.Text(
                        "Cobros pendientes de otro cajero. Identifícate con su sesión para conciliarlos."));
                if (own.Length != pending.Count)
                    throw new UnauthorizedAccessException(QuarilioLanguage.Text(
                        "Hay pendientes de varios cajeros. Requieren conciliación individual supervisada."));
                // Rebuilds the queue from scratch so a repeated initialization cannot enqueue the
                // same entries twice.
                recoveryQueue.Clear();
                foreach (var item in own) recoveryQueue.Enqueue(item);
                // Peek cannot throw here because own has at least one entry. The head becomes the
                // operation reconciliation checks first.
                var first = recoveryQueue.Peek();
                paymentOutcomeUncertain = true;
                uncertainTabId = first.TabId;
                uncertainOperationKey = first.OperationKey;
            }
            authenticatedCashier = identity;
            CashierId.Text = identity.UserId.ToString(
                System.Globalization.CultureInfo.InvariantCulture);
            CashierName.Text = identity.UserName;
            // Empty text means no open shift. The payment, release and refund handlers parse this
            // box and treat empty or non-positive text as no shift.
            ShiftId.Text = recoveredShift?.ToString(CultureInfo.InvariantCulture) ?? "";
            ReprintClosingButton.IsEnabled = true;
            SessionDescription.Text = QuarilioLanguage.Format(
                recoveredShift is null
                    ? "Sesión: {0} · Turno pendiente de apertura"
                    : "Sesión: {0} · Turno abierto",
                identity.UserName);
            // The status message follows priority order: pending charges first, then a missing
            // shift, then the recovered shift number.
            Status.Text = paymentOutcomeUncertain
                ? QuarilioLanguage.Format("{0} cobro(s) pendiente(s). Pulsa CONCILIAR COBRO para revisarlos uno por uno.", recoveryQueue.Count)
                : recoveredShift is null
                    ? QuarilioLanguage.Format("Sesión iniciada: {0}. Abre tu turno para cobrar.", identity.UserName)
                    : QuarilioLanguage.Format("Sesión iniciada: {0}. Turno #{1} recuperado.",
                        identity.UserName, recoveredShift);
            // A shift close recorded in the closing journal but not confirmed turns the close
            // button into a recovery action and moves to the shift tab.
            if (ShiftClosingJournal().Read(identity.UserId) is not null)
            {
                CloseShiftButton.Content = QuarilioLanguage.Text("Recuperar cierre");
                CashierTabs.SelectedItem = ShiftTab;
            }
            else CloseShiftButton.Content = QuarilioLanguage.Text("Cerrar turno");
            return true;
        }
        catch (Exception exception)
        {
            // Undoes any partial binding, so HasCashierSession fails and nothing can be charged on
            // a session that was never confirmed.
            authenticatedCashier = null;
            lastSale = null;
            ReprintClosingButton.IsEnabled = false;
            CashierId.Clear();
            CashierName.Clear();
            ShiftId.Clear();
            ShowFailure(UiMessages.Friendly(exception));
            SessionDescription.Text = QuarilioLanguage.Text(
                "No se pudo vincular la sesión inicial: ") +
                UiMessages.Friendly(exception);
            return false;
        }
        finally { busy = false; }
    }

    /// <summary>
    /// Confirms the bound cashier is still the application's identity and the session token is not
    /// empty. On success it rewrites both cashier boxes from the bound identity, because PayAsync
    /// later reads CashierName.Text as the cashier name it submits.
    /// </summary>
    private bool HasCashierSession()
    {
        if (authenticatedCashier is null ||
            ApplicationSession.Identity?.UserId != authenticatedCashier.UserId ||
            ApplicationSession.Token == Guid.Empty)
        {
            Status.Text = QuarilioLanguage.Text("La sesión inicial ya no está disponible. Vuelve a entrar a QUARILIO.");
            return false;
        }
        CashierId.Text = authenticatedCashier.UserId.ToString(System.Globalization.CultureInfo.InvariantCulture);
        CashierName.Text = authenticatedCashier.UserName;
        return true;
    }

    /// <summary>
    /// Staff card keyed by the staff key. The label uses singular or plural wording by table count,
    /// and a badge appears only when PendingCount is above zero, for example "3 por cobrar".
    /// </summary>
    private static BoardCard StaffCard(CashierWaitress staff) => new(
        staff.Key,
        QuarilioLanguage.Format(staff.OpenTableCount == 1 ? "{0}  •  {1} mesa" : "{0}  •  {1} mesas", staff.Key, staff.OpenTableCount),
        staff.PendingCount > 0 ? QuarilioLanguage.Format("{0} por cobrar", staff.PendingCount) : null);

    /// <summary>
    /// Table card keyed by the tab id as invariant text, which Card_Click parses back with
    /// long.TryParse. An empty tab shows a no-consumption label instead of $0.00, and
    /// PaymentRequested drives both the badge and the pending flag.
    /// </summary>
    private static BoardCard TableCard(CashierTable table)
    {
        var caption = TableCaption.Format(table.TableLabel);
        if (!string.IsNullOrWhiteSpace(table.CustomerAlias))
            caption += " · " + table.CustomerAlias;
        var total = table.IsEmpty ? QuarilioLanguage.Text("Sin consumo") : $"${table.Total:N2}";
        return new(table.Id.ToString(System.Globalization.CultureInfo.InvariantCulture),
            caption + "\n" + total,
            table.PaymentRequested ? QuarilioLanguage.Text("Pendiente de cobro") : null,
            table.PaymentRequested);
    }

    /// <summary>
    /// Returns to the staff board. It shows the cached staff cards at once, then swaps in a list
    /// fetched with a five-second timeout, unless another navigation happened while it waited.
    /// </summary>
    private async Task DashboardAsync()
    {
        if (busy) return;
        // The incremented revision also cancels the effect of any table selection or person load
        // still in flight.
        var revision = ++boardRevision;
        waitress = null;
        ResetSelection(QuarilioLanguage.Text("Selecciona el responsable y su mesa"));
        Heading.Text = QuarilioLanguage.Text("Cuentas por responsable");
        StaffPortrait.Visibility = Visibility.Collapsed;
        StaffPortraitFill.ImageSource = null;
        BackButton.Visibility = Visibility.Collapsed;
        visibleCards.Clear();
        visibleCards.AddRange(staffCards);
        ApplyFilter();
        Status.Text = QuarilioLanguage.Text("Selecciona el responsable para ver únicamente sus mesas abiertas.");
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            var staff = await reader.WaitressesAsync(timeout.Token);
            // A newer navigation or an unload won the race, so the stale staff list is discarded.
            if (revision != boardRevision) return;
            staffCards = staff.Select(StaffCard).ToArray();
            visibleCards.Clear(); visibleCards.AddRange(staffCards);
            ApplyFilter();
        }
        catch (Exception exception)
        {
            // Errors from a superseded load are dropped silently so they do not confuse the
            // current view.
            if (revision == boardRevision) ShowFailure(UiMessages.Friendly(exception));
        }
    }

    /// <summary>
    /// Switches to one staff member's tables. It clears the board, starts the portrait load without
    /// awaiting it, then fetches the tables and fills the cards unless a newer navigation happened.
    /// </summary>
    private async Task ShowWaitressAsync(string name)
    {
        if (busy) return;
        var revision = ++boardRevision;
        try
        {
            waitress = name;
            ResetSelection(QuarilioLanguage.Format("Selecciona una mesa de {0}", name));
            Heading.Text = QuarilioLanguage.Format("Mesas abiertas de {0}", name);
            StaffPortrait.Visibility = Visibility.Collapsed;
            StaffPortraitFill.ImageSource = null;
            // Fire and forget. ShowStaffPortraitAsync checks waitress itself before applying the
            // image, because the view may have moved on by then.
            _ = ShowStaffPortraitAsync(name);
            BackButton.Visibility = Visibility.Visible;
            visibleCards.Clear();
            ApplyFilter();
            // No timeout token is passed here, unlike the refresh path. The revision check after
            // the await still discards late results.
            var tables = await reader.TablesAsync(name);
            if (revision != boardRevision) return;
            visibleCards.AddRange(tables.Select(TableCard));
            ApplyFilter();
            Status.Text = QuarilioLanguage.Text("Selecciona una mesa para ver su consumo.");
        }
        catch (Exception exception)
        {
            if (revision == boardRevision) ShowFailure(UiMessages.Friendly(exception));
        }
    }

    /// <summary>
    /// Loads the person's portrait with a five-second timeout. It is applied only if the same
    /// person is still shown and the control is loaded. Any failure leaves the portrait hidden.
    /// </summary>
    private async Task ShowStaffPortraitAsync(string name)
    {
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            var portrait = await reader.StaffPortraitAsync(name, timeout.Token);
            if (waitress != name || !IsLoaded || portrait is null) return;
            StaffPortraitFill.ImageSource = BusinessLogoImage.Load(portrait);
            StaffPortrait.Visibility = Visibility.Visible;
        }
        catch { }
    }

    /// <summary>
    /// Entry point for outside callers. Setting refreshRequested first means that a call arriving
    /// during a running refresh causes one more pass when that refresh finishes.
    /// </summary>
    internal void RequestBoardRefresh()
    {
        refreshRequested = true;
        _ = RefreshBoardAsync();
    }

    /// <summary>
    /// Background refresh for the timer and for requests. It re-checks the cashier module
    /// permission, reloads staff or the current person's tables, swaps cards only when they differ,
    /// and re-validates the selected table. It skips while a refresh, an operation, an unresolved
    /// charge, a hidden view, failed initialization or an open split dialog is in effect.
    /// </summary>
    private async Task RefreshBoardAsync()
    {
        if (refreshingBoard || busy || paymentOutcomeUncertain || !IsLoaded ||
            !IsVisible || !initialization.Task.IsCompletedSuccessfully ||
            !initialization.Task.Result || splitDialogOpen) return;
        refreshingBoard = true;
        refreshRequested = false;
        // Revision and person are captured without incrementing, so a refresh never cancels user
        // navigation. Any navigation during the awaits makes this refresh discard its result.
        var revision = boardRevision;
        var person = waitress;
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            // Permission is checked on every pass. A revoked permission goes to the catch and is
            // reported once.
            await SecurityAccess.RequireCurrentPermissionAsync(
                InventoryConnection.RequiredConnectionString, "module.caja", timeout.Token);
            IReadOnlyList<CashierTable>? tables = null;
            List<BoardCard> cards;
            if (person is null)
            {
                var staff = await reader.WaitressesAsync(timeout.Token);
                cards = staff.Select(StaffCard).ToList();
            }
            else
            {
                tables = await reader.TablesAsync(person, timeout.Token);
                cards = tables.Select(TableCard).ToList();
            }
            // Conditions are checked again after the awaits, because a payment or navigation may
            // have started while the data was loading.
            if (!IsLoaded || busy || paymentOutcomeUncertain || revision != boardRevision ||
                person != waitress) return;
            // Only results from the staff board update the cache that DashboardAsync shows first.
            if (person is null) staffCards = cards;

            // BoardCard is a record, so SequenceEqual compares card values. ItemsSource is reset
            // only when something actually changed.
            if (!visibleCards.SequenceEqual(cards))
            {
                visibleCards.Clear(); visibleCards.AddRange(cards);
                ApplyFilter();
            }

            var previous = selected;
            // Selection is re-validated only on a person's board, because tables stays null on the
            // staff board.
            if (previous is not null && tables is not null)
            {
                // There are three outcomes. If the table is gone, the selection resets. If the
                // total or alias changed, it resets and asks for a fresh tap. If only the Version
                // moved, the tab is read again and the selection is kept with the new Version when
                // status, label, staff and lines are unchanged. For example, Version 4 becomes 5
                // with identical lines, so selected is kept with Version 5.
                var current = tables.FirstOrDefault(t => t.Id == previous.Id);
                if (current is null)
                    ResetSelection(QuarilioLanguage.Text("Esta mesa ya no está abierta. Selecciona otra cuenta."));
                else if (current.Total != previous.Total || current.CustomerAlias != previous.CustomerAlias)
                    ResetSelection(QuarilioLanguage.Text("La cuenta cambió. Toca la mesa para revisar el consumo actualizado."));
                else if (current.Version != previous.Version)
                {
                    var fresh = await tabs.GetAsync(previous.Id, timeout.Token);
                    // Re-checks after the second await, including that selected is still the same
                    // snapshot object, so a selection made meanwhile is not overwritten.
                    if (!IsLoaded || busy || splitDialogOpen || revision != boardRevision || selected != previous) return;
                    if (SameConsumption(fresh, previous))
                        selected = previous with { Version = fresh!.Version };
                    else ResetSelection(QuarilioLanguage.Text(
                        "La cuenta cambió. Toca la mesa para revisar el consumo actualizado."));
                }
            }
            boardRefreshFailed = false;
        }
        catch (Exception exception)
        {
            // Only the first failure in a run of failures is shown. Later ticks stay quiet until a
            // refresh succeeds.
            if (!boardRefreshFailed) ShowFailure(UiMessages.Friendly(exception));
            boardRefreshFailed = true;
        }
        finally
        {
            refreshingBoard = false;
            // Runs a follow-up pass if a request arrived during this one.
            if (refreshRequested) _ = RefreshBoardAsync();
        }
    }

    /// <summary>
    /// On the staff board the card tag is a staff key. On a person's board it is a tab id string,
    /// and tags that do not parse as a long are ignored.
    /// </summary>
    private async void Card_Click(object sender, RoutedEventArgs e)
    {
        if (busy || sender is not Button { Tag: string key }) return;
        if (waitress is null) await ShowWaitressAsync(key);
        else if (long.TryParse(key, out var id)) await SelectTableAsync(id);
    }

    /// <summary>
    /// Loads one tab for the shown person and rejects it unless it is still open and still belongs
    /// to that person. It builds the selected snapshot from the summed line totals and alias, fills
    /// the detail pane, and prefills Received with the exact total. On failure it reports the error
    /// and reloads the person's tables.
    /// </summary>
    private async Task SelectTableAsync(long id)
    {
        var person = waitress;
        if (person is null) return;
        // A new revision makes any earlier selection or board load still awaiting discard its
        // result.
        var revision = ++boardRevision;
        ResetSelection(QuarilioLanguage.Text("Cargando el consumo de la mesa…"));
        try
        {
            var tab = await tabs.GetAsync(id);
            if (revision != boardRevision) return;
            // Guards against a tab that was paid, closed or reassigned between the card being
            // shown and being tapped.
            if (tab is null || tab.Status != "ABIERTA" || tab.WaitressLabel != person)
                throw new InvalidOperationException(QuarilioLanguage.Text("La mesa cambió o ya fue cobrada."));
            var alias = await reader.CustomerAliasAsync(tab.Id);
            if (revision != boardRevision) return;
            var tableCaption = TableCaption.Format(tab.TableLabel);
            var caption = string.IsNullOrWhiteSpace(alias) ? tableCaption : tableCaption + " · " + alias;
            // Total is the sum of LineTotal. For example, lines of 7.00 and 10.00 give 17.00.
            // IsEmpty holds only when the tab has no lines.
            selected = new CashierTable(tab.Id, tab.TableLabel, tab.WaitressLabel, tab.Version,
                tab.Lines.Sum(x => x.LineTotal), alias) { IsEmpty = tab.Lines.Count == 0 };
            selectedLines = tab.Lines;
            // Every new tap on a previously unpaid table is a new business operation.
            pendingOperation = Guid.NewGuid();
            Selection.Text = person + " · " + caption;
            Total.Text = $"TOTAL: ${selected.Total:N2}";
            // Formatted with the current culture, the same culture PayAsync and UpdateChange parse
            // with, so the prefilled amount reads back unchanged.
            Received.Text = selected.Total.ToString("F2", CultureInfo.CurrentCulture);
            DetailCaption.Text = caption;
            // Each detail row shows quantity times unit price, plus the serving size only when
            // ServingMl is positive, with up to three decimals, for example "2 × $5.00 · 44 ml".
            DetailLines.ItemsSource = tab.Lines.Select(x => new DetailLine(
                x.Name,
                $"{x.Quantity} × ${x.UnitPrice:N2}" +
                (x.ServingMl > 0 ? $" · {x.ServingMl:0.###} ml" : ""),
                $"${x.LineTotal:N2}")).ToArray();
            DetailTotal.Text = tab.Lines.Count == 0
                ? QuarilioLanguage.Text("Sin consumos registrados")
                : $"Total ${selected.Total:N2}";
            // The release button is offered only for a tab with no lines.
            ReleaseTableButton.Visibility = selected.IsEmpty
                ? Visibility.Visible
                : Visibility.Collapsed;
            TableDetail.Visibility = Visibility.Visible;
            LayoutTableDetail();
            Status.Text = QuarilioLanguage.Text("Verifica el consumo y selecciona el medio de pago.");
            UpdateChange();
        }
        catch (Exception exception)
        {
            // A failure from a superseded selection is ignored, and no reload is started for it.
            if (revision != boardRevision) return;
            ShowFailure(UiMessages.Friendly(exception));
            await ShowWaitressAsync(person);
        }
    }

    /// <summary>
    /// Closes an empty tab without a sale. It requires no block, an empty selection, a live session
    /// and an open shift, and asks for a yes or no confirmation. It passes the snapshot's Version
    /// and the shift to ReleaseEmptyAsync.
    /// </summary>
    private async void ReleaseTable_Click(object sender, RoutedEventArgs e)
    {
        if (busy || paymentOutcomeUncertain || selected is not { IsEmpty: true } table || !HasCashierSession()) return;
        if (!long.TryParse(ShiftId.Text, out var shift) || shift <= 0)
        {
            NotificationWindow.Present(Window.GetWindow(this),
                QuarilioLanguage.Text("Abre tu turno de Caja para liberar la mesa."),
                NoticeKind.Warning);
            return;
        }
        busy = true;
        var released = false;
        try
        {
            var caption = TableCaption.Format(table.TableLabel);
            if (MascotDialog.Show(QuarilioLanguage.Format(
                    "¿Liberar {0}? La mesa volverá a estar disponible sin registrar un cobro.",
                    caption),
                    "Liberar mesa",
                    MessageBoxButton.YesNo, MessageBoxImage.Question)
                != MessageBoxResult.Yes)
                return;
            await tabs.ReleaseEmptyAsync(table.Id, table.Version, shift);
            released = true;
        }
        catch (Exception exception)
        {
            ShowFailure(UiMessages.Friendly(exception));
        }
        finally { busy = false; }
        // The board reload runs after busy is cleared, because ShowWaitressAsync returns at once
        // while busy is set.
        if (released)
        {
            await ShowWaitressAsync(table.WaitressLabel);
            // The status is set after the reload because ShowWaitressAsync overwrites Status with
            // its own prompt.
            Status.Text = QuarilioLanguage.Format("{0} liberada.", TableCaption.Format(table.TableLabel));
        }
    }

    /// <summary>
    /// Drops the selected table, its lines and pendingOperation, so the next selection gets a new
    /// operation key. It also zeroes the amounts and hides the detail pane.
    /// </summary>
    private void ResetSelection(string message)
    {
        selected = null;
        selectedLines = Array.Empty<RegisterTabLine>();
        pendingOperation = null;
        Selection.Text = message;
        Total.Text = QuarilioLanguage.Text("TOTAL: $0.00");
        Received.Text = CardPortion.Text = "0";
        TableDetail.Visibility = Visibility.Collapsed;
        LayoutTableDetail();
        DetailLines.ItemsSource = null;
        UpdateChange();
    }

    private void BoardBody_SizeChanged(object sender, SizeChangedEventArgs e) => LayoutTableDetail();

    /// <summary>
    /// Places the detail pane beside the cards when the board is at least 425 units wide, and below
    /// them otherwise. The unused column or row gets zero size, and both are zero while the pane is
    /// hidden. For example, a width of 600 with the pane visible gives a 1.35-star column and a
    /// zero row.
    /// </summary>
    private void LayoutTableDetail()
    {
        var visible = TableDetail.Visibility == Visibility.Visible;
        var wide = BoardBody.ActualWidth >= 425;
        Grid.SetColumn(TableDetail, wide ? 1 : 0);
        Grid.SetRow(TableDetail, wide ? 0 : 1);
        TableDetail.Margin = wide
            ? new Thickness(8, 0, 0, 0)
            : new Thickness(0, 8, 0, 0);
        DetailColumn.Width = visible && wide
            ? new GridLength(1.35, GridUnitType.Star)
            : new GridLength(0);
        DetailRow.Height = visible && !wide
            ? new GridLength(1.65, GridUnitType.Star)
            : new GridLength(0);
    }

    /// <summary>
    /// True only for a non-null, still open tab whose label, staff and lines match the snapshot.
    /// Lines are compared in order with SequenceEqual, using RegisterTabLine's own equality.
    /// </summary>
    private bool SameConsumption(RegisterTab? tab, CashierTable previous) =>
        tab is not null && tab.Status == "ABIERTA" &&
        tab.TableLabel == previous.TableLabel &&
        tab.WaitressLabel == previous.WaitressLabel &&
        tab.Lines.SequenceEqual(selectedLines);

    /// <summary>
    /// Switches to the shift tab and tells the cashier to open a shift, both in the status line and
    /// in a notification.
    /// </summary>
    private void DirectToOpenShift()
    {
        CashierTabs.SelectedItem = ShiftTab;
        Status.Text = QuarilioLanguage.Text("Abre tu turno de Caja para cobrar esta mesa.");
        NotificationWindow.Present(Window.GetWindow(this), Status.Text, NoticeKind.Information);
    }

    /// <summary>
    /// Charges the selected table. It checks the session, any pending shift close, the selection,
    /// the block state and the shift, then derives the applied amount and any discount. Against the
    /// database it re-checks permissions, the open shift and the tab's consumption, gets discount
    /// approval when needed, writes the journal entry and submits. A confirmed rejection clears the
    /// entry. Any other submit failure leaves the view blocked for reconciliation.
    /// </summary>
    private async Task PayAsync(string method, PaymentSplit? split = null)
    {
        if (busy || !HasCashierSession()) return;
        if (!CanStartCashierOperation()) return;
        if (selected is null || selected.IsEmpty)
        {
            NotificationWindow.Present(Window.GetWindow(this),
                QuarilioLanguage.Text("Selecciona una mesa con consumo para cobrar."),
                NoticeKind.Information);
            return;
        }
        if (paymentOutcomeUncertain)
        {
            NotificationWindow.Present(Window.GetWindow(this),
                QuarilioLanguage.Text("Revisa el cobro pendiente antes de iniciar otro pago."),
                NoticeKind.Warning);
            return;
        }
        if (!long.TryParse(ShiftId.Text, out var shift) || shift <= 0)
        {
            DirectToOpenShift();
            return;
        }
        // authenticatedCashier is not null here because HasCashierSession returned true above.
        var cashier = authenticatedCashier!.UserId;

        var original = selected;
        decimal? cashPart = null;
        decimal? cardPart = null;
        var zellePart = 0m;
        string? zelleReference = null;
        decimal received;
        decimal applied;
        // With a split, applied counts cash kept toward the bill, while received counts cash
        // handed over. For example, Cash 30, ReceivedCash 50, Card 20 and ZELLE 0 give applied 50
        // and received 70. Cash and card parts are passed only for MIXTO.
        if (split is not null)
        {
            zellePart = split.Zelle;
            zelleReference = split.Reference;
            applied = split.Cash + split.Card + split.Zelle;
            received = split.ReceivedCash + split.Card + split.Zelle;
            if (method == "MIXTO")
            {
                cashPart = split.Cash;
                cardPart = split.Card;
            }
        }
        else
        {
            // ZELLE and MIXTO amounts come only from the split dialog, so these methods stop here
            // without one.
            if (method is "ZELLE" or "MIXTO") return;
            // Received must parse in the current culture, be non-negative and have at most two
            // decimals. For example, 12.345 is rejected.
            if (!decimal.TryParse(Received.Text, NumberStyles.Number, CultureInfo.CurrentCulture, out received) ||
                received < 0 || decimal.Round(received, 2) != received)
            {
                Status.Text = QuarilioLanguage.Text("Ingresa un importe válido.");
                return;
            }
            // For cash, money above the total becomes change: 100 received on an 80 total applies
            // 80. For card, applied equals received, so a card amount above the total is rejected
            // by the next check.
            applied = method == "EFECTIVO" ? Math.Min(received, original.Total) : received;
        }
        // A zero amount is accepted only when the total itself is zero.
        if (applied > original.Total || (applied == 0 && original.Total > 0))
        {
            Status.Text = QuarilioLanguage.Text("Ingresa un importe mayor que cero y que no exceda el total de la cuenta.");
            return;
        }

        // Any shortfall is treated as a discount. For example, a total of 80 paid with 70 by card
        // gives a discount of 10, which needs authorization below.
        var discount = original.Total - applied;
        busy = true;
        try
        {
            await SecurityAccess.RequireCurrentPermissionAsync(
                InventoryConnection.RequiredConnectionString, "module.caja");
            await SecurityAccess.RequireCurrentPermissionAsync(
                InventoryConnection.RequiredConnectionString, "cash.operate");
            // The shift is confirmed against the database. A mismatch clears ShiftId and sends the
            // cashier to open a shift instead of charging on a stale one.
            var currentShift = await cashierSessions.GetOpenShiftAsync(cashier);
            if (currentShift != shift)
            {
                ShiftId.Clear();
                DirectToOpenShift();
                return;
            }
            var current = await tabs.GetAsync(original.Id);
            // Lines, label, staff and status must still match. If only the Version moved, the
            // alias is re-read as well, and any difference resets the selection rather than
            // charging a changed account.
            if (!SameConsumption(current, original) ||
                (current!.Version != original.Version &&
                 await reader.CustomerAliasAsync(original.Id) != original.CustomerAlias))
            {
                ResetSelection(QuarilioLanguage.Text("La cuenta cambió. Toca la mesa para revisar el consumo actualizado."));
                return;
            }
            // The charge is submitted with the Version just verified, not the one read at
            // selection.
            original = original with { Version = current.Version };
            var cashierName = CashierName.Text;
            // Reuses the key of an earlier attempt whose failure happened before submission, so
            // repeated clicks for the same selection share one operation key.
            var operationKey = pendingOperation ??= Guid.NewGuid();
            DiscountApproval? discountApproval = null;
            if (discount > 0)
            {
                // The authorization request carries the operation key, tab, version, shift,
                // discount, method, received amount and session token.
                var authorization = new DiscountAuthorization(
                    operationKey, original.Id, original.Version, shift, discount, method, received,
                    ApplicationSession.Token);
                discountApproval = DiscountAuthorizationDialog.Show(
                    Window.GetWindow(this), original, applied, discount, method,
                    password => new InventoryAccess(InventoryConnection.RequiredConnectionString)
                        .ApproveDiscountAsync(cashier, cashierName, password, authorization,
                            CancellationToken.None));
                // Cancelling or failing approval leaves the table open and writes no journal
                // entry.
                if (discountApproval is null)
                {
                    Status.Text = QuarilioLanguage.Text("Descuento sin autorizar. La mesa sigue abierta.");
                    return;
                }
            }
            // The journal entry is written before the submit call, so a crash or lost response
            // still leaves a record to reconcile.
            paymentJournal.RecordBeforeSubmit(operationKey, original.Id, cashier, shift);
            try
            {
                // No timeout is applied to the submit call. A sale id is returned only on success
                // and becomes lastSale.
                lastSale = await tabs.PayAsync(operationKey, original.Id,
                    original.Version, shift, cashier, cashierName, method, received,
                    CancellationToken.None, cashPart, cardPart,
                    zellePart, zelleReference, discount, discountApproval?.Token);
            }
            catch (SqlException exception)
                when (RegisterPaymentFailure.IsConfirmedRejection(exception))
            {
                // Explicit database rejections are not outcome-uncertain payment
                // attempts. This allows the cashier to fix validation and retry
                // or cancel calmly instead of entering recovery mode.
                paymentJournal.MarkResolved(operationKey);
                // After a confirmed rejection, the next attempt gets a new operation key.
                pendingOperation = null;
                // One specific rejection number gets a message that the table already shows as
                // charged by another operation. Other rejections get the generic rejected text
                // plus the friendly detail.
                ShowFailure(exception.Number == 51302
                    ? QuarilioLanguage.Text("La mesa ya figura cobrada con otra operación. Actualiza Caja y revisa el comprobante.")
                    : QuarilioLanguage.Text("El cobro fue rechazado y la operación no se completó. ") +
                      UiMessages.Friendly(exception));
                return;
            }
            catch (Exception exception)
            {
                // Any failure other than a confirmed rejection may have committed, so the tab and
                // key are kept for ReconcilePaymentAsync.
                paymentOutcomeUncertain = true;
                uncertainTabId = original.Id;
                uncertainOperationKey = operationKey;
                ShowFailure(QuarilioLanguage.Text("Resultado del cobro incierto. Usa CONCILIAR COBRO antes de cualquier otra operación. ") + UiMessages.Friendly(exception));
                return;
            }
            // A confirmed sale resolves the journal entry and clears every uncertainty field.
            paymentJournal.MarkResolved(operationKey);
            pendingOperation = null;
            paymentOutcomeUncertain = false;
            uncertainTabId = null;
            uncertainOperationKey = null;
            // Change shown: for cash, received minus (total minus discount), so 100 received on an
            // 80 total gives 20. For mixed, received minus applied, so 70 minus 50 gives 20. Card
            // and ZELLE show 0.
            Status.Text = QuarilioLanguage.Format("Venta #{0} cobrada. Cambio: ${1:N2}.", lastSale,
                method == "EFECTIVO" ? received - (original.Total - discount)
                : method == "MIXTO" ? received - applied : 0);
        }
        catch (Exception exception)
        {
            // Failures outside the submit call land here. If the journal holds this attempt's key,
            // the charge may have been submitted, so the view blocks. A journal that cannot be
            // read blocks as well.
            try
            {
                if (paymentJournal.ReadAll().Any(x => x.OperationKey == pendingOperation))
                {
                    paymentOutcomeUncertain = true;
                    uncertainTabId = original.Id;
                    uncertainOperationKey = pendingOperation;
                }
            }
            catch { paymentOutcomeUncertain = true; }
            ShowFailure(QuarilioLanguage.Text("No se confirmó el cobro. Si existe registro pendiente, concilia antes de reintentar: ") + UiMessages.Friendly(exception));
            return;
        }
        finally { busy = false; }
        // Runs after busy is cleared. The paid card is removed locally, a background refresh
        // confirms the board, and the receipt opens only if no navigation has changed the revision
        // meanwhile.
        UpdateBoardAfterPayment(original);
        var expectedRevision = boardRevision;
        _ = RefreshBoardAsync();
        await ShowPaidReceiptAsync(expectedRevision);
    }

    /// <summary>
    /// Removes the paid table's card at once. If that leaves the person with no cards, the person
    /// is also removed from the cached staff cards. The revision bump discards loads started before
    /// the payment.
    /// </summary>
    private void UpdateBoardAfterPayment(CashierTable paidTable)
    {
        boardRevision++;
        var key = paidTable.Id.ToString(CultureInfo.InvariantCulture);
        visibleCards.RemoveAll(card => card.Key == key);
        if (visibleCards.Count == 0)
            staffCards = staffCards.Where(card => card.Key != paidTable.WaitressLabel).ToArray();
        ResetSelection(QuarilioLanguage.Format(
            "Selecciona una mesa de {0}", paidTable.WaitressLabel));
        ApplyFilter();
    }

    private async void MixedPay_Click(object sender, RoutedEventArgs e) => await PayWithSplitAsync(false);

    private async void ZellePay_Click(object sender, RoutedEventArgs e) => await PayWithSplitAsync(true);

    /// <summary>
    /// Applies the same gate checks as PayAsync, then opens the split dialog for the selected
    /// total. splitDialogOpen pauses board refresh while the dialog is modal, and only a confirmed
    /// dialog with a payment goes on to PayAsync as ZELLE or MIXTO.
    /// </summary>
    private async Task PayWithSplitAsync(bool zelleOnly)
    {
        if (busy || splitDialogOpen || !HasCashierSession()) return; if (!CanStartCashierOperation()) return;
        if (selected is null || selected.IsEmpty)
        {
            NotificationWindow.Present(Window.GetWindow(this),
                QuarilioLanguage.Text("Selecciona una mesa con consumo para cobrar."),
                NoticeKind.Information);
            return;
        }
        if (paymentOutcomeUncertain)
        {
            NotificationWindow.Present(Window.GetWindow(this),
                QuarilioLanguage.Text("Revisa el cobro pendiente antes de iniciar otro pago."),
                NoticeKind.Warning);
            return;
        }
        if (!long.TryParse(ShiftId.Text, out var shift) || shift <= 0)
        {
            DirectToOpenShift();
            return;
        }
        var dialog = new PaymentSplitWindow(selected.Total, zelleOnly)
        { Owner = Window.GetWindow(this) };
        splitDialogOpen = true;
        try
        {
            if (dialog.ShowDialog() != true) return;
        }
        finally { splitDialogOpen = false; }
        if (dialog.Payment is not null) await PayAsync(zelleOnly ? "ZELLE" : "MIXTO", dialog.Payment);
    }

    private async void Cash_Click(object sender, RoutedEventArgs e) => await PayAsync("EFECTIVO");
    private async void CardPay_Click(object sender, RoutedEventArgs e) => await PayAsync("TARJETA");

    /// <summary>
    /// While a charge is unresolved, Refresh runs reconciliation instead of reloading the board.
    /// </summary>
    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        if (busy) return;
        if (paymentOutcomeUncertain)
        {
            await ReconcilePaymentAsync();
            return;
        }
        if (waitress is null) await DashboardAsync();
        else await ShowWaitressAsync(waitress);
    }

    private async void Reconcile_Click(object sender, RoutedEventArgs e) => await ReconcilePaymentAsync();

    /// <summary>
    /// Asks the reconciliation service about the head unresolved operation. If it was cancelled,
    /// the charge never happened, so the entry is resolved and the next queued one becomes current.
    /// If it matches this tab and has a sale id, the entry is resolved and lastSale is set, and the
    /// block lifts only when the queue is empty. A tab paid by another operation, or a state not
    /// yet known, keeps the block.
    /// </summary>
    private async Task ReconcilePaymentAsync()
    {
        if (busy) return;
        if (!paymentOutcomeUncertain)
        {
            Status.Text = QuarilioLanguage.Text("No hay pagos pendientes de comprobar. Para cobrar la mesa, utiliza Efectivo, Tarjeta o Mixto.");
            NotificationWindow.Present(Window.GetWindow(this), Status.Text, NoticeKind.Information);
            return;
        }
        // Without a key, tab and bound cashier there is nothing to look up, so the block stays for
        // an administrator.
        if (uncertainOperationKey is not { } key || uncertainTabId is not { } id ||
            authenticatedCashier is null)
        {
            Status.Text = QuarilioLanguage.Text("Faltan datos de conciliación; requiere intervención del administrador.");
            return;
        }
        busy = true;
        try
        {
            var reconciliation = new RegisterPaymentReconciliationService(
                InventoryConnection.RequiredConnectionString);
            var result = await reconciliation.CheckAsync(key, id, authenticatedCashier.UserId);
            if (result.Cancelled)
            {
                paymentJournal.MarkResolved(key);
                pendingOperation = null;
                // Dequeues only when the head is the operation just checked, so a key that came
                // from PayAsync leaves the startup queue intact.
                if (recoveryQueue.Count > 0 && recoveryQueue.Peek().OperationKey == key)
                    recoveryQueue.Dequeue();
                var next = recoveryQueue.Count > 0 ? recoveryQueue.Peek() : null;
                // The view stays blocked while any queued operation remains, and the next one
                // becomes current.
                paymentOutcomeUncertain = next is not null;
                uncertainTabId = next?.TabId;
                uncertainOperationKey = next?.OperationKey;
                Status.Text = next is null
                    ? "El cobro no se registró. Si ya se pagó por fuera de QUARILIO, verifica ese pago antes de continuar."
                    : QuarilioLanguage.Format("Cobro cancelado. Quedan {0} operaciones pendientes.", recoveryQueue.Count);
            }
            else if (result.OperationMatchesTab && result.SaleId is { } sale)
            {
                lastSale = sale;
                paymentJournal.MarkResolved(key);
                pendingOperation = null;
                if (recoveryQueue.Count > 0 && recoveryQueue.Peek().OperationKey == key)
                    recoveryQueue.Dequeue();
                if (recoveryQueue.Count > 0)
                {
                    // Conciliation is supervised and human: never auto-close the
                    // next confirmed payment as if it were the same cashier burst.
                    var next = recoveryQueue.Peek();
                    uncertainTabId = next.TabId;
                    uncertainOperationKey = next.OperationKey;
                    Status.Text = QuarilioLanguage.Format(
                        "Venta #{0} confirmada. Quedan {1} operaciones pendientes; concilia la siguiente.",
                        sale, recoveryQueue.Count);
                    return;
                }
                paymentOutcomeUncertain = false;
                uncertainTabId = null;
                uncertainOperationKey = null;
                Status.Text = QuarilioLanguage.Format(
                    "Cobro confirmado. Venta #{0}. No se ejecutó otro cargo.", sale);
                var conciliatedWaitress = waitress;
                // busy is cleared before reloading because ShowWaitressAsync returns at once while
                // it is set. The finally block sets it false again harmlessly.
                busy = false;
                if (conciliatedWaitress is not null)
                    await ShowWaitressAsync(conciliatedWaitress);
                // Rewritten after the reload, which replaces Status with its own prompt.
                Status.Text = QuarilioLanguage.Format("Cobro confirmado: venta #{0}.", sale);
                return;
            }
            else if (result.TabStatus == "COBRADA")
                Status.Text = QuarilioLanguage.Text("Mesa cobrada por una operación diferente. Bloqueada: revisión del administrador.");
            else ShowFailure(QuarilioLanguage.Text("Todavía no se ha confirmado el pago anterior. Este botón solo comprueba su resultado, no cobra la mesa seleccionada. Conserva el pendiente para revisión antes de repetir ese pago."));
        }
        catch (Exception exception)
        {
            ShowFailure(QuarilioLanguage.Text("No fue posible conciliar. Se mantiene el bloqueo: ") + UiMessages.Friendly(exception));
        }
        finally { busy = false; }
    }

    private async void Back_Click(object sender, RoutedEventArgs e)
    {
        // Back is refused while an operation runs, so an in-flight charge does not lose its view.
        if (busy) { ShowFailure(QuarilioLanguage.Text("Espera a que termine la operación en curso.")); return; }
        await DashboardAsync();
    }

    private void Received_Changed(object sender, TextChangedEventArgs e) => UpdateChange();

    /// <summary>
    /// Estimates change for cash or mixed payments. A positive card portion below the total reduces
    /// the cash part to the remainder. Otherwise the cash part is the whole total. For example, a
    /// total of 80, card 30 and received 60 give a cash part of 50 and change of 10. With 40
    /// received, the warning reports 10 missing.
    /// </summary>
    private void UpdateChange()
    {
        // These controls may still be null while the XAML is loading, when TextChanged can already
        // fire.
        if (Change is null || PaymentWarning is null) return;
        if (selected is null)
        {
            Change.Text = QuarilioLanguage.Text("Cambio: $0.00");
            PaymentWarning.Text = "";
            return;
        }
        if (!decimal.TryParse(Received.Text, NumberStyles.Number,
                CultureInfo.CurrentCulture, out var received) || received < 0)
        {
            Change.Text = QuarilioLanguage.Text("Cambio: —");
            PaymentWarning.Text = QuarilioLanguage.Text("Monto inválido");
            return;
        }
        // Card portion text that does not parse counts as zero, so the whole total is treated as
        // cash.
        if (!decimal.TryParse(CardPortion.Text, NumberStyles.Number,
                CultureInfo.CurrentCulture, out var card))
            card = 0; var cashPart = card > 0 && card < selected.Total ? selected.Total - card : selected.Total;
        Change.Text = QuarilioLanguage.Format("Cambio estimado (efectivo/mixto): ${0:N2}", Math.Max(0, received - cashPart));
        PaymentWarning.Text = received < cashPart
            ? QuarilioLanguage.Format("Faltan ${0:N2} para completar el total.", cashPart - received)
            : "";
    }

    private void Filter_Changed(object sender, TextChangedEventArgs e) => ApplyFilter();

    /// <summary>
    /// Shows the cards whose label contains the filter text, ignoring case. The empty state follows
    /// the unfiltered list, so a filter that matches nothing shows neither cards nor the empty
    /// message.
    /// </summary>
    private void ApplyFilter()
    {
        // Guards against calls made during XAML loading, before these controls exist.
        if (Cards is null || Filter is null) return;
        var term = Filter.Text.Trim();
        Cards.ItemsSource = visibleCards
            .Where(x => term.Length == 0 || x.Label.Contains(term, StringComparison.CurrentCultureIgnoreCase)).ToArray();
        EmptyState.Visibility = visibleCards.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Clear_Click(object sender, RoutedEventArgs e)
    {
        if (busy) return;
        // Clearing is refused while a charge is unresolved, because it would drop the selection
        // the cashier may need to reconcile.
        if (paymentOutcomeUncertain) { Status.Text = QuarilioLanguage.Text("No borres una operación cuyo resultado aún no está confirmado."); return; }
        // The revision bump discards any pending table load so it cannot repopulate the cleared
        // selection.
        boardRevision++;
        ResetSelection(waitress is null ? QuarilioLanguage.Text("Selecciona el responsable y su mesa") : QuarilioLanguage.Format("Selecciona una mesa de {0}", waitress));
    }

    private async void Receipt_Click(object sender, RoutedEventArgs e) => await ShowPaidReceiptAsync();

    private async void PrintReceipt_Click(object sender, RoutedEventArgs e) => await ShowPaidReceiptAsync();

    /// <summary>
    /// Opens the receipt for lastSale with a ten-second fetch timeout. After the fetch it re-checks
    /// that the view is loaded, visible, idle and unblocked, with the same sale and session token
    /// and, when called after a payment, the same board revision. If any of these changed, nothing
    /// is shown.
    /// </summary>
    private async Task ShowPaidReceiptAsync(int? expectedBoardRevision = null)
    {
        if (busy || paymentOutcomeUncertain || lastSale is not { } sale ||
            loadingReceiptSale == sale || !HasCashierSession()) return;
        var session = ApplicationSession.Token;
        // Marks the sale as loading so a second click for it returns early.
        loadingReceiptSale = sale;
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            var receipt = await reader.ReceiptDetailsAsync(sale, timeout.Token);
            if (!IsCurrentReceiptContext()) return;
            var owner = Window.GetWindow(this); if (owner is null) return;
            new SaleReceiptWindow(receipt) { Owner = owner }.ShowDialog();
        }
        catch (Exception exception)
        {
            if (IsCurrentReceiptContext())
                ShowFailure(QuarilioLanguage.Text("El pago está confirmado. No se pudo abrir el recibo; puedes reimprimir sin volver a cobrar. ") +
                    UiMessages.Friendly(exception));
        }
        finally { if (loadingReceiptSale == sale) loadingReceiptSale = null; }

        bool IsCurrentReceiptContext() => IsLoaded && IsVisible && !busy &&
            !paymentOutcomeUncertain && lastSale == sale &&
            ApplicationSession.Token == session &&
            (expectedBoardRevision is not { } expected || boardRevision == expected);
    }

    private void ShowFailure(string message)
    {
        Status.Text = message;
        NotificationWindow.Present(Window.GetWindow(this), message, NoticeKind.Error);
    }

    /// <summary>
    /// Reads the id and name from the bound identity, not from the text boxes. The result is valid
    /// only for a positive id and a name of 1 to 100 characters.
    /// </summary>
    private bool TryCashier(out int cashier, out string name)
    {
        name = authenticatedCashier?.UserName ?? "";
        cashier = authenticatedCashier?.UserId ?? 0;
        return cashier > 0 && name.Length > 0 && name.Length <= 100;
    }

    /// <summary>
    /// The counted cash must parse in the current culture, be non-negative and have at most two
    /// decimals.
    /// </summary>
    private bool TryCounted(out decimal amount) =>
        decimal.TryParse(CountedCash.Text, NumberStyles.Number, CultureInfo.CurrentCulture, out amount) &&
        amount >= 0 && decimal.Round(amount, 2) == amount;

    /// <summary>
    /// Keys the shift-closing journal by server and database taken from the connection string,
    /// trimmed and upper-cased. For example, "db1 " and "DB1" give the same key.
    /// </summary>
    private static RegisterPendingShiftClose ShiftClosingJournal()
    {
        var builder = new SqlConnectionStringBuilder(
            InventoryConnection.RequiredConnectionString);
        return new RegisterPendingShiftClose(
            "SQL|" + builder.DataSource.Trim().ToUpperInvariant() + "|" +
            builder.InitialCatalog.Trim().ToUpperInvariant());
    }

    /// <summary>
    /// Opens a shift with the counted opening fund after a confirmation. If the database already
    /// has an open shift for this cashier, that shift is reused instead of opening another.
    /// </summary>
    private async void OpenShift_Click(object sender, RoutedEventArgs e)
    {
        if (busy || paymentOutcomeUncertain || !HasCashierSession()) return;
        if (!TryCashier(out var cashier, out var name) || !TryCounted(out var opening))
        {
            Status.Text = QuarilioLanguage.Text("Indica cajero y fondo inicial válido.");
            return;
        }
        if (!CanStartCashierOperation()) return;
        if (MascotDialog.Show(
                QuarilioLanguage.Format("¿Abrir turno de {0} con fondo {1:C}?", name, opening),
                QuarilioLanguage.Text("Abrir caja"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        busy = true;
        try
        {
            await SecurityAccess.RequireCurrentPermissionAsync(
                InventoryConnection.RequiredConnectionString, "cash.operate");
            var existingShift = await cashierSessions.GetOpenShiftAsync(cashier);
            // Safe network retry: if the DB committed but the final response was lost,
            // the same authenticated cashier must recover the same active shift.
            var shift = existingShift
                ?? await new RegisterShiftService(
                    InventoryConnection.RequiredConnectionString).OpenAsync(Guid.NewGuid(), cashier, name, opening);
            ShiftId.Text = shift.ToString(System.Globalization.CultureInfo.InvariantCulture); Status.Text = QuarilioLanguage.Format("Turno #{0} abierto correctamente.", shift);
            SessionDescription.Text = QuarilioLanguage.Format("Sesión: {0} · Turno abierto", name);
            // If a table is already selected, returns to the first tab so the cashier can go on to
            // charge it.
            if (selected is not null) CashierTabs.SelectedIndex = 0;
            if (Window.GetWindow(this) is ShellWindow shell)
                await shell.OpenServiceWorkstationAsync(true);
        }
        catch (Exception ex) { ShowFailure(QuarilioLanguage.Text("No se pudo abrir el turno: ") + UiMessages.Friendly(ex)); }
        finally { busy = false; }
    }

    /// <summary>
    /// Closes a shift in two steps through the closing journal. A new close is recorded first, then
    /// ConfirmAsync runs the close and fetches the closing receipt. If a recorded close already
    /// exists, it is retried with its stored shift, count and note, and the form is ignored.
    /// </summary>
    private async void CloseShift_Click(object sender, RoutedEventArgs e)
    {
        if (busy || paymentOutcomeUncertain || !HasCashierSession()) return; if (!TryCashier(out var cashier, out var name)) return;
        busy = true;
        try
        {
            var connection = InventoryConnection.RequiredConnectionString;
            var journal = ShiftClosingJournal();
            var pending = journal.Read(cashier);
            await SecurityAccess.RequireCurrentPermissionAsync(connection, "cash.operate");

            RegisterClosingReceipt receipt;
            if (pending is null)
            {
                if (!long.TryParse(ShiftId.Text, out var shift) || shift <= 0 || !TryCounted(out var counted) ||
                    !RegisterShiftService.IsValidCash(counted))
                {
                    Status.Text = QuarilioLanguage.Text("Indica turno, cajero y efectivo contado válidos.");
                    return;
                }
                if (MascotDialog.Show(
                        QuarilioLanguage.Format("¿Cerrar turno #{0} con efectivo contado {1:C}?\nEsta acción no se puede deshacer.", shift, counted),
                        QuarilioLanguage.Text("Cerrar caja"), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                    return;
                pending = journal.Record(cashier, shift, counted, ClosingNote.Text.Trim());
            }
            // The label switches to recovery before the confirm call, so a failure leaves the
            // button offering recovery.
            CloseShiftButton.Content = QuarilioLanguage.Text("Recuperar cierre");
            var shifts = new RegisterShiftService(connection);
            receipt = await journal.ConfirmAsync(cashier, pending,
                item => shifts.CloseAsync(item.OperationKey, item.ShiftId, cashier, name,
                    item.CountedCash, item.Note),
                shift => new RegisterRefundService(connection).ClosingReceiptAsync(shift, cashier, name));
            CloseShiftButton.Content = QuarilioLanguage.Text("Cerrar turno");

            // Clear only the exact shift that was finalized. This ensures that
            // a stale recovery cannot erase a later newly opened shift.
            if (ShiftId.Text == pending.ShiftId.ToString(System.Globalization.CultureInfo.InvariantCulture))
                ShiftId.Clear();

            // The header shows a shift pending opening only when no shift id remains in the box.
            if (string.IsNullOrEmpty(ShiftId.Text))
                SessionDescription.Text = QuarilioLanguage.Format("Sesión: {0} · Turno pendiente de apertura", name);
            // The summary treats a missing expected cash or difference as zero.
            ResetSelection(QuarilioLanguage.Text("Selecciona el responsable y su mesa")); Status.Text = QuarilioLanguage.Format("Turno #{0} cerrado. Esperado {1:C}; diferencia {2:C}.", pending.ShiftId, receipt.Summary.ExpectedCash.GetValueOrDefault(), receipt.Summary.DifferenceCash.GetValueOrDefault());
            new SaleReceiptWindow(receipt.Summary, receipt.CashierName) { Owner = Window.GetWindow(this) }.ShowDialog();
        }
        catch (Exception ex) { ShowFailure(QuarilioLanguage.Text("Cierre no confirmado: ") + UiMessages.Friendly(ex)); }
        finally { busy = false; }
    }

    /// <summary>
    /// Lets the cashier pick a closed shift from a history dialog, which gets a loader taking a
    /// before argument, and then shows that shift's closing receipt.
    /// </summary>
    private async void ReprintClosing_Click(object sender, RoutedEventArgs e)
    {
        if (busy || !HasCashierSession() || !TryCashier(out var cashier, out var name))
            return;
        busy = true;
        try
        {
            var service = new RegisterShiftService(InventoryConnection.RequiredConnectionString);
            if (await ClosingHistoryDialog.SelectAsync(Window.GetWindow(this),
                    before => service.ClosedShiftsAsync(before)) is { } shift)
                await ShowClosingReceiptAsync(shift, cashier, name);
        }
        catch (Exception exception) { ShowFailure(UiMessages.Friendly(exception)); }
        finally { busy = false; }
    }

    /// <summary>
    /// Refuses charges, refunds and shift openings while this cashier has an unconfirmed close in
    /// the closing journal, and sends the cashier to the shift tab. A journal that cannot be read
    /// also refuses. Without a bound cashier it allows the call, since callers check the session
    /// first.
    /// </summary>
    private bool CanStartCashierOperation()
    {
        try
        {
            var cashier = authenticatedCashier;
            if (cashier is null || ShiftClosingJournal().Read(cashier.UserId) is null)
                return true;
            CashierTabs.SelectedItem = ShiftTab;
            CloseShiftButton.Content = QuarilioLanguage.Text("Recuperar cierre");
            ShowFailure(QuarilioLanguage.Text(
                "Recupera el cierre pendiente antes de continuar."));
        }
        catch (Exception exception) { ShowFailure(UiMessages.Friendly(exception)); }
        return false;
    }

    /// <summary>
    /// Fetches and shows one shift's closing receipt. A missing receipt is reported as shift not
    /// found.
    /// </summary>
    private async Task ShowClosingReceiptAsync(
        long shift, int cashier, string name)
    {
        try
        {
            var receipt = await new RegisterRefundService(
                InventoryConnection.RequiredConnectionString)
                .ClosingReceiptAsync(shift, cashier, name) ??
                throw new InvalidOperationException(QuarilioLanguage.Text("Turno no encontrado."));
            new SaleReceiptWindow(receipt.Summary, receipt.CashierName) { Owner = Window.GetWindow(this) }.ShowDialog();
        }
        catch (Exception exception)
        {
            ShowFailure(QuarilioLanguage.Text("El turno está cerrado. No se pudo abrir el recibo. ") + UiMessages.Friendly(exception));
        }
    }

    /// <summary>
    /// Works only for the cashier's own open shift. Expected cash is computed here as opening plus
    /// cash sales minus cash refunds, for example 100 + 450 − 20 = 530. The difference shows as
    /// pending until it is set.
    /// </summary>
    private async void ShiftSummary_Click(object sender, RoutedEventArgs e)
    {
        if (!HasCashierSession()) return;
        if (!long.TryParse(ShiftId.Text, out var shift) || shift <= 0) { Status.Text = QuarilioLanguage.Text("Indica un turno válido."); return; }
        try
        {
            await cashierSessions.RequireOpenShiftAsync(authenticatedCashier!.UserId, shift);
            var summary = await new RegisterRefundService(InventoryConnection.RequiredConnectionString).SummaryAsync(shift);
            if (summary is null) { Status.Text = QuarilioLanguage.Text("Turno no encontrado."); return; }
            MascotDialog.Show(QuarilioLanguage.Format("Turno {0}\nApertura: {1:C}\nEfectivo vendido: {2:C}\nTarjeta vendida: {3:C}\nZelle recibido: {4:C}\nDevoluciones efectivo: {5:C}\nDevoluciones tarjeta: {6:C}\nDevoluciones Zelle: {7:C}\nEfectivo esperado: {8:C}\nDiferencia al cierre: {9}", summary.ShiftId, summary.OpeningCash, summary.CashSales, summary.CardSales, summary.ZelleSales, summary.CashRefunds, summary.CardRefunds, summary.ZelleRefunds, summary.OpeningCash + summary.CashSales - summary.CashRefunds, summary.DifferenceCash?.ToString("C") ?? QuarilioLanguage.Text("Pendiente")), QuarilioLanguage.Text("Resumen de caja"), MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex) { ShowFailure(QuarilioLanguage.Text("No se pudo consultar arqueo: ") + UiMessages.Friendly(ex)); }
    }

    private async void Display_Click(object sender, RoutedEventArgs e)
    {
        if (Window.GetWindow(this) is ShellWindow shell)
            await shell.OpenServiceWorkstationAsync(false);
    }

    /// <summary>
    /// Builds a borderless, fixed-size dialog owned by this window, with the themed background and
    /// the given panel as content, positioned through DialogPlacement.
    /// </summary>
    private Window BottleDialog(string title, double width, double height, Panel panel)
    {
        var dialog = new Window
        {
            Title = title, Width = width, Height = height,
            WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.NoResize,
            Background = (Brush)FindResource("JatBackground"),
            Foreground = Brushes.White, Content = panel, ShowInTaskbar = false,
            Owner = Window.GetWindow(this)
        };
        DialogPlacement.Wire(dialog);
        return dialog;
    }

    /// <summary>
    /// Handles a bottle return or refund. With an open selected table, a verified bottle reduces
    /// its balance and the table stays open. Without one, the cashier picks or searches a paid
    /// invoice and refunds through an allowed method after supervisor authorization. The dialog's
    /// handlers share local variables: revision discards stale account loads, and submitting locks
    /// the dialog while a request runs.
    /// </summary>
    private async void Refund_Click(object sender, RoutedEventArgs e)
    {
        if (busy || paymentOutcomeUncertain || !HasCashierSession()) return;
        if (!CanStartCashierOperation()) return;
        if (!long.TryParse(ShiftId.Text, out var shift) || shift <= 0 ||
            !TryCashier(out var cashier, out var cashierName))
        {
            NotificationWindow.Present(Window.GetWindow(this),
                QuarilioLanguage.Text("Abre un turno antes de registrar una devolución."),
                NoticeKind.Warning);
            return;
        }
        // Captured before the dialog opens. A null tab id switches the dialog to invoice mode.
        var tabId = selected?.Id;
        var person = waitress;
        var completed = false;
        var resultMessage = "";

        busy = true;
        try
        {
            var cs = InventoryConnection.RequiredConnectionString;
            await SecurityAccess.RequireCurrentPermissionAsync(cs, "cash.operate");
            await cashierSessions.RequireOpenShiftAsync(cashier, shift);
            var bottles = new BottleTrackingService(cs);

            var dialog = new DevolucionWindow(Window.GetWindow(this));
            // The recent sales list is loaded only in invoice mode.
            var sales = tabId is null
                ? await bottles.SalesAsync() : Array.Empty<BottleSaleChoice>();
            var code = dialog.CodigoBox;
            var scan = dialog.ValidarButton;
            var confirm = dialog.FinalizarButton;
            var medium = dialog.MetodoBox;
            var salePicker = dialog.VentaBox;
            salePicker.ItemsSource = sales;
            salePicker.DisplayMemberPath = "Label";
            salePicker.Visibility = tabId is null ? Visibility.Visible : Visibility.Collapsed;
            dialog.BuscarFacturaPanel.Visibility = salePicker.Visibility;
            medium.DisplayMemberPath = "Label";
            RegisterTab? tab = null;
            SaleReceipt? receipt = null;
            RefundableBottle? bottle = null;
            // Local counter bumped by each account load. Bottle validations compare against it to
            // drop results for an account that has been replaced.
            var revision = 0;
            var submitting = false;
            var fullyPaid = false;
            var pendingBrush = (Brush)dialog.FindResource("JatMuted");
            var verifiedBrush = Brushes.Aquamarine;
            var rejectedBrush = new SolidColorBrush(Color.FromRgb(255, 118, 140));

            void SetValidation(string message, Brush brush)
            {
                dialog.ValidacionText.Foreground = brush;
                dialog.ValidacionText.Text = message;
            }

            string? Condition() => (dialog.CondicionBox.SelectedItem as ComboBoxItem)?.Tag as string;

            // Confirm needs a verified bottle, one of the three known condition tags and a reason.
            // An open tab must still be open, and an invoice must be fully paid with a refund
            // method selected.
            void UpdateConfirm()
            {
                confirm.IsEnabled = !submitting && bottle is not null && Condition() is "Sellada" or "Abierta" or "Dañada" &&
                    !string.IsNullOrWhiteSpace(dialog.MotivoBox.Text) && (receipt is null
                        ? tab?.Status == "ABIERTA" : fullyPaid && medium.SelectedItem is RefundMedium);
            }

            // Forgets the verified bottle and its refund methods, so any change of code or account
            // requires validating again.
            void ClearBottle()
            {
                bottle = null;
                medium.IsDropDownOpen = false;
                medium.Visibility = Visibility.Collapsed; medium.ItemsSource = null;
                dialog.MetodoDetalleText.Text = QuarilioLanguage.Text("Valida el código de la botella para ver los métodos disponibles.");
                dialog.MetodoDetalleText.Visibility = Visibility.Visible;
                dialog.ProductoText.Text = QuarilioLanguage.Text("Botella pendiente de verificar");
                dialog.PrecioText.Text = "";
                SetValidation("", pendingBrush); dialog.ImporteText.Text = "";
                UpdateConfirm();
            }

            // Reloads the account. In table mode it reads the tab and its sale id, in invoice mode
            // it takes the sale picked in the dialog, and then it fetches the receipt. The
            // revision bump also invalidates any bottle validation in flight.
            async Task LoadSelectedAccountAsync()
            {
                var expected = ++revision;
                tab = null; receipt = null; fullyPaid = false; ClearBottle();
                scan.IsEnabled = false;
                dialog.ReembolsoPanel.Visibility = Visibility.Collapsed;
                dialog.ParcialText.Visibility = Visibility.Collapsed;
                dialog.ConsumoText.Text = ""; dialog.EstadoText.Text = QuarilioLanguage.Text("SIN CUENTA");
                dialog.EstadoDetalleText.Text = QuarilioLanguage.Text("Cargando cuenta…");
                dialog.OperacionText.Text = "";

                try
                {
                    var freshTab = tabId is { } id
                        ? await tabs.GetAsync(id) : null;
                    var saleId = tabId is null
                        ? (salePicker.SelectedItem as BottleSaleChoice)?.Id
                        : freshTab?.SaleId;
                    var fresh = saleId is { } factura
                        ? await reader.ReceiptDetailsAsync(factura) : null;
                    // A newer load or a closed dialog makes this result stale, so it is dropped.
                    if (expected != revision || !dialog.IsVisible) return;

                    tab = freshTab; receipt = fresh;
                    dialog.CuentaText.Text = receipt is not null
                        ? QuarilioLanguage.Format("Factura #{0}", receipt.Id)
                        : tab is not null ? QuarilioLanguage.Format("Cuenta #{0}", tab.Id) : "—";
                    dialog.MesaText.Text = receipt?.Table ?? tab?.TableLabel ?? "—";
                    dialog.MeseroText.Text = receipt?.Staff ?? tab?.WaitressLabel ?? "—";
                    if (receipt is not null)
                    {
                        var allocated = receipt.CashAmount + receipt.CardAmount + receipt.ZelleAmount;
                        // Fully paid means a positive total, method amounts that add up exactly to
                        // it, and a paid amount at least equal to it. For example, a total of 40
                        // with cash 25 and card 15 counts as paid, while cash 25 alone needs
                        // review.
                        fullyPaid = receipt.Total > 0 && allocated == receipt.Total && receipt.Paid >= receipt.Total;
                        dialog.EstadoText.Text = fullyPaid ? QuarilioLanguage.Text("PAGADA") : QuarilioLanguage.Text("REVISIÓN DE PAGO");
                        dialog.EstadoDetalleText.Text = QuarilioLanguage.Format("Total de la factura: ${0:N2}", receipt.Total);
                        dialog.ConsumoText.Text = string.Join("\n", receipt.Products.Select(x => $"{x.Quantity} × {x.Name} · ${x.Total:N2}"));
                        dialog.ReembolsoPanel.Visibility = fullyPaid ? Visibility.Visible : Visibility.Collapsed;
                        dialog.ParcialText.Visibility = fullyPaid ? Visibility.Collapsed : Visibility.Visible;
                        dialog.ParcialText.Text = QuarilioLanguage.Text("Concilia el pago de esta factura antes de aplicar una devolución.");
                        dialog.OperacionText.Text = QuarilioLanguage.Text("El importe se toma de la factura original.");
                        confirm.Content = QuarilioLanguage.Text("Registrar reembolso");
                    }
                    else if (tab?.Status == "ABIERTA")
                    {
                        dialog.EstadoText.Text = QuarilioLanguage.Text("ABIERTA");
                        dialog.EstadoDetalleText.Text = QuarilioLanguage.Format("Saldo pendiente: ${0:N2}", tab.Lines.Sum(x => x.LineTotal));
                        dialog.ConsumoText.Text = string.Join("\n", tab.Lines.Select(x => $"{x.Quantity} × {x.Name} · ${x.LineTotal:N2}"));
                        dialog.OperacionText.Text = QuarilioLanguage.Text("La devolución descuenta el importe del saldo. La mesa sigue abierta.");
                        confirm.Content = QuarilioLanguage.Text("Aplicar devolución");
                    }
                    else dialog.EstadoDetalleText.Text = tabId is null
                        ? QuarilioLanguage.Text("Selecciona una factura reciente o busca por número.")
                        : QuarilioLanguage.Text("La cuenta ya no está disponible.");
                    // Scanning is enabled only for a fully paid invoice or a still open tab.
                    scan.IsEnabled = fullyPaid || tab?.Status == "ABIERTA";
                    if (scan.IsEnabled) code.Focus();
                }
                catch (Exception exception)
                {
                    if (expected == revision && dialog.IsVisible)
                        dialog.EstadoDetalleText.Text = UiMessages.Friendly(exception);
                }
            }

            // Matches the code against the invoice or the open tab. The result is dropped if the
            // account, the code text or the dialog's visibility changed during the call.
            async Task ValidateCodeAsync()
            {
                if (submitting || !scan.IsEnabled) return;
                var expected = revision;
                var input = code.Text;
                ClearBottle();
                if (input.Length == 0)
                {
                    SetValidation(QuarilioLanguage.Text(
                        "Escanea la botella o escribe su código antes de validar."),
                        rejectedBrush);
                    code.Focus();
                    return;
                }

                scan.IsEnabled = false;
                try
                {
                    var match = receipt is not null
                        ? await bottles.MatchAsync(receipt.Id, input)
                        : await bottles.MatchOpenAsync(tab!.Id, input);
                    if (expected != revision || input != code.Text || !dialog.IsVisible) return;
                    if (match is null)
                    {
                        SetValidation(QuarilioLanguage.Text(
                            "Botella no verificada. La botella no corresponde a esta cuenta, ya fue devuelta o el consumo requiere revisión."),
                            rejectedBrush);
                        return;
                    }

                    bottle = match;
                    dialog.ProductoText.Text = match.Name;
                    dialog.PrecioText.Text = QuarilioLanguage.Format("Precio registrado: ${0:N2}", match.Price);
                    SetValidation(QuarilioLanguage.Text("Botella verificada."), verifiedBrush);
                    // For an open tab, the new balance is the line sum minus the bottle price, for
                    // example 90 − 35 = 55. For an invoice, the refund is the full price.
                    dialog.ImporteText.Text = receipt is null
                        ? QuarilioLanguage.Format("Nuevo saldo pendiente: ${0:N2}", tab!.Lines.Sum(x => x.LineTotal) - match.Price)
                        : QuarilioLanguage.Format("Monto a reembolsar: ${0:N2}", match.Price);
                    if (receipt is not null)
                    {
                        // A single-method refund is offered when the bottle's recorded share in
                        // that method covers the price. Only when none does is a mixed split
                        // built: cash first, then transfer, then card. For example, price 30 with
                        // cash 10, transfer 15 and card 20 gives 10, 15 and 5.
                        var methods = new List<RefundMedium>();
                        if (match.Cash >= match.Price) methods.Add(new RefundMedium(QuarilioLanguage.Text("Efectivo"), match.Price, 0, 0));
                        if (match.Transfer >= match.Price) methods.Add(new RefundMedium(QuarilioLanguage.Text("Transferencia (Zelle)"), 0, 0, match.Price));
                        if (match.Card >= match.Price) methods.Add(new RefundMedium(QuarilioLanguage.Text("Tarjeta"), 0, match.Price, 0));
                        if (methods.Count == 0 && match.Cash + match.Card + match.Transfer >= match.Price)
                        {
                            var cash = Math.Min(match.Cash, match.Price);
                            var transfer = Math.Min(match.Transfer, match.Price - cash);
                            var card = match.Price - cash - transfer;
                            methods.Add(new RefundMedium(QuarilioLanguage.Format(
                                "Mixto · Efectivo ${0:N2} / Zelle ${1:N2} / Tarjeta ${2:N2}", cash, transfer, card),
                                cash, card, transfer));
                        }

                        medium.ItemsSource = methods;
                        if (methods.Count > 0)
                        {
                            medium.Visibility = Visibility.Visible;
                            dialog.MetodoDetalleText.Text = QuarilioLanguage.Text("Selecciona un método de reembolso.");
                            // A single method is selected automatically. With several, the cashier
                            // must choose.
                            if (methods.Count == 1) medium.SelectedIndex = 0;
                        }
                        else dialog.MetodoDetalleText.Text = QuarilioLanguage.Text("La factura ya no tiene saldo suficiente para este reembolso.");
                    }
                    UpdateConfirm();
                }
                catch (Exception exception)
                {
                    if (expected == revision && input == code.Text && dialog.IsVisible)
                        SetValidation(QuarilioLanguage.Text("No se pudo verificar la botella. ") +
                            UiMessages.Friendly(exception), rejectedBrush);
                }
                finally { if (expected == revision) scan.IsEnabled = true; }
            }

            // Looks up a paid invoice by number and selects the first match, which triggers the
            // account load through the picker's selection handler.
            async Task SearchInvoiceAsync()
            {
                if (!long.TryParse(dialog.NumeroFacturaBox.Text.Trim(), out var invoiceNumber) || invoiceNumber <= 0)
                {
                    NotificationWindow.Present(dialog,
                        QuarilioLanguage.Text("Escribe el número de la factura."), NoticeKind.Warning);
                    return;
                }
                dialog.BuscarFacturaButton.IsEnabled = false;
                try
                {
                    var found = await bottles.SalesAsync(invoiceNumber);
                    if (!dialog.IsVisible) return;
                    if (found.Count == 0)
                    {
                        NotificationWindow.Present(dialog,
                            QuarilioLanguage.Text("No se encontró una factura pagada con ese número."), NoticeKind.Warning);
                        return;
                    }
                    salePicker.ItemsSource = found;
                    salePicker.SelectedIndex = 0;
                }
                catch (Exception exception)
                {
                    if (dialog.IsVisible)
                        NotificationWindow.Present(dialog, UiMessages.Friendly(exception), NoticeKind.Warning);
                }
                finally { dialog.BuscarFacturaButton.IsEnabled = true; }
            }

            // Any edit of the code invalidates the verified bottle.
            code.TextChanged += (_, _) => ClearBottle();
            code.KeyDown += async (_, args) =>
            {
                if (args.Key != Key.Enter) return;
                args.Handled = true;
                await ValidateCodeAsync();
            };
            scan.Click += async (_, _) => await ValidateCodeAsync();
            medium.SelectionChanged += (_, _) =>
            {
                dialog.MetodoDetalleText.Visibility = medium.SelectedItem is RefundMedium ? Visibility.Collapsed : Visibility.Visible;
                UpdateConfirm();
            };
            dialog.CondicionBox.SelectionChanged += (_, _) => UpdateConfirm();
            dialog.MotivoBox.TextChanged += (_, _) => UpdateConfirm();
            salePicker.SelectionChanged += async (_, _) => await LoadSelectedAccountAsync();
            dialog.BuscarFacturaButton.Click += async (_, _) => await SearchInvoiceAsync();
            dialog.NumeroFacturaBox.KeyDown += async (_, args) =>
            {
                if (args.Key != Key.Enter || !dialog.BuscarFacturaButton.IsEnabled) return;
                args.Handled = true;
                await SearchInvoiceAsync();
            };
            // On load, preselects the last sale when it is in the recent list, which triggers the
            // load through the picker's selection handler. Otherwise the account is loaded
            // directly.
            dialog.Loaded += async (_, _) =>
            {
                if (sales.FirstOrDefault(
                        x => x.Id == lastSale) is { } recentInvoice)
                    salePicker.SelectedItem = recentInvoice;
                else await LoadSelectedAccountAsync();
            };
            // The dialog cannot be closed while a request is being submitted.
            dialog.Closing += (_, args) => args.Cancel = submitting;

            // Captures the account, method and a new operation key before any await. An open tab
            // goes to ReturnOpenAsync. An invoice needs supervisor authorization, a fresh
            // permission check and then the refund call. If the refund call fails, a
            // reconciliation lookup by the operation key can still show that the refund exists.
            confirm.Click += async (_, _) =>
            {
                if (submitting || !confirm.IsEnabled || bottle is not { } match) return;
                var condition = Condition();
                if (condition is null) return;
                var reason = dialog.MotivoBox.Text.Trim();
                var targetTab = tab;
                var targetReceipt = receipt;
                var selectedMedium = medium.SelectedItem as RefundMedium;
                var operationKey = Guid.NewGuid();
                var authorized = false;
                string? authorizationWarning = null;
                submitting = true;
                ((UIElement)dialog.Content).IsEnabled = false;

                try
                {
                    await SecurityAccess.RequireCurrentPermissionAsync(cs, "cash.operate");
                    await cashierSessions.RequireOpenShiftAsync(cashier, shift);
                    if (targetReceipt is null && targetTab is not null)
                    {
                        await bottles.ReturnOpenAsync(operationKey, targetTab, match, condition, reason, shift);
                        completed = true;
                        resultMessage = QuarilioLanguage.Text("Devolución aplicada. Se actualizó el saldo y la mesa sigue abierta.");
                    }
                    else if (targetReceipt is not null && selectedMedium is not null)
                    {
                        var authorization = await AuthorizeBottleRefundAsync(dialog, cs,
                            new RefundAuthorization(operationKey, targetReceipt.Id, cashier,
                                selectedMedium.Cash, selectedMedium.Card, selectedMedium.Transfer,
                                match.Code, match.LineId));
                        // A cancelled authorization exits here, and the finally block re-enables
                        // the dialog.
                        if (authorization is null) return;
                        await SecurityAccess.RequireCurrentPermissionAsync(cs, "cash.operate");
                        var request = new RegisterRefundRequest(operationKey, targetReceipt.Id, shift, cashier, cashierName,
                            authorization.Value.Supervisor.UserId, authorization.Value.Supervisor.UserName,
                            selectedMedium.Cash, selectedMedium.Card, condition + " · " + reason)
                        { Zelle = selectedMedium.Transfer, ProductBarcode = match.Code,
                          SaleLineId = match.LineId, SupervisorSession = authorization.Value.Token };
                        // Set just before the refund call, so only failures from that call trigger
                        // the reconciliation lookup.
                        authorized = true;
                        var refundId = await new RegisterRefundService(cs)
                            .RefundAsync(request);
                        completed = true;
                        resultMessage = $"Devolución #{refundId} registrada.";
                    }
                }
                catch (Exception exception)
                {
                    // The refund call may have committed before the failure, so the operation key
                    // is looked up and, if found, the refund counts as completed.
                    if (authorized && targetReceipt is not null)
                    {
                        try
                        {
                            var status = await new RegisterRefundReconciliationService(
                                    cs).CheckAsync(operationKey, targetReceipt.Id,
                                    shift, cashier);
                            if (status.RefundId is { } id)
                            {
                                completed = true;
                                resultMessage = $"Devolución #{id} registrada.";
                            }
                        }
                        catch { }
                    }
                    if (!completed)
                    {
                        authorizationWarning = UiMessages.Friendly(exception);
                        // The account is reloaded so the dialog reflects current balances before
                        // the warning is shown.
                        await LoadSelectedAccountAsync();
                    }
                }
                finally
                {
                    submitting = false; ((UIElement)dialog.Content).IsEnabled = true;
                    UpdateConfirm();
                }
                if (completed) { dialog.DialogResult = true; return; }
                if (authorizationWarning is not null)
                {
                    // The bottle is validated again because the reload cleared it and its refund
                    // methods may have changed.
                    if (scan.IsEnabled) await ValidateCodeAsync();
                    if (dialog.IsVisible) NotificationWindow.Present(dialog,
                        authorizationWarning, NoticeKind.Warning);
                }
            };

            // ShowDialog blocks here while the local handlers above do all the work.
            dialog.ShowDialog();
        }
        catch (Exception exception) { ShowFailure(UiMessages.Friendly(exception)); }
        finally { busy = false; }
        // The board reload runs after busy is cleared, and the original table is selected again
        // only if it is still listed.
        if (completed)
        {
            if (person is not null) await ShowWaitressAsync(person);
            else await DashboardAsync();
            if (tabId is { } openId && visibleCards.Any(x => x.Key == openId.ToString(CultureInfo.InvariantCulture)))
                await SelectTableAsync(openId);
            // Set last, because the reload and reselection overwrite Status.
            Status.Text = resultMessage;
        }
    }

    /// <summary>
    /// Display row for the detail pane: the item name, the quantity and price text, and the line
    /// amount.
    /// </summary>
    private sealed record DetailLine(string Name, string UnitDetail, string Amount);

    /// <summary>
    /// Its value equality lets RefreshBoardAsync compare old and new card lists with SequenceEqual.
    /// </summary>
    private sealed record BoardCard(string Key, string Label, string? Badge = null, bool IsPending = false);

    /// <summary>
    /// A refund option whose cash, card and transfer parts add up to the bottle price.
    /// </summary>
    private sealed record RefundMedium(string Label, decimal Cash, decimal Card, decimal Transfer);

    /// <summary>
    /// Collects a supervisor's user and password in a modal dialog, then logs in with a new token
    /// bound to this refund. The account must have the refund authorization permission, and it may
    /// not be the cashier's own account unless it also has the security module permission. Returns
    /// null on cancel, and the password box is cleared on every path.
    /// </summary>
    private async Task<(InventoryIdentity Supervisor, Guid Token)?>
        AuthorizeBottleRefundAsync(Window owner, string cs, RefundAuthorization refund)
    {
        var panel = new StackPanel { Margin = new Thickness(16) };
        var dialog = BottleDialog(QuarilioLanguage.Text("Autorizar devolución"), 440, 310, panel);
        dialog.Owner = owner;
        var user = new TextBox { MaxLength = 100 };
        var password = new PasswordBox();
        panel.Children.Add(new TextBlock
        {
            Text = QuarilioLanguage.Text("Autorización de devolución"),
            FontSize = 20,
            FontWeight = FontWeights.Bold
        });
        panel.Children.Add(new TextBlock
        {
            Text = QuarilioLanguage.Text(
                "El administrador puede confirmar con su contraseña. Si operas como cajero, debe autorizar otra persona con permiso."),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 4, 0, 8)
        });
        dialog.SizeToContent = SizeToContent.Height;
        panel.Children.Add(new TextBlock { Text = "Usuario" }); panel.Children.Add(user);
        panel.Children.Add(new TextBlock { Text = "Contraseña" }); panel.Children.Add(password);
        var buttons = new System.Windows.Controls.Primitives.UniformGrid { Columns = 2 };
        var cancel = new Button { Content = "Cancelar", IsCancel = true };
        var authorize = new Button
        {
            Content = "Autorizar", IsDefault = true,
            Style = (Style)FindResource("JatPrimaryButton")
        };
        buttons.Children.Add(cancel); buttons.Children.Add(authorize);
        panel.Children.Add(buttons);
        // Only Autorizar sets a true result. Cancel and closing the dialog both return without a
        // login attempt.
        authorize.Click += (_, _) => dialog.DialogResult = true;
        if (dialog.ShowDialog() != true)
        {
            password.Clear();
            return null;
        }
        try
        {
            // New token passed to the login and returned with the supervisor, for use as the
            // refund's supervisor session.
            var token = Guid.NewGuid();
            var supervisor = await new InventoryAccess(cs)
                .LoginWithRevisionAsync(user.Text, password.Password,
                    CancellationToken.None, token, refund);
            if (supervisor is null)
                throw new InvalidOperationException(QuarilioLanguage.Text("No se pudo verificar el usuario y la contraseña de quien autoriza."));
            var authorityPermissions = await SecurityAccess.ReadAsync(
                cs, supervisor.Identity.UserId);
            if (!authorityPermissions.Contains("cash.authorizeRefund"))
                throw new InvalidOperationException(QuarilioLanguage.Text("Esa cuenta no tiene permiso para autorizar devoluciones."));
            if (supervisor.Identity.UserId == refund.CashierId &&
                !authorityPermissions.Contains("module.seguridad"))
                throw new InvalidOperationException(QuarilioLanguage.Text(
                    "Esta devolución requiere la autorización de otra persona con permiso."));
            return (supervisor.Identity, token);
        }
        finally
        {
            password.Clear();
        }
    }
}
