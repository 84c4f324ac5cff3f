/*
 * Issues and redeems one-time password recovery codes through two stored procedures, and only
 * SHA-256 digests of the codes are sent to the database. GenerateAsync first re-verifies the
 * password through InventoryAccess. That login is tagged with a fresh proof GUID, which the
 * generation procedure then receives as its session token together with eight new code hashes as a
 * JSON array. RecoverAsync hashes a typed code the same way so the procedure can match it. Both
 * paths share the private Hash normalization, so a code matches regardless of letter case, spaces
 * or the separating dash.
 */
using System.Data;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.SqlClient;

namespace GalraVia.Inventario.Services;

/// <summary>Códigos de un solo uso para recuperar la contraseña; la base solo guarda su huella.</summary>
public sealed class PasswordRecoveryService(string connectionString)
{
    /// <summary>
    /// Thirty-two symbols, with I, O, 0 and 1 left out. Each code has eight characters from this
    /// set, shown as two groups of four.
    /// </summary>
    private const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    /// <summary>Confirma la contraseña y sustituye los códigos anteriores; null si no se pudo verificar.</summary>
    public async Task<string[]?> GenerateAsync(string user, string password, Guid? session = null)
    {
        var proof = Guid.NewGuid();
        var access = new InventoryAccess(connectionString);
        if (await access.LoginWithRevisionAsync(user, password, default, proof) is null) return null;
        // Each character is drawn by the cryptographic generator, giving codes such as K7PM-2QXD.
        // The dash is only for reading, and Hash drops it.
        string[] codes = [.. Enumerable.Range(0, 8).Select(_ => RandomNumberGenerator.GetString(Alphabet, 4) + "-" + RandomNumberGenerator.GetString(Alphabet, 4))];
        await using var c = new SqlConnection(connectionString); await c.OpenAsync();
        await using var q = new SqlCommand("dbo.QuarilioGenerateRecoveryCodes", c) { CommandType = CommandType.StoredProcedure };
        q.Parameters.Add("@SessionToken", SqlDbType.UniqueIdentifier).Value = proof;
        q.Parameters.Add("@CurrentSession", SqlDbType.UniqueIdentifier).Value = session is null ? DBNull.Value : session.Value;
        // Only uppercase hex digests are serialized, as a JSON array of eight 64-character
        // strings. The plain codes leave this method only as its return value.
        q.Parameters.Add("@Codes", SqlDbType.NVarChar, -1).Value = JsonSerializer.Serialize(codes.Select(code => Convert.ToHexString(Hash(code))));
        // A scalar that is not boolean true means the procedure refused, and the caller gets null.
        // On an exception, the SQL session opened under proof is revoked before rethrowing.
        try { return await q.ExecuteScalarAsync() is true ? codes : null; }
        catch { await access.RevokeSqlSessionAsync(proof, default); throw; }
    }

    /// <summary>Sin contraseña nueva solo verifica el código; con ella lo consume y cambia la contraseña.</summary>
    public async Task<bool> RecoverAsync(string code, string? newPassword)
    {
        if (string.IsNullOrWhiteSpace(code)) return false;
        await using var c = new SqlConnection(connectionString); await c.OpenAsync();
        await using var q = new SqlCommand("dbo.QuarilioRecoverPassword", c) { CommandType = CommandType.StoredProcedure };
        // The typed code goes through the same normalization as at generation, so "k7pm 2qxd"
        // matches "K7PM-2QXD".
        q.Parameters.Add("@CodeHash", SqlDbType.VarBinary, 32).Value = Hash(code);
        // Only the hash from InventoryAccess.HashPassword is sent. A null password becomes DBNull,
        // which is the verify-only call.
        q.Parameters.Add("@NewHash", SqlDbType.NVarChar, 200).Value = newPassword is null ? DBNull.Value : InventoryAccess.HashPassword(newPassword);
        return await q.ExecuteScalarAsync() is true;
    }

    /// <summary>
    /// Uppercases with the invariant culture and keeps only letters and digits before UTF-8
    /// encoding and SHA-256. As a result, "k7pm-2qxd" and "K7PM2QXD" hash identically.
    /// </summary>
    private static byte[] Hash(string code) => SHA256.HashData(Encoding.UTF8.GetBytes(new string([.. code.ToUpperInvariant().Where(char.IsLetterOrDigit)])));
}
