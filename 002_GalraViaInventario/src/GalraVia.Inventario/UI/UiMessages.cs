/*
 * Maps an exception to a message for the user after logging the full exception to Trace. A
 * SqlException is judged by its error number. The messages of access, argument, invalid-operation
 * and I/O exceptions, and of HTTP errors that carry a status code, are passed on. Network and
 * timeout failures share one connection text, and anything else gets a generic text, all through
 * QuarilioLanguage.Text.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using Microsoft.Data.SqlClient;

namespace GalraVia.Inventario.UI;

/// <summary>Texto para el usuario de una excepción, en el idioma de la interfaz.</summary>
public static class UiMessages
{
    public static string Friendly(Exception ex)
    {
        Trace.TraceError(ex.ToString());
        // An HttpRequestException with a StatusCode is a server answer, so its arm must precede
        // the general one; without a status code it counts as a connection failure, like a
        // TaskCanceledException from an HttpClient timeout.
        return ex switch
        {
            SqlException sql => FromSql(sql),
            UnauthorizedAccessException or ArgumentException or InvalidOperationException or IOException
                => QuarilioLanguage.Text(ex.Message),
            HttpRequestException { StatusCode: not null } => QuarilioLanguage.Text(ex.Message),
            HttpRequestException or TimeoutException or TaskCanceledException or SocketException => Connection(),
            _ => QuarilioLanguage.Text("No se pudo completar la operación. Vuelve a intentarlo o avisa al administrador.")
        };
    }

    /// <summary>
    /// Numbers of 50000 and up are raised by the database's own code with RAISERROR or THROW, so
    /// their message is passed on.
    /// </summary>
    static string FromSql(SqlException sql) => sql.Number switch
    {
        >= 50000 => QuarilioLanguage.Text(sql.Message),
        1205 => QuarilioLanguage.Text("La operación coincidió con otra y no se aplicó. Vuelve a intentarlo."),
        2601 or 2627 => QuarilioLanguage.Text("Ya existe un registro con esos datos."),
        547 => QuarilioLanguage.Text("La operación no es válida para los datos relacionados."),
        229 or 230 or 262 => QuarilioLanguage.Text("La base de datos no autorizó esta operación."),
        2812 or 208 => QuarilioLanguage.Text("La base de datos de QUARILIO no está actualizada. Avisa al administrador."),
        18456 or 4060 => QuarilioLanguage.Text("No se pudo entrar a la base de datos de QUARILIO. Revisa la configuración de la conexión."),
        -2 or -1 or 2 or 53 or 40 or 121 or 233 or 10053 or 10054 or 10060 or 10061 or 11001 => Connection(),
        _ => QuarilioLanguage.Text("La base de datos no pudo completar la operación. Vuelve a intentarlo o avisa al administrador.")
    };

    static string Connection() => QuarilioLanguage.Text("No hay conexión con el servidor de QUARILIO. Revisa la red y vuelve a intentarlo.");
}
