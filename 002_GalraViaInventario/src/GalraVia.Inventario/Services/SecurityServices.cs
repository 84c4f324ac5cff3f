/*
 * Reads and saves the security setup (permissions, roles, users, per-user overrides and the audit
 * log) in SQL Server, and turns audit JSON into readable Spanish sentences. Every database call
 * goes through OpenAsync, which requires the current session to hold "module.seguridad" before any
 * query runs. ReadAsync fetches six result sets in one batch and builds a SecurityOverview from
 * them, passing each audit entry's details through SecurityAuditText.Describe with role and
 * permission name maps. Saves go through SaveAsync, which calls a stored procedure with the
 * session token, the validated fields, a JSON payload and a JSON details record that Describe
 * later reads back.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.SqlClient;

namespace GalraVia.Inventario.Services;

public sealed class SecurityAdministrationService(string cs)
{
    readonly string _cs = cs;

    /// <summary>
    /// If opening or the session check throws, the connection is disposed before rethrowing, so
    /// callers get either a checked open connection, which they then own and dispose, or an
    /// exception.
    /// </summary>
    async Task<SqlConnection> OpenAsync()
    {
        var c = new SqlConnection(_cs);
        try { await c.OpenAsync(); await SecurityAccess.RequireSessionAsync(c, "module.seguridad"); return c; }
        catch { await c.DisposeAsync(); throw; }
    }

    public async Task<SecurityOverview> ReadAsync()
    {
        using var c = await OpenAsync();
        // The reader below consumes these six statements strictly in this order, so adding or
        // reordering a SELECT needs a matching change to the NextResultAsync steps. Users with no
        // role get the fixed fallback name, and only the 200 newest audit rows by Id are read.
        using var q = new SqlCommand("""
SELECT Code,Label FROM dbo.SecurityPermissions ORDER BY Code;
SELECT Id,Name,IsActive FROM dbo.SecurityRoles ORDER BY Name;
SELECT RoleId,PermissionCode FROM dbo.SecurityRolePermissions;
SELECT u.Id,u.UserName,ISNULL(u.DisplayName,u.UserName),u.IsActive,u.SecurityRoleId,ISNULL(r.Name,N'Permisos anteriores'),u.IsPrimaryAdministrator FROM dbo.InventoryUsers u LEFT JOIN dbo.SecurityRoles r ON r.Id=u.SecurityRoleId ORDER BY u.UserName;
SELECT UserId,PermissionCode,Allowed FROM dbo.SecurityUserPermissions;
SELECT TOP(200) a.CreatedUtc,u.UserName,a.Action,a.TargetId,a.Details FROM dbo.SecurityAudit a JOIN dbo.InventoryUsers u ON u.Id=a.ActorUserId ORDER BY a.Id DESC
""", c);
        using var r = await q.ExecuteReaderAsync();
        var permissions = new List<SecurityPermission>();
        while (await r.ReadAsync()) permissions.Add(new(r.GetString(0), r.GetString(1)));
        await r.NextResultAsync();
        var roleRows = new List<(int id, string name, bool active)>();
        while (await r.ReadAsync()) roleRows.Add((r.GetInt32(0), r.GetString(1), r.GetBoolean(2)));
        await r.NextResultAsync();
        var rolePermissions = new Dictionary<int, HashSet<string>>();
        // A role with no permission rows gets no entry here and later falls back to an empty set.
        while (await r.ReadAsync()) { if (!rolePermissions.TryGetValue(r.GetInt32(0), out var s)) rolePermissions[r.GetInt32(0)] = s = []; s.Add(r.GetString(1)); }
        await r.NextResultAsync();
        // role is nullable because the LEFT JOIN allows a NULL SecurityRoleId, while roleName is
        // never NULL thanks to the ISNULL fallback.
        var userRows = new List<(int id, string user, string name, bool active, int? role, string roleName, bool primary)>();
        while (await r.ReadAsync()) userRows.Add((r.GetInt32(0), r.GetString(1), r.GetString(2), r.GetBoolean(3), r.IsDBNull(4) ? null : r.GetInt32(4), r.GetString(5), r.GetBoolean(6)));
        await r.NextResultAsync();
        var userPermissions = new Dictionary<int, Dictionary<string, bool>>();
        // Dictionary.Add throws if one user has the same permission code twice in this result set.
        while (await r.ReadAsync()) { if (!userPermissions.TryGetValue(r.GetInt32(0), out var d)) userPermissions[r.GetInt32(0)] = d = []; d.Add(r.GetString(1), r.GetBoolean(2)); }
        await r.NextResultAsync();
        var audit = new List<SecurityAuditEntry>();
        while (await r.ReadAsync()) audit.Add(new(r.GetDateTime(0), r.GetString(1), r.GetString(2), r.GetInt32(3), r.GetString(4)));
        return new(
            permissions,
            [.. roleRows.Select(x => new SecurityRole(x.id, x.name, x.active, rolePermissions.GetValueOrDefault(x.id) ?? []))],
            [.. userRows.Select(x => new SecurityUser(x.id, x.user, x.name, x.active, x.role, x.roleName, userPermissions.GetValueOrDefault(x.id) ?? [], x.primary))],
            [.. audit.Select(a => a with { Details = SecurityAuditText.Describe(a.Action, a.Details, roleRows.ToDictionary(x => x.id, x => x.name), permissions.ToDictionary(p => p.Code, p => p.Label)) })]);
    }

    /// <summary>
    /// Null values are sent as DBNull.Value, so a null id reaches the procedure as SQL NULL, which
    /// SaveUserAsync treats as a new account.
    /// </summary>
    static void Params(SqlCommand q, params (string name, object? value)[] values)
    { foreach (var (name, value) in values) q.Parameters.AddWithValue(name, value ?? DBNull.Value); }

    async Task<int> SaveAsync(string procedure, params (string name, object? value)[] values)
    {
        using var c = await OpenAsync(); using var command = new SqlCommand(procedure, c) { CommandType = System.Data.CommandType.StoredProcedure };
        // Every procedure gets the session token as @currentToken, in addition to its own
        // parameters.
        command.Parameters.Add("@currentToken", System.Data.SqlDbType.UniqueIdentifier).Value = ApplicationSession.Token;
        Params(command, values);
        // Convert.ToInt32 gives 0 when the scalar result is null.
        return Convert.ToInt32(await command.ExecuteScalarAsync());
    }

    public Task<int> SaveRoleAsync(int? id, string name, bool active, IReadOnlyCollection<string> permissions)
    {
        name = name.Trim();
        // The length check runs after trimming, so "  A  " counts as one character and is
        // rejected.
        if (name.Length is < 2 or > 60) throw new ArgumentException("El nombre del rol debe tener de 2 a 60 caracteres.");
        // @json gets the codes without duplicates, while @details keeps the list as given. For
        // example, ["a","a"] sends ["a"] in @json but ["a","a"] in the audit details.
        return SaveAsync("dbo.QuarilioSaveSecurityRole", ("@id", id), ("@name", name), ("@active", active),
            ("@json", JsonSerializer.Serialize(permissions.Distinct())),
            ("@details", JsonSerializer.Serialize(new { name, active, permissions })));
    }

    public Task<int> SaveUserAsync(int? id, string username, string displayName, bool active, int roleId, string? password, IReadOnlyDictionary<string, bool> overrides)
    {
        username = username.Trim(); displayName = displayName.Trim();
        // Both names must be 2 to 100 characters after trimming and roleId must be positive, and
        // one message covers every failure.
        if (username.Length is < 2 or > 100 || displayName.Length is < 2 or > 100 || roleId <= 0) throw new ArgumentException("Completa nombre, usuario y rol.");
        if (!id.HasValue && string.IsNullOrEmpty(password)) throw new ArgumentException("La nueva cuenta necesita contraseña.");
        // On an existing account, an empty password sends a null hash and records passwordChanged
        // as false.
        string? hash = string.IsNullOrEmpty(password) ? null : InventoryAccess.HashPassword(password);
        return SaveAsync("dbo.QuarilioSaveSecurityUser", ("@id", id), ("@user", username), ("@name", displayName), ("@active", active), ("@role", roleId), ("@hash", hash),
            ("@json", JsonSerializer.Serialize(overrides.Select(x => new { permission = x.Key, allowed = x.Value }))),
            ("@details", JsonSerializer.Serialize(new { username, displayName, active, roleId, passwordChanged = hash is not null, overrides })));
    }
}

public static class SecurityAuditText
{
    /// <summary>
    /// Invalid JSON, or a value of the wrong kind for GetInt32, GetBoolean or GetString, ends in
    /// the generic sentence, and so does any action other than the two handled.
    /// </summary>
    public static string Describe(string action, string details, IReadOnlyDictionary<int, string> roles, IReadOnlyDictionary<string, string> permissions)
    {
        try
        {
            using var document = JsonDocument.Parse(details);
            var x = document.RootElement;
            // Text gives "" for a missing or null property. Flag is true only for a JSON true
            // literal, so a missing value or the string "true" counts as false.
            string Text(string name) => x.TryGetProperty(name, out var v) ? v.GetString() ?? "" : "";
            bool Flag(string name) => x.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;
            if (action == "Guardar cuenta")
            {
                // A roleId that is absent from the current roles map is shown as the generic role
                // label.
                var role = x.TryGetProperty("roleId", out var r) ? roles.GetValueOrDefault(r.GetInt32(), "Rol asignado") : "Rol asignado";
                var text = $"Cuenta de {Text("displayName")} ({Text("username")}). {(Flag("active") ? "Activa" : "Desactivada")}. Rol: {role}.";
                if (Flag("passwordChanged")) text += " Se estableció una nueva contraseña.";
                // Permission codes that are not in the map get the generic label, and each
                // override adds one sentence.
                if (x.TryGetProperty("overrides", out var o)) foreach (var p in o.EnumerateObject())
                        text += $" {permissions.GetValueOrDefault(p.Name, "Permiso específico")}: {(p.Value.GetBoolean() ? "permitido" : "denegado")}.";
                return text;
            }
            if (action == "Guardar rol")
            {
                // Unlike the account branch, this reads "permissions" with GetProperty, so the
                // property must be present.
                var names = x.GetProperty("permissions").EnumerateArray().Select(p => permissions.GetValueOrDefault(p.GetString() ?? "", "Permiso específico"));
                return $"Rol {Text("name")}: {(Flag("active") ? "activo" : "desactivado")}. Accesos permitidos: {string.Join(", ", names)}.";
            }
        }
        catch (JsonException) { } catch (InvalidOperationException) { }
        return "Se registró un cambio de seguridad.";
    }
}
