/*
 * Wraps SQL Server stored procedures for service staff: PIN work sessions, table tabs and order
 * lines, personal earnings and settlement reports, photos, and administrator-authorized
 * registration and compensation policy changes. Staff calls open a fresh connection each time and
 * pass the staff id plus the token from StartSessionAsync to every procedure. Administrator calls
 * first log in through InventoryAccess, then use OpenReportConnectionAsync, which runs an
 * authorization procedure and sets a read-only session context value before the real procedure
 * runs. Table changes carry an operation key and an expected version, and return a new version for
 * the next call. The only instance state is the connection string and the optional session token.
 */
using System.Data;
using Microsoft.Data.SqlClient;

namespace GalraVia.Inventario.Services;

/// <summary>
/// Servicios operativos protegidos por sesión de aplicación/usuario SQL.
/// El PIN de barra produce un token temporal; la administración se autoriza
/// con la sesión de aplicación del administrador.
/// </summary>
public sealed class ServiceStaffService
{
    /// <summary>
    /// Every method builds its own SqlConnection from this string and disposes it before returning,
    /// so no connection is shared between calls.
    /// </summary>
    private readonly string _connectionString;
    /// <summary>
    /// Used for administrator authorization and photo writes; when null, ApplicationSession.Token
    /// is read at each call instead.
    /// </summary>
    private readonly Guid? _sessionToken;

    public ServiceStaffService(string connectionString, Guid? sessionToken = null)
    {
        _connectionString = connectionString;
        _sessionToken = sessionToken;
    }

    /// <summary>Abre y autoriza conexiones de reporte. Para administradores usa pooling desactivado para ejecutar el contexto de sesión de aplicación.</summary>
    internal async Task<SqlConnection> OpenReportConnectionAsync(int? adminUserId, CancellationToken ct, string modulePermission = "module.personal")
    {
        // Pooling is switched off only for administrator connections, so disposing one closes its
        // physical session, and the read-only token set below ends with that session.
        var settings = new SqlConnectionStringBuilder(_connectionString);
        if (adminUserId.HasValue) settings.Pooling = false;
        var c = new SqlConnection(settings.ConnectionString);
        try
        {
            await c.OpenAsync(ct);
            // Non-administrator callers get a plain open connection with no authorization step;
            // staff procedures receive their token as a parameter instead.
            if (!adminUserId.HasValue) return c;
            var token = _sessionToken ?? ApplicationSession.Token;
            // Authorization runs first on the same connection. If the procedure raises an error,
            // ExecuteNonQueryAsync throws, the catch disposes the connection, and the session
            // context is never set.
            await using (var authorize = new SqlCommand("dbo.QuarilioRequireApplicationSession", c) { CommandType = CommandType.StoredProcedure })
            {
                authorize.Parameters.Add("@Token", SqlDbType.UniqueIdentifier).Value = token;
                authorize.Parameters.Add("@UserId", SqlDbType.Int).Value = adminUserId.Value;
                // Every caller in this class relies on the default "module.personal", and the
                // administrator flag is always true here.
                authorize.Parameters.Add("@Permission", SqlDbType.NVarChar, 60).Value = modulePermission;
                authorize.Parameters.Add("@Administrator", SqlDbType.Bit).Value = true;
                await authorize.ExecuteNonQueryAsync(ct);
            }
            // With @read_only=1 the key cannot be changed again for the rest of this session. The
            // token goes in as a typed parameter, not as text inside the statement.
            await using var context = new SqlCommand("EXEC sys.sp_set_session_context @key=N'Quarilio.ApplicationToken',@value=@token,@read_only=1", c);
            context.Parameters.Add("@token", SqlDbType.UniqueIdentifier).Value = token;
            await context.ExecuteNonQueryAsync(ct);
            return c;
        }
        catch { await c.DisposeAsync(); throw; }
    }

    /// <summary>Empleados visibles y financieramente configurables por administrador.</summary>
    public async Task<IReadOnlyList<ServiceStaffMember>> CompensationAdminEmployeesAsync(int adminUserId, CancellationToken ct = default)
    {
        var list = new List<ServiceStaffMember>();
        // The same administrator id both authorizes the connection and is sent to the procedure.
        await using var c = await OpenReportConnectionAsync(adminUserId, ct);
        await using var q = new SqlCommand("dbo.ServiceCompensationAdminEmployees", c) { CommandType = CommandType.StoredProcedure };
        q.Parameters.Add("@AdminUserId", SqlDbType.Int).Value = adminUserId;
        await using var r = await q.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct)) list.Add(new ServiceStaffMember(r.GetInt32(0), r.GetString(1), r.IsDBNull(2) ? null : r.GetString(2), r.IsDBNull(3) ? null : r.GetString(3), r.GetString(4), r.GetDecimal(5), r.GetBoolean(6), r.GetBoolean(7)));
        // Columns 2 and 3 are the only nullable ones. Ordinals follow the ServiceStaffMember
        // constructor order, as in ListAsync and CompensationReportAsync.
        return list;
    }

    /// <summary>
    /// Serves either the employee, through a PIN session token, or an administrator, by user id.
    /// The method picks the connection type from which identity was given.
    /// </summary>
    public async Task<ServiceStaffCompensationReport> CompensationReportAsync(int staffId, Guid? pinToken, int? adminUserId, DateTime fromUtc, DateTime toUtc, CancellationToken ct = default)
    {
        // The final clause demands exactly one identity. With a non-empty PIN token and admin id
        // 5, true == true and it throws; with neither, false == false and it throws. The period
        // must be non-empty and at most 366 days: exactly 366 days passes, 366 days and one second
        // fails.
        if (staffId <= 0 || fromUtc >= toUtc || (toUtc - fromUtc).TotalDays > 366 || (pinToken.HasValue && pinToken.Value != Guid.Empty) == (adminUserId.HasValue && adminUserId.Value > 0)) throw new ArgumentException("Identidad, sesión o período no válidos.");
        // With a PIN token, adminUserId is null, so a plain connection is opened; with an
        // administrator id, the connection is authorized first.
        await using var c = await OpenReportConnectionAsync(adminUserId, ct);
        await using var q = new SqlCommand("dbo.ServiceStaffCompensationReport", c) { CommandType = CommandType.StoredProcedure };
        q.Parameters.Add("@StaffId", SqlDbType.Int).Value = staffId;
        // Casting to object? turns a null into DBNull, so an administrator call sends a null
        // session token and a PIN call sends a null admin id.
        q.Parameters.Add("@SessionToken", SqlDbType.UniqueIdentifier).Value = (object?)pinToken ?? DBNull.Value;
        q.Parameters.Add("@AdminUserId", SqlDbType.Int).Value = (object?)adminUserId ?? DBNull.Value;
        q.Parameters.Add("@FromUtc", SqlDbType.DateTime2).Value = fromUtc; q.Parameters.Add("@ToUtc", SqlDbType.DateTime2).Value = toUtc;
        await using var r = await q.ExecuteReaderAsync(ct);
        // Seven result sets are read in a fixed order: employee, sales, shared commissions, period
        // tips, historical tips, audit history and the unverified count. Each missing set stops
        // the read with its own message.
        if (!await r.ReadAsync(ct)) throw new InvalidOperationException("La política del empleado no está disponible.");
        var employee = new ServiceStaffMember(r.GetInt32(0), r.GetString(1), r.IsDBNull(2) ? null : r.GetString(2), r.IsDBNull(3) ? null : r.GetString(3), r.GetString(4), r.GetDecimal(5), r.GetBoolean(6), r.GetBoolean(7));
        var sales = new List<ServiceStaffCommission>();
        // NextResultAsync returns false when no further result set exists, so a shortened response
        // fails here and never yields a partial report.
        if (!await r.NextResultAsync(ct)) throw new InvalidOperationException("Falta el detalle de ventas.");
        while (await r.ReadAsync(ct)) sales.Add(new ServiceStaffCommission(r.GetInt64(0), r.GetDateTime(1), r.GetDecimal(2), r.GetDecimal(3), r.GetDecimal(4), r.GetDecimal(5)));
        var shares = new List<ServiceCommissionShare>();
        if (!await r.NextResultAsync(ct)) throw new InvalidOperationException("Falta el reparto compartido.");
        while (await r.ReadAsync(ct)) shares.Add(new ServiceCommissionShare(r.GetInt64(0), r.GetDecimal(1), r.GetDecimal(2), r.GetDecimal(3), r.GetDecimal(4)));
        // The tip summaries must have a row in their set; only the first row is read.
        if (!await r.NextResultAsync(ct) || !await r.ReadAsync(ct)) throw new InvalidOperationException("Falta el resumen de propinas del período.");
        var periodTips = new ServiceTipSummary(r.GetDecimal(0), r.GetInt32(1));
        if (!await r.NextResultAsync(ct) || !await r.ReadAsync(ct)) throw new InvalidOperationException("Falta el resumen de propinas histórico.");
        var historicalTips = new ServiceTipSummary(r.GetDecimal(0), r.GetInt32(1));
        var history = new List<CompensationAuditRow>();
        if (!await r.NextResultAsync(ct)) throw new InvalidOperationException("Falta el estado de auditoría.");
        while (await r.ReadAsync(ct)) history.Add(new CompensationAuditRow(r.GetDateTime(0), r.GetString(1), r.GetString(2), r.GetDecimal(3), r.GetDecimal(4), r.IsDBNull(5) ? null : r.GetBoolean(5), r.IsDBNull(6) ? null : r.GetBoolean(6), r.GetString(7), r.GetInt32(8), r.IsDBNull(9) ? null : r.GetString(9), r.IsDBNull(10) ? null : r.GetGuid(10)));
        if (!await r.NextResultAsync(ct) || !await r.ReadAsync(ct)) throw new InvalidOperationException("Falta el control de atribuciones históricas.");
        // Read as Int64, so the column must be a bigint count.
        var unverifiedAttributions = r.GetInt64(0);
        return new ServiceStaffCompensationReport(employee, sales, shares, periodTips, historicalTips, history, unverifiedAttributions);
    }

    /// <summary>
    /// Needs no session, token or authorization: it opens a plain connection and calls the
    /// procedure with no parameters.
    /// </summary>
    public async Task<IReadOnlyList<ServiceStaffMember>> ListAsync(CancellationToken ct = default)
    {
        var result = new List<ServiceStaffMember>();
        await using var c = new SqlConnection(_connectionString); await c.OpenAsync(ct);
        await using var q = new SqlCommand("dbo.ServiceStaffOperationalList", c) { CommandType = CommandType.StoredProcedure };
        await using var r = await q.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct)) result.Add(new ServiceStaffMember(r.GetInt32(0), r.GetString(1), r.IsDBNull(2) ? null : r.GetString(2), r.IsDBNull(3) ? null : r.GetString(3), r.GetString(4), r.GetDecimal(5), r.GetBoolean(6), r.GetBoolean(7)));
        return result;
    }

    /// <summary>PIN sujeto a cubeta global y por terminal con límite de reintentos. Devuelve sesión de trabajo temporal.</summary>
    public Task<Guid?> StartSessionAsync(int id, string pin, CancellationToken ct = default, string? terminalScope = null)
    {
        // Only 4 to 12 ASCII digits are accepted; "0000" passes, "12a4" and "123" do not. Rejected
        // input returns null before PinAttemptPacer is called, so it never reaches the database.
        if (id <= 0 || pin.Length is < 4 or > 12 || pin.Any(ch => ch is < '0' or > '9'))
            return Task.FromResult<Guid?>(null);

        // The database read is passed as a delegate rather than awaited here, and the predicate
        // classifies a result by whether a token came back. The scope falls back to the machine
        // name when the caller gives none.
        return PinAttemptPacer.VerifyAsync(
            terminalScope ?? Environment.MachineName,
            () => ReadStaffSessionAsync(id, pin, ct),
            token => token.HasValue,
            ct);
    }

    /// <summary>
    /// Called only through the pacer in StartSessionAsync. Sends the PIN as an nvarchar(20)
    /// parameter and reads the token from an output parameter.
    /// </summary>
    private async Task<Guid?> ReadStaffSessionAsync(int id, string pin, CancellationToken ct)
    {
        await using var c = new SqlConnection(_connectionString);
        await c.OpenAsync(ct);
        await using var q = new SqlCommand("dbo.ServiceStaffStartSession", c)
        {
            CommandType = CommandType.StoredProcedure
        };
        q.Parameters.Add("@StaffId", SqlDbType.Int).Value = id;
        q.Parameters.Add("@Pin", SqlDbType.NVarChar, 20).Value = pin;
        var t = q.Parameters.Add("@Token", SqlDbType.UniqueIdentifier);
        t.Direction = ParameterDirection.Output;

        await q.ExecuteNonQueryAsync(ct);
        // An output the procedure leaves unset comes back as DBNull, which fails the Guid pattern.
        // That case and Guid.Empty both map to null, meaning no session was started.
        return t.Value is Guid g && g != Guid.Empty ? g : null;
    }

    /// <summary>
    /// Has no client-side checks; even Guid.Empty goes to the procedure as is.
    /// </summary>
    public async Task EndSessionAsync(Guid token, CancellationToken ct = default)
    {
        await using var c = new SqlConnection(_connectionString);
        await c.OpenAsync(ct);
        await using var q = new SqlCommand("dbo.ServiceStaffEndSession", c)
        {
            CommandType = CommandType.StoredProcedure
        };
        q.Parameters.Add("@Token", SqlDbType.UniqueIdentifier).Value = token;
        await q.ExecuteNonQueryAsync(ct);
    }


    /// <summary>
    /// Returns an already-faulted task instead of throwing, so the UnauthorizedAccessException
    /// surfaces when the caller awaits the result.
    /// </summary>
    [Obsolete("Para privacidad, usar CompensationReportAsync con PIN o identidad SQL supervisora.")]
    public Task<IReadOnlyList<ServiceStaffCommission>> CommissionsAsync(int staffId, CancellationToken ct = default) => Task.FromException<IReadOnlyList<ServiceStaffCommission>>(new UnauthorizedAccessException("Consulta antigua deshabilitada. Utiliza el reporte autenticado."));

    /// <summary>
    /// Fails the same way as CommissionsAsync, with a faulted task.
    /// </summary>
    [Obsolete("Para privacidad, usar CompensationReportAsync con PIN o identidad SQL supervisora.")]
    public Task<IReadOnlyList<ServiceCommissionShare>> CommissionSharesAsync(int staffId, CancellationToken ct = default) => Task.FromException<IReadOnlyList<ServiceCommissionShare>>(new UnauthorizedAccessException("Consulta antigua deshabilitada. Utiliza el reporte autenticado."));

    /// <summary>Comisiones+propinas por entrega y propinas agregadas en un período (estado de cuenta personal vía SP protegido por sesión).</summary>
    public async Task<StaffEarningsStatement> EarningsStatementAsync(int staffId, Guid token, DateTime fromUtc, DateTime toUtc, CancellationToken ct = default)
    {
        // Same period rule as CompensationReportAsync, but the caller must hold a non-empty staff
        // session token, and no administrator path exists.
        if (staffId <= 0 || token == Guid.Empty || fromUtc >= toUtc || (toUtc - fromUtc).TotalDays > 366) throw new ArgumentException("Período o sesión inválidos.");
        var sales = new List<StaffEarningsRow>(); var tips = new List<StaffTipRow>();
        await using var c = new SqlConnection(_connectionString); await c.OpenAsync(ct);
        await using var q = new SqlCommand("dbo.ServiceStaffEarningsStatement", c) { CommandType = CommandType.StoredProcedure };
        q.Parameters.Add("@StaffId", SqlDbType.Int).Value = staffId; q.Parameters.Add("@SessionToken", SqlDbType.UniqueIdentifier).Value = token;
        q.Parameters.Add("@FromUtc", SqlDbType.DateTime2).Value = fromUtc; q.Parameters.Add("@ToUtc", SqlDbType.DateTime2).Value = toUtc;
        await using var r = await q.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct)) sales.Add(new StaffEarningsRow(r.GetInt64(0), r.GetDateTime(1), r.GetDecimal(2), r.GetDecimal(3), r.GetDecimal(4), r.GetDecimal(5)));
        // The tips set is optional here. If the procedure returns only the sales set, tips stays
        // empty instead of raising an error, unlike CompensationReportAsync.
        if (await r.NextResultAsync(ct)) while (await r.ReadAsync(ct)) tips.Add(new StaffTipRow(r.GetInt64(0), r.GetString(1), r.GetString(2), r.GetDateTime(3), r.GetDecimal(4), r.GetDecimal(5)));
        return new StaffEarningsStatement(sales, tips);
    }

    /// <summary>Resumen consolidado de liquidación (ventas, propinas, faltantes, pagos) para el comprobante del empleado.</summary>
    public async Task<PersonalSettlement> SettlementAsync(int staffId, Guid token, DateTime fromUtc, DateTime toUtc, CancellationToken ct = default)
    {
        // Same validation as EarningsStatementAsync.
        if (staffId <= 0 || token == Guid.Empty || fromUtc >= toUtc || (toUtc - fromUtc).TotalDays > 366) throw new ArgumentException("Período o sesión inválidos.");
        await using var c = new SqlConnection(_connectionString); await c.OpenAsync(ct);
        await using var q = new SqlCommand("dbo.ServicePersonalSettlementPreview", c) { CommandType = CommandType.StoredProcedure };
        q.Parameters.Add("@StaffId", SqlDbType.Int).Value = staffId; q.Parameters.Add("@SessionToken", SqlDbType.UniqueIdentifier).Value = token;
        q.Parameters.Add("@FromUtc", SqlDbType.DateTime2).Value = fromUtc; q.Parameters.Add("@ToUtc", SqlDbType.DateTime2).Value = toUtc;
        await using var r = await q.ExecuteReaderAsync(ct);
        if (!await r.ReadAsync(ct)) throw new InvalidOperationException("No hay resumen.");
        // Only the first row is read, and only ordinals 3 to 6 are used; ordinals 0 to 2 of that
        // row are ignored.
        return new PersonalSettlement(r.GetDecimal(3), r.GetDecimal(4), r.GetDecimal(5), r.GetDecimal(6));
    }

    [Obsolete("Para privacidad, usar CompensationReportAsync con PIN o identidad SQL supervisora.")]
    public Task<ServiceTipSummary> TipsAsync(int staffId, CancellationToken ct = default) => Task.FromException<ServiceTipSummary>(new UnauthorizedAccessException("Consulta antigua deshabilitada. Utiliza el reporte autenticado."));

    public async Task SetPhotoAsync(int staffId, byte[] bytes, string mime, CancellationToken ct = default)
    {
        // Accepts 12 bytes up to 1048576 bytes (1024 × 1024, 1 MB). A 1048577-byte image is
        // rejected.
        if (bytes.Length < 12 || bytes.Length > 1048576) throw new ArgumentException("Fotografía fuera de límite (1 MB).");
        // The comparison is exact and case-sensitive, so "image/JPEG" is rejected. The bytes are
        // not checked against the declared type here.
        if (mime != "image/png" && mime != "image/jpeg") throw new ArgumentException("Formato no permitido.");
        await using var c = new SqlConnection(_connectionString); await c.OpenAsync(ct);
        await using var q = new SqlCommand("dbo.ServiceStaffSetPhoto", c) { CommandType = CommandType.StoredProcedure };
        // Unlike the staff methods, the token comes from the instance or the application session,
        // not from an argument.
        q.Parameters.Add("@SessionToken", SqlDbType.UniqueIdentifier).Value = _sessionToken ?? ApplicationSession.Token;
        q.Parameters.Add("@StaffId", SqlDbType.Int).Value = staffId;
        // Size -1 declares varbinary(max), so the whole array is sent in one parameter.
        q.Parameters.Add("@Photo", SqlDbType.VarBinary, -1).Value = bytes;
        q.Parameters.Add("@Mime", SqlDbType.NVarChar, 20).Value = mime;
        await q.ExecuteNonQueryAsync(ct);
    }

    public async Task<byte[]?> GetPhotoAsync(int staffId, CancellationToken ct = default)
    {
        await using var c = new SqlConnection(_connectionString); await c.OpenAsync(ct);
        await using var q = new SqlCommand("dbo.ServiceStaffGetPhoto", c) { CommandType = CommandType.StoredProcedure };
        q.Parameters.Add("@StaffId", SqlDbType.Int).Value = staffId;
        // ExecuteScalarAsync gives null when there is no row and DBNull for a NULL column; the as
        // cast turns both into null.
        return await q.ExecuteScalarAsync(ct) as byte[];
    }

    /// <summary>
    /// Fails through a faulted task; RegisterAuthorizedAsync replaces it.
    /// </summary>
    [Obsolete("Usar RegisterAuthorizedAsync con identidad SQL supervisora.")]
    public Task<int> RegisterAsync(string name, string pin, string? photo, string? phone, string mode, decimal percent, CancellationToken ct = default) => Task.FromException<int>(new UnauthorizedAccessException("Alta protegida: se requiere autorización del administrador."));

    /// <summary>
    /// The administrator's credentials are checked on every call, and the new staff id comes back
    /// through an output parameter.
    /// </summary>
    public async Task<int> RegisterAuthorizedAsync(Guid operationKey, string name, string pin, string? phone, string adminUser, string adminPassword, CancellationToken ct = default)
    {
        // The name must be non-blank and at most 100 characters after trimming. The PIN follows
        // the same rule as StartSessionAsync. The phone is optional, at most 40 trimmed
        // characters, and "   " counts as absent.
        if (operationKey == Guid.Empty || string.IsNullOrWhiteSpace(name) || name.Trim().Length > 100 || string.IsNullOrWhiteSpace(pin) || pin.Length is < 4 or > 12 || pin.Any(x => x is < '0' or > '9') || (!string.IsNullOrWhiteSpace(phone) && phone.Trim().Length > 40)) throw new ArgumentException("Nombre, PIN o contacto inválido.");
        // Missing credentials raise UnauthorizedAccessException instead of ArgumentException, so
        // callers can tell an input error from an authorization error.
        if (string.IsNullOrWhiteSpace(adminUser) || string.IsNullOrWhiteSpace(adminPassword)) throw new UnauthorizedAccessException("Introduce las credenciales administrativas para dar de alta al personal.");
        var identity = await new InventoryAccess(_connectionString).LoginAsync(adminUser, adminPassword, ct);
        // A failed login and a login without CanManageProducts give the same error.
        if (identity is null || !identity.CanManageProducts) throw new UnauthorizedAccessException("El alta requiere un administrador válido.");
        // The connection is authorized with the id of the administrator who just logged in, not
        // with any id supplied by the caller.
        await using var c = await OpenReportConnectionAsync(identity.UserId, ct);
        await using var q = new SqlCommand("dbo.ServiceStaffRegister", c) { CommandType = CommandType.StoredProcedure };
        q.Parameters.Add("@OperationKey", SqlDbType.UniqueIdentifier).Value = operationKey;
        q.Parameters.Add("@DisplayName", SqlDbType.NVarChar, 100).Value = name.Trim();
        q.Parameters.Add("@Pin", SqlDbType.NVarChar, 20).Value = pin;
        q.Parameters.Add("@Phone", SqlDbType.NVarChar, 40).Value = string.IsNullOrWhiteSpace(phone) ? DBNull.Value : phone.Trim();
        // New staff always start with no photo path, NORMAL mode and a 0 percent commission;
        // UpdateCompensationPolicyAsync is the route for changing them.
        q.Parameters.Add("@PhotoPath", SqlDbType.NVarChar, 300).Value = DBNull.Value;
        q.Parameters.Add("@CompensationMode", SqlDbType.NVarChar, 12).Value = "NORMAL";
        // decimal(5,2) holds values up to 999.99 with two decimals.
        var percent = q.Parameters.Add("@CommissionPercent", SqlDbType.Decimal); percent.Precision = 5; percent.Scale = 2; percent.Value = decimal.Zero;
        q.Parameters.Add("@AdminId", SqlDbType.Int).Value = identity.UserId;
        q.Parameters.Add("@AdminUserName", SqlDbType.NVarChar, 100).Value = identity.UserName;
        var output = q.Parameters.Add("@StaffId", SqlDbType.Int); output.Direction = ParameterDirection.Output;
        await q.ExecuteNonQueryAsync(ct);
        // If the procedure leaves the output unset, Convert.ToInt32 on DBNull throws
        // InvalidCastException instead of returning an id.
        return Convert.ToInt32(output.Value);
    }

    [Obsolete("Para privacidad, usar CompensationReportAsync con PIN o identidad SQL supervisora.")]
    public Task<IReadOnlyList<CompensationAuditRow>> CompensationHistoryAsync(int staffId, CancellationToken ct = default) => Task.FromException<IReadOnlyList<CompensationAuditRow>>(new UnauthorizedAccessException("Consulta antigua deshabilitada. Utiliza el reporte autenticado."));

    [Obsolete("Para privacidad, usar CompensationReportAsync con PIN o identidad SQL supervisora.")]
    public Task<ServiceTipSummary> PeriodTipsAsync(int staffId, DateTime fromUtc, DateTime toUtc, CancellationToken ct = default) => Task.FromException<ServiceTipSummary>(new UnauthorizedAccessException("Consulta antigua deshabilitada. Utiliza el reporte autenticado."));

    public async Task UpdateCompensationPolicyAsync(Guid operationKey, int staffId, string expectedMode, decimal expectedPercent, bool expectedTips, string mode, decimal percent, bool tipsEnabled, string adminUser, string adminPassword, string reason, CancellationToken ct = default)
    {
        // The new mode may only be NORMAL or COMISION, while the expected mode may also be
        // PROPINA. Percentages must be 0–100 with at most two decimals: 12.5 passes, while 12.345
        // rounds to 12.34 and fails. NORMAL requires 0 percent.
        if (operationKey == Guid.Empty || staffId <= 0 || mode is not ("NORMAL" or "COMISION") || expectedMode is not ("NORMAL" or "COMISION" or "PROPINA") || percent < 0 || percent > 100 || decimal.Round(percent, 2) != percent || expectedPercent < 0 || expectedPercent > 100 || decimal.Round(expectedPercent, 2) != expectedPercent || (mode == "NORMAL" && percent != 0)) throw new ArgumentException("Política de remuneración inválida.");
        // The trimmed reason needs at least 10 characters, while the 400-character limit applies
        // to the untrimmed text; the stored value is trimmed.
        if (string.IsNullOrWhiteSpace(reason) || reason.Trim().Length < 10 || reason.Length > 400) throw new ArgumentException("Indica un motivo de 10 a 400 caracteres.");
        if (string.IsNullOrWhiteSpace(adminUser) || string.IsNullOrWhiteSpace(adminPassword)) throw new UnauthorizedAccessException("Introduce usuario y contraseña administrativa.");
        var identity = await new InventoryAccess(_connectionString).LoginAsync(adminUser, adminPassword, ct);
        if (identity is null || !identity.CanManageProducts) throw new UnauthorizedAccessException("Se requiere administrador autorizado.");
        // Authorization and the policy change run on the same non-pooled connection, so the
        // session context set during authorization is present when the procedure runs.
        await using var c = await OpenReportConnectionAsync(identity.UserId, ct);
        await using var q = new SqlCommand("dbo.ServiceStaffUpdateCompensationPolicy", c) { CommandType = CommandType.StoredProcedure };
        q.Parameters.Add("@OperationKey", SqlDbType.UniqueIdentifier).Value = operationKey;
        q.Parameters.Add("@StaffId", SqlDbType.Int).Value = staffId;
        q.Parameters.Add("@Mode", SqlDbType.NVarChar, 12).Value = mode;
        var percentParameter = q.Parameters.Add("@Percent", SqlDbType.Decimal); percentParameter.Precision = 5; percentParameter.Scale = 2; percentParameter.Value = percent;
        q.Parameters.Add("@TipsEnabled", SqlDbType.Bit).Value = tipsEnabled;
        // The expected mode, percent and tips flag describe the policy the caller last saw, and
        // they are sent together with the new values.
        q.Parameters.Add("@ExpectedMode", SqlDbType.NVarChar, 12).Value = expectedMode;
        var expectedPercentParameter = q.Parameters.Add("@ExpectedPercent", SqlDbType.Decimal); expectedPercentParameter.Precision = 5; expectedPercentParameter.Scale = 2; expectedPercentParameter.Value = expectedPercent;
        q.Parameters.Add("@ExpectedTipsEnabled", SqlDbType.Bit).Value = expectedTips;
        q.Parameters.Add("@AdminId", SqlDbType.Int).Value = identity.UserId;
        q.Parameters.Add("@AdminUserName", SqlDbType.NVarChar, 100).Value = identity.UserName;
        q.Parameters.Add("@Reason", SqlDbType.NVarChar, 400).Value = reason.Trim();
        await q.ExecuteNonQueryAsync(ct);
    }

    public async Task<int> TransferTableAsync(Guid operationKey, long tabId, int expectedVersion, int fromStaffId, Guid fromToken, int toStaffId, Guid toToken, CancellationToken ct = default)
    {
        // A transfer needs two different staff members, each with their own non-empty session
        // token, and a version of at least 1.
        if (operationKey == Guid.Empty || tabId <= 0 || expectedVersion < 1 || fromStaffId == toStaffId || fromToken == Guid.Empty || toToken == Guid.Empty || fromToken == toToken) throw new ArgumentException("Transferencia o sesiones inválidas.");
        await using var c = new SqlConnection(_connectionString); await c.OpenAsync(ct);
        await using var q = new SqlCommand("dbo.ServiceStaffTransferTable", c) { CommandType = CommandType.StoredProcedure };
        q.Parameters.Add("@OperationKey", SqlDbType.UniqueIdentifier).Value = operationKey;
        q.Parameters.Add("@TabId", SqlDbType.BigInt).Value = tabId; q.Parameters.Add("@ExpectedVersion", SqlDbType.Int).Value = expectedVersion;
        q.Parameters.Add("@FromStaffId", SqlDbType.Int).Value = fromStaffId; q.Parameters.Add("@FromToken", SqlDbType.UniqueIdentifier).Value = fromToken;
        q.Parameters.Add("@ToStaffId", SqlDbType.Int).Value = toStaffId; q.Parameters.Add("@ToToken", SqlDbType.UniqueIdentifier).Value = toToken;
        var output = q.Parameters.Add("@NewVersion", SqlDbType.Int); output.Direction = ParameterDirection.Output;
        await q.ExecuteNonQueryAsync(ct);
        // Returns the tab's new version for the next change to this tab.
        return Convert.ToInt32(output.Value);
    }

    /// <summary>
    /// Has no client-side checks; the staff id and token go straight to the procedure.
    /// </summary>
    public async Task<IReadOnlyList<ServiceStaffTable>> TablesAsync(int staffId, Guid token, CancellationToken ct = default)
    {
        var result = new List<ServiceStaffTable>();
        await using var c = new SqlConnection(_connectionString); await c.OpenAsync(ct);
        await using var q = new SqlCommand("dbo.ServiceStaffGetTables", c) { CommandType = CommandType.StoredProcedure };
        q.Parameters.Add("@StaffId", SqlDbType.Int).Value = staffId; q.Parameters.Add("@SessionToken", SqlDbType.UniqueIdentifier).Value = token;
        await using var r = await q.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct)) result.Add(new ServiceStaffTable(r.GetInt64(0), r.GetString(1), r.GetInt32(2), r.GetDecimal(3)));
        return result;
    }

    public async Task<MiniCloseReceipt> MiniCloseAsync(int staffId, Guid token, long tabId, CancellationToken ct = default, int? expectedVersion = null)
    {
        await using var c = new SqlConnection(_connectionString); await c.OpenAsync(ct);
        // With an expected version, the payment-request procedure runs; without one, the read-only
        // mini-close procedure runs. Both are read with the same result-set layout below.
        await using var q = new SqlCommand(expectedVersion.HasValue ? "dbo.ServiceTouchRequestPayment" : "dbo.ServiceStaffGetMiniClose", c) { CommandType = CommandType.StoredProcedure };
        q.Parameters.Add("@StaffId", SqlDbType.Int).Value = staffId; q.Parameters.Add("@SessionToken", SqlDbType.UniqueIdentifier).Value = token;
        q.Parameters.Add("@TabId", SqlDbType.BigInt).Value = tabId;
        if (expectedVersion.HasValue) q.Parameters.Add("@ExpectedVersion", SqlDbType.Int).Value = expectedVersion.Value;
        await using var r = await q.ExecuteReaderAsync(ct);
        if (!await r.ReadAsync(ct)) throw new InvalidOperationException("Mesa no disponible.");
        // Ordinals from 3 on are read only when present, so a header with just three columns still
        // works and gives a null alias and null dates.
        var table = r.GetString(0); var staff = r.GetString(1); var version = r.GetInt32(2); var alias = r.FieldCount > 3 && !r.IsDBNull(3) ? r.GetString(3) : null;
        // ReadUtc, defined at the end of the method, marks the stored value as UTC without
        // converting it.
        DateTime? opened = ReadUtc(4), requested = ReadUtc(5);
        var lines = new List<MiniCloseLine>();
        if (!await r.NextResultAsync(ct)) throw new InvalidOperationException("No se recibió detalle de mesa.");
        // Product id and serving size are read only when the detail set has seven or more columns;
        // otherwise they default to 0.
        var hasProductDetails = r.FieldCount >= 7;
        while (await r.ReadAsync(ct)) lines.Add(new MiniCloseLine(r.GetInt64(0), r.GetString(1), r.GetInt32(2), r.GetDecimal(3), r.GetDecimal(4))
        { ProductId = hasProductDetails ? r.GetInt32(5) : 0, ServingMl = hasProductDetails ? r.GetDecimal(6) : 0 });
        var receipt = new MiniCloseReceipt(table, staff, version, lines) { CustomerAlias = alias, OpenedUtc = opened, PaymentRequestedUtc = requested };
        // Without MultipleActiveResultSets, a SqlConnection allows one open reader, so this reader
        // is closed before the branding query reuses the connection.
        await r.CloseAsync();
        // Both tables are read at Id 1. The CROSS JOIN returns no row if either is missing, and
        // then the receipt goes back without branding.
        await using var brand = new SqlCommand("SELECT b.BusinessName,l.ImageData FROM dbo.QuarilioBusinessSettings b CROSS JOIN dbo.BusinessLogo l WHERE b.Id=1 AND l.Id=1", c);
        await using var branding = await brand.ExecuteReaderAsync(ct);
        if (!await branding.ReadAsync(ct)) return receipt;
        // The with expression copies the record and adds the business name, and a NULL logo
        // becomes null.
        return receipt with { Business = branding.GetString(0), Logo = branding.IsDBNull(1) ? null : (byte[]?)branding[1] };

        // Captures the reader r. An ordinal at or beyond FieldCount, or a NULL value, gives null.
        DateTime? ReadUtc(int ordinal) => r.FieldCount > ordinal && !r.IsDBNull(ordinal) ? DateTime.SpecifyKind(r.GetDateTime(ordinal), DateTimeKind.Utc) : null;
    }

    public async Task<long> OpenTableAsync(int staffId, Guid sessionToken, string table, CancellationToken ct = default)
    {
        await using var c = new SqlConnection(_connectionString); await c.OpenAsync(ct);
        await using var q = new SqlCommand("dbo.ServiceStaffOpenTable", c) { CommandType = CommandType.StoredProcedure };
        q.Parameters.Add("@StaffId", SqlDbType.Int).Value = staffId;
        q.Parameters.Add("@SessionToken", SqlDbType.UniqueIdentifier).Value = sessionToken;
        // The label is trimmed before sending; the new tab id comes back through the output
        // parameter.
        q.Parameters.Add("@TableLabel", SqlDbType.NVarChar, 80).Value = table.Trim();
        var id = q.Parameters.Add("@TabId", SqlDbType.BigInt); id.Direction = ParameterDirection.Output;
        await q.ExecuteNonQueryAsync(ct);
        return Convert.ToInt64(id.Value);
    }
    public async Task<int> AddLineAsync(Guid operationKey, int staffId, Guid sessionToken, long tabId, int version, int productId, int quantity, decimal servingMl, CancellationToken ct = default, bool draft = false)
    { await using var c = new SqlConnection(_connectionString); await c.OpenAsync(ct); await using var q = new SqlCommand("dbo.ServiceStaffAddOrderLineOnce", c) { CommandType = CommandType.StoredProcedure }; q.Parameters.Add("@OperationKey", SqlDbType.UniqueIdentifier).Value = operationKey; q.Parameters.Add("@StaffId", SqlDbType.Int).Value = staffId; q.Parameters.Add("@SessionToken", SqlDbType.UniqueIdentifier).Value = sessionToken; q.Parameters.Add("@TabId", SqlDbType.BigInt).Value = tabId; q.Parameters.Add("@ExpectedVersion", SqlDbType.Int).Value = version; q.Parameters.Add("@ProductId", SqlDbType.Int).Value = productId; q.Parameters.Add("@Quantity", SqlDbType.Int).Value = quantity; var serving = q.Parameters.Add("@ServingMl", SqlDbType.Decimal); serving.Precision = 18; serving.Scale = 3; serving.Value = servingMl; q.Parameters.Add("@Draft", SqlDbType.Bit).Value = draft; var output = q.Parameters.Add("@NewVersion", SqlDbType.Int); output.Direction = ParameterDirection.Output; await q.ExecuteNonQueryAsync(ct); return Convert.ToInt32(output.Value); }

    public async Task<IReadOnlyList<ServiceMenuProduct>> MenuAsync(CancellationToken ct = default)
    {
        var result = new List<ServiceMenuProduct>();
        await using var c = new SqlConnection(_connectionString); await c.OpenAsync(ct);
        // Inline SQL with no session: returns only active products, ordered by name.
        await using var q = new SqlCommand("SELECT Id,Name,SalePrice,SizeMl FROM dbo.Products WHERE IsActive=1 ORDER BY Name", c);
        await using var r = await q.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct)) result.Add(new ServiceMenuProduct(r.GetInt32(0), r.GetString(1), r.GetDecimal(2), r.GetDecimal(3)));
        return result;
    }
    /// <summary>
    /// Parameter order matches the column order read in CompensationReportAsync. Previous and new
    /// tip flags, the SQL login and the operation key may be null.
    /// </summary>
    public sealed record CompensationAuditRow(DateTime ChangedUtc, string PreviousMode, string NewMode, decimal PreviousPercent, decimal NewPercent, bool? PreviousTipsEnabled, bool? NewTipsEnabled, string Reason, int AdminUserId, string? AuthorizedSqlLogin, Guid? OperationKey);
}
