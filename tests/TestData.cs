namespace Quarilio.Tests;

/// <summary>Small data made in the tests through the schema (users, sessions, staff, products).</summary>
internal static partial class TestData
{
    /// <summary>An account with the legacy Can* flags (no role); its password is stored as PBKDF2 like the program's
    /// (210000 iterations and a 7-character password, so logins do not rehash it).</summary>
    public static async Task<(int Id, string UserName, string Password)> UserAsync(string cs, bool register = false,
        bool refund = false, bool manager = false, bool primaryAdmin = false)
    {
        // "u" plus 12 hex characters gives a unique user name per call.
        var name = "u" + Guid.NewGuid().ToString("N")[..12];
        // Seven characters, matching the summary's rule for logins that do not rehash.
        const string password = "pw-1234";
        var salt = System.Security.Cryptography.RandomNumberGenerator.GetBytes(16);
        // The stored format is "PBKDF2-SHA256:iterations:base64 salt:base64 key", with a 16-byte
        // salt and a 32-byte key.
        var key = System.Security.Cryptography.Rfc2898DeriveBytes.Pbkdf2(password, salt, 210000,
            System.Security.Cryptography.HashAlgorithmName.SHA256, 32);
        var id = Convert.ToInt32(await ScalarAsync(cs,
            "INSERT dbo.InventoryUsers(UserName, DisplayName, PasswordHash, CredentialRevision, IsActive, CanOperateRegister, CanAuthorizeRefund, " +
            "CanManageProducts, IsPrimaryAdministrator) VALUES (@n, @d, @h, @r, 1, @reg, @ref, @man, @adm); SELECT CAST(SCOPE_IDENTITY() AS int);",
            ("@n", name), ("@d", "Nombre " + name),
            ("@h", $"PBKDF2-SHA256:210000:{Convert.ToBase64String(salt)}:{Convert.ToBase64String(key)}"),
            ("@r", System.Security.Cryptography.RandomNumberGenerator.GetBytes(32)),
            ("@reg", register), ("@ref", refund), ("@man", manager), ("@adm", primaryAdmin)));
        return (id, name, password);
    }

    /// <summary>A signed-in inventory account with the given legacy inventory flags (no role): identity and application token.</summary>
    public static async Task<(GalraVia.Inventario.Services.InventoryIdentity Identity, Guid Token, string Password)> InventoryUserAsync(string cs,
        bool products = false, bool receive = false, bool adjust = false, bool bottles = false)
    {
        // The manager flag carries the products permission. The other inventory flags are set by
        // the update below.
        var u = await UserAsync(cs, manager: products);
        await ScalarAsync(cs, "UPDATE dbo.InventoryUsers SET CanReceive = @r, CanAdjust = @a, CanOpenBottles = @b WHERE Id = @id",
            ("@r", receive), ("@a", adjust), ("@b", bottles), ("@id", u.Id));
        var token = (await SignInAsync(cs, u.UserName, u.Password)).Token;
        return (new(u.Id, u.UserName, products, receive, adjust, bottles), token, u.Password);
    }

    /// <summary>An active product (unique barcode, sale price <paramref name="price"/>) and, when units &gt; 0, one lot of it.</summary>
    public static async Task<(int Id, string Barcode, string Name)> ProductAsync(string cs, decimal units = 0m, decimal sizeMl = 750m,
        DateTime? expiry = null, bool tracksExpiry = false, decimal price = 20m)
    {
        // "P" plus 12 uppercase hex characters keeps barcodes unique across runs.
        var barcode = "P" + Guid.NewGuid().ToString("N")[..12].ToUpperInvariant();
        var name = "Producto " + barcode;
        var id = Convert.ToInt32(await ScalarAsync(cs,
            "INSERT dbo.Products(Barcode, Name, Category, SizeMl, SalePrice, CostPrice, TracksExpiry) VALUES (@b, @n, N'Licores', @s, @price, 8, @t); " +
            "SELECT CAST(SCOPE_IDENTITY() AS int);",
            ("@b", barcode), ("@n", name), ("@s", sizeMl), ("@price", price), ("@t", tracksExpiry)));
        // Zero or negative units create no lot.
        if (units > 0) await LotAsync(cs, id, units, expiry);
        return (id, barcode, name);
    }

    /// <summary>A lot of a product (expiry optional, e.g. an already expired one).</summary>
    public static async Task<long> LotAsync(string cs, int productId, decimal units, DateTime? expiry = null)
    {
        await using var c = new Microsoft.Data.SqlClient.SqlConnection(cs);
        await c.OpenAsync();
        await using var q = new Microsoft.Data.SqlClient.SqlCommand(
            "INSERT dbo.InventoryLots(ProductId, ReceivedUnits, RemainingUnits, ExpiryDate, UnitCost) VALUES (@p, @u, @u, @e, 8); " +
            "SELECT CAST(SCOPE_IDENTITY() AS bigint);", c);
        q.Parameters.AddWithValue("@p", productId); q.Parameters.AddWithValue("@u", units);
        // Typed as date and sent as DBNull when absent, because a parameter whose Value is null is
        // not sent as SQL NULL. Only the date part of the expiry is kept.
        q.Parameters.Add("@e", System.Data.SqlDbType.Date).Value = (object?)expiry?.Date ?? DBNull.Value;
        return Convert.ToInt64(await q.ExecuteScalarAsync());
    }

    /// <summary>An account with a role that grants exactly <paramref name="permissions"/> (Can* flags derived from them);
    /// password made by InventoryAccess.HashPassword (600000 iterations, 8+ characters).</summary>
    public static async Task<(int Id, string UserName, string Password, int RoleId)> RoleUserAsync(string cs, params string[] permissions)
    {
        var name = "r" + Guid.NewGuid().ToString("N")[..12];
        const string password = "clave-segura-1";
        var hash = GalraVia.Inventario.Services.InventoryAccess.HashPassword(password);
        await using var c = new Microsoft.Data.SqlClient.SqlConnection(cs);
        await c.OpenAsync();
        // Codes missing from dbo.SecurityPermissions are dropped silently by the join. The Can*
        // flags are computed only after the user row exists, because the function looks the user
        // up by Id.
        await using var q = new Microsoft.Data.SqlClient.SqlCommand("""
            DECLARE @role int;
            INSERT dbo.SecurityRoles(Name, IsActive) VALUES (@n, 1);
            SET @role = SCOPE_IDENTITY();
            INSERT dbo.SecurityRolePermissions(RoleId, PermissionCode)
            SELECT @role, p.Code FROM OPENJSON(@codes) WITH (Code nvarchar(60) '$') j JOIN dbo.SecurityPermissions p ON p.Code = j.Code;
            INSERT dbo.InventoryUsers(UserName, DisplayName, PasswordHash, CredentialRevision, IsActive, SecurityRoleId)
            VALUES (@n, @d, @h, CRYPT_GEN_RANDOM(32), 1, @role);
            DECLARE @id int = SCOPE_IDENTITY();
            UPDATE dbo.InventoryUsers SET CanOperateRegister = dbo.QuarilioGrantedPermission(Id, N'cash.operate'),
                CanAuthorizeRefund = dbo.QuarilioGrantedPermission(Id, N'cash.authorizeRefund'),
                CanManageProducts = dbo.QuarilioGrantedPermission(Id, N'inventory.products'),
                CanReceive = dbo.QuarilioGrantedPermission(Id, N'inventory.receive'),
                CanAdjust = dbo.QuarilioGrantedPermission(Id, N'inventory.adjust'),
                CanOpenBottles = dbo.QuarilioGrantedPermission(Id, N'inventory.bottles') WHERE Id = @id;
            SELECT @id, @role;
            """, c);
        q.Parameters.AddWithValue("@n", name);
        q.Parameters.AddWithValue("@d", "Nombre " + name);
        q.Parameters.AddWithValue("@h", hash);
        // Permissions go in as a JSON array of strings for OPENJSON. An empty array gives a role
        // with no permissions.
        q.Parameters.AddWithValue("@codes", System.Text.Json.JsonSerializer.Serialize(permissions));
        await using var r = await q.ExecuteReaderAsync();
        await r.ReadAsync();
        // The batch ends with one row holding the new user id and role id.
        return (r.GetInt32(0), name, password, r.GetInt32(1));
    }

    /// <summary>Signs in through InventoryAccess.LoginWithRevisionAsync: identity, application session token and credential revision.</summary>
    public static async Task<(GalraVia.Inventario.Services.InventoryIdentity Identity, Guid Token, byte[] Revision)> SignInAsync(
        string cs, string userName, string password)
    {
        // The caller chooses the token up front, and the same value is returned for later service
        // calls.
        var token = Guid.NewGuid();
        var login = await new GalraVia.Inventario.Services.InventoryAccess(cs).LoginWithRevisionAsync(userName, password, default, token)
            ?? throw new InvalidOperationException("Inicio de sesión rechazado.");
        return (login.Identity, token, login.CredentialRevision);
    }

    /// <summary>An active service staff member with a unique 8-digit PIN (hashed as the schema expects).</summary>
    public static async Task<(int Id, string Name, string Pin)> StaffAsync(string cs)
    {
        var name = "Mesera " + Guid.NewGuid().ToString("N")[..10];
        // An upper bound of 100_000_000 is exclusive, so the PIN is always exactly 8 digits.
        var pin = System.Security.Cryptography.RandomNumberGenerator.GetInt32(10_000_000, 100_000_000).ToString();
        var id = Convert.ToInt32(await ScalarAsync(cs,
            "INSERT dbo.ServiceStaff(DisplayName, IsActive, PinHash) VALUES (@n, 1, HASHBYTES('SHA2_256', N'QUARILIO-PIN:' + @p)); " +
            "SELECT CAST(SCOPE_IDENTITY() AS int);", ("@n", name), ("@p", pin)));
        return (id, name, pin);
    }

    /// <summary>Runs one statement batch with the given parameters and returns the first column of the first row (null when there is no row).</summary>
    public static async Task<object?> ScalarAsync(string cs, string sql, params (string Name, object Value)[] args)
    {
        await using var c = new Microsoft.Data.SqlClient.SqlConnection(cs);
        await c.OpenAsync();
        await using var q = new Microsoft.Data.SqlClient.SqlCommand(sql, c);
        // AddWithValue infers each SQL type from the CLR value, so callers pass bool, decimal and
        // the like as they should be stored.
        foreach (var (name, value) in args) q.Parameters.AddWithValue(name, value);
        return await q.ExecuteScalarAsync();
    }
}
