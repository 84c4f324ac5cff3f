using System.Data;
using Microsoft.Data.SqlClient;

namespace GalraVia.Inventario.Services;

/// <summary>Unambiguous reconciliation result for an idempotent receipt.</summary>
public sealed record InventoryReceiptReconciliation(bool Confirmed);

/// <summary>Read-only receipt-key proof; never mutates stock/cost and fails closed on ambiguity.</summary>
public sealed class InventoryReceiptReconciliationService
{
    private readonly string _cs;
    private readonly Guid? _session;

    /// <summary>Create the key-scoped reconciliation reader.</summary>
    public InventoryReceiptReconciliationService(string connectionString, Guid? sessionToken = null)
        => (_cs, _session) = (connectionString, sessionToken);

    /// <summary>Confirm whether the exact receive completed, or reject a key used for different facts.</summary>
    public async Task<InventoryReceiptReconciliation> CheckAsync(Guid key, int productId, decimal units, string actor, CancellationToken ct = default)
    {
        // Units need at most three decimals: 2.5 passes and 2.0005 is rejected. Zero or negative
        // receipts are invalid.
        if (key == Guid.Empty || productId <= 0 || units <= 0m || decimal.Round(units, 3) != units || string.IsNullOrWhiteSpace(actor))
            throw new ArgumentException("Clave de recepción inválida.");

        await using var connection = new SqlConnection(_cs);
        await connection.OpenAsync(ct);
        await using var command = InventoryReadCommand.Create("QuarilioInventoryReceiptResult", connection, _session);
        command.Parameters.Add("@key", SqlDbType.UniqueIdentifier).Value = key;
        await using var reader = await command.ExecuteReaderAsync(ct);
        // No row for the key is reported as unconfirmed rather than as an error.
        if (!await reader.ReadAsync(ct))
            return new InventoryReceiptReconciliation(false);
        // Decimals compare by value, so a stored 2.500 matches 2.5. The actor compares ordinally,
        // so a case difference counts as another actor.
        if (reader.GetInt32(0) != productId || reader.GetDecimal(1) != units
            || reader.GetString(2) != "RECEPCION_LOTE"
            || !string.Equals(reader.GetString(3), actor, StringComparison.Ordinal))
            // An existing idempotent row for different facts must never be
            // mistaken for confirmation of this retry; confirmed matching facts
            // are the only positive result.
            throw new InvalidOperationException("Clave de inventario utilizada para otros datos. Revisión administrativa.");
        // Reached only when product, units, reason and actor all match.
        return new InventoryReceiptReconciliation(true);
    }
}
