/*
 * Permission checks run against the database. The methods that take a connection string open and
 * dispose a connection of their own. The SqlConnection overloads run on the caller's connection
 * and optional transaction, so the check shares that transaction. User checks ask
 * dbo.QuarilioHasPermission about one id and code, and session checks pass the code to
 * ApplicationSession.AuthorizeAsync.
 */
namespace GalraVia.Inventario.Services;

using Microsoft.Data.SqlClient;

public static class SecurityAccess {
    /// <summary>
    /// Opens a connection just for this one check and disposes it afterwards. A denial surfaces as
    /// the UnauthorizedAccessException thrown by RequireUserAsync.
    /// </summary>
    public static async Task RequirePermissionAsync(string cs, int id, string permission) {
        await using var c = new SqlConnection(cs);
        await c.OpenAsync();
        await RequireUserAsync(c, id, permission);
    }
    public static async Task RequireCurrentPermissionAsync(string cs, string permission, CancellationToken ct = default) {
        await using var c = new SqlConnection(cs);
        await c.OpenAsync(ct);
        await RequireSessionAsync(c, permission, null, ct);
    }
    public static async Task RequireCurrentSessionAsync(string cs) {
        await using var c = new SqlConnection(cs);
        await c.OpenAsync();
        // Makes the same call as RequireSessionAsync, but with a null permission and no
        // transaction or cancellation token.
        await ApplicationSession.AuthorizeAsync(c, false, null, default, null);
    }
    public static async Task RequireUserAsync(SqlConnection c, int userId, string permission, SqlTransaction? tx = null, CancellationToken ct = default) {
        await using var q = new SqlCommand("SELECT dbo.QuarilioHasPermission(@id,@permission)", c, tx);
        q.Parameters.AddWithValue("@id", userId); q.Parameters.AddWithValue("@permission", permission);
        var value = await q.ExecuteScalarAsync(ct);
        // A result that converts to false, such as 0, counts as denied and ends the caller's
        // operation with this exception.
        if (!Convert.ToBoolean(value)) throw new UnauthorizedAccessException("Tu cuenta no tiene permiso para esta acción o su rol está desactivado.");
    }
    public static async Task RequireSessionAsync(SqlConnection c, string permission, SqlTransaction? tx = null, CancellationToken ct = default) {
        await ApplicationSession.AuthorizeAsync(c, false, tx, ct, permission);
    }
    public static readonly IReadOnlyDictionary<string,string> Modules = new Dictionary<string,string>{
        ["Caja"]="module.caja",["Servicio"]="module.servicio",["Inventario"]="module.inventario",
        ["Personal"]="module.personal",["Reportes"]="module.reportes",["Configuración"]="module.configuracion",["Seguridad"]="module.seguridad"};
    public static async Task<HashSet<string>> ReadAsync(string cs, int userId) {
        await using var c = new SqlConnection(cs); await c.OpenAsync();
        // Evaluates the SQL function for each row of dbo.SecurityPermissions. A user with no
        // granted codes gets an empty set.
        await using var q = new SqlCommand("SELECT Code FROM dbo.SecurityPermissions WHERE dbo.QuarilioHasPermission(@id,Code)=1", c);
        q.Parameters.AddWithValue("@id", userId); var result = new HashSet<string>();
        await using var r = await q.ExecuteReaderAsync();
        while (await r.ReadAsync()) result.Add(r.GetString(0));
        return result;
    }
}
