/*
 * Hosts a local HTTP API through which enrolled LAN terminals sign in staff, touch operators,
 * cashiers, inventory users and administrators, and then call the desktop SQL-backed services.
 * Startup reads the license, the connection strings and an embedded update key. It then configures
 * Kestrel for client-certificate TLS, adds two rate-limit policies and builds one request
 * pipeline. A single inline middleware identifies the terminal from its certificate and enforces
 * the license. For new sign-ins only, it also enforces a minimum client version, and it maps typed
 * exceptions to status codes. Endpoints read the bearer session from a singleton SessionStore and
 * pass its SQL tokens to service objects, while update-check state lives in locals that the
 * middleware shares behind a semaphore.
 */
using System.Net;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Threading.RateLimiting;
using Quarilio.LocalApi;
using GalraVia.Inventario.Services;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.AspNetCore.Server.Kestrel.Https;
using Microsoft.Data.SqlClient;

internal class Program
{
    /// <summary>
    /// Everything the middleware and endpoint lambdas capture must exist before app.Run blocks: the
    /// license service, the connection string, the enrollment, the release channel, the update
    /// state and the shared services. The helper local functions declared after app.Run can still
    /// be called from those lambdas, because C# local functions are usable anywhere in their
    /// enclosing method.
    /// </summary>
    private static async Task Main(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var licenseService = LicenseIssuerConfiguration.Open();
        // The license service opened above is reused by the middleware, which calls Check again on
        // every request. The result of this startup call is not kept, so only the per-request
        // result decides access.
        licenseService.Check("SERVER");
        // A process whose terminal-mode environment variable equals CLIENT (compared
        // case-insensitively) refuses to start as the server. An unset variable or any other value
        // lets startup continue.
        if (string.Equals(
            Environment.GetEnvironmentVariable("QUARILIO_TERMINAL_MODE"),
            "CLIENT",
            StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("El servidor no puede iniciarse como terminal cliente.");
        // The main connection string passes through SqlTransportPolicy.Secure before the emptiness
        // test, so a value that Secure turns into null or blank also stops startup here.
        string? cs = SqlTransportPolicy.Secure(
            Environment.GetEnvironmentVariable("GALRAVIA_SQL_CONNECTION"));
        if (string.IsNullOrWhiteSpace(cs))
            throw new InvalidOperationException("El servidor necesita GALRAVIA_SQL_CONNECTION.");
        // The release-writer connection string is optional. When it ends up null or blank, the
        // release channel is built without a writer delegate (see the ternary below) instead of
        // failing.
        var releaseWriter = SqlTransportPolicy.Secure(
            Environment.GetEnvironmentVariable("QUARILIO_RELEASE_WRITER_SQL_CONNECTION"));
        // Without an explicit ASPNETCORE_URLS the server listens only on plain HTTP at loopback.
        // The middleware accepts loopback HTTP, but such requests never yield a terminal, so only
        // the health endpoint answers there.
        if (string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("ASPNETCORE_URLS")))
            builder.WebHost.UseUrls("http://127.0.0.1:5187");
        // One enrollment instance is shared by the TLS handshake validator and the middleware, so
        // both judge certificates against the same enrolled set.
        var terminals = new TerminalEnrollment(builder.Configuration["Quarilio:TerminalEnrollmentFile"]);
        builder.WebHost.ConfigureKestrel(o =>
        {
            // Request bodies are capped at 16 * 1024 = 16,384 bytes, so every JSON payload this
            // API accepts must fit that limit.
            o.Limits.MaxRequestBodySize = 16 * 1024;
            o.ConfigureHttpsDefaults(https =>
            {
                // Every HTTPS connection must present a client certificate. The handshake succeeds
                // only when the enrollment finds a terminal for it; the chain and error arguments
                // play no part in that decision.
                https.ClientCertificateMode = ClientCertificateMode.RequireCertificate;
                https.ClientCertificateValidation = (certificate, chain, errors) =>
                    terminals.Find(certificate) is not null;
            });
        });
        // Registered as a singleton, so the middleware, the endpoints and the static
        // InventorySession helper all see the same session store.
        builder.Services.AddSingleton<SessionStore>();
        // The pin policy partitions by the terminal key that the middleware stores in
        // HttpContext.Items. It is a token bucket holding one token, refilled by one every two
        // seconds, so a terminal gets at most one PIN attempt per two seconds (about 30 per
        // minute). With QueueLimit 0 in both policies, no request waits for a permit; an exhausted
        // partition gets 429 at once.
        builder.Services.AddRateLimiter(o =>
        {
            o.RejectionStatusCode = StatusCodes.Status429TooManyRequests;
            // The auth policy partitions by remote IP and allows 6 requests per fixed one-minute
            // window, so a seventh attempt inside the same minute gets 429. Connections without a
            // known address all share the single "unknown" partition.
            o.AddPolicy("auth", context => RateLimitPartition.GetFixedWindowLimiter(
                context.Connection.RemoteIpAddress?.ToString() ?? "unknown",
                _ => new FixedWindowRateLimiterOptions
                {
                    PermitLimit = 6, Window = TimeSpan.FromMinutes(1),
                    QueueLimit = 0, AutoReplenishment = true
                }));
            // PIN attempts are serialized per enrolled terminal.
            o.AddPolicy("pin", context => RateLimitPartition.GetTokenBucketLimiter(
                (string)context.Items["Quarilio.TerminalKey"]!,
                _ => new TokenBucketRateLimiterOptions
                {
                    TokenLimit = 1, TokensPerPeriod = 1,
                    ReplenishmentPeriod = TimeSpan.FromSeconds(2),
                    QueueLimit = 0, AutoReplenishment = true
                }));
        });
        // A license is not an update authorization by itself. The pinned
        // update key is read from this assembly; new sessions are refused
        // until the release channel answers with a payload signed by it.
        var authorityAssembly = typeof(SessionStore).Assembly;
        // The public key is an embedded manifest resource of the assembly that defines
        // SessionStore. When the resource is absent the stream is null, releaseChannel stays null,
        // and the sign-in gate in the middleware skips the version check entirely.
        using var signingKeyStream = authorityAssembly.GetManifestResourceStream("QUARILIO_UPDATE_PUBLIC.pem");
        // The RSA key and the HttpClient are declared with using in Main, so they are disposed
        // only after app.Run returns. That keeps them alive as long as the release channel that
        // holds them.
        using var signingKey = RSA.Create();
        // Automatic redirects are off, so the update client only reads responses from the
        // addresses it requests directly.
        using var updateClient = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        ReleaseUpdates? releaseChannel = null;
        if (signingKeyStream is not null)
        {
            using var signingKeyReader = new StreamReader(signingKeyStream);
            // ImportFromPem throws on malformed PEM text, which stops startup before the host is
            // built.
            signingKey.ImportFromPem(await signingKeyReader.ReadToEndAsync());
            // The release cache is a fixed JSON file under the per-user local application data
            // folder.
            string releaseCache = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "QUARILIO", "Updates", "lan-latest.json");
            // The channel always gets the HTTP client, the key, the cache path and a durable
            // reader over the main connection. A writer delegate over the release-writer
            // connection is added only when that connection string is present.
            releaseChannel = new ReleaseUpdates(
                updateClient, signingKey, releaseCache,
                () => SqlReleaseManifestStore.ReadDurableAsync(cs),
                string.IsNullOrWhiteSpace(releaseWriter)
                    ? null
                    : (data, version) => SqlReleaseManifestStore.RememberDurableAsync(
                        releaseWriter, data, version));
        }
        // The gate has one permit. The middleware reads and writes the update state below only
        // while holding it, so two concurrent sign-ins cannot interleave one check with another
        // check's result.
        using var updateGate = new SemaphoreSlim(1, 1);
        // MinValue makes the first sign-in after startup run a release check immediately.
        var checkUpdatesAfter = DateTimeOffset.MinValue;
        // A 0.0.0 requirement blocks no terminal until a check reports a required version.
        var requiredClientVersion = new Version(0, 0, 0);
        // This starts false, so no sign-in passes the gate until a check has succeeded in
        // verifying the release data.
        var updateVerified = false;

        var app = builder.Build();
        // Fetched once and captured by the middleware, the endpoints and the local functions.
        // InventorySession resolves the same singleton through RequestServices.
        var sessions = app.Services.GetRequiredService<SessionStore>();
        // Runs for every request and before the rate limiter. Each refusal writes its own response
        // and returns without calling next.
        app.Use(async (context, next) =>
        {
            // Plain HTTP is refused with 426 unless it comes from loopback. A missing remote
            // address is replaced by IPAddress.None, which is not loopback, so such requests are
            // refused too.
            if (!context.Request.IsHttps &&
                !IPAddress.IsLoopback(context.Connection.RemoteIpAddress ?? IPAddress.None))
            {
                context.Response.StatusCode = StatusCodes.Status426UpgradeRequired;
                await context.Response.WriteAsJsonAsync(new { message = "La API LAN exige HTTPS." });
                return;
            }
            // These headers are set before any branch, so every later response carries no-store
            // and nosniff, whether success, error or health.
            context.Response.Headers.CacheControl = "no-store";
            context.Response.Headers["X-Content-Type-Options"] = "nosniff";
            try
            {
                // Health is answered before terminal identification, so it works over loopback
                // HTTP and for any TLS client that completed the handshake.
                if (context.Request.Path == "/api/v1/health")
                {
                    await next();
                    return;
                }
                // Loopback HTTP has no certificate, so terminal becomes null and the request fails
                // with 401 below. Over HTTPS the certificate is looked up again, because the
                // handshake validator's result is not carried into the request.
                var terminal = context.Request.IsHttps
                    ? terminals.Find(await context.Connection.GetClientCertificateAsync(context.RequestAborted))
                    : null;
                if (terminal is null) throw new UnauthorizedAccessException();
                // The terminal id formatted with "N" (32 hex digits, no hyphens) serves as the pin
                // rate-limit partition, as part of the SQL owner strings and as the terminal
                // binding passed to session issuance.
                var terminalKey = terminal.Id.ToString("N");
                context.Items["Quarilio.TerminalKey"] = terminalKey;

                // The license is re-read on every request, so a license change takes effect
                // without a restart. Its MaxClients value is later handed to session issuance
                // through Items.
                var license = licenseService.Check("SERVER");
                var watchingSessions = context.Request.Path.StartsWithSegments("/api/v1/sessions");
                var requestToken = SessionStore.Bearer(context);
                // A bearer token that the store ties to a different terminal is rejected with 401,
                // so a token copied to another enrolled terminal cannot be used there.
                if (requestToken is not null && sessions.IsFromAnotherTerminal(requestToken, terminalKey))
                    throw new UnauthorizedAccessException();
                // An expired license still lets a client with a current
                // session continue and lets a client sign out; it never
                // permits a new sign-in.
                var resumingExpired =
                    license.State == "EXPIRED" &&
                    (!watchingSessions || !HttpMethods.IsPost(context.Request.Method)) &&
                    (requestToken is not null && sessions.Get(requestToken) is not null ||
                     watchingSessions && HttpMethods.IsDelete(context.Request.Method));
                // In the condition above, && binds tighter than ||. So an expired license lets a
                // request pass only when it is not a POST under /api/v1/sessions and it either
                // carries a token the store still resolves or is a DELETE under /api/v1/sessions.
                // Example: a GET to /api/v1/staff/tables with a live token passes. A POST to
                // /api/v1/sessions/staff is blocked even with a live token. A DELETE to
                // /api/v1/sessions/current passes even with a stale token. Any other state that is
                // not Permitted gets 403.
                if (!license.Permitted && !resumingExpired)
                {
                    context.Response.StatusCode = StatusCodes.Status403Forbidden;
                    await context.Response.WriteAsJsonAsync(new
                    {
                        message = "Activa una licencia vigente en el equipo servidor."
                    });
                    return;
                }

                // Only new sessions must prove that this terminal's client
                // is current. Existing sessions may continue until their
                // token expires.
                if (watchingSessions && HttpMethods.IsPost(context.Request.Method) &&
                    releaseChannel is not null)
                {
                    // The wait honours RequestAborted, so a client that disconnects while queued
                    // stops waiting. WaitAsync sits outside the try, so the finally releases only
                    // a permit that was actually acquired.
                    await updateGate.WaitAsync(context.RequestAborted);
                    try
                    {
                        // A check runs at most once per interval. After a verified check the next
                        // one is due 60 seconds later, after an unverified one 5 seconds later.
                        // OfflineUntil can only pull that time earlier: a verified check at time t
                        // with OfflineUntil t+20s is repeated by the first sign-in after t+20s.
                        if (DateTimeOffset.UtcNow >= checkUpdatesAfter)
                        {
                            // The current requirement is passed in. It is replaced only when the
                            // check returns a RequiredUpdate; otherwise the earlier requirement
                            // stays in force.
                            var releaseCheck = await releaseChannel.CheckAsync(requiredClientVersion);
                            if (releaseCheck.RequiredUpdate is { } required)
                                requiredClientVersion = required.Version;
                            updateVerified = releaseCheck.Verified;
                            checkUpdatesAfter = DateTimeOffset.UtcNow.AddSeconds(
                                updateVerified ? 60 : 5);
                            if (releaseCheck.OfflineUntil is { } earlier && earlier < checkUpdatesAfter)
                                checkUpdatesAfter = earlier;
                        }
                        // The comparison uses the terminal's enrolled Version, not anything in the
                        // request body. It runs before the verification test, so an outdated
                        // terminal gets 426 and a header naming the required version even when the
                        // latest check could not be verified.
                        if (terminal.Version < requiredClientVersion)
                        {
                            context.Response.Headers["Quarilio-Update-Required"] =
                                requiredClientVersion.ToString();
                            context.Response.StatusCode = StatusCodes.Status426UpgradeRequired;
                            await context.Response.WriteAsJsonAsync(new
                            {
                                message = "Actualiza QUARILIO para iniciar sesión."
                            });
                            return;
                        }
                        // While unverified, every new sign-in gets 503 until a check succeeds.
                        // Requests on existing tokens never reach this block, because it only
                        // applies to POSTs under /api/v1/sessions.
                        if (!updateVerified)
                        {
                            context.Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
                            await context.Response.WriteAsJsonAsync(new
                            {
                                message = "No se pudo verificar la versión obligatoria de QUARILIO. Reintenta cuando el canal de actualizaciones esté disponible."
                            });
                            return;
                        }
                    }
                    finally { updateGate.Release(); }
                }

                // MaxClients travels through Items because IssueAsync reads it back from there.
                // Health requests skip this line, but they never issue sessions.
                context.Items["Quarilio.MaxClients"] = license.MaxClients;
                await next();
            }
            catch (TerminalLimitException)
            {
                // A separate header on this 403 lets the client tell a terminal-limit refusal
                // apart from the license refusal above, which carries no such header.
                context.Response.Headers["Quarilio-License-Rejection"] = "terminal-limit";
                context.Response.StatusCode = StatusCodes.Status403Forbidden;
                await context.Response.WriteAsJsonAsync(new
                {
                    message = "La licencia alcanzó su cupo de terminales activas."
                });
            }
            catch (UnauthorizedAccessException)
            {
                // Only shape a response when none has been started yet.
                if (!context.Response.HasStarted)
                {
                    // Endpoints throw UnauthorizedAccessException for bad sign-in input, unknown
                    // sessions and failed logins alike, so all of them share this single 401 body.
                    context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                    await context.Response.WriteAsJsonAsync(new { message = "Acceso no autorizado." });
                }
            }
            catch (ArgumentException)
            {
                // ArgumentException also catches subclasses such as ArgumentNullException and
                // ArgumentOutOfRangeException, so those become 400 as well.
                if (!context.Response.HasStarted)
                {
                    context.Response.StatusCode = StatusCodes.Status400BadRequest;
                    await context.Response.WriteAsJsonAsync(new { message = "Solicitud inválida." });
                }
            }
            catch (SqlException)
            {
                // A dropped connection after COMMIT cannot prove whether the
                // bill exists. Never repeat a cash-yielding write blindly.
                if (!context.Response.HasStarted)
                {
                    // Any SQL failure that an endpoint does not catch itself becomes 409 rather
                    // than 500. The reconcile endpoints further down let a client look up an
                    // operation's outcome by its key before retrying it.
                    context.Response.StatusCode = StatusCodes.Status409Conflict;
                    await context.Response.WriteAsJsonAsync(new
                    {
                        message = "No se confirmó la operación en SQL. Comprueba su estado antes de repetirla."
                    });
                }
            }
            catch (InvalidOperationException)
            {
                // Exceptions of types not listed in these catch blocks are not handled here and
                // fall through to the host's default error handling.
                if (!context.Response.HasStarted)
                {
                    context.Response.StatusCode = StatusCodes.Status409Conflict;
                    await context.Response.WriteAsJsonAsync(new
                    {
                        message = "La operación no puede completarse en el estado actual."
                    });
                }
            }
        });
        // The rate limiter comes after the middleware so that the pin policy finds the terminal
        // key already in Items. It also means requests the middleware refuses never consume
        // rate-limit permits.
        app.UseRateLimiter();

        // The API mirrors the desktop services instead of reimplementing
        // business rules.
        var staff = new ServiceStaffService(cs);
        var touch = new ServiceTouchService(cs);
        var access = new InventoryAccess(cs);
        var venue = new VenueService(cs);
        var shifts = new RegisterShiftService(cs);
        var tabs = new RegisterTabService(cs);
        var refunds = new RegisterRefundService(cs);
        // Every route lives under /api/v1, the same prefix the middleware matches for health and
        // session paths.
        var api = app.MapGroup("/api/v1");
        // Health returns a fixed body without touching SQL or the license, so it only shows that
        // the process answers.
        api.MapGet("/health", () => Results.Ok(new { product = "QUARILIO Local API", status = "online" }));

        // This read-only projection lists active staff by id and name only.
        api.MapGet("/staff/directory", async (CancellationToken ct) =>
        {
            // The directory needs a terminal certificate and the auth rate limit but no session.
            // It keeps only active staff and projects each one to its id and name.
            var staffList = await staff.ListAsync(ct);
            return Results.Ok(staffList.Where(x => x.Active)
                .Select(x => new StaffDirectoryRow(x.Id, x.Name)));
        }).RequireRateLimiting("auth");

        api.MapPost("/sessions/staff", async (HttpContext context, StaffLogin request,
            CancellationToken ct) =>
        {
            // Malformed input gets the same 401 as a wrong PIN. The staff id must be positive, and
            // the PIN must be non-blank and at most 12 characters.
            if (request.StaffId <= 0 || string.IsNullOrWhiteSpace(request.Pin) || request.Pin.Length > 12)
                throw new UnauthorizedAccessException();
            // The owner string is "LAN:" followed by the 32-hex-digit terminal key.
            var owner = "LAN:" + context.Items["Quarilio.TerminalKey"]?.ToString();
            // A null result means the id and PIN did not start a session, and the endpoint answers
            // 401.
            var token = await staff.StartSessionAsync(request.StaffId, request.Pin, ct, owner);
            if (token is null) throw new UnauthorizedAccessException();
            // Staff sessions last 60 minutes. The same expiry is stored in the session and
            // returned to the client.
            var expires = DateTimeOffset.UtcNow.AddMinutes(60);
            try
            {
                var jwt = await IssueAsync(context, new ApiSession
                {
                    Kind = "staff",
                    StaffId = request.StaffId,
                    StaffSqlToken = token.Value,
                    ExpiresUtc = expires
                }, ct);
                return Results.Ok(new LoginResult(jwt, "Personal autorizado", "staff",
                    request.StaffId, expires));
            }
            catch
            {
                // Any failure after the SQL staff session started ends that session before
                // rethrowing, and the middleware's exception mapping then picks the response.
                await staff.EndSessionAsync(token.Value, ct);
                throw;
            }
        }).RequireRateLimiting("pin");

        api.MapPost("/sessions/touch", async (HttpContext context, TouchPinLogin request,
            CancellationToken ct) =>
        {
            // Touch PINs must be 4 to 12 ASCII digits. For example, "12a4" or a three-digit PIN
            // fails here with 401 before any SQL call.
            if (string.IsNullOrEmpty(request.Pin) || request.Pin.Length < 4 ||
                request.Pin.Length > 12 || request.Pin.Any(c => c is < '0' or > '9'))
                throw new UnauthorizedAccessException();
            // Unlike staff sign-in, the "LAN:" terminal string goes into the PIN lookup itself as
            // its host argument.
            var host = "LAN:" + context.Items["Quarilio.TerminalKey"]?.ToString();
            var operatorValue = await touch.LoginByPinAsync(host, request.Pin, ct);
            if (operatorValue is null) throw new UnauthorizedAccessException();
            // Touch sessions last 45 minutes.
            var expires = DateTimeOffset.UtcNow.AddMinutes(45);
            try
            {
                var jwt = await IssueAsync(context, new ApiSession
                {
                    Kind = "touch",
                    StaffId = operatorValue.Id,
                    StaffSqlToken = operatorValue.Token,
                    ExpiresUtc = expires
                }, ct);
                // Portrait is set through an object initializer, so only touch login results carry
                // it.
                return Results.Ok(new LoginResult(jwt, operatorValue.Name, "touch",
                    operatorValue.Id, expires) { Portrait = operatorValue.Portrait });
            }
            catch
            {
                // On failure the touch SQL session is logged out before the exception is rethrown.
                await touch.LogoutAsync(operatorValue.Token, ct);
                throw;
            }
        }).RequireRateLimiting("pin");
        // Touch sign-out answers 204 whether or not the store resolves the token for touch
        // revocation. The SQL logout runs before Remove, so if the logout throws, the token stays
        // in the store.
        api.MapDelete("/sessions/touch", async (HttpContext context, CancellationToken ct) =>
        {
            var bearer = SessionStore.Bearer(context) ?? throw new UnauthorizedAccessException();
            var session = sessions.GetForTouchRevocation(bearer);
            if (session is null) return Results.NoContent();
            await touch.LogoutAsync(session.StaffSqlToken, ct);
            sessions.Remove(bearer);
            return Results.NoContent();
        });

        api.MapPost("/sessions/cashier", async (HttpContext context, CashierLogin request,
            CancellationToken ct) =>
        {
            // User name must be non-blank and at most 100 characters, and the password non-empty.
            // A bad shape gets the same 401 as bad credentials.
            if (string.IsNullOrWhiteSpace(request.UserName) || request.UserName.Length > 100 ||
                string.IsNullOrEmpty(request.Password))
                throw new UnauthorizedAccessException();
            // One optional desktop connection may start the four-hour SQL
            // lease. Keep it only if JWT materialization succeeds; otherwise
            // a healthy but discarded session would exhaust its connection.
            var sqlToken = Guid.NewGuid();
            // The SQL token is generated here and handed to the login, so the server knows which
            // SQL session to revoke if a later step rejects the cashier.
            var login = await access.LoginWithRevisionAsync(
                request.UserName, request.Password, ct, sqlToken);
            var cashier = login is null ? null : login.Identity;
            // A valid login for an account that cannot currently operate the register is also
            // refused with 401, after its SQL session is revoked. A failed login leaves cashier
            // null and nothing to revoke.
            if (cashier is null || !await CashierCanOperateAsync(cashier, ct))
            {
                if (cashier is not null) await access.RevokeSqlSessionAsync(sqlToken, ct);
                throw new UnauthorizedAccessException();
            }
            // Cashier sessions last four hours. login! is safe to dereference here: a null login
            // leaves cashier null, which has already thrown above.
            var expires = DateTimeOffset.UtcNow.AddHours(4);
            var jwt = await IssueAsync(context, new ApiSession
            {
                Kind = "cashier", Identity = cashier,
                CredentialRevision = login!.CredentialRevision,
                DesktopSqlToken = sqlToken, ExpiresUtc = expires
            }, ct);
            return Results.Ok(new LoginResult(jwt, cashier.UserName, "cashier",
                cashier.UserId, expires));
        }).RequireRateLimiting("auth");

        api.MapPost("/sessions/admin", async (HttpContext context, CashierLogin request,
            CancellationToken ct) =>
        {
            if (string.IsNullOrWhiteSpace(request.UserName) || request.UserName.Length > 100 ||
                string.IsNullOrEmpty(request.Password))
                throw new UnauthorizedAccessException();
            var sqlToken = Guid.NewGuid();
            var login = await access.LoginWithRevisionAsync(
                request.UserName, request.Password, ct, sqlToken);
            // Admin sign-in needs the CanManageProducts flag on the login and then the products
            // permission check. A failure of either revokes the SQL session before the 401.
            if (login is null || !login.Identity.CanManageProducts)
            {
                if (login is not null) await access.RevokeSqlSessionAsync(sqlToken, ct);
                throw new UnauthorizedAccessException();
            }
            var admin = login.Identity;
            try { await access.RequireAsync(admin, "products", ct); }
            catch { await access.RevokeSqlSessionAsync(sqlToken, ct); throw; }
            // Admin sessions last 30 minutes.
            var expires = DateTimeOffset.UtcNow.AddMinutes(30);
            var jwt = await IssueAsync(context, new ApiSession
            {
                Kind = "admin", Identity = admin,
                CredentialRevision = login.CredentialRevision,
                DesktopSqlToken = sqlToken, ExpiresUtc = expires
            }, ct);
            return Results.Ok(new LoginResult(jwt, admin.UserName, "admin", admin.UserId, expires));
        }).RequireRateLimiting("auth");

        // Inventario validates its own permissions through the returned
        // identity; revenue and business settings still require an admin.
        api.MapPost("/sessions/inventory", async (HttpContext context, CashierLogin request,
            CancellationToken ct) =>
        {
            if (string.IsNullOrWhiteSpace(request.UserName) || request.UserName.Length > 100 ||
                string.IsNullOrEmpty(request.Password))
                throw new UnauthorizedAccessException();
            var sqlToken = Guid.NewGuid();
            var login = await access.LoginWithRevisionAsync(
                request.UserName, request.Password, ct, sqlToken);
            // A failed login throws 401 at once, with no revocation, since no identity was
            // returned.
            var identity = login?.Identity ??
                throw new UnauthorizedAccessException();
            // Sign-in needs only view rights; each inventory write below demands its own
            // permission per request.
            try { await access.RequireInventoryViewAsync(identity, ct); }
            catch { await access.RevokeSqlSessionAsync(sqlToken, ct); throw; }
            // Inventory sessions last one hour.
            var expires = DateTimeOffset.UtcNow.AddHours(1);
            var jwt = await IssueAsync(context, new ApiSession
            {
                Kind = "inventory", Identity = identity,
                CredentialRevision = login!.CredentialRevision,
                DesktopSqlToken = sqlToken, ExpiresUtc = expires
            }, ct);
            return Results.Ok(new LoginResult(jwt, identity.UserName, "inventory",
                identity.UserId, expires));
        }).RequireRateLimiting("auth");
        // Signs out a session of any kind. Staff sessions end their staff SQL session, any session
        // with a non-empty desktop token revokes it, and the token leaves the store last. A token
        // the store no longer resolves still gets 204.
        api.MapDelete("/sessions/current", async (HttpContext context, CancellationToken ct) =>
        {
            var bearer = SessionStore.Bearer(context) ?? throw new UnauthorizedAccessException();
            var session = sessions.GetForCurrentRevocation(bearer);
            if (session is null) return Results.NoContent();
            if (session.Kind == "staff")
                await staff.EndSessionAsync(session.StaffSqlToken, ct);
            if (session.DesktopSqlToken != Guid.Empty)
                await access.RevokeSqlSessionAsync(session.DesktopSqlToken, ct);
            sessions.Remove(bearer);
            return Results.NoContent();
        });

        api.MapGet("/staff/touch/tables", async (HttpContext context, CancellationToken ct) =>
        {
            // Each touch endpoint rebuilds a TouchOperator from the session with an empty name, so
            // only the staff id and SQL token reach the touch service.
            var session = sessions.Require(context, "touch");
            var rows = await touch.AvailableAsync(
                new TouchOperator(session.StaffId, "", session.StaffSqlToken), ct);
            return Results.Ok(rows);
        });
        api.MapGet("/staff/touch/menu", async (HttpContext context, CancellationToken ct) =>
        {
            var session = sessions.Require(context, "touch");
            var products = await touch.MenuAsync(
                new TouchOperator(session.StaffId, "", session.StaffSqlToken), ct);
            // The browser only learns whether a photo exists; the file path
            // stays on the server.
            return Results.Ok(products.Select(x => new TouchMenuRow(
                x.Id, x.Name, x.Category, x.Price, x.SizeMl,
                !string.IsNullOrWhiteSpace(x.PhotoPath), x.Barcode)));
        });
        // The photo route re-reads the operator's menu, so only a product present in that menu can
        // have its photo served. Ids of 0 or below return 404 without any SQL.
        api.MapGet("/staff/touch/menu/{productId:int}/photo",
            async (HttpContext context, int productId, CancellationToken ct) =>
        {
            var session = sessions.Require(context, "touch");
            if (productId <= 0) return Results.NotFound();
            var operatorValue = new TouchOperator(session.StaffId, "", session.StaffSqlToken);
            var products = await touch.MenuAsync(operatorValue, ct);
            var product = products.FirstOrDefault(x => x.Id == productId);
            // An unset or blank photo-root variable makes every photo request return 404.
            var root = Environment.GetEnvironmentVariable("QUARILIO_TOUCH_PHOTO_ROOT");
            if (product is null || string.IsNullOrWhiteSpace(product.PhotoPath) ||
                string.IsNullOrWhiteSpace(root))
                return Results.NotFound();

            // Serve only files under the configured photo root: require the
            // current catalog row, validate the root boundary and every
            // parent directory for a reparse point, then return pixels only.
            var absoluteRoot = Path.GetFullPath(root);
            var fullFile = Path.GetFullPath(product.PhotoPath);
            var separator = Path.DirectorySeparatorChar;
            // The root gets exactly one trailing separator before the prefix test, so a sibling
            // folder that shares the prefix does not match. Example: root C:\Photos becomes
            // C:\Photos\; C:\Photos\beer.png starts with it, but C:\PhotosOld\beer.png does not.
            // Case is ignored, and only existing .png, .jpg, .jpeg and .bmp files pass.
            var comparableRoot = Path.TrimEndingDirectorySeparator(absoluteRoot) + separator;
            if (!fullFile.StartsWith(comparableRoot, StringComparison.OrdinalIgnoreCase) ||
                !new[] { ".png", ".jpg", ".jpeg", ".bmp" }.Contains(
                    Path.GetExtension(fullFile), StringComparer.OrdinalIgnoreCase) ||
                !File.Exists(fullFile))
                return Results.NotFound();
            // Walks upward from the file's folder and checks each folder for a reparse point,
            // including the root itself, which is tested before the break. Any linked folder on
            // the way yields 404.
            for (var parent = Path.GetDirectoryName(fullFile); parent is not null;
                 parent = Path.GetDirectoryName(parent))
            {
                if ((File.GetAttributes(parent) & FileAttributes.ReparsePoint) != 0)
                    return Results.NotFound();
                if (string.Equals(Path.TrimEndingDirectorySeparator(parent),
                    Path.TrimEndingDirectorySeparator(absoluteRoot),
                    StringComparison.OrdinalIgnoreCase)) break;
            }
            // The file itself must not be a reparse point and must hold from 1 to 4,000,000 bytes.
            // This also bounds the whole-file read below.
            var info = new FileInfo(fullFile);
            if ((info.Attributes & FileAttributes.ReparsePoint) != 0 ||
                info.Length > 4_000_000 || info.Length == 0)
                return Results.NotFound();

            var bytes = await File.ReadAllBytesAsync(fullFile, ct);
            // The extension was already limited to four values above: .png and .bmp map directly,
            // and both .jpg and .jpeg fall through to image/jpeg.
            var contentType = Path.GetExtension(fullFile).ToLowerInvariant() switch
            {
                ".png" => "image/png",
                ".bmp" => "image/bmp",
                _ => "image/jpeg"
            };
            return Results.File(bytes, contentType);
        });

        api.MapPost("/staff/touch/tables", async (HttpContext context,
            TouchOpenTableRequest request, CancellationToken ct) =>
        {
            var session = sessions.Require(context, "touch");
            // The label and alias go straight to the touch service, which returns the new table
            // id.
            var id = await touch.OpenTableAsync(
                new TouchOperator(session.StaffId, "", session.StaffSqlToken),
                request.Label, request.Alias, ct);
            return Results.Ok(new { id });
        });
        // The table revision gates the bottle link; a stale tablet cannot
        // overwrite a newer binding.
        api.MapPost("/staff/touch/tables/{id:long}/bottle",
            async (HttpContext context, long id, TouchBottleRequest request,
            CancellationToken ct) =>
        {
            // SQL errors numbered 54952 through 54955 inclusive become 409 with the SQL message as
            // the body. Any other SqlException reaches the middleware's generic 409.
            var session = sessions.Require(context, "touch");
            try
            {
                var link = await touch.ScanBottleAsync(new TouchOperator(session.StaffId, "",
                    session.StaffSqlToken), id, request.ExpectedVersion, request.Code,
                    request.Detach, ct);
                return Results.Ok(link);
            }
            catch (SqlException ex) when (ex.Number >= 54_952 && ex.Number <= 54_955)
            {
                return Results.Conflict(new { message = ex.Message });
            }
        });
        api.MapPatch("/staff/touch/tables/{id:long}/alias",
            async (HttpContext context, long id, TouchAliasRequest request,
            CancellationToken ct) =>
        {
            var session = sessions.Require(context, "touch");
            // The reply is a fixed updated flag; failures surface as exceptions mapped by the
            // middleware.
            await touch.SetCustomerAliasAsync(
                new TouchOperator(session.StaffId, "", session.StaffSqlToken),
                id, request.Alias, ct);
            return Results.Ok(new { updated = true });
        });
        // The receiving operator's PIN selects the destination; the service
        // resolves it server-side.
        api.MapPost("/staff/touch/tables/{id:long}/transfer",
            async (HttpContext context, long id, TouchTransferRequest request,
            CancellationToken ct) =>
        {
            // The transfer is refused with 401 unless the table id is positive, the operation key
            // is set, the expected version is at least 1 and the receiver PIN is 4 to 12 ASCII
            // digits.
            var session = sessions.Require(context, "touch");
            if (id <= 0 || request.OperationKey == Guid.Empty ||
                request.ExpectedVersion < 1 ||
                string.IsNullOrEmpty(request.ReceiverPin) ||
                request.ReceiverPin.Length < 4 || request.ReceiverPin.Length > 12 ||
                request.ReceiverPin.Any(c => c is < '0' or > '9'))
                throw new UnauthorizedAccessException();
            // The transfer passes the terminal string as host and uses the auth policy, so
            // receiver PIN attempts share the six-per-minute limit of the caller's IP.
            var host = "LAN:" + context.Items["Quarilio.TerminalKey"]?.ToString();
            var version = await touch.TransferByReceiverPinAsync(
                request.OperationKey,
                new TouchOperator(session.StaffId, "", session.StaffSqlToken),
                id, request.ExpectedVersion, request.ReceiverPin, host, ct);
            return Results.Ok(new { version });
        }).RequireRateLimiting("auth");
        api.MapGet("/staff/touch/tables/{id:long}/detail",
            async (HttpContext context, long id, CancellationToken ct) =>
        {
            var session = sessions.Require(context, "touch");
            return Results.Ok(await touch.DetailAsync(
                new TouchOperator(session.StaffId, "", session.StaffSqlToken), id, ct));
        });
        api.MapGet("/staff/touch/tables/{id:long}/mini-close",
            async (HttpContext context, long id, CancellationToken ct) =>
        {
            var session = sessions.Require(context, "touch");
            // Mini-close for touch calls the staff service with the touch session's id and SQL
            // token.
            var receipt = await staff.MiniCloseAsync(session.StaffId, session.StaffSqlToken, id, ct);
            return Results.Ok(receipt);
        });
        // A stale account version is reported as a conflict.
        api.MapPost("/staff/touch/tables/{id:long}/request-payment",
            async (HttpContext context, long id, TouchPaymentRequest request,
            CancellationToken ct) =>
        {
            var session = sessions.Require(context, "touch");
            try
            {
                var receipt = await touch.RequestPaymentAsync(new TouchOperator(
                    session.StaffId, "", session.StaffSqlToken),
                    id, request.ExpectedVersion, ct);
                return Results.Ok(receipt);
            }
            catch (SqlException ex) when (ex.Number == 54978)
            {
                // Only error number 54978 gets this bare 409 with the stale-account header; other
                // SQL errors reach the middleware.
                context.Response.Headers["Quarilio-Order-Rejection"] = "stale-account";
                return Results.StatusCode(StatusCodes.Status409Conflict);
            }
        });
        api.MapPost("/staff/touch/tables/{id:long}/products",
            async (HttpContext context, long id, AddLineRequest request,
            CancellationToken ct) =>
        {
            // Besides the single unit, the table and product ids must be positive, the key set and
            // the expected version at least 1. ServingMl must be non-negative with no more than
            // three decimals: 44.125 passes, while 44.1251 fails because Math.Round gives 44.125.
            // Violations throw ArgumentException, which the middleware turns into 400.
            var session = sessions.Require(context, "touch");
            // A touch always adds exactly one unit.
            if (id <= 0 || request.OperationKey == Guid.Empty ||
                request.ExpectedVersion < 1 ||
                request.ProductId <= 0 || request.Quantity != 1 ||
                request.ServingMl < 0 || Math.Round(request.ServingMl, 3) != request.ServingMl)
                throw new ArgumentException("Un toque corresponde a una sola unidad.");
            try
            {
                var version = await touch.AddTouchAsync(request.OperationKey,
                    new TouchOperator(session.StaffId, "", session.StaffSqlToken),
                    id, request.ExpectedVersion, request.ProductId, request.Quantity,
                    request.ServingMl, ct);
                return Results.Ok(new { version });
            }
            catch (TouchPaymentPendingException)
            {
                // Each service exception becomes 409 with its own rejection header value,
                // payment-pending or out-of-stock, so the client can choose its message without
                // parsing a body.
                context.Response.Headers["Quarilio-Order-Rejection"] = "payment-pending";
                return Results.StatusCode(StatusCodes.Status409Conflict);
            }
            catch (TouchProductUnavailableException)
            {
                context.Response.Headers["Quarilio-Order-Rejection"] = "out-of-stock";
                return Results.StatusCode(StatusCodes.Status409Conflict);
            }
        });
        api.MapPost("/staff/touch/orders/confirm",
            async (HttpContext context, CancellationToken ct) =>
        {
            var session = sessions.Require(context, "touch");
            // Confirm passes only the operator; neither a table nor a version comes from the
            // request.
            await touch.ConfirmDraftsAsync(
                new TouchOperator(session.StaffId, "", session.StaffSqlToken), ct);
            return Results.Ok(new { version = 0 });
        });
        api.MapPost("/staff/touch/tables/{id:long}/lines/{lineId:long}/remove",
            async (HttpContext context, long id, long lineId,
            TouchRemoveDraftRequest request, CancellationToken ct) =>
        {
            var session = sessions.Require(context, "touch");
            // Draft removal carries the operation key and expected version like the other touch
            // writes, and it returns the new version.
            var version = await touch.RemoveDraftAsync(request.OperationKey,
                new TouchOperator(session.StaffId, "", session.StaffSqlToken),
                id, lineId, request.ExpectedVersion, ct);
            return Results.Ok(new { version });
        });
        // Lets a client recover the outcome of an order by its retry key.
        api.MapGet("/staff/touch/orders/{operationKey:guid}",
            async (HttpContext context, Guid operationKey, CancellationToken ct) =>
        {
            var session = sessions.Require(context, "touch");
            var outcome = await touch.OrderOutcomeAsync(
                new TouchOperator(session.StaffId, "", session.StaffSqlToken), operationKey, ct);
            // A null outcome is answered with 204 rather than 404.
            return outcome is null ? Results.NoContent() : Results.Ok(outcome);
        });

        api.MapGet("/staff/menu", async (HttpContext context, CancellationToken ct) =>
        {
            // The menu needs a valid staff session, but its token is not passed to the service.
            sessions.Require(context, "staff");
            return Results.Ok(await staff.MenuAsync(ct));
        });
        api.MapGet("/staff/tables", async (HttpContext context, CancellationToken ct) =>
        {
            var session = sessions.Require(context, "staff");
            return Results.Ok(await staff.TablesAsync(session.StaffId, session.StaffSqlToken, ct));
        });
        api.MapPost("/staff/tables", async (HttpContext context, OpenTableRequest request,
            CancellationToken ct) =>
        {
            var session = sessions.Require(context, "staff");
            // Table labels must be non-blank and at most 80 characters.
            if (string.IsNullOrWhiteSpace(request.Label) || request.Label.Length > 80)
                throw new ArgumentException();
            var id = await staff.OpenTableAsync(session.StaffId, session.StaffSqlToken,
                request.Label, ct);
            return Results.Ok(new { id });
        });
        api.MapPost("/staff/tables/{id:long}/lines", async (HttpContext context, long id,
            AddLineRequest request, CancellationToken ct) =>
        {
            var session = sessions.Require(context, "staff");
            // Staff lines accept 1 to 10,000 units, unlike touch lines. The key, version and
            // three-decimal ServingMl rules are the same as for touch lines.
            if (request.OperationKey == Guid.Empty || request.ExpectedVersion < 1 ||
                request.ProductId <= 0 || request.Quantity < 1 || request.Quantity > 10_000 ||
                request.ServingMl < 0 || Math.Round(request.ServingMl, 3) != request.ServingMl)
                throw new ArgumentException();
            var version = await staff.AddLineAsync(request.OperationKey,
                session.StaffId, session.StaffSqlToken, id, request.ExpectedVersion,
                request.ProductId, request.Quantity, request.ServingMl, ct);
            return Results.Ok(new { version });
        });
        api.MapGet("/staff/tables/{id:long}/mini-close", async (HttpContext context,
            long id, CancellationToken ct) =>
        {
            var session = sessions.Require(context, "staff");
            var receipt = await staff.MiniCloseAsync(session.StaffId, session.StaffSqlToken, id, ct);
            return Results.Ok(receipt);
        });
        api.MapGet("/staff/earnings", async (HttpContext context, CancellationToken ct) =>
        {
            var session = sessions.Require(context, "staff");
            // The window is the 30 days up to now in UTC. The staff call passes null where the
            // admin report passes the administrator's id, and the admin call passes null for the
            // SQL token.
            var now = DateTime.UtcNow;
            return Results.Ok(await staff.CompensationReportAsync(
                session.StaffId, session.StaffSqlToken, null, now.AddDays(-30), now, ct));
        });

        api.MapGet("/staff/venue/board", async (HttpContext context, CancellationToken ct) =>
        {
            var session = sessions.Require(context, "staff");
            return Results.Ok(await venue.BoardAsync(session.StaffId, session.StaffSqlToken, ct));
        });
        api.MapGet("/staff/venue/reservations",
            async (HttpContext context, CancellationToken ct) =>
        {
            var session = sessions.Require(context, "staff");
            return Results.Ok(await venue.ReservationsAsync(
                session.StaffId, session.StaffSqlToken, ct));
        });
        api.MapPost("/staff/venue/reservations", async (HttpContext context,
            ReserveRequest request, CancellationToken ct) =>
        {
            var session = sessions.Require(context, "staff");
            // Requires a positive table, a customer name of at most 150 characters, 1 to 100
            // guests, an optional phone of up to 40 characters and notes of up to 500. Deposit and
            // minimum spend must be non-negative with at most two decimals: 25.50 passes, 25.505
            // fails. Start and end times are passed on without checks here.
            if (request.TableId <= 0 || string.IsNullOrWhiteSpace(request.Customer) ||
                request.Customer.Length > 150 || request.Guests is < 1 or > 100 ||
                request.Phone?.Length > 40 || request.Notes?.Length > 500 ||
                request.DepositRequired < 0 || request.MinimumSpend < 0 ||
                Math.Round(request.DepositRequired, 2) != request.DepositRequired ||
                Math.Round(request.MinimumSpend, 2) != request.MinimumSpend)
                throw new ArgumentException();
            var id = await venue.ReserveAsync(session.StaffId, session.StaffSqlToken,
                request.TableId, request.Customer, request.Phone, request.StartUtc,
                request.EndUtc, request.Guests, request.Notes, request.DepositRequired,
                request.MinimumSpend, ct);
            return Results.Ok(new { id });
        });
        api.MapPatch("/staff/venue/reservations/{id:long}/status",
            async (HttpContext context, long id, ReservationStatusRequest request,
                CancellationToken ct) =>
            {
                var session = sessions.Require(context, "staff");
                // The client sends both the status it saw and the one it wants, and the venue
                // service receives both.
                await venue.ChangeStatusAsync(session.StaffId, session.StaffSqlToken,
                    id, request.Expected, request.Next, ct);
                return Results.NoContent();
            });

        api.MapGet("/inventory/stock", async (HttpContext context, CancellationToken ct) =>
        {
            // Stock reads need an inventory or admin session with current credentials and view
            // rights, then run under that session's desktop SQL token.
            await RequireInventoryAsync(context, permission: null, ct);
            return Results.Ok(await new InventoryReadService(cs, InventorySession(context))
                .OverviewAsync(ct));
        });
        api.MapGet("/inventory/movements",
            async (HttpContext context, int? limit, CancellationToken ct) =>
        {
            await RequireInventoryAsync(context, permission: null, ct);
            // Without a limit query value, 100 is requested; a given value is passed on as it
            // stands.
            return Results.Ok(await new InventoryReadService(cs, InventorySession(context))
                .MovementsAsync(limit ?? 100, ct));
        });
        api.MapGet("/inventory/alerts", async (HttpContext context, CancellationToken ct) =>
        {
            var identity = await RequireInventoryAsync(context, permission: null, ct);
            // Alerts are read with the fixed arguments 5m and 30 as they stand.
            return Results.Ok(await new InventoryOperations(cs, identity,
                InventorySession(context)).AlertsAsync(5m, 30, ct));
        });
        api.MapPost("/inventory/lots", async (HttpContext context, InventoryLotRequest request,
            CancellationToken ct) =>
        {
            var identity = await RequireInventoryAsync(context, "receive", ct);
            // A lot must have a positive product and more than 0 and at most 1,000,000,000 units
            // with at most three decimals. The permission check runs first, so an unauthorised
            // caller gets 401 before any input error.
            if (request.OperationKey == Guid.Empty || request.ProductId <= 0 ||
                request.Units <= 0 || request.Units > 1_000_000_000m ||
                Math.Round(request.Units, 3) != request.Units)
                throw new ArgumentException();
            var applied = await new InventoryOperations(
                cs, identity, InventorySession(context))
                .ReceiveLotAsync(request.ProductId, request.Units, request.Expiry,
                    identity.UserName, request.OperationKey, ct);
            return Results.Ok(new { applied });
        });
        // A network timeout may hide whether a reply was lost or stock was
        // never applied. These read-only checks let the same operation key
        // verify its outcome.
        api.MapPost("/inventory/lots/reconcile",
            async (HttpContext context, InventoryReceiptReconcileRequest request,
                CancellationToken ct) =>
        {
            // Receipt reconciliation needs only view rights. It passes the caller's user name
            // together with key, product and units.
            var identity = await RequireInventoryAsync(context, null, ct);
            var result = await new InventoryReceiptReconciliationService(
                cs, InventorySession(context))
                .CheckAsync(request.OperationKey, request.ProductId, request.Units,
                    identity.UserName, ct);
            return Results.Ok(result);
        });
        api.MapPost("/inventory/operations/reconcile",
            async (HttpContext context, InventoryOperationReconcileRequest request,
                CancellationToken ct) =>
        {
            // COUNT needs adjust, while OPEN and SHOT need bottles. Any other kind, including
            // null, gets 400 before the session is even examined.
            var permission = request.Kind == "COUNT" ? "adjust"
                : request.Kind is "OPEN" or "SHOT" ? "bottles" : null;
            if (permission is null) throw new ArgumentException();
            var identity = await RequireInventoryAsync(context, permission, ct);
            var result = await new InventoryOperationReconciliationService(
                cs, InventorySession(context))
                .CheckAsync(request.OperationKey, request.ProductId, request.Kind,
                    request.Amount, identity.UserName, ct);
            return Results.Ok(result);
        });
        api.MapPost("/inventory/count", async (HttpContext context,
            InventoryCountRequest request, CancellationToken ct) =>
        {
            var identity = await RequireInventoryAsync(context, "adjust", ct);
            // Counted units may be zero but not negative, with at most three decimals.
            if (request.OperationKey == Guid.Empty || request.ProductId <= 0 ||
                request.CountedUnits < 0 ||
                Math.Round(request.CountedUnits, 3) != request.CountedUnits)
                throw new ArgumentException();
            var applied = await new InventoryOperations(
                cs, identity, InventorySession(context))
                .ReconcileSealedCountAsync(request.ProductId, request.CountedUnits,
                    identity.UserName, request.OperationKey, ct);
            return Results.Ok(new { applied });
        });
        api.MapPost("/inventory/bottles/open", async (HttpContext context,
            InventoryBottleRequest request, CancellationToken ct) =>
        {
            var identity = await RequireInventoryAsync(context, "bottles", ct);
            // Opening a bottle needs only a set operation key and a positive product id.
            if (request.OperationKey == Guid.Empty || request.ProductId <= 0)
                throw new ArgumentException();
            var applied = await new InventoryOperations(
                cs, identity, InventorySession(context))
                .OpenBottleAsync(request.ProductId, identity.UserName, request.OperationKey, ct);
            return Results.Ok(new { applied });
        });
        api.MapPost("/inventory/bottles/shot", async (HttpContext context,
            InventoryShotRequest request, CancellationToken ct) =>
        {
            var identity = await RequireInventoryAsync(context, "bottles", ct);
            // The shot volume must be positive with at most three decimals.
            if (request.OperationKey == Guid.Empty || request.ProductId <= 0 ||
                request.Milliliters <= 0 ||
                Math.Round(request.Milliliters, 3) != request.Milliliters)
                throw new ArgumentException();
            var applied = await new InventoryOperations(
                cs, identity, InventorySession(context))
                .ConsumeShotAsync(request.ProductId, request.Milliliters, identity.UserName,
                    request.OperationKey, ct);
            return Results.Ok(new { applied });
        });

        api.MapGet("/cashier/shift/current", async (HttpContext context, CancellationToken ct) =>
        {
            // Every cashier endpoint goes through RequireCashierAsync, which queries SQL on each
            // call before the endpoint's own work.
            var cashier = await RequireCashierAsync(context, ct);
            var id = await new RegisterCashierSessionService(cs, InventorySession(context))
                .GetOpenShiftAsync(cashier.UserId, ct);
            return Results.Ok(new { id });
        });
        api.MapPost("/cashier/shift/open", async (HttpContext context, ShiftOpenRequest request,
            CancellationToken ct) =>
        {
            var cashier = await RequireCashierAsync(context, ct);
            // Opening cash must be non-negative with at most two decimals: 100.00 passes, 100.001
            // fails. The desktop token comes from resolving the same cashier session a second
            // time.
            if (request.OperationKey == Guid.Empty || request.OpeningCash < 0 ||
                Math.Round(request.OpeningCash, 2) != request.OpeningCash)
                throw new ArgumentException();
            var id = await shifts.OpenAsync(request.OperationKey, cashier.UserId, cashier.UserName,
                request.OpeningCash, ct,
                sessions.Require(context, "cashier").DesktopSqlToken);
            return Results.Ok(new { id });
        });
        api.MapPost("/cashier/shift/close", async (HttpContext context, ShiftCloseRequest request,
            CancellationToken ct) =>
        {
            var cashier = await RequireCashierAsync(context, ct);
            // The shift id, counted cash and note are passed as received, together with the
            // session's desktop token.
            var result = await shifts.CloseAsync(request.OperationKey, request.ShiftId,
                cashier.UserId, cashier.UserName, request.CountedCash, request.Note, ct,
                sessions.Require(context, "cashier").DesktopSqlToken);
            return Results.Ok(result);
        });
        api.MapGet("/cashier/shift/closed", async (HttpContext context, long? beforeId,
            CancellationToken ct) =>
        {
            await RequireCashierAsync(context, ct);
            // Closed shifts are read page by page using the optional beforeId.
            var rows = await shifts.ClosedShiftsAsync(beforeId, ct, InventorySession(context));
            return Results.Ok(rows);
        });
        api.MapGet("/cashier/waitresses", async (HttpContext context, CancellationToken ct) =>
        {
            await RequireCashierAsync(context, ct);
            var rows = await new RegisterCashierReadService(cs, InventorySession(context))
                .WaitressesAsync(ct);
            return Results.Ok(rows);
        });
        api.MapGet("/cashier/tables", async (HttpContext context, string? waitress,
            CancellationToken ct) =>
        {
            await RequireCashierAsync(context, ct);
            var rows = await new RegisterCashierReadService(cs, InventorySession(context))
                .TablesAsync(waitress, ct);
            return Results.Ok(rows);
        });
        api.MapGet("/cashier/tabs/{id:long}", async (HttpContext context, long id,
            CancellationToken ct) =>
        {
            await RequireCashierAsync(context, ct);
            return Results.Ok(await new RegisterTabService(cs, InventorySession(context))
                .GetAsync(id, ct));
        });
        api.MapPost("/cashier/tabs/{id:long}/pay", async (HttpContext context, long id,
            PayRequest request, CancellationToken ct) =>
        {
            // Unauthorized, argument and confirmed SQL rejections are caught here, so they answer
            // 409 with a numeric rejection header instead of the middleware's 401 or 400. Other
            // SQL errors still reach the middleware's generic 409.
            try
            {
                var cashier = await RequireCashierAsync(context, ct);
                var sessionToken = InventorySession(context);
                DiscountApproval? discountApproval = null;
                // A zero discount skips approval entirely. A negative discount or a blank discount
                // password is refused with code 54961 before any SQL.
                if (request.DiscountAmount != 0m)
                {
                    if (request.DiscountAmount < 0 ||
                        string.IsNullOrWhiteSpace(request.DiscountPassword))
                        return PaymentRejected(context, 54961);
                    // The approval is bound to the same key, tab, version, shift, amount, method,
                    // paid total and session token as the payment that follows.
                    var authorization = new DiscountAuthorization(request.OperationKey, id,
                        request.ExpectedVersion, request.ShiftId, request.DiscountAmount,
                        request.PaymentMethod, request.Paid, sessionToken);
                    discountApproval = await access.ApproveDiscountAsync(cashier.UserId,
                        cashier.UserName, request.DiscountPassword, authorization, ct);
                    if (discountApproval is null)
                        return PaymentRejected(context, 54961);
                }
                // Without a discount the approval token passed here is null.
                var saleId = await tabs.PayAsync(request.OperationKey, id, request.ExpectedVersion,
                    request.ShiftId, cashier.UserId, cashier.UserName, request.PaymentMethod,
                    request.Paid, ct, request.CashAmount, request.CardAmount,
                    request.ZelleAmount, request.ZelleReference, request.DiscountAmount,
                    discountApproval?.Token, sessionToken);
                return Results.Ok(new { saleId });
            }
            catch (UnauthorizedAccessException)
            {
                // The header carries 54607 for an unauthorised caller and 51300 for bad arguments,
                // so all refusals share one numeric header format.
                return PaymentRejected(context, 54607);
            }
            catch (ArgumentException)
            {
                return PaymentRejected(context, 51300);
            }
            catch (SqlException ex) when (RegisterPaymentFailure.IsConfirmedRejection(ex))
            {
                return PaymentRejected(context, ex.Number);
            }
        });
        api.MapPost("/cashier/reconcile", async (HttpContext context, ReconcileRequest request,
            CancellationToken ct) =>
        {
            var cashier = await RequireCashierAsync(context, ct);
            var result = await new RegisterPaymentReconciliationService(cs, InventorySession(context))
                .CheckAsync(request.OperationKey, request.TabId, cashier.UserId, ct);
            return Results.Ok(result);
        });
        api.MapGet("/cashier/receipt/{id:long}", async (HttpContext context, long id,
            CancellationToken ct) =>
        {
            await RequireCashierAsync(context, ct);
            var receipt = await new RegisterCashierReadService(cs, InventorySession(context))
                .ReceiptAsync(id, ct);
            return Results.Ok(new { receipt });
        });
        // Receipt details of a saved sale, for reprinting on the terminal.
        api.MapGet("/cashier/receipt/{id:long}/details", async (HttpContext context, long id,
            CancellationToken ct) =>
        {
            await RequireCashierAsync(context, ct);
            return Results.Ok(await new RegisterCashierReadService(
                cs, InventorySession(context)).ReceiptDetailsAsync(id, ct));
        });
        api.MapGet("/cashier/refunds/{saleId:long}/bottle",
            async (HttpContext context, long saleId, string barcode, CancellationToken ct) =>
        {
            await RequireCashierAsync(context, ct);
            var match = await new BottleTrackingService(cs, InventorySession(context))
                .MatchAsync(saleId, BottleTrackingService.NormalizeCode(barcode));
            return Results.Ok(new { match });
        });
        api.MapPost("/cashier/refunds", async (HttpContext context, RefundRequest request,
            CancellationToken ct) =>
        {
            // Declared outside the try so the later steps can use the resolved cashier and token.
            InventoryIdentity cashier;
            Guid cashierToken;
            // The scoped authorization is issued by the cashier terminal's
            // desktop SQL session. Resolve it before making any other choice.
            try
            {
                // Both session lookups throw UnauthorizedAccessException, which is answered with
                // reason session rather than the middleware's 401.
                cashier = await RequireCashierAsync(context, ct);
                cashierToken = sessions.Require(context, "cashier").DesktopSqlToken;
            }
            catch (UnauthorizedAccessException) { return RefundRejected(context, "session"); }
            // All inputs are checked before any SQL. Amounts must be non-negative with at most two
            // decimals and a positive total, so Cash 0, Card 0, Zelle 0 is refused. The reason may
            // be at most 400 characters and the supervisor name at most 100. Every failure is 409
            // with reason request.
            if (request.OperationKey == Guid.Empty || request.SaleId <= 0 || request.ShiftId <= 0 ||
                request.Cash < 0 || request.Card < 0 || request.Zelle < 0 ||
                request.Cash + request.Card + request.Zelle <= 0 ||
                Math.Round(request.Cash, 2) != request.Cash ||
                Math.Round(request.Card, 2) != request.Card ||
                Math.Round(request.Zelle, 2) != request.Zelle ||
                request.SaleLineId <= 0 || string.IsNullOrWhiteSpace(request.Reason) ||
                request.Reason.Length > 400 || string.IsNullOrWhiteSpace(request.SupervisorUserName) ||
                request.SupervisorUserName.Length > 100 ||
                string.IsNullOrWhiteSpace(request.SupervisorPassword))
                return RefundRejected(context, "request");

            string barcode;
            // A barcode that NormalizeCode rejects with ArgumentException is also reported with
            // reason request.
            try { barcode = BottleTrackingService.NormalizeCode(request.ProductBarcode); }
            catch (ArgumentException) { return RefundRejected(context, "request"); }
            // This explicit preflight keeps every refund behind the
            // cashier's server-owned open shift.
            try
            {
                // An UnauthorizedAccessException from the open-shift check is reported with reason
                // shift.
                await new RegisterCashierSessionService(cs, InventorySession(context))
                    .RequireOpenShiftAsync(cashier.UserId, request.ShiftId, ct);
            }
            catch (UnauthorizedAccessException) { return RefundRejected(context, "shift"); }

            // The supervisor gets a fresh SQL session token. The login receives a
            // RefundAuthorization scoped to this operation, sale, cashier, amounts, barcode and
            // sale line, and RefundAsync then uses both tokens.
            var supervisorToken = Guid.NewGuid();
            try
            {
                var login = await access.LoginWithRevisionAsync(request.SupervisorUserName,
                    request.SupervisorPassword, ct, supervisorToken,
                    new RefundAuthorization(request.OperationKey, request.SaleId,
                        cashier.UserId, request.Cash, request.Card, request.Zelle, barcode,
                        request.SaleLineId));
                // A null supervisor login is reported with reason credentials.
                if (login is null) return RefundRejected(context, "credentials");
                var supervisor = login.Identity;
                // The reason is trimmed before it is stored; the length check above used the
                // untrimmed text.
                var id = await refunds.RefundAsync(new RegisterRefundRequest(request.OperationKey,
                    request.SaleId, request.ShiftId, cashier.UserId, cashier.UserName,
                    supervisor.UserId, supervisor.UserName, request.Cash, request.Card,
                    request.Reason.Trim())
                {
                    CashierSession = cashierToken,
                    SupervisorSession = supervisorToken,
                    ProductBarcode = barcode,
                    SaleLineId = request.SaleLineId,
                    Zelle = request.Zelle
                }, ct);
                return Results.Ok(new { id });
            }
            catch (SqlException ex) when (ex.Errors.Count > 0 &&
                ex.Errors.Cast<SqlError>().All(e =>
                    e.Class < 20 &&
                    e.Number is 1205 or 51301 or 51302 or 51303 or 51304 or 51305 or
                        51306 or 51307 or 51905 or 54607 or 54957 or 54982))
            {
                // The filter accepts only exceptions whose errors all have a severity class below
                // 20 and a number from the fixed list. ex.Number is the first error's number:
                // 51304 maps to credentials, 51305 to shift, and every other listed number to
                // refund. Any other SqlException escapes to the middleware's generic 409.
                return RefundRejected(context, ex.Number switch
                {
                    51304 => "credentials",
                    51305 => "shift",
                    _ => "refund"
                });
            }
        }).RequireRateLimiting("auth");
        api.MapPost("/cashier/refunds/reconcile", async (HttpContext context,
            RefundReconcileRequest request, CancellationToken ct) =>
        {
            var cashier = await RequireCashierAsync(context, ct);
            // Refund reconciliation is scoped to the calling cashier's id together with the key,
            // sale and shift.
            var result = await new RegisterRefundReconciliationService(cs,
                    InventorySession(context))
                .CheckAsync(request.OperationKey, request.SaleId, request.ShiftId,
                    cashier.UserId, ct);
            return Results.Ok(result);
        });
        api.MapGet("/cashier/shift/{id:long}/summary", async (HttpContext context, long id,
            CancellationToken ct) =>
        {
            var cashier = await RequireCashierAsync(context, ct);
            // The summary is served only while the shift is still open for this cashier. The
            // closing receipt below has no such check and answers 404 when the service returns
            // null.
            await new RegisterCashierSessionService(cs, InventorySession(context))
                .RequireOpenShiftAsync(cashier.UserId, id, ct);
            var summary = await new RegisterRefundService(cs, InventorySession(context))
                .SummaryAsync(id, ct);
            return Results.Ok(summary);
        });
        api.MapGet("/cashier/shift/{id:long}/closing-receipt", async (HttpContext context, long id,
            CancellationToken ct) =>
        {
            var cashier = await RequireCashierAsync(context, ct);
            var receipt = await new RegisterRefundService(cs, InventorySession(context))
                .ClosingReceiptAsync(id, cashier.UserId, cashier.UserName, ct);
            return receipt is null ? Results.NotFound() : Results.Ok(receipt);
        });

        api.MapGet("/reports", async (HttpContext context, DateTime fromUtc, DateTime toUtc,
            CancellationToken ct) =>
        {
            // Admin endpoints re-run RequireAdminAsync on every call, so changed credentials or a
            // removed products permission stop an existing admin token at its next request.
            var admin = await RequireAdminAsync(context, ct);
            var report = await new ReportsService(cs, InventorySession(context))
                .ReadAsync(admin.UserId, fromUtc, toUtc, ct);
            return Results.Ok(report);
        });
        api.MapGet("/configuration/business",
            async (HttpContext context, CancellationToken ct) =>
        {
            var admin = await RequireAdminAsync(context, ct);
            var settings = await new BusinessSettingsService(cs, InventorySession(context))
                .ReadAsync(admin.UserId, ct);
            return Results.Ok(settings);
        });
        api.MapGet("/configuration/health", async (HttpContext context, CancellationToken ct) =>
        {
            var admin = await RequireAdminAsync(context, ct);
            var settingsService = new BusinessSettingsService(
                cs, InventorySession(context));
            // Health and receipt integrity are read one after the other through the same service
            // instance and returned together.
            var health = await settingsService.HealthAsync(admin.UserId, ct);
            var receipts = await settingsService.ReceiptIntegrityAsync(admin.UserId, ct);
            return Results.Ok(new { health, receipts });
        });
        api.MapPost("/configuration/business", async (HttpContext context,
            BusinessUpdateRequest request, CancellationToken ct) =>
        {
            var admin = await RequireAdminAsync(context, ct);
            // The update carries the operation key, the expected revision, the administrator's
            // password and a reason, along with the session's admin id and name.
            await new BusinessSettingsService(cs, InventorySession(context))
                .UpdateAsync(request.OperationKey, request.ExpectedRevision, request.Name,
                    request.Address, request.Phone, request.Footer, request.Jurisdiction,
                    admin.UserId, admin.UserName, request.Password, request.Reason, ct);
            return Results.NoContent();
        });
        api.MapGet("/configuration/compensation/employees",
            async (HttpContext context, CancellationToken ct) =>
        {
            var admin = await RequireAdminAsync(context, ct);
            return Results.Ok(await new ServiceStaffService(
                cs, InventorySession(context)).CompensationAdminEmployeesAsync(admin.UserId, ct));
        });
        api.MapGet("/configuration/compensation/employees/{id:int}",
            async (HttpContext context, int id, CancellationToken ct) =>
        {
            var admin = await RequireAdminAsync(context, ct);
            var now = DateTime.UtcNow;
            return Results.Ok(await new ServiceStaffService(
                cs, InventorySession(context)).CompensationReportAsync(
                    id, null, admin.UserId, now.AddDays(-30), now,
                    ct));
        });
        api.MapPost("/configuration/compensation/employees/{id:int}",
            async (HttpContext context, int id, CompensationUpdateRequest request,
            CancellationToken ct) =>
        {
            var admin = await RequireAdminAsync(context, ct);
            // Requires a positive employee id, a set key, a non-blank password and a non-blank
            // reason of at most 400 characters.
            if (id <= 0 || request.OperationKey == Guid.Empty ||
                string.IsNullOrWhiteSpace(request.Password) ||
                string.IsNullOrWhiteSpace(request.Reason) || request.Reason.Length > 400)
                throw new ArgumentException();
            // Changing compensation requires the administrator's password
            // again, for the same account and with products rights.
            var fresh = await access.LoginAsync(admin.UserName, request.Password, ct);
            // The re-entered password must log in the same account id with products rights. A
            // valid password for a different account still yields 401, and the password is passed
            // on to the update as well.
            if (fresh is null || fresh.UserId != admin.UserId || !fresh.CanManageProducts)
                throw new UnauthorizedAccessException();
            await new ServiceStaffService(cs, InventorySession(context))
                .UpdateCompensationPolicyAsync(request.OperationKey, id,
                    request.ExpectedMode, request.ExpectedPercent, request.ExpectedTips,
                    request.Mode, request.Percent, request.TipsEnabled,
                    admin.UserName, request.Password, request.Reason, ct);
            return Results.NoContent();
        }).RequireRateLimiting("auth");

        // app.Run blocks until shutdown, and the using-declared key, client, stream and gate in
        // Main are disposed only after it returns.
        app.Run();

        // If issuing the token fails after SQL authentication, the
        // just-created SQL session must not survive as an orphan.
        async Task<string> IssueAsync(HttpContext context, ApiSession session,
            CancellationToken ct)
        {
            // Reads the terminal key and license capacity that the middleware put in Items. When
            // MaxClients is absent, capacity falls back to 0.
            try
            {
                var terminal = (string)context.Items["Quarilio.TerminalKey"]!;
                var livingClients = context.Items["Quarilio.MaxClients"] is int capacity ? capacity : 0;
                return sessions.Issue(session, terminal, livingClients);
            }
            catch
            {
                // On any failure a non-empty staff token ends the staff SQL session and a
                // non-empty desktop token is revoked, then the original exception propagates.
                if (session.StaffSqlToken != Guid.Empty)
                    await staff.EndSessionAsync(session.StaffSqlToken, ct);
                if (session.DesktopSqlToken != Guid.Empty)
                    await access.RevokeSqlSessionAsync(session.DesktopSqlToken, ct);
                throw;
            }
        }

        // Inventory endpoints accept inventory and admin sessions whose
        // credentials are unchanged and that may still view inventory.
        async Task<InventoryIdentity> RequireInventoryAsync(HttpContext context,
            string? permission, CancellationToken ct)
        {
            // Only inventory and admin kinds with an identity pass. The credential revision is
            // checked before view rights and the optional permission.
            var bearer = SessionStore.Bearer(context) ?? throw new UnauthorizedAccessException();
            var session = sessions.Get(bearer) ?? throw new UnauthorizedAccessException();
            if (session.Kind is not ("inventory" or "admin") || session.Identity is null)
                throw new UnauthorizedAccessException();
            var identity = session.Identity;
            await access.RequireCredentialRevisionAsync(identity, session.CredentialRevision, ct);
            await access.RequireInventoryViewAsync(identity, ct);
            if (permission is not null)
                await access.RequireAsync(identity, permission, ct);
            return identity;
        }

        async Task<InventoryIdentity> RequireCashierAsync(HttpContext context,
            CancellationToken ct)
        {
            // The account's ability to operate is re-read from SQL first, then the credential
            // revision recorded at sign-in is compared.
            var session = sessions.Require(context, "cashier");
            if (session.Identity is null || !await CashierCanOperateAsync(session.Identity, ct))
                throw new UnauthorizedAccessException();
            await access.RequireCredentialRevisionAsync(session.Identity, session.CredentialRevision, ct);
            return session.Identity;
        }

        // Requires an admin session whose credentials are unchanged and that
        // still holds the products permission.
        async Task<InventoryIdentity> RequireAdminAsync(HttpContext context,
            CancellationToken ct)
        {
            // Beyond the admin kind, it requires an identity, an unchanged credential revision and
            // the products permission, checked in that order on every call.
            var session = sessions.Require(context, "admin");
            var admin = session.Identity ?? throw new UnauthorizedAccessException();
            await access.RequireCredentialRevisionAsync(admin, session.CredentialRevision, ct);
            await access.RequireAsync(admin, "products", ct);
            return admin;
        }

        // Re-reads the cashier account on every action: it must still be
        // active, allowed to operate the register and not locked.
        async Task<bool> CashierCanOperateAsync(
            InventoryIdentity cashier, CancellationToken ct)
        {
            // Each call opens its own connection and counts matching rows; only a count of exactly
            // 1 means allowed, so 0 rows refuses. A lock whose time has passed no longer blocks,
            // since LockedUntilUtc <= SYSUTCDATETIME() treats it as expired.
            await using var conn = new SqlConnection(cs);
            await conn.OpenAsync(ct);
            await using var cmd = new SqlCommand(
                @"SELECT COUNT_BIG(*) FROM dbo.InventoryUsers
              WHERE Id=@id AND UserName=@name AND IsActive=1 AND CanOperateRegister=1
                AND (LockedUntilUtc IS NULL OR LockedUntilUtc<=SYSUTCDATETIME())", conn);
            cmd.Parameters.Add("@id", System.Data.SqlDbType.Int).Value = cashier.UserId;
            // The name parameter is typed NVARCHAR(100), matching the 100-character limit enforced
            // at sign-in.
            cmd.Parameters.Add("@name", System.Data.SqlDbType.NVarChar, 100).Value = cashier.UserName;
            var value = await cmd.ExecuteScalarAsync(ct);
            return Convert.ToInt64(value) == 1;
        }
    }

    /// <summary>
    /// Being static, this resolves the singleton store through RequestServices instead of the
    /// captured local. It throws 401 for a missing or unknown bearer, does not check the session
    /// kind and returns the session's desktop SQL token.
    /// </summary>
    private static Guid InventorySession(HttpContext context)
    {
        var bearer = SessionStore.Bearer(context) ?? throw new UnauthorizedAccessException();
        var session = context.RequestServices.GetRequiredService<SessionStore>()
            .Get(bearer) ?? throw new UnauthorizedAccessException();
        return session.DesktopSqlToken;
    }

    /// <summary>Reports a refused payment with its SQL error number.</summary>
    private static IResult PaymentRejected(HttpContext context, int sqlErrorNumber)
    {
        // InvariantCulture keeps the error number free of culture-specific formatting in the
        // header.
        context.Response.Headers["Quarilio-Payment-Rejection"] =
            sqlErrorNumber.ToString(System.Globalization.CultureInfo.InvariantCulture);
        return Results.Conflict(new { message = "El cobro fue rechazado y no se registró." });
    }

    /// <summary>Reports a refused refund with a short reason code.</summary>
    private static IResult RefundRejected(HttpContext context, string reason)
    {
        // The reason codes used are session, request, shift, credentials and refund, and each is
        // sent alongside the same 409 body.
        context.Response.Headers["Quarilio-Refund-Rejection"] = reason;
        return Results.Conflict(new { message = "La devolución fue rechazada." });
    }
}
