/*
 * Wraps the server's HTTPS JSON API under /api/v1/ for a terminal, one typed method per endpoint,
 * over a connection that presents a client certificate from the user's certificate store. The
 * constructor checks the server address, picks the certificate whose SHA-256 hash matches the
 * configured fingerprint, and builds one HttpClient that all calls share. A login method stores
 * the returned LanLogin in Session, and the other login methods refuse while it is set until the
 * matching logout method clears it. Most calls go through SendAsync, which attaches the bearer
 * token when asked and turns error responses with known headers into specific exceptions.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace GalraVia.Inventario.Services;

/// <summary>Cliente tipado de la API interna de QUARILIO.</summary>
public sealed class LanTerminalClient : IDisposable
{
    /// <summary>
    /// Created once in the constructor and shared by every call; its relative routes resolve under
    /// the /api/v1/ base address.
    /// </summary>
    private readonly HttpClient http;
    /// <summary>
    /// Kept only so Dispose can release the certificate found in the store.
    /// </summary>
    private readonly X509Certificate2 terminalCertificate;
    /// <summary>
    /// Web defaults give camelCase property names when writing and case-insensitive matching when
    /// reading, so anonymous bodies such as new { staffId, pin } go out as staffId and pin.
    /// </summary>
    private readonly JsonSerializerOptions json = new (JsonSerializerDefaults.Web);
    /// <summary>
    /// Null while no one is logged in; set only after the server's role matches the login method
    /// that was called, and cleared only after the server answers 204 to a logout.
    /// </summary>
    public LanLogin? Session { get; private set; }
    /// <summary>
    /// Scheme, host and port of the validated endpoint, with no path or trailing slash.
    /// </summary>
    public string ServerOrigin { get; }

    /// <summary>
    /// Throws InvalidOperationException when the address is invalid or no matching certificate is
    /// found.
    /// </summary>
    public LanTerminalClient(string endpoint)
    {
        if (!Uri.TryCreate(endpoint, UriKind.Absolute, out var root) ||
            root.Scheme != Uri.UriSchemeHttps || root.UserInfo.Length != 0 ||
            root.Query.Length != 0 || root.Fragment.Length != 0 ||
            (root.AbsolutePath != "/" && root.AbsolutePath.Length != 0))
            throw new InvalidOperationException("Usa una dirección HTTPS válida del servidor QUARILIO.");
        ServerOrigin = root.GetLeftPart(UriPartial.Authority);
        // The environment variable wins when it is set; otherwise the registry value is read, and
        // the result is trimmed. When both are missing the fingerprint is null and no certificate
        // can match it, so the constructor throws below.
        var fingerprint = (Environment.GetEnvironmentVariable("QUARILIO_TERMINAL_CERT_SHA256") ??
            Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\RENTATRO\QUARILIO",
                "TerminalCertSha256", null) as string)?.Trim();
        // The personal store of the current user; OpenExistingOnly makes Open throw instead of
        // creating the store when it is absent.
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.OpenExistingOnly);
        // Keeps certificates whose validity period includes the local time now (chain validity is
        // not checked, since validOnly is false) and then takes the first one that has a private
        // key and whose SHA-256 hex hash equals the fingerprint, ignoring case.
        var clientCertificate = store.Certificates.Find(X509FindType.FindByTimeValid, DateTime.Now, false)
            .OfType<X509Certificate2>()
            .FirstOrDefault(candidate => candidate.HasPrivateKey &&
                string.Equals(candidate.GetCertHashString(System.Security.Cryptography.HashAlgorithmName.SHA256), fingerprint,
                    StringComparison.OrdinalIgnoreCase));
        // Without a private key the certificate could not authenticate the TLS client, so it is
        // treated the same as having no certificate at all.
        if (clientCertificate == null)
            throw new InvalidOperationException("Instala y configura el certificado autorizado de esta terminal QUARILIO.");
        terminalCertificate = clientCertificate;
        // Redirects are not followed and cookies are not kept, so every request reaches only the
        // validated origin and carries only the headers set here.
        var handler = new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false,
            ClientCertificateOptions = ClientCertificateOption.Manual };
        // Manual mode sends exactly this certificate instead of letting the platform choose one.
        handler.ClientCertificates.Add(clientCertificate);
        http = new HttpClient(handler) { BaseAddress = new Uri(root.GetLeftPart(UriPartial.Authority) +
            "/api/v1/"), Timeout = TimeSpan.FromSeconds(20) };
    }

    // ---- Sesiones y menú ----
    public async Task<LanLogin> LoginStaffAsync(int staffId, string pin, CancellationToken ct = default)
    {
        // A previous session must be logged out first, so a failed logout leaves Session set and
        // blocks any new login.
        if (Session != null) throw new UnauthorizedAccessException("Confirma el cierre anterior antes de iniciar otra sesion.");
        // authorize is false because no token exists yet; a 429 answer on this route becomes a
        // message asking the user to wait before entering the PIN again.
        var login = await SendAsync<LanLogin>(HttpMethod.Post, "sessions/staff",
            new { staffId, pin }, authorize: false, ct);
        // If the server returns some other role the exception is thrown before Session is
        // assigned, so the client stays logged out.
        if (login.Role != "staff") throw new UnauthorizedAccessException("Rol de sesión incorrecto.");
        Session = login;
        return login;
    }

    /// <summary>
    /// Same flow as LoginStaffAsync, but the server must answer with the touch role.
    /// </summary>
    public async Task<LanLogin> LoginTouchAsync(string pin, CancellationToken ct = default)
    {
        // Unlike the other logins this check applies to any active session and gives its own
        // message.
        if (Session != null) throw new UnauthorizedAccessException("Hay una sesión activa.");
        var login = await SendAsync<LanLogin>(HttpMethod.Post, "sessions/touch", new { pin }, authorize: false, ct);
        // A mismatched role leaves Session null.
        if (login.Role != "touch") throw new UnauthorizedAccessException("Rol táctil incorrecto.");
        Session = login;
        return login;
    }
    /// <summary>
    /// The only way to end a touch session, since LogoutAsync refuses the touch role.
    /// </summary>
    public async Task LogoutTouchAsync(CancellationToken ct = default)
    {
        // Also throws when Session is null, because the null-conditional comparison is then false.
        if (Session?.Role != "touch") throw new UnauthorizedAccessException("No hay sesión táctil.");
        // Sent directly instead of through SendAsync, so the session expiry is not checked and
        // only a 204 counts as success.
        using var request = new HttpRequestMessage(HttpMethod.Delete, "sessions/touch");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Session.Token);
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        // Any other status, including an expired token rejected by the server, keeps Session set.
        if (response.StatusCode != HttpStatusCode.NoContent)
            throw new HttpRequestException($"La API no confirmó la revocación del PIN (HTTP {(int)response.StatusCode}).");
        // Cleared only after the server confirmed the revocation, so a failed call can be retried
        // with the same token.
        Session = null;
    }

    /// <summary>
    /// The touch endpoints from here on all require a live session token through SendAsync; the
    /// role itself is checked only by the server.
    /// </summary>
    public Task<List<TouchTable>> TouchTablesAsync(CancellationToken ct = default) =>
        SendAsync<List<TouchTable>>(HttpMethod.Get, "staff/touch/tables", null, true, ct);
    /// <summary>
    /// Lists the menu for touch terminals.
    /// </summary>
    public Task<List<LanTouchMenuProduct>> TouchMenuAsync(CancellationToken ct = default) =>
        SendAsync<List<LanTouchMenuProduct>>(HttpMethod.Get, "staff/touch/menu", null, true, ct);
    /// <summary>
    /// alias may be null and is then sent as a JSON null.
    /// </summary>
    public Task<LanCreatedTable> TouchOpenTableAsync(string label, string? alias, CancellationToken ct = default) =>
        SendAsync<LanCreatedTable>(HttpMethod.Post, "staff/touch/tables", new { label, alias }, true, ct);
    /// <summary>
    /// expectedVersion is the table version the caller last read; detach is sent with the code so
    /// one route serves both linking and unlinking a bottle.
    /// </summary>
    public Task<TouchBottleLink> TouchScanBottleAsync(long tabId, int expectedVersion, string code, bool detach, CancellationToken ct = default) =>
        SendAsync<TouchBottleLink>(HttpMethod.Post, $"staff/touch/tables/{tabId}/bottle",
            new { expectedVersion, code, detach }, true, ct);
    /// <summary>
    /// The result is deserialized as object, so callers get back only success or an exception.
    /// </summary>
    public Task<object> TouchAliasAsync(long tabId, string? alias, CancellationToken ct = default) =>
        SendAsync<object>(HttpMethod.Patch, $"staff/touch/tables/{tabId}/alias", new { alias }, true, ct);
    /// <summary>
    /// operationKey, expectedVersion and the receiver's PIN go in the body; the result carries the
    /// table's new version.
    /// </summary>
    public Task<LanNewVersion> TouchTransferAsync(Guid operationKey, long tabId, int expectedVersion, string receiverPin, CancellationToken ct = default) =>
        SendAsync<LanNewVersion>(HttpMethod.Post, $"staff/touch/tables/{tabId}/transfer",
            new { operationKey, expectedVersion, receiverPin }, true, ct);
    /// <summary>
    /// Order lines of one touch table.
    /// </summary>
    public Task<List<TableOrderLine>> TouchDetailAsync(long tabId, CancellationToken ct = default) =>
        SendAsync<List<TableOrderLine>>(HttpMethod.Get, $"staff/touch/tables/{tabId}/detail", null, true, ct);
    /// <summary>
    /// The version is sent under the name expectedVersion.
    /// </summary>
    public Task<MiniCloseReceipt> TouchRequestPaymentAsync(long tabId, int version, CancellationToken ct = default) =>
        SendAsync<MiniCloseReceipt>(HttpMethod.Post, $"staff/touch/tables/{tabId}/request-payment", new { expectedVersion = version }, true, ct);
    /// <summary>
    /// Posts with no body; the returned version is read and then discarded, so callers only learn
    /// whether the call succeeded.
    /// </summary>
    public async Task TouchConfirmDraftsAsync(CancellationToken ct = default) => await SendAsync<LanNewVersion>(HttpMethod.Post, "staff/touch/orders/confirm", null, true, ct);
    /// <summary>
    /// The version is sent as expectedVersion together with the operation key.
    /// </summary>
    public Task<LanNewVersion> TouchRemoveDraftAsync(Guid operationKey, long tabId, long lineId, int version, CancellationToken ct = default) =>
        SendAsync<LanNewVersion>(HttpMethod.Post, $"staff/touch/tables/{tabId}/lines/{lineId}/remove", new { operationKey, expectedVersion = version }, true, ct);
    /// <summary>
    /// Parameter order here is operationKey before tabId, the reverse of AddLineAsync; serving goes
    /// out as servingMl. A 409 with an order rejection header becomes
    /// TouchProductUnavailableException or TouchPaymentPendingException in SendAsync.
    /// </summary>
    public Task<LanNewVersion> TouchAddLineAsync(Guid operationKey, long tabId, int version, int productId, int quantity, decimal serving, CancellationToken ct = default) =>
        SendAsync<LanNewVersion>(HttpMethod.Post, $"staff/touch/tables/{tabId}/products", new { operationKey, expectedVersion = version, productId, quantity, servingMl = serving }, true, ct);
    /// <summary>
    /// The "D" format writes the key as 32 hex digits with hyphens, for example
    /// 00000000-0000-0000-0000-000000000000.
    /// </summary>
    public Task<TouchOrderOutcome> TouchOutcomeAsync(Guid operationKey, CancellationToken ct = default) =>
        SendAsync<TouchOrderOutcome>(HttpMethod.Get, $"staff/touch/orders/{operationKey:D}", null, true, ct);

    // Las imágenes pasan por el túnel autenticado para no abrir una ruta pública o sin sesión.
    public async Task<byte[]?> TouchPhotoAsync(int productId, CancellationToken ct = default)
    {
        // Checks role and expiry itself because this method does not go through SendAsync;
        // Session.Token is used below only after this check passes.
        if (Session?.Role != "touch" || Session.ExpiresUtc <= DateTimeOffset.UtcNow)
            throw new UnauthorizedAccessException("Sesión de mesero vencida.");
        using var request = new HttpRequestMessage(HttpMethod.Get, $"staff/touch/menu/{productId}/photo");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Session.Token);
        // ResponseHeadersRead lets the declared length be checked before any of the body is read.
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        // A product without a photo gives null rather than an error.
        if (response.StatusCode == HttpStatusCode.NotFound) return null;
        if (!response.IsSuccessStatusCode) throw new HttpRequestException("Foto no disponible en servidor.");
        // A declared length over 4,000,000 bytes gives null at once; when the length is missing
        // the comparison is false and the loop below enforces the limit instead.
        if (response.Content.Headers.ContentLength > 4_000_000) return null;
        await using var stream = await response.Content.ReadAsStreamAsync(ct);
        using var output = new MemoryStream();
        var buffer = new byte[8192];
        int count;
        // Reads 8192 bytes at a time; if 3,995,000 bytes are already stored and a full chunk
        // arrives, 3,995,000 + 8192 = 4,003,192 is over the limit, so the method returns null and
        // never returns part of an image.
        while ((count = await stream.ReadAsync(buffer, ct)) > 0)
        {
            if (output.Length + count > 4_000_000) return null;
            await output.WriteAsync(buffer.AsMemory(0, count), ct);
        }
        return output.ToArray();
    }
    /// <summary>
    /// Same flow as the staff login, with user name and password, and the server must answer with
    /// the cashier role.
    /// </summary>
    public async Task<LanLogin> LoginCashierAsync(string userName, string password, CancellationToken ct = default)
    {
        // Any session still set blocks this login.
        if (Session != null) throw new UnauthorizedAccessException("Confirma el cierre anterior antes de iniciar otra sesion.");
        var login = await SendAsync<LanLogin>(HttpMethod.Post, "sessions/cashier",
            new { userName, password }, authorize: false, ct);
        if (login.Role != "cashier") throw new UnauthorizedAccessException("Rol de sesión incorrecto.");
        Session = login;
        return login;
    }
    /// <summary>
    /// Same flow, requiring the inventory role.
    /// </summary>
    public async Task<LanLogin> LoginInventoryAsync(string userName, string password, CancellationToken ct = default)
    {
        // Any session still set blocks this login.
        if (Session != null) throw new UnauthorizedAccessException("Confirma el cierre anterior antes de iniciar otra sesion.");
        var login = await SendAsync<LanLogin>(HttpMethod.Post, "sessions/inventory",
            new { userName, password }, authorize: false, ct);
        if (login.Role != "inventory") throw new UnauthorizedAccessException("Rol de inventario incorrecto.");
        Session = login;
        return login;
    }
    /// <summary>
    /// Same flow, requiring the admin role.
    /// </summary>
    public async Task<LanLogin> LoginAdminAsync(string userName, string password, CancellationToken ct = default)
    {
        // Any session still set blocks this login.
        if (Session != null) throw new UnauthorizedAccessException("Confirma el cierre anterior antes de iniciar otra sesion.");
        var login = await SendAsync<LanLogin>(HttpMethod.Post, "sessions/admin",
            new { userName, password }, authorize: false, ct);
        if (login.Role != "admin") throw new UnauthorizedAccessException("Rol administrativo incorrecto.");
        Session = login;
        return login;
    }

    /// <summary>
    /// Does nothing when no one is logged in, so calling it twice is harmless.
    /// </summary>
    public async Task LogoutAsync(CancellationToken ct = default)
    {
        // Takes a local copy so the token used below is the one that was checked.
        var current = Session;
        if (current == null) return;
        // Touch sessions go through LogoutTouchAsync instead.
        if (current.Role == "touch")
            throw new UnauthorizedAccessException("Utiliza cierre tactil para revocar el PIN.");
        // Bypasses SendAsync, so a session that has expired locally can still be revoked on the
        // server.
        using var request = new HttpRequestMessage(HttpMethod.Delete, "sessions/current");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", current.Token);
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        // Any status other than 204 keeps Session set; the message asks for a retry, and the login
        // methods refuse a new user meanwhile.
        if (response.StatusCode != HttpStatusCode.NoContent)
            throw new HttpRequestException(
                $"Cierre de sesion sin confirmar (HTTP {(int)response.StatusCode}). Reintenta sin ingresar otro usuario.");
        Session = null;
    }

    /// <summary>
    /// authorize is false, so this list is requested without a bearer token and works before anyone
    /// logs in.
    /// </summary>
    public Task<List<LanStaff>> StaffDirectoryAsync(CancellationToken ct = default) =>
        SendAsync<List<LanStaff>>(HttpMethod.Get, "staff/directory", null, false, ct);
    /// <summary>
    /// Menu for the staff screens; needs a session.
    /// </summary>
    public Task<List<LanMenuProduct>> MenuAsync(CancellationToken ct = default) =>
        SendAsync<List<LanMenuProduct>>(HttpMethod.Get, "staff/menu", null, true, ct);
    /// <summary>
    /// Tables visible to the logged-in staff member.
    /// </summary>
    public Task<List<LanTable>> StaffTablesAsync(CancellationToken ct = default) =>
        SendAsync<List<LanTable>>(HttpMethod.Get, "staff/tables", null, true, ct);
    /// <summary>
    /// Only the label is sent.
    /// </summary>
    public Task<LanCreatedTable> OpenTableAsync(string label, CancellationToken ct = default) =>
        SendAsync<LanCreatedTable>(HttpMethod.Post, "staff/tables", new { label }, true, ct);
    /// <summary>
    /// Sends the table version the caller last read together with the operation key; the reply
    /// carries the new version.
    /// </summary>
    public Task<LanNewVersion> AddLineAsync(long tabId, Guid operationKey, int expectedVersion,
        int productId, int quantity, decimal servingMl, CancellationToken ct = default) =>
        SendAsync<LanNewVersion>(HttpMethod.Post, $"staff/tables/{tabId}/lines",
            new { operationKey, expectedVersion, productId, quantity, servingMl }, true, ct);
    /// <summary>
    /// A GET, unlike TouchRequestPaymentAsync, which posts the expected version.
    /// </summary>
    public Task<MiniCloseReceipt> MiniCloseAsync(long tabId, CancellationToken ct = default) =>
        SendAsync<MiniCloseReceipt>(HttpMethod.Get, $"staff/tables/{tabId}/mini-close", null, true, ct);

    /// <summary>
    /// A 204 answer reaches the NoContent branch in SendAsync and gives null, which is how "no open
    /// shift" arrives here.
    /// </summary>
    public Task<LanShift?> CurrentShiftAsync(CancellationToken ct = default) =>
        SendAsync<LanShift?>(HttpMethod.Get, "cashier/shift/current", null, true, ct);
    /// <summary>
    /// Opening cash is sent with the operation key.
    /// </summary>
    public Task<LanShift> OpenShiftAsync(Guid operationKey, decimal openingCash, CancellationToken ct = default) =>
        SendAsync<LanShift>(HttpMethod.Post, "cashier/shift/open",
            new { operationKey, openingCash }, true, ct);
    /// <summary>
    /// note is optional and goes out as a JSON null when omitted.
    /// </summary>
    public Task<RegisterShiftClose> CloseShiftAsync(Guid operationKey, long shiftId, decimal countedCash,
        string? note = null, CancellationToken ct = default) =>
        SendAsync<RegisterShiftClose>(HttpMethod.Post, "cashier/shift/close",
            new { operationKey, shiftId, countedCash, note }, true, ct);
/// <summary>
/// Returns null when the server answers 404; this works because SendAsync throws its final
/// HttpRequestException with the response status code attached.
/// </summary>
public async Task<RegisterClosingReceipt?> ClosingReceiptAsync(long shiftId, CancellationToken ct = default)
{
    try
    {
        return await SendAsync<RegisterClosingReceipt>(HttpMethod.Get,
            $"cashier/shift/{shiftId}/closing-receipt", null, true, ct);
    }
    catch (HttpRequestException error) when (error.StatusCode == HttpStatusCode.NotFound)
    {
        // Only 404 is caught; every other failure still propagates.
        return null;
    }
}
    /// <summary>
    /// Pages backwards: null asks for the first page, and beforeId 57 builds
    /// "cashier/shift/closed?beforeId=57".
    /// </summary>
    public Task<List<RegisterClosedShift>> ClosedShiftsAsync(long? beforeId, CancellationToken ct = default) =>
        SendAsync<List<RegisterClosedShift>>(HttpMethod.Get,
            beforeId == null ? "cashier/shift/closed" : $"cashier/shift/closed?beforeId={beforeId}", null, true, ct);

    /// <summary>
    /// Waitress list for the cashier screens.
    /// </summary>
    public Task<List<LanWaitress>> WaitressesAsync(CancellationToken ct = default) =>
        SendAsync<List<LanWaitress>>(HttpMethod.Get, "cashier/waitresses", null, true, ct);
    /// <summary>
    /// The waitress value is escaped, so "Sala B" becomes "Sala%20B" and characters such as &amp;
    /// cannot start another query parameter.
    /// </summary>
    public Task<List<LanCashierTable>> CashierTablesAsync(string waitress, CancellationToken ct = default) =>
        SendAsync<List<LanCashierTable>>(HttpMethod.Get,
            "cashier/tables?waitress=" + Uri.EscapeDataString(waitress), null, true, ct);
    /// <summary>
    /// Full tab for the cashier.
    /// </summary>
    public Task<LanTab> TabAsync(long tabId, CancellationToken ct = default) =>
        SendAsync<LanTab>(HttpMethod.Get, $"cashier/tabs/{tabId}", null, true, ct);
    /// <summary>
    /// The Zelle, discount and password parameters are optional and come after ct, so callers who
    /// pass them must name them. A 409 with a numeric payment rejection header becomes
    /// LanConfirmedPaymentRejection in SendAsync.
    /// </summary>
    public Task<LanSale> PayAsync(long tabId, Guid operationKey, int expectedVersion, long shiftId,
        string paymentMethod, decimal paid, decimal? cashAmount, decimal? cardAmount,
        CancellationToken ct = default, decimal zelleAmount = 0m,
        string? zelleReference = null, decimal discountAmount = 0m, string? discountPassword = null) =>
        SendAsync<LanSale>(HttpMethod.Post, $"cashier/tabs/{tabId}/pay", new
        { operationKey, expectedVersion, shiftId, paymentMethod, paid, cashAmount, cardAmount,
            zelleAmount, zelleReference, discountAmount, discountPassword }, true, ct);
    /// <summary>
    /// Posts the operation key with the tab id and returns what the server reports for that
    /// operation.
    /// </summary>
    public Task<LanReconciliation> ReconcileAsync(Guid operationKey, long tabId, CancellationToken ct = default) =>
        SendAsync<LanReconciliation>(HttpMethod.Post, "cashier/reconcile",
            new { operationKey, tabId }, true, ct);
    /// <summary>
    /// A 204 answer gives null.
    /// </summary>
    public Task<SaleReceipt?> ReceiptAsync(long saleId, CancellationToken ct = default) =>
        SendAsync<SaleReceipt?>(HttpMethod.Get, $"cashier/receipt/{saleId}/details", null, true, ct);

    // ---- Mesas del local y reservas confirmables ----
    public Task<List<LanVenueTable>> VenueBoardAsync(CancellationToken ct = default) =>
        SendAsync<List<LanVenueTable>>(HttpMethod.Get, "staff/venue/board", null, true, ct);
    /// <summary>
    /// Reservations for the venue board.
    /// </summary>
    public Task<List<LanVenueReservation>> ReservationsAsync(CancellationToken ct = default) =>
        SendAsync<List<LanVenueReservation>>(HttpMethod.Get, "staff/venue/reservations", null, true, ct);
    /// <summary>
    /// startUtc and endUtc are serialized in the standard JSON date format of System.Text.Json.
    /// </summary>
    public Task<LanReservationCreated> ReserveAsync(int tableId, string customer, string phone,
        DateTime startUtc, DateTime endUtc, int guests, string? notes,
        decimal depositRequired, decimal minimumSpend, CancellationToken ct = default) =>
        SendAsync<LanReservationCreated>(HttpMethod.Post, "staff/venue/reservations",
            new { tableId, customer, phone, startUtc, endUtc, guests, notes,
                depositRequired, minimumSpend }, true, ct);
    /// <summary>La transición envía el estado esperado junto con el siguiente.</summary>
    public Task<object> ReservationStatusAsync(long id, string expected, string next,
        CancellationToken ct = default) =>
        SendAsync<object>(HttpMethod.Patch, $"staff/venue/reservations/{id}/status",
            new { expected, next }, true, ct);

    /// <summary>
    /// The barcode is escaped into the query; a 204 answer gives null.
    /// </summary>
    public Task<LanRefundPreview?> PreviewRefundAsync(long saleId, string barcode, CancellationToken ct = default) =>
        SendAsync<LanRefundPreview?>(HttpMethod.Get,
            $"cashier/refunds/{saleId}/bottle?barcode={Uri.EscapeDataString(barcode)}", null, true, ct);
    /// <summary>
    /// The supervisor's user name and password are sent in the body. Errors on this exact route are
    /// checked first in SendAsync for a refund rejection header and for 429, both surfaced as
    /// LanConfirmedRefundRejection.
    /// </summary>
    public Task<LanRefund> RefundAsync(Guid operationKey, long saleId, long shiftId,
        decimal cash, decimal card, decimal zelle, string reason, string supervisorUserName,
        string supervisorPassword, string productBarcode, long saleLineId, CancellationToken ct = default) =>
        SendAsync<LanRefund>(HttpMethod.Post, "cashier/refunds", new
        {
            operationKey,
            saleId,
            shiftId,
            cash,
            card,
            zelle,
            reason,
            supervisorUserName,
            supervisorPassword,
            productBarcode,
            saleLineId
        }, true, ct);
    /// <summary>
    /// Takes the same operation key, sale and shift as RefundAsync.
    /// </summary>
    public Task<LanRefundCheck> ReconcileRefundAsync(Guid operationKey, long saleId, long shiftId,
        CancellationToken ct = default) =>
        SendAsync<LanRefundCheck>(HttpMethod.Post, "cashier/refunds/reconcile",
            new { operationKey, saleId, shiftId }, true, ct);

    /// <summary>
    /// Current stock levels.
    /// </summary>
    public Task<List<LanStock>> StockAsync(CancellationToken ct = default) =>
        SendAsync<List<LanStock>>(HttpMethod.Get, "inventory/stock", null, true, ct);
    /// <summary>
    /// Stock alerts as computed by the server.
    /// </summary>
    public Task<List<LanStockAlert>> StockAlertsAsync(CancellationToken ct = default) =>
        SendAsync<List<LanStockAlert>>(HttpMethod.Get, "inventory/alerts", null, true, ct);
    /// <summary>
    /// limit goes straight into the query string; the default asks for 100 movements.
    /// </summary>
    public Task<List<LanInventoryMovement>> InventoryMovementsAsync(int limit = 100, CancellationToken ct = default) =>
        SendAsync<List<LanInventoryMovement>>(HttpMethod.Get, $"inventory/movements?limit={limit}", null, true, ct);
    /// <summary>
    /// expiry may be null and is then sent as a JSON null.
    /// </summary>
    public Task<LanInventoryApplied> ReceiveLotAsync(Guid operationKey, int productId,
        decimal units, DateTime? expiry, CancellationToken ct = default) =>
        SendAsync<LanInventoryApplied>(HttpMethod.Post, "inventory/lots",
            new { operationKey, productId, units, expiry }, true, ct);
    /// <summary>
    /// Takes the same operation key, product and units as ReceiveLotAsync.
    /// </summary>
    public Task<LanReceiptCheck> ReconcileInventoryReceiptAsync(Guid operationKey, int productId,
        decimal units, CancellationToken ct = default) =>
        SendAsync<LanReceiptCheck>(HttpMethod.Post, "inventory/lots/reconcile",
            new { operationKey, productId, units }, true, ct);
    /// <summary>
    /// kind and amount describe the inventory operation that the operation key refers to.
    /// </summary>
    public Task<LanReceiptCheck> ReconcileInventoryOperationAsync(Guid operationKey, int productId,
        string kind, decimal amount, CancellationToken ct = default) =>
        SendAsync<LanReceiptCheck>(HttpMethod.Post, "inventory/operations/reconcile",
            new { operationKey, productId, kind, amount }, true, ct);
    /// <summary>
    /// Sends the counted units for one product to the count route.
    /// </summary>
    public Task<LanInventoryApplied> ReconcileCountAsync(Guid operationKey, int productId,
        decimal countedUnits, CancellationToken ct = default) =>
        SendAsync<LanInventoryApplied>(HttpMethod.Post, "inventory/count",
            new { operationKey, productId, countedUnits }, true, ct);
    /// <summary>
    /// Only the operation key and product are sent.
    /// </summary>
    public Task<LanInventoryApplied> OpenBottleAsync(Guid operationKey, int productId, CancellationToken ct = default) =>
        SendAsync<LanInventoryApplied>(HttpMethod.Post, "inventory/bottles/open",
            new { operationKey, productId }, true, ct);
    /// <summary>
    /// The amount goes out as milliliters.
    /// </summary>
    public Task<LanInventoryApplied> ConsumeShotAsync(Guid operationKey, int productId, decimal milliliters,
        CancellationToken ct = default) =>
        SendAsync<LanInventoryApplied>(HttpMethod.Post, "inventory/bottles/shot",
            new { operationKey, productId, milliliters }, true, ct);
    /// <summary>
    /// ToString("O") writes the round-trip ISO 8601 form, and escaping turns its colons into %3A,
    /// so the timestamps survive the query string unchanged.
    /// </summary>
    public Task<ReportBundle> ReportsAsync(DateTime fromUtc, DateTime toUtc, CancellationToken ct = default) =>
        SendAsync<ReportBundle>(HttpMethod.Get,
            "reports?fromUtc=" + Uri.EscapeDataString(fromUtc.ToString("O")) +
            "&toUtc=" + Uri.EscapeDataString(toUtc.ToString("O")), null, true, ct);

    /// <summary>
    /// Read-only business settings.
    /// </summary>
    public Task<LanBusinessSettingsResult> BusinessSettingsAsync(CancellationToken ct = default) =>
        SendAsync<LanBusinessSettingsResult>(HttpMethod.Get, "configuration/business", null, true, ct);
    /// <summary>
    /// Configuration health as reported by the server.
    /// </summary>
    public Task<LanConfigurationHealth> ConfigurationHealthAsync(CancellationToken ct = default) =>
        SendAsync<LanConfigurationHealth>(HttpMethod.Get, "configuration/health", null, true, ct);
    /// <summary>
    /// expectedRevision is the settings revision the caller last read, and the password is sent
    /// with the change.
    /// </summary>
    public Task<object> UpdateBusinessAsync(Guid operationKey, int expectedRevision, string name, string? address,
        string? phone, string? footer, string? jurisdiction, string password, string? reason,
        CancellationToken ct = default) =>
        SendAsync<object>(HttpMethod.Post, "configuration/business",
            new { operationKey, expectedRevision, name, address, phone, footer, jurisdiction, password, reason }, true, ct);
    /// <summary>
    /// Employee list for compensation settings.
    /// </summary>
    public Task<List<LanCompensationEmployee>> CompensationEmployeesAsync(CancellationToken ct = default) =>
        SendAsync<List<LanCompensationEmployee>>(HttpMethod.Get, "configuration/compensation/employees", null, true, ct);
    /// <summary>
    /// Compensation report for one employee.
    /// </summary>
    public Task<LanCompensationReport> CompensationReportAsync(int staffId, CancellationToken ct = default) =>
        SendAsync<LanCompensationReport>(HttpMethod.Get, $"configuration/compensation/employees/{staffId}", null, true, ct);
    /// <summary>
    /// Sends both the expected current values (mode, percent, tips) and the new ones, so the server
    /// receives what the caller believed was stored.
    /// </summary>
    public Task<object> UpdateCompensationAsync(int staffId, Guid operationKey, string expectedMode,
        decimal expectedPercent, bool expectedTips, string mode, decimal percent, bool tipsEnabled,
        string password, string? reason, CancellationToken ct = default) =>
        SendAsync<object>(HttpMethod.Post, $"configuration/compensation/employees/{staffId}",
            new { operationKey, expectedMode, expectedPercent, expectedTips, mode, percent, tipsEnabled, password, reason },
            true, ct);

    /// <summary>
    /// Works without a session because authorize is false.
    /// </summary>
    public async Task<string> HealthAsync(CancellationToken ct = default)
    {
        var health = await SendAsync<JsonElement>(HttpMethod.Get, "health", null, false, ct);
        // GetProperty throws when the reply has no "status" property; a JSON null status gives
        // "desconocido".
        return health.GetProperty("status").GetString() ?? "desconocido";
    }

    /// <summary>
    /// Every typed call passes through here; routes are relative to the base address, and authorize
    /// decides whether a live session is required.
    /// </summary>
    private async Task<T> SendAsync<T>(HttpMethod verb, string route, object? body, bool authorize,
        CancellationToken ct)
    {
        // Disposed when the method ends, along with any JSON content attached below.
        using var request = new HttpRequestMessage(verb, route);
        if (authorize)
        {
            // No se pide renovación: al vencer la sesión, cualquier llamada protegida
            // exige iniciar sesión otra vez.
            if (Session == null || Session.ExpiresUtc <= DateTimeOffset.UtcNow)
                throw new UnauthorizedAccessException("Sesión LAN vencida. Inicia sesión nuevamente.");
            // Session is known to be non-null here because of the check just above.
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Session.Token);
        }
        // A null body sends no content at all, which the GET calls and TouchConfirmDraftsAsync
        // rely on.
        if (body != null) request.Content = JsonContent.Create(body, options: json);
        // The 20-second client timeout covers the whole call; cancellation through ct also ends it
        // with an exception.
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        if (!response.IsSuccessStatusCode)
        {
            // Runs only on the two PIN login routes; a 429 elsewhere reaches the generic error at
            // the end.
            if (response.StatusCode == HttpStatusCode.TooManyRequests && verb == HttpMethod.Post &&
                route is "sessions/staff" or "sessions/touch")
                throw new InvalidOperationException("Espera un momento antes de volver a introducir el PIN.");
            // Checked before the generic 401 test, so a refund refused for bad supervisor
            // credentials gives a refund message instead of a session error.
            if (verb == HttpMethod.Post && route == "cashier/refunds")
            {
                if (response.Headers.TryGetValues("Quarilio-Refund-Rejection", out var rejection))
                {
                    // Only the first header value counts; unknown values get the general refund
                    // message.
                    var message = rejection.FirstOrDefault() switch
                    {
                        "credentials" => "Verifica la contraseña y el permiso del supervisor.",
                        "session" => "Vuelve a iniciar sesión en Caja.",
                        "shift" => "Abre tu turno antes de registrar la devolución.",
                        _ => "La devolución fue rechazada. Verifica la factura, el código y los importes."
                    };
                    throw new LanConfirmedRefundRejection(message);
                }
                // A 429 on the refund route without the header still becomes a refund rejection.
                if (response.StatusCode == HttpStatusCode.TooManyRequests)
                    throw new LanConfirmedRefundRejection("Demasiados intentos de autorización. Espera un momento.");
            }
            // Fires only when the header value parses as an integer; otherwise the 409 falls
            // through to the generic error.
            if (response.StatusCode == HttpStatusCode.Conflict && verb == HttpMethod.Post &&
                route.StartsWith("cashier/tabs/", StringComparison.Ordinal) && route.EndsWith("/pay", StringComparison.Ordinal) &&
                response.Headers.TryGetValues("Quarilio-Payment-Rejection", out var paymentRejection) &&
                int.TryParse(paymentRejection.FirstOrDefault(), out var sqlErrorNumber))
                throw new LanConfirmedPaymentRejection(sqlErrorNumber);
            // The first header value is the version shown to the user.
            if (response.StatusCode == HttpStatusCode.UpgradeRequired &&
                response.Headers.TryGetValues("Quarilio-Update-Required", out var minimumVersion))
                throw new InvalidOperationException("Actualiza QUARILIO a la versión " + minimumVersion.FirstOrDefault() + " para iniciar sesión.");
            // Only the presence of the header matters, not its value.
            if (response.StatusCode == HttpStatusCode.Forbidden && response.Headers.Contains("Quarilio-License-Rejection"))
                throw new InvalidOperationException("La licencia alcanzó su cupo de terminales activas.");
            // Comes before the order-rejection test, so a 401 on the products route is always a
            // session error.
            if (response.StatusCode == HttpStatusCode.Unauthorized) throw new UnauthorizedAccessException("Sesión o permisos no autorizados.");
            if (response.StatusCode == HttpStatusCode.Conflict && verb == HttpMethod.Post &&
                route.StartsWith("staff/touch/tables/", StringComparison.Ordinal) && route.EndsWith("/products", StringComparison.Ordinal) &&
                response.Headers.TryGetValues("Quarilio-Order-Rejection", out var orderRejection))
            {
                // Each value of the header is compared whole; if neither known value is present
                // the generic error follows.
                if (orderRejection.Contains("out-of-stock")) throw new TouchProductUnavailableException();
                if (orderRejection.Contains("payment-pending")) throw new TouchPaymentPendingException();
            }
            // The status code goes into HttpRequestException.StatusCode, which is what lets
            // callers such as ClosingReceiptAsync tell a 404 apart.
            throw new HttpRequestException(
                $"El servidor no confirmó la operación (HTTP {(int)response.StatusCode}). No reintentes un cobro sin conciliarlo.",
                null, response.StatusCode);
        }
        // A 204 returns the default of T: null for reference and nullable types, an empty
        // JsonElement for HealthAsync.
        if (response.StatusCode == HttpStatusCode.NoContent) return default!;
        var value = await response.Content.ReadFromJsonAsync<T>(json, ct);
        // A JSON null body is rejected here so callers never receive null from a success other
        // than 204.
        if (value == null) throw new InvalidDataException("El servidor devolvió una respuesta vacía.");
        return value;
    }
    /// <summary>
    /// HttpClient disposes the handler it was built with, and the certificate is released after it.
    /// </summary>
    public void Dispose()
    {
        http.Dispose();
        terminalCertificate.Dispose();
    }
}
