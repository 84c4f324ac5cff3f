/*
 * Wraps the inventory database: saving and listing products, recording stock movements and reading
 * stock alerts. Each movement method checks that the actor matches the signed-in identity and
 * validates its amount. It then hashes the operation's fields into a SHA-256 fingerprint and hands
 * everything to ChangeAsync, which calls dbo.QuarilioChangeStock with the session token, the user
 * id and the caller's operation key. Every call opens and disposes its own connection; the only
 * shared state is the three constructor fields.
 */
using System.Data;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using GalraVia.Inventario.Domain;
namespace GalraVia.Inventario.Services;
public sealed class InventoryOperations
{
    /// <summary>
    /// Identity and session may be null; ListProductsAsync still works without them, but any call
    /// that reaches UserId or CheckActor throws.
    /// </summary>
    private readonly string cs; private readonly InventoryIdentity? identity; private readonly Guid? session;
    public InventoryOperations(string connectionString, InventoryIdentity? identity = null, Guid? sessionToken = null)
    { cs=connectionString; this.identity=identity; session=sessionToken; }
    private int UserId => (identity ?? throw new UnauthorizedAccessException("Inicia sesión para modificar inventario.")).UserId;
    /// <summary>
    /// A token given to the constructor wins; otherwise the process-wide ApplicationSession token
    /// is used.
    /// </summary>
    private Guid Token => session ?? ApplicationSession.Token;
    /// <summary>
    /// With no identity, the actor is compared with null and always fails, so writes are refused
    /// before any validation of amounts.
    /// </summary>
    private void CheckActor(string? actor) { if(string.IsNullOrWhiteSpace(actor)||actor.Length>120|| !string.Equals(actor,identity?.UserName,StringComparison.Ordinal)) throw new UnauthorizedAccessException("El responsable no coincide con la sesión autenticada."); }
    private static SqlCommand Cmd(string sql,SqlConnection c,SqlTransaction? tx=null)=>new(sql,c,tx);
    private static void Add(SqlCommand c,string name,SqlDbType type,object? value,int size=0)
    {
        SqlParameter p = size>0 ? c.Parameters.Add(name,type,size) : c.Parameters.Add(name,type);
        // Null values are sent as DBNull. Every Decimal parameter gets precision 18, scale 3, so
        // SaveProductAsync sets the price parameter by hand to keep scale 2.
        p.Value=value??DBNull.Value; if(type==SqlDbType.Decimal){p.Precision=18;p.Scale=3;}
    }
    internal static byte[] Fingerprint(string operation,int productId,string actor,decimal amount,DateTime? expiry=null)
    {
        string raw=string.Join("|","QUARILIO-INV-054",operation,productId.ToString(CultureInfo.InvariantCulture),actor,amount.ToString("0.000",CultureInfo.InvariantCulture),expiry?.ToString("yyyy-MM-dd",CultureInfo.InvariantCulture)??"-");
        return SHA256.HashData(Encoding.UTF8.GetBytes(raw));
    }
    private void AddSession(SqlCommand command) { Add(command,"@session",SqlDbType.UniqueIdentifier,Token); Add(command,"@userId",SqlDbType.Int,UserId); }
    private async Task<bool> ChangeAsync(string action,int productId,decimal quantity,Guid key,byte[] fingerprint,CancellationToken ct,long? lotId=null,DateTime? expiry=null,string? reason=null,string[]? codes=null)
    {
        await using SqlConnection c=new(cs);await c.OpenAsync(ct);await using SqlCommand q=new("dbo.QuarilioChangeStock",c){CommandType=CommandType.StoredProcedure};
        AddSession(q);Add(q,"@action",SqlDbType.VarChar,action,16);Add(q,"@id",SqlDbType.Int,productId);Add(q,"@quantity",SqlDbType.Decimal,quantity);
        Add(q,"@key",SqlDbType.UniqueIdentifier,key);Add(q,"@fingerprint",SqlDbType.Binary,fingerprint,32);Add(q,"@lot",SqlDbType.BigInt,lotId);
        Add(q,"@expiry",SqlDbType.Date,expiry?.Date);Add(q,"@reason",SqlDbType.NVarChar,reason,80);
        // The @codes JSON array is added only when there are codes; otherwise the parameter is
        // left out of the call.
        if(codes!=null&&codes.Length>0)q.Parameters.Add("@codes",SqlDbType.NVarChar,-1).Value=JsonSerializer.Serialize(codes);
        // Convert.ToBoolean turns a null scalar into false.
        object? result=await q.ExecuteScalarAsync(ct);return Convert.ToBoolean(result);
    }
    /// <summary>
    /// Returns true only when the procedure yields a boolean true; a null or non-boolean scalar
    /// gives false. No cancellation token is used here.
    /// </summary>
    internal async Task<bool> TryCancelRejectedChangeAsync(Guid key,string permission)
    {
        await using SqlConnection connection=new(cs);await connection.OpenAsync();
        await using SqlCommand command=new("dbo.QuarilioCancelRejectedStockAction",connection){CommandType=CommandType.StoredProcedure};
        AddSession(command);Add(command,"@key",SqlDbType.UniqueIdentifier,key);Add(command,"@permission",SqlDbType.NVarChar,permission,60);
        return await command.ExecuteScalarAsync() is bool cancelled && cancelled;
    }

    public async Task<int> SaveProductAsync(Product product,CancellationToken ct=default)
    {
        InventoryRules.ValidateProduct(product);
        // Rejects sizes with more than three decimals and prices with more than two; for example,
        // a price of 19.999 fails.
        if(decimal.Round(product.SizeMl,3)!=product.SizeMl||decimal.Round(product.SalePrice,2)!=product.SalePrice)throw new ArgumentException("Precisión inválida de presentación o precio.");
        await using SqlConnection c=new(cs);await c.OpenAsync(ct);await using SqlCommand q=new("dbo.QuarilioSaveStockProduct",c){CommandType=CommandType.StoredProcedure};
        AddSession(q);Add(q,"@id",SqlDbType.Int,product.Id);Add(q,"@barcode",SqlDbType.NVarChar,product.Barcode.Trim(),80);Add(q,"@name",SqlDbType.NVarChar,product.Name.Trim(),200);Add(q,"@category",SqlDbType.NVarChar,product.Category.Trim(),80);
        Add(q,"@size",SqlDbType.Decimal,product.SizeMl);SqlParameter price=q.Parameters.Add("@price",SqlDbType.Decimal);price.Precision=18;price.Scale=2;price.Value=product.SalePrice;Add(q,"@expiry",SqlDbType.Bit,product.TracksExpiry);Add(q,"@photo",SqlDbType.NVarChar,product.PhotoPath,500);
        // A null scalar from the procedure is treated as an unknown product id.
        object? result=await q.ExecuteScalarAsync(ct); return Convert.ToInt32(result??throw new InvalidOperationException("Producto no encontrado."));
    }
    /// <summary>
    /// Plain query with no session parameters. Column order must match the Product constructor's
    /// positions, and only PhotoPath may be NULL.
    /// </summary>
    public async Task<IReadOnlyList<Product>> ListProductsAsync(CancellationToken ct=default)
    {
        var result=new List<Product>();await using SqlConnection c=new(cs);await c.OpenAsync(ct);
        await using SqlCommand q=Cmd("SELECT Id,Barcode,Name,Category,SizeMl,SalePrice,TracksExpiry,PhotoPath FROM dbo.Products WHERE IsActive=1 ORDER BY Name",c);
        await using SqlDataReader r=await q.ExecuteReaderAsync(ct);
        while(await r.ReadAsync(ct)) result.Add(new Product(r.GetInt32(0),r.GetString(1),r.GetString(2),r.GetString(3),r.GetDecimal(4),r.GetDecimal(5),r.GetBoolean(6),r.IsDBNull(7)?null:r.GetString(7)));
        return result;
    }

    public async Task<bool> WithdrawLotAsync(int productId,long lotId,decimal units,string reason,string actor,Guid key,CancellationToken ct=default)
    {
        // The composed motive is used only to check the combined length; the procedure receives
        // the trimmed reason. A null reason becomes "" and fails the 3–35 length rule.
        CheckActor(actor);reason=reason?.Trim()??"";string motive=$"RETIRO LOTE {lotId}: {reason}";
        if(productId<=0||lotId<=0||key==Guid.Empty||units<=0||units>1000000000m||decimal.Round(units,3)!=units||reason.Length is <3 or>35||motive.Length>80)
            throw new ArgumentException("Indica lote, cantidad positiva y un motivo de 3 a 35 caracteres.");
        // Uses its own fingerprint format, which adds the lot and the reason, instead of
        // Fingerprint.
        byte[] fingerprint=SHA256.HashData(Encoding.UTF8.GetBytes(FormattableString.Invariant($"QUARILIO-RETIRO-1|{productId}|{lotId}|{units:0.000}|{actor}|{reason}")));
        return await ChangeAsync("WITHDRAW",productId,units,key,fingerprint,ct,lotId,reason:reason);
    }

    public async Task<bool> ReceiveLotAsync(int productId,decimal units,DateTime? expiry,string actor,Guid key,CancellationToken ct=default,string? bottleCodes=null)
    {
        CheckActor(actor); if(key==Guid.Empty)throw new ArgumentException("Identificador de operación obligatorio.");
        if(units<=0||units>1000000000m||decimal.Round(units,3)!=units)throw new ArgumentException("Cantidad inválida.");
        // Codes are split per line, trimmed, normalized and sorted ordinally, so the same set
        // scanned in any order gives the same fingerprint.
        string[] codes=(bottleCodes??"").Split(new[]{'\r','\n'},StringSplitOptions.RemoveEmptyEntries|StringSplitOptions.TrimEntries).Select(BottleTrackingService.NormalizeCode).Order(StringComparer.Ordinal).ToArray();
        // At most 100 codes, no more than the whole units received, and no duplicates after
        // normalization; for example, units 2.5 allows at most 2 codes.
        if(codes.Length>100||codes.Length>decimal.Floor(units)||codes.Distinct(StringComparer.Ordinal).Count()!=codes.Length)throw new ArgumentException("Escanea un código distinto por botella, hasta 100 por entrada y dentro de la cantidad recibida.");
        byte[] fingerprint=Fingerprint("RECEPCION_LOTE",productId,actor,units,expiry);
        // With codes present, the base fingerprint's hex is rehashed together with the
        // comma-joined codes; without codes the base hash is sent unchanged.
        if(codes.Length>0)fingerprint=SHA256.HashData(Encoding.UTF8.GetBytes(Convert.ToHexString(fingerprint)+"|"+string.Join(",",codes)));
        return await ChangeAsync("RECEIVE",productId,units,key,fingerprint,ct,expiry:expiry,codes:codes);
    }
    public async Task<bool> AdjustAsync(int productId,decimal delta,string actor,Guid key,CancellationToken ct=default)
    {
        CheckActor(actor); if(key==Guid.Empty)throw new ArgumentException("Identificador de operación obligatorio.");
        // Only reductions are accepted: delta must be negative and have at most three decimals.
        if(delta>=0||Math.Abs(delta)>1000000000m||decimal.Round(delta,3)!=delta)throw new ArgumentException("Ajuste inválido; máximo tres decimales.");
        // The quantity is sent positive (-delta) while the fingerprint keeps the signed value; for
        // example, delta -2.5 sends 2.5 and hashes "-2.500".
        return await ChangeAsync("ADJUST",productId,-delta,key,Fingerprint("AJUSTE",productId,actor,delta),ct);
    }
    public async Task<bool> ReconcileSealedCountAsync(int productId,decimal countedUnits,string actor,Guid key,CancellationToken ct=default)
    {
        CheckActor(actor);if(productId<=0||key==Guid.Empty)throw new ArgumentException("Producto y operación obligatorios.");
        // Zero is a valid physical count.
        if(countedUnits<0||countedUnits>1000000000m||decimal.Round(countedUnits,3)!=countedUnits)throw new ArgumentException("Conteo físico inválido.");
        return await ChangeAsync("COUNT",productId,countedUnits,key,Fingerprint("CONTEO_FISICO",productId,actor,countedUnits),ct);
    }
    public async Task<bool> OpenBottleAsync(int productId,string actor,Guid key,CancellationToken ct=default)
    {
        CheckActor(actor);if(key==Guid.Empty)throw new ArgumentException("Identificador de operación obligatorio.");
        // Opening always moves exactly one unit.
        return await ChangeAsync("OPEN",productId,1,key,Fingerprint("ABRIR_BOTELLA",productId,actor,1),ct);
    }
    public async Task<bool> ConsumeShotAsync(int productId,decimal milliliters,string actor,Guid key,CancellationToken ct=default)
    {
        CheckActor(actor);if(key==Guid.Empty)throw new ArgumentException("Identificador de operación obligatorio.");
        if(milliliters<=0||milliliters>1000000000m||decimal.Round(milliliters,3)!=milliliters)throw new ArgumentException("Mililitros inválidos; máximo tres decimales.");
        return await ChangeAsync("SHOT",productId,milliliters,key,Fingerprint("CONSUMO_TRAGO",productId,actor,milliliters),ct);
    }
    public async Task<IReadOnlyList<StockAlert>> AlertsAsync(decimal lowThreshold=5,int expiryDays=30,CancellationToken ct=default)
    {
        // Both thresholds must be non-negative, and the expiry window may be at most 3650 days.
        if(lowThreshold<0||expiryDays<0||expiryDays>3650)throw new ArgumentOutOfRangeException(nameof(expiryDays),"Umbrales de alertas inválidos.");
        var list=new List<StockAlert>();
        // Only the session token is passed; the low-stock threshold is applied here in code, not
        // in the query.
        await using SqlConnection c=new(cs);await c.OpenAsync(ct);await using var q=InventoryReadCommand.Create("QuarilioInventoryAlerts",c,Token);Add(q,"@days",SqlDbType.Int,expiryDays);
        await using SqlDataReader r=await q.ExecuteReaderAsync(ct);
        while(await r.ReadAsync(ct))
        {
            int id=r.GetInt32(0);string name=r.GetString(1);decimal stock=r.GetDecimal(2),expired=r.GetDecimal(3),near=r.GetDecimal(4);
            // One row can yield up to three alerts. For example, with threshold 5, stock 3,
            // expired 1 and near 0, the row adds BAJO_STOCK 3 and VENCIDO 1. Stock at exactly 0 is
            // reported as AGOTADO instead of BAJO_STOCK.
            if(stock<=lowThreshold)list.Add(new(id,name,stock==0?"AGOTADO":"BAJO_STOCK",stock));if(expired>0)list.Add(new(id,name,"VENCIDO",expired));if(near>0)list.Add(new(id,name,"PROXIMO_VENCIMIENTO",near));
        }
        return list;
    }
}
public sealed record VenueTable(int Id,string Table,string Zone,int Capacity,bool Blocked,string State);
/// <summary>
/// Quantity holds the stock for AGOTADO and BAJO_STOCK alerts, and the expired or near-expiry
/// amount for the other two types.
/// </summary>
public sealed record StockAlert(int ProductId,string ProductName,string Type,decimal Quantity);
