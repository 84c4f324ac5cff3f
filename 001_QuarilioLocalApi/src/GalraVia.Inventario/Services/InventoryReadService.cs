/*
 * Reads inventory views for display: the lots of one product, on-hand totals per product, open
 * bottles, and recent movements. Each method opens its own SQL connection, builds its command
 * through InventoryReadCommand.Create with a query name and the optional session token, reads each
 * row by column position into a record, and returns the filled list. Calls share only the
 * connection string and session, so they need no set order.
 */
using System.Data;
using Microsoft.Data.SqlClient;

namespace GalraVia.Inventario.Services;

/// <summary>Read SQL inventory catalogs for the backoffice/POS API; no stock mutation.</summary>
public sealed class InventoryReadService
{
    private readonly string _cs;
    /// <summary>
    /// May be null; it is passed to every command unchanged.
    /// </summary>
    private readonly Guid? _session;
    public InventoryReadService(string connectionString, Guid? sessionToken = null) { _cs = connectionString; _session = sessionToken; }

    /// <summary>Return the remaining units of the product's lots.</summary>
    public async Task<IReadOnlyList<InventoryLot>> LotsAsync(int productId, CancellationToken ct = default)
    {
        // When no rows come back, for example an unknown product id, the method returns this empty
        // list rather than null.
        var rows = new List<InventoryLot>();
        await using var conn = new SqlConnection(_cs);
        await conn.OpenAsync(ct);
        await using var cmd = InventoryReadCommand.Create("QuarilioInventoryLots", conn, _session);
        cmd.Parameters.Add("@id", SqlDbType.Int).Value = productId;
        // Column 3 may be NULL and maps to a null date; a NULL in any other column makes its Get
        // call throw.
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct)) rows.Add(new InventoryLot(r.GetInt64(0), r.GetInt32(1), r.GetDecimal(2), r.IsDBNull(3) ? null : r.GetDateTime(3)));
        return rows;
    }

    /// <summary>Return on-hand totals by product.</summary>
    public async Task<IReadOnlyList<StockOverview>> OverviewAsync(CancellationToken ct = default)
    {
        var list = new List<StockOverview>();
        await using var conn = new SqlConnection(_cs);
        await conn.OpenAsync(ct);
        await using var cmd = InventoryReadCommand.Create("QuarilioInventoryOverview", conn, _session);
        // All nine columns are read by position, so the query's column order must match
        // StockOverview's constructor order.
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct)) list.Add(new StockOverview(r.GetInt32(0), r.GetString(1), r.GetString(2), r.GetString(3), r.GetDecimal(4), r.GetDecimal(5), r.GetDecimal(6), r.GetDecimal(7), r.GetDecimal(8)));
        return list;
    }

    /// <summary>Return partially consumed open bottles.</summary>
    public async Task<IReadOnlyList<OpenBottleView>> BottlesAsync(CancellationToken ct = default)
    {
        var list = new List<OpenBottleView>();
        await using var conn = new SqlConnection(_cs);
        await conn.OpenAsync(ct);
        await using var cmd = InventoryReadCommand.Create("QuarilioInventoryBottles", conn, _session);
        await using var r = await cmd.ExecuteReaderAsync(ct);
        // The sixth column, ProductId, is set outside the constructor.
        while (await r.ReadAsync(ct))
            list.Add(new OpenBottleView(r.GetInt64(0), r.GetString(1), r.GetDecimal(2), r.GetDateTime(3), r.GetString(4)) { ProductId = r.GetInt32(5) });
        return list;
    }

    /// <summary>Return stock and bar-state events (default 150, bounded 1..1000).</summary>
    public async Task<IReadOnlyList<MovementView>> MovementsAsync(int limit = 150, CancellationToken ct = default)
    {
        // The check runs before any connection opens, so 0 or 1001 throw at once, while 1 and 1000
        // pass.
        if (limit is < 1 or > 1000) throw new ArgumentOutOfRangeException(nameof(limit));
        var list = new List<MovementView>();
        await using var conn = new SqlConnection(_cs);
        await conn.OpenAsync(ct);
        await using var cmd = InventoryReadCommand.Create("QuarilioInventoryMovements", conn, _session);
        cmd.Parameters.Add("@limit", SqlDbType.Int).Value = limit;
        await using var r = await cmd.ExecuteReaderAsync(ct);
        // Columns 6 and 7 fill ProductId and VolumeMlDelta outside the constructor.
        while (await r.ReadAsync(ct))
            list.Add(new MovementView(r.GetInt64(0), r.GetString(1), r.GetDecimal(2), r.GetString(3), r.GetString(4), r.GetDateTime(5)) { ProductId = r.GetInt32(6), VolumeMlDelta = r.GetDecimal(7) });
        return list;
    }
}
