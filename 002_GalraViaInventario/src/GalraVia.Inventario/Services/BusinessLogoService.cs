/*
 * Reads and stores one business logo row (Id 1) with its revision number in SQL Server. ReadAsync
 * opens a connection, checks the current session, then returns the image bytes and revision.
 * SaveAsync checks the bytes locally and passes them, the session token and the caller's revision
 * to a stored procedure.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
namespace GalraVia.Inventario.Services;
public sealed class BusinessLogoService
{
    private readonly string cs;
    public BusinessLogoService(string cs) => this.cs = cs;
    public async Task<BusinessLogo> ReadAsync()
    {
        await using var c = new SqlConnection(cs); await c.OpenAsync(); await SecurityAccess.RequireCurrentSessionAsync(cs); await using var q = new SqlCommand("SELECT ImageData,Revision FROM dbo.BusinessLogo WHERE Id=1",c);
        // A NULL ImageData gives a null Image, while a missing row throws instead of returning an
        // empty logo.
        await using var r=await q.ExecuteReaderAsync(); return await r.ReadAsync()?new(r.IsDBNull(0)?null:(byte[])r[0],r.GetInt32(1)):throw new InvalidOperationException("No se encontró la identidad visual del negocio.");
    }
    public async Task SaveAsync(byte[]? image,int expectedRevision)
    {
        // Null skips both checks and is sent as DBNull. Otherwise the first eight bytes must match
        // the fixed signature, so a 5-byte array fails here before the size check.
        if(image!=null&&(image.Length<8||!image.Take(8).SequenceEqual<byte>([137,80,78,71,13,10,26,10]))) throw new ArgumentException("Selecciona un logo válido en formato de imagen.");
        if(image?.Length>2_000_000) throw new ArgumentException("El logo preparado es demasiado grande. Selecciona otra imagen.");
        await using var c=new SqlConnection(cs);await c.OpenAsync();await using var q=new SqlCommand("dbo.QuarilioSaveBusinessLogo",c){CommandType=CommandType.StoredProcedure};
        // The revision is the one the caller last read, for example from ReadAsync, and the stored
        // procedure decides what to do with it.
        q.Parameters.Add("@SessionToken",SqlDbType.UniqueIdentifier).Value=ApplicationSession.Token;q.Parameters.Add("@Image",SqlDbType.VarBinary,-1).Value=image??(object)DBNull.Value;q.Parameters.Add("@Revision",SqlDbType.Int).Value=expectedRevision;await q.ExecuteNonQueryAsync();
    }
}
public sealed record BusinessSettings(string Name,string Address,string Phone,string ReceiptFooter,string TaxJurisdiction,int Revision,DateTime UpdatedUtc);
/// <summary>
/// AdminName is not a positional parameter, so it stays "Administrador" unless an object
/// initializer sets it.
/// </summary>
public sealed record BusinessSettingsAudit(DateTime ChangedUtc,int AdminUserId,string SqlLogin,int PreviousRevision,int NewRevision,string? Reason,string? PreviousName,string? NewName,string? PreviousAddress,string? NewAddress,string? PreviousPhone,string? NewPhone,string? PreviousFooter,string? NewFooter,string? PreviousJurisdiction,string? NewJurisdiction){public string AdminName{get;init;}="Administrador";}
public sealed record BusinessSettingsResult(BusinessSettings Current,IReadOnlyList<BusinessSettingsAudit> History);
public sealed record BusinessLogo(byte[]? Image,int Revision);
