/*
 * Handles credentials for the inventory app: it hashes and checks passwords with PBKDF2-SHA256,
 * logs users in through two stored procedures, and runs SQL checks on account status and inventory
 * permissions. A login first fetches the user's hash parameters by user name and derives the key
 * on a worker thread. It then sends that key as proof to a second procedure on the same
 * connection, which returns the identity and a credential revision. An optional session token and
 * refund or discount data go with that second call, so discount approval reuses the login path.
 * Each database method opens its own connection.
 */
using System.Data;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.SqlClient;

namespace GalraVia.Inventario.Services;

public sealed class InventoryAccess
{
    /// <summary>
    /// Connection string: every method opens and disposes its own SqlConnection from it, so no
    /// connection stays open between calls.
    /// </summary>
    private readonly string cs;
    /// <summary>
    /// Iteration count written into new hashes. A login whose stored hash uses fewer iterations
    /// gets a rehash at this count, and stored counts are accepted only from 210000 to 1000000.
    /// </summary>
    private const int PasswordIterations = 600000;

    public InventoryAccess(string cs)
    {
        this.cs = cs;
    }

    /// <summary>
    /// Produces "PBKDF2-SHA256:iterations:salt:key" with a fresh random 16-byte salt and a 32-byte
    /// key, both in Base64. Hashing the same password twice gives different strings because the
    /// salt changes, and passwords under 8 characters throw.
    /// </summary>
    public static string HashPassword(string password)
    {
        if (password.Length < 8)
        {
            throw new ArgumentException("La contraseña debe tener al menos 8 caracteres.");
        }

        var salt = RandomNumberGenerator.GetBytes(16);
        var key = Rfc2898DeriveBytes.Pbkdf2(
            password,
            salt,
            PasswordIterations,
            HashAlgorithmName.SHA256,
            32);
        return $"PBKDF2-SHA256:{PasswordIterations}:{Convert.ToBase64String(salt)}:{Convert.ToBase64String(key)}";
    }

    /// <summary>
    /// Recomputes the key from the password using the salt and iteration count stored in a
    /// HashPassword-format string, then compares it with the stored key.
    /// </summary>
    public static bool Verify(string password, string stored)
    {
        try
        {
            // Base64 never contains ':', so a well-formed string splits into exactly four parts.
            var parts = stored.Split(':');
            if (parts.Length != 4 || parts[0] != "PBKDF2-SHA256")
            {
                return false;
            }

            var iterations = int.Parse(parts[1]);
            // Counts outside 210000–1000000 are rejected before any derivation work is done.
            if (iterations is < 210000 or > 1000000)
            {
                return false;
            }

            var expectedKey = Convert.FromBase64String(parts[3]);
            var salt = Convert.FromBase64String(parts[2]);
            // These lengths match what HashPassword writes: a 16-byte salt and a 32-byte key.
            if (expectedKey.Length != 32 || salt.Length != 16)
            {
                return false;
            }

            var key = Rfc2898DeriveBytes.Pbkdf2(
                password,
                salt,
                iterations,
                HashAlgorithmName.SHA256,
                32);
            // The comparison takes the same time wherever the keys first differ.
            return CryptographicOperations.FixedTimeEquals(key, expectedKey);
        }
        catch
        {
            // Any failure returns false instead of throwing, including a null input, a non-numeric
            // count or bad Base64.
            return false;
        }
    }

    /// <summary>
    /// Public login that drops the revision and returns null on any rejection.
    /// </summary>
    public async Task<InventoryIdentity?> LoginAsync(
        string username,
        string password,
        CancellationToken ct = default)
        => (await LoginWithRevisionAsync(username, password, ct))?.Identity;

    /// <summary>
    /// Returns null when the trimmed name is blank or longer than 100 characters, the password is
    /// empty, the user has no parameters, the parameters fail the checks below, or the authenticate
    /// procedure returns no row.
    /// </summary>
    internal async Task<InventoryLogin?> LoginWithRevisionAsync(
        string username,
        string password,
        CancellationToken ct,
        Guid? sessionToken = null,
        RefundAuthorization? refund = null,
        DiscountAuthorization? discount = null)
    {
        if (string.IsNullOrWhiteSpace(username) || username.Trim().Length > 100 || string.IsNullOrEmpty(password))
        {
            return null;
        }

        // Both procedure calls use the trimmed name, so " x " and "x" look up the same account.
        username = username.Trim();
        await using var c = new SqlConnection(cs);
        await c.OpenAsync(ct);
        await using var q = new SqlCommand("dbo.QuarilioLoginParameters", c)
        {
            CommandType = CommandType.StoredProcedure
        };
        q.Parameters.Add("@UserName", SqlDbType.NVarChar, 100).Value = username;
        // Expects the stored hash minus its key part, "PBKDF2-SHA256:iterations:salt". A null
        // result, such as for an unknown user, ends the login.
        var encodedParameters = await q.ExecuteScalarAsync(ct) as string;
        if (encodedParameters is null)
        {
            return null;
        }

        var p = encodedParameters.Split(':');
        // Uses the same prefix and iteration range as Verify. TryParse keeps a non-numeric count
        // from throwing here.
        if (p.Length != 3 || p[0] != "PBKDF2-SHA256" || !int.TryParse(p[1], out var iterations) ||
            iterations is < 210000 or > 1000000)
        {
            return null;
        }

        byte[] salt;
        try
        {
            salt = Convert.FromBase64String(p[2]);
        }
        catch (FormatException)
        {
            return null;
        }

        if (salt.Length != 16)
        {
            return null;
        }

        // The derivation runs on a thread-pool thread because it is CPU-heavy. The token only
        // keeps the task from starting if it is already cancelled; it cannot stop Pbkdf2 once it
        // is running.
        var derived = await Task.Run(() =>
        {
            var key = Rfc2898DeriveBytes.Pbkdf2(
                password,
                salt,
                iterations,
                HashAlgorithmName.SHA256,
                32);
            // Example: a stored count of 210000 with a 9-character password yields a new
            // 600000-iteration hash, while a stored count of 600000 yields null. The length check
            // keeps HashPassword from throwing on an existing short password.
            string? upgradedHash = iterations < PasswordIterations && password.Length >= 8
                ? HashPassword(password)
                : null;
            return (key, upgradedHash);
        }, ct);
        var derivedKey = derived.key;
        var updatedHash = derived.upgradedHash;
        try
        {
            await using var auth = new SqlCommand("dbo.QuarilioAuthenticate", c)
            {
                CommandType = CommandType.StoredProcedure
            };
            auth.Parameters.Add("@UserName", SqlDbType.NVarChar, 100).Value = username;
            // The procedure receives the unchanged parameter string and the derived key; the
            // password itself never leaves this process.
            auth.Parameters.Add("@Parameters", SqlDbType.NVarChar, 150).Value = encodedParameters;
            auth.Parameters.Add("@Proof", SqlDbType.VarBinary, 32).Value = derivedKey;
            auth.Parameters.Add("@UpdatedHash", SqlDbType.NVarChar, 200).Value = updatedHash is null
                ? DBNull.Value
                : updatedHash;
            // Null optional values are sent as DBNull rather than omitted.
            auth.Parameters.Add("@SessionToken", SqlDbType.UniqueIdentifier).Value = sessionToken is null
                ? DBNull.Value
                : sessionToken.Value;
            // Refund and discount parameters are added only when those objects are supplied, so an
            // ordinary login sends neither set.
            if (refund is not null)
            {
                auth.Parameters.Add("@RefundKey", SqlDbType.UniqueIdentifier).Value = refund.Key;
                auth.Parameters.Add("@RefundSale", SqlDbType.BigInt).Value = refund.SaleId;
                auth.Parameters.Add("@RefundCashier", SqlDbType.Int).Value = refund.CashierId;
                auth.Parameters.AddWithValue("@RefundCash", refund.Cash);
                auth.Parameters.AddWithValue("@RefundCard", refund.Card);
                auth.Parameters.AddWithValue("@RefundZelle", refund.Zelle);
                auth.Parameters.Add("@RefundBarcode", SqlDbType.NVarChar, 80).Value = refund.Barcode;
                auth.Parameters.Add("@RefundLine", SqlDbType.BigInt).Value = refund.SaleLineId;
            }
            if (discount is not null)
            {
                auth.Parameters.Add("@DiscountKey", SqlDbType.UniqueIdentifier).Value = discount.OperationKey;
                auth.Parameters.Add("@DiscountTab", SqlDbType.BigInt).Value = discount.TabId;
                auth.Parameters.Add("@DiscountVersion", SqlDbType.Int).Value = discount.Version;
                auth.Parameters.Add("@DiscountShift", SqlDbType.BigInt).Value = discount.ShiftId;
                auth.Parameters.Add("@DiscountValue", SqlDbType.Decimal).Value = discount.Amount;
                auth.Parameters.Add("@DiscountMethod", SqlDbType.NVarChar, 20).Value = discount.Method;
                auth.Parameters.Add("@DiscountPaid", SqlDbType.Decimal).Value = discount.Paid;
                auth.Parameters.Add("@DiscountCashierSession", SqlDbType.UniqueIdentifier).Value = discount.CashierSession;
            }
            await using var r = await auth.ExecuteReaderAsync(ct);
            if (!await r.ReadAsync(ct))
            {
                return null;
            }

            // Fixed column order: 0 is the user id, 1 the user name, 2 to 5 are four booleans, and
            // 6 holds the revision bytes later passed to RequireCredentialRevisionAsync.
            return new InventoryLogin(new InventoryIdentity(
                    r.GetInt32(0), r.GetString(1), r.GetBoolean(2), r.GetBoolean(3), r.GetBoolean(4),
                    r.GetBoolean(5)),
                (byte[])r[6]);
        }
        finally
        {
            // Zeroes the derived key buffer whether the procedure call returns or throws.
            CryptographicOperations.ZeroMemory(derivedKey);
        }
    }

    /// <summary>
    /// Creates a new session token and logs the user in with the discount data. It returns an
    /// approval carrying that token only when the authenticated user id equals cashierId; any other
    /// user or a failed login gives null.
    /// </summary>
    internal async Task<DiscountApproval?> ApproveDiscountAsync(
        int cashierId,
        string userName,
        string password,
        DiscountAuthorization discount,
        CancellationToken ct)
    {
        var token = Guid.NewGuid();
        var login = await LoginWithRevisionAsync(userName, password, ct, token, discount: discount);
        return login?.Identity.UserId == cashierId ? new DiscountApproval(token) : null;
    }

    /// <summary>
    /// Ends the session for the given token through a procedure and reads no result.
    /// </summary>
    internal async Task RevokeSqlSessionAsync(Guid token, CancellationToken ct)
    {
        await using var c = new SqlConnection(cs);
        await c.OpenAsync(ct);
        await using var q = new SqlCommand("dbo.QuarilioEndApplicationSession", c)
        {
            CommandType = CommandType.StoredProcedure
        };
        q.Parameters.Add("@Token", SqlDbType.UniqueIdentifier).Value = token;
        await q.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Completes silently when the revision matches; otherwise it throws
    /// UnauthorizedAccessException.
    /// </summary>
    internal async Task RequireCredentialRevisionAsync(
        InventoryIdentity identity,
        byte[] revision,
        CancellationToken ct)
    {
        // Longitud antes de SqlBinary: un token actual de otra longitud es una desconexión limpia.
        if (revision is null || revision.Length != 32)
        {
            throw new UnauthorizedAccessException();
        }

        await using var c = new SqlConnection(cs);
        await c.OpenAsync(ct);
        await using var q = new SqlCommand("dbo.QuarilioCheckCredentialRevision", c)
        {
            CommandType = CommandType.StoredProcedure
        };
        q.Parameters.Add("@UserId", SqlDbType.Int).Value = identity.UserId;
        q.Parameters.Add("@UserName", SqlDbType.NVarChar, 100).Value = identity.UserName;
        q.Parameters.Add("@Revision", SqlDbType.Binary, 32).Value = revision;
        // ExecuteScalarAsync returns null only when the procedure yields no rows, so only that
        // case is rejected.
        if (await q.ExecuteScalarAsync(ct) is null)
        {
            throw new UnauthorizedAccessException();
        }
    }

    /// <summary>
    /// Runs a full login, then a separate query requires the account to be active, unlocked and
    /// flagged as able to authorize refunds. It returns the identity or null.
    /// </summary>
    public async Task<InventoryIdentity?> AuthenticateRefundSupervisorAsync(
        string username, string password, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(username) || string.IsNullOrEmpty(password))
        {
            return null;
        }

        var identity = await LoginAsync(username, password, ct);
        if (identity is null)
        {
            return null;
        }

        await using var c = new SqlConnection(cs);
        await c.OpenAsync(ct);
        await using var q = new SqlCommand("""
            SELECT COUNT_BIG(*) FROM dbo.InventoryUsers
            WHERE Id=@id AND IsActive=1 AND CanAuthorizeRefund=1
              AND (LockedUntilUtc IS NULL OR LockedUntilUtc<=SYSUTCDATETIME())
            """, c);
        q.Parameters.Add("@id", SqlDbType.Int).Value = identity.UserId;
        // The query filters on Id, so the count is 0 or 1, and 1 means a supervisor.
        var supervisor = Convert.ToInt64(await q.ExecuteScalarAsync(ct)) == 1;
        return supervisor ? identity : null;
    }

    /// <summary>Comprueba cuenta activa y área de inventario; no exige permisos de escritura.</summary>
    public async Task RequireInventoryViewAsync(InventoryIdentity identity, CancellationToken ct = default)
    {
        await using var c = new SqlConnection(cs);
        await c.OpenAsync(ct);
        // Module access is checked first. The query then requires the same id and name on an
        // active, unlocked row, so an account renamed since login fails.
        await SecurityAccess.RequireUserAsync(c, identity.UserId, "module.inventario");
        await using var q = new SqlCommand("""
            SELECT COUNT_BIG(*) FROM dbo.InventoryUsers
            WHERE Id=@id AND UserName=@name AND IsActive=1
              AND (LockedUntilUtc IS NULL OR LockedUntilUtc<=SYSUTCDATETIME())
            """, c);
        q.Parameters.Add("@id", SqlDbType.Int).Value = identity.UserId;
        q.Parameters.Add("@name", SqlDbType.NVarChar, 100).Value = identity.UserName;
        if (Convert.ToInt64(await q.ExecuteScalarAsync(ct)) != 1)
        {
            throw new UnauthorizedAccessException("Sin permiso de inventario o cuenta inactiva.");
        }
    }

    /// <summary>
    /// Requires module access, the key "inventory.{permission}", and the matching flag column in
    /// InventoryUsers, throwing UnauthorizedAccessException if any one is missing.
    /// </summary>
    public async Task RequireAsync(
        InventoryIdentity identity,
        string permission,
        CancellationToken ct = default)
    {
        await using var c = new SqlConnection(cs);
        await c.OpenAsync(ct);
        await SecurityAccess.RequireUserAsync(c, identity.UserId, "module.inventario");
        await SecurityAccess.RequireUserAsync(c, identity.UserId, $"inventory.{permission}");
        // Only these four names map to a column. An unknown name is still passed to SecurityAccess
        // above before this switch throws ArgumentException.
        var col = permission switch
        {
            "products" => "CanManageProducts",
            "receive" => "CanReceive",
            "adjust" => "CanAdjust",
            "bottles" => "CanOpenBottles",
            _ => throw new ArgumentException("Permiso desconocido")
        };
        // The column name is part of the SQL text because parameters cannot name columns; its
        // value can only be one of the switch's four literals.
        await using var q = new SqlCommand(
            "SELECT COUNT_BIG(*) FROM dbo.InventoryUsers WHERE Id=@id AND IsActive=1 "
            + $"AND (LockedUntilUtc IS NULL OR LockedUntilUtc<=SYSUTCDATETIME()) AND {col}=1",
            c);
        q.Parameters.Add("@id", SqlDbType.Int).Value = identity.UserId;
        // The result must be exactly one matching row, or the call throws.
        if (Convert.ToInt64(await q.ExecuteScalarAsync(ct)) != 1)
        {
            throw new UnauthorizedAccessException("No tienes permiso para esta operación.");
        }
    }
}
