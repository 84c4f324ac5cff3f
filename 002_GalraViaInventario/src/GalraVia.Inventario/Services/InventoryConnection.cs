/*
 * Resolves the client's SQL connection string. If the terminal mode, taken from an environment
 * variable or else the registry, is CLIENT, the result is null. Otherwise the process variable,
 * then the user variable, then the registry LocalConnection value is passed through
 * SqlTransportPolicy.Secure.
 */
using System.Security.Cryptography;
using Microsoft.Win32;

namespace GalraVia.Inventario.Services;

/// <summary>Cadena SQL del cliente WPF. Bootstrap 0.57.4: HKLM:\SOFTWARE\RENTATRO\QUARILIO\LocalConnection.
/// Entorno GALRAVIA_SQL_CONNECTION solo para pruebas/override consciente.</summary>
public static class InventoryConnection
{
    /// <summary>
    /// The mode is trimmed and compared ignoring case, so " client " also yields null.
    /// </summary>
    public static string? ConnectionString =>
        (System.Environment.GetEnvironmentVariable("QUARILIO_TERMINAL_MODE")
        ?? Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\RENTATRO\QUARILIO", "Mode", null) as string) is string explicitMode && string.Equals(explicitMode.Trim(), "CLIENT", System.StringComparison.OrdinalIgnoreCase)
            ? null
            : SqlTransportPolicy.Secure(
                System.Environment.GetEnvironmentVariable("GALRAVIA_SQL_CONNECTION")
                ?? System.Environment.GetEnvironmentVariable("GALRAVIA_SQL_CONNECTION", EnvironmentVariableTarget.User)
                ?? Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\RENTATRO\QUARILIO", "LocalConnection", null) as string);
    /// <summary>
    /// The result is null when ConnectionString is null or blank; the exception explains that
    /// CLIENT mode must use the LAN API.
    /// </summary>
    public static string RequiredConnectionString =>
        string.IsNullOrWhiteSpace(ConnectionString)
            ? throw new InvalidOperationException("Conexión SQL no disponible. En modo CLIENT usa la API LAN de QUARILIO, no acceso SQL directo.")
            : ConnectionString!;
}
