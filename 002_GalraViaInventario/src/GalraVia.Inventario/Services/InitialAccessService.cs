/*
 * Handles first-run access to the inventory database. A stored procedure reports whether a first
 * administrator is still needed, and another creates that administrator; ordinary sign-in is
 * delegated to ApplicationSession. Creation trims and length-checks the input locally and hashes
 * the password before any SQL call. One connection string is held and shared with password
 * recovery.
 */
using Microsoft.Data.SqlClient;

namespace GalraVia.Inventario.Services;

/// <summary>Entrega solo el primer administrador; nunca siembra uno automáticamente.</summary>
public sealed class InitialAccessService
{
    private readonly string connectionString;
    public InitialAccessService(string connectionString) => this.connectionString = connectionString;

    public Task<InventoryIdentity> AuthenticateAsync(string user, string password)
        => ApplicationSession.StartAsync(user, password, connectionString);

    public async Task<bool> NeedsFirstAdministratorAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = new SqlConnection(connectionString);
        await connection.OpenAsync(cancellationToken);
        // If the procedure does not exist, the batch returns false, so such a database never
        // reports that a first administrator is needed.
        await using var command = new SqlCommand("IF OBJECT_ID(N'dbo.QuarilioNeedsFirstAdministrator',N'P') IS NOT NULL\r\n    EXEC dbo.QuarilioNeedsFirstAdministrator;\r\nELSE SELECT CONVERT(bit,0);", connection);
        return (bool)(await command.ExecuteScalarAsync(cancellationToken))!;
    }

    public async Task<bool> CreateFirstAdministratorAsync(string business, string name, string user, string password, CancellationToken cancellationToken = default)
    {
        business = business.Trim(); name = name.Trim(); user = user.Trim();
        // Lengths are checked after trimming and match the 100-character parameters, so
        // whitespace-only values are rejected.
        if (business.Length is < 1 or > 100 || name.Length is < 1 or > 100 || user.Length is < 1 or > 100)
            throw new ArgumentException("Completa los datos del negocio y del administrador.");
        if (password.Length is < 8 or > 128) throw new ArgumentException("La contraseña debe tener entre 8 y 128 caracteres.");
        // Hashing runs on the thread pool; the token only prevents it from starting and does not
        // stop a hash already running.
        string passwordHash = await Task.Run(() => InventoryAccess.HashPassword(password), cancellationToken);
        await using var connection = new SqlConnection(connectionString);
        await connection.OpenAsync(cancellationToken);
        await using var command = new SqlCommand("dbo.QuarilioCreateFirstAdministrator", connection) { CommandType = System.Data.CommandType.StoredProcedure };
        command.Parameters.Add("@BusinessName", System.Data.SqlDbType.NVarChar, 100).Value = business;
        command.Parameters.Add("@DisplayName", System.Data.SqlDbType.NVarChar, 100).Value = name;
        command.Parameters.Add("@UserName", System.Data.SqlDbType.NVarChar, 100).Value = user;
        command.Parameters.Add("@PasswordHash", System.Data.SqlDbType.NVarChar, 200).Value = passwordHash;
        return (bool)(await command.ExecuteScalarAsync(cancellationToken))!;
    }

    internal string ConnectionString => connectionString;

    /// <summary>
    /// Each access builds a new PasswordRecoveryService on the same connection string.
    /// </summary>
    internal PasswordRecoveryService Recovery => new(connectionString);
}
