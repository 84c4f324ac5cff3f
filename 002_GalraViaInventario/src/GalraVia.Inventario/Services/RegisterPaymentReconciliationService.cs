/*
 * Keeps payment attempts from being repeated after an interruption. Before a payment is submitted,
 * RegisterPendingPaymentJournal writes one JSON record for its operation key.
 * RegisterPaymentReconciliationService later asks a stored procedure what the database holds for
 * that key, tab and cashier. MarkResolved then deletes the record. The journal reads from its
 * current folder and, when no override is given, from a second legacy folder. Both folders are
 * checked together, so a key found in either one blocks a new record.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;

namespace GalraVia.Inventario.Services;

/// <summary>
/// OperationMatchesTab is true only when SaleId is present and equal to TabSaleId.
/// </summary>
public sealed record PaymentReconciliation(long? SaleId,string TabStatus,long? TabSaleId,bool OperationMatchesTab,
    bool Cancelled=false);

public sealed class RegisterPaymentReconciliationService
{
    private readonly string cs; private readonly Guid? tok;
    public RegisterPaymentReconciliationService(string connectionString,Guid? sessionToken=null)
    {cs=connectionString;tok=sessionToken;}

    public async Task<PaymentReconciliation> CheckAsync(Guid operationKey,long tabId,int cashierId,
        CancellationToken ct=default)
    {
        // Validation happens before any connection opens, so an empty key or non-positive id never
        // reaches SQL.
        if (operationKey==Guid.Empty || tabId<=0 || cashierId<=0)
            throw new ArgumentException("Identidad de conciliación inválida.");
        await using var c=new SqlConnection(cs);
        await c.OpenAsync(ct);
        await using var q=CashierSql.Read(c,"dbo.QuarilioCashierPaymentResult",tok);
        q.Parameters.Add("@OperationKey",System.Data.SqlDbType.UniqueIdentifier).Value=operationKey;
        q.Parameters.Add("@TabId",System.Data.SqlDbType.BigInt).Value=tabId;
        q.Parameters.Add("@CashierUserId",System.Data.SqlDbType.Int).Value=cashierId;
        await using var r=await q.ExecuteReaderAsync(ct);
        // Only the first row is read. Its columns are expected in order: nullable sale id, status
        // string, nullable tab sale id, cancelled flag.
        if (!await r.ReadAsync(ct))
            throw new InvalidOperationException("Mesa no encontrada. Requiere revisión manual.");
        long? saleId=r.IsDBNull(0)?null:r.GetInt64(0);
        var status=r.GetString(1);
        long? tabSale=r.IsDBNull(2)?null:r.GetInt64(2);
        // Example: saleId 15 and tabSale 15 give a match, while 15 and 22 do not. Both null also
        // gives false, because saleId must be non-null.
        return new(saleId,status,tabSale,saleId!=null&&saleId==tabSale,r.GetBoolean(3));
    }
}

public sealed record PendingPaymentRecord(Guid OperationKey,long TabId,int CashierId,long ShiftId,
    DateTimeOffset CreatedUtc,string State);

public sealed class RegisterPendingPaymentJournal
{
    private readonly string directory; private readonly string? legacyDirectory;

    public RegisterPendingPaymentJournal(string? directoryOverride=null)
    {
        var data=Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        directory=directoryOverride??System.IO.Path.Combine(data,"QUARILIO","Caja","Pendientes");
        // With an override, only that folder is used and the legacy folder is never scanned.
        legacyDirectory=directoryOverride==null?System.IO.Path.Combine(data,"ZALVALOR","Caja","Pendientes"):null;
    }

    /// <summary>
    /// The "N" format writes the key as 32 hex digits without hyphens, which Load compares against
    /// the record's own key.
    /// </summary>
    private static string FileFor(string path,Guid key)=>
        System.IO.Path.Combine(path,key.ToString("N")+".json");

    private System.Collections.Generic.IEnumerable<string> Directories()
    {
        yield return directory;
        // The legacy folder is skipped when it names the same path as the current one, ignoring
        // case, so the same file is never counted twice.
        if(legacyDirectory!=null && !string.Equals(legacyDirectory,directory,StringComparison.OrdinalIgnoreCase))
            yield return legacyDirectory;
    }

    private static PendingPaymentRecord Load(string file)
    {
        // Every failure, including the validation below, is rethrown as an IOException carrying
        // the file name. Callers therefore see a single exception type for any unreadable record.
        try
        {
            if((System.IO.File.GetAttributes(file)&System.IO.FileAttributes.ReparsePoint)!=0)
                throw new System.IO.InvalidDataException("Un archivo de conciliación no puede ser un enlace simbólico.");
            var r=System.Text.Json.JsonSerializer.Deserialize<PendingPaymentRecord>(System.IO.File.ReadAllText(file));
            if(r==null || r.OperationKey==Guid.Empty || r.TabId<=0 || r.CashierId<=0 || r.ShiftId<=0 ||
                r.State!="PENDIENTE" || !string.Equals(System.IO.Path.GetFileName(file),
                r.OperationKey.ToString("N")+".json",StringComparison.OrdinalIgnoreCase))
                throw new System.IO.InvalidDataException("Registro de cobro pendiente inválido.");
            return r;
        }
        catch(Exception e)
        {throw new System.IO.IOException("No se pudo comprobar el cobro pendiente: "+
            System.IO.Path.GetFileName(file),e);}
    }

    /// <summary>Load all current pending payments, ordered by creation time.</summary>
    public System.Collections.Generic.IReadOnlyList<PendingPaymentRecord> ReadAll()
    {
        // A key may appear in both folders only if the two records are equal by record value
        // equality. Any invalid or conflicting file aborts the whole read. Temporary files end in
        // .tmp and are not matched by the *.json pattern.
        var records=new System.Collections.Generic.Dictionary<Guid,PendingPaymentRecord>();
        foreach(var d in Directories()){if(!System.IO.Directory.Exists(d))continue;
        // Fail closed on a reparse point instead of trusting a substituted folder.
        if((System.IO.File.GetAttributes(d)&System.IO.FileAttributes.ReparsePoint)!=0)
            throw new System.IO.IOException("Una carpeta de conciliación no puede ser un enlace simbólico.");
        foreach(var file in System.IO.Directory.EnumerateFiles(d,"*.json"))
        {var record=Load(file);if(records.TryGetValue(record.OperationKey,out var previous)){
            if(previous!=record)throw new System.IO.IOException("Cobro pendiente duplicado con datos distintos: "+record.OperationKey);continue;}
        records.Add(record.OperationKey,record);}}
        return records.Values.OrderBy(x=>x.CreatedUtc).ToArray();
    }

    public void RecordBeforeSubmit(Guid key,long tabId,int cashierId,long shiftId)
    {
        if(key==Guid.Empty || tabId<=0 || cashierId<=0 || shiftId<=0)
            throw new ArgumentException("Datos de cobro inválidos.");
        // Scanning both folders first means a key left only in the legacy folder still blocks a
        // new attempt, and any corrupt file stops the submit.
        if(ReadAll().Any(x=>x.OperationKey==key))
            throw new InvalidOperationException(
                "Esta operación tiene un cobro pendiente. Debes conciliarlo, no repetirlo.");
        System.IO.Directory.CreateDirectory(directory);
        // Directory.CreateDirectory succeeds on an existing junction/symlink, so reject it before writing.
        if((System.IO.File.GetAttributes(directory)&System.IO.FileAttributes.ReparsePoint)!=0)
            throw new System.IO.IOException("El directorio de pendientes no puede ser un enlace simbólico.");
        var file=FileFor(directory,key);
        if(System.IO.File.Exists(file))
            throw new InvalidOperationException("Clave de operación ya registrada.");
        var record=new PendingPaymentRecord(key,tabId,cashierId,shiftId,DateTimeOffset.UtcNow,"PENDIENTE");
        // The random suffix plus FileMode.CreateNew means a temporary file is never reused or
        // overwritten.
        var tmp=System.IO.Path.Combine(directory,key.ToString("N")+"."+Guid.NewGuid().ToString("N")+".tmp");
        try
        {
            using(var stream=new System.IO.FileStream(
                tmp,System.IO.FileMode.CreateNew,System.IO.FileAccess.Write,System.IO.FileShare.None))
            {
                System.Text.Json.JsonSerializer.Serialize(stream,record);
                // Flushing to disk before the rename means the .json name only appears once the
                // content is fully written.
                stream.Flush(flushToDisk:true);
            }
            // File.Move without overwrite throws if the target appeared after the Exists check.
            // The finally block then removes the temporary file.
            System.IO.File.Move(tmp,file);
        }
        finally{if(System.IO.File.Exists(tmp))System.IO.File.Delete(tmp);}
    }

    public void MarkResolved(Guid key)
    {
        if(key==Guid.Empty) throw new ArgumentException("Clave inválida.");
        // The result is discarded. The call runs only for its checks, so any invalid or
        // conflicting file anywhere stops resolution before anything is deleted.
        ReadAll();
        var paths=Directories().Select(dir=>FileFor(dir,key)).Where(System.IO.File.Exists).ToArray();
        if(paths.Length==0)
            throw new System.IO.IOException("No existe el registro pendiente para confirmar resolución.");
        var first=Load(paths[0]);
        // Every copy must equal the first one. Otherwise nothing is deleted and manual
        // reconciliation is required.
        if(paths.Skip(1).Any(file=>Load(file)!=first))
            throw new System.IO.IOException("Existen copias incompatibles del cobro pendiente."+
                " Conciliación manual requerida.");
        foreach(var file in paths)
            System.IO.File.Delete(file);
    }
}

public sealed record PendingRefundRecord(Guid OperationKey,long SaleId,long ShiftId,int CashierId,
    DateTimeOffset CreatedUtc);
