using System.Data.Common;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.SqlClient;

namespace GalraVia.Inventario.Services;

internal sealed record PendingShiftClose(Guid OperationKey, long ShiftId, decimal CountedCash, string? Note);

/// <summary>Single-cashier durable close assurance. Cashier identity gates reads.</summary>
internal sealed class RegisterPendingShiftClose
{
    private readonly string directory;

    public RegisterPendingShiftClose(string scope, string? directoryOverride = null) =>
        this.directory = Path.Combine(
            directoryOverride ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QUARILIO", "Caja", "CierresPendientes"),
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(scope))));

    private string PathFor(int cashierId) => Path.Combine(directory, $"{cashierId}.json");

    public PendingShiftClose? Read(int cashierId)
    {
        string path = this.PathFor(cashierId);
        if (!File.Exists(path))
        {
            return null;
        }
        if ((File.GetAttributes(this.directory) & FileAttributes.ReparsePoint) != 0 || (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
        {
            throw new IOException("Registro de cierre inseguro.");
        }

        PendingShiftClose? pending = JsonSerializer.Deserialize<PendingShiftClose>(File.ReadAllText(path));
        if (pending is null || pending.OperationKey == Guid.Empty || pending.ShiftId <= 0
            || !RegisterShiftService.IsValidCash(pending.CountedCash) || pending.Note?.Length > 500)
        {
            throw new InvalidDataException("Registro de cierre inválido.");
        }
        return pending;
    }

    public PendingShiftClose Record(int cashierId, long shiftId, decimal countedCash, string? note)
    {
        if (cashierId <= 0 || shiftId <= 0 || !RegisterShiftService.IsValidCash(countedCash) || note?.Length > 500)
        {
            throw new ArgumentException("Datos de cierre inválidos.");
        }
        // One pending close per cashier: an existing record is returned as is, even if the
        // arguments differ.
        PendingShiftClose? existing = this.Read(cashierId);
        if (existing is not null)
        {
            return existing;
        }
        Directory.CreateDirectory(this.directory);
        if ((File.GetAttributes(this.directory) & FileAttributes.ReparsePoint) != 0)
        {
            throw new IOException("Registro de cierre inseguro.");
        }
        string path = this.PathFor(cashierId);
        string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        PendingShiftClose created = new(Guid.NewGuid(), shiftId, countedCash, note);
        try
        {
            using (FileStream stream = new(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                JsonSerializer.Serialize(stream, created);
                stream.Flush(true);
            }
            File.Move(temp, path);
            return created;
        }
        catch (IOException) when (File.Exists(path))
        {
            return this.Read(cashierId) ?? throw new IOException("No se pudo recuperar el cierre pendiente.");
        }
        finally
        {
            // After a successful move the temp file is gone; deleting a missing file does not
            // throw.
            File.Delete(temp);
        }
    }

    public async Task<RegisterClosingReceipt> ConfirmAsync(
        int cashierId,
        PendingShiftClose pending,
        Func<PendingShiftClose, Task> submit,
        Func<long, Task<RegisterClosingReceipt?>> readReceipt)
    {
        RegisterClosingReceipt? receipt;
        try
        {
            await submit(pending);
        }
        catch (Exception ex) when (ex is SqlException or HttpRequestException or OperationCanceledException)
        {
            receipt = await readReceipt(pending.ShiftId);
            if (receipt is null)
            {
                throw;
            }
            return this.Resolve(cashierId, pending, receipt);
        }
        // A successful submit still needs a complete receipt; Resolve throws and keeps the record
        // if it is not ready.
        receipt = await readReceipt(pending.ShiftId);
        return this.Resolve(cashierId, pending, receipt);
    }

    private RegisterClosingReceipt Resolve(int cashierId, PendingShiftClose pending, RegisterClosingReceipt? receipt)
    {
        RegisterShiftSummary? summary = receipt?.Summary;
        if (summary?.ClosedUtc is null || summary.ExpectedCash is null || summary.DifferenceCash is null || summary.ShiftId != pending.ShiftId)
        {
            throw new InvalidOperationException("El recibo de cierre aún no está disponible.");
        }
        // Deletes only if the stored record is this operation, so a newer pending close is kept.
        if (this.Read(cashierId)?.OperationKey == pending.OperationKey)
        {
            File.Delete(this.PathFor(cashierId));
        }
        return receipt!;
    }
}
