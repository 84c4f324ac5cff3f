using System.Data;
using System.Security.Cryptography;
using Microsoft.Data.SqlClient;

namespace GalraVia.Inventario.Services;

/// <summary>Unambiguous reconciliation result for an idempotent count/open/shot.</summary>
public sealed record InventoryOperationReconciliation(bool Confirmed);

/// <summary>
/// Fingerprint-scoped proof. An idempotency key stands for the whole
/// operation: product, kind, actor and amount.
/// Same key + same facts is confirmation only; same key with changed facts fails
/// closed; no row reports "not found".
/// </summary>
public sealed class InventoryOperationReconciliationService
{
    private readonly string _cs;
    private readonly Guid? _session;

    /// <summary>Create the exact-fingerprint reader that never mutates stock/POS facts.</summary>
    public InventoryOperationReconciliationService(string connectionString, Guid? sessionToken = null)
        => (_cs, _session) = (connectionString, sessionToken);

    /// <summary>Confirm only the same immutable count/open/shot fingerprint.</summary>
    public async Task<InventoryOperationReconciliation> CheckAsync(Guid key, int productId, string kind,
        decimal amount, string actor, CancellationToken ct = default)
    {
        // Checked before any connection opens, so a malformed retry fails without a database call.
        if (key == Guid.Empty || productId <= 0 || string.IsNullOrWhiteSpace(actor))
            throw new ArgumentException("Operación de inventario inválida.");
        // Each accepted kind maps to the reason stored with the row. OPEN is valid only for
        // exactly one unit, COUNT allows zero, SHOT must be positive, and any other kind throws.
        var (storedKind, reason) = kind switch
        {
            "COUNT" when amount >= 0m && amount <= 1_000_000_000m => ("CONTEO_FISICO", "CONTEO_FISICO"),
            "OPEN" when amount == 1m => ("ABRIR_BOTELLA", "ABRIR_BOTELLA"),
            "SHOT" when amount > 0m && amount <= 1_000_000_000m => ("CONSUMO_TRAGO", "CONSUMO_TRAGO"),
            _ => throw new ArgumentException("Operación o cantidad incompatible."),
        };
        // At most three decimals: 0.125 passes, while 0.1255 rounds to 0.126 and is rejected.
        // Trailing zeros pass, since 0.500 equals 0.5.
        if (decimal.Round(amount, 3) != amount) throw new ArgumentException("Precisión no admitida.");
        // Built from the mapped stored kind rather than the caller's kind, matching the reason the
        // row is compared against.
        var fp = InventoryOperations.Fingerprint(storedKind, productId, actor, amount);

        await using var cn = new SqlConnection(_cs);
        await cn.OpenAsync(ct);
        await using var cmd = InventoryReadCommand.Create("QuarilioInventoryOperationResult", cn, _session);
        cmd.Parameters.Add("@key", SqlDbType.UniqueIdentifier).Value = key;
        await using var r = await cmd.ExecuteReaderAsync(ct);
        // A missing row means "not found" and is reported as unconfirmed, not as an error.
        if (!await r.ReadAsync(ct)) return new InventoryOperationReconciliation(false);
        // The persisted row is authoritative for its exact fingerprint. A
        // different fingerprint, actor, product or reason means the key was
        // used for another operation and must never prove this retry.
        if (r.GetInt32(0) != productId || r.GetString(1) != reason
            || !string.Equals(r.GetString(2), actor, StringComparison.Ordinal)
            || r.IsDBNull(3) || !CryptographicOperations.FixedTimeEquals(r.GetFieldValue<byte[]>(3), fp))
            throw new InvalidOperationException("Clave usada con otra operación, identidad o parámetros. Revisión supervisora.");
        return new InventoryOperationReconciliation(true);
    }
}
