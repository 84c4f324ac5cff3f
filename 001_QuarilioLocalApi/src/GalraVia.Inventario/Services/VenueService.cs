/*
 * Wraps four SQL Server stored procedures for venue tables and reservations: two read lists, one
 * creates a reservation and one changes a reservation's state. Each public method opens its own
 * connection, runs one procedure and disposes everything before returning, so no connection is
 * shared between calls. Every call passes the staff id and session token through Auth. The two
 * write methods validate their arguments and throw ArgumentException before any connection is
 * opened.
 */
namespace GalraVia.Inventario.Services;
using System.Data;

/// <summary>
/// Field order matches the column ordinals read in ReservationsAsync, so reordering either side
/// breaks the mapping.
/// </summary>
public sealed record VenueReservation(long Id,string Table,string Customer,DateTime StartUtc,DateTime EndUtc,int Guests,string State,decimal DepositRequired,decimal MinimumSpend);

public sealed class VenueService {
    private string _connectionString;
    public VenueService(string connectionString)=>_connectionString=connectionString;
    /// <summary>
    /// Adds the staff id and session token parameters that every procedure call here sends, so it
    /// must run before the command executes.
    /// </summary>
    private static void Auth(Microsoft.Data.SqlClient.SqlCommand q,int staffId,Guid token){q.Parameters.Add("@StaffId",SqlDbType.Int).Value=staffId;q.Parameters.Add("@SessionToken",SqlDbType.UniqueIdentifier).Value=token;}
    public async Task<IReadOnlyList<VenueTable>> BoardAsync(int staffId,Guid token,CancellationToken ct=default) {
        var result=new List<VenueTable>();
        await using var connection=new Microsoft.Data.SqlClient.SqlConnection(_connectionString);await connection.OpenAsync(ct);
        await using var command=new Microsoft.Data.SqlClient.SqlCommand("dbo.ServiceVenueBoard",connection){CommandType=CommandType.StoredProcedure};
        Auth(command,staffId,token);
        await using var reader=await command.ExecuteReaderAsync(ct);
        while(await reader.ReadAsync(ct)) result.Add(new(reader.GetInt32(0),reader.GetString(1),reader.GetString(2),reader.GetInt32(3),reader.GetBoolean(4),reader.GetString(5)));
        return result;
    }
    public async Task<IReadOnlyList<VenueReservation>> ReservationsAsync(int staffId,Guid token,CancellationToken ct=default) {
        var result=new List<VenueReservation>();
        await using var connection=new Microsoft.Data.SqlClient.SqlConnection(_connectionString);await connection.OpenAsync(ct);
        await using var command=new Microsoft.Data.SqlClient.SqlCommand("dbo.ServiceVenueReservationsList",connection){CommandType=CommandType.StoredProcedure};
        Auth(command,staffId,token);
        await using var reader=await command.ExecuteReaderAsync(ct);
        while(await reader.ReadAsync(ct)) result.Add(new(reader.GetInt64(0),reader.GetString(1),reader.GetString(2),reader.GetDateTime(3),reader.GetDateTime(4),reader.GetInt32(5),reader.GetString(6),reader.GetDecimal(7),reader.GetDecimal(8)));
        return result;
    }
    public async Task<long> ReserveAsync(int staffId,Guid token,int tableId,string customer,string? phone,DateTime startUtc,DateTime endUtc,int guests,string? notes,decimal depositRequired=0,decimal minimumSpend=0,CancellationToken ct=default) {
        // The customer's length is measured after trimming, matching the trimmed value sent as
        // NVarChar(150), while phone and notes are checked untrimmed against their 40 and 500
        // sizes. Both dates must carry DateTimeKind.Utc, so an Unspecified value is rejected even
        // if it holds a UTC time. A start at 20:00 with an end 25 hours later fails the 24-hour
        // limit.
        if(staffId<=0||token==Guid.Empty||tableId<=0||string.IsNullOrWhiteSpace(customer)||customer.Trim().Length>150||guests<1||guests>100||startUtc.Kind!=DateTimeKind.Utc||endUtc.Kind!=DateTimeKind.Utc||endUtc<=startUtc||endUtc-startUtc>TimeSpan.FromHours(24)||startUtc<DateTime.UtcNow||phone?.Length>40||notes?.Length>500||depositRequired<0||minimumSpend<0||depositRequired>1000000||minimumSpend>1000000)
            throw new ArgumentException("Reserva inválida: revisa identidad, fecha UTC, duración, capacidad y cliente.");
        await using var connection=new Microsoft.Data.SqlClient.SqlConnection(_connectionString);await connection.OpenAsync(ct);
        await using var command=new Microsoft.Data.SqlClient.SqlCommand("dbo.ServiceVenueReserve",connection){CommandType=CommandType.StoredProcedure};
        Auth(command,staffId,token); command.Parameters.Add("@TableId",SqlDbType.Int).Value=tableId;
        command.Parameters.Add("@CustomerName",SqlDbType.NVarChar,150).Value=customer.Trim();command.Parameters.Add("@CustomerPhone",SqlDbType.NVarChar,40).Value=(object?)phone??DBNull.Value;
        command.Parameters.Add("@StartsUtc",SqlDbType.DateTime2).Value=startUtc;command.Parameters.Add("@EndsUtc",SqlDbType.DateTime2).Value=endUtc;
        command.Parameters.Add("@GuestCount",SqlDbType.Int).Value=guests;command.Parameters.Add("@Notes",SqlDbType.NVarChar,500).Value=(object?)notes??DBNull.Value;
        command.Parameters.Add("@DepositRequired",SqlDbType.Decimal).Value=depositRequired;command.Parameters["@DepositRequired"].Precision=18;command.Parameters["@DepositRequired"].Scale=2;
        command.Parameters.Add("@MinimumSpend",SqlDbType.Decimal).Value=minimumSpend;command.Parameters["@MinimumSpend"].Precision=18;command.Parameters["@MinimumSpend"].Scale=2;
        // Returns the first column of the first result row as a long.
        var value=await command.ExecuteScalarAsync(ct);return Convert.ToInt64(value);
    }
    public async Task ChangeStatusAsync(int staffId,Guid token,long id,string expected,string next,CancellationToken ct=default) {
        // Only a move from RESERVADA into one of the three listed states passes; anything else
        // throws before connecting.
        if(staffId<=0||token==Guid.Empty||id<=0||expected!="RESERVADA"||next is not("CANCELADA"or"ATENDIDA"or"NO_SHOW"))throw new ArgumentException("Transición de reserva inválida.");
        await using var connection=new Microsoft.Data.SqlClient.SqlConnection(_connectionString);await connection.OpenAsync(ct);
        await using var command=new Microsoft.Data.SqlClient.SqlCommand("dbo.ServiceVenueReservationStatus",connection){CommandType=CommandType.StoredProcedure};
        Auth(command,staffId,token);command.Parameters.Add("@ReservationId",SqlDbType.BigInt).Value=id;command.Parameters.Add("@ExpectedStatus",SqlDbType.NVarChar,20).Value=expected;command.Parameters.Add("@NewStatus",SqlDbType.NVarChar,20).Value=next;await command.ExecuteNonQueryAsync(ct);
    }
}
