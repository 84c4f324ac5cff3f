/*
 * Keeps a disk journal of pending touch orders, with one JSON file per order key in a per-user
 * folder, so a sale can be recorded before it is reconciled and removed afterwards. Every public
 * call runs under a named mutex derived from the folder path, so instances sharing that folder
 * take turns. Record validates the entry, refuses if any pending file already exists, and writes
 * through a temporary file that is then moved. Resolved rereads the whole folder before deleting
 * one key's file, and any reading fails outright on a linked, unreadable or invalid file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace GalraVia.Inventario.Services;

public sealed class TouchPendingOrderJournal
{
    private readonly string folder;
    private readonly string mutexName;
    public TouchPendingOrderJournal(string? folderOverride = null)
    {
        folder = Path.GetFullPath(folderOverride ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"QUARILIO","Meseros","PedidosPendientes"));
        // The full path is uppercased before hashing, so paths that differ only in case share one
        // lock. Only the first 24 hex characters of the hash are kept, and the Local prefix limits
        // the mutex to the current session.
        mutexName="Local\\QUARILIOTouchJournal_"+Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(folder.ToUpperInvariant()))).Substring(0,24);
    }
    static string FileName(string folder,Guid key)=>Path.Combine(folder,key.ToString("N")+".json");
    void UnderExclusiveLock(Action action)
    {
        using var gate=new Mutex(false,mutexName);bool owned=false;
        // An abandoned mutex is still acquired by the wait, so it counts as owned and is released
        // in finally. If the lock is not obtained within 8 seconds, the action never runs.
        try{try{owned=gate.WaitOne(TimeSpan.FromSeconds(8));}catch(AbandonedMutexException){owned=true;}if(!owned)throw new IOException("Diario en uso por otra instancia; no se registró el pedido.");action();}
        finally{if(owned)gate.ReleaseMutex();}
    }
    /// <summary>
    /// The closure captures the result, so the generic overload reuses the same locking path.
    /// </summary>
    T UnderExclusiveLock<T>(Func<T> action){T answer=default!;UnderExclusiveLock(()=>answer=action());return answer;}

    // Reconstruye los pedidos directamente del JSON en disco y rechaza la lectura
    // por completo si un operativo no puede leerse o validarse.
    public IReadOnlyList<TouchPendingOrder> ReadAll(){return UnderExclusiveLock(ReadAllLocked);}
    IReadOnlyList<TouchPendingOrder> ReadAllLocked()
    {
        if(!Directory.Exists(folder))return Array.Empty<TouchPendingOrder>();
        // This rejects a folder that is a symbolic link or junction.
        if((File.GetAttributes(folder)&FileAttributes.ReparsePoint)!=0)throw new IOException("Ruta de pedidos pendientes insegura.");
        var rows=new List<TouchPendingOrder>();
        foreach(var path in Directory.EnumerateFiles(folder,"*.json"))
        {
            if((File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0)throw new IOException("Archivo de operación inseguro.");
            TouchPendingOrder? row;
            try{row=JsonSerializer.Deserialize<TouchPendingOrder>(File.ReadAllText(path));}
            catch(Exception ex){throw new IOException("Pedido pendiente ilegible: "+Path.GetFileName(path),ex);}
            // The stored key must also rebuild this exact file name, so a file renamed or copied
            // under another key fails. ServingMl may carry at most three decimals: 12.3456 rounds
            // to 12.346, which differs, so that file is rejected.
            if(row is null||row.Key==Guid.Empty||row.StaffId<=0||row.TabId<=0||row.Version<=0||row.ProductId<=0||row.Quantity<=0||row.Quantity>10000||row.ServingMl<0||decimal.Round(row.ServingMl,3)!=row.ServingMl||!string.Equals(FileName(folder,row.Key),path,StringComparison.OrdinalIgnoreCase))
                throw new IOException("Pedido pendiente inválido: "+Path.GetFileName(path));
            rows.Add(row);
        }
        // The orders are returned oldest first by CreatedUtc.
        return rows.OrderBy(x=>x.CreatedUtc).ToArray();
    }
    public void Record(TouchPendingOrder entry){UnderExclusiveLock(()=>RecordLocked(entry));}
    void RecordLocked(TouchPendingOrder entry)
    {
        if(entry.Key==Guid.Empty||entry.StaffId<=0||entry.TabId<=0||entry.Version<=0||entry.ProductId<=0||entry.Quantity<=0||entry.Quantity>10000||entry.ServingMl<0||decimal.Round(entry.ServingMl,3)!=entry.ServingMl)throw new ArgumentException("Pedido inválido.");
        // El diario admite un único operativo pendiente. Si otro ya existe, la nueva
        // venta se rechaza en lugar de sobrescribir el anterior.
        if(ReadAllLocked().Count!=0)throw new IOException("Hay otro pedido pendiente de conciliación.");
        // The folder may not exist yet, so it is created before its attributes can be checked.
        Directory.CreateDirectory(folder);
        if((File.GetAttributes(folder)&FileAttributes.ReparsePoint)!=0)throw new IOException("Ruta insegura.");
        // The random suffix and the .tmp extension keep this file out of the *.json enumeration.
        var temp=Path.Combine(folder,entry.Key.ToString("N")+"."+Guid.NewGuid().ToString("N")+".tmp");
        try
        {
            // Flush(true) pushes the bytes to disk before the rename, so the final name never
            // points at a partly written file.
            using(var f=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){JsonSerializer.Serialize(f,entry);f.Flush(true);}
            // The move does not overwrite. If it fails, the finally block removes the temporary
            // file.
            File.Move(temp,FileName(folder,entry.Key));
        }
        finally{if(File.Exists(temp))File.Delete(temp);}
    }
    public void Resolved(Guid key){UnderExclusiveLock(()=>ResolvedLocked(key));}
    void ResolvedLocked(Guid key)
    {
        // Una ruta insegura o un item ilegible no puede aparecer como "pendiente se
        // limpió": la lectura completa falla antes de borrar.
        ReadAllLocked();
        var path=FileName(folder,key);
        // A missing key raises an error instead of passing as already resolved.
        if(!File.Exists(path))throw new IOException("Registro de operación no encontrado.");
        File.Delete(path);
    }
}
