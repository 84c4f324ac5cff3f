using Microsoft.Data.SqlClient;
using System.Data;

namespace GalraVia.Inventario.Services;
/// <summary>Server-side durable high-water mark.</summary>
internal static class SqlReleaseManifestStore
{
    internal static async Task<byte[]?> ReadDurableAsync(string connection)
    {
        try { using var timeout=new CancellationTokenSource(TimeSpan.FromSeconds(3));
            await using var sql=new SqlConnection(connection); await sql.OpenAsync(timeout.Token);
            await using var cmd=new SqlCommand("dbo.QuarilioReadSeenUpdates",sql){CommandType=CommandType.StoredProcedure};
            return await cmd.ExecuteScalarAsync(timeout.Token) is byte[] envelope ? envelope : null; }
        catch (Exception exception) when (exception is SqlException or OperationCanceledException) { return null; }
    }
    internal static async Task<bool> RememberDurableAsync(string connection,byte[] envelope,Version version)
    {
        try { using var timeout=new CancellationTokenSource(TimeSpan.FromSeconds(3));
            await using var sql=new SqlConnection(connection); await sql.OpenAsync(timeout.Token);
            await using var cmd=new SqlCommand("dbo.QuarilioRememberUpdate",sql){CommandType=CommandType.StoredProcedure};
            cmd.Parameters.Add("@Envelope",SqlDbType.VarBinary,-1).Value=envelope;cmd.Parameters.Add("@Major",SqlDbType.Int).Value=version.Major;
            cmd.Parameters.Add("@Minor",SqlDbType.Int).Value=version.Minor;cmd.Parameters.Add("@Build",SqlDbType.Int).Value=version.Build;
            await cmd.ExecuteNonQueryAsync(timeout.Token);return true; }
        catch (Exception exception) when (exception is SqlException or OperationCanceledException) { return false; }
    }
}
