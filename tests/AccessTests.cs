/*
 * Exercises sign-in, lockout, recovery and permission rules against SQL Server. It calls the
 * service classes and also some stored procedures and functions directly. Each test creates its
 * own users, roles or staff through TestData with unique names, so tests can share the fixture's
 * database. The first-run test starts a separate fresh database because it must see none yet.
 * Signing in through InitialAccessService leaves a token in the static ApplicationSession, which
 * several tests read and then end with ApplicationSession.EndAsync. Database refusals are checked
 * by the number of the single SqlError in the thrown exception.
 */
using System.Data;
using GalraVia.Inventario.Services;
using Microsoft.Data.SqlClient;

namespace Quarilio.Tests;

/// <summary>
/// Being in the "sql" collection makes xUnit run these tests one after another, with the shared
/// SqlFixture passed to the primary constructor.
/// </summary>
[Collection("sql")]
public sealed class AccessTests(SqlFixture db)
{
    string Cs => db.ConnectionString;

    /// <summary>
    /// Appends the first 10 hex digits of a new GUID, which format "N" writes without hyphens. For
    /// example, Unique("nadie") gives "nadie" plus 10 hex characters, so names don't collide with
    /// rows left by other tests.
    /// </summary>
    static string Unique(string prefix) => prefix + Guid.NewGuid().ToString("N")[..10];

    /// <summary>
    /// Runs one statement through TestData.ScalarAsync and turns DBNull into null. Callers can then
    /// test a NULL column with Assert.Null or NotNull and cast other results directly.
    /// </summary>
    async Task<object?> ScalarAsync(string sql, params (string Name, object Value)[] args)
    {
        var v = await TestData.ScalarAsync(Cs, sql, args);
        return v is DBNull ? null : v;
    }

    /// <summary>
    /// Calls QuarilioRequireApplicationSession directly with an explicit token and user id. This
    /// lets a test check whether a token it saved earlier is still accepted after the client-side
    /// session has changed. The test expects the procedure to throw a SqlException when it refuses.
    /// </summary>
    async Task RequireSessionAsync(Guid token, int userId, string? permission = null, bool administrator = false)
    {
        await using var c = new SqlConnection(Cs);
        await c.OpenAsync();
        await using var q = new SqlCommand("dbo.QuarilioRequireApplicationSession", c) { CommandType = CommandType.StoredProcedure };
        q.Parameters.Add("@Token", SqlDbType.UniqueIdentifier).Value = token;
        q.Parameters.Add("@UserId", SqlDbType.Int).Value = userId;
        q.Parameters.Add("@Administrator", SqlDbType.Bit).Value = administrator;
        // The (object?) cast lets ?? combine a string with DBNull.Value; without it the expression
        // has no common type and doesn't compile. A null permission reaches the procedure as SQL
        // NULL.
        q.Parameters.Add("@Permission", SqlDbType.NVarChar, 60).Value = (object?)permission ?? DBNull.Value;
        await q.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Assert.Single fails if the exception carries more than one error, so each expected number
    /// must be the only error raised.
    /// </summary>
    static int SqlNumber(SqlException ex) => Assert.Single(ex.Errors.Cast<SqlError>()).Number;

    // Job 28: first-run administrator on an empty database.
    [Fact]
    public async Task FirstRunCreatesTheOnlyPrimaryAdministrator()
    {
        // StartFresh gives a separate database, disposed when the test ends, in which
        // NeedsFirstAdministratorAsync is asserted true before anything is created.
        using var fresh = SqlFixture.StartFresh();
        var access = new InitialAccessService(fresh.ConnectionString);
        Assert.True(await access.NeedsFirstAdministratorAsync());

        // The business name is passed with spaces around it; the settings row read below must hold
        // "Bar Luna" trimmed.
        Assert.True(await access.CreateFirstAdministratorAsync(" Bar Luna ", "Ana Pérez", "ana", "clave-segura-1"));
        Assert.False(await access.NeedsFirstAdministratorAsync());
        // Once an administrator exists a second creation returns false. The COUNT_BIG query below
        // confirms that exactly one primary administrator row exists.
        Assert.False(await access.CreateFirstAdministratorAsync("Otro", "Intruso", "intruso", "clave-segura-2"));

        var identity = await access.AuthenticateAsync("ana", "clave-segura-1");
        Assert.NotNull(identity);
        Assert.True(identity.CanManageProducts && identity.CanReceive && identity.CanAdjust && identity.CanOpenBottles);
        var permissions = await SecurityAccess.ReadAsync(fresh.ConnectionString, identity.UserId);
        Assert.Equal(14, permissions.Count);
        Assert.Contains("module.seguridad", permissions);
        await using var c = new SqlConnection(fresh.ConnectionString);
        await c.OpenAsync();
        // CROSS JOIN of the two Id = 1 rows returns a row only when both exist. ImageData must be
        // NULL because no logo was given.
        await using var q = new SqlCommand("SELECT b.BusinessName,l.ImageData FROM dbo.QuarilioBusinessSettings b CROSS JOIN dbo.BusinessLogo l WHERE b.Id=1 AND l.Id=1", c);
        await using var r = await q.ExecuteReaderAsync();
        Assert.True(await r.ReadAsync());
        Assert.Equal("Bar Luna", r.GetString(0));
        Assert.True(r.IsDBNull(1));
        // The reader is closed first because the same connection runs the next command, and by
        // default a SqlConnection allows only one open reader.
        await r.CloseAsync();
        await using var count = new SqlCommand("SELECT COUNT_BIG(*) FROM dbo.InventoryUsers WHERE IsPrimaryAdministrator = 1", c);
        // COUNT_BIG returns bigint, which arrives as long, so the unboxing cast is to long.
        Assert.Equal(1L, (long)(await count.ExecuteScalarAsync())!);

        // Generating recovery codes asks for the user's password again. If generation returns
        // null, codes?.Distinct().Count() is null and the comparison with 8 fails.
        var codes = await access.Recovery.GenerateAsync("ana", "clave-segura-1");
        Assert.Equal(8, codes?.Distinct().Count());
        // Clears the static session token that the successful authentication left in
        // ApplicationSession.
        await ApplicationSession.EndAsync(fresh.ConnectionString);
    }

    // Job 29: desktop sign-in (application session + credential revision) and sign-out.
    [Fact]
    public async Task DesktopSignInAndSignOut()
    {
        // Creates a user whose role carries the listed permissions and returns its plain password
        // for signing in.
        var user = await TestData.RoleUserAsync(Cs, "module.caja", "cash.operate");
        var access = new InitialAccessService(Cs);

        // A wrong password yields null rather than an exception.
        Assert.Null(await access.AuthenticateAsync(user.UserName, "otra-clave-99"));
        var identity = await access.AuthenticateAsync(user.UserName, user.Password);
        Assert.NotNull(identity);
        Assert.Equal((user.Id, user.UserName), (identity.UserId, identity.UserName));
        // Saved now because EndAsync resets ApplicationSession.Token to Guid.Empty. The old value
        // is needed later to show that the database also refuses it.
        var token = ApplicationSession.Token;
        await SecurityAccess.RequireCurrentSessionAsync(Cs);
        await SecurityAccess.RequireCurrentPermissionAsync(Cs, "module.caja");

        // A second, independent login that also returns a 32-byte credential revision.
        // RequireCredentialRevisionAsync compares that revision with the one stored for the
        // identity.
        var login = await new InventoryAccess(Cs).LoginWithRevisionAsync(user.UserName, user.Password, default);
        Assert.NotNull(login);
        Assert.Equal(32, login.CredentialRevision.Length);
        await new InventoryAccess(Cs).RequireCredentialRevisionAsync(login.Identity, login.CredentialRevision, default);
        // Clones the revision and flips every bit of its first byte, so the copy differs in
        // exactly one byte. Flipping in place would alter login.CredentialRevision itself.
        var stale = (byte[])login.CredentialRevision.Clone();
        stale[0] ^= 0xFF;
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() =>
            new InventoryAccess(Cs).RequireCredentialRevisionAsync(login.Identity, stale, default));

        await ApplicationSession.EndAsync(Cs);
        Assert.Equal(Guid.Empty, ApplicationSession.Token);
        // The saved token is now refused by the procedure itself, not just cleared on the client.
        var ex = await Assert.ThrowsAsync<SqlException>(() => RequireSessionAsync(token, user.Id));
        Assert.Equal(54607, SqlNumber(ex));
    }

    // Rules under every password login: unknown users get stable decoy parameters, old hashes are upgraded,
    // five wrong passwords lock the account (and its permissions) for a while.
    [Fact]
    public async Task LoginDecoysRehashesAndLocksOut()
    {
        var unknown = Unique("nadie");
        // The same unknown name is asked for twice, and both replies must be identical.
        var decoy = (string)(await ScalarAsync("EXEC dbo.QuarilioLoginParameters @UserName = @u", ("@u", unknown)))!;
        Assert.Equal(decoy, await ScalarAsync("EXEC dbo.QuarilioLoginParameters @UserName = @u", ("@u", unknown)));
        // The reply splits on ':' into algorithm, iteration count and base64 salt, and the salt
        // must decode to 16 bytes.
        var parts = decoy.Split(':');
        Assert.Equal(("PBKDF2-SHA256", "600000", 16), (parts[0], parts[1], Convert.FromBase64String(parts[2]).Length));
        Assert.Null(await new InventoryAccess(Cs).LoginAsync(unknown, "clave-segura-1"));

        var user = await TestData.RoleUserAsync(Cs, "module.caja");
        // Builds a hash in the same text format but with 210000 iterations, fewer than the 600000
        // the parameters report.
        var salt = System.Security.Cryptography.RandomNumberGenerator.GetBytes(16);
        var key = System.Security.Cryptography.Rfc2898DeriveBytes.Pbkdf2(user.Password, salt, 210000,
            System.Security.Cryptography.HashAlgorithmName.SHA256, 32);
        // ScalarAsync is used here only for the UPDATE's effect; its return value is ignored.
        await ScalarAsync("UPDATE dbo.InventoryUsers SET PasswordHash = @h WHERE Id = @id",
            ("@h", $"PBKDF2-SHA256:210000:{Convert.ToBase64String(salt)}:{Convert.ToBase64String(key)}"), ("@id", user.Id));
        // A successful login against the 210000-iteration hash must rewrite it. The stored hash
        // then starts with the 600000 prefix and still verifies the same password.
        Assert.NotNull(await new InventoryAccess(Cs).LoginAsync(user.UserName, user.Password));
        var stored = (string)(await ScalarAsync("SELECT PasswordHash FROM dbo.InventoryUsers WHERE Id = @id", ("@id", user.Id)))!;
        Assert.StartsWith("PBKDF2-SHA256:600000:", stored);
        Assert.True(InventoryAccess.Verify(user.Password, stored));

        // Five wrong passwords in a row. After that even the right password returns null,
        // LockedUntilUtc is set, and QuarilioHasPermission denies a permission the role grants.
        for (var i = 0; i < 5; i++)
            Assert.Null(await new InventoryAccess(Cs).LoginAsync(user.UserName, "mala-clave-" + i));
        Assert.Null(await new InventoryAccess(Cs).LoginAsync(user.UserName, user.Password));
        Assert.NotNull(await ScalarAsync("SELECT LockedUntilUtc FROM dbo.InventoryUsers WHERE Id = @id", ("@id", user.Id)));
        Assert.False(Convert.ToBoolean(await ScalarAsync("SELECT dbo.QuarilioHasPermission(@id, @p)", ("@id", user.Id), ("@p", "module.caja"))));
    }

    // Job 5: the API's sign-out revokes the desktop SQL lease and the staff PIN session; both revocations are idempotent.
    [Fact]
    public async Task ApiSignOutRevokesApplicationAndStaffSessions()
    {
        var user = await TestData.RoleUserAsync(Cs, "module.caja");
        var signIn = await TestData.SignInAsync(Cs, user.UserName, user.Password);
        await RequireSessionAsync(signIn.Token, user.Id, "module.caja");
        // Revoking the same token twice must not throw on the second call; afterwards the
        // procedure refuses the token.
        await new InventoryAccess(Cs).RevokeSqlSessionAsync(signIn.Token, default);
        await new InventoryAccess(Cs).RevokeSqlSessionAsync(signIn.Token, default);
        Assert.Equal(54607, SqlNumber(await Assert.ThrowsAsync<SqlException>(() => RequireSessionAsync(signIn.Token, user.Id))));

        var staff = await TestData.StaffAsync(Cs);
        var service = new ServiceStaffService(Cs);
        var pinToken = await service.StartSessionAsync(staff.Id, staff.Pin, default, Unique("LAN"));
        Assert.NotNull(pinToken);
        // Ending the PIN session twice must also succeed, and the session row keeps a non-null
        // EndedUtc.
        await service.EndSessionAsync(pinToken.Value);
        await service.EndSessionAsync(pinToken.Value);
        Assert.NotNull(await ScalarAsync("SELECT EndedUtc FROM dbo.ServiceStaffSessions WHERE Token = @t", ("@t", pinToken.Value)));
    }

    // PIN sessions: a wrong PIN gives no token and five in a row lock the staff member; the touch terminal finds the waiter by PIN alone.
    [Fact]
    public async Task PinSessionsRejectWrongPinsAndLockOut()
    {
        var staff = await TestData.StaffAsync(Cs);
        // The touch login receives only a terminal key and the PIN, and must return the Id and
        // Name that StaffAsync created.
        var touch = await new ServiceTouchService(Cs).LoginByPinAsync(Unique("LAN:"), staff.Pin);
        Assert.NotNull(touch);
        Assert.Equal((staff.Id, staff.Name), (touch.Id, touch.Name));
        await new ServiceTouchService(Cs).LogoutAsync(touch.Token);

        var service = new ServiceStaffService(Cs);
        var scope = Unique("LAN");
        // Chooses a PIN that surely differs from the real one: 11111111, or 22222222 when the real
        // PIN is 11111111.
        var wrong = staff.Pin == "11111111" ? "22222222" : "11111111";
        for (var i = 0; i < 5; i++)
            Assert.Null(await service.StartSessionAsync(staff.Id, wrong, default, scope));
        // The right PIN under a new scope still gets no token, and the touch login by PIN is
        // refused too. So the lockout from the five wrong attempts holds against the staff member,
        // not only against that scope.
        Assert.Null(await service.StartSessionAsync(staff.Id, staff.Pin, default, Unique("LAN")));
        Assert.Null(await new ServiceTouchService(Cs).LoginByPinAsync(Unique("LAN:"), staff.Pin));
    }

    // Job 31: the shell's permissions of the signed-in user, refreshed from the role.
    [Fact]
    public async Task ShellReadsThePermissionsOfTheSignedInUser()
    {
        // The role also lists "no.existe". The read below must return only the two real
        // permissions, sorted with Order() so row order doesn't matter.
        var user = await TestData.RoleUserAsync(Cs, "module.caja", "cash.operate", "no.existe");
        Assert.NotNull(await new InitialAccessService(Cs).AuthenticateAsync(user.UserName, user.Password));

        Assert.Equal(["cash.operate", "module.caja"], (await SecurityAccess.ReadAsync(Cs, user.Id)).Order());
        await SecurityAccess.RequireCurrentPermissionAsync(Cs, "module.caja");
        // The refusal is an UnauthorizedAccessException whose message contains "permiso".
        var denied = await Assert.ThrowsAsync<UnauthorizedAccessException>(() => SecurityAccess.RequireCurrentPermissionAsync(Cs, "module.seguridad"));
        Assert.Contains("permiso", denied.Message);

        // Deactivating the role removes all of its users' permissions at once: the read is empty
        // and a permission the role held is refused.
        await ScalarAsync("UPDATE dbo.SecurityRoles SET IsActive = 0 WHERE Id = @id", ("@id", user.RoleId));
        Assert.Empty(await SecurityAccess.ReadAsync(Cs, user.Id));
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => SecurityAccess.RequireCurrentPermissionAsync(Cs, "module.caja"));

        // Portrait calls take the application session token. Nothing is stored at first, and a
        // saved byte array reads back unchanged.
        var portraits = new AccountPortraitService(Cs);
        var token = ApplicationSession.Token;
        Assert.Null(await portraits.ReadAsync(token));
        byte[] photo = [0x89, 0x50, 0x4E, 0x47, 1, 2, 3];
        await portraits.SaveAsync(token, photo);
        Assert.Equal(photo, await portraits.ReadAsync(token));
        // A size of 1024 * 1024 + 1 bytes, one byte over 1 MiB, is refused by the database with a
        // single error.
        Assert.Equal(51710, SqlNumber(await Assert.ThrowsAsync<SqlException>(() => portraits.SaveAsync(token, new byte[1024 * 1024 + 1]))));
        await ApplicationSession.EndAsync(Cs);
        // After the session ends, the same token can't read the portrait and gets the same number
        // as a revoked session elsewhere in these tests.
        Assert.Equal(54607, SqlNumber(await Assert.ThrowsAsync<SqlException>(() => portraits.ReadAsync(token))));
    }

    // Job 30: recovery codes (regenerating voids the old ones) and a single-use reset that changes password, revision and sessions.
    [Fact]
    public async Task RecoveryCodesResetThePasswordOnce()
    {
        var user = await TestData.RoleUserAsync(Cs, "module.caja");
        // Keeps the session's token, identity and revision, so the test can show later that the
        // reset invalidates them.
        var session = await TestData.SignInAsync(Cs, user.UserName, user.Password);
        var recovery = new PasswordRecoveryService(Cs);

        // Generation needs the user's correct password; with a wrong one it returns null.
        Assert.Null(await recovery.GenerateAsync(user.UserName, "mala-clave-1", session.Token));
        var first = await recovery.GenerateAsync(user.UserName, user.Password, session.Token);
        // A second generation voids the first set: first[0] is rejected below, while codes from
        // the new set work.
        var codes = await recovery.GenerateAsync(user.UserName, user.Password, session.Token);
        Assert.NotNull(first);
        Assert.NotNull(codes);
        Assert.False(await recovery.RecoverAsync(first[0], null));
        // With a null new password a code is only checked, not used up. The lower-case form of
        // codes[2] is accepted, and the same code still performs the reset next.
        Assert.True(await recovery.RecoverAsync(codes[2].ToLowerInvariant(), null));

        // The reset with codes[2] works once; the same code with another password is refused.
        // Afterwards the old password fails, and the session's earlier revision and token are both
        // rejected.
        Assert.True(await recovery.RecoverAsync(codes[2], "clave-nueva-77"));
        Assert.False(await recovery.RecoverAsync(codes[2], "clave-nueva-88"));
        Assert.Null(await new InventoryAccess(Cs).LoginAsync(user.UserName, user.Password));
        Assert.NotNull(await new InventoryAccess(Cs).LoginAsync(user.UserName, "clave-nueva-77"));
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() =>
            new InventoryAccess(Cs).RequireCredentialRevisionAsync(session.Identity, session.Revision, default));
        Assert.Equal(54607, SqlNumber(await Assert.ThrowsAsync<SqlException>(() => RequireSessionAsync(session.Token, user.Id))));
        // An unused code from the same set still checks true after the reset.
        Assert.True(await recovery.RecoverAsync(codes[3], null));

        var other = await TestData.RoleUserAsync(Cs, "module.caja");
        var otherSession = await TestData.SignInAsync(Cs, other.UserName, other.Password);
        // Asking for this user's codes with another user's session token is refused by the
        // database. codes[3] still checks true afterwards.
        Assert.Equal(54607, SqlNumber(await Assert.ThrowsAsync<SqlException>(() =>
            recovery.GenerateAsync(user.UserName, "clave-nueva-77", otherSession.Token))));
        Assert.True(await recovery.RecoverAsync(codes[3], null));
    }

    // Job 32: roles, accounts and overrides saved through the Security view, with audit and credential revisions.
    [Fact]
    public async Task SecurityAdministratorSavesRolesAndAccounts()
    {
        var admin = await TestData.RoleUserAsync(Cs, "module.seguridad");
        // Signs in a user holding module.seguridad, so the static session used by
        // SecurityAdministrationService belongs to that user.
        Assert.NotNull(await new InitialAccessService(Cs).AuthenticateAsync(admin.UserName, admin.Password));
        var security = new SecurityAdministrationService(Cs);

        var roleName = Unique("Cajeros ");
        // A null id creates the role and returns its new id; the later call with roleId updates
        // that role instead.
        var roleId = await security.SaveRoleAsync(null, roleName, true, ["module.caja", "cash.operate"]);
        var userName = Unique("cajera");
        // The account gets a password and a per-user override granting cash.authorizeRefund, which
        // its role lacks.
        var userId = await security.SaveUserAsync(null, userName, "Cajera Uno", true, roleId, "clave-segura-2",
            new Dictionary<string, bool> { ["cash.authorizeRefund"] = true });

        var overview = await security.ReadAsync();
        Assert.Equal(["cash.operate", "module.caja"], overview.Roles.Single(r => r.Id == roleId).Permissions.Order());
        var account = overview.Users.Single(u => u.Id == userId);
        Assert.Equal((userName, "Cajera Uno", roleName), (account.UserName, account.DisplayName, account.Role));
        Assert.True(account.Overrides["cash.authorizeRefund"]);
        // Audit rows are matched by action text and details: the account entry names the display
        // name and mentions a new password, and the role entry names the role.
        Assert.Contains(overview.Audit, a => a.Action == "Guardar cuenta" && a.Details.Contains("Cajera Uno") && a.Details.Contains("nueva contraseña"));
        Assert.Contains(overview.Audit, a => a.Action == "Guardar rol" && a.Details.Contains(roleName));

        var login = await new InventoryAccess(Cs).LoginWithRevisionAsync(userName, "clave-segura-2", default);
        Assert.NotNull(login);
        // The permissions also show in the user row: both CanOperateRegister and
        // CanAuthorizeRefund are 1.
        Assert.Equal(1L, await ScalarAsync("SELECT COUNT_BIG(*) FROM dbo.InventoryUsers WHERE Id=@id AND CanOperateRegister=1 AND CanAuthorizeRefund=1", ("@id", userId)));

        // Dropping cash.operate from the role makes the revision from the earlier login stale. The
        // override still gives cash.authorizeRefund, and CanOperateRegister falls to 0.
        await security.SaveRoleAsync(roleId, roleName, true, ["module.caja"]);
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() =>
            new InventoryAccess(Cs).RequireCredentialRevisionAsync(login.Identity, login.CredentialRevision, default));
        Assert.Equal(["cash.authorizeRefund", "module.caja"], (await SecurityAccess.ReadAsync(Cs, userId)).Order());
        Assert.Equal(0L, await ScalarAsync("SELECT COUNT_BIG(*) FROM dbo.InventoryUsers WHERE Id=@id AND CanOperateRegister=1", ("@id", userId)));
        await ApplicationSession.EndAsync(Cs);
    }

    // Security rules: duplicate names, the primary administrator cannot be disabled, and saving needs module.seguridad.
    [Fact]
    public async Task SecuritySavesRejectDuplicatesPrimaryLockoutAndMissingPermission()
    {
        var admin = await TestData.RoleUserAsync(Cs, "module.seguridad");
        // Creates the primary administrator directly through TestData, without signing in.
        var primary = await TestData.UserAsync(Cs, primaryAdmin: true);
        var other = await TestData.RoleUserAsync(Cs, "module.caja");
        Assert.NotNull(await new InitialAccessService(Cs).AuthenticateAsync(admin.UserName, admin.Password));
        var security = new SecurityAdministrationService(Cs);

        // A new account (null id) reusing an existing user name is refused with its own number.
        var duplicate = await Assert.ThrowsAsync<SqlException>(() =>
            security.SaveUserAsync(null, other.UserName, "Copia", true, other.RoleId, "clave-segura-3", new Dictionary<string, bool>()));
        Assert.Equal(51712, SqlNumber(duplicate));
        // Saving the primary administrator as inactive is refused, and the query below shows it
        // still holds module.seguridad.
        var disable = await Assert.ThrowsAsync<SqlException>(() =>
            security.SaveUserAsync(primary.Id, primary.UserName, "Dueño", false, other.RoleId, null, new Dictionary<string, bool>()));
        Assert.Equal(51713, SqlNumber(disable));
        Assert.True(Convert.ToBoolean(await ScalarAsync("SELECT dbo.QuarilioHasPermission(@id, N'module.seguridad')", ("@id", primary.Id))));

        // Signing in as a user without module.seguridad replaces the static session, so the same
        // service instance now refuses to save a role.
        Assert.NotNull(await new InitialAccessService(Cs).AuthenticateAsync(other.UserName, other.Password));
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => security.SaveRoleAsync(null, Unique("Rol "), true, ["module.caja"]));
        await ApplicationSession.EndAsync(Cs);
    }

    // Scoped tokens: a refund supervisor token keeps the refund facts and is not an application session;
    // a discount approval only works with the cashier's own live application session.
    [Fact]
    public async Task ScopedSessionsKeepTheirFactsAndCannotActAsApplicationSessions()
    {
        var supervisor = await TestData.RoleUserAsync(Cs, "cash.authorizeRefund");
        var refundToken = Guid.NewGuid();
        var key = Guid.NewGuid();
        // The supervisor logs in under a token chosen by the test, together with a
        // RefundAuthorization whose values are stored with the session.
        var login = await new InventoryAccess(Cs).LoginWithRevisionAsync(supervisor.UserName, supervisor.Password, default, refundToken,
            new RefundAuthorization(key, 41, 7, 1.50m, 0m, 0m, "BOT-1", 99));
        Assert.NotNull(login);
        Assert.Equal(1L, await ScalarAsync("""
            SELECT COUNT_BIG(*) FROM dbo.ApplicationSessions WHERE Token=@t AND Scope='REFUND' AND UserId=@u AND RefundKey=@k AND RefundSale=41
              AND RefundCashier=7 AND RefundCash=1.50 AND RefundCard=0 AND RefundZelle=0 AND RefundBarcode=N'BOT-1' AND RefundLine=99
              AND ConsumedUtc IS NULL AND ExpiresUtc <= DATEADD(MINUTE, 6, SYSUTCDATETIME())
            """, ("@t", refundToken), ("@u", supervisor.Id), ("@k", key)));
        // A token of the REFUND scope fails the application-session check.
        Assert.Equal(54607, SqlNumber(await Assert.ThrowsAsync<SqlException>(() => RequireSessionAsync(refundToken, supervisor.Id))));

        var cashier = await TestData.RoleUserAsync(Cs, "cash.operate");
        var cashierSession = await TestData.SignInAsync(Cs, cashier.UserName, cashier.Password);
        var stranger = await TestData.SignInAsync(Cs, supervisor.UserName, supervisor.Password);
        // Builds a new approval request with a fresh key, fixed amounts and the given session
        // token; the stored discount value is 2.00.
        DiscountAuthorization Discount(Guid session) => new(Guid.NewGuid(), 12, 3, 5, 2.00m, "EFECTIVO", 20.00m, session);
        var approval = await new InventoryAccess(Cs).ApproveDiscountAsync(cashier.Id, cashier.UserName, cashier.Password, Discount(cashierSession.Token), default);
        Assert.NotNull(approval);
        Assert.Equal("DISCOUNT", await ScalarAsync("SELECT Scope FROM dbo.ApplicationSessions WHERE Token=@t AND DiscountValue=2.00 AND DiscountCashierSession=@s",
            ("@t", approval.Token), ("@s", cashierSession.Token)));
        // The cashier's own credentials combined with another user's session token get no
        // approval.
        Assert.Null(await new InventoryAccess(Cs).ApproveDiscountAsync(cashier.Id, cashier.UserName, cashier.Password, Discount(stranger.Token), default));
    }
}
