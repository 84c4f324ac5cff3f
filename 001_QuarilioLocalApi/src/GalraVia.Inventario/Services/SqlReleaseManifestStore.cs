/*
 * Reads and records the newest seen release envelope in SQL Server through two stored procedures,
 * and each call opens its own connection under a 3-second budget. SQL errors and timeouts become
 * null or false rather than exceptions, and the shapes match the durable-store delegates
 * ReleaseUpdates accepts.
 */
using System.Data;
using Microsoft.Data.SqlClient;

namespace GalraVia.Inventario.Services;

internal static class SqlReleaseManifestStore
{
    internal static async Task<byte[]?> ReadDurableAsync(string connection)
    {
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            await using var sql = new SqlConnection(connection);
            await sql.OpenAsync(timeout.Token);
            await using var cmd = new SqlCommand("dbo.QuarilioReadSeenUpdates", sql)
            { CommandType = CommandType.StoredProcedure };
            // A missing row, a NULL value or any non-binary result yields null.
            return await cmd.ExecuteScalarAsync(timeout.Token) as byte[];
        }
        catch (Exception ex) when (ex is SqlException or OperationCanceledException) { }
        return null;
    }

    internal static async Task<bool> RememberDurableAsync(string connection, byte[] envelope, Version version)
    {
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            await using var sql = new SqlConnection(connection);
            await sql.OpenAsync(timeout.Token);
            await using var cmd = new SqlCommand("dbo.QuarilioRememberUpdate", sql)
            { CommandType = CommandType.StoredProcedure };
            // The envelope goes as varbinary(max) and the version as three integers, matching the
            // three-part versions ReadSignedManifest accepts.
            cmd.Parameters.Add("@Envelope", SqlDbType.VarBinary, -1).Value = envelope;
            cmd.Parameters.Add("@Major", SqlDbType.Int).Value = version.Major;
            cmd.Parameters.Add("@Minor", SqlDbType.Int).Value = version.Minor;
            cmd.Parameters.Add("@Build", SqlDbType.Int).Value = version.Build;
            await cmd.ExecuteNonQueryAsync(timeout.Token);
            // True only means the procedure ran without error; what was kept is seen by reading it
            // back.
            return true;
        }
        catch (Exception ex) when (ex is SqlException or OperationCanceledException) { }
        return false;
    }
}
