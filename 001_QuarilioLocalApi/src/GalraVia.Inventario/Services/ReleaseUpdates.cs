/*
 * Decides whether an installed version must update. It compares three copies of a signed release
 * manifest: a local cache file, an optional durable copy reached through delegates, and a freshly
 * fetched feed. CheckAsync gathers all three and picks the newest with Newer. It reports a
 * verified result only when the sources agree and the online copy is that newest release.
 * Otherwise it can fall back to an offline grace period backed by a DPAPI-protected receipt that
 * SaveManifest writes. Every copy goes through ReadSignedManifest, which checks an RSA signature
 * before any field is read, and DownloadAsync then fetches and hashes the installer for a chosen
 * release.
 */
using System.Buffers.Binary;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
namespace GalraVia.Inventario.Services;

internal sealed partial class ReleaseUpdates
{
    private static readonly Uri Channel = new("https://releases.example/updates/");
    /// <summary>
    /// Length of the offline grace period: a receipt older than this yields no deadline, and the
    /// deadline is the receipt time plus this span.
    /// </summary>
    private static readonly TimeSpan OfflineWindow = TimeSpan.FromHours(72);
    /// <summary>
    /// Passed to ProtectedData as extra entropy, so a receipt only unprotects when the same purpose
    /// bytes are supplied.
    /// </summary>
    private static readonly byte[] ReceiptPurpose = "QUARILIO update verification v1"u8.ToArray();
    private readonly HttpClient _http;
    private readonly RSA _key;
    private readonly string _cache;
    /// <summary>
    /// Optional durable store: reading returns a raw envelope, and remembering returns a success
    /// flag; CheckAsync needs both delegates to record a newer online release.
    /// </summary>
    private readonly Func<Task<byte[]?>>? _readDurable;
    private readonly Func<byte[], Version, Task<bool>>? _rememberDurable;
    private readonly TimeProvider? _clock;
    /// <summary>
    /// All time checks use the injected TimeProvider when one is given, and the system clock
    /// otherwise.
    /// </summary>
    private DateTimeOffset UtcNow => (_clock ?? TimeProvider.System).GetUtcNow();
    /// <summary>
    /// Upper bound in bytes for any envelope; fetched or durable envelopes above it are discarded
    /// rather than parsed.
    /// </summary>
    private const int FeedLimit = 8192;
    /// <summary>
    /// Receipt layout: 8 bytes of little-endian Unix seconds followed by a 32-byte SHA-256 of the
    /// manifest envelope.
    /// </summary>
    private const int ReceiptSize = 40;

    public ReleaseUpdates(HttpClient client, RSA signingKey, string manifestCache, Func<Task<byte[]?>>? readDurable = null,
        Func<byte[], Version, Task<bool>>? rememberDurable = null, TimeProvider? clock = null) =>
        (_http, _key, _cache, _readDurable, _rememberDurable, _clock) =
        (client, signingKey, manifestCache, readDurable, rememberDurable, clock);

    /// <summary>
    /// Returns the newest known release when it is newer than installed, plus whether that answer
    /// is verified; a non-success status that is not treated as temporary throws out of the fetch.
    /// </summary>
    public async Task<CheckResult> CheckAsync(Version installed)
    {
        var cached = ReadCachedManifest();
        var durable = _readDurable is null ? null : ParseEnvelope(await _readDurable());
        var feed = await FetchManifestAsync();
        var online = feed.Manifest;
        // The online copy goes to the durable store only when it is newer than what the store
        // holds, and the store is then read back so durable reflects what was actually kept.
        if (online is not null && _rememberDurable is not null && _readDurable is not null &&
            (durable is null || online.Release.Version > durable.Release.Version) &&
            await _rememberDurable(online.Envelope, online.Release.Version))
            durable = Newer(durable, ParseEnvelope(await _readDurable()));
        // The cache is re-read so that a manifest written to it since the first read is not
        // missed.
        cached = Newer(cached, ReadCachedManifest());
        var latest = Newer(Newer(cached, durable), online);
        // Consistent means no source holds a different release under latest's version; cached
        // 2.1.0 with one hash and online 2.1.0 with another makes it false, while an older cached
        // 2.0.0 does not matter.
        var consistent = latest is not null &&
                         new[] { cached, durable, online }.All(
                            item => item is null || item.Release.Version != latest.Release.Version ||
                                    item.Release == latest.Release);
        var durableCurrent = _rememberDurable is null || durable?.Release == latest?.Release;
        // Confirmed needs agreement, a durable copy already at latest (when a durable store can be
        // written), and the online feed itself serving latest; only then is a verification time
        // recorded.
        var confirmed = consistent && durableCurrent && online?.Release == latest?.Release;
        if (latest is not null)
        {
            if (confirmed)
                SaveManifest(online!, UtcNow);
            else if (cached?.Release.Version < latest.Release.Version || cached is null)
                SaveManifest(latest, null);
        }
        var required = latest?.Release.Version > installed ? latest.Release : null;
        // An offline deadline is only considered when the feed was temporarily unreachable and the
        // cached copy is the newest agreeing release.
        var offline = consistent && feed.TemporarilyUnavailable && cached is not null &&
            cached.Release == latest?.Release ? ReadOfflineDeadline(cached) : null;
        // Verified is true for a confirmed feed or a valid offline deadline; the two cannot both
        // hold, because offline needs an absent online copy.
        return new(required, confirmed || offline.HasValue, offline);
    }

    /// <summary>
    /// Ties keep the first argument, so Newer(cached 1.4.0, durable 1.4.0) returns the cached copy.
    /// </summary>
    private static SignedRelease? Newer(SignedRelease? first, SignedRelease? second) =>
        first is null || second?.Release.Version > first.Release.Version ? second : first;

    /// <summary>
    /// Turns raw stored bytes into a signed release and yields null for missing, oversized,
    /// malformed or badly signed envelopes instead of throwing.
    /// </summary>
    private SignedRelease? ParseEnvelope(byte[]? envelope)
    {
        try
        {
            return envelope is null || envelope.Length > FeedLimit ? null
                : new(ReadSignedManifest(envelope), envelope);
        }
        catch (Exception ex) when (IsInvalidManifest(ex)) { return null; }
    }

    private async Task<FeedResult> FetchManifestAsync()
    {
        // One 10-second budget covers sending, headers and reading the body, and its expiry is
        // reported as temporary unavailability.
        using var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(Channel, "manifest.json"));
        // Asks intermediaries neither to serve nor to store a cached response, so the feed
        // reflects the server's current manifest.
        request.Headers.CacheControl = new() { NoCache = true, NoStore = true };
        HttpResponseMessage response;
        try
        {
            response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellation.Token);
        }
        catch (HttpRequestException ex) when (IsTemporaryFailure(ex.HttpRequestError))
        {
            // Name resolution, connection and truncated-response errors count as temporary; other
            // request errors propagate.
            return new(null, true);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            return new(null, true);
        }
        using var responseLease = response;
        // A declared length above the limit rejects the feed without marking it temporary, so no
        // offline grace follows.
        if (response.IsSuccessStatusCode && response.Content.Headers.ContentLength > FeedLimit)
            return new(null);
        // Rate limiting and these server or gateway errors are treated as a temporary outage; any
        // other non-success status throws on the next line.
        if (response.StatusCode is
                System.Net.HttpStatusCode.TooManyRequests or
                System.Net.HttpStatusCode.InternalServerError or
                System.Net.HttpStatusCode.ServiceUnavailable or
                System.Net.HttpStatusCode.BadGateway or
                System.Net.HttpStatusCode.GatewayTimeout)
            return new(null, true);
        response.EnsureSuccessStatusCode();
        await using var stream = await response.Content.ReadAsStreamAsync(cancellation.Token);
        // The buffer holds one byte more than the limit: filling all 8193 bytes means the body
        // exceeded 8192 and is rejected.
        var envelope = new byte[FeedLimit + 1];
        int length;
        try { length = await stream.ReadAtLeastAsync(envelope, envelope.Length, false, cancellation.Token); }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { return new(null, true); }
        // The stored envelope is a copy trimmed to the bytes actually read.
        return length == envelope.Length ? new(null) : new(new(ReadSignedManifest(envelope.AsMemory(0, length)),
            envelope.AsSpan(0, length).ToArray()));
    }

    private static bool IsTemporaryFailure(HttpRequestError error) => error
        is HttpRequestError.NameResolutionError
        or HttpRequestError.ConnectionError
        or HttpRequestError.ResponseEnded;

    /// <summary>
    /// Writes a candidate manifest to the cache and, when verifiedAt is given, a Windows-only
    /// receipt; I/O, access and cryptographic failures are swallowed so caching never fails a
    /// check.
    /// </summary>
    private void SaveManifest(SignedRelease candidate, DateTimeOffset? verifiedAt)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_cache)!);
            // The lock file is opened with no sharing, so a second concurrent writer fails to open
            // it and its save is skipped by the catch below.
            using var gate = new FileStream(_cache + ".lock",
                FileMode.OpenOrCreate, FileAccess.Write, FileShare.None);
            // Re-read under the lock so the comparison uses the latest stored copy, not the
            // caller's earlier read.
            var current = ReadCachedManifest();
            // Never downgrades, and never replaces a stored release with a different one of the
            // same version; an equal release falls through so only the receipt is refreshed.
            if (current is not null && (current.Release.Version > candidate.Release.Version ||
                (current.Release.Version == candidate.Release.Version && current.Release != candidate.Release)))
                return;
            var manifest = candidate;
            if (current?.Release == candidate.Release)
                manifest = current;
            else
                WriteAtomically(_cache, candidate.Envelope);
            if (verifiedAt.HasValue && OperatingSystem.IsWindows())
            {
                var proof = new byte[ReceiptSize];
                // Bytes 0–7 hold the verification time in Unix seconds and bytes 8–39 the SHA-256
                // of the envelope on disk, filling ReceiptSize of 40.
                BinaryPrimitives.WriteInt64LittleEndian(proof, verifiedAt.Value.ToUnixTimeSeconds());
                SHA256.HashData(manifest.Envelope, proof.AsSpan(8));
                WriteAtomically(_cache + ".verified",
                    ProtectedData.Protect(proof, ReceiptPurpose, DataProtectionScope.CurrentUser));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or
            CryptographicException) { }
    }
    /// <summary>
    /// Returns when the offline grace ends, or null when no valid receipt exists for exactly this
    /// cached envelope.
    /// </summary>
    private DateTimeOffset? ReadOfflineDeadline(SignedRelease cached)
    {
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            using var stream = File.OpenRead(_cache + ".verified");
            // Reads at most 1025 bytes; a full read means the sealed receipt is over 1024 bytes,
            // and it is rejected.
            var sealedProof = new byte[1025];
            var length = stream.ReadAtLeast(sealedProof, sealedProof.Length, false);
            if (length == sealedProof.Length) return null;
            var proof = ProtectedData.Unprotect(sealedProof.AsSpan(0, length).ToArray(),
                ReceiptPurpose, DataProtectionScope.CurrentUser);
            // The hash binds the receipt to the cached envelope, so a receipt for any other
            // manifest is ignored.
            if (proof.Length != ReceiptSize ||
                !CryptographicOperations.FixedTimeEquals(proof.AsSpan(8), SHA256.HashData(cached.Envelope)))
                return null;
            var verified = BinaryPrimitives.ReadInt64LittleEndian(proof);
            var now = UtcNow.ToUnixTimeSeconds();
            // Receipts dated in the future or at least 72 hours old are rejected; one written 10
            // hours ago gives a deadline 62 hours from now.
            if (verified > now || verified <= now - (long)OfflineWindow.TotalSeconds) return null;
            return DateTimeOffset.FromUnixTimeSeconds(verified).Add(OfflineWindow);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException)
        { return null; }
    }

    /// <summary>
    /// Writes to a uniquely named temporary file and then moves it over the target, so the target
    /// is only replaced once the whole file is written; the finally removes the temporary if the
    /// move did not happen.
    /// </summary>
    private static void WriteAtomically(string path, byte[] contents)
    {
        var temporary = path + "." + Guid.NewGuid().ToString("N");
        try
        {
            File.WriteAllBytes(temporary, contents);
            File.Move(temporary, path, overwrite: true);
        }
        finally
        {
            try { File.Delete(temporary); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Exception kinds that JSON access, the signature check and the format checks raise for bad
    /// input; ParseEnvelope maps them to null.
    /// </summary>
    private static bool IsInvalidManifest(Exception ex) => ex is JsonException or InvalidOperationException
        or KeyNotFoundException or FormatException or CryptographicException;
    /// <summary>
    /// The envelope is JSON with base64 payload and signature fields; the RSA PKCS#1 v1.5 SHA-256
    /// signature covers the decoded payload bytes and is checked before the payload is parsed.
    /// </summary>
    private ReleaseUpdate ReadSignedManifest(ReadOnlyMemory<byte> envelope)
    {
        using var document = JsonDocument.Parse(envelope);
        var payload = document.RootElement.GetProperty("payload").GetBytesFromBase64();
        var signature = document.RootElement.GetProperty("signature").GetBytesFromBase64();
        if (!_key.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            throw new CryptographicException("Firma de publicación inválida.");
        using var inner = JsonDocument.Parse(payload);
        var root = inner.RootElement;
        var text = root.GetProperty("version").GetString();
        var hash = root.GetProperty("sha256").GetString();
        if (!Version.TryParse(text, out var version) || version.Build < 0 || version.Revision >= 0 ||
            version.ToString() != text || hash is null || hash.Length != 64 ||
            !hash.All(Uri.IsHexDigit) || !root.GetProperty("size").TryGetInt64(out var size) ||
            size is <= 0 or > 2_147_483_648)
            throw new FormatException("Publicación inválida.");
        return new(version, hash, size);
    }
    /// <summary>
    /// Downloads into a new file at path, where an existing file makes the open fail, and returns
    /// it opened for reading once size and SHA-256 match; the caller owns the returned stream.
    /// </summary>
    public async Task<FileStream> DownloadAsync(ReleaseUpdate release, string path, CancellationToken cancellationToken)
    {
        using var response = await _http.GetAsync(new Uri(Channel, release.FileName), HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();
        // A declared length is checked up front, but the byte count is still enforced while
        // streaming, since a response need not declare one.
        if (response.Content.Headers.ContentLength is { } expected && expected != release.Size)
            throw new IOException("Tamaño de descarga inválido.");
        await using var body = await response.Content.ReadAsStreamAsync(cancellationToken);
        await using (var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, true))
        {
            var buffer = new byte[65536];
            long received = 0;
            while (await body.ReadAsync(buffer, cancellationToken) is int read && read > 0)
            {
                received += read;
                // Stops as soon as the body exceeds the expected size instead of writing the
                // excess.
                if (received > release.Size) throw new IOException("Tamaño de descarga inválido.");
                await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
            }
            if (received != release.Size) throw new IOException("La descarga está incompleta.");
        }
        // Reopened with read-only sharing, so while this stream is open no writer can change the
        // file between hashing and the caller's use.
        var verified = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, true);
        try
        {
            // Hashing reads to the end of the file, so the returned stream is positioned at its
            // end.
            var hash = await SHA256.HashDataAsync(verified, cancellationToken);
            if (!CryptographicOperations.FixedTimeEquals(hash, Convert.FromHexString(release.Sha256)))
                throw new CryptographicException("El instalador no coincide con la publicación.");
            return verified;
        }
        catch
        {
            // On mismatch or cancellation, the stream is closed before the exception is rethrown.
            await verified.DisposeAsync();
            throw;
        }
    }
    /// <summary>
    /// RequiredUpdate is null when nothing newer than installed is known; OfflineUntil is set only
    /// when Verified comes from the offline receipt.
    /// </summary>
    internal sealed record CheckResult(ReleaseUpdate? RequiredUpdate, bool Verified, DateTimeOffset? OfflineUntil = null);
    /// <summary>
    /// Keeps the raw signed bytes beside the parsed release, so they can be cached, stored durably
    /// and hashed exactly as received.
    /// </summary>
    private sealed record SignedRelease(ReleaseUpdate Release, byte[] Envelope);
    private sealed record FeedResult(SignedRelease? Manifest, bool TemporarilyUnavailable = false);
}
