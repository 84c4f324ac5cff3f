using System.Data;
using Microsoft.Data.SqlClient;

namespace GalraVia.Inventario.Services;

public sealed record RegisterShiftClose(decimal ExpectedCash, decimal DifferenceCash);
public sealed record RegisterClosedShift(long ShiftId, DateTime ClosedUtc, decimal CountedCash);
public sealed class RegisterShiftService
{
    private readonly string _connectionString;

    public RegisterShiftService(string connectionString) => _connectionString = connectionString;

    public async Task<List<RegisterClosedShift>> ClosedShiftsAsync(long? beforeId = null, CancellationToken ct = default, Guid? sessionToken = null)
    {
        await using var connection = new SqlConnection(_connectionString); await connection.OpenAsync(ct);
        await using var cmd = CashierSql.Read(connection, "dbo.QuarilioCashierClosedShifts", sessionToken);
        cmd.Parameters.Add("@BeforeId", SqlDbType.BigInt).Value = (object?)beforeId ?? DBNull.Value;
        await using var rows = await cmd.ExecuteReaderAsync(ct);
        var result = new List<RegisterClosedShift>();
        while (await rows.ReadAsync(ct))
            result.Add(new(rows.GetInt64(0), DateTime.SpecifyKind(rows.GetDateTime(1), DateTimeKind.Utc), rows.GetDecimal(2)));
        return result;
    }

    public async Task<long> OpenAsync(Guid key, int cashierId, string username, decimal openingCash, CancellationToken ct = default, Guid? sessionToken = null)
    {
        Validate(key, cashierId, username); ValidateMoney(openingCash);
        await using var connection = new SqlConnection(_connectionString);
        await connection.OpenAsync(ct);
        await using var cmd = new SqlCommand("dbo.RegisterOpenShift", connection) { CommandType = CommandType.StoredProcedure };
        cmd.Parameters.Add("@CashierSession", SqlDbType.UniqueIdentifier).Value = sessionToken ?? ApplicationSession.Token;
        cmd.Parameters.Add("@OperationKey", SqlDbType.UniqueIdentifier).Value = key;
        cmd.Parameters.Add("@CashierUserId", SqlDbType.Int).Value = cashierId;
        cmd.Parameters.Add("@CashierUserName", SqlDbType.NVarChar, 100).Value = username;
        var amount = cmd.Parameters.Add("@OpeningCash", SqlDbType.Decimal);
        amount.Precision = 18; amount.Scale = 2; amount.Value = openingCash;
        var id = cmd.Parameters.Add("@ShiftId", SqlDbType.BigInt); id.Direction = ParameterDirection.Output;
        await cmd.ExecuteNonQueryAsync(ct); return Convert.ToInt64(id.Value);
    }

    public async Task<RegisterShiftClose> CloseAsync(
        Guid key,
        long shiftId,
        int cashierId,
        string username,
        decimal countedCash,
        string? note = null,
        CancellationToken ct = default,
        Guid? sessionToken = null)
    {
        Validate(key, cashierId, username);
        ValidateMoney(countedCash);
        if (shiftId <= 0 || note?.Length > 500)
            throw new ArgumentException("Datos de cierre inválidos.");
        await using var connection = new SqlConnection(_connectionString);
        await connection.OpenAsync(ct);
        await using var cmd = new SqlCommand("dbo.RegisterCloseShift", connection) { CommandType = CommandType.StoredProcedure };
        cmd.Parameters.Add("@CashierSession", SqlDbType.UniqueIdentifier).Value = sessionToken ?? ApplicationSession.Token;
        cmd.Parameters.Add("@OperationKey", SqlDbType.UniqueIdentifier).Value = key;
        cmd.Parameters.Add("@ShiftId", SqlDbType.BigInt).Value = shiftId;
        cmd.Parameters.Add("@CashierUserId", SqlDbType.Int).Value = cashierId;
        cmd.Parameters.Add("@CashierUserName", SqlDbType.NVarChar, 100).Value = username;
        var counted = cmd.Parameters.Add("@CountedCash", SqlDbType.Decimal);
        counted.Precision = 18;
        counted.Scale = 2;
        counted.Value = countedCash;
        cmd.Parameters.Add("@ClosingNote", SqlDbType.NVarChar, 500).Value = (object?)note ?? DBNull.Value;
        var expected = cmd.Parameters.Add("@ExpectedCash", SqlDbType.Decimal);
        expected.Precision = 18;
        expected.Scale = 2;
        expected.Direction = ParameterDirection.Output;
        var difference = cmd.Parameters.Add("@DifferenceCash", SqlDbType.Decimal);
        difference.Precision = 18;
        difference.Scale = 2;
        difference.Direction = ParameterDirection.Output;
        await cmd.ExecuteNonQueryAsync(ct);
        return new(Convert.ToDecimal(expected.Value), Convert.ToDecimal(difference.Value));
    }

    private static void Validate(Guid key, int id, string name)
    { if (key == Guid.Empty || id <= 0 || string.IsNullOrWhiteSpace(name) || name.Length > 100) throw new ArgumentException("Identidad de caja inválida."); }

    internal static bool IsValidCash(decimal value) => value >= 0 && value <= 9999999999999999.99m && decimal.Round(value, 2) == value;

    private static void ValidateMoney(decimal value)
    { if (!IsValidCash(value)) throw new ArgumentException("Monto inválido."); }
}

public sealed class RegisterCashierSessionService
{
    private readonly string _cs;
    private readonly Guid? _sessionToken;
    public RegisterCashierSessionService(string cs, Guid? sessionToken = null)
    {
        _cs = cs;
        _sessionToken = sessionToken;
    }

    public async Task<long?> GetOpenShiftAsync(int cashierId, CancellationToken ct = default)
    {
        if (cashierId <= 0) throw new ArgumentOutOfRangeException(nameof(cashierId));
        await using var c = new SqlConnection(_cs);
        await c.OpenAsync(ct);
        await using var q = CashierSql.Read(c, "dbo.QuarilioCashierOpenShift", _sessionToken);
        q.Parameters.Add("@id", SqlDbType.Int).Value = cashierId;
        var v = await q.ExecuteScalarAsync(ct);
        return v is null || v is DBNull ? null : Convert.ToInt64(v);
    }

    public async Task RequireOpenShiftAsync(int cashierId, long shiftId, CancellationToken ct = default)
    {
        if (shiftId <= 0 || await GetOpenShiftAsync(cashierId, ct) != shiftId)
            throw new UnauthorizedAccessException("El turno no está abierto o no pertenece al cajero autorizado.");
    }
}
public sealed record PaymentReconciliation(long? SaleId, string TabStatus, long? TabSaleId, bool OperationMatchesTab, bool Cancelled = false);
public sealed class RegisterPaymentReconciliationService
{
    private readonly string _connectionString;
    private readonly Guid? _sessionToken;
    public RegisterPaymentReconciliationService(string connectionString, Guid? sessionToken = null)
    {
        _connectionString = connectionString;
        _sessionToken = sessionToken;
    }
    public async Task<PaymentReconciliation> CheckAsync(Guid operationKey, long tabId, int cashierId, CancellationToken ct = default)
    {
        if (operationKey == Guid.Empty || tabId <= 0 || cashierId <= 0)
            throw new ArgumentException("Identidad de conciliación inválida.");
        await using var connection = new SqlConnection(_connectionString);
        await connection.OpenAsync(ct);
        await using var cmd = CashierSql.Read(connection, "dbo.QuarilioCashierPaymentResult", _sessionToken);
        cmd.Parameters.Add("@OperationKey", SqlDbType.UniqueIdentifier).Value = operationKey;
        cmd.Parameters.Add("@TabId", SqlDbType.BigInt).Value = tabId;
        cmd.Parameters.Add("@CashierUserId", SqlDbType.Int).Value = cashierId;
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        if (!await reader.ReadAsync(ct)) throw new InvalidOperationException("Mesa no encontrada. Requiere revisión manual.");
        long? sale = reader.IsDBNull(0) ? null : reader.GetInt64(0);
        var status = reader.GetString(1);
        long? tabSale = reader.IsDBNull(2) ? null : reader.GetInt64(2);
        return new(sale, status, tabSale, sale is not null && sale == tabSale, reader.GetBoolean(3));
    }
}
