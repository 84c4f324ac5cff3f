/*
 * Records a register refund and reads shift totals from SQL Server, opening a new connection for
 * each call. RefundAsync checks the request in memory, passes each field as a typed parameter to a
 * stored procedure and returns the id from an output parameter. SummaryAsync maps the first row of
 * a shift read into a summary. ClosingReceiptAsync builds on that summary and adds a cashier
 * display name, but only for closed shifts.
 */
using Microsoft.Data.SqlClient;
using System.Runtime.CompilerServices;

namespace GalraVia.Inventario.Services;

/// <summary>Devoluciones y resumen de cierre del turno del cajero.</summary>
public sealed class RegisterRefundService
{
    readonly string cs;
    /// <summary>
    /// Optional token handed to CashierSql.Read for shift reads; RefundAsync does not use it.
    /// </summary>
    readonly Guid? readToken;
    public RegisterRefundService(string connectionString, Guid? readSessionToken = null) { cs = connectionString; readToken = readSessionToken; }
    public async Task<long> RefundAsync(RegisterRefundRequest r, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(r);
        // Every failed check raises the same ArgumentException. Amounts must be non-negative, have
        // a positive total and use at most two decimals: 10.005 rounds to 10.00 (decimal.Round
        // rounds to even by default), no longer equals the input, and is rejected.
        if (r.OperationKey == Guid.Empty || r.SaleId <= 0 || r.ShiftId <= 0 || r.CashierId <= 0 || r.SupervisorId <= 0
            || string.IsNullOrWhiteSpace(r.CashierName) || string.IsNullOrWhiteSpace(r.SupervisorName)
            || r.CashierName.Length > 100 || r.SupervisorName.Length > 100 || string.IsNullOrWhiteSpace(r.Reason) || r.Reason.Length > 400
            || r.Cash < 0 || r.Card < 0 || r.Cash + r.Card + r.Zelle <= 0 || r.Zelle < 0
            || decimal.Round(r.Zelle, 2) != r.Zelle || decimal.Round(r.Cash, 2) != r.Cash || decimal.Round(r.Card, 2) != r.Card)
            throw new ArgumentException("Devolución inválida.");
        await using SqlConnection connection = new(cs);
        await connection.OpenAsync(ct);
        await using SqlCommand cmd = new("dbo.RegisterRefundSale", connection) { CommandType = System.Data.CommandType.StoredProcedure };
        cmd.Parameters.Add("@OperationKey", System.Data.SqlDbType.UniqueIdentifier).Value = r.OperationKey;
        cmd.Parameters.Add("@SaleId", System.Data.SqlDbType.BigInt).Value = r.SaleId;
        cmd.Parameters.Add("@ShiftId", System.Data.SqlDbType.BigInt).Value = r.ShiftId;
        cmd.Parameters.Add("@CashierUserId", System.Data.SqlDbType.Int).Value = r.CashierId;
        cmd.Parameters.Add("@CashierUserName", System.Data.SqlDbType.NVarChar, 100).Value = r.CashierName;
        cmd.Parameters.Add("@SupervisorUserId", System.Data.SqlDbType.Int).Value = r.SupervisorId;
        cmd.Parameters.Add("@SupervisorUserName", System.Data.SqlDbType.NVarChar, 100).Value = r.SupervisorName;
        // All three amounts share decimal(18,2), which matches the two-decimal check above.
        foreach ((string name, decimal value) in (new[] { ("@CashAmount", r.Cash), ("@CardAmount", r.Card), ("@ZelleAmount", r.Zelle) }))
        { SqlParameter p = cmd.Parameters.Add(name, System.Data.SqlDbType.Decimal); p.Precision = 18; p.Scale = 2; p.Value = value; }
        cmd.Parameters.Add("@Reason", System.Data.SqlDbType.NVarChar, 400).Value = r.Reason;
        // When the request has no bottle code, this parameter is left off the call rather than
        // sent as null.
        if (r.BottleCode is not null)
            cmd.Parameters.Add("@BottleCode", System.Data.SqlDbType.NVarChar, 80).Value = Services.BottleTrackingService.NormalizeCode(r.BottleCode);
        // SaleLineId is sent only together with a product barcode; a missing line id becomes
        // DBNull, so the parameter is still present.
        if (r.ProductBarcode is not null) { cmd.Parameters.Add("@ProductBarcode", System.Data.SqlDbType.NVarChar, 80).Value = r.ProductBarcode; cmd.Parameters.Add("@SaleLineId", System.Data.SqlDbType.BigInt).Value = (object?)r.SaleLineId ?? DBNull.Value; }
        // Falls back to ApplicationSession.Token when the request carries no cashier session.
        cmd.Parameters.Add("@CashierSession", System.Data.SqlDbType.UniqueIdentifier).Value = r.CashierSession ?? ApplicationSession.Token;
        cmd.Parameters.Add("@SupervisorSession", System.Data.SqlDbType.UniqueIdentifier).Value = r.SupervisorSession;
        SqlParameter id = cmd.Parameters.Add("@RefundId", System.Data.SqlDbType.BigInt); id.Direction = System.Data.ParameterDirection.Output;
        await cmd.ExecuteNonQueryAsync(ct);
        // The output parameter holds its value only after execution completes, so it is read here
        // and not earlier.
        return Convert.ToInt64(id.Value);
    }
    public async Task<RegisterShiftSummary?> SummaryAsync(long shiftId, CancellationToken ct = default)
    {
        if (shiftId <= 0) throw new ArgumentOutOfRangeException(nameof(shiftId));
        await using SqlConnection connection = new(cs);
        await connection.OpenAsync(ct);
        await using SqlCommand command = CashierSql.Read(connection, "dbo.QuarilioCashierReadShift", readToken);
        command.Parameters.Add("@ShiftId", System.Data.SqlDbType.BigInt).Value = shiftId;
        await using SqlDataReader reader = await command.ExecuteReaderAsync(ct);
        // A shift with no row yields null; only the first row is read.
        if (!await reader.ReadAsync(ct)) return null;
        // Columns are read by ordinal, so the procedure's column order must stay in step: column 1
        // is skipped, and ordinals 2, 4, 5 and 6 may be null. SpecifyKind marks the close time as
        // UTC without shifting its value.
        return new RegisterShiftSummary(reader.GetInt64(0), reader.GetDecimal(3), reader.GetDecimal(7), reader.GetDecimal(8), reader.GetDecimal(9), reader.GetDecimal(10),
                                     reader.IsDBNull(5) ? null : reader.GetDecimal(5), reader.IsDBNull(6) ? null : reader.GetDecimal(6))
        { ZelleSales = reader.GetDecimal(11), ZelleRefunds = reader.GetDecimal(12),
            ClosedUtc = reader.IsDBNull(2) ? null : DateTime.SpecifyKind(reader.GetDateTime(2), DateTimeKind.Utc),
            CountedCash = reader.IsDBNull(4) ? null : reader.GetDecimal(4) };
    }
    /// <summary>Une el corte cerrado almacenado con el nombre del cajero.</summary>
    public async Task<RegisterClosingReceipt?> ClosingReceiptAsync(long shiftId, int cashierId, string username, CancellationToken ct = default)
    {
        RegisterShiftSummary? summary = await SummaryAsync(shiftId, ct);
        // Returns null both when the shift is missing and when it is still open (no ClosedUtc).
        if (summary?.ClosedUtc is null)
            return null;
        // The connection used by SummaryAsync is already disposed at this point, so a second one
        // is opened.
        await using SqlConnection connection = new(cs);
        await connection.OpenAsync(ct);
        // The lookup matches both id and user name, so a mismatched pair finds no row.
        await using SqlCommand command = new("SELECT DisplayName FROM dbo.InventoryUsers WHERE Id=@id AND UserName=@username", connection);
        command.Parameters.Add("@id", System.Data.SqlDbType.Int).Value = cashierId;
        command.Parameters.Add("@username", System.Data.SqlDbType.NVarChar, 100).Value = username;
        string? cashierName = await command.ExecuteScalarAsync(ct) as string;
        // No row, a DBNull value or a blank display name all fall back to the user name.
        return new RegisterClosingReceipt(string.IsNullOrWhiteSpace(cashierName) ? username : cashierName, summary);
    }
}
public sealed record BottleSaleChoice(long Id, string Label);
/// <summary>
/// Holds a bottle code and price with cash, card and transfer portions and a sale line id; the
/// record does not check that the portions add up to Price.
/// </summary>
public sealed record RefundableBottle(string Code, string Name, decimal Price, decimal Cash, decimal Card, decimal Transfer, long LineId);
