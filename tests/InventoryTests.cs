/*
 * Integration tests for inventory. They cover reading stock, bottles, movements, lots, expiry and
 * audit, applying stock changes once per key, the error numbers of refusals, the desktop action
 * runner, product upkeep, alerts and lot expiry changes. Each test seeds its own user, with only
 * the permissions it needs, and its own product through TestData. It then acts either through
 * services holding an explicit token or through ApplicationSession, which the desktop-path tests
 * start and end in a finally block. Refusals are checked by the SqlException number that Error
 * returns, and quantities are checked by reading them back through InventoryReadService.
 */
using GalraVia.Inventario.Domain;
using GalraVia.Inventario.Services;
using Microsoft.Data.SqlClient;

namespace Quarilio.Tests;

[Collection("sql")]
public sealed class InventoryTests(SqlFixture db)
{
    string Cs => db.ConnectionString;
    /// <summary>
    /// Read on each access, so every expiry date is relative to the day the test runs.
    /// </summary>
    static DateTime Today => DateTime.Today;

    /// <summary>
    /// Returns the Number of the SqlException thrown by the call; the test fails if the call throws
    /// anything else or nothing at all.
    /// </summary>
    static async Task<int> Error(Func<Task> call) => (await Assert.ThrowsAsync<SqlException>(call)).Number;

    // Job 19: stock overview, open bottles, movements, lots, expiring lots and audit as InventoryView reads them.
    [Fact]
    public async Task InventoryViewReadsStockBottlesMovementsLotsExpiryAndAudit()
    {
        var (user, token, _) = await TestData.InventoryUserAsync(Cs, bottles: true);
        // The product starts with 2 units in a lot that expired yesterday, and a second lot of 3
        // expiring in ten days is added next.
        var product = await TestData.ProductAsync(Cs, units: 2m, expiry: Today.AddDays(-1));
        await TestData.LotAsync(Cs, product.Id, 3m, Today.AddDays(10));
        var ops = new InventoryOperations(Cs, user, token);
        // Opening takes one sealed unit into a 750 ml open bottle, and pouring 50 ml then leaves
        // 700 ml.
        Assert.True(await ops.OpenBottleAsync(product.Id, user.UserName, Guid.NewGuid()));
        Assert.True(await ops.ConsumeShotAsync(product.Id, 50m, user.UserName, Guid.NewGuid()));

        var read = new InventoryReadService(Cs, token);
        var stock = Assert.Single(await read.OverviewAsync(), s => s.ProductId == product.Id);
        Assert.Equal((product.Barcode, product.Name, "Licores", 750m, 20m), (stock.Barcode, stock.Name, stock.Category, stock.PresentationMl, stock.Price));
        // Sealed units: 2 + 3 − 1 opened = 4. Expired units: 2 − 1 = 1.
        Assert.Equal((4m, 700m, 1m), (stock.SealedUnits, stock.OpenMl, stock.ExpiredUnits)); // the opened bottle came from the oldest (expired) lot
        var bottle = Assert.Single(await read.BottlesAsync(), b => b.ProductId == product.Id);
        Assert.Equal((700m, user.UserName), (bottle.RemainingMl, bottle.OpenedBy));
        // Movements come newest first, so the pour is listed before the opening.
        var moves = (await read.MovementsAsync(1000)).Where(m => m.ProductId == product.Id).ToArray();
        Assert.Equal(new[] { "CONSUMO_TRAGO", "ABRIR_BOTELLA" }, moves.Select(m => m.Reason));
        // A pour changes only volume, while opening removes one unit and adds its 750 ml.
        Assert.Equal((0m, -50m), (moves[0].QuantityDelta, moves[0].VolumeMlDelta));
        Assert.Equal((-1m, 750m), (moves[1].QuantityDelta, moves[1].VolumeMlDelta));
        // Lots are listed oldest first: the expired lot left with 1 unit, then the newer one with
        // 3.
        Assert.Equal(new[] { 1m, 3m }, (await read.LotsAsync(product.Id)).Select(l => l.Units));

        var diagnostics = new InventoryDiagnostics(Cs, token);
        var expiring = (await diagnostics.ExpiringLotsAsync(30)).Where(l => l.ProductId == product.Id).ToArray();
        // Days remaining are negative for an expired lot, −1 for one that expired yesterday, and
        // the 30-day window takes in both lots.
        Assert.Equal(new[] { -1, 10 }, expiring.Select(l => l.DaysRemaining));
        var audit = Assert.Single(await diagnostics.AuditAsync(), a => a.ProductId == product.Id);
        // The audit agrees with the overview and also counts the one active bottle.
        Assert.Equal((4m, 700m, 1m, 1), (audit.SealedUnits, audit.OpenMl, audit.ExpiredUnits, audit.ActiveBottles));

        var cashier = await TestData.UserAsync(Cs, register: true);
        var cashierToken = (await TestData.SignInAsync(Cs, cashier.UserName, cashier.Password)).Token;
        // A register user's token is refused with 54607 on the overview.
        Assert.Equal(54607, await Error(() => new InventoryReadService(Cs, cashierToken).OverviewAsync()));
    }

    // Job 20 (API path): receive, count, open and pour, each applied once per key and confirmed after a lost reply.
    [Fact]
    public async Task StockChangesApplyOncePerKeyAndReconcileAfterALostReply()
    {
        var (user, token, _) = await TestData.InventoryUserAsync(Cs, receive: true, adjust: true, bottles: true);
        var product = await TestData.ProductAsync(Cs, tracksExpiry: true);
        var ops = new InventoryOperations(Cs, user, token);
        var folder = Path.Combine(Path.GetTempPath(), "quarilio-" + Guid.NewGuid().ToString("N"));
        // The local journal records a receipt before it is submitted, so after a lost reply it can
        // be checked against the database.
        var receipts = new InventoryPendingReceiptJournal(folder);
        var receipt = Guid.NewGuid();
        receipts.RecordBeforeSubmit(receipt, product.Id, 6m, user.UserId);
        // Two bottle codes in mixed case, separated by a newline, go with the receipt; the count
        // further down finds both of them.
        Assert.True(await ops.ReceiveLotAsync(product.Id, 6m, Today.AddDays(60), user.UserName, receipt, bottleCodes: "ab-0001\nAB-0002"));
        // Resending the same key with identical facts returns false instead of adding a second
        // lot.
        Assert.False(await ops.ReceiveLotAsync(product.Id, 6m, Today.AddDays(60), user.UserName, receipt, bottleCodes: "ab-0001\nAB-0002"));
        var receiptCheck = new InventoryReceiptReconciliationService(Cs, token);
        // The check confirms a key that was applied with the same product, quantity and user.
        Assert.True((await receiptCheck.CheckAsync(receipt, product.Id, 6m, user.UserName)).Confirmed);
        // Once the key is confirmed, its journal entry is dropped, leaving the journal empty.
        receipts.MarkResolved(receipt);
        Assert.Empty(receipts.ReadAll());
        // The same key with a quantity of 5 instead of 6 throws instead of coming back
        // unconfirmed, because the facts disagree.
        await Assert.ThrowsAsync<InvalidOperationException>(() => receiptCheck.CheckAsync(receipt, product.Id, 5m, user.UserName));
        // A key that was never applied is simply not confirmed.
        Assert.False((await receiptCheck.CheckAsync(Guid.NewGuid(), product.Id, 6m, user.UserName)).Confirmed);
        Assert.Equal(2L, Convert.ToInt64(await TestData.ScalarAsync(Cs, "SELECT COUNT_BIG(*) FROM dbo.InventoryBottleCodes WHERE ProductId = @p AND Code LIKE N'AB-000_'", ("@p", product.Id))));

        // The count sets sealed units to 4 of the 6 received.
        Assert.True(await ops.ReconcileSealedCountAsync(product.Id, 4m, user.UserName, Guid.NewGuid()));
        Assert.True(await ops.OpenBottleAsync(product.Id, user.UserName, Guid.NewGuid()));
        var shot = Guid.NewGuid();
        Assert.True(await ops.ConsumeShotAsync(product.Id, 60m, user.UserName, shot));
        var stock = Assert.Single(await new InventoryReadService(Cs, token).OverviewAsync(), s => s.ProductId == product.Id);
        // 4 − 1 opened = 3 sealed units, and 750 − 60 poured = 690 ml open.
        Assert.Equal((3m, 690m), (stock.SealedUnits, stock.OpenMl));

        var operationCheck = new InventoryOperationReconciliationService(Cs, token);
        // Operation checks also name a kind, here SHOT, and give the same confirmed, throws and
        // unconfirmed outcomes as receipt checks.
        Assert.True((await operationCheck.CheckAsync(shot, product.Id, "SHOT", 60m, user.UserName)).Confirmed);
        await Assert.ThrowsAsync<InvalidOperationException>(() => operationCheck.CheckAsync(shot, product.Id, "SHOT", 50m, user.UserName));
        Assert.False((await operationCheck.CheckAsync(Guid.NewGuid(), product.Id, "COUNT", 4m, user.UserName)).Confirmed);
    }

    // The THROW numbers the desktop runner and the reconciliation read: definitive rejections vs. an ambiguous key reuse.
    [Fact]
    public async Task StockRejectionsCarryTheirNumbers()
    {
        // This user has no bottles permission, which the refusal to open a bottle below relies on.
        var (user, token, _) = await TestData.InventoryUserAsync(Cs, receive: true, adjust: true);
        var product = await TestData.ProductAsync(Cs, units: 2m, tracksExpiry: true);
        var ops = new InventoryOperations(Cs, user, token);
        var key = Guid.NewGuid();
        // This adjustment leaves 1 of the 2 units, and every later call is refused.
        Assert.True(await ops.AdjustAsync(product.Id, -1m, user.UserName, key));
        Assert.Equal(55002, await Error(() => ops.AdjustAsync(product.Id, -2m, user.UserName, key)));         // same key, other facts
        Assert.Equal(55003, await Error(() => ops.AdjustAsync(product.Id, -5m, user.UserName, Guid.NewGuid()))); // more than in stock
        Assert.Equal(55000, await Error(() => ops.ReceiveLotAsync(product.Id, 1m, null, user.UserName, Guid.NewGuid()))); // expiry required
        Assert.Equal(54951, await Error(() => ops.OpenBottleAsync(product.Id, user.UserName, Guid.NewGuid())));   // no bottles permission
        var other = await TestData.InventoryUserAsync(Cs, receive: true);
        // Another user's identity paired with this user's token is refused with 54607.
        Assert.Equal(54607, await Error(() => new InventoryOperations(Cs, other.Identity, token)
            .ReceiveLotAsync(product.Id, 1m, Today.AddDays(5), other.Identity.UserName, Guid.NewGuid())));      // token of another user
        // Only the first adjustment took effect: 2 − 1 = 1.
        Assert.Equal(1m, Assert.Single(await new InventoryReadService(Cs, token).OverviewAsync(), s => s.ProductId == product.Id).SealedUnits);
    }

    // Job 20 (desktop path): StockActionRunner journals the action, applies it, and drops the journal on a definitive rejection
    // after cancelling the key, so a later retry of that key can no longer apply.
    [Fact]
    public async Task DesktopStockActionRunnerAppliesAndCancelsDefinitiveRejections()
    {
        var (user, token, password) = await TestData.InventoryUserAsync(Cs, receive: true, adjust: true, bottles: true);
        var product = await TestData.ProductAsync(Cs, units: 3m);
        await ApplicationSession.StartAsync(user.UserName, password, Cs);
        try
        {
            // The product's 3 units sit in a single lot.
            var lot = Assert.Single(await new InventoryReadService(Cs, ApplicationSession.Token).LotsAsync(product.Id));
            // Each runner gets its own journal folder, so it never sees actions left pending by
            // other tests.
            var runner = new StockActionRunner(Cs, ApplicationSession.Identity, Path.Combine(Path.GetTempPath(), "quarilio-" + Guid.NewGuid().ToString("N")));
            // Withdrawing 2 from the lot leaves 1, and nothing stays pending once the action is
            // applied.
            await runner.ExecuteAsync(new StockAction(Guid.NewGuid(), user.UserId, user.UserName, product.Id, StockActionKind.WithdrawLot, 2m, LotId: lot.LotId, Reason: "Botellas rotas"));
            Assert.Null(runner.Pending());
            Assert.Equal(1m, Assert.Single(await new InventoryReadService(Cs, ApplicationSession.Token).LotsAsync(product.Id)).Units);

            var shot = new StockAction(Guid.NewGuid(), user.UserId, user.UserName, product.Id, StockActionKind.Shot, 30m);
            // No bottle is open, so the runner passes on 55003.
            Assert.Equal(55003, await Error(() => runner.ExecuteAsync(shot)));                              // nothing open to pour from
            // After a definitive rejection the journal is cleared, so nothing is pending.
            Assert.Null(runner.Pending());
            // The runner cancelled the key, so a retry of that key straight through the API is
            // refused with 55004 instead of being applied.
            Assert.Equal(55004, await Error(() => new InventoryOperations(Cs, user, token).ConsumeShotAsync(product.Id, 30m, user.UserName, shot.Key)));
        }
        finally { await ApplicationSession.EndAsync(Cs); }
    }

    // Job 21: a product is created, found by id and barcode, edited and listed; barcodes stay unique among active products.
    [Fact]
    public async Task ProductIsCreatedEditedAndFound()
    {
        var (user, token, _) = await TestData.InventoryUserAsync(Cs, products: true);
        var ops = new InventoryOperations(Cs, user, token);
        var barcode = "B" + Guid.NewGuid().ToString("N")[..10];
        // Id 0 creates a new product, and the call returns its new id.
        var id = await ops.SaveProductAsync(new Product(0, barcode, "Ron añejo", "Rones", 700m, 25.50m, true, null!));
        var lookup = new InventoryService(Cs);
        Assert.Equal(new Product(id, barcode, "Ron añejo", "Rones", 700m, 25.50m, true, null!), await lookup.FindByIdAsync(id));
        // Saving with an existing id edits that product and returns the same id.
        Assert.Equal(id, await ops.SaveProductAsync(new Product(id, barcode, "Ron añejo 12", "Rones", 750m, 30m, false, "/fotos/ron.png")));
        Assert.Equal(("Ron añejo 12", 750m, 30m, false, "/fotos/ron.png"), await lookup.FindByBarcodeAsync(barcode) is { } p ? (p.Name, p.SizeMl, p.SalePrice, p.TracksExpiry, p.PhotoPath) : default);
        Assert.Contains(await ops.ListProductsAsync(), p => p.Id == id && p.Name == "Ron añejo 12");

        // A second active product with the same barcode is refused with 55005.
        Assert.Equal(55005, await Error(() => ops.SaveProductAsync(new Product(0, barcode, "Otro", "Rones", 700m, 1m, false, null!))));
        // An id that matches no product raises an InvalidOperationException, not a SQL error.
        var missing = await Assert.ThrowsAsync<InvalidOperationException>(() => ops.SaveProductAsync(new Product(int.MaxValue, barcode + "X", "Nada", "Rones", 700m, 1m, false, null!)));
        Assert.Equal("Producto no encontrado.", missing.Message);
        var clerk = await TestData.InventoryUserAsync(Cs, receive: true);
        // A user who has only the receive permission cannot save products and gets 54607.
        Assert.Equal(54607, await Error(() => new InventoryOperations(Cs, clerk.Identity, clerk.Token)
            .SaveProductAsync(new Product(0, barcode + "Y", "Sin permiso", "Rones", 700m, 1m, false, null!))));
    }

    // Job 22: the alerts window lists sold-out, low-stock, expired and near-expiry products.
    [Fact]
    public async Task AlertsListSoldOutLowStockExpiredAndNearExpiry()
    {
        var (user, token, _) = await TestData.InventoryUserAsync(Cs, adjust: true);
        // This product has no units at all, so it shows as sold out with quantity 0.
        var empty = await TestData.ProductAsync(Cs);
        // This product gets 2 expired units plus 3 more expiring in 20 days, 5 in total.
        var low = await TestData.ProductAsync(Cs, units: 2m, expiry: Today.AddDays(-3));
        await TestData.LotAsync(Cs, low.Id, 3m, Today.AddDays(20));
        var plenty = await TestData.ProductAsync(Cs, units: 40m, expiry: Today.AddDays(200));
        // The threshold is 5 units and the window 30 days. The low product's 5 units still count
        // as low stock, so reaching the threshold is enough.
        var alerts = await new InventoryOperations(Cs, user, token).AlertsAsync(5m, 30);
        Assert.Equal(("AGOTADO", 0m), Assert.Single(alerts, a => a.ProductId == empty.Id) is var e ? (e.Type, e.Quantity) : default);
        // One product can raise several alerts, each with its own quantity, and they arrive in
        // this order.
        Assert.Equal(new[] { ("BAJO_STOCK", 5m), ("VENCIDO", 2m), ("PROXIMO_VENCIMIENTO", 3m) },
            alerts.Where(a => a.ProductId == low.Id).Select(a => (a.Type, a.Quantity)));
        // 40 units expiring in 200 days trip neither the stock threshold nor the expiry window.
        Assert.DoesNotContain(alerts, a => a.ProductId == plenty.Id);
    }

    // Job 23: an expired lot is replaced, its date corrected and units withdrawn, each key once; a stale view is refused.
    [Fact]
    public async Task LotExpiryIsReplacedCorrectedAndWithdrawn()
    {
        var (user, _, password) = await TestData.InventoryUserAsync(Cs, adjust: true);
        var product = await TestData.ProductAsync(Cs, units: 4m, expiry: Today.AddDays(-1), tracksExpiry: true);
        await ApplicationSession.StartAsync(user.UserName, password, Cs);
        try
        {
            var read = new InventoryReadService(Cs, ApplicationSession.Token);
            // InventoryExpiryService takes no token, so it acts through the session started above.
            var service = new InventoryExpiryService(Cs);
            var expired = Assert.Single(await read.LotsAsync(product.Id));
            var replace = Guid.NewGuid();
            // Replacing 3 of the 4 expired units splits them off into a new lot dated 90 days out.
            // Repeating the same key changes nothing.
            await service.ChangeAsync(replace, expired, "REPLACE", 3m, Today.AddDays(90), "Proveedor cambió la mercancía vencida");
            await service.ChangeAsync(replace, expired, "REPLACE", 3m, Today.AddDays(90), "Proveedor cambió la mercancía vencida");
            var lots = await read.LotsAsync(product.Id);
            Assert.Equal(new (decimal, DateTime?)[] { (1m, Today.AddDays(-1)), (3m, Today.AddDays(90)) }, lots.Select(l => (l.Units, l.ExpiryDate)));
            // The lot as first read still says 4 units, while only 1 is left, so a change made
            // from that view is refused with 55003.
            Assert.Equal(55003, await Error(() => service.ChangeAsync(Guid.NewGuid(), expired, "WITHDRAW", 1m, null, "Vista ya desactualizada")));

            var old = lots[0];
            // A DATE change moves only the expiry date and keeps the lot id and units; it is
            // passed a quantity of 0.
            await service.ChangeAsync(Guid.NewGuid(), old, "DATE", 0m, Today.AddDays(5), "La fecha se capturó mal en la entrada");
            var corrected = (await read.LotsAsync(product.Id))[0];
            Assert.Equal((old.LotId, 1m, (DateTime?)Today.AddDays(5)), (corrected.LotId, corrected.Units, corrected.ExpiryDate));
            // Withdrawing the lot's last unit removes it from the list, so only the replacement
            // lot of 3 remains.
            await service.ChangeAsync(Guid.NewGuid(), corrected, "WITHDRAW", 1m, null, "Botella con el sello dañado");
            Assert.Equal(3m, Assert.Single(await read.LotsAsync(product.Id)).Units);
        }
        finally { await ApplicationSession.EndAsync(Cs); }
    }
}
