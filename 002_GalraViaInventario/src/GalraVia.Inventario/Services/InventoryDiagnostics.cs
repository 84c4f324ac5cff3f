using Microsoft.Data.SqlClient;

namespace GalraVia.Inventario.Services;

/// <summary>Un lote con fecha de caducidad próxima o ya caducado.</summary>
public sealed record ExpiringLot(
    long LotId,
    string Barcode,
    string ProductName,
    decimal Units,
    DateTime ExpiryDate,
    int DaysRemaining)
{
    /// <summary>Id del producto (añadido al final: los call sites con 6 args
    /// posicionales no cambian).</summary>
    public int ProductId { get; init; }
}

/// <summary>Un producto agrupado a partir de sus lotes caducados o a punto de caducar.
/// El agrupado se hace en C#, no en el query. ExpiredUnits y UpcomingUnits suman las
/// unidades de los lotes del producto.</summary>
public sealed record ExpiringProduct(
    int ProductId,
    string Barcode,
    string ProductName,
    decimal ExpiredUnits,
    decimal UpcomingUnits,
    int Lots,
    DateTime ExpiryDate);

/// <summary>Auditoría de stock de un producto: unidades cerradas, contenido abierto en mL,
/// unidades caducadas y botellas activas.</summary>
public sealed record ProductAudit(
    int ProductId,
    string Barcode,
    string ProductName,
    decimal SealedUnits,
    decimal OpenMl,
    decimal ExpiredUnits,
    int ActiveBottles);

public sealed class InventoryDiagnostics
{
    private readonly string _connectionString;
    private readonly Guid? _sessionToken;

    public InventoryDiagnostics(string connectionString, Guid? sessionToken = null)
    {
        _connectionString = connectionString;
        _sessionToken = sessionToken;
    }

    /// <summary>Lotes que caducan dentro de los próximos <paramref name="days"/> días o ya caducados.
    /// DaysRemaining = días desde hoy hasta la caducidad (&lt;0 si ya caducó).</summary>
    public async Task<IReadOnlyList<ExpiringLot>> ExpiringLotsAsync(int days = 30, CancellationToken ct = default)
    {
        if (days < 0 || days > 3650)
            throw new ArgumentOutOfRangeException(nameof(days));
        var rows = new List<ExpiringLot>();
        await using var c = new SqlConnection(_connectionString);
        await c.OpenAsync(ct);
        await using var q = InventoryReadCommand.Create("QuarilioInventoryExpiringLots", c, _sessionToken);
        q.Parameters.Add("@days", System.Data.SqlDbType.Int).Value = days;
        await using var r = await q.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
            rows.Add(new ExpiringLot(r.GetInt64(0), r.GetString(1), r.GetString(2),
                r.GetDecimal(3), r.GetDateTime(4), r.GetInt32(5))
            { ProductId = r.GetInt32(6) });
        return rows;
    }

    /// <summary>Productos con lotes caducados o a caducar en 30 días, agrupados por
    /// producto. La caducidad de un producto es la del lote que caduca antes.
    /// ExpiredUnits = unidades de lotes ya caducados (DaysRemaining &lt; 0);
    /// UpcomingUnits = unidades de lotes todavía vigentes dentro de la ventana.
    /// Orden: por ExpiryDate ascendente (más urgente primero).</summary>
    public async Task<IReadOnlyList<ExpiringProduct>> ExpiringProductsAsync(CancellationToken ct = default)
    {
        var lots = await ExpiringLotsAsync(30, ct);
        return lots
            .GroupBy(l => l.ProductId)
            .Select(g => new ExpiringProduct(
                ProductId: g.Key,
                Barcode: g.First().Barcode,
                ProductName: g.First().ProductName,
                ExpiredUnits: g.Where(l => l.DaysRemaining < 0).Sum(l => l.Units),
                UpcomingUnits: g.Where(l => l.DaysRemaining >= 0).Sum(l => l.Units),
                Lots: g.Count(),
                ExpiryDate: g.Min(l => l.ExpiryDate)))
            .OrderBy(p => p.ExpiryDate)
            .ToArray();
    }

    /// <summary>Un renglón por producto con el desglose de stock que devuelve el
    /// procedimiento de auditoría de inventario.</summary>
    public async Task<IReadOnlyList<ProductAudit>> AuditAsync(CancellationToken ct = default)
    {
        var rows = new List<ProductAudit>();
        await using var c = new SqlConnection(_connectionString);
        await c.OpenAsync(ct);
        await using var q = InventoryReadCommand.Create("QuarilioInventoryAudit", c, _sessionToken);
        await using var r = await q.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
            rows.Add(new ProductAudit(r.GetInt32(0), r.GetString(1), r.GetString(2),
                r.GetDecimal(3), r.GetDecimal(4), r.GetDecimal(5), checked((int)r.GetInt64(6))));
        return rows;
    }
}
