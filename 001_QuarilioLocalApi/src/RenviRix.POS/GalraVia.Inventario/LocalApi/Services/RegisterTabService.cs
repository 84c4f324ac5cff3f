using System.Data;

using Microsoft.Data.SqlClient;


namespace GalraVia.Inventario.Services;

public sealed record RegisterTab(long Id, string Status, string Table, string Waitress, int Version, IReadOnlyList<RegisterTabLine> Lines, long? SaleId = null);
public sealed record RegisterTabLine(long Id, int ProductId, string Name, int Qty, decimal ML, decimal Price, decimal Cost);

public sealed class RegisterTabService(string connectionString, Guid? readSessionToken = null)
{
    private readonly string _connectionString = connectionString;
    private readonly Guid? _readSessionToken = readSessionToken;

    public async Task ReleaseEmptyAsync(long tabId, int version, long shift)
    {
        await using var cn = new SqlConnection(_connectionString);

        await cn.OpenAsync();

        await using var cmd = new SqlCommand("dbo.QuarilioReleaseEmptyTab", cn) { CommandType = CommandType.StoredProcedure };

        cmd.Parameters.Add("@TabId", SqlDbType.BigInt).Value = tabId;
        cmd.Parameters.Add("@ExpectedVersion", SqlDbType.Int).Value = version;
        cmd.Parameters.Add("@ShiftId", SqlDbType.BigInt).Value = shift;
        cmd.Parameters.Add("@SessionToken", SqlDbType.UniqueIdentifier).Value = ApplicationSession.Token;

        await cmd.ExecuteNonQueryAsync();
    }

    public async Task<long> OpenAsync(string table, string waitress, CancellationToken ct = default)
    {
        ValidateLabel(table, 80);
        ValidateLabel(waitress, 100);

        await using var cn = new SqlConnection(_connectionString);

        await cn.OpenAsync(ct);

        await using var cmd = new SqlCommand("dbo.RegisterOpenTab", cn) { CommandType = CommandType.StoredProcedure };

        cmd.Parameters.Add("@TableLabel", SqlDbType.NVarChar, 80).Value = table.Trim();
        cmd.Parameters.Add("@WaitressLabel", SqlDbType.NVarChar, 100).Value = waitress.Trim();

        var id = cmd.Parameters.Add("@TabId", SqlDbType.BigInt);
        id.Direction = ParameterDirection.Output;

        await cmd.ExecuteNonQueryAsync(ct);

        return Convert.ToInt64(id.Value);
    }

    public async Task<int> AddLineAsync(long tabId, string waitress, int expectedVersion, int productId, int quantity,
        decimal servingMl, CancellationToken ct = default)
    {
        ValidateLabel(waitress, 100);


        if (tabId <= 0 || expectedVersion <= 0 || productId <= 0 || quantity <= 0 || quantity > 10000
            || servingMl < 0 || decimal.Round(servingMl, 3) != servingMl)
        {
            throw new ArgumentException("Línea inválida.");
        }

        await using var cn = new SqlConnection(_connectionString);

        await cn.OpenAsync(ct);

        await using var cmd = new SqlCommand("dbo.RegisterAddTabLine", cn) { CommandType = CommandType.StoredProcedure };

        cmd.Parameters.Add("@TabId", SqlDbType.BigInt).Value = tabId;
        cmd.Parameters.Add("@WaitressLabel", SqlDbType.NVarChar, 100).Value = waitress.Trim();
        cmd.Parameters.Add("@ExpectedVersion", SqlDbType.Int).Value = expectedVersion;
        cmd.Parameters.Add("@ProductId", SqlDbType.Int).Value = productId;

        cmd.Parameters.Add("@Quantity", SqlDbType.Int).Value = quantity;

        var ml = cmd.Parameters.Add("@ServingMl", SqlDbType.Decimal);
        ml.Precision = 18; ml.Scale = 3; ml.Value = servingMl;

        var version = cmd.Parameters.Add("@NewVersion", SqlDbType.Int);
        version.Direction = ParameterDirection.Output;

        await cmd.ExecuteNonQueryAsync(ct);

        return Convert.ToInt32(version.Value);
    }

    public async Task<RegisterTab?> GetAsync(long tabId, CancellationToken ct = default)
    {
        if (tabId <= 0)
            throw new ArgumentOutOfRangeException(nameof(tabId));

        await using var cn = new SqlConnection(_connectionString);

        await cn.OpenAsync(ct);

        await using var cmd = CashierSql.Read(cn, "dbo.QuarilioCashierReadTab", _readSessionToken);

        cmd.Parameters.Add("@TabId", SqlDbType.BigInt).Value = tabId;

        await using var r = await cmd.ExecuteReaderAsync(ct);

        if (!await r.ReadAsync(ct))
            return null;

        var tab = new RegisterTab(r.GetInt64(0), r.GetString(1), r.GetString(2), r.GetString(3), r.GetInt32(4), new List<RegisterTabLine>()) { SaleId = r.IsDBNull(7) ? null : r.GetInt64(7) };

        var lines = new List<RegisterTabLine>();

        await r.NextResultAsync(ct);

        while (await r.ReadAsync(ct))
            lines.Add(new RegisterTabLine(r.GetInt64(0), r.GetInt32(1), r.GetString(2), r.GetInt32(3), r.GetDecimal(4), r.GetDecimal(5), r.GetDecimal(6)));

        return tab with { Lines = lines };
    }

    public async Task<long> PayAsync(Guid operationKey, long tabId, int expectedVersion, long shiftId, int cashierUserId,
        string cashierUserName, string paymentMethod, decimal paid, CancellationToken ct = default,
        decimal? cashAmount = null, decimal? cardAmount = null, decimal zelleAmount = 0m, string? zelleReference = null,
        decimal discountAmount = 0m, Guid? discountAuthorization = null, Guid? sessionToken = null)
    {
        if (operationKey == Guid.Empty || tabId <= 0 || expectedVersion <= 0 || shiftId <= 0 || cashierUserId <= 0
            || string.IsNullOrWhiteSpace(cashierUserName) || cashierUserName.Length > 100)
        {
            throw new ArgumentException("Identidad de cobro inválida.");
        }

        if (paymentMethod is not ("EFECTIVO" or "TARJETA" or "ZELLE" or "MIXTO") || paid < 0
            || decimal.Round(paid, 2) != paid || zelleAmount < 0
            || decimal.Round(zelleAmount, 2) != zelleAmount || zelleReference?.Length > 100)
            throw new ArgumentException("Pago inválido.");

        if (paymentMethod == "MIXTO")
        {
            if (cashAmount is null || cardAmount is null || cashAmount.Value < 0 || cardAmount.Value < 0
                || new[] { cashAmount.Value, cardAmount.Value, zelleAmount }.Count(x => x > 0) < 2
                || decimal.Round(cashAmount.Value, 2) != cashAmount.Value
                || decimal.Round(cardAmount.Value, 2) != cardAmount.Value
                || paid < cashAmount.Value + cardAmount.Value + zelleAmount)
                throw new ArgumentException("Desglose mixto o importe entregado invalido.");
        }
        else if (cashAmount is not null || cardAmount is not null)
            throw new ArgumentException("El desglose separado solo corresponde a un pago mixto.");

        if ((paymentMethod == "ZELLE" && zelleAmount <= 0) || (paymentMethod is "EFECTIVO" or "TARJETA" && zelleAmount != 0))
            throw new ArgumentException("El desglose de Zelle no corresponde al medio de pago.");

        await using var cn = new SqlConnection(_connectionString);

        await cn.OpenAsync(ct);

        await using var cmd = new SqlCommand("dbo.RegisterPayTab", cn) { CommandType = CommandType.StoredProcedure };

        cmd.Parameters.Add("@CashierSession", SqlDbType.UniqueIdentifier).Value = sessionToken ?? ApplicationSession.Token;
        cmd.Parameters.Add("@OperationKey", SqlDbType.UniqueIdentifier).Value = operationKey;
        cmd.Parameters.Add("@TabId", SqlDbType.BigInt).Value = tabId;
        cmd.Parameters.Add("@ExpectedVersion", SqlDbType.Int).Value = expectedVersion;
        cmd.Parameters.Add("@CashierUserId", SqlDbType.Int).Value = cashierUserId;
        cmd.Parameters.Add("@CashierUserName", SqlDbType.NVarChar, 100).Value = cashierUserName;

        cmd.Parameters.Add("@ShiftId", SqlDbType.BigInt).Value = shiftId;
        cmd.Parameters.Add("@PaymentMethod", SqlDbType.NVarChar, 20).Value = paymentMethod;

        var p = cmd.Parameters.Add("@Paid", SqlDbType.Decimal);
        p.Precision = 18; p.Scale = 2; p.Value = paid;

        if (cashAmount is not null)
        {
            var c = cmd.Parameters.Add("@CashAmount", SqlDbType.Decimal);
            c.Precision = 18; c.Scale = 2; c.Value = cashAmount.Value;
        }

        if (cardAmount is not null)
        {
            var c = cmd.Parameters.Add("@CardAmount", SqlDbType.Decimal);
            c.Precision = 18; c.Scale = 2; c.Value = cardAmount.Value;
        }

        var zelle = cmd.Parameters.Add("@ZelleAmount", SqlDbType.Decimal);
        zelle.Precision = 18; zelle.Scale = 2; zelle.Value = zelleAmount;

        var reference = cmd.Parameters.Add("@ZelleReference", SqlDbType.NVarChar, 100);
        reference.Value = string.IsNullOrWhiteSpace(zelleReference) ? DBNull.Value : zelleReference.Trim();

        if (discountAmount != 0)
        {
            if (paid <= 0 || discountAmount < 0 || decimal.Round(discountAmount, 2) != discountAmount || discountAuthorization is null || discountAuthorization.Value == Guid.Empty)
                throw new ArgumentException("El descuento requiere autorización de Caja.");

            cmd.Parameters.Add(new SqlParameter("@DiscountAmount", SqlDbType.Decimal) { Precision = 18, Scale = 2, Value = discountAmount });
            cmd.Parameters.Add("@DiscountSession", SqlDbType.UniqueIdentifier).Value = discountAuthorization.Value;
        }

        var id = cmd.Parameters.Add("@SaleId", SqlDbType.BigInt);
        id.Direction = ParameterDirection.Output;

        await cmd.ExecuteNonQueryAsync(ct);

        return Convert.ToInt64(id.Value);
    }

    private static void ValidateLabel(string value, int max)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length > max)
            throw new ArgumentException("Etiqueta inválida.");
    }
}
