using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;

namespace GalraVia.Inventario.Services;

internal static class CashierSql
{
    internal static SqlCommand Read(SqlConnection connection,string procedure,Guid? session)
    {
        var command=new SqlCommand(procedure,connection){CommandType=System.Data.CommandType.StoredProcedure};
        // A null session falls back to ApplicationSession.Token, read when each command is built,
        // so the parameter is always set.
        command.Parameters.Add("@SessionToken",System.Data.SqlDbType.UniqueIdentifier).Value=session ?? ApplicationSession.Token;
        return command;
    }
}

/// <summary>
/// Validación server-side del turno de caja. El cliente nunca decide si tiene derecho de abrir o cerrar
/// una caja: SQL compara la persona autenticada del token, la sesión de la aplicación y ShiftId.
/// </summary>
public sealed class RegisterCashierSessionService
{
    private readonly string cs; private readonly Guid? tok;
    public RegisterCashierSessionService(string cs, Guid? sessionToken = null) { this.cs = cs; tok = sessionToken; }

    /// <summary>Devuelve el único turno abierto del cajero, o null cuando no hay ninguno.</summary>
    public async Task<long?> GetOpenShiftAsync(int cashierId, CancellationToken ct = default)
    {
        // Rejected before a connection is opened.
        if (cashierId <= 0) throw new ArgumentOutOfRangeException(nameof(cashierId));
        await using var cn = new SqlConnection(cs); await cn.OpenAsync(ct);
        await using var cmd = CashierSql.Read(cn, "dbo.QuarilioCashierOpenShift", tok);
        cmd.Parameters.Add("@id", System.Data.SqlDbType.Int).Value = cashierId;
        var value = await cmd.ExecuteScalarAsync(ct);
        // Both no row and a NULL column map to null.
        return value is null || value is DBNull ? null : Convert.ToInt64(value);
    }

    /// <summary>Falla cerrada: una operación de caja exige un turno vigente del mismo cajero autenticado.</summary>
    public async Task RequireOpenShiftAsync(int cashierId, long shiftId, CancellationToken ct = default)
    {
        // Nonpositive ids fail before any query. When no shift is open, the lifted comparison null
        // != shiftId is true, so a missing shift throws just like a mismatched one.
        if (shiftId <= 0 || await GetOpenShiftAsync(cashierId, ct) != shiftId)
            throw new System.UnauthorizedAccessException("El turno no está abierto o no pertenece al cajero autorizado.");
    }
}
