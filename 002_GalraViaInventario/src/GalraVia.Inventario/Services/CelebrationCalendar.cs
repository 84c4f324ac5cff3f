/*
 * Runs a stored procedure with a token and a local date, reads flat rows of id, country, title and
 * message, and folds them into one celebration per group with its country list.
 */
using System.Data;
using System.Runtime.CompilerServices;
using Microsoft.Data.SqlClient;

namespace GalraVia.Inventario.Services;

internal sealed class CelebrationCalendar(string connectionString)
{
    public async Task<IReadOnlyList<Celebration>> ClaimTodayAsync(Guid token, DateOnly localDate)
    {
        // One five-second token bounds opening, executing and reading together, and each call
        // opens its own connection.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        await using var connection = new SqlConnection(connectionString);
        await connection.OpenAsync(timeout.Token);
        await using var command = new SqlCommand("dbo.QuarilioClaimCelebrations", connection)
        {
            CommandType = CommandType.StoredProcedure,
            CommandTimeout = 5,
        };
        command.Parameters.Add("@Token", SqlDbType.UniqueIdentifier).Value = token;
        // The date is sent as a midnight DateTime.
        command.Parameters.Add("@LocalDate", SqlDbType.Date).Value = localDate.ToDateTime(TimeOnly.MinValue);
        var rows = new List<(string Id, string Country, string Title, string Message)>();
        await using var reader = await command.ExecuteReaderAsync(timeout.Token);
        while (await reader.ReadAsync(timeout.Token))
        {
            // Columns are read by position.
            rows.Add((reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetString(3)));
        }
        // Rows (A, ES, T, M) and (A, MX, T, M) become one celebration T with countries [ES, MX],
        // kept in first-seen order.
        return [.. rows.GroupBy(row => (row.Id, row.Title, row.Message))
            .Select(group => new Celebration(group.Key.Title, group.Key.Message, [.. group.Select(row => row.Country)]))];
    }
}

/// <summary>Una celebración del día: su título, el mensaje y los países (códigos ISO) que la celebran.</summary>
public sealed record Celebration(string Title, string Message, IReadOnlyList<string> Countries);
