/*
 * Asks the database whether a refund operation key already produced a refund for one sale and
 * shift. CheckAsync validates its inputs, runs one procedure and turns the first row into one of
 * three outcomes: nothing found, a cancelled operation, or a refund id that belongs to that sale,
 * shift and cashier.
 */
using Microsoft.Data.SqlClient;
using System.Data;

namespace GalraVia.Inventario.Services;

public sealed record RefundReconciliation(
    long? RefundId,
    bool OperationMatchesSale,
    bool Cancelled = false);

// Permite reanudar Caja tras un apagado después de que el procedimiento comprometió
// la devolución. Una clave desconocida u operada para otra venta no autoriza nada.
public sealed class RegisterRefundReconciliationService
{
    private readonly string connection;
    private readonly Guid? sessionToken;

    public RegisterRefundReconciliationService(string connectionString,
        Guid? sessionToken = null)
    {
        connection = connectionString;
        this.sessionToken = sessionToken;
    }

    public async Task<RefundReconciliation> CheckAsync(Guid key, long saleId,
        long shiftId, int cashierId, CancellationToken ct = default)
    {
        if (key == Guid.Empty || saleId <= 0 || shiftId <= 0 || cashierId <= 0)
            throw new ArgumentException("Datos de conciliación inválidos.");
        using var db = new SqlConnection(connection);
        await db.OpenAsync(ct);
        using var q = CashierSql.Read(db, "dbo.QuarilioCashierRefundResult", sessionToken);
        q.Parameters.Add("@key", SqlDbType.UniqueIdentifier).Value = key;
        q.Parameters.Add("@SaleId", SqlDbType.BigInt).Value = saleId;
        q.Parameters.Add("@ShiftId", SqlDbType.BigInt).Value = shiftId;
        using var r = await q.ExecuteReaderAsync(ct);
        // No row means the key produced no refund, so RefundId is null and OperationMatchesSale is
        // false.
        if (!await r.ReadAsync(ct)) return new(null, false);
        // Cancellation is checked before the ids are compared, so a cancelled row returns without
        // throwing even if it belongs elsewhere.
        if (r.GetBoolean(4)) return new(null, false, true);
        long refundId = r.GetInt64(0);
        // The cashier is not sent to the procedure; it is only compared here, and any mismatch
        // throws instead of returning a result.
        if (r.GetInt64(1) != saleId || r.GetInt64(2) != shiftId
            || r.GetInt32(3) != cashierId)
            throw new InvalidOperationException(
                "Clave de devolución asociada a otra operación. Intervención supervisora.");
        return new(refundId, true);
    }
}
