/*
 * Validates a requested change to an inventory lot (a new expiry date, a withdrawal or a
 * replacement of units), then sends it to a stored procedure together with a SHA-256 fingerprint
 * of the request. The connection string is kept per instance, and each call opens its own
 * connection.
 */
using System.Data;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.SqlClient;

namespace GalraVia.Inventario.Services;

public sealed class InventoryExpiryService
{
    private string _connectionString;

    public InventoryExpiryService(string cs) => _connectionString = cs;

    public async Task ChangeAsync(Guid key, InventoryLot expected, string mode, decimal quantity,
        DateTime? date, string reason)
    {
        // Trimming comes before validation and hashing, so the length check and the fingerprint
        // see the same text; the date keeps only its day.
        reason = reason.Trim(); date = date?.Date;
        // Quantities may have at most three decimals: 1.2345 rounds to 1.235, which differs from
        // the input, so it is rejected. DATE allows quantity 0; the other modes need 0 < quantity
        // ≤ expected.Units.
        if (key == Guid.Empty || mode is not ("DATE" or "WITHDRAW" or "REPLACE") ||
            reason.Length is < 10 or > 400 || quantity < 0 || decimal.Round(quantity, 3) != quantity ||
            (mode != "DATE" && (quantity <= 0 || quantity > expected.Units)) ||
            (mode is "DATE" or "REPLACE" && date is null))
            throw new ArgumentException("Selecciona un lote, una cantidad válida y un motivo de al menos 10 caracteres. La fecha nueva no puede estar vencida.");
        InventoryIdentity user = ApplicationSession.Require();
        // Invariant formatting with fixed patterns gives identical bytes for identical requests
        // under any culture.
        byte[] fingerprint = SHA256.HashData(Encoding.UTF8.GetBytes(FormattableString.Invariant(
            $"{user.UserId}|{expected.ProductId}|{expected.LotId}|{expected.Units:0.000}|{expected.ExpiryDate:yyyy-MM-dd}|{mode}|{quantity:0.000}|{date:yyyy-MM-dd}|{reason}")));
        await using var connection = new SqlConnection(_connectionString);
        await connection.OpenAsync();
        await using var cmd = new SqlCommand("dbo.QuarilioChangeLotExpiry", connection) { CommandType = CommandType.StoredProcedure };
        cmd.Parameters.Add("@session", SqlDbType.UniqueIdentifier).Value = ApplicationSession.Token;
        cmd.Parameters.Add("@userId", SqlDbType.Int).Value = user.UserId;
        cmd.Parameters.Add("@key", SqlDbType.UniqueIdentifier).Value = key;
        // Length 32 matches the SHA-256 output size.
        cmd.Parameters.Add("@hash", SqlDbType.Binary, 32).Value = fingerprint;
        cmd.Parameters.Add("@product", SqlDbType.Int).Value = expected.ProductId;
        cmd.Parameters.Add("@lot", SqlDbType.BigInt).Value = expected.LotId;
        cmd.Parameters.AddWithValue("@units", expected.Units);
        cmd.Parameters.AddWithValue("@quantity", quantity);
        cmd.Parameters.Add("@old", SqlDbType.Date).Value = (object?)expected.ExpiryDate ?? DBNull.Value;
        cmd.Parameters.Add("@new", SqlDbType.Date).Value = (object?)date ?? DBNull.Value;
        cmd.Parameters.Add("@mode", SqlDbType.VarChar, 12).Value = mode;
        cmd.Parameters.Add("@reason", SqlDbType.NVarChar, 400).Value = reason;
        // Nothing is read back; failures raised by the procedure surface as exceptions.
        await cmd.ExecuteNonQueryAsync();
    }
}
