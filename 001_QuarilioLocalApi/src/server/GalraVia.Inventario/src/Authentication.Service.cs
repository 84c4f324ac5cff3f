using System;
using Microsoft.Data.SqlClient;

namespace GalraVia.Inventario.Services;

internal static class CashierSql
{
    internal static SqlCommand Read(SqlConnection connection, string procedure, Guid? session = null)
    {
        var command = new SqlCommand(procedure, connection) { CommandType = System.Data.CommandType.StoredProcedure };
        command.Parameters.Add("@SessionToken", System.Data.SqlDbType.UniqueIdentifier).Value = session ?? ApplicationSession.Token;
        return command;
    }
}
