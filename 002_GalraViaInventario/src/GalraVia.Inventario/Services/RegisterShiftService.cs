/*
 * Opens and closes cash-register shifts and lists closed ones; each call opens its own SQL Server
 * connection and runs one stored procedure. Open and close first validate identity and cash
 * amounts locally. They then pass a cashier session value that falls back to
 * ApplicationSession.Token and read their results from output parameters. The list call builds its
 * command through CashierSql.Read and sends BeforeId as NULL when none is given.
 */
using System.Data;
using Microsoft.Data.SqlClient;

namespace GalraVia.Inventario.Services;

/// <summary>
/// Result of CloseAsync. Both amounts are read from the procedure's output parameters.
/// </summary>
public sealed record RegisterShiftClose(
    decimal ExpectedCash,
    decimal DifferenceCash);

public sealed record RegisterClosedShift(
    long ShiftId,
    DateTime ClosedUtc,
    decimal CountedCash);

public sealed class RegisterShiftService
{
    private readonly string cs;

    public RegisterShiftService(string connectionString) => cs = connectionString;

    /// <summary>
    /// Returns an empty list when no rows come back. sessionToken is handed to CashierSql.Read
    /// unchanged.
    /// </summary>
    public async Task<List<RegisterClosedShift>> ClosedShiftsAsync(
        long? beforeId = null,
        CancellationToken ct = default,
        Guid? sessionToken = null)
    {
        await using var connection = new SqlConnection(cs);
        await connection.OpenAsync(ct);

        await using var cmd = CashierSql.Read(
            connection,
            "dbo.QuarilioCashierClosedShifts",
            sessionToken);
        cmd.Parameters.Add("@BeforeId", SqlDbType.BigInt).Value = (object?)beforeId ?? DBNull.Value;

        await using var rows = await cmd.ExecuteReaderAsync(ct);
        var result = new List<RegisterClosedShift>();
        // Columns are read by position (0 shift id, 1 close time, 2 counted cash), so the result
        // column order must stay as shown. SpecifyKind only labels the time as UTC without
        // shifting it.
        while (await rows.ReadAsync(ct))
            result.Add(new RegisterClosedShift(
                rows.GetInt64(0),
                DateTime.SpecifyKind(rows.GetDateTime(1), DateTimeKind.Utc),
                rows.GetDecimal(2)));
        return result;
    }

    public async Task<long> OpenAsync(
        Guid key,
        int cashierId,
        string username,
        decimal openingCash,
        CancellationToken ct = default,
        Guid? sessionToken = null)
    {
        Validate(key, cashierId, username);
        ValidateMoney(openingCash);

        await using var connection = new SqlConnection(cs);
        await connection.OpenAsync(ct);

        await using var cmd = new SqlCommand("dbo.RegisterOpenShift", connection)
        {
            CommandType = CommandType.StoredProcedure
        };
        // When sessionToken is null, ApplicationSession.Token is sent instead.
        cmd.Parameters.Add("@CashierSession", SqlDbType.UniqueIdentifier).Value =
            sessionToken ?? ApplicationSession.Token;
        cmd.Parameters.Add("@OperationKey", SqlDbType.UniqueIdentifier).Value = key;
        cmd.Parameters.Add("@CashierUserId", SqlDbType.Int).Value = cashierId;
        cmd.Parameters.Add("@CashierUserName", SqlDbType.NVarChar, 100).Value = username;
        var opening = cmd.Parameters.Add("@OpeningCash", SqlDbType.Decimal);
        opening.Precision = 18;
        opening.Scale = 2;
        opening.Value = openingCash;
        // The new shift id is available only through this output parameter, after execution.
        var id = cmd.Parameters.Add("@ShiftId", SqlDbType.BigInt);
        id.Direction = ParameterDirection.Output;

        await cmd.ExecuteNonQueryAsync(ct);
        return Convert.ToInt64(id.Value);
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
        // A null note is allowed and is sent as SQL NULL. The 500-character cap matches the
        // NVarChar(500) parameter below.
        if (shiftId <= 0 || note?.Length > 500)
            throw new ArgumentException("Datos de cierre inválidos.");

        await using var connection = new SqlConnection(cs);
        await connection.OpenAsync(ct);

        await using var cmd = new SqlCommand("dbo.RegisterCloseShift", connection)
        {
            CommandType = CommandType.StoredProcedure
        };
        cmd.Parameters.Add("@CashierSession", SqlDbType.UniqueIdentifier).Value =
            sessionToken ?? ApplicationSession.Token;
        cmd.Parameters.Add("@OperationKey", SqlDbType.UniqueIdentifier).Value = key;
        cmd.Parameters.Add("@ShiftId", SqlDbType.BigInt).Value = shiftId;
        cmd.Parameters.Add("@CashierUserId", SqlDbType.Int).Value = cashierId;
        cmd.Parameters.Add("@CashierUserName", SqlDbType.NVarChar, 100).Value = username;
        var counted = cmd.Parameters.Add("@CountedCash", SqlDbType.Decimal);
        counted.Precision = 18;
        counted.Scale = 2;
        counted.Value = countedCash;
        cmd.Parameters.Add("@ClosingNote", SqlDbType.NVarChar, 500).Value =
            (object?)note ?? DBNull.Value;

        // Both outputs are declared with precision 18 and scale 2 and are filled only once
        // ExecuteNonQueryAsync completes.
        var expected = cmd.Parameters.Add("@ExpectedCash", SqlDbType.Decimal);
        expected.Precision = 18;
        expected.Scale = 2;
        expected.Direction = ParameterDirection.Output;
        var difference = cmd.Parameters.Add("@DifferenceCash", SqlDbType.Decimal);
        difference.Precision = 18;
        difference.Scale = 2;
        difference.Direction = ParameterDirection.Output;

        await cmd.ExecuteNonQueryAsync(ct);
        return new RegisterShiftClose(
            Convert.ToDecimal(expected.Value),
            Convert.ToDecimal(difference.Value));
    }

    /// <summary>
    /// Identity check shared by open and close. The 100-character cap matches the NVarChar(100)
    /// username parameter.
    /// </summary>
    private static void Validate(Guid key, int id, string name)
    {
        if (key == Guid.Empty || id <= 0 || string.IsNullOrWhiteSpace(name) || name.Length > 100)
            throw new ArgumentException("Identidad de caja inválida.");
    }

    /// <summary>
    /// Accepts 0 through 999999999.99 with at most two decimals. For example, 10.5 passes and
    /// 10.005 fails because rounding to two places changes it. The cap fits the decimal(18,2)
    /// parameters.
    /// </summary>
    internal static bool IsValidCash(decimal value)
        => value >= 0m && value <= 999999999.99m && decimal.Round(value, 2) == value;

    private static void ValidateMoney(decimal value)
    {
        if (!IsValidCash(value))
            throw new ArgumentException("Monto inválido.");
    }
}
