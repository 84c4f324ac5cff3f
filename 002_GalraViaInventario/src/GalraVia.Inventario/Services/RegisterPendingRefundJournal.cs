/*
 * Keeps one JSON file per pending refund in a local folder, written before a refund is submitted
 * and deleted once its outcome is resolved. Each file is named by its operation key. Writes go
 * through a uniquely named temp file that is flushed to disk and then moved into place. Reads
 * validate every file and refuse symbolic links, so any unreadable or mismatched record stops both
 * reading and recording.
 */
using System.IO;
using System.Text.Json;

namespace GalraVia.Inventario.Services;

/// <summary>Durable local record kept until a refund's outcome is resolved.</summary>
public sealed class RegisterPendingRefundJournal
{
    private readonly string directory;
    public RegisterPendingRefundJournal(string? directoryOverride = null) =>
        this.directory = directoryOverride ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QUARILIO", "Caja", "DevolucionesPendientes");

    private static string FileFor(string directory, Guid key) => Path.Combine(directory, key.ToString("N") + ".json");

    private static PendingRefundRecord Load(string file)
    {
        if ((File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0)
        {
            throw new IOException("El archivo de devolución no puede ser un enlace simbólico.");
        }

        PendingRefundRecord? record;
        try
        {
            record = JsonSerializer.Deserialize<PendingRefundRecord>(File.ReadAllText(file));
        }
        catch (Exception ex)
        {
            throw new IOException("Registro de devolución no verificable: " + Path.GetFileName(file), ex);
        }

        // The file name must equal the key's "N" form plus ".json", ignoring case, so a valid
        // record copied under another name is rejected.
        if (record is null || record.OperationKey == Guid.Empty || record.SaleId <= 0 || record.ShiftId <= 0 || record.CashierId <= 0
            || !string.Equals(Path.GetFileName(file), record.OperationKey.ToString("N") + ".json", StringComparison.OrdinalIgnoreCase))
        {
            throw new IOException("Registro de devolución pendiente inválido.");
        }
        return record;
    }

    public IReadOnlyList<PendingRefundRecord> ReadAll()
    {
        if (!Directory.Exists(directory))
        {
            return [];
        }
        if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0)
        {
            throw new IOException("La carpeta de devoluciones no puede ser un enlace simbólico.");
        }
        // Records come back oldest first by CreatedUtc, and a single bad file makes the whole read
        // throw.
        return Directory.EnumerateFiles(directory, "*.json").Select(Load).OrderBy(x => x.CreatedUtc).ToArray();
    }

    public void RecordBeforeSubmit(Guid operationKey, long saleId, long shiftId, int cashierId)
    {
        if (operationKey == Guid.Empty || saleId <= 0 || shiftId <= 0 || cashierId <= 0)
        {
            throw new ArgumentException("Devolución inválida.");
        }
        // Calling ReadAll first means a new record is only written when every existing file parses
        // and validates.
        ReadAll(); // parseable journal or refuse.
        Directory.CreateDirectory(directory);
        if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0)
        {
            throw new IOException("Carpeta de devoluciones insegura.");
        }
        string file = FileFor(directory, operationKey);
        string temp = Path.Combine(directory, operationKey.ToString("N") + "." + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            using (FileStream stream = new(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                JsonSerializer.Serialize(stream, new PendingRefundRecord(operationKey, saleId, shiftId, cashierId, DateTimeOffset.UtcNow));
                stream.Flush(true);
            }
            // File.Move without overwrite throws if a record for this key already exists, so a
            // duplicate key fails and the finally block removes the temp file.
            File.Move(temp, file);
        }
        finally
        {
            if (File.Exists(temp))
            {
                File.Delete(temp);
            }
        }
    }

    public void MarkResolved(Guid key)
    {
        // The key is checked against validated records first, so an unknown key or an unreadable
        // journal throws instead of deleting nothing.
        if (!ReadAll().Any(x => x.OperationKey == key))
        {
            throw new IOException("Devolución pendiente no encontrada.");
        }
        File.Delete(FileFor(directory, key));
    }
}
