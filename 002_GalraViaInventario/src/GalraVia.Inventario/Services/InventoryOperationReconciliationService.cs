using System.Security.Cryptography;
using Microsoft.Data.SqlClient;

namespace GalraVia.Inventario.Services;

public sealed record InventoryOperationReconciliation(bool Confirmed);

public sealed class InventoryOperationReconciliationService(
    string connectionString, Guid? sessionToken = null)
{
    public async Task<InventoryOperationReconciliation> CheckAsync(Guid key, int productId,
        string kind, decimal amount, string actor, CancellationToken ct = default)
    {
        if (key == Guid.Empty || productId <= 0 || string.IsNullOrWhiteSpace(actor))
            throw new ArgumentException("Operación de inventario inválida.");
        var (type, reason) = kind switch
        {
            "COUNT" when amount is >= 0 and <= 1000000000 => ("CONTEO_FISICO", "CONTEO_FISICO"),
            "OPEN" when amount == 1 => ("ABRIR_BOTELLA", "ABRIR_BOTELLA"),
            "SHOT" when amount is > 0 and <= 1000000000 => ("CONSUMO_TRAGO", "CONSUMO_TRAGO"),
            _ => throw new ArgumentException("Operación o cantidad incompatible.")
        };
        if (decimal.Round(amount, 3) != amount) throw new ArgumentException("Precisión no admitida.");
        byte[] fingerprint = InventoryOperations.Fingerprint(type, productId, actor, amount);
        await using var connection = new SqlConnection(connectionString);
        await connection.OpenAsync(ct);
        await using var cmd = InventoryReadCommand.Create("QuarilioInventoryOperationResult", connection, sessionToken);
        cmd.Parameters.Add("@key", System.Data.SqlDbType.UniqueIdentifier).Value = key;
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        if (!await reader.ReadAsync(ct)) return new(false);
        if (reader.GetInt32(0) != productId || reader.GetString(1) != reason ||
            !string.Equals(reader.GetString(2), actor, StringComparison.Ordinal) || reader.IsDBNull(3) ||
            !CryptographicOperations.FixedTimeEquals(reader.GetFieldValue<byte[]>(3), fingerprint))
            throw new InvalidOperationException("Clave usada con otra operación, identidad o parámetros. Revisión supervisora.");
        return new(true);
    }
}
