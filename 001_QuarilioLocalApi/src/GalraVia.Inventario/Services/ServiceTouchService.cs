/*
 * Runs touch-terminal service operations (PIN login, tables, menu, order lines, bottle scans,
 * payment requests and table transfers) against SQL Server stored procedures. Most methods open
 * their own connection, attach the caller's staff id and session token through Auth, run one
 * procedure and map result columns by position into records. LoginByPinAsync yields the
 * TouchOperator whose Id and Token every later call passes back. Some methods hand the work to
 * ServiceStaffService or TableOperationsService instead. DetailAsync combines two queries, and
 * TransferByReceiverPinAsync logs the receiver in and always logs them out again.
 */
using System.Data;
using Microsoft.Data.SqlClient;

namespace GalraVia.Inventario.Services;

public sealed class ServiceTouchService : ITouchOperations
{
    /// <summary>
    /// Assigned only in the constructor; each call opens a new SqlConnection from it and hands it
    /// to the helper services it creates.
    /// </summary>
    string connectionString;

    public ServiceTouchService(string connectionString) { this.connectionString = connectionString; }

    /// <summary>
    /// Sends the normalized bottle code, the caller's tab version and the detach flag to one
    /// procedure, then builds the result from the string and boolean in the first row.
    /// </summary>
    public async Task<TouchBottleLink> ScanBottleAsync(
        TouchOperator op,
        long tabId,
        int version,
        string input,
        bool detach,
        CancellationToken ct = default)
    {
        string code = BottleTrackingService.NormalizeCode(input);
        await using var c = new SqlConnection(connectionString);
        await c.OpenAsync(ct);
        await using var q = new SqlCommand("dbo.QuarilioAttachBottleToTab", c)
        { CommandType = CommandType.StoredProcedure };
        Auth(q, op);
        q.Parameters.Add("@TabId", SqlDbType.BigInt).Value = tabId;
        q.Parameters.Add("@ExpectedVersion", SqlDbType.Int).Value = version;
        q.Parameters.Add("@Code", SqlDbType.NVarChar, 80).Value = code;
        q.Parameters.Add("@Detach", SqlDbType.Bit).Value = detach;
        await using var reader = await q.ExecuteReaderAsync(ct);
        // An empty result is treated as an unconfirmed scan and thrown, never returned as a
        // default link.
        if (!await reader.ReadAsync(ct))
            throw new InvalidOperationException("El escaneo no se pudo confirmar.");
        return new TouchBottleLink(reader.GetString(0), reader.GetBoolean(1));
    }

    /// <summary>
    /// A bad terminal id throws because it is a setup error. A malformed PIN returns null, just
    /// like a wrong one: "123" (too short) or "12a4" (non-digit) both give null without touching
    /// the database.
    /// </summary>
    public Task<TouchOperator?> LoginByPinAsync(
        string terminalId,
        string pin,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(terminalId) || terminalId.Length > 100)
            throw new ArgumentException("Terminal no configurada.");
        if (pin.Length is < 4 or > 12 || pin.Any(ch => ch is < '0' or > '9'))
            return Task.FromResult<TouchOperator?>(null);
        // The lookup is passed as a lambda, so PinAttemptPacer decides when it runs; the predicate
        // tells it that a non-null operator counts as a successful attempt.
        return PinAttemptPacer.VerifyAsync(
            terminalId,
            () => ReadPinSessionAsync(terminalId, pin, ct),
            op => op is not null,
            ct);
    }

    /// <summary>
    /// Returns null when the procedure yields no row; otherwise the first three columns build the
    /// operator, and a portrait is then fetched through ServiceStaffService.
    /// </summary>
    async Task<TouchOperator?> ReadPinSessionAsync(string terminalId, string pin, CancellationToken ct)
    {
        await using var c = new SqlConnection(connectionString);
        await c.OpenAsync(ct);
        await using var q = new SqlCommand("dbo.ServiceTouchStartSession", c)
        {
            CommandType = CommandType.StoredProcedure
        };
        q.Parameters.Add("@TerminalId", SqlDbType.NVarChar, 100).Value = terminalId;
        q.Parameters.Add("@Pin", SqlDbType.NVarChar, 20).Value = pin;
        await using var reader = await q.ExecuteReaderAsync(ct);
        if (!await reader.ReadAsync(ct)) return null;
        var op = new TouchOperator(
            reader.GetInt32(0),
            reader.GetString(1),
            reader.GetGuid(2));
        // The reader is closed first, so this connection holds no open result set while awaiting
        // the photo call.
        await reader.CloseAsync();
        // A missing portrait must never turn a valid PIN into a failed login.
        try
        {
            // Only SqlException falls back to the portrait-less operator; any other exception from
            // the photo lookup still fails the login.
            return op with
            {
                Portrait = await new ServiceStaffService(connectionString)
                    .GetPhotoAsync(op.Id, ct)
            };
        }
        catch (SqlException) { return op; }
    }

    /// <summary>
    /// Also used by TransferByReceiverPinAsync to end the receiver's temporary session.
    /// </summary>
    public Task LogoutAsync(Guid token, CancellationToken ct = default) =>
        new ServiceStaffService(connectionString).EndSessionAsync(token, ct);

    public async Task<IReadOnlyList<TouchTable>> AvailableAsync(
        TouchOperator op,
        CancellationToken ct = default)
    {
        var result = new List<TouchTable>();
        await using var c = new SqlConnection(connectionString);
        await c.OpenAsync(ct);
        await using var q = new SqlCommand("dbo.ServiceTouchAvailableTables", c)
        { CommandType = CommandType.StoredProcedure };
        Auth(q, op);
        await using var r = await q.ExecuteReaderAsync(ct);
        // Columns 2 and 5 may be NULL and map to null. PaymentRequested is read only when the
        // result has a seventh column, so a six-column result gives false.
        while (await r.ReadAsync(ct))
            result.Add(new TouchTable(
                r.GetString(0),
                r.GetString(1),
                r.IsDBNull(2)
                    ? null
                    : r.GetInt64(2),
                r.GetInt32(3),
                r.GetDecimal(4),
                r.IsDBNull(5) ? null : r.GetString(5))
            {
                PaymentRequested = r.FieldCount > 6 && r.GetBoolean(6)
            });
        return result;
    }

    public async Task<long> OpenTableAsync(
        TouchOperator op,
        string label,
        string? alias,
        CancellationToken ct = default)
    {
        // A null alias passes, because a lifted comparison with null is false. A blank label such
        // as "   " is rejected. Lengths are checked after trimming, matching the trimmed values
        // sent below.
        if (string.IsNullOrWhiteSpace(label) ||
            label.Trim().Length > 80 ||
            alias?.Trim().Length > 60)
            throw new ArgumentException("Número de mesa o identificador inválido.");
        await using var c = new SqlConnection(connectionString);
        await c.OpenAsync(ct);
        await using var q = new SqlCommand(
            "dbo.ServiceTouchOpenTable",
            c)
        { CommandType = CommandType.StoredProcedure };
        Auth(q, op);
        q.Parameters.Add("@TableLabel", SqlDbType.NVarChar, 80).Value = label.Trim();
        // A null or whitespace alias is sent as SQL NULL rather than an empty string.
        q.Parameters.Add("@CustomerAlias", SqlDbType.NVarChar, 60).Value =
            string.IsNullOrWhiteSpace(alias) ? DBNull.Value : alias.Trim();
        // The new tab id comes back only through this output parameter, read after execution.
        var id = q.Parameters.Add("@TabId", SqlDbType.BigInt);
        id.Direction = ParameterDirection.Output;
        await q.ExecuteNonQueryAsync(ct);
        return Convert.ToInt64(id.Value);
    }

    public async Task SetCustomerAliasAsync(
        TouchOperator op,
        long tabId,
        string? alias,
        CancellationToken ct = default)
    {
        // The same alias rule as OpenTableAsync applies; a blank alias is sent as SQL NULL.
        if (tabId <= 0 || alias?.Trim().Length > 60)
            throw new ArgumentException("Identificador inválido.");
        await using var c = new SqlConnection(connectionString);
        await c.OpenAsync(ct);
        await using var q = new SqlCommand("dbo.ServiceTouchSetAlias", c)
        { CommandType = CommandType.StoredProcedure };
        Auth(q, op);
        q.Parameters.Add("@TabId", SqlDbType.BigInt).Value = tabId;
        q.Parameters.Add("@CustomerAlias", SqlDbType.NVarChar, 60).Value =
            string.IsNullOrWhiteSpace(alias) ? DBNull.Value : alias.Trim();
        await q.ExecuteNonQueryAsync(ct);
    }

    public async Task<IReadOnlyList<TouchProduct>> MenuAsync(
        TouchOperator op,
        CancellationToken ct = default)
    {
        var result = new List<TouchProduct>();
        await using var c = new SqlConnection(connectionString);
        await c.OpenAsync(ct);
        await using var q = new SqlCommand(
            "dbo.ServiceTouchMenu",
            c)
        { CommandType = CommandType.StoredProcedure };
        Auth(q, op);
        await using var r = await q.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
            result.Add(new TouchProduct(
                r.GetInt32(0),
                r.GetString(1),
                r.GetString(2),
                r.GetDecimal(3),
                r.GetDecimal(4),
                r.IsDBNull(5) ? null : r.GetString(5),
                r.FieldCount > 6 ? r.GetString(6) : null));
        return result;
    }

    public async Task<IReadOnlyList<TableOrderLine>> DetailAsync(
        TouchOperator op,
        long tabId,
        CancellationToken ct = default)
    {
        // The lines come from TableOperationsService. A second query then fetches the ids of draft
        // lines, to mark which lines may be removed.
        var lines = await new TableOperationsService(connectionString).DetailAsync(
            op.Id,
            op.Token,
            tabId,
            ct);
        await using var c = new SqlConnection(connectionString);
        await c.OpenAsync(ct);
        await using var q = new SqlCommand(
            "dbo.QuarilioReadDraftLineIds",
            c) { CommandType = CommandType.StoredProcedure };
        // These parameters are added directly rather than through Auth, and the token goes under
        // the name @Token instead of @SessionToken.
        q.Parameters.Add("@TabId", SqlDbType.BigInt).Value = tabId;
        q.Parameters.Add("@StaffId", SqlDbType.Int).Value = op.Id;
        q.Parameters.Add("@Token", SqlDbType.UniqueIdentifier).Value = op.Token;
        var draft = new HashSet<long>();
        await using (var r = await q.ExecuteReaderAsync(ct))
            while (await r.ReadAsync(ct)) draft.Add(r.GetInt64(0));
        return lines.Select(l => l with { CanRemove = draft.Contains(l.Id) }).ToArray();
    }

    /// <summary>
    /// Only the session is sent, with no tab id, so the procedure picks which drafts to confirm
    /// from the staff id and token.
    /// </summary>
    public async Task ConfirmDraftsAsync(TouchOperator op, CancellationToken ct = default)
    {
        await using var c = new SqlConnection(connectionString);
        await c.OpenAsync(ct);
        await using var q = new SqlCommand("dbo.ServiceTouchConfirmDrafts", c)
        { CommandType = CommandType.StoredProcedure };
        Auth(q, op);
        await q.ExecuteNonQueryAsync(ct);
    }

    public async Task<int> RemoveDraftAsync(
        Guid key,
        TouchOperator op,
        long tabId,
        long lineId,
        int version,
        CancellationToken ct = default)
    {
        // The operation key must be non-empty, both ids positive and the version at least 1, or
        // nothing is sent.
        if (key == Guid.Empty || tabId <= 0 || lineId <= 0 || version < 1)
            throw new ArgumentException(
                "Selecciona un producto válido para quitar.");
        await using var c = new SqlConnection(connectionString);
        await c.OpenAsync(ct);
        await using var q = new SqlCommand(
            "dbo.ServiceTouchRemoveDraft",
            c) { CommandType = CommandType.StoredProcedure };
        Auth(q, op);
        // AddWithValue infers the SQL types from the CLR values: Guid, long and int here.
        q.Parameters.AddWithValue("@OperationKey", key);
        q.Parameters.AddWithValue("@TabId", tabId);
        q.Parameters.AddWithValue("@LineId", lineId);
        q.Parameters.AddWithValue("@ExpectedVersion", version);
        var output = q.Parameters.Add("@NewVersion", SqlDbType.Int);
        output.Direction = ParameterDirection.Output;
        await q.ExecuteNonQueryAsync(ct);
        // Returns the version written by the procedure to @NewVersion, for the caller's next
        // versioned call.
        return Convert.ToInt32(output.Value);
    }

    /// <summary>
    /// Hands off to MiniCloseAsync, where the cancellation token comes before the version argument.
    /// </summary>
    public Task<MiniCloseReceipt> RequestPaymentAsync(
        TouchOperator op,
        long tabId,
        int version,
        CancellationToken ct = default) =>
        new ServiceStaffService(connectionString).MiniCloseAsync(
            op.Id,
            op.Token,
            tabId,
            ct,
            version);

    /// <summary>
    /// Adds the line as a draft through ServiceStaffService and turns two specific SQL error
    /// numbers into domain exceptions; any other SqlException propagates.
    /// </summary>
    public async Task<int> AddTouchAsync(
        Guid key,
        TouchOperator op,
        long tabId,
        int version,
        int productId,
        int quantity,
        decimal serving,
        CancellationToken ct = default)
    {
        try
        {
            return await new ServiceStaffService(
                connectionString).AddLineAsync(
                    key,
                    op.Id,
                    op.Token,
                    tabId,
                    version,
                    productId,
                    quantity,
                    serving,
                    ct,
                    draft: true);
        }
        catch (SqlException ex)
            when (ex.Errors.Count > 0 &&
                  ex.Errors.Cast<SqlError>().All(e => e.Number == 54960))
        {
            throw new TouchProductUnavailableException();
        }
        catch (SqlException ex)
            when (ex.Errors.Cast<SqlError>().Any(e => e.Number == 54979))
        {
            throw new TouchPaymentPendingException();
        }
    }

    // Reads the authoritative commit result after a network failure or server
    // restart. Callers can reconcile a timeout without inventing product state.
    public async Task<TouchOrderOutcome?> OrderOutcomeAsync(
        TouchOperator op,
        Guid operationKey,
        CancellationToken ct = default)
    {
        // An empty key is rejected before querying. No row returns null; otherwise six positional
        // columns fill the outcome.
        if (operationKey == Guid.Empty)
            throw new ArgumentException("Operación inválida.");
        await using var c = new SqlConnection(connectionString);
        await c.OpenAsync(ct);
        await using var q = new SqlCommand(
            "dbo.ServiceTouchOrderResult",
            c) { CommandType = CommandType.StoredProcedure };
        Auth(q, op);
        q.Parameters.Add("@OperationKey", SqlDbType.UniqueIdentifier).Value = operationKey;
        await using var r = await q.ExecuteReaderAsync(ct);
        if (!await r.ReadAsync(ct)) return null;
        return new TouchOrderOutcome(
            r.GetInt64(0),
            r.GetInt32(1),
            r.GetInt32(2),
            r.GetInt32(3),
            r.GetDecimal(4),
            r.GetInt32(5));
    }

    public async Task<int> TransferByReceiverPinAsync(
        Guid operationKey,
        TouchOperator sender,
        long tabId,
        int expectedVersion,
        string receiverPin,
        string terminalId,
        CancellationToken ct = default)
    {
        // The PIN format is checked here as well, so a malformed receiver PIN throws instead of
        // yielding the null that LoginByPinAsync would return.
        if (operationKey == Guid.Empty ||
            sender.Id <= 0 ||
            sender.Token == Guid.Empty ||
            tabId <= 0 ||
            expectedVersion < 1 ||
            string.IsNullOrEmpty(receiverPin) ||
            receiverPin.Length is < 4 or > 12 ||
            receiverPin.Any(ch => ch is < '0' or > '9'))
            throw new ArgumentException("Transferencia o PIN del receptor invalidos.");

        // Logging in opens a real session for the receiver through the same paced PIN path; that
        // session is ended in the finally block below.
        var receiver = await LoginByPinAsync(terminalId, receiverPin, ct);
        if (receiver is null)
            throw new UnauthorizedAccessException(
                "La transferencia necesita el PIN de otro empleado activo.");
        try
        {
            // This check sits inside the try, so a transfer to oneself still ends the session that
            // was just opened.
            if (receiver.Id == sender.Id)
                throw new UnauthorizedAccessException(
                    "La mesa debe transferirse a otro empleado.");
            return await new ServiceStaffService(connectionString).TransferTableAsync(
                operationKey,
                tabId,
                expectedVersion,
                sender.Id,
                sender.Token,
                receiver.Id,
                receiver.Token,
                ct);
        }
        finally
        {
            // A separate 10-second token is used instead of ct, so logout is still attempted after
            // the caller cancels, but cannot hang indefinitely.
            using var revokeTimeout = new CancellationTokenSource(
                TimeSpan.FromSeconds(10));
            await LogoutAsync(receiver.Token, revokeTimeout.Token);
        }
    }

    static void Auth(SqlCommand cmd, TouchOperator op)
    {
        if (op.Id <= 0 || op.Token == Guid.Empty)
            throw new UnauthorizedAccessException("Sesión inválida.");
        cmd.Parameters.Add("@StaffId", SqlDbType.Int).Value = op.Id;
        cmd.Parameters.Add("@SessionToken", SqlDbType.UniqueIdentifier)
            .Value = op.Token;
    }
}
