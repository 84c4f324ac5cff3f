/*
 * Wraps SQL Server stored procedures for table service: reading the table board and a tab's order
 * lines, moving a line, a quantity or an amount between tabs, merging tabs, and listing, advancing
 * and print-authorizing bar tickets. Each method opens its own connection from the stored
 * connection string and runs exactly one procedure. Command, reader and connection are disposed
 * when the method returns. Every call binds the staff id and session token. The split and merge
 * calls also send an operation key and both tabs' versions, and return their results through
 * output parameters. Nothing is shared between calls except the connection string.
 */
using System.Data;
using Microsoft.Data.SqlClient;
namespace GalraVia.Inventario.Services;
public sealed class TableOperationsService{private readonly string connectionString;
    public TableOperationsService(string connectionString)=>this.connectionString=connectionString;
    /// <summary>
    /// Maps each result row into a TableBoardRow by column position 0 to 6, so the procedure's
    /// column order and types must match. An empty result gives an empty list, and a NULL in any
    /// column makes its typed getter throw.
    /// </summary>
    public async Task<IReadOnlyList<TableBoardRow>> BoardAsync(int staffId,Guid token,CancellationToken ct=default)
    {var rows=new List<TableBoardRow>();
        await using var c=new SqlConnection(connectionString);await c.OpenAsync(ct);
        await using var q=new SqlCommand("dbo.ServiceTableBoard",c){CommandType=CommandType.StoredProcedure};
        q.Parameters.Add("@StaffId",SqlDbType.Int).Value=staffId;q.Parameters.Add("@SessionToken",SqlDbType.UniqueIdentifier).Value=token;
        await using var r=await q.ExecuteReaderAsync(ct);while(await r.ReadAsync(ct))rows.Add(new(r.GetInt64(0),r.GetString(1),r.GetString(2),r.GetInt32(3),r.GetDateTime(4),r.GetDecimal(5),r.GetInt32(6)));return rows;}
    /// <summary>
    /// Loads one tab's order lines. The first five columns are read by position, and the product id
    /// and serving size are set through init properties.
    /// </summary>
    public async Task<IReadOnlyList<TableOrderLine>> DetailAsync(int staffId,Guid token,long tabId,CancellationToken ct=default)
    {var rows=new List<TableOrderLine>();
        await using var c=new SqlConnection(connectionString);await c.OpenAsync(ct);
        await using var q=new SqlCommand("dbo.ServiceStaffTableDetail",c){CommandType=CommandType.StoredProcedure};
        q.Parameters.Add("@StaffId",SqlDbType.Int).Value=staffId;q.Parameters.Add("@SessionToken",SqlDbType.UniqueIdentifier).Value=token;q.Parameters.Add("@TabId",SqlDbType.BigInt).Value=tabId;
        // With seven or more columns, columns 5 and 6 fill ProductId and ServingMl. A five-column
        // result still loads, with ProductId 0 and ServingMl 0.
        await using var r=await q.ExecuteReaderAsync(ct);
// Compatibilidad temporal: servidores anteriores aún devuelven el contrato heredado.
        var hasProductDetails=r.FieldCount>=7;
        while(await r.ReadAsync(ct))rows.Add(new(r.GetInt64(0),r.GetString(1),r.GetInt32(2),r.GetDecimal(3),r.GetDecimal(4)){ProductId=hasProductDetails?r.GetInt32(5):0,ServingMl=hasProductDetails?r.GetDecimal(6):0});
        return rows;}
    /// <summary>
    /// Sends the source and destination tabs with the versions the caller holds for each. It
    /// returns the two new versions the procedure writes to the output parameters.
    /// </summary>
    public async Task<(int Source,int Destination)> SplitLineAsync(Guid operationKey,int staffId,Guid token,long source,long destination,long lineId,int sourceVersion,int destinationVersion,CancellationToken ct=default)
    {await using var c=new SqlConnection(connectionString);await c.OpenAsync(ct);
        await using var q=new SqlCommand("dbo.ServiceStaffSplitLine",c){CommandType=CommandType.StoredProcedure};
        q.Parameters.Add("@OperationKey",SqlDbType.UniqueIdentifier).Value=operationKey;q.Parameters.Add("@StaffId",SqlDbType.Int).Value=staffId;q.Parameters.Add("@SessionToken",SqlDbType.UniqueIdentifier).Value=token;
        q.Parameters.Add("@SourceTabId",SqlDbType.BigInt).Value=source;q.Parameters.Add("@DestinationTabId",SqlDbType.BigInt).Value=destination;q.Parameters.Add("@LineId",SqlDbType.BigInt).Value=lineId;
        q.Parameters.Add("@SourceVersion",SqlDbType.Int).Value=sourceVersion;q.Parameters.Add("@DestinationVersion",SqlDbType.Int).Value=destinationVersion;
        var newSource=q.Parameters.Add("@NewSourceVersion",SqlDbType.Int);newSource.Direction=ParameterDirection.Output;
        var newDestination=q.Parameters.Add("@NewDestinationVersion",SqlDbType.Int);newDestination.Direction=ParameterDirection.Output;
        // Output parameter values are only filled in after execution completes, which is why they
        // are read after this call and not before.
        await q.ExecuteNonQueryAsync(ct);
        // The unboxing casts need the procedure to have set both outputs. A DBNull left in either
        // one would throw InvalidCastException here.
        return((int)newSource.Value,(int)newDestination.Value);}
    public async Task<int> MergeTablesAsync(Guid operationKey,int staffId,Guid token,long source,long destination,int sourceVersion,int destinationVersion,CancellationToken ct=default)
    {await using var c=new SqlConnection(connectionString);await c.OpenAsync(ct);
        await using var q=new SqlCommand("dbo.ServiceStaffMergeTables",c){CommandType=CommandType.StoredProcedure};
        q.Parameters.Add("@OperationKey",SqlDbType.UniqueIdentifier).Value=operationKey;q.Parameters.Add("@StaffId",SqlDbType.Int).Value=staffId;q.Parameters.Add("@SessionToken",SqlDbType.UniqueIdentifier).Value=token;
        q.Parameters.Add("@SourceTabId",SqlDbType.BigInt).Value=source;q.Parameters.Add("@DestinationTabId",SqlDbType.BigInt).Value=destination;
        q.Parameters.Add("@SourceVersion",SqlDbType.Int).Value=sourceVersion;q.Parameters.Add("@DestinationVersion",SqlDbType.Int).Value=destinationVersion;
        var moved=q.Parameters.Add("@LinesMoved",SqlDbType.Int);moved.Direction=ParameterDirection.Output;
        await q.ExecuteNonQueryAsync(ct);
        return(int)moved.Value;}
    public async Task<long> SplitQuantityAsync(Guid operationKey,int staffId,Guid token,long source,long destination,long lineId,int quantity,int sourceVersion,int destinationVersion,CancellationToken ct=default)
    {if(quantity<=0)throw new ArgumentOutOfRangeException(nameof(quantity));
        await using var c=new SqlConnection(connectionString);await c.OpenAsync(ct);
        await using var q=new SqlCommand("dbo.ServiceStaffSplitQuantity",c){CommandType=CommandType.StoredProcedure};
        q.Parameters.Add("@OperationKey",SqlDbType.UniqueIdentifier).Value=operationKey;q.Parameters.Add("@StaffId",SqlDbType.Int).Value=staffId;q.Parameters.Add("@SessionToken",SqlDbType.UniqueIdentifier).Value=token;
        q.Parameters.Add("@SourceTabId",SqlDbType.BigInt).Value=source;q.Parameters.Add("@DestinationTabId",SqlDbType.BigInt).Value=destination;q.Parameters.Add("@LineId",SqlDbType.BigInt).Value=lineId;
        q.Parameters.Add("@Quantity",SqlDbType.Int).Value=quantity;q.Parameters.Add("@SourceVersion",SqlDbType.Int).Value=sourceVersion;q.Parameters.Add("@DestinationVersion",SqlDbType.Int).Value=destinationVersion;
        var result=q.Parameters.Add("@NewLineId",SqlDbType.BigInt);result.Direction=ParameterDirection.Output;
        await q.ExecuteNonQueryAsync(ct);
        return(long)result.Value;}
    public async Task<long> SplitExactAmountAsync(Guid operationKey,int staffId,Guid token,long source,long destination,long lineId,decimal amount,int sourceVersion,int destinationVersion,CancellationToken ct=default)
    {if(amount<=0||amount>1000000m||decimal.Round(amount,2)!=amount)throw new ArgumentOutOfRangeException(nameof(amount),"El importe debe ser positivo y tener como máximo dos decimales.");
        await using var c=new SqlConnection(connectionString);await c.OpenAsync(ct);
        await using var q=new SqlCommand("dbo.ServiceStaffSplitExactAmount",c){CommandType=CommandType.StoredProcedure};
        q.Parameters.Add("@OperationKey",SqlDbType.UniqueIdentifier).Value=operationKey;q.Parameters.Add("@StaffId",SqlDbType.Int).Value=staffId;q.Parameters.Add("@SessionToken",SqlDbType.UniqueIdentifier).Value=token;
        q.Parameters.Add("@SourceTabId",SqlDbType.BigInt).Value=source;q.Parameters.Add("@DestinationTabId",SqlDbType.BigInt).Value=destination;q.Parameters.Add("@LineId",SqlDbType.BigInt).Value=lineId;
        // Precision 18 and scale 2 match the two-decimal check above, so the validated amount is
        // sent without further rounding.
        var p=q.Parameters.Add("@Amount",SqlDbType.Decimal);p.Precision=18;p.Scale=2;p.Value=amount;
        q.Parameters.Add("@SourceVersion",SqlDbType.Int).Value=sourceVersion;q.Parameters.Add("@DestinationVersion",SqlDbType.Int).Value=destinationVersion;
        var result=q.Parameters.Add("@NewLineId",SqlDbType.BigInt);result.Direction=ParameterDirection.Output;
        await q.ExecuteNonQueryAsync(ct);
        return(long)result.Value;}
    /// <summary>
    /// Reads nine positional columns per row into a BarTicket. An empty result gives an empty list.
    /// </summary>
    public async Task<IReadOnlyList<BarTicket>> AuthorizedTicketsAsync(int staffId,Guid token,CancellationToken ct=default)
    {var rows=new List<BarTicket>();
        await using var c=new SqlConnection(connectionString);await c.OpenAsync(ct);
        await using var q=new SqlCommand("dbo.ServiceBarTicketListAuthorized",c){CommandType=CommandType.StoredProcedure};
        q.Parameters.Add("@StaffId",SqlDbType.Int).Value=staffId;q.Parameters.Add("@SessionToken",SqlDbType.UniqueIdentifier).Value=token;
        await using var r=await q.ExecuteReaderAsync(ct);while(await r.ReadAsync(ct))rows.Add(new(r.GetInt64(0),r.GetInt64(1),r.GetString(2),r.GetInt64(3),r.GetString(4),r.GetInt32(5),r.GetDecimal(6),r.GetString(7),r.GetDateTime(8)));
        return rows;}
    public async Task AdvanceTicketAuthorizedAsync(int staffId,Guid token,long ticketId,string expectedState,CancellationToken ct=default)
    {if(expectedState is not ("PENDIENTE"or"PREPARANDO"))throw new InvalidOperationException("Estado no modificable.");
        await using var c=new SqlConnection(connectionString);await c.OpenAsync(ct);
        await using var q=new SqlCommand("dbo.ServiceBarTicketAdvanceAuthorized",c){CommandType=CommandType.StoredProcedure};
        q.Parameters.Add("@StaffId",SqlDbType.Int).Value=staffId;q.Parameters.Add("@SessionToken",SqlDbType.UniqueIdentifier).Value=token;q.Parameters.Add("@TicketId",SqlDbType.BigInt).Value=ticketId;
        q.Parameters.Add("@ExpectedState",SqlDbType.NVarChar,16).Value=expectedState;await q.ExecuteNonQueryAsync(ct);}
    /// <summary>
    /// Sends only the staff id, session token and ticket id, and returns nothing. Errors raised by
    /// the procedure surface as SqlException from ExecuteNonQueryAsync.
    /// </summary>
    public async Task AuthorizeTicketPrintAsync(int staffId,Guid token,long ticketId,CancellationToken ct=default)
    {await using var c=new SqlConnection(connectionString);await c.OpenAsync(ct);
        await using var q=new SqlCommand("dbo.ServiceBarTicketPrintAuthorize",c){CommandType=CommandType.StoredProcedure};
        q.Parameters.Add("@StaffId",SqlDbType.Int).Value=staffId;q.Parameters.Add("@SessionToken",SqlDbType.UniqueIdentifier).Value=token;q.Parameters.Add("@TicketId",SqlDbType.BigInt).Value=ticketId;
        await q.ExecuteNonQueryAsync(ct);}
}
