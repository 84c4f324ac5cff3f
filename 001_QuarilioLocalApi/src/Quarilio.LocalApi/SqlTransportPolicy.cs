namespace GalraVia.Inventario.Services;

using System.Net;
using Microsoft.Data.SqlClient;

internal static class SqlTransportPolicy {
    public static string Secure(string connectionString) {
        if(string.IsNullOrWhiteSpace(connectionString)) return connectionString;
        var b=new SqlConnectionStringBuilder(connectionString);
        if(b.Encrypt==SqlConnectionEncryptOption.Optional) b.Encrypt=SqlConnectionEncryptOption.Mandatory;
        if(!IsLoopback(b.DataSource)||!string.IsNullOrWhiteSpace(b.FailoverPartner)&&!IsLoopback(b.FailoverPartner)) b.TrustServerCertificate=false;
        return b.ConnectionString;
    }
    private static bool IsLoopback(string server) {
        var value=server.Trim();
        if(value.StartsWith("tcp:",StringComparison.OrdinalIgnoreCase)||value.StartsWith("lpc:",StringComparison.OrdinalIgnoreCase)) value=value[4..].Trim();
        var host=value.Split(['\\',','])[0].Trim().Trim('[',']');
        return host.Equals("localhost",StringComparison.OrdinalIgnoreCase)||host=="."||host=="(local)"||host=="(localdb)"
               ||IPAddress.TryParse(host,out var ip)&&IPAddress.IsLoopback(ip);
    }
}
