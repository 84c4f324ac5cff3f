/*
 * Hardens a SQL Server connection string. Optional encryption becomes Mandatory, and
 * TrustServerCertificate is forced off unless the data source and any failover partner are both
 * loopback hosts. A null or whitespace string is returned as given.
 */
using Microsoft.Data.SqlClient;
using System.Net;

namespace GalraVia.Inventario.Services;

/// <summary>Enforces TLS at the application edge.</summary>
internal static class SqlTransportPolicy
{
    public static string Secure(string connectionString)
    {
        if (string.IsNullOrWhiteSpace(connectionString)) return connectionString;
        var builder = new SqlConnectionStringBuilder(connectionString);
        // Mandatory and Strict settings are left unchanged.
        if (builder.Encrypt == SqlConnectionEncryptOption.Optional) builder.Encrypt = SqlConnectionEncryptOption.Mandatory;
        // For example, "localhost\SQLEXPRESS" keeps its setting. "db01,1433", or a non-loopback
        // failover partner, forces it to false.
        if (!IsLoopback(builder.DataSource) || (!string.IsNullOrWhiteSpace(builder.FailoverPartner) && !IsLoopback(builder.FailoverPartner))) builder.TrustServerCertificate = false;
        return builder.ConnectionString;
    }

    private static bool IsLoopback(string server)
    {
        var trimmed = server.Trim();
        if (trimmed.StartsWith("tcp:",StringComparison.OrdinalIgnoreCase) || trimmed.StartsWith("lpc:",StringComparison.OrdinalIgnoreCase)) trimmed = trimmed[4..].Trim();

        // Drop the named instance ("localhost\SQLEXPRESS") and the port ("localhost,1433").
        var host = trimmed.Split('\\', ',')[0].Trim().Trim('[', ']');
        return host.Equals("localhost", StringComparison.OrdinalIgnoreCase)
            || host is "." or "(local)" or "(localdb)"
            || (IPAddress.TryParse(host, out var address) && IPAddress.IsLoopback(address));
    }
}
