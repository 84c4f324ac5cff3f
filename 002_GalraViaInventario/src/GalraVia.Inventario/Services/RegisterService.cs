/*
 * Validates a register sale request in memory, then posts it to SQL Server through a single stored
 * procedure call and returns the sale id that the procedure writes to an output parameter. The
 * service holds only the connection string and opens a fresh connection for each call. The sale
 * lines travel as one JSON array of product id, quantity and serving millilitres rather than as
 * separate parameters.
 */
using System.Data;
using System.Text.Json;
using Microsoft.Data.SqlClient;

namespace GalraVia.Inventario.Services;

/// <summary>
/// Input for PostSaleAsync. TableLabel and WaitressLabel are optional and are sent as SQL NULL when
/// absent.
/// </summary>
public sealed record RegisterSaleRequest(
    Guid OperationKey,
    long ShiftId,
    int CashierUserId,
    string CashierUserName,
    string PaymentMethod,
    decimal Paid,
    IReadOnlyList<RegisterLine> Lines,
    string? TableLabel = null,
    string? WaitressLabel = null);

public sealed class RegisterService
{
    private readonly string cs;

    public RegisterService(string connectionString) => cs = connectionString;

    public async Task<long> PostSaleAsync(
        RegisterSaleRequest sale,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(sale);
        // Each failed check throws ArgumentException before any connection is opened, so invalid
        // input never reaches the database.
        if (sale.OperationKey == Guid.Empty || sale.ShiftId <= 0 || sale.CashierUserId <= 0 ||
            string.IsNullOrWhiteSpace(sale.CashierUserName) || sale.CashierUserName.Length > 100)
            throw new ArgumentException("Identidad de caja inválida.");
        // Paid may have at most two decimal places: 12.30 passes, but 12.345 rounds to 12.35,
        // which differs, so it is rejected.
        if (sale.PaymentMethod is not ("EFECTIVO" or "TARJETA") ||
            sale.Paid < 0 || decimal.Round(sale.Paid, 2) != sale.Paid)
            throw new ArgumentException("Pago inválido.");
        // Between 1 and 500 lines are accepted. Quantity must be 1 to 10000, and ServingMl may be
        // zero but allows at most three decimals, so 0.5 passes and 0.0005 fails.
        if (sale.Lines == null || sale.Lines.Count == 0 || sale.Lines.Count > 500 ||
            sale.Lines.Any(x => x.ProductId <= 0 || x.Quantity <= 0 || x.Quantity > 10000 ||
                                x.ServingMl < 0 || x.ServingMl > 1000000 ||
                                decimal.Round(x.ServingMl, 3) != x.ServingMl))
            throw new ArgumentException("Líneas inválidas.");
        if (sale.TableLabel?.Length > 80 || sale.WaitressLabel?.Length > 100)
            throw new ArgumentException("Etiqueta demasiado larga.");

        await using var conn = new SqlConnection(cs);
        await conn.OpenAsync(ct);

        await using var cmd = new SqlCommand("dbo.RegisterPostSale", conn)
        {
            CommandType = CommandType.StoredProcedure
        };

        cmd.Parameters.Add("@OperationKey", SqlDbType.UniqueIdentifier).Value = sale.OperationKey;
        cmd.Parameters.Add("@ShiftId", SqlDbType.BigInt).Value = sale.ShiftId;
        cmd.Parameters.Add("@CashierUserId", SqlDbType.Int).Value = sale.CashierUserId;
        cmd.Parameters.Add("@CashierUserName", SqlDbType.NVarChar, 100).Value = sale.CashierUserName;
        cmd.Parameters.Add("@TableLabel", SqlDbType.NVarChar, 80).Value =
            (object?)sale.TableLabel ?? DBNull.Value;
        cmd.Parameters.Add("@WaitressLabel", SqlDbType.NVarChar, 100).Value =
            (object?)sale.WaitressLabel ?? DBNull.Value;
        cmd.Parameters.Add("@PaymentMethod", SqlDbType.NVarChar, 20).Value = sale.PaymentMethod;
        var paid = cmd.Parameters.Add("@Paid", SqlDbType.Decimal);
        paid.Precision = 18;
        paid.Scale = 2;
        paid.Value = sale.Paid;
        // Projecting to an anonymous object serializes only these three properties, e.g.
        // [{"ProductId":3,"Quantity":2,"ServingMl":330}]. A size of -1 makes the parameter
        // NVARCHAR(MAX).
        cmd.Parameters.Add("@Lines", SqlDbType.NVarChar, -1).Value = JsonSerializer.Serialize(
            sale.Lines.Select(x => new { x.ProductId, x.Quantity, x.ServingMl })
        );

        var id = cmd.Parameters.Add("@SaleId", SqlDbType.BigInt);
        id.Direction = ParameterDirection.Output;

        await cmd.ExecuteNonQueryAsync(ct);
        return Convert.ToInt64(id.Value);
    }
}
