/*
 * Runs the reporting and bottle-return history services against the database shared by the sql
 * collection. The tests show that a paid, discounted tab with a commissioned waiter reaches every
 * report figure, and that reports refuse callers who lack an administrator session. Because tests
 * share one database, assertions filter by the ids each test created or use at-least bounds on
 * totals that other tests also feed. Refusals are checked as a single SQL error numbered 54607,
 * which SqlNumber extracts.
 */
using GalraVia.Inventario.Services;
using Microsoft.Data.SqlClient;

namespace Quarilio.Tests;

[Collection("sql")]
public sealed class ReportsTests(SqlFixture db)
{
    string Cs => db.ConnectionString;

    /// <summary>
    /// Assert.Single also proves that exactly one SQL error was raised.
    /// </summary>
    static int SqlNumber(SqlException ex) => Assert.Single(ex.Errors.Cast<SqlError>()).Number;

    // Job 24: a paid tab (with a discount and a commissioned waiter) shows up in every figure of the period report.
    [Fact]
    public async Task PaidTabShowsUpInTheReportFiguresAndTheDiscountHistory()
    {
        var tab = await CashierTests.WaiterTabAsync(Cs, 8m, 2);
        // The waiter is switched to 10 % commission before payment; 10 % of the 15 net is the 1.5
        // estimated commission checked below.
        await TestData.ScalarAsync(Cs, "UPDATE dbo.ServiceStaff SET CompensationMode = N'COMISION', CommissionPercent = 10 WHERE Id = @id", ("@id", tab.StaffId));
        var c = await CashierTests.CashierAsync(Cs);
        var shift = await CashierTests.OpenShiftAsync(Cs, c);
        var key = Guid.NewGuid();
        // The discount is approved first for the same operation key, tab and shift that PayAsync
        // uses, and its token is handed to the payment.
        var approval = await new InventoryAccess(Cs).ApproveDiscountAsync(c.Id, c.Name, c.Password,
            new DiscountAuthorization(key, tab.Id, 2, shift, 1m, "ZELLE", 15m, c.Token), default);
        // The 16 original total minus the discount of 1 leaves 15 collected by Zelle.
        var sale = await new RegisterTabService(Cs).PayAsync(key, tab.Id, 2, shift, c.Id, c.Name, "ZELLE", 15m, default,
            null, null, 15m, "ZL-9", 1m, approval!.Token, c.Token);

        var admin = await TestData.UserAsync(Cs, primaryAdmin: true);
        var adminToken = (await TestData.SignInAsync(Cs, admin.UserName, admin.Password)).Token;
        var now = DateTime.UtcNow;
        // The window runs from an hour before now to an hour after, and the service carries the
        // administrator's sign-in token.
        var report = await new ReportsService(Cs, adminToken).ReadAsync(admin.Id, now.AddHours(-1), now.AddHours(1));

        // At-least bounds are used because other tests in the collection add sales to the same
        // period.
        Assert.True(report.Summary.SaleCount >= 1 && report.Summary.NetZelle >= 15m && report.Summary.Discounts >= 1m);
        var product = Assert.Single(report.Products, p => p.ProductId == tab.Product);
        // Two units make a gross of 16 for the product before the discount.
        Assert.Equal((2L, 16m, 0L), (product.Units, product.Gross, product.LegacyLines));
        var cashier = Assert.Single(report.Cashiers, x => x.UserId == c.Id);
        Assert.Equal((1L, 15m, 0m, 15m, 1m), (cashier.SaleCount, cashier.Gross, cashier.Refunds, cashier.Net, cashier.Discounts));
        var commission = Assert.Single(report.Commissions, x => x.StaffId == tab.StaffId);
        Assert.Equal((15m, 1.5m), (commission.NetAttributed, commission.EstimatedCommission));
        // The shift is never closed in this test, yet it is still listed in the report.
        Assert.Contains(report.Shifts, s => s.Id == shift && s.ClosedUtc is null);
        Assert.Contains(report.Days, d => d.Gross >= 15m && d.NetZelle >= 15m);
        Assert.Equal(0L, report.Warnings.SalesWithoutCommissionSnapshot);

        // DiscountsAsync is built without a token and relies on the application session started
        // here.
        await ApplicationSession.StartAsync(admin.UserName, admin.Password, Cs);
        var discount = Assert.Single(await new ReportsService(Cs).DiscountsAsync(now.AddHours(-1), now.AddHours(1)), d => d.SaleId == sale);
        Assert.Equal((tab.Table, 16m, 1m, 15m), (discount.Table, discount.OriginalTotal, discount.Discount, discount.Collected));
    }

    [Fact]
    public async Task ReportsNeedAnAdministratorSessionOnTheReportConnection()
    {
        var c = await CashierTests.CashierAsync(Cs);
        var now = DateTime.UtcNow;
        // A cashier's token on the report connection is refused by the server.
        var denied = await Assert.ThrowsAsync<SqlException>(() => new ReportsService(Cs, c.Token).ReadAsync(c.Id, now.AddDays(-1), now));
        Assert.Equal(54607, SqlNumber(denied));

        // Without the session context of OpenReportConnectionAsync the procedure itself refuses.
        await using var conn = new SqlConnection(Cs);
        await conn.OpenAsync();
        // The procedure is called directly on a plain connection, with the same parameters the
        // service supplies.
        await using var q = new SqlCommand("dbo.QuarilioReportsRead", conn) { CommandType = System.Data.CommandType.StoredProcedure };
        q.Parameters.AddWithValue("@AdminUserId", c.Id);
        q.Parameters.AddWithValue("@FromUtc", now.AddDays(-1));
        q.Parameters.AddWithValue("@ToUtc", now);
        q.Parameters.AddWithValue("@TimeZone", "UTC");
        Assert.Equal(54607, SqlNumber(await Assert.ThrowsAsync<SqlException>(() => q.ExecuteNonQueryAsync())));

        await ApplicationSession.StartAsync(c.Name, c.Password, Cs);   // a cashier has no module.reportes
        Assert.Equal(54607, SqlNumber(await Assert.ThrowsAsync<SqlException>(() => new ReportsService(Cs).DiscountsAsync(now.AddDays(-1), now))));
        // Bottle-return history is refused under the same cashier session.
        Assert.Equal(54607, SqlNumber(await Assert.ThrowsAsync<SqlException>(() => new BottleTrackingService(Cs).HistoryAsync(now.AddDays(-1), now))));
    }

    // Job 18/24: the bottle-return history lists refunds of paid sales and returns from open tabs.
    [Fact]
    public async Task BottleReturnHistoryListsOpenTabReturns()
    {
        var tab = await CashierTests.WaiterTabAsync(Cs, 12m, 2);
        var c = await CashierTests.CashierAsync(Cs);
        var shift = await CashierTests.OpenShiftAsync(Cs, c);
        var barcode = (string)(await TestData.ScalarAsync(Cs, "SELECT Barcode FROM dbo.Products WHERE Id = @id", ("@id", tab.Product)))!;
        var admin = await TestData.UserAsync(Cs, primaryAdmin: true);
        await ApplicationSession.StartAsync(admin.UserName, admin.Password, Cs);   // the service's own session signs, not this one
        var bottles = new BottleTrackingService(Cs, c.Token);
        // Matches the product's barcode against the open tab; the null-forgiving operator assumes
        // the product is on the tab.
        var match = (await bottles.MatchOpenAsync(tab.Id, barcode))!;
        // The return uses a fresh operation key, the tab as currently read and the cashier's open
        // shift.
        await bottles.ReturnOpenAsync(Guid.NewGuid(), await new RegisterTabService(Cs, c.Token).GetAsync(tab.Id), match, "Sellada", "No la quiso", shift);

        var now = DateTime.UtcNow;
        // A service built with the cashier's token cannot read history, even though an
        // administrator application session is active.
        Assert.Equal(54607, SqlNumber(await Assert.ThrowsAsync<SqlException>(() => bottles.HistoryAsync(now.AddHours(-1), now.AddHours(1)))));
        // Without a token, the service lists the return under the administrator's session; the row
        // is chosen by waitress because other tests add rows.
        var row = Assert.Single(await new BottleTrackingService(Cs).HistoryAsync(now.AddHours(-1), now.AddHours(1)), h => h.Staff == tab.Waitress);
        // The barcode comes back uppercased, condition and note are joined with a middle dot, and
        // the cashier name is prefixed with Nombre.
        Assert.Equal((barcode.ToUpperInvariant(), 12m, "Sellada · No la quiso", "Nombre " + c.Name), (row.Barcode, row.Amount, row.Reason, row.Cashier));
        Assert.Contains(tab.Table, row.Account);
    }
}
