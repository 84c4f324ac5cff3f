using System.Data;
using Microsoft.Data.SqlClient;
using System.Text;
namespace GalraVia.Inventario.Services;
public sealed class RegisterCashierReadService
{
private string connectionString;
private Guid?sessionToken;
public RegisterCashierReadService(string connectionString,Guid?sessionToken=null)
{this.connectionString=connectionString;this.sessionToken=sessionToken;}
public async Task<byte[]?>StaffPortraitAsync(string name,CancellationToken ct=default)
{
await using var c=new SqlConnection(connectionString);
await c.OpenAsync(ct);
await using var q=new SqlCommand("SELECT Id FROM dbo.ServiceStaff WHERE DisplayName=@Name",c);
q.Parameters.Add("@Name",SqlDbType.NVarChar,100).Value=name;
var id=await q.ExecuteScalarAsync(ct) as int?;
return id is null?null:await new ServiceStaffService(connectionString).GetPhotoAsync(id.Value,ct);
}
public async Task<IReadOnlyList<CashierWaitress>>WaitressesAsync(CancellationToken ct=default)
{
var rows=new List<CashierWaitress>();
await using var c=new SqlConnection(connectionString);
await c.OpenAsync(ct);
await using var q=CashierSql.Read(c,"dbo.QuarilioCashierWaitresses",sessionToken);
await using var r=await q.ExecuteReaderAsync(ct);
while(await r.ReadAsync(ct))
{var open=r.GetString(0);var tables=r.GetInt64(1);rows.Add(new(open,$"{open}  •  {tables} {(tables==1?"mesa":"mesas")}",r.GetInt64(2)){OpenTableCount=tables});}
return rows;
}
public async Task<IReadOnlyList<CashierTable>>TablesAsync(string waitress,CancellationToken ct=default)
{
if(string.IsNullOrWhiteSpace(waitress))throw new ArgumentException("Mesera requerida.");
var rows=new List<CashierTable>();
await using var c=new SqlConnection(connectionString);
await c.OpenAsync(ct);
await using var q=CashierSql.Read(c,"dbo.QuarilioCashierTables",sessionToken);
q.Parameters.Add("@Waitress",SqlDbType.NVarChar,100).Value=waitress;
await using var r=await q.ExecuteReaderAsync(ct);
while(await r.ReadAsync(ct))
rows.Add(new(r.GetInt64(0),r.GetString(1),r.GetString(2),r.GetInt32(3),r.GetDecimal(4),r.IsDBNull(5)?null:r.GetString(5)){IsEmpty=r.GetInt64(6)==0,PaymentRequested=r.GetBoolean(7)});
return rows;
}
public async Task<string?>CustomerAliasAsync(long tabId,CancellationToken ct=default)
{
if(tabId<=0)throw new ArgumentOutOfRangeException(nameof(tabId));
await using var c=new SqlConnection(connectionString);
await c.OpenAsync(ct);
await using var q=CashierSql.Read(c,"dbo.QuarilioCashierAlias",sessionToken);
q.Parameters.Add("@TabId",SqlDbType.BigInt).Value=tabId;
return (string?)await q.ExecuteScalarAsync(ct);
}
public async Task<string>ReceiptAsync(long saleId,CancellationToken ct=default)
{
if(saleId<=0)throw new ArgumentOutOfRangeException(nameof(saleId));
await using var c=new SqlConnection(connectionString);
string table="Barra",staff="Sin asignar",lines="",method;string? alias=null;
await c.OpenAsync(ct);
{await using var q=CashierSql.Read(c,"dbo.QuarilioCashierReadReceipt",sessionToken);
q.Parameters.Add("@SaleId",SqlDbType.BigInt).Value=saleId;
await using var r=await q.ExecuteReaderAsync(ct);
if(!await r.ReadAsync(ct))throw new InvalidOperationException("Venta no encontrada.");
long id=r.GetInt64(0);DateTime created=DateTime.SpecifyKind(r.GetDateTime(1),DateTimeKind.Utc);int cashier=r.GetInt32(2);
if(!r.IsDBNull(3))table=r.GetString(3);if(!r.IsDBNull(4))staff=r.GetString(4);method=r.GetString(5);
decimal total=r.GetDecimal(6),paid=r.GetDecimal(7);
string shift=r.IsDBNull(8)?"—":r.GetInt64(8).ToString();
decimal discount=r.FieldCount>9?r.GetDecimal(9):0;
string source=table;
alias=ReadReceiptAlias(r);
if(!string.IsNullOrWhiteSpace(alias))source=$"{source}, {alias}";
StringBuilder body=new StringBuilder();
decimal sum=0;int pieces=0;bool preserved=false;
if(!await r.NextResultAsync(ct))throw new InvalidOperationException("Falta el detalle de productos del comprobante.");
while(await r.ReadAsync(ct))
{string product=r.GetString(1);bool exists=r.GetBoolean(6);if(!exists)preserved=true;
int qty=r.GetInt32(2);decimal price=r.GetDecimal(4),lineTotal=r.GetDecimal(5);
body.AppendLine($"{qty} x {product}{(exists?"":" *")}  @ {price:N2}");
body.AppendLine($"                     {lineTotal:N2}");
sum+=lineTotal;pieces++;}
if(pieces==0||sum-discount!=total)throw new InvalidOperationException("Las líneas de la venta no concuerdan con su subtotal. Revisar antes de imprimir.");
lines=$"VENTA #{id}\nFecha UTC: {created:yyyy-MM-dd HH:mm}\nCajero: {cashier}\n{source}\nMesera: {staff}\nForma de pago: {method}\nTurno: {shift}" +
$"\n------------------------\n{body.ToString().TrimEnd()}\n------------------------" +
(discount>0?$"\nSUBTOTAL: ${sum:N2}\nDESCUENTO: -${discount:N2}":"") +
$"\nTOTAL REGISTRADO: ${total:N2}\nRECIBIDO: ${paid:N2}" +
(preserved?"\n* Nombre actual del catálogo: nombre original no registrado.":"");}
string business;
string address;
string phone;
string footer;
{await using var q=CashierSql.Read(c,"dbo.QuarilioCashierReadBranding",sessionToken);
q.Parameters.Add("@SaleId",SqlDbType.BigInt).Value=saleId;
await using var r=await q.ExecuteReaderAsync(ct);
if(!await r.ReadAsync(ct))throw new InvalidOperationException("Falta la información del comprobante.");
business=r.GetString(0);address=r.GetString(1);phone=r.GetString(2);footer=r.GetString(3);}
string header=business+(address.Length==0?"":"\n"+address)+(phone.Length==0?"":"\n"+phone);
return header+"\n------------------------\n"+lines+(footer.Length==0?"":"\n------------------------\n"+footer);}
public async Task<SaleReceipt>ReceiptDetailsAsync(long saleId,CancellationToken ct=default)
{
if(saleId<=0)throw new ArgumentOutOfRangeException(nameof(saleId));
await using var c=new SqlConnection(connectionString);
string table="Barra",staff="Sin asignar",method;string? alias=null;
var products=new List<ReceiptProduct>();
await c.OpenAsync(ct);
long id;DateTime created;int cashier;decimal total,paid,discount;long?shift;
{await using var q=CashierSql.Read(c,"dbo.QuarilioCashierReadReceipt",sessionToken);
q.Parameters.Add("@SaleId",SqlDbType.BigInt).Value=saleId;
await using var r=await q.ExecuteReaderAsync(ct);
if(!await r.ReadAsync(ct))throw new InvalidOperationException("Venta no encontrada.");
id=r.GetInt64(0);created=DateTime.SpecifyKind(r.GetDateTime(1),DateTimeKind.Utc);cashier=r.GetInt32(2);
if(!r.IsDBNull(3))table=r.GetString(3);if(!r.IsDBNull(4))staff=r.GetString(4);method=r.GetString(5);
total=r.GetDecimal(6);paid=r.GetDecimal(7);shift=r.IsDBNull(8)?null:r.GetInt64(8);
discount=r.FieldCount>9?r.GetDecimal(9):0;
alias=ReadReceiptAlias(r);
if(!await r.NextResultAsync(ct))throw new InvalidOperationException("Falta el detalle del recibo.");
while(await r.ReadAsync(ct))
products.Add(new(r.GetString(1),r.GetInt32(2),r.GetDecimal(3),r.GetDecimal(4),r.GetDecimal(5),r.GetBoolean(6)));}
if(products.Count==0||products.Sum(p=>p.Total)-discount!=total)throw new InvalidOperationException("El detalle no coincide con el total registrado. Revisa la venta antes de imprimir.");
string business;
string address;
string phone;
string footer;
{await using var q=CashierSql.Read(c,"dbo.QuarilioCashierReadBranding",sessionToken);
q.Parameters.Add("@SaleId",SqlDbType.BigInt).Value=saleId;
await using var r=await q.ExecuteReaderAsync(ct);
if(!await r.ReadAsync(ct))throw new InvalidOperationException("Falta la información del establecimiento en la venta.");
business=r.GetString(0);address=r.GetString(1);phone=r.GetString(2);footer=r.GetString(3);}

string cashierName;
decimal cash,card,zelle;
string? zelleReference;
{await using var q=CashierSql.Read(c,"dbo.QuarilioCashierReceiptAmounts",sessionToken);
q.Parameters.Add("@id",SqlDbType.BigInt).Value=saleId;
await using var r=await q.ExecuteReaderAsync(ct);
if(!await r.ReadAsync(ct))throw new InvalidOperationException("Venta no encontrada.");
cash=r.GetDecimal(0);card=r.GetDecimal(1);
cashierName=r.IsDBNull(2)?$"Cajero #{cashier}":r.GetString(2);
zelle=r.GetDecimal(3);zelleReference=r.IsDBNull(4)?null:r.GetString(4);}
byte[]?logo;
{await using var q=CashierSql.Read(c,"dbo.QuarilioCashierReceiptLogo",sessionToken);
q.Parameters.AddWithValue("@id",saleId);
logo=await q.ExecuteScalarAsync(ct)as byte[];}
return new(id,created,cashier,cashierName,table,staff,method,total,paid,shift,cash,card,business,address,phone,footer,products){Logo=logo,ZelleAmount=zelle,ZelleReference=zelleReference,DiscountAmount=discount,CustomerAlias=alias};
}
private static string?ReadReceiptAlias(SqlDataReader receipt)
=>receipt.FieldCount>10&&!receipt.IsDBNull(10)?receipt.GetString(10):null;}
