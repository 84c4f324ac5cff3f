/*
 * Keeps a single login for the whole process: StartAsync signs in with a newly generated token and
 * stores the identity and token statically, AuthorizeAsync sends both to a database check before
 * guarded work, and EndAsync passes the token to the end-session procedure and then clears both.
 */
using System.Data;
using Microsoft.Data.SqlClient;

namespace GalraVia.Inventario.Services;

public static class ApplicationSession
{
    public static InventoryIdentity Identity { get; private set; }
    public static Guid Token { get; private set; }

    public static async Task<InventoryIdentity> StartAsync(string username, string password, string cs)
    {
        var access = new InventoryAccess(cs);
        var token = Guid.NewGuid();
        // The same new token is passed to the login and then kept in Token, so later procedure
        // calls present it; on a null result any earlier session stays unchanged.
        var login = await access.LoginWithRevisionAsync(username, password, CancellationToken.None, token, null, null);
        if (login is null) return null;
        Identity = login.Identity;
        Token = token;
        return Identity;
    }

    public static InventoryIdentity Require() =>
        Identity ?? throw new UnauthorizedAccessException("Inicia sesión en QUARILIO.");

    /// <summary>
    /// Uses the caller's connection and optional transaction; a null permission is sent as DBNull.
    /// </summary>
    public static async Task AuthorizeAsync(SqlConnection c,bool administrator,
        SqlTransaction tx=null,CancellationToken ct=default,string permission=null)
    {
        var identity=Require();
        await using var q=new SqlCommand("dbo.QuarilioRequireApplicationSession",c,tx)
        {CommandType=CommandType.StoredProcedure};
        q.Parameters.Add("@Token",SqlDbType.UniqueIdentifier).Value=Token;
        q.Parameters.Add("@UserId",SqlDbType.Int).Value=identity.UserId;
        q.Parameters.Add("@Administrator",SqlDbType.Bit).Value=administrator;
        q.Parameters.Add("@Permission",SqlDbType.NVarChar,60).Value=(object)permission ?? DBNull.Value;
        // Only SQL error 54607 becomes UnauthorizedAccessException with the server message; other
        // errors propagate unchanged.
        try{await q.ExecuteNonQueryAsync(ct);}
        catch(SqlException error) when(error.Number==54607)
        {throw new UnauthorizedAccessException(error.Message,error);}
    }

    public static async Task EndAsync(string cs)
    {
        // With no identity, no connection is opened.
        if(Identity is null)return;
        await using var c=new SqlConnection(cs);
        await c.OpenAsync();
        await using var q=new SqlCommand("dbo.QuarilioEndApplicationSession",c)
        {CommandType=CommandType.StoredProcedure};
        q.Parameters.Add("@Token",SqlDbType.UniqueIdentifier).Value=Token;
        await q.ExecuteNonQueryAsync();
        // Cleared only after the procedure succeeds; if it throws, Identity and Token stay set.
        Identity=null; Token=Guid.Empty;
    }
}
