using System.Data;
using Microsoft.Data.SqlClient;

namespace GalraVia.Inventario.Services;

public sealed record RefundReconciliation(long? RefundId, bool OperationMatchesSale, bool Cancelled = false);

/// <summary>Reconciles a submit whose response was lost. Never creates a second refund by itself.</summary>
public sealed class RegisterRefundReconciliationService
{
    private readonly string connectionString;
    private readonly Guid? sessionToken;
    public RegisterRefundReconciliationService(string connectionString, Guid? sessionToken = null) => (this.connectionString, this.sessionToken) = (connectionString, sessionToken);

    public async Task<RefundReconciliation> CheckAsync(Guid key, long saleId, long shiftId, int cashierId, CancellationToken ct = default)
    {
        if (key == Guid.Empty || saleId <= 0 || shiftId <= 0 || cashierId <= 0)
        {
            throw new ArgumentException("Datos de conciliación inválidos.");
        }
        await using SqlConnection connection = new(this.connectionString);
        await connection.OpenAsync(ct);
        await using SqlCommand command = CashierSql.Read(connection, "dbo.QuarilioCashierRefundResult", this.sessionToken);
        command.Parameters.Add("@key", SqlDbType.UniqueIdentifier).Value = key;
        command.Parameters.Add("@SaleId", SqlDbType.BigInt).Value = saleId;
        command.Parameters.Add("@ShiftId", SqlDbType.BigInt).Value = shiftId;
        await using SqlDataReader reader = await command.ExecuteReaderAsync(ct);
        if (!await reader.ReadAsync(ct))
        {
            return new RefundReconciliation(null, false);
        }
        if (reader.GetBoolean(4))
        {
            return new RefundReconciliation(null, false, true);
        }
        long refundId = reader.GetInt64(0);
        if (reader.GetInt64(1) != saleId || reader.GetInt64(2) != shiftId || reader.GetInt32(3) != cashierId)
        {
            throw new InvalidOperationException("Clave de devolución asociada a otra operación. Intervención supervisora.");
        }
        return new RefundReconciliation(refundId, true);
    }
}
