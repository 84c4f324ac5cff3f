/*
 * Defines a tab line record and treats a SqlException as a confirmed payment rejection only when
 * every error matches a listed number below severity 20.
 */
using Microsoft.Data.SqlClient;
namespace GalraVia.Inventario.Services;
public sealed record RegisterTabLine(long Id,int ProductId,string Name,int Quantity,decimal ServingMl,decimal UnitPrice,decimal LineTotal);
public static class RegisterPaymentFailure
{
    public static bool IsConfirmedRejection(SqlException error)
    {
        // Without this check, All would return true when there are no errors.
        if (error.Errors.Count == 0) return false;
        return error.Errors.Cast<SqlError>().All(e => e.Class < 20 && e.Number is
            1205 or
            51007 or 51008 or 51009 or 51010 or 51011 or 51015 or 51016 or
            51121 or 51122 or
            51300 or 51301 or 51302 or 51303 or 51304 or 51305 or 51306 or
            54607 or
            54809 or 54956 or 54961 or 54962 or 54982);
    }
}
