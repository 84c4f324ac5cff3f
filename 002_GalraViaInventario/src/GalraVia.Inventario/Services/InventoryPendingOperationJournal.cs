/*
 * Keeps at most one pending inventory operation as a JSON file named by its key, written before
 * the operation is submitted and deleted once it is reconciled. ReadAll validates every file and
 * throws on the first unreadable, invalid or reparse-point entry, and RecordBeforeSubmit and
 * MarkResolved both call it first, so one bad file blocks both until a person repairs the folder.
 */
using System.IO;
using System.Text.Json;

namespace GalraVia.Inventario.Services;

public sealed class InventoryPendingOperationJournal
{
    private readonly string directory;
    public InventoryPendingOperationJournal(string? overrideDirectory = null)
    {
        // Without an override, records live under the per-user local application data folder.
        directory = overrideDirectory ?? Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData), "QUARILIO", "Inventario", "OperacionesPendientes");
    }
    /// <summary>
    /// The N format gives 32 hex digits without hyphens, which ReadAll compares against each file
    /// name.
    /// </summary>
    private string PathFor(Guid key) => Path.Combine(directory, key.ToString("N") + ".json");
    public IReadOnlyList<InventoryPendingOperation> ReadAll()
    {
        if (!Directory.Exists(directory)) return Array.Empty<InventoryPendingOperation>();
        if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("Carpeta de pendientes insegura.");
        var result = new List<InventoryPendingOperation>();
        foreach (var path in Directory.EnumerateFiles(directory, "*.json"))
        {
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Archivo pendiente inseguro.");
            InventoryPendingOperation? op;
            // Nunca se reescribe un journal dañado. Fail-closed hasta revisión humana.
            try { op = JsonSerializer.Deserialize<InventoryPendingOperation>(File.ReadAllText(path)); }
            catch (Exception ex) { throw new IOException("Registro pendiente corrupto: " + Path.GetFileName(path), ex); }
            // Amounts must be non-negative, at most 1,000,000,000 and have at most three decimals:
            // 2.5 passes, while 2.5004 rounds to 2.500 and is rejected. OPEN needs exactly 1 and
            // SHOT a positive amount, and a null Kind also fails.
            var corrupt = op == null || op.OperationKey == Guid.Empty || op.ProductId <= 0 || op.OperatorId <= 0
                || op.Kind is not ("COUNT" or "OPEN" or "SHOT") || op.Amount < 0
                || op.Kind == "OPEN" && op.Amount != 1m || op.Kind == "SHOT" && op.Amount <= 0
                || decimal.Round(op.Amount, 3) != op.Amount || op.Amount > 1_000_000_000m
                || !string.Equals(Path.GetFileName(path), op.OperationKey.ToString("N") + ".json", StringComparison.OrdinalIgnoreCase);
            if (corrupt) throw new IOException("Registro pendiente no verificable: " + Path.GetFileName(path));
            result.Add(op!);
        }
        // Results come back oldest first by CreatedUtc.
        return result.OrderBy(x => x.CreatedUtc).ToArray();
    }
    public void RecordBeforeSubmit(Guid key, int product, string kind, decimal amount, int user)
    {
        if (key == Guid.Empty || product <= 0 || user <= 0
            || kind is not ("COUNT" or "OPEN" or "SHOT") || amount < 0 || decimal.Round(amount, 3) != amount
            || amount > 1_000_000_000m || kind == "OPEN" && amount != 1m || kind == "SHOT" && amount <= 0)
            throw new ArgumentException("Inventario inválido.");
        // Only one pending operation may exist at a time, and a corrupt journal also throws here
        // through ReadAll.
        if (ReadAll().Count > 0) throw new IOException("Existe una operación pendiente; concíliala primero.");
        Directory.CreateDirectory(directory);
        if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0) throw new IOException("Carpeta de pendientes insegura.");
        // The random suffix keeps temp names unique, and the .tmp extension keeps half-written
        // files out of the *.json scan in ReadAll.
        var temp = Path.Combine(directory, key.ToString("N") + "." + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            { JsonSerializer.Serialize(stream, new InventoryPendingOperation(key, product, kind, amount, user,
                DateTimeOffset.UtcNow)); stream.Flush(true); }
            // Flush(true) pushes the bytes to disk before the rename, so the final .json name
            // appears only for a complete record; File.Move throws if that name already exists.
            File.Move(temp, PathFor(key));
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
    public void MarkResolved(Guid key)
    {
        if (!ReadAll().Any(x => x.OperationKey == key)) throw new IOException("No existe la operación pendiente.");
        File.Delete(PathFor(key));
    }
}
