/*
 * Reads single products from dbo.Products by id or barcode, and hands stock receipts to
 * InventoryOperations. Each lookup opens and disposes its own connection from the stored
 * connection string. It reads at most the first row and maps its eight columns into a Product,
 * turning a NULL photo path into null.
 */
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.SqlClient;
using GalraVia.Inventario.Domain;

namespace GalraVia.Inventario.Services;

public sealed class InventoryService
{
    private readonly string _cs;

    public InventoryService(string connectionString)
    {
        _cs = connectionString;
    }

    public async Task<Product?> FindByIdAsync(int productId, CancellationToken ct = default, bool includeInactive = false)
    {
        await using var c = new SqlConnection(_cs);
        await c.OpenAsync(ct);
        // Inactive rows match only when includeInactive is true; with false the bit is 0, so the
        // filter reduces to IsActive=1.
        await using var cmd = new SqlCommand("SELECT Id,Barcode,Name,Category,SizeMl,SalePrice,TracksExpiry,PhotoPath FROM dbo.Products WHERE Id=@id AND (IsActive=1 OR @includeInactive=1)", c);
        cmd.Parameters.Add("@id", System.Data.SqlDbType.Int).Value = productId;
        cmd.Parameters.Add("@includeInactive", System.Data.SqlDbType.Bit).Value = includeInactive;
        await using var r = await cmd.ExecuteReaderAsync(ct);
        // Column ordinals must follow the SELECT order above.
        return await r.ReadAsync(ct)
            ? new Product(r.GetInt32(0), r.GetString(1), r.GetString(2), r.GetString(3), r.GetDecimal(4), r.GetDecimal(5), r.GetBoolean(6), r.IsDBNull(7) ? null : r.GetString(7))
            : null;
    }

    public async Task<Product?> FindByBarcodeAsync(string barcode, CancellationToken ct = default)
    {
        await using var c = new SqlConnection(_cs);
        await c.OpenAsync(ct);
        await using var cmd = new SqlCommand(
            "SELECT Id, Barcode, Name, Category, SizeMl, SalePrice, TracksExpiry, PhotoPath FROM dbo.Products WHERE Barcode=@barcode AND IsActive=1", c);
        // Unlike FindByIdAsync, this lookup never returns inactive products.
        cmd.Parameters.Add("@barcode", System.Data.SqlDbType.NVarChar, 80).Value = barcode;
        await using var r = await cmd.ExecuteReaderAsync(ct);
        return await r.ReadAsync(ct)
            ? new Product(r.GetInt32(0), r.GetString(1), r.GetString(2), r.GetString(3),
                r.GetDecimal(4), r.GetDecimal(5), r.GetBoolean(6), r.IsDBNull(7) ? null : r.GetString(7))
            : null;
    }

    public async Task ReceiveAsync(int productId, decimal quantity, DateOnly? expiry, string actor,
        Guid operationKey, CancellationToken ct = default)
    {
        // The application session is looked up at call time, not when the service is constructed.
        var ops = new InventoryOperations(_cs, ApplicationSession.Require());
        // A null expiry stays null; a date becomes a DateTime at 00:00 of that same day.
        await ops.ReceiveLotAsync(productId, quantity, expiry?.ToDateTime(TimeOnly.MinValue),
            actor, operationKey, ct);
    }
}
