/*
 * Builds a stored-procedure command for dbo.<procedure> on the caller's connection, binding
 * @session to the given token or else ApplicationSession.Token; the caller disposes it.
 */
using Microsoft.Data.SqlClient;
using System.Data;

namespace GalraVia.Inventario.Services;

internal static class InventoryReadCommand
{
    public static SqlCommand Create(string procedure, SqlConnection connection,
        Guid? sessionToken = null)
    {
        var q = new SqlCommand("dbo." + procedure, connection) { CommandType = CommandType.StoredProcedure };
        q.Parameters.Add("@session", SqlDbType.UniqueIdentifier).Value =
            sessionToken ?? ApplicationSession.Token;
        return q;
    }
}
