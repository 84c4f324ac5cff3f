/*
 * Runs one stock movement at a time while keeping a local journal file, so an interrupted movement
 * can be found and sent again. ExecuteAsync validates the action and rechecks the session and
 * permission. It then writes the action to pendiente.json, calls the matching InventoryOperations
 * method, and deletes the file after success, or after a definitive rejection whose change was
 * cancelled. Any other failure leaves the file for Pending and RequireNoPending to report. Each
 * call passes the action's Key, so resending a recorded action reuses its key.
 */
using Microsoft.Data.SqlClient;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
namespace GalraVia.Inventario.Services;

/// <summary>Envía una operación tipificada y solo libera el registro local cuando existe su resultado remoto o su rechazo definitivo.</summary>
public sealed class StockActionRunner(string connectionString, InventoryIdentity user, string? journalDirectory = null)
{
    /// <summary>
    /// The journal folder is per server and database: SHA-256 of lowercased "datasource|catalog",
    /// hex-encoded, cut to its first 24 characters.
    /// </summary>
    private readonly string cs = connectionString, directory = journalDirectory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QUARILIO", "Inventario", "Acciones", Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(new SqlConnectionStringBuilder(connectionString).DataSource.ToLowerInvariant() + "|" + new SqlConnectionStringBuilder(connectionString).InitialCatalog.ToLowerInvariant()))).Substring(0, 24));
    private string PendingPath => Path.Combine(directory, "pendiente.json");

    /// <summary>Revalida la sesión activa y exige el permiso correspondiente antes de modificar inventario.</summary>
    public async Task RequirePermissionAsync(string permission)
    {
        // The user fixed at construction must still be the session's user.
        if (ApplicationSession.Require().UserId != user.UserId) throw new UnauthorizedAccessException("La operación no pertenece a la sesión inicial.");
        await using SqlConnection connection = new(cs);
        await connection.OpenAsync();
        await ApplicationSession.AuthorizeAsync(connection, false);
        await new InventoryAccess(cs).RequireAsync(user, permission);
    }

    /// <summary>Registra la operación antes de enviarla y la libera al conocer su resultado o su rechazo definitivo.</summary>
    public async Task ExecuteAsync(StockAction a)
    {
        Validate(a);
        // Receive needs "receive"; Adjust and WithdrawLot need "adjust"; OpenBottle and Shot need
        // "bottles".
        string permission = a.Kind switch { StockActionKind.Receive => "receive", StockActionKind.Adjust or StockActionKind.WithdrawLot => "adjust", _ => "bottles" };
        await RequirePermissionAsync(permission);
        // Written before the server call, so a crash or lost connection leaves the action on disk.
        Record(a);
        var operations = new InventoryOperations(cs, user);
        try
        {
            // Adjust sends the quantity negated, so 2.5 becomes -2.5. The null-forgiving uses in
            // WithdrawLot rely on Validate having required LotId and Reason.
            _ = a.Kind switch
            {
                StockActionKind.Receive => await operations.ReceiveLotAsync(a.ProductId, a.Quantity, a.ExpiryDate, a.UserName, a.Key, bottleCodes: a.BottleCodes),
                StockActionKind.Adjust => await operations.AdjustAsync(a.ProductId, -a.Quantity, a.UserName, a.Key),
                StockActionKind.OpenBottle => await operations.OpenBottleAsync(a.ProductId, a.UserName, a.Key),
                StockActionKind.Shot => await operations.ConsumeShotAsync(a.ProductId, a.Quantity, a.UserName, a.Key),
                _ => await operations.WithdrawLotAsync(a.ProductId, a.LotId!.Value, a.Quantity, a.Reason!, a.UserName, a.Key),
            };
        }
        catch (SqlException error) when (IsDefinitiveStockRejection(error))
        {
            // The journal is cleared only if the cancel succeeds; the rejection is rethrown either
            // way.
            if (await operations.TryCancelRejectedChangeAsync(a.Key, permission)) Resolve(a);
            throw;
        }
        Resolve(a);
    }

    /// <summary>Devuelve una operación que quedó pendiente, o null si no hay ninguna.</summary>
    public StockAction? Pending()
    {
        // A missing folder or file means nothing is pending. Otherwise the stored action must
        // deserialize and pass Validate, or an exception is thrown.
        if (!Directory.Exists(directory)) return null;
        CheckPath(directory);
        if (!File.Exists(PendingPath)) return null;
        CheckPath(PendingPath);
        StockAction? action = JsonSerializer.Deserialize<StockAction>(File.ReadAllText(PendingPath));
        if (action is null) throw new IOException("Movimiento pendiente ilegible.");
        Validate(action);
        return action;
    }

    private static void CheckPath(string path)
    {
        // Rejects reparse points such as symbolic links or junctions.
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new IOException("El registro de movimientos no es una carpeta o archivo seguro.");
    }

    public void RequireNoPending()
    {
        if (Pending() is not null) throw new InvalidOperationException("Hay un movimiento por verificar. Pulsa Recuperar pendiente antes de continuar.");
    }

    private static void Validate(StockAction a)
    {
        // Quantity must be above 0, at most 1,000,000,000 and have at most three decimals: 1.2346
        // rounds to 1.235 and is rejected. Opening a bottle must be exactly 1. A lot withdrawal
        // needs a positive lot and a trimmed reason of 3–35 characters.
        if (a.Key == Guid.Empty || a.UserId <= 0 || string.IsNullOrWhiteSpace(a.UserName) || a.UserName.Length > 100
            || a.ProductId <= 0 || !Enum.IsDefined(a.Kind) || a.Quantity <= 0 || a.Quantity > 1000000000 || decimal.Round(a.Quantity, 3) != a.Quantity
            || a.Kind == StockActionKind.OpenBottle && a.Quantity != 1
            || a.Kind == StockActionKind.WithdrawLot && (a.LotId is null or <= 0 || string.IsNullOrWhiteSpace(a.Reason) || a.Reason!.Trim().Length is < 3 or > 35))
            throw new ArgumentException("Datos de movimiento inválidos.");
    }

    private void Record(StockAction a)
    {
        // A pending record equal in every field is treated as this same action being resent, so it
        // is kept. A different one blocks the new action.
        StockAction? pending = Pending();
        if (pending is not null)
        {
            if (!Equals(pending, a)) throw new InvalidOperationException("Ya hay otro movimiento pendiente de verificación.");
            return;
        }
        Directory.CreateDirectory(directory);
        CheckPath(directory);
        // Writes to a unique temp file and flushes it to disk, then moves it into place. File.Move
        // does not overwrite, so a pendiente.json created meanwhile makes it throw. The finally
        // removes any temp file left behind.
        string temp = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { JsonSerializer.Serialize(stream, a); stream.Flush(true); }
            File.Move(temp, PendingPath);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    private void Resolve(StockAction a)
    {
        // Deletes the record only when it holds this action's key.
        if (Pending()?.Key != a.Key) throw new IOException("No se encontró el registro de esta operación.");
        File.Delete(PendingPath);
    }

    /// <summary>
    /// Definitive only when there is at least one error and every error number is 54951, 55000,
    /// 55001, 55003 or 55004. 55002 is not in the set.
    /// </summary>
    private static bool IsDefinitiveStockRejection(SqlException error) => error.Errors.Count > 0 && error.Errors.Cast<SqlError>().All(item => item.Number is 54951 or >= 55000 and <= 55001 or >= 55003 and <= 55004);
}
