using GalraVia.Inventario.Services;
using Microsoft.Data.SqlClient;

namespace Quarilio.Tests;

[Collection("sql")]
public sealed class ServiceFloorTests(SqlFixture db)
{
    string Cs => db.ConnectionString;

    /// <summary>
    /// Adds a 10-hex-character suffix so labels and terminals never clash between tests.
    /// </summary>
    static string Unique(string prefix) => prefix + "-" + Guid.NewGuid().ToString("N")[..10];

    static int SqlNumber(SqlException ex) => Assert.Single(ex.Errors.Cast<SqlError>()).Number;

    async Task<TouchOperator> TouchLoginAsync(string pin)
    {
        // Each login uses its own terminal name.
        var op = await new ServiceTouchService(Cs).LoginByPinAsync(Unique("T"), pin);
        return op ?? throw new InvalidOperationException("PIN rechazado");
    }

    async Task<(TouchOperator Op, long Tab, int Product, string Name)> TouchTableWithProductAsync(decimal units)
    {
        var staff = await TestData.StaffAsync(Cs);
        var op = await TouchLoginAsync(staff.Pin);
        var product = await TestData.ProductAsync(Cs, units);
        var tab = await new ServiceTouchService(Cs).OpenTableAsync(op, Unique("M"), null);
        return (op, tab, product.Id, product.Name);
    }

    // Job 8: staff table service through the PIN session (menu, tables, open table, add line, mini-close).
    [Fact]
    public async Task StaffServesATableFromMenuToMiniClose()
    {
        var (staffId, _, pin) = await TestData.StaffAsync(Cs);
        var product = (await TestData.ProductAsync(Cs, 5)).Id;
        var staff = new ServiceStaffService(Cs);
        // A wrong PIN gives null instead of throwing.
        var token = await staff.StartSessionAsync(staffId, pin, default, Unique("LAN")) ?? throw new InvalidOperationException("PIN rechazado");

        // 20 is the sale price these tests expect for products from TestData.
        Assert.Contains(await staff.MenuAsync(), m => m.Id == product && m.Price == 20m);
        var label = Unique("Mesa");
        var tab = await staff.OpenTableAsync(staffId, token, label);
        // Opening a label the same waiter already holds returns the existing tab.
        Assert.Equal(tab, await staff.OpenTableAsync(staffId, token, label));   // re-opening my own table returns the same tab
        var key = Guid.NewGuid();
        // The caller passes the version it saw (1); each change returns the next one (2).
        Assert.Equal(2, await staff.AddLineAsync(key, staffId, token, tab, 1, product, 2, 0m));
        Assert.Equal(2, await staff.AddLineAsync(key, staffId, token, tab, 1, product, 2, 0m));  // lost reply retried: applied once

        var row = Assert.Single(await staff.TablesAsync(staffId, token), t => t.Id == tab);
        // Total 40 = 2 × 20; the replay left the version at 2.
        Assert.Equal((label, 2, 40.00m), (row.Table, row.Version, row.Total));
        // Stock falls from 5 to 3 without any confirmation step.
        Assert.Equal(3m, await FloorData.AvailableAsync(Cs, product));   // staff lines are final: stock left at once

        var receipt = await staff.MiniCloseAsync(staffId, token, tab);
        Assert.Equal((label, 2, 40.00m), (receipt.Table, receipt.Version, receipt.Total));
        var line = Assert.Single(receipt.Lines);
        Assert.Equal((2, 20m, product), (line.Quantity, line.UnitPrice, line.ProductId));
        // A mini-close does not request payment.
        Assert.Null(receipt.PaymentRequestedUtc);
    }

    [Fact]
    public async Task AddingALineRejectsAStaleVersionAnotherWaitersTableAndMissingStock()
    {
        var (staffId, _, pin) = await TestData.StaffAsync(Cs);
        var other = await TestData.StaffAsync(Cs);
        var product = (await TestData.ProductAsync(Cs, 1)).Id;
        var staff = new ServiceStaffService(Cs);
        var token = (await staff.StartSessionAsync(staffId, pin, default, Unique("LAN")))!.Value;
        var otherToken = (await staff.StartSessionAsync(other.Id, other.Pin, default, Unique("LAN")))!.Value;
        var tab = await staff.OpenTableAsync(staffId, token, Unique("Mesa"));

        // The tab is at version 1, so an expected version of 7 gets 54972.
        var stale = await Assert.ThrowsAsync<SqlException>(() => staff.AddLineAsync(Guid.NewGuid(), staffId, token, tab, 7, product, 1, 0m));
        Assert.Equal(54972, SqlNumber(stale));
        // A line on another waiter's tab gets 54971.
        var foreign = await Assert.ThrowsAsync<SqlException>(() => staff.AddLineAsync(Guid.NewGuid(), other.Id, otherToken, tab, 1, product, 1, 0m));
        Assert.Equal(54971, SqlNumber(foreign));
        // Asking for 2 units when only 1 is in stock gets 54960.
        var empty = await Assert.ThrowsAsync<SqlException>(() => staff.AddLineAsync(Guid.NewGuid(), staffId, token, tab, 1, product, 2, 0m));
        Assert.Equal(54960, SqlNumber(empty));
        await staff.EndSessionAsync(token);
        var ended = await Assert.ThrowsAsync<SqlException>(() => staff.TablesAsync(staffId, token));
        Assert.Equal(54607, SqlNumber(ended));
        // None of the rejected adds took stock.
        Assert.Equal(1m, await FloorData.AvailableAsync(Cs, product));
    }

    // Job 11: touch sign-in by PIN alone and sign-out.
    [Fact]
    public async Task TouchOperatorSignsInByPinAndOutAgain()
    {
        var (staffId, _, pin) = await TestData.StaffAsync(Cs);
        var touch = new ServiceTouchService(Cs);
        var terminal = Unique("T");
        // A reversed PIN plus one extra digit is always longer than the real PIN, so it can never
        // match.
        Assert.Null(await touch.LoginByPinAsync(terminal, new string(pin.Reverse().ToArray()) + "7"));
        var op = await touch.LoginByPinAsync(terminal, pin);
        Assert.NotNull(op);
        Assert.Equal(staffId, op.Id);
        await touch.AvailableAsync(op);
        await touch.LogoutAsync(op.Token);
        // After logout the same operator token is refused.
        var ex = await Assert.ThrowsAsync<SqlException>(() => touch.AvailableAsync(op));
        Assert.Equal(54607, SqlNumber(ex));
    }

    // Job 12: touch ordering — tables, menu, open, add product (draft), detail, remove draft, confirm, outcome.
    [Fact]
    public async Task TouchOrdersAsDraftsThatAreConfirmedOrRemoved()
    {
        var (staffId, _, pin) = await TestData.StaffAsync(Cs);
        var op = await TouchLoginAsync(pin);
        var product = (await TestData.ProductAsync(Cs, 3)).Id;
        var label = await FloorData.VenueTableAsync(Cs);
        var touch = new ServiceTouchService(Cs);

        // Before it is opened, the table is listed as LIBRE.
        Assert.Equal("LIBRE", Assert.Single(await touch.AvailableAsync(op), t => t.Table == label).State);
        Assert.Contains(await touch.MenuAsync(op), p => p.Id == product && p.Price == 20m);
        var tab = await touch.OpenTableAsync(op, label, "Ana");
        var mine = Assert.Single(await touch.AvailableAsync(op), t => t.Table == label);
        // A tab opened by this operator shows as MIA at version 1 and carries the alias.
        Assert.Equal(("MIA", tab, 1, "Ana"), (mine.State, mine.TabId!.Value, mine.Version, mine.CustomerAlias));

        var kept = Guid.NewGuid();
        Assert.Equal(2, await touch.AddTouchAsync(kept, op, tab, 1, product, 1, 0m));
        Assert.Equal(3, await touch.AddTouchAsync(Guid.NewGuid(), op, tab, 2, product, 1, 0m));
        Assert.Equal(3m, await FloorData.AvailableAsync(Cs, product));   // drafts consume nothing
        var detail = await touch.DetailAsync(op, tab);
        Assert.All(detail, l => Assert.True(l.CanRemove));
        var removeKey = Guid.NewGuid();
        // Removing the second draft at version 3 gives version 4; the replay returns 4 again.
        Assert.Equal(4, await touch.RemoveDraftAsync(removeKey, op, tab, detail[1].Id, 3));
        Assert.Equal(4, await touch.RemoveDraftAsync(removeKey, op, tab, detail[1].Id, 3));   // replay

        // Confirms every draft of this operator; stock then drops 3 → 2 for the one kept unit.
        await touch.ConfirmDraftsAsync(op);
        Assert.Equal(2m, await FloorData.AvailableAsync(Cs, product));
        var confirmed = Assert.Single(await touch.DetailAsync(op, tab));
        Assert.False(confirmed.CanRemove);
        Assert.Equal(5, Assert.Single(await touch.AvailableAsync(op), t => t.Table == label).Version);
        // Once confirmed, a line cannot be removed as a draft: 54974.
        var notDraft = await Assert.ThrowsAsync<SqlException>(() => touch.RemoveDraftAsync(Guid.NewGuid(), op, tab, confirmed.Id, 5));
        Assert.Equal(54974, SqlNumber(notDraft));

        var outcome = await touch.OrderOutcomeAsync(op, kept);
        // The outcome for a key gives the tab, the version sent, product, quantity, price and the
        // resulting version.
        Assert.Equal(new TouchOrderOutcome(tab, 1, product, 1, 0m, 2), outcome);
        Assert.Null(await touch.OrderOutcomeAsync(op, Guid.NewGuid()));
    }

    [Fact]
    public async Task TouchDraftsHoldStockSoTheLastUnitCannotBePromisedTwice()
    {
        var (op, tab, product, _) = await TouchTableWithProductAsync(1);
        var touch = new ServiceTouchService(Cs);
        Assert.Equal(2, await touch.AddTouchAsync(Guid.NewGuid(), op, tab, 1, product, 1, 0m));
        // The first draft holds the only unit, so a second draft of the same product is refused.
        await Assert.ThrowsAsync<TouchProductUnavailableException>(() => touch.AddTouchAsync(Guid.NewGuid(), op, tab, 2, product, 1, 0m));
    }

    // Job 13: link a tracked bottle, customer alias, transfer to another waiter by PIN.
    [Fact]
    public async Task TouchLinksABottleSetsTheAliasAndHandsTheTableOver()
    {
        var (op, tab, product, name) = await TouchTableWithProductAsync(2);
        var receiver = await TestData.StaffAsync(Cs);
        var touch = new ServiceTouchService(Cs);
        var code = await FloorData.BottleCodeAsync(Cs, product);
        Assert.Equal(2, await touch.AddTouchAsync(Guid.NewGuid(), op, tab, 1, product, 1, 0m));
        await touch.ConfirmDraftsAsync(op);

        // An unknown code gets 54952.
        var unknown = await Assert.ThrowsAsync<SqlException>(() => touch.ScanBottleAsync(op, tab, 3, "NOPE-" + code, false));
        Assert.Equal(54952, unknown.Number);
        // Confirming moved the tab to version 3, so version 2 is stale (54954). The lower-case
        // code is still matched.
        var stale = await Assert.ThrowsAsync<SqlException>(() => touch.ScanBottleAsync(op, tab, 2, code.ToLowerInvariant(), false));
        Assert.Equal(54954, stale.Number);
        // Linking the bottle moves the tab from version 3 to 4.
        var link = await touch.ScanBottleAsync(op, tab, 3, code.ToLowerInvariant(), false);
        Assert.True(link.WasLinked);
        Assert.Equal(name, link.Name);
        var other = await touch.OpenTableAsync(op, Unique("M"), null);
        // A code already linked to another tab gets 54953.
        var taken = await Assert.ThrowsAsync<SqlException>(() => touch.ScanBottleAsync(op, other, 1, code, false));
        Assert.Equal(54953, taken.Number);
        Assert.False((await touch.ScanBottleAsync(op, tab, 4, code, true)).WasLinked);

        // The alias is stored trimmed, and setting it moves the version to 5.
        await touch.SetCustomerAliasAsync(op, tab, "  Mesa de Luis ");
        var row = Assert.Single(await touch.AvailableAsync(op), t => t.TabId == tab);
        Assert.Equal(("Mesa de Luis", 5), (row.CustomerAlias, row.Version));

        // The table goes to the waiter who owns the receiver PIN; the version moves from 5 to 6.
        var moved = await touch.TransferByReceiverPinAsync(Guid.NewGuid(), op, tab, 5, receiver.Pin, Unique("LAN"));
        Assert.Equal(6, moved);
        // To the previous waiter the table now shows as OCUPADA, and its detail is refused with
        // 54971.
        Assert.Equal("OCUPADA", Assert.Single(await touch.AvailableAsync(op), t => t.TabId == tab).State);
        var notMine = await Assert.ThrowsAsync<SqlException>(() => touch.DetailAsync(op, tab));
        Assert.Equal(54971, notMine.Number);
        var again = await TouchLoginAsync(receiver.Pin);
        Assert.Equal("MIA", Assert.Single(await touch.AvailableAsync(again), t => t.TabId == tab).State);
    }

    // Job 14: touch request payment (pre-bill) and mini-close; afterwards nothing more can be added.
    [Fact]
    public async Task TouchRequestsPaymentAndTheTabTakesNoMoreItems()
    {
        var (op, tab, product, _) = await TouchTableWithProductAsync(5);
        var touch = new ServiceTouchService(Cs);
        Assert.Equal(2, await touch.AddTouchAsync(Guid.NewGuid(), op, tab, 1, product, 1, 0m));
        Assert.Equal(3, await touch.AddTouchAsync(Guid.NewGuid(), op, tab, 2, product, 1, 0m));
        await touch.ConfirmDraftsAsync(op);

        // After confirmation the tab is at version 4, so version 3 gets 54978.
        var stale = await Assert.ThrowsAsync<SqlException>(() => touch.RequestPaymentAsync(op, tab, 3));
        Assert.Equal(54978, stale.Number);
        var bill = await touch.RequestPaymentAsync(op, tab, 4);
        // Total 40 = 2 lines × 20. Requesting payment does not change the version.
        Assert.Equal((4, 40.00m, 2), (bill.Version, bill.Total, bill.Lines.Count));
        Assert.NotNull(bill.PaymentRequestedUtc);
        // A retry keeps the first request timestamp.
        Assert.Equal(bill.PaymentRequestedUtc, (await touch.RequestPaymentAsync(op, tab, 4)).PaymentRequestedUtc);   // retry
        Assert.True(Assert.Single(await touch.AvailableAsync(op), t => t.TabId == tab).PaymentRequested);

        // Once payment has been requested, adding lines throws.
        await Assert.ThrowsAsync<TouchPaymentPendingException>(() => touch.AddTouchAsync(Guid.NewGuid(), op, tab, 4, product, 1, 0m));
        var mini = await new ServiceStaffService(Cs).MiniCloseAsync(op.Id, op.Token, tab);
        Assert.Equal((40.00m, bill.PaymentRequestedUtc), (mini.Total, mini.PaymentRequestedUtc));
    }

    // Job 40: board, move a line, split by quantity and by amount, merge, bar tickets.
    [Fact]
    public async Task TablesAreSplitMergedAndTheBarWorksItsTickets()
    {
        var (staffId, _, pin) = await TestData.StaffAsync(Cs);
        var product = (await TestData.ProductAsync(Cs, 10)).Id;
        var staff = new ServiceStaffService(Cs);
        var ops = new TableOperationsService(Cs);
        var token = (await staff.StartSessionAsync(staffId, pin, default, Unique("LAN")))!.Value;
        var a = await staff.OpenTableAsync(staffId, token, Unique("A"));
        var b = await staff.OpenTableAsync(staffId, token, Unique("B"));
        // Tab a gets 3 units (60) and then 1 unit (20), a total of 80.
        Assert.Equal(2, await staff.AddLineAsync(Guid.NewGuid(), staffId, token, a, 1, product, 3, 0m));
        Assert.Equal(3, await staff.AddLineAsync(Guid.NewGuid(), staffId, token, a, 2, product, 1, 0m));
        var lines = await ops.DetailAsync(staffId, token, a);

        var moveKey = Guid.NewGuid();
        // Moves the 1-unit line to b; a goes 3 → 4 and b goes 1 → 2.
        Assert.Equal((4, 2), await ops.SplitLineAsync(moveKey, staffId, token, a, b, lines[1].Id, 3, 1));
        Assert.Equal((4, 2), await ops.SplitLineAsync(moveKey, staffId, token, a, b, lines[1].Id, 3, 1));   // replay
        // Version 3 for a is now stale.
        var stale = await Assert.ThrowsAsync<SqlException>(() => ops.SplitQuantityAsync(Guid.NewGuid(), staffId, token, a, b, lines[0].Id, 1, 3, 2));
        Assert.Equal(54972, stale.Number);
        // Moves 1 of the 3 units to b; a goes 4 → 5 and b goes 2 → 3.
        var part = await ops.SplitQuantityAsync(Guid.NewGuid(), staffId, token, a, b, lines[0].Id, 1, 4, 2);
        // Moves 2.50 of the line's amount to b; a goes 5 → 6 and b goes 3 → 4.
        var share = await ops.SplitExactAmountAsync(Guid.NewGuid(), staffId, token, a, b, lines[0].Id, 2.50m, 5, 3);
        Assert.NotEqual(part, share);

        var board = await ops.BoardAsync(staffId, token);
        var ra = Assert.Single(board, r => r.Id == a);
        var rb = Assert.Single(board, r => r.Id == b);
        // a = 60 − 20 − 2.50 = 37.50; b = 20 + 20 + 2.50 = 42.50. The sum stays 80.
        Assert.Equal((6, 37.50m, 2), (ra.Version, ra.Total, ra.Lines));
        Assert.Equal((4, 42.50m, 3), (rb.Version, rb.Total, rb.Lines));
        Assert.Equal(3, await ops.MergeTablesAsync(Guid.NewGuid(), staffId, token, b, a, 4, 6));
        Assert.DoesNotContain(await ops.BoardAsync(staffId, token), r => r.Id == b);
        Assert.Equal(80.00m, Assert.Single(await staff.TablesAsync(staffId, token), t => t.Id == a).Total);
        // Only the 4 units added took stock: 10 − 4 = 6.
        Assert.Equal(6m, await FloorData.AvailableAsync(Cs, product));   // splits never touch stock

        var tickets = (await ops.AuthorizedTicketsAsync(staffId, token)).Where(t => t.TabId == a).ToList();
        Assert.Equal(2, tickets.Count);
        var first = tickets[0];
        Assert.Equal(("PENDIENTE", 3, product), (first.State, first.Quantity, lines.Single(l => l.Id == first.LineId).ProductId));
        await ops.AuthorizeTicketPrintAsync(staffId, token, first.Id);
        // The caller names the state it expects the ticket to be in.
        await ops.AdvanceTicketAuthorizedAsync(staffId, token, first.Id, "PENDIENTE");
        // The ticket is no longer PENDIENTE, so the same advance gets 54975.
        var raced = await Assert.ThrowsAsync<SqlException>(() => ops.AdvanceTicketAuthorizedAsync(staffId, token, first.Id, "PENDIENTE"));
        Assert.Equal(54975, raced.Number);
        await ops.AdvanceTicketAuthorizedAsync(staffId, token, first.Id, "PREPARANDO");
        // After PREPARANDO the ticket leaves the authorized list.
        Assert.DoesNotContain(await ops.AuthorizedTicketsAsync(staffId, token), t => t.Id == first.Id);
    }
}

/// <summary>Service-floor data makers (straight SQL on tables other areas own): venue tables, coded bottles, stock left.
/// Also used by the cashier tests; staff and products come from <see cref="TestData"/>.</summary>
static class FloorData
{
    /// <summary>An individually coded bottle of the product's first lot (as registered at reception).</summary>
    public static async Task<string> BottleCodeAsync(string cs, int productId)
    {
        // The code is in upper case, as the stored codes are in InventoryTests.
        var code = "BOT-" + Guid.NewGuid().ToString("N")[..10].ToUpperInvariant();
        // Takes the product's lowest lot id. A product with no lot inserts no row, yet the code is
        // still returned.
        await TestData.ScalarAsync(cs,
            "INSERT dbo.InventoryBottleCodes(Code, ProductId, LotId, OperationKey) SELECT TOP (1) @c, @p, Id, NEWID() FROM dbo.InventoryLots WHERE ProductId = @p ORDER BY Id;",
            ("@c", code), ("@p", productId));
        return code;
    }

    /// <summary>A venue table in a zone of its own; returns its label.</summary>
    public static async Task<string> VenueTableAsync(string cs)
    {
        var label = "Terraza " + Guid.NewGuid().ToString("N")[..8];
        // SCOPE_IDENTITY, in the same batch, gives the zone just inserted.
        await TestData.ScalarAsync(cs,
            "INSERT dbo.ServiceVenueZones(Name) VALUES (@z); INSERT dbo.ServiceVenueTables(TableLabel, ZoneId, Capacity) VALUES (@t, CAST(SCOPE_IDENTITY() AS int), 4);",
            ("@z", "Zona " + label), ("@t", label));
        return label;
    }

    public static async Task<decimal> AvailableAsync(string cs, int productId) =>
        Convert.ToDecimal(await TestData.ScalarAsync(cs, "SELECT dbo.QuarilioAvailableUnits(@id)", ("@id", productId)));

    public static async Task<string> ProductNameAsync(string cs, int productId) =>
        (string)(await TestData.ScalarAsync(cs, "SELECT Name FROM dbo.Products WHERE Id = @id", ("@id", productId)))!;
}
