/*
 * Drives the staff, venue and compensation services against the database shared by the sql
 * collection. It covers the anonymous staff directory, PIN sessions, earnings and settlement
 * reads, table reservations, pay-policy changes, staff registration and administration. Staff
 * calls carry a PIN session token from PinSessionAsync. Administrative calls use either a sign-in
 * token given to the service or an application session that is ended in a finally block, so later
 * calls do not inherit it. Refusals are checked as one SQL error number, and Unique adds random
 * suffixes so rows from different tests never collide.
 */
using GalraVia.Inventario.Services;
using Microsoft.Data.SqlClient;

namespace Quarilio.Tests;

[Collection("sql")]
public sealed class StaffVenueTests(SqlFixture db)
{
    string Cs => db.ConnectionString;

    /// <summary>
    /// Appends the first ten hex digits of a new Guid, so repeated runs against the same database
    /// create distinct names, labels and LAN values.
    /// </summary>
    static string Unique(string prefix) => prefix + " " + Guid.NewGuid().ToString("N")[..10];

    static int SqlNumber(SqlException ex) => Assert.Single(ex.Errors.Cast<SqlError>()).Number;

    /// <summary>
    /// SetPhotoAsync accepts these bytes under the image/png content type, and GetPhotoAsync
    /// returns them unchanged.
    /// </summary>
    static readonly byte[] Png = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 13, 0x49, 0x48, 0x44, 0x52];

    /// <summary>
    /// A null reply means the PIN was refused; it is turned into an exception so a failed sign-in
    /// stops the test at once.
    /// </summary>
    async Task<Guid> PinSessionAsync(int staffId, string pin) =>
        await new ServiceStaffService(Cs).StartSessionAsync(staffId, pin, default, Unique("LAN")) ?? throw new InvalidOperationException("PIN rechazado");

    /// <summary>A waitress on 10 % commission and a counter sale of 2 × 20 attributed to her by the cashier (05_cashier snapshots the policy).</summary>
    async Task<(int StaffId, string Pin, long SaleId)> CommissionSaleAsync()
    {
        var staff = await TestData.StaffAsync(Cs);
        // Commission is set to 10 % with tips on before the sale, so the sale's policy snapshot
        // gives a commission of 4 on 40.
        await TestData.ScalarAsync(Cs, "UPDATE dbo.ServiceStaff SET CompensationMode = N'COMISION', CommissionPercent = 10, TipsEnabled = 1 WHERE Id = @id", ("@id", staff.Id));
        var cashier = await CashierTests.CashierAsync(Cs);
        var shift = await CashierTests.OpenShiftAsync(Cs, cashier);
        var product = await TestData.ProductAsync(Cs, 5m);
        // A cash sale of 40 for two units, attributed by passing the staff member's name as the
        // last argument.
        var sale = await new RegisterService(Cs).PostSaleAsync(new RegisterSaleRequest(Guid.NewGuid(), shift, cashier.Id, cashier.Name, "EFECTIVO", 40m,
            [new RegisterLine(product.Id, 2)], null, staff.Name));
        // One Zelle tip of 5 with 2 settled, so later reads show 5 assigned and 3 pending.
        await TestData.ScalarAsync(Cs, "INSERT dbo.ServiceTipAllocations(StaffId, SaleId, Reference, Channel, Assigned, Settled) VALUES (@s, @sale, N'ZL-1', N'ZELLE', 5, 2)",
            ("@s", staff.Id), ("@sale", sale));
        return (staff.Id, staff.Pin, sale);
    }

    // Job 7: the anonymous directory lists active staff by name only; the PIN opens a staff session.
    [Fact]
    public async Task DirectoryListsActiveStaffAndThePinOpensASession()
    {
        var staff = await TestData.StaffAsync(Cs);
        // Private columns are filled in so the directory can be shown to hide them.
        await TestData.ScalarAsync(Cs, "UPDATE dbo.ServiceStaff SET Phone = N'809-555-0100', CompensationMode = N'COMISION', CommissionPercent = 8 WHERE Id = @id", ("@id", staff.Id));
        var service = new ServiceStaffService(Cs);

        var row = Assert.Single(await service.ListAsync(), x => x.Id == staff.Id);
        Assert.Equal((staff.Name, (string?)null, "NORMAL", 0m, true), (row.Name, row.Phone, row.Mode, row.Commission, row.Active));   // private columns stay neutral

        Assert.NotNull(await service.StartSessionAsync(staff.Id, staff.Pin, default, Unique("LAN")));
        // The wrong PIN always differs from the real one; a refused PIN returns null instead of
        // throwing.
        Assert.Null(await service.StartSessionAsync(staff.Id, staff.Pin == "12345678" ? "87654321" : "12345678", default, Unique("LAN")));
    }

    // Job 9: the waitress reads her own earnings with her PIN session; another member's session cannot read them.
    [Fact]
    public async Task EmployeeReadsHerOwnEarningsWithHerPinSessionOnly()
    {
        var (staffId, pin, sale) = await CommissionSaleAsync();
        var token = await PinSessionAsync(staffId, pin);
        var service = new ServiceStaffService(Cs);
        var now = DateTime.UtcNow;

        // The staff token authorizes this read, so the administrator id is null; the policy-change
        // test uses the reverse.
        var report = await service.CompensationReportAsync(staffId, token, null, now.AddDays(-30), now.AddMinutes(1));
        Assert.Equal(("COMISION", 10m, true), (report.Employee.Mode, report.Employee.Commission, report.Employee.TipsEnabled));
        var line = Assert.Single(report.Sales);
        // With no refunds, 10 % of 40 net gives the estimated commission of 4.
        Assert.Equal((sale, 40m, 0m, 40m, 4m), (line.SaleId, line.Gross, line.Refunded, line.Net, line.EstimatedCommission));
        Assert.Empty(report.Shares);
        // The single inserted tip allocation of 5 counts in both the period and the full history.
        Assert.Equal(new ServiceTipSummary(5m, 1), report.PeriodTips);
        Assert.Equal(new ServiceTipSummary(5m, 1), report.HistoricalTips);
        Assert.Empty(report.History);
        Assert.Equal(0L, report.UnverifiedAttributions);

        var other = await TestData.StaffAsync(Cs);
        var otherToken = await PinSessionAsync(other.Id, other.Pin);
        // A valid token belonging to another member is refused for this staff id.
        var denied = await Assert.ThrowsAsync<SqlException>(() => service.CompensationReportAsync(staffId, otherToken, null, now.AddDays(-30), now.AddMinutes(1)));
        Assert.Equal(54607, SqlNumber(denied));
    }

    // Job 38: shift summary — sales net of refunds, commission, external tips and the settlement; an ended session reads nothing.
    [Fact]
    public async Task ShiftSummaryNetsRefundsAndAddsTipsToTheSettlement()
    {
        var (staffId, pin, sale) = await CommissionSaleAsync();
        // Inserts a refund of 10 against the sale directly, copying its shift and cashier and
        // using the cashier as supervisor.
        await TestData.ScalarAsync(Cs, """
            INSERT dbo.RegisterRefunds(SaleId, ShiftId, CashierUserId, CashierUserName, SupervisorUserId, SupervisorUserName, CashAmount, CardAmount,
                ZelleAmount, Amount, Reason, OperationKey, CreatedUtc)
            SELECT Id, ShiftId, CashierUserId, CashierUserName, CashierUserId, CashierUserName, 10, 0, 0, 10, N'Botella devuelta', NEWID(), SYSUTCDATETIME()
            FROM dbo.RegisterSales WHERE Id = @sale
            """, ("@sale", sale));
        var token = await PinSessionAsync(staffId, pin);
        var service = new ServiceStaffService(Cs);
        // The window reaches a minute ahead so rows stamped just now fall inside it.
        var (from, to) = (DateTime.UtcNow.AddHours(-1), DateTime.UtcNow.AddMinutes(1));

        var statement = await service.EarningsStatementAsync(staffId, token, from, to);
        var row = Assert.Single(statement.Sales);
        // 40 gross minus 10 refunded leaves 30 net, and 10 % of that gives a commission of 3.
        Assert.Equal((sale, 40m, 10m, 30m, 3m), (row.SaleId, row.Gross, row.Refunds, row.Net, row.Commission));
        var tip = Assert.Single(statement.Tips);
        Assert.Equal((sale, "ZL-1", "ZELLE", 5m, 3m), (tip.SaleId, tip.Reference, tip.Channel, tip.Assigned, tip.Pending));
        // The last figure, 8, is the commission of 3 plus the 5 of assigned tips.
        Assert.Equal(new PersonalSettlement(30m, 3m, 5m, 8m), await service.SettlementAsync(staffId, token, from, to));

        await service.EndSessionAsync(token);
        // After the session ends, the same token is refused.
        Assert.Equal(54607, SqlNumber(await Assert.ThrowsAsync<SqlException>(() => service.EarningsStatementAsync(staffId, token, from, to))));
    }

    // Job 10: venue board, a reservation that blocks overlaps and capacity, and its one-way status change.
    [Fact]
    public async Task WaitressReservesAFreeTableAndMarksTheReservationOnce()
    {
        // Adding tables needs a module.personal application session, which is ended in finally so
        // the staff calls below run without it.
        var admin = await TestData.RoleUserAsync(Cs, "module.personal");
        var label = Unique("Terraza");
        await ApplicationSession.StartAsync(admin.UserName, admin.Password, Cs);
        try
        {
            var administration = new StaffAdministrationService(Cs);
            await administration.AddTableAsync(label, Unique("Patio"), 4);
            // A second table with the same label is refused, even in another zone.
            Assert.Equal(51424, SqlNumber(await Assert.ThrowsAsync<SqlException>(() => administration.AddTableAsync(label, "Otra zona", 2))));
        }
        finally { await ApplicationSession.EndAsync(Cs); }

        var staff = await TestData.StaffAsync(Cs);
        var token = await PinSessionAsync(staff.Id, staff.Pin);
        var venue = new VenueService(Cs);
        // The board row is found by its unique label; a new table starts free and unblocked with
        // its capacity of 4.
        var table = Assert.Single(await venue.BoardAsync(staff.Id, token), x => x.Table == label);
        Assert.Equal((4, false, "LIBRE"), (table.Capacity, table.Blocked, table.State));

        var start = DateTime.UtcNow.AddMinutes(30);
        // Reserves from 30 minutes ahead for two hours for three guests; the last two values come
        // back as deposit required and minimum spend.
        var id = await venue.ReserveAsync(staff.Id, token, table.Id, "Familia Pérez", "809-555-0199", start, start.AddHours(2), 3, "Cumpleaños", 10m, 50m);
        Assert.Equal("RESERVADA", Assert.Single(await venue.BoardAsync(staff.Id, token), x => x.Id == table.Id).State);
        var listed = Assert.Single(await venue.ReservationsAsync(staff.Id, token), x => x.Id == id);
        Assert.Equal((label, "Familia Pérez", 3, "RESERVADA", 10m, 50m), (listed.Table, listed.Customer, listed.Guests, listed.State, listed.DepositRequired, listed.MinimumSpend));

        // From one to three hours after start, this overlaps the first booking, which runs from
        // start to two hours after, so it is refused.
        Assert.Equal(51421, SqlNumber(await Assert.ThrowsAsync<SqlException>(() =>
            venue.ReserveAsync(staff.Id, token, table.Id, "Otro cliente", null, start.AddHours(1), start.AddHours(3), 2, null))));
        // Starting three hours after start, this does not overlap, but five guests exceed the
        // capacity of 4, so this refusal has its own number.
        Assert.Equal(51422, SqlNumber(await Assert.ThrowsAsync<SqlException>(() =>
            venue.ReserveAsync(staff.Id, token, table.Id, "Grupo grande", null, start.AddHours(3), start.AddHours(4), 5, null))));

        // The call names the expected current state, and RESERVADA matches, so the change to
        // ATENDIDA succeeds.
        await venue.ChangeStatusAsync(staff.Id, token, id, "RESERVADA", "ATENDIDA");
        Assert.Equal("ATENDIDA", Assert.Single(await venue.ReservationsAsync(staff.Id, token), x => x.Id == id).State);
        // Expecting RESERVADA fails once the state is ATENDIDA, so a reservation changes status
        // only once.
        Assert.Equal(51423, SqlNumber(await Assert.ThrowsAsync<SqlException>(() => venue.ChangeStatusAsync(staff.Id, token, id, "RESERVADA", "NO_SHOW"))));
    }

    // Job 26: the administrator changes a waitress's pay policy once (audited, replay-safe); stale or unauthorised changes fail.
    [Fact]
    public async Task AdministratorChangesThePayPolicyOnceWithAnAuditRow()
    {
        // The outsider below holds only inventory.products, so module.personal is the right that
        // decides access.
        var admin = await TestData.RoleUserAsync(Cs, "module.personal", "inventory.products");
        var session = await TestData.SignInAsync(Cs, admin.UserName, admin.Password);
        var staff = await TestData.StaffAsync(Cs);
        var service = new ServiceStaffService(Cs, session.Token);
        var employee = Assert.Single(await service.CompensationAdminEmployeesAsync(admin.Id), x => x.Id == staff.Id);
        Assert.Equal(("NORMAL", 0m, false), (employee.Mode, employee.Commission, employee.TipsEnabled));

        var key = Guid.NewGuid();
        const string reason = "Pasa a comisión por ventas en barra";
        // Passes the expected current policy (NORMAL, 0, tips off), the new one (COMISION, 12.5,
        // tips on), the administrator's credentials and a reason.
        await service.UpdateCompensationPolicyAsync(key, staff.Id, "NORMAL", 0m, false, "COMISION", 12.5m, true, admin.UserName, admin.Password, reason);
        await service.UpdateCompensationPolicyAsync(key, staff.Id, "NORMAL", 0m, false, "COMISION", 12.5m, true, admin.UserName, admin.Password, reason);   // lost reply retried

        var now = DateTime.UtcNow;
        var report = await service.CompensationReportAsync(staff.Id, null, admin.Id, now.AddDays(-30), now.AddMinutes(1));
        Assert.Equal(("COMISION", 12.5m, true), (report.Employee.Mode, report.Employee.Commission, report.Employee.TipsEnabled));
        // There is exactly one audit row despite the two calls, and it carries the first call's
        // operation key.
        var audit = Assert.Single(report.History);
        Assert.Equal(("NORMAL", "COMISION", 0m, 12.5m, (bool?)false, (bool?)true, reason, admin.Id, (Guid?)key),
            (audit.PreviousMode, audit.NewMode, audit.PreviousPercent, audit.NewPercent, audit.PreviousTipsEnabled, audit.NewTipsEnabled, audit.Reason, audit.AdminUserId, audit.OperationKey));

        // A new key with the old expected values no longer matches the stored COMISION 12.5
        // policy, so the change is refused as stale.
        var stale = await Assert.ThrowsAsync<SqlException>(() => service.UpdateCompensationPolicyAsync(Guid.NewGuid(), staff.Id, "NORMAL", 0m, false,
            "COMISION", 15m, true, admin.UserName, admin.Password, "Cambio sobre datos viejos"));
        Assert.Equal(51414, SqlNumber(stale));

        // The desktop path (SessionSettingsService) validates nothing client-side: the procedure rejects NORMAL with a percent.
        await ApplicationSession.StartAsync(admin.UserName, admin.Password, Cs);
        try
        {
            // The expected values match the stored policy, so the refusal comes from the new
            // values: NORMAL mode with 5 percent.
            var invalid = await Assert.ThrowsAsync<SqlException>(() => new SessionSettingsService(Cs).SavePolicyAsync(Guid.NewGuid(), staff.Id,
                "COMISION", 12.5m, true, "NORMAL", 5m, true, "Pago normal con porcentaje"));
            Assert.Equal(51410, SqlNumber(invalid));
        }
        finally { await ApplicationSession.EndAsync(Cs); }

        var outsider = await TestData.RoleUserAsync(Cs, "inventory.products");
        var outsiderSession = await TestData.SignInAsync(Cs, outsider.UserName, outsider.Password);
        // Without module.personal, even listing employees for compensation is refused.
        var denied = await Assert.ThrowsAsync<SqlException>(() => new ServiceStaffService(Cs, outsiderSession.Token).CompensationAdminEmployeesAsync(outsider.Id));
        Assert.Equal(54607, SqlNumber(denied));
    }

    // Authorised registration (ServiceStaffRegister, job 33's alternative path): created once per key, PIN usable at once.
    [Fact]
    public async Task AuthorisedRegistrationCreatesTheMemberOnce()
    {
        var admin = await TestData.RoleUserAsync(Cs, "module.personal", "inventory.products");
        var session = await TestData.SignInAsync(Cs, admin.UserName, admin.Password);
        var service = new ServiceStaffService(Cs, session.Token);
        var (key, name) = (Guid.NewGuid(), Unique("Bartender"));
        // A random eight-digit PIN from 10000000 to 99999999, which keeps clashes with other
        // active staff PINs unlikely.
        var pin = System.Security.Cryptography.RandomNumberGenerator.GetInt32(10_000_000, 100_000_000).ToString();

        var id = await service.RegisterAuthorizedAsync(key, name, pin, "809-555-0123", admin.UserName, admin.Password);
        // Replaying the same key returns the same id instead of creating a second member.
        Assert.Equal(id, await service.RegisterAuthorizedAsync(key, name, pin, "809-555-0123", admin.UserName, admin.Password));
        Assert.NotNull(await service.StartSessionAsync(id, pin, default, Unique("LAN")));
        // A new key with the same name and a different PIN is refused.
        var taken = await Assert.ThrowsAsync<SqlException>(() => service.RegisterAuthorizedAsync(Guid.NewGuid(), name, "13572468", null, admin.UserName, admin.Password));
        Assert.Equal(51413, SqlNumber(taken));
    }

    // Job 33: staff administration — create (replay-safe), list, photo, unique PIN among active staff, deactivation blocks the PIN.
    [Fact]
    public async Task AdministrationSavesEmployeesWithUniquePinsAndPhotos()
    {
        var admin = await TestData.RoleUserAsync(Cs, "module.personal");
        await ApplicationSession.StartAsync(admin.UserName, admin.Password, Cs);
        try
        {
            var administration = new StaffAdministrationService(Cs);
            var name = Unique("Camarera");
            var pin = System.Security.Cryptography.RandomNumberGenerator.GetInt32(10_000_000, 100_000_000).ToString();
            var key = Guid.NewGuid();
            // A null id creates the member; the returned id is used later to update it.
            var id = await administration.SaveAsync(key, null, name, "809-555-0111", "Calle 3", pin, true);
            Assert.Equal(id, await administration.SaveAsync(key, null, name, "809-555-0111", "Calle 3", pin, true));   // lost reply retried

            await administration.SetPhotoAsync(id, Png, "image/png");
            Assert.Equal(new EmployeeProfile(id, name, "809-555-0111", "Calle 3", true, true), Assert.Single(await administration.ListAsync(), x => x.Id == id));
            Assert.Equal(Png, await new ServiceStaffService(Cs).GetPhotoAsync(id));
            // A different byte array sent with the same image/png type is refused, so the content
            // is checked and not only the declared type.
            Assert.Equal(51410, SqlNumber(await Assert.ThrowsAsync<SqlException>(() => administration.SetPhotoAsync(id, [0xFF, 0xD8, 0xFF, 0, 0, 0, 0, 0, 0, 0, 0, 0], "image/png"))));

            // Another new member with the same PIN is refused while the first member is active.
            var duplicate = await Assert.ThrowsAsync<SqlException>(() => administration.SaveAsync(Guid.NewGuid(), null, Unique("Otra"), null, null, pin, true));
            Assert.Equal(51412, SqlNumber(duplicate));

            // This session is opened before deactivation so the test can show that deactivation
            // closes it.
            var token = await PinSessionAsync(id, pin);
            // Saving with the id, no PIN and Active false updates the existing member and
            // deactivates it.
            await administration.SaveAsync(Guid.NewGuid(), id, name, "809-555-0111", "Calle 3", null, false);
            Assert.False(Assert.Single(await administration.ListAsync(), x => x.Id == id).Active);
            // After deactivation, the member's PIN no longer opens a session.
            Assert.Null(await new ServiceStaffService(Cs).StartSessionAsync(id, pin, default, Unique("LAN")));
            Assert.Equal(54607, SqlNumber(await Assert.ThrowsAsync<SqlException>(() => new VenueService(Cs).BoardAsync(id, token))));   // open session closed
            // The anonymous directory also drops the deactivated member.
            Assert.DoesNotContain(await new ServiceStaffService(Cs).ListAsync(), x => x.Id == id);
        }
        finally { await ApplicationSession.EndAsync(Cs); }

        // A user holding only module.caja cannot save staff, even with an application session.
        var outsider = await TestData.RoleUserAsync(Cs, "module.caja");
        await ApplicationSession.StartAsync(outsider.UserName, outsider.Password, Cs);
        try
        {
            var denied = await Assert.ThrowsAsync<SqlException>(() => new StaffAdministrationService(Cs).SaveAsync(Guid.NewGuid(), null, Unique("Nadie"), null, null, "4321", true));
            Assert.Equal(54607, SqlNumber(denied));
        }
        finally { await ApplicationSession.EndAsync(Cs); }
    }
}
