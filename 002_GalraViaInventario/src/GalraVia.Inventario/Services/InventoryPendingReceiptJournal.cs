/*
 * Journals at most one pending stock receipt as a JSON file named by its operation key, written
 * before the receipt is submitted and deleted when it is reconciled. ReadAll validates each file
 * and throws on any unreadable, invalid or reparse-point entry. RecordBeforeSubmit and
 * MarkResolved both call it first, so a bad file blocks new receipts until it is removed by hand.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalraVia.Inventario.Services;
/// <summary>
/// Units must be positive with at most three decimals, and CreatedUtc sets the order ReadAll
/// returns.
/// </summary>
public sealed record InventoryPendingReceipt(Guid OperationKey, int ProductId, decimal Units, int OperatorId, DateTimeOffset CreatedUtc);
public sealed class InventoryPendingReceiptJournal
{
    private readonly string directory;
    public InventoryPendingReceiptJournal(string? overrideDirectory = null)
    {
        directory = overrideDirectory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QUARILIO", "Inventario", "RecepcionesPendientes");
    }
    private string PathFor(Guid key) => Path.Combine(directory, key.ToString("N") + ".json");
    public IReadOnlyList<InventoryPendingReceipt> ReadAll()
    {
        if (!Directory.Exists(directory)) return Array.Empty<InventoryPendingReceipt>();
        // A reparse-point folder or file throws instead of being followed.
        if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0) throw new IOException("Carpeta no segura.");
        var result = new List<InventoryPendingReceipt>();
        foreach (var path in Directory.EnumerateFiles(directory, "*.json"))
        {
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new IOException("Archivo no seguro.");
            InventoryPendingReceipt? r;
            try { r = JsonSerializer.Deserialize<InventoryPendingReceipt>(File.ReadAllText(path)); }
            catch (Exception ex) { throw new IOException("Registro pendiente de inventario no legible: " + Path.GetFileName(path), ex); }
            // Unlike operations, receipts have no upper limit on Units: 0.125 passes and 0.1255
            // fails. The file name must equal the key in N format, ignoring case.
            if (r is null || r.OperationKey == Guid.Empty || r.ProductId <= 0 || r.OperatorId <= 0
                || r.Units <= 0 || decimal.Round(r.Units, 3) != r.Units
                || !string.Equals(Path.GetFileName(path), r.OperationKey.ToString("N") + ".json", StringComparison.OrdinalIgnoreCase))
                throw new IOException("Registro pendiente de inventario inválido.");
            result.Add(r);
        }
        return result.OrderBy(r => r.CreatedUtc).ToArray();
    }
    public void RecordBeforeSubmit(Guid key, int product, decimal units, int operatorId)
    {
        if (key == Guid.Empty || product <= 0 || units <= 0 || operatorId <= 0 || decimal.Round(units, 3) != units)
            throw new ArgumentException("Recepción no válida.");
        if (ReadAll().Count > 0) throw new IOException("Hay una recepción pendiente. Concíliala antes de continuar.");
        Directory.CreateDirectory(directory);
        if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0) throw new IOException("Carpeta insegura.");
        // Writes go to a uniquely named .tmp file, flushed to disk, then renamed, so ReadAll never
        // sees a partial record; the finally removes the temp if the rename failed.
        var temp = Path.Combine(directory, key.ToString("N") + "." + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            { JsonSerializer.Serialize(stream, new InventoryPendingReceipt(key, product, units, operatorId, DateTimeOffset.UtcNow)); stream.Flush(true); }
            File.Move(temp, PathFor(key));
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
    public void MarkResolved(Guid key)
    {
        if (!ReadAll().Any(r => r.OperationKey == key)) throw new IOException("Recepción pendiente inexistente.");
        File.Delete(PathFor(key));
    }
}
