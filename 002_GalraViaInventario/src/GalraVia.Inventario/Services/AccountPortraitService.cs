using System.Data;
using Microsoft.Data.SqlClient;
namespace GalraVia.Inventario.Services;

/// <summary>Foto de la cuenta que inició sesión, guardada en la base junto a su usuario.</summary>
public sealed class AccountPortraitService(string connectionString)
{
    /// <summary>
    /// Returns null when the procedure yields no row or a database null.
    /// </summary>
    public async Task<byte[]?> ReadAsync(Guid session)
    {
        await using var c = new SqlConnection(connectionString); await c.OpenAsync();
        await using var q = new SqlCommand("dbo.QuarilioReadAccountPortrait", c) { CommandType = CommandType.StoredProcedure };
        q.Parameters.Add("@Token", SqlDbType.UniqueIdentifier).Value = session;
        return await q.ExecuteScalarAsync() as byte[];
    }

    /// <summary>
    /// Each call opens its own connection. The PNG bytes are sent unchecked.
    /// </summary>
    public async Task SaveAsync(Guid session, byte[] png)
    {
        await using var c = new SqlConnection(connectionString); await c.OpenAsync();
        await using var q = new SqlCommand("dbo.QuarilioSaveAccountPortrait", c) { CommandType = CommandType.StoredProcedure };
        q.Parameters.Add("@Token", SqlDbType.UniqueIdentifier).Value = session;
        q.Parameters.Add("@Portrait", SqlDbType.VarBinary, -1).Value = png;
        await q.ExecuteNonQueryAsync();
    }
}
