/*
 * Drives the cashier's work against the shared SQL database: shifts, charging waiters' tables,
 * discounts, refusals and their reconciliation, receipts, bottle refunds and counter sales. The
 * internal static helpers build what the tests share: a signed-in cashier, an open shift and a
 * waiter's table filled through the staff PIN service. Most operations take a Guid key. Calling
 * again with the same key returns the same result, and a key whose call was refused reconciles as
 * cancelled. Refusals are checked by the number of the single SQL error.
 */
using GalraVia.Inventario.Services;
using Microsoft.Data.SqlClient;

namespace Quarilio.Tests;

[Collection("sql")]
public sealed class CashierTests(SqlFixture db)
{
    string Cs => db.ConnectionString;

    /// <summary>
    /// Prefix, a hyphen and the first 10 hex digits of a new GUID; for example "Mesa-" followed by
    /// 10 characters.
    /// </summary>
    static string Unique(string prefix) => prefix + "-" + Guid.NewGuid().ToString("N")[..10];

    static int SqlNumber(SqlException ex) => Assert.Single(ex.Errors.Cast<SqlError>()).Number;

    internal sealed record Cashier(int Id, string Name, string Password, Guid Token);

    internal sealed record WaiterTab(long Id, int Product, string Waitress, string Table, int StaffId, string Pin);

    /// <summary>
    /// Creates a user with the register flag, and the refund flag when asked, then signs it in.
    /// Token is therefore a live application session for that cashier.
    /// </summary>
    internal static async Task<Cashier> CashierAsync(string cs, bool refund = false)
    {
        var u = await TestData.UserAsync(cs, register: true, refund: refund);
        return new(u.Id, u.UserName, u.Password, (await TestData.SignInAsync(cs, u.UserName, u.Password)).Token);
    }

    /// <summary>
    /// Uses a fresh key on each call, so each call is a new opening rather than a retry; a second
    /// opening for the same cashier is refused.
    /// </summary>
    internal static Task<long> OpenShiftAsync(string cs, Cashier c, decimal opening = 50m) =>
        new RegisterShiftService(cs).OpenAsync(Guid.NewGuid(), c.Id, c.Name, opening, default, c.Token);

    /// <summary>A table opened and filled by a waiter through the staff PIN service (job 8); its version is then 2.</summary>
    internal static async Task<WaiterTab> WaiterTabAsync(string cs, decimal price, int quantity, decimal stock = 10m)
    {
        var (staffId, waitress, pin) = await TestData.StaffAsync(cs);
        var product = (await TestData.ProductAsync(cs, stock, price: price)).Id;
        var staff = new ServiceStaffService(cs);
        // A rejected PIN throws here instead of passing a null token on to the table calls.
        var token = await staff.StartSessionAsync(staffId, pin, default, Unique("LAN")) ?? throw new InvalidOperationException("PIN rechazado");
        var table = Unique("Mesa");
        var tab = await staff.OpenTableAsync(staffId, token, table);
        await staff.AddLineAsync(Guid.NewGuid(), staffId, token, tab, 1, product, quantity, 0m);
        return new(tab, product, waitress, table, staffId, pin);
    }

    /// <summary>
    /// Pays with no discount (0m and a null approval) under the cashier's own session token. Cash
    /// and card default to null and Zelle to 0. A fresh key is used unless the caller passes one to
    /// reconcile afterwards.
    /// </summary>
    internal static Task<long> PayAsync(string cs, Cashier c, long tab, int version, long shift, string method, decimal paid,
        decimal? cash = null, decimal? card = null, decimal zelle = 0m, string? reference = null, Guid? key = null) =>
        new RegisterTabService(cs).PayAsync(key ?? Guid.NewGuid(), tab, version, shift, c.Id, c.Name, method, paid, default,
            cash, card, zelle, reference, 0m, null, c.Token);

    // Job 15: open a shift, sell, count the cash, close it (recoverable), closing receipt and history.
    [Fact]
    public async Task CashierOpensCountsAndClosesAShiftThatThenAppearsInTheHistory()
    {
        var c = await CashierAsync(Cs);
        var sessions = new RegisterCashierSessionService(Cs, c.Token);
        var shifts = new RegisterShiftService(Cs);
        Assert.Null(await sessions.GetOpenShiftAsync(c.Id));

        var openKey = Guid.NewGuid();
        var shift = await shifts.OpenAsync(openKey, c.Id, c.Name, 100m, default, c.Token);
        // The same key and arguments return the same shift id instead of opening a second shift.
        Assert.Equal(shift, await shifts.OpenAsync(openKey, c.Id, c.Name, 100m, default, c.Token));   // lost reply retried
        Assert.Equal(shift, await sessions.GetOpenShiftAsync(c.Id));

        var product = (await TestData.ProductAsync(Cs, 5, price: 7m)).Id;
        // Two units at 7 paid with 20 in cash. The summary counts 14, the sale total, not the 20
        // handed over.
        await new RegisterService(Cs).PostSaleAsync(new RegisterSaleRequest(Guid.NewGuid(), shift, c.Id, c.Name, "EFECTIVO", 20m,
            [new RegisterLine(product, 2)]));
        var refunds = new RegisterRefundService(Cs, c.Token);
        var open = (await refunds.SummaryAsync(shift))!;
        Assert.Equal((100m, 14m, 0m, (DateTime?)null), (open.OpeningCash, open.CashSales, open.CashRefunds, open.ClosedUtc));

        var closeKey = Guid.NewGuid();
        // Counted 110 against an expected 114 (opening 100 + cash sales 14) gives a difference of
        // -4. The retry with the same key returns that same result.
        var closed = await shifts.CloseAsync(closeKey, shift, c.Id, c.Name, 110m, "Faltan 4", default, c.Token);
        Assert.Equal(new RegisterShiftClose(114m, -4m), closed);
        Assert.Equal(closed, await shifts.CloseAsync(closeKey, shift, c.Id, c.Name, 110m, "Faltan 4", default, c.Token));
        Assert.Null(await sessions.GetOpenShiftAsync(c.Id));

        // The expected cashier name is "Nombre " plus the user name, as TestData created the user.
        var receipt = (await refunds.ClosingReceiptAsync(shift, c.Id, c.Name))!;
        Assert.Equal(("Nombre " + c.Name, 110m, 114m, -4m), (receipt.CashierName, receipt.Summary.CountedCash, receipt.Summary.ExpectedCash, receipt.Summary.DifferenceCash));
        Assert.NotNull(receipt.Summary.ClosedUtc);
        // With null, the just-closed shift comes first in the history; passing its id returns an
        // empty list.
        var history = await shifts.ClosedShiftsAsync(null, default, c.Token);
        Assert.Equal((shift, 110m), (history[0].ShiftId, history[0].CountedCash));
        Assert.Empty(await shifts.ClosedShiftsAsync(shift, default, c.Token));
    }

    [Fact]
    public async Task ShiftProceduresRejectASecondShiftAnotherCashiersShiftAndAForeignSession()
    {
        var c = await CashierAsync(Cs);
        var other = await CashierAsync(Cs);
        var shifts = new RegisterShiftService(Cs);
        var shift = await OpenShiftAsync(Cs, c);

        // A second opening and a close by another cashier with that cashier's own session both get
        // the same number. A close by the right cashier with a foreign token gets a different one.
        var second = await Assert.ThrowsAsync<SqlException>(() => OpenShiftAsync(Cs, c));
        Assert.Equal(51305, SqlNumber(second));
        var foreign = await Assert.ThrowsAsync<SqlException>(() =>
            shifts.CloseAsync(Guid.NewGuid(), shift, other.Id, other.Name, 0m, null, default, other.Token));
        Assert.Equal(51305, SqlNumber(foreign));
        var wrongSession = await Assert.ThrowsAsync<SqlException>(() =>
            shifts.CloseAsync(Guid.NewGuid(), shift, c.Id, c.Name, 0m, null, default, other.Token));
        Assert.Equal(54607, SqlNumber(wrongSession));
        // Another cashier can't require this shift as open, and reading its summary returns null
        // for them.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() =>
            new RegisterCashierSessionService(Cs, other.Token).RequireOpenShiftAsync(other.Id, shift));
        Assert.Null(await new RegisterRefundService(Cs, other.Token).SummaryAsync(shift));   // not readable by another cashier
    }

    // Job 16: the cashier board, a waiter's tab charged in cash with an authorised discount, reconciliation after a lost reply.
    [Fact]
    public async Task CashierChargesAWaitersTableWithAnAuthorisedDiscountAndReconcilesIt()
    {
        // The tab holds 2 units at 6, a total of 12, at version 2.
        var tab = await WaiterTabAsync(Cs, 6m, 2);
        var c = await CashierAsync(Cs);
        var shift = await OpenShiftAsync(Cs, c);
        var reader = new RegisterCashierReadService(Cs, c.Token);

        // The board lists the waiter with one open table, whose card shows version 2, total 12,
        // lines present and no payment requested.
        var waitress = Assert.Single(await reader.WaitressesAsync(), w => w.Key == tab.Waitress);
        Assert.Equal(1, waitress.OpenTableCount);
        var card = Assert.Single(await reader.TablesAsync(tab.Waitress));
        Assert.Equal((tab.Id, tab.Table, 2, 12m, false, false), (card.Id, card.TableLabel, card.Version, card.Total, card.IsEmpty, card.PaymentRequested));
        var tabs = new RegisterTabService(Cs, c.Token);
        var line = Assert.Single((await tabs.GetAsync(tab.Id)).Lines);
        Assert.Equal((tab.Product, 2, 6m, 12m), (line.ProductId, line.Quantity, line.UnitPrice, line.LineTotal));

        // One key is shared by the approval and the payment it covers. The approval is for a cash
        // discount of 2 at version 2, bringing 12 down to 10.
        var key = Guid.NewGuid();
        var approval = await new InventoryAccess(Cs).ApproveDiscountAsync(c.Id, c.Name, c.Password,
            new DiscountAuthorization(key, tab.Id, 2, shift, 2m, "EFECTIVO", 10m, c.Token), default);
        Assert.NotNull(approval);
        // Payment passes version 2, the discount 2m and the approval token. Repeating it with the
        // same key returns the same sale id.
        var sale = await tabs.PayAsync(key, tab.Id, 2, shift, c.Id, c.Name, "EFECTIVO", 10m, default, null, null, 0m, null, 2m, approval!.Token, c.Token);
        Assert.Equal(sale, await tabs.PayAsync(key, tab.Id, 2, shift, c.Id, c.Name, "EFECTIVO", 10m, default, null, null, 0m, null, 2m, approval!.Token, c.Token));

        // Reconciling the key finds the sale, tab status COBRADA and an operation that matches the
        // tab.
        var reconciled = await new RegisterPaymentReconciliationService(Cs, c.Token).CheckAsync(key, tab.Id, c.Id);
        Assert.Equal((sale, "COBRADA", true, false), (reconciled.SaleId, reconciled.TabStatus, reconciled.OperationMatchesTab, reconciled.Cancelled));
        var paid = await tabs.GetAsync(tab.Id);
        Assert.Equal(("COBRADA", (long?)sale), (paid.Status, paid.SaleId));
        Assert.Empty(await reader.TablesAsync(tab.Waitress));
        // Cash sales for the shift are 10, the amount after the discount.
        Assert.Equal(10m, (await new RegisterRefundService(Cs, c.Token).SummaryAsync(shift))!.CashSales);
    }

    [Fact]
    public async Task PaymentRejectionsAreConfirmedAndAReconciledRejectedKeyIsCancelled()
    {
        var tab = await WaiterTabAsync(Cs, 5m, 1);
        var c = await CashierAsync(Cs);
        var shift = await OpenShiftAsync(Cs, c);
        var tabs = new RegisterTabService(Cs, c.Token);

        var stale = Guid.NewGuid();
        // Version 1 is stale, since the tab is at 2. The refusal counts as confirmed, and its key
        // then reconciles as cancelled with the tab still ABIERTA.
        var ex = await Assert.ThrowsAsync<SqlException>(() => PayAsync(Cs, c, tab.Id, 1, shift, "TARJETA", 5m, key: stale));
        Assert.True(RegisterPaymentFailure.IsConfirmedRejection(ex));
        Assert.Equal(51303, SqlNumber(ex));
        var cancelled = await new RegisterPaymentReconciliationService(Cs, c.Token).CheckAsync(stale, tab.Id, c.Id);
        Assert.Equal(((long?)null, "ABIERTA", true), (cancelled.SaleId, cancelled.TabStatus, cancelled.Cancelled));

        // Cash of 3 against a total of 5 and a mixed payment whose parts (1 + 1 + 0) don't reach 5
        // each get their own number.
        Assert.Equal(51009, SqlNumber(await Assert.ThrowsAsync<SqlException>(() => PayAsync(Cs, c, tab.Id, 2, shift, "EFECTIVO", 3m))));
        Assert.Equal(51011, SqlNumber(await Assert.ThrowsAsync<SqlException>(() => PayAsync(Cs, c, tab.Id, 2, shift, "MIXTO", 5m, 1m, 1m))));
        var key = Guid.NewGuid();
        // The approval covers a card discount of 1, leaving 4; asking for 2 with it is refused.
        var approval = await new InventoryAccess(Cs).ApproveDiscountAsync(c.Id, c.Name, c.Password,
            new DiscountAuthorization(key, tab.Id, 2, shift, 1m, "TARJETA", 4m, c.Token), default);
        var widened = await Assert.ThrowsAsync<SqlException>(() =>   // the approval was for 1.00, not 2.00
            tabs.PayAsync(key, tab.Id, 2, shift, c.Id, c.Name, "TARJETA", 3m, default, null, null, 0m, null, 2m, approval!.Token, c.Token));
        Assert.Equal(54961, SqlNumber(widened));

        // A Zelle payment with a reference settles the tab. Then a payment at version 3 is
        // refused, and another cashier on this shift gets the same number as a foreign shift
        // close.
        var sale = await PayAsync(Cs, c, tab.Id, 2, shift, "ZELLE", 5m, zelle: 5m, reference: "ZL-" + tab.Id);
        var again = await Assert.ThrowsAsync<SqlException>(() => PayAsync(Cs, c, tab.Id, 3, shift, "TARJETA", 5m));
        Assert.Equal(51302, SqlNumber(again));
        var other = await CashierAsync(Cs);
        Assert.Equal(51305, SqlNumber(await Assert.ThrowsAsync<SqlException>(() => PayAsync(Cs, other, tab.Id, 3, shift, "TARJETA", 5m))));
        Assert.True(sale > 0);
    }

    // A payment refused for lack of stock is a confirmed rejection; after a lost reply its key reconciles as cancelled.
    [Fact]
    public async Task AStockRejectedPaymentReconcilesAsCancelled()
    {
        var tab = await WaiterTabAsync(Cs, 5m, 2, stock: 2m);
        // Clears StockConsumed on the tab's lines, with only 2 in stock for the 2 units. Paying
        // then fails for stock, and the refusal counts as confirmed.
        await TestData.ScalarAsync(Cs, "UPDATE dbo.ServiceTabLines SET StockConsumed = 0 WHERE TabId = @t", ("@t", tab.Id));
        var c = await CashierAsync(Cs);
        var shift = await OpenShiftAsync(Cs, c);
        var key = Guid.NewGuid();
        var ex = await Assert.ThrowsAsync<SqlException>(() => PayAsync(Cs, c, tab.Id, 2, shift, "EFECTIVO", 10m, key: key));
        Assert.True(RegisterPaymentFailure.IsConfirmedRejection(ex));
        Assert.Equal(54956, SqlNumber(ex));
        var result = await new RegisterPaymentReconciliationService(Cs, c.Token).CheckAsync(key, tab.Id, c.Id);
        Assert.Equal(((long?)null, "ABIERTA", true), (result.SaleId, result.TabStatus, result.Cancelled));
    }

    // Job 16: release of an empty table (desktop only; the procedure takes the desktop session).
    [Fact]
    public async Task CashierReleasesAnEmptyTableButNotOneWithConsumption()
    {
        var full = await WaiterTabAsync(Cs, 4m, 1);
        var staff = new ServiceStaffService(Cs);
        // A second PIN session for the same waiter opens an extra table with no lines.
        var token = (await staff.StartSessionAsync(full.StaffId, full.Pin, default, Unique("LAN")))!.Value;
        var empty = await staff.OpenTableAsync(full.StaffId, token, Unique("Mesa"));
        var c = await CashierAsync(Cs);
        var shift = await OpenShiftAsync(Cs, c);
        // The release procedure takes the desktop session, so the cashier also starts
        // ApplicationSession.
        await ApplicationSession.StartAsync(c.Name, c.Password, Cs);
        var reader = new RegisterCashierReadService(Cs, c.Token);
        Assert.True(Assert.Single(await reader.TablesAsync(full.Waitress), t => t.Id == empty).IsEmpty);

        var tabs = new RegisterTabService(Cs, c.Token);
        // Releasing the table with consumption fails, and so does releasing the empty table at
        // version 2. The empty table is still at version 1 because nothing was added to it.
        Assert.Equal(51303, SqlNumber(await Assert.ThrowsAsync<SqlException>(() => tabs.ReleaseEmptyAsync(full.Id, 2, shift))));
        Assert.Equal(51303, SqlNumber(await Assert.ThrowsAsync<SqlException>(() => tabs.ReleaseEmptyAsync(empty, 2, shift))));
        await tabs.ReleaseEmptyAsync(empty, 1, shift);
        Assert.Equal(full.Id, Assert.Single(await reader.TablesAsync(full.Waitress)).Id);
        // Once released, the empty table is gone from the board, and releasing it again gets a
        // different number.
        Assert.Equal(51301, SqlNumber(await Assert.ThrowsAsync<SqlException>(() => tabs.ReleaseEmptyAsync(empty, 2, shift))));
    }

    // Job 17: the receipt of a paid sale (mixed payment), with the names it was sold under.
    [Fact]
    public async Task ReceiptOfAPaidSaleShowsItsLinesSplitAndSnapshots()
    {
        var tab = await WaiterTabAsync(Cs, 4m, 2);
        var c = await CashierAsync(Cs);
        var shift = await OpenShiftAsync(Cs, c);
        // Total 8 paid 9 as cash 3 + card 3 + Zelle 2, so the change is 1.
        var sale = await PayAsync(Cs, c, tab.Id, 2, shift, "MIXTO", 9m, cash: 3m, card: 3m, zelle: 2m, reference: "ZL-77");
        // Reads the product's name before renaming it; the receipt must still show the name it was
        // sold under, marked by HasNameSnapshot.
        var soldAs = await FloorData.ProductNameAsync(Cs, tab.Product);
        await TestData.ScalarAsync(Cs, "UPDATE dbo.Products SET Name = @n WHERE Id = @id", ("@n", Unique("Renombrado")), ("@id", tab.Product));

        var reader = new RegisterCashierReadService(Cs, c.Token);
        var receipt = await reader.ReceiptDetailsAsync(sale);
        Assert.Equal((sale, shift, "MIXTO", 8m, 9m, 1m), (receipt.Id, receipt.ShiftId, receipt.PaymentMethod, receipt.Total, receipt.Paid, receipt.Change));
        Assert.Equal((3m, 3m, 2m, "ZL-77"), (receipt.CashAmount, receipt.CardAmount, receipt.ZelleAmount, receipt.ZelleReference));
        Assert.Equal((tab.Table, tab.Waitress, "Nombre " + c.Name), (receipt.Table, receipt.Staff, receipt.CashierName));
        var product = Assert.Single(receipt.Products);
        Assert.Equal((soldAs, 2, 4m, 8m, true), (product.Name, product.Quantity, product.UnitPrice, product.Total, product.HasNameSnapshot));
        Assert.False(string.IsNullOrEmpty(receipt.Business));
        var text = await reader.ReceiptAsync(sale);
        Assert.Contains($"VENTA #{sale}", text);
        Assert.Contains(soldAs, text);
        // A sale id a million beyond the new one has no receipt, and the text receipt throws
        // InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => reader.ReceiptAsync(sale + 1_000_000));
    }

    // Job 18: a bottle of a paid sale refunded with a supervisor's authorisation, once, and reconciled.
    [Fact]
    public async Task SupervisorAuthorisesABottleRefundThatAppliesOnceAndReconciles()
    {
        // Stock 5; 2 bottles at 30 each are sold for 60 in cash.
        var tab = await WaiterTabAsync(Cs, 30m, 2, stock: 5m);
        var c = await CashierAsync(Cs);
        var shift = await OpenShiftAsync(Cs, c);
        var sale = await PayAsync(Cs, c, tab.Id, 2, shift, "EFECTIVO", 60m);
        var barcode = (string)(await TestData.ScalarAsync(Cs, "SELECT Barcode FROM dbo.Products WHERE Id = @id", ("@id", tab.Product)))!;
        var supervisor = await TestData.UserAsync(Cs, refund: true);

        var bottles = new BottleTrackingService(Cs, c.Token);
        Assert.Contains(await bottles.SalesAsync(sale), s => s.Id == sale);
        // The match finds the sold line for the barcode, with price 30 and all 60 paid in cash.
        var match = (await bottles.MatchAsync(sale, barcode))!;
        Assert.Equal((30m, 60m, 0m, 0m), (match.Price, match.Cash, match.Card, match.Transfer));

        var key = Guid.NewGuid();
        var supervisorToken = Guid.NewGuid();
        // The supervisor's refund token carries the same key, sale, cashier, cash 30, barcode and
        // line as the request built below.
        Assert.NotNull(await new InventoryAccess(Cs).LoginWithRevisionAsync(supervisor.UserName, supervisor.Password, default, supervisorToken,
            new RefundAuthorization(key, sale, c.Id, 30m, 0m, 0m, barcode, match.LineId)));
        var request = new RegisterRefundRequest(key, sale, shift, c.Id, c.Name, supervisor.Id, supervisor.UserName, 30m, 0m, "Sellada · no la abrió")
        { ProductBarcode = barcode, SaleLineId = match.LineId, CashierSession = c.Token, SupervisorSession = supervisorToken };
        var refunds = new RegisterRefundService(Cs, c.Token);
        var refund = await refunds.RefundAsync(request);
        // The retry with the same key returns the same refund id.
        Assert.Equal(refund, await refunds.RefundAsync(request));   // lost reply retried with the same key

        var reconciled = await new RegisterRefundReconciliationService(Cs, c.Token).CheckAsync(key, sale, shift, c.Id);
        Assert.Equal(((long?)refund, true, false), (reconciled.RefundId, reconciled.OperationMatchesSale, reconciled.Cancelled));
        // After the refund the line shows 30 left in cash, and the shift's cash refunds are 30.
        Assert.Equal(30m, (await bottles.MatchAsync(sale, barcode))!.Cash);
        Assert.Equal(4m, await FloorData.AvailableAsync(Cs, tab.Product));   // 5 - 2 sold + 1 sealed bottle back
        Assert.Equal(30m, (await refunds.SummaryAsync(shift))!.CashRefunds);
    }

    [Fact]
    public async Task RefundNeedsAnotherAuthorisedPersonAndAnOpenTabReturnCreditsTheBalance()
    {
        var tab = await WaiterTabAsync(Cs, 20m, 2);
        var c = await CashierAsync(Cs, refund: true);
        var shift = await OpenShiftAsync(Cs, c);
        var barcode = (string)(await TestData.ScalarAsync(Cs, "SELECT Barcode FROM dbo.Products WHERE Id = @id", ("@id", tab.Product)))!;

        // Open tab: the bottle comes back, the balance drops and the table stays open.
        await ApplicationSession.StartAsync(c.Name, c.Password, Cs);
        var bottles = new BottleTrackingService(Cs, c.Token);
        var tabs = new RegisterTabService(Cs, c.Token);
        // The barcode is passed in lower case and still matches the open tab's line.
        var open = (await bottles.MatchOpenAsync(tab.Id, barcode.ToLowerInvariant()))!;
        Assert.Equal(20m, open.Price);
        // A return from an open tab, not a refund: the tab stays ABIERTA, its version goes from 2
        // to 3 and its total from 40 to 20.
        await bottles.ReturnOpenAsync(Guid.NewGuid(), await tabs.GetAsync(tab.Id), open, "Dañada", "Se cayó", shift);
        var after = await tabs.GetAsync(tab.Id);
        Assert.Equal(("ABIERTA", 3, 20m), (after.Status, after.Version, after.Lines.Sum(l => l.LineTotal)));

        var sale = await PayAsync(Cs, c, tab.Id, 3, shift, "TARJETA", 20m);
        var line = (await bottles.MatchAsync(sale, barcode))!.LineId;
        var stranger = await TestData.UserAsync(Cs, register: true);
        // Logs a would-be authoriser in with a refund token for a card amount of authorised, then
        // requests asked. It expects a SQL refusal, checks that the key reconciles as cancelled
        // and returns the error number.
        async Task<int> RefundRejectionAsync(string user, string password, int id, decimal authorised, decimal asked)
        {
            var key = Guid.NewGuid();
            var token = Guid.NewGuid();
            await new InventoryAccess(Cs).LoginWithRevisionAsync(user, password, default, token,
                new RefundAuthorization(key, sale, c.Id, 0m, authorised, 0m, barcode, line));
            // The service is built without a token here; both sessions travel in the request.
            var ex = await Assert.ThrowsAsync<SqlException>(() => new RegisterRefundService(Cs).RefundAsync(
                new RegisterRefundRequest(key, sale, shift, c.Id, c.Name, id, user, 0m, asked, "Abierta · cliente")
                { ProductBarcode = barcode, SaleLineId = line, CashierSession = c.Token, SupervisorSession = token }));
            var result = await new RegisterRefundReconciliationService(Cs, c.Token).CheckAsync(key, sale, shift, c.Id);
            Assert.True(result.Cancelled);
            return SqlNumber(ex);
        }
        Assert.Equal(51304, await RefundRejectionAsync(c.Name, c.Password, c.Id, 20m, 20m));                            // self-authorised
        Assert.Equal(51304, await RefundRejectionAsync(stranger.UserName, stranger.Password, stranger.Id, 20m, 20m));    // no refund permission
        var supervisor = await TestData.UserAsync(Cs, refund: true);
        Assert.Equal(51304, await RefundRejectionAsync(supervisor.UserName, supervisor.Password, supervisor.Id, 10m, 20m)); // other amount
        // Asking 30 is above the bottle's price of 20 and gets a number different from the other
        // three refusals.
        Assert.Equal(51905, await RefundRejectionAsync(supervisor.UserName, supervisor.Password, supervisor.Id, 30m, 30m)); // above the price
    }

    // Job 41: direct counter sale and the register's own tab (open, add line): both take their stock.
    [Fact]
    public async Task CounterSaleAndRegisterTabTakeTheirStock()
    {
        var c = await CashierAsync(Cs);
        var shift = await OpenShiftAsync(Cs, c);
        var product = (await TestData.ProductAsync(Cs, 10, price: 2.5m)).Id;
        var waitress = (await TestData.StaffAsync(Cs)).Name;

        var register = new RegisterTabService(Cs, c.Token);
        // The register opens its own tab with a label and the waiter's name. Adding 4 units at 2.5
        // returns version 2, totals 10 and leaves 6 of the 10 in stock.
        var tab = await register.OpenAsync(Unique("Barra"), waitress);
        Assert.Equal(2, await register.AddLineAsync(tab, waitress, 1, product, 4, 0m));
        Assert.Equal(10m, (await register.GetAsync(tab)).Lines.Sum(l => l.LineTotal));
        Assert.Equal(6m, await FloorData.AvailableAsync(Cs, product));

        var sales = new RegisterService(Cs);
        // Counter sale of 2 units paid 5 by card. Repeating the same request gives the same sale
        // and takes no more stock.
        var request = new RegisterSaleRequest(Guid.NewGuid(), shift, c.Id, c.Name, "TARJETA", 5m, [new RegisterLine(product, 2)], null, waitress);
        var sale = await sales.PostSaleAsync(request);
        Assert.Equal(sale, await sales.PostSaleAsync(request));
        Assert.Equal(4m, await FloorData.AvailableAsync(Cs, product));
        var receipt = await new RegisterCashierReadService(Cs, c.Token).ReceiptDetailsAsync(sale);
        Assert.Equal(("Barra", waitress, 5m, 5m), (receipt.Table, receipt.Staff, receipt.Total, receipt.CardAmount));

        // A copy with a new key asking for 20 units when 4 remain is refused for stock.
        var tooMuch = await Assert.ThrowsAsync<SqlException>(() => sales.PostSaleAsync(request with { OperationKey = Guid.NewGuid(), Paid = 50m, Lines = [new RegisterLine(product, 20)] }));
        Assert.Equal(54960, SqlNumber(tooMuch));
        // Repeating the add with the same version argument, after the tab reached version 2, gets
        // the number that stale versions get in the other tests.
        Assert.Equal(51303, SqlNumber(await Assert.ThrowsAsync<SqlException>(() => register.AddLineAsync(tab, waitress, 1, product, 1, 0m))));
    }
}
