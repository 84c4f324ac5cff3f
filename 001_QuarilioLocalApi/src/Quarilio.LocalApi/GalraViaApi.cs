/*
 * Holds API request records, the in-memory bearer-session store, and the registry of enrolled
 * terminals that a client certificate is matched against. SessionStore issues random bearer tokens
 * and keeps sessions keyed by the token's SHA-256 hash. It limits how many distinct terminals may
 * hold live sessions and keeps revoked or expired touch and staff sessions for a grace period
 * before dropping them. TerminalEnrollment loads a JSON list of certificate hashes once and
 * resolves certificates against it.
 */
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Text.Json;
using GalraVia.Inventario.Domain;
using GalraVia.Inventario.Services;
using Microsoft.AspNetCore.Http.HttpResults;

namespace Quarilio.LocalApi;

public sealed record CompensationUpdateRequest(
    Guid OperationKey,
    string ExpectedMode,
    decimal ExpectedPercent,
    bool ExpectedTips,
    string Mode,
    decimal Percent,
    bool TipsEnabled,
    string Password,
    string Reason);

public sealed record TouchRemoveDraftRequest(Guid OperationKey, int ExpectedVersion);

public sealed class ApiSession
{
    /// <summary>
    /// Holds 0 until revocation is requested and 1 after, and nothing shown resets it; Interlocked
    /// and Volatile keep the flag consistent across concurrent requests.
    /// </summary>
    private int revocationRequested;

    public required string Kind { get; init; }
    public int StaffId { get; init; }
    /// <summary>
    /// Settable because Issue overwrites it with the admitting terminal's key.
    /// </summary>
    public string TerminalKey { get; set; } = "";
    public Guid StaffSqlToken { get; init; }
    public Guid DesktopSqlToken { get; init; }
    public InventoryIdentity? Identity { get; init; }
    public byte[]? CredentialRevision { get; init; }
    public required DateTimeOffset ExpiresUtc { get; init; }
    public bool RevocationRequested => Volatile.Read(ref revocationRequested) != 0;
    public void BeginRevocation() => Interlocked.Exchange(ref revocationRequested, 1);
}

internal sealed class TerminalLimitException : Exception;

public sealed class SessionStore
{
    /// <summary>
    /// Touch and staff sessions stay stored 8 hours past ExpiresUtc, and other kinds are dropped at
    /// expiry; until then, IsFromAnotherTerminal and the revocation lookups can still find them.
    /// </summary>
    private static readonly TimeSpan TouchRevocationGrace = TimeSpan.FromHours(8);
    private static readonly TimeSpan StaffRevocationGrace = TimeSpan.FromHours(8);

    /// <summary>
    /// Keys are the uppercase hex SHA-256 of the bearer, so the raw token itself is not used as a
    /// key.
    /// </summary>
    private readonly ConcurrentDictionary<string, ApiSession> sessions = new(StringComparer.Ordinal);
    private readonly object admission = new();

    private static string Hash(string bearer) =>
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(bearer)));

    /// <summary>
    /// Performs no expiry or revocation check, so retained sessions also count; an unknown bearer
    /// gives false.
    /// </summary>
    internal bool IsFromAnotherTerminal(string bearer, string terminalKey)
        => sessions.TryGetValue(Hash(bearer), out var session)
           && session.TerminalKey != terminalKey;

    /// <summary>
    /// Example: a touch session expiring at 10:00 is retained until 18:00, while an unknown kind is
    /// expired at 10:00.
    /// </summary>
    private static bool RetentionExpired(ApiSession session, DateTimeOffset now) =>
        session.ExpiresUtc + (session.Kind == "touch" ? TouchRevocationGrace :
            session.Kind == "staff" ? StaffRevocationGrace : TimeSpan.Zero) <= now;

    /// <summary>
    /// Under the admission lock it sweeps out retained sessions, counts the distinct terminals that
    /// have live, unrevoked sessions, and rejects a new terminal once that count reaches
    /// maxClients. A terminal already counted may add more sessions.
    /// </summary>
    public string Issue(ApiSession session, string terminalKey, int maxClients)
    {
        // 32 bytes encode to 44 base64 characters ending in one '='; trimming it and swapping to
        // URL-safe characters yields the 43 characters that every lookup requires.
        var bearer = Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');
        lock (admission)
        {
            var now = DateTimeOffset.UtcNow;
            foreach (var item in sessions)
                if (RetentionExpired(item.Value, now))
                    sessions.TryRemove(item.Key, out _);
            // Example: with maxClients 2 and terminals A and B active, A may issue again but C
            // gets TerminalLimitException.
            var active = sessions.Values.Where(x => x.ExpiresUtc > now && !x.RevocationRequested)
                .Select(x => x.TerminalKey).ToHashSet(StringComparer.Ordinal);
            if (!active.Contains(terminalKey) && active.Count >= maxClients)
                throw new TerminalLimitException();
            // This cap counts all stored entries, including revoked and expired ones still in
            // retention.
            if (sessions.Count >= 5000)
                throw new InvalidOperationException("Capacidad temporal de sesiones agotada.");
            session.TerminalKey = terminalKey;
            if (!sessions.TryAdd(Hash(bearer), session)) throw new InvalidOperationException("No se pudo crear sesión.");
        }
        return bearer;
    }
    public ApiSession? Get(string bearer)
    {
        // Rejects tokens of the wrong length or with characters other than letters, digits, '-' or
        // '_' before any hashing.
        if (bearer.Length != 43 || bearer.Any(c => !char.IsLetterOrDigit(c) && c is not '-' and not '_'))
            return null;
        var key = Hash(bearer);
        if (!sessions.TryGetValue(key, out var s)) return null;
        var now = DateTimeOffset.UtcNow;
        // A revoked session is never returned; its entry is only removed once retention passes.
        if (s.RevocationRequested)
        {
            if (RetentionExpired(s, now)) sessions.TryRemove(key, out _);
            return null;
        }
        if (s.ExpiresUtc > now) return s;
        if (RetentionExpired(s, now)) sessions.TryRemove(key, out _);
        return null;
    }

    /// <summary>
    /// Marks any touch session still in retention as revoked, even an already expired one, and
    /// returns it; repeat calls return the same session again.
    /// </summary>
    public ApiSession? GetForTouchRevocation(string bearer)
    {
        if (bearer.Length != 43 || bearer.Any(c => !char.IsLetterOrDigit(c) && c is not '-' and not '_'))
            return null;
        var key = Hash(bearer);
        if (!sessions.TryGetValue(key, out var s) || s.Kind != "touch") return null;
        if (!RetentionExpired(s, DateTimeOffset.UtcNow))
        {
            s.BeginRevocation();
            return s;
        }
        sessions.TryRemove(key, out _);
        return null;
    }

    public ApiSession? GetForCurrentRevocation(string bearer)
    {
        if (bearer.Length != 43 || bearer.Any(c => !char.IsLetterOrDigit(c) && c is not '-' and not '_'))
            return null;
        var key = Hash(bearer);
        if (!sessions.TryGetValue(key, out var s)) return null;
        // Touch sessions are refused with an exception rather than null, so this path can never
        // revoke them.
        if (s.Kind == "touch") throw new UnauthorizedAccessException("La sesión táctil se cierra por su ruta exclusiva.");
        if (RetentionExpired(s, DateTimeOffset.UtcNow))
        {
            sessions.TryRemove(key, out _);
            return null;
        }
        s.BeginRevocation();
        return s;
    }

    public ApiSession? Remove(string bearer)
    {
        // Checks only the length, then returns the removed session or null.
        if (bearer.Length != 43) return null;
        var key = Hash(bearer);
        sessions.TryRemove(key, out var removed);
        return removed;
    }

    public static string? Bearer(HttpContext context)
    {
        var h = context.Request.Headers.Authorization.ToString();
        if (!h.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return null;
        // The scheme prefix is matched case-insensitively, and the token characters are validated
        // later by Get.
        var bearer = h[7..].Trim();
        return bearer.Length == 43 ? bearer : null;
    }

    public ApiSession Require(HttpContext context, string kind)
    {
        // A missing or malformed header gives a different message from an expired, revoked or
        // wrong-kind session.
        var bearer = Bearer(context) ?? throw new UnauthorizedAccessException("Inicia sesión en esta terminal.");
        return Get(bearer) is { } session && session.Kind == kind
            ? session
            : throw new UnauthorizedAccessException("Sesión vencida o sin permiso.");
    }
}

/// <summary>Lista cerrada de equipos autorizados por el dueño para esta integración local.</summary>
sealed class TerminalEnrollment
{
    /// <summary>
    /// Entry is the JSON shape, and Terminal is the validated form kept after loading.
    /// </summary>
    sealed record Entry(Guid Id, string Sha256, string Version);
    internal sealed record Terminal(Guid Id, Version Version);
    readonly System.Collections.Frozen.FrozenDictionary<string, Terminal> terminals;

    /// <summary>
    /// An empty or whitespace path yields an empty registry, so Find then returns null for every
    /// certificate. A single bad entry aborts the whole load.
    /// </summary>
    internal TerminalEnrollment(string path)
    {
        var loaded = new Dictionary<string, Terminal>(StringComparer.Ordinal);
        if (!string.IsNullOrWhiteSpace(path))
        {
            using var stream = File.OpenRead(path);
            var entries = JsonSerializer.Deserialize<Entry[]>(stream, new JsonSerializerOptions(JsonSerializerDefaults.Web))
                ?? throw new InvalidDataException("El registro de terminales está vacío.");
            var ids = new HashSet<Guid>();
            foreach (var entry in entries)
            {
                if (entry is null || entry.Id == Guid.Empty || !ids.Add(entry.Id) ||
                    entry.Sha256 is not { Length: 64 } hash || !hash.All(Uri.IsHexDigit) ||
                    !Version.TryParse(entry.Version, out var version) || version.Build < 0 ||
                    version.ToString(3) != entry.Version ||
                    !loaded.TryAdd(entry.Sha256.ToUpperInvariant(), new(entry.Id, version)))
                    throw new InvalidDataException("Hay una entrada inválida o repetida en el registro de terminales.");
            }
        }
        terminals = loaded.ToFrozenDictionary(StringComparer.Ordinal);
    }

    internal Terminal? Find(System.Security.Cryptography.X509Certificates.X509Certificate2? certificate)
    {
        // Certificates outside their validity window are treated as unenrolled.
        if (certificate is null || DateTime.UtcNow < certificate.NotBefore.ToUniversalTime() ||
            DateTime.UtcNow > certificate.NotAfter.ToUniversalTime())
            return null;
        // GetCertHashString returns uppercase hex, which matches the upper-cased keys loaded
        // above.
        return terminals.GetValueOrDefault(certificate.GetCertHashString(
            System.Security.Cryptography.HashAlgorithmName.SHA256));
    }
}
