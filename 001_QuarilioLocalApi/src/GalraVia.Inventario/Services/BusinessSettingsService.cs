/*
 * Reads and updates the establishment's business settings, and reads two sets of diagnostic
 * counters, all through stored procedures. Each call opens its connection through
 * ServiceStaffService.OpenReportConnectionAsync with the "module.configuracion" scope. Reads
 * reject a non-positive admin id before connecting and throw when an expected row or result set is
 * missing. The update first checks lengths and the reason locally. It then re-authenticates the
 * administrator with InventoryAccess.LoginAsync before sending trimmed values, an operation key
 * and the expected revision to the update procedure.
 */
using System.Data;
using Microsoft.Data.SqlClient;

namespace GalraVia.Inventario.Services;

/// <summary>
/// Counters are filled by position from columns 0 to 7 of the health procedure's first row, so the
/// parameter order must match the column order.
/// </summary>
public sealed record ConfigurationHealth(
    long TotalSales, long SalesWithBusinessSnapshot,
    long TotalSaleLines, long LinesWithNameSnapshot,
    long NewLinesMissingNameSnapshot,
    long UnverifiedCommissionAttributions,
    long ExcessSharedCommissions,
    long ExcessExternalTipAllocations);

/// <summary>
/// Filled by position from columns 0 to 4 of the receipt integrity procedure's first row.
/// </summary>
public sealed record ReceiptIntegrity(
    long NewSalesMissingBusinessSnapshot, long SaleTotalsMismatch,
    long RefundsExceedSale, long RenamedCatalogProductsPreserved,
    long SalesWithoutLines);

public sealed class BusinessSettingsService
{
    private readonly string connectionString;
    /// <summary>
    /// Optional; it is only passed on to ServiceStaffService when a connection is opened.
    /// </summary>
    private readonly Guid? sessionToken;

    public BusinessSettingsService(string connectionString, Guid? sessionToken = null)
    {
        this.connectionString = connectionString;
        this.sessionToken = sessionToken;
    }

    /// <summary>
    /// A new ServiceStaffService is built on every call, and the caller disposes the returned
    /// connection through await using.
    /// </summary>
    private Task<SqlConnection> OpenSupervisorAsync(int adminUserId, CancellationToken ct)
        => new ServiceStaffService(connectionString, sessionToken).OpenReportConnectionAsync(
            adminUserId, ct, "module.configuracion");

    public async Task<BusinessSettingsResult> ReadAsync(int adminUserId, CancellationToken ct = default)
    {
        if (adminUserId <= 0) throw new UnauthorizedAccessException("Se requiere un administrador autorizado.");
        await using var conn = await OpenSupervisorAsync(adminUserId, ct);
        await using var cmd = new SqlCommand("dbo.QuarilioBusinessSettingsRead", conn) { CommandType = CommandType.StoredProcedure };
        cmd.Parameters.Add("@AdminUserId", SqlDbType.Int).Value = adminUserId;
        cmd.Parameters.Add("@HistoryLimit", SqlDbType.Int).Value = 200;
        await using var r = await cmd.ExecuteReaderAsync(ct);
        // Only the first row of the first result set is read: columns 0 to 4 as strings, 5 as an
        // int and 6 as a DateTime.
        if (!await r.ReadAsync(ct)) throw new InvalidOperationException("Configuración del establecimiento no disponible.");
        var settings = new BusinessSettings(
            r.GetString(0), r.GetString(1), r.GetString(2), r.GetString(3), r.GetString(4),
            r.GetInt32(5), r.GetDateTime(6));
        var audit = new List<BusinessSettingsAudit>();
        // The second result set must exist. If it exists but has no rows, the audit list comes
        // back empty.
        if (!await r.NextResultAsync(ct)) throw new InvalidOperationException("Historial de configuración no disponible.");
        // Reads 17 columns by ordinal: 16 go to the constructor and column 16 goes to AdminName.
        // The procedure's column order must match these types.
        while (await r.ReadAsync(ct)) audit.Add(new(r.GetDateTime(0), r.GetInt32(1), r.GetString(2), r.GetInt32(3),
            r.GetInt32(4), r.GetString(5), r.GetString(6), r.GetString(7), r.GetString(8), r.GetString(9), r.GetString(10),
            r.GetString(11), r.GetString(12), r.GetString(13), r.GetString(14), r.GetString(15)) { AdminName = r.GetString(16) });
        return new BusinessSettingsResult(settings, audit);
    }

    public async Task<ConfigurationHealth> HealthAsync(int adminUserId, CancellationToken ct = default)
    {
        if (adminUserId <= 0) throw new UnauthorizedAccessException("Se requiere administrador autorizado.");
        await using var conn = await OpenSupervisorAsync(adminUserId, ct);
        await using var cmd = new SqlCommand("dbo.QuarilioConfigurationHealthRead", conn) { CommandType = CommandType.StoredProcedure };
        cmd.Parameters.Add("@AdminUserId", SqlDbType.Int).Value = adminUserId;
        await using var r = await cmd.ExecuteReaderAsync(ct);
        if (!await r.ReadAsync(ct)) throw new InvalidOperationException("Diagnóstico de configuración no disponible.");
        // GetInt64 needs each column to arrive as a 64-bit integer.
        return new(r.GetInt64(0), r.GetInt64(1), r.GetInt64(2), r.GetInt64(3), r.GetInt64(4), r.GetInt64(5), r.GetInt64(6), r.GetInt64(7));
    }

    public async Task<ReceiptIntegrity> ReceiptIntegrityAsync(int adminUserId, CancellationToken ct = default)
    {
        if (adminUserId <= 0) throw new UnauthorizedAccessException("Se requiere administrador autorizado.");
        await using var conn = await OpenSupervisorAsync(adminUserId, ct);
        await using var cmd = new SqlCommand("dbo.QuarilioReceiptIntegrityRead", conn) { CommandType = CommandType.StoredProcedure };
        cmd.Parameters.Add("@AdminUserId", SqlDbType.Int).Value = adminUserId;
        await using var r = await cmd.ExecuteReaderAsync(ct);
        if (!await r.ReadAsync(ct)) throw new InvalidOperationException("La comprobación de recibos no está disponible.");
        return new(r.GetInt64(0), r.GetInt64(1), r.GetInt64(2), r.GetInt64(3), r.GetInt64(4));
    }

    public async Task UpdateAsync(
        Guid operationKey,
        int expectedRevision,
        string businessName,
        string address,
        string phone,
        string receiptFooter,
        string taxJurisdiction,
        int expectedAdminId,
        string adminUserName,
        string password,
        string reason,
        CancellationToken ct = default)
    {
        // Revisions start at 1, and an empty Guid is not accepted as an operation key.
        if (operationKey == Guid.Empty || expectedRevision < 1 || expectedAdminId <= 0)
            throw new ArgumentException("Operación y revisión obligatorias.");
        // The minimum length is checked on the trimmed name, but the maximum is checked on the raw
        // string. For example, "  A " fails because it trims to one character. A null address,
        // phone, footer or jurisdiction throws NullReferenceException here.
        if (string.IsNullOrWhiteSpace(businessName) || businessName.Trim().Length < 2 || businessName.Length > 100
            || address.Length > 200 || phone.Length > 40 || receiptFooter.Length > 200 || taxJurisdiction.Length > 80)
            throw new ArgumentException("Nombre o datos de establecimiento inválidos.");
        // Checked the same way as the name: "cambio" trims to 6 characters and is rejected, while
        // any reason longer than 400 raw characters fails even if its trimmed text would fit.
        if (string.IsNullOrWhiteSpace(reason) || reason.Trim().Length < 10 || reason.Length > 400)
            throw new ArgumentException("Debes indicar el motivo del cambio (10 a 400 caracteres).");
        if (string.IsNullOrWhiteSpace(adminUserName) || string.IsNullOrEmpty(password))
            throw new UnauthorizedAccessException("Introduce credenciales administrativas.");
        // Only the user name is trimmed; the password is passed exactly as typed.
        var authenticated = await new InventoryAccess(connectionString).LoginAsync(adminUserName.Trim(), password, ct);
        // Valid credentials are not enough: they must belong to expectedAdminId and carry
        // product-management rights.
        if (authenticated is null || !authenticated.CanManageProducts || authenticated.UserId != expectedAdminId)
            throw new UnauthorizedAccessException("Las credenciales no corresponden al administrador autorizado.");
        // After the check above, expectedAdminId equals authenticated.UserId, so the connection
        // and the credentials refer to the same administrator.
        await using var conn = await OpenSupervisorAsync(expectedAdminId, ct);
        await using var q = new SqlCommand("dbo.QuarilioBusinessSettingsUpdate", conn)
        { CommandType = CommandType.StoredProcedure };
        q.Parameters.Add("@OperationKey", SqlDbType.UniqueIdentifier).Value = operationKey;
        q.Parameters.Add("@ExpectedRevision", SqlDbType.Int).Value = expectedRevision;
        q.Parameters.Add("@BusinessName", SqlDbType.NVarChar, 100).Value = businessName.Trim();
        q.Parameters.Add("@BusinessAddress", SqlDbType.NVarChar, 200).Value = address.Trim();
        q.Parameters.Add("@BusinessPhone", SqlDbType.NVarChar, 40).Value = phone.Trim();
        q.Parameters.Add("@ReceiptFooter", SqlDbType.NVarChar, 200).Value = receiptFooter.Trim();
        q.Parameters.Add("@TaxJurisdiction", SqlDbType.NVarChar, 80).Value = taxJurisdiction.Trim();
        // The id and user name sent here come from the LoginAsync result, not from the typed
        // input.
        q.Parameters.Add("@AdminUserId", SqlDbType.Int).Value = authenticated.UserId;
        q.Parameters.Add("@AdminUserName", SqlDbType.NVarChar, 100).Value = authenticated.UserName;
        q.Parameters.Add("@Reason", SqlDbType.NVarChar, 400).Value = reason.Trim();
        // No result is read back; the update counts as successful when this call does not throw.
        await q.ExecuteNonQueryAsync(ct);
    }
}
