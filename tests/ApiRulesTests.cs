/*
 * Checks API-side rules that need no database. These are the SQL transport settings, the in-memory
 * session store with its terminal binding and cap, enrollment of terminal certificates from a JSON
 * file, the licence gate and the pacing of PIN attempts. Tests that write files use a temporary
 * file or folder and delete it in a finally block.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using GalraVia.Inventario.Services;
using Microsoft.Data.SqlClient;
using Quarilio.LocalApi;

namespace Quarilio.Tests;

public sealed class ApiRulesTests
{
    /// <summary>
    /// Builds a session of the given kind expiring life from now; a negative life gives a session
    /// already expired.
    /// </summary>
    static ApiSession Session(string kind, TimeSpan life) => new() { Kind = kind, ExpiresUtc = DateTimeOffset.UtcNow + life };

    [Fact]
    public void TransportPolicyForcesEncryptionAndTrustsCertificatesOnlyOnLoopback()
    {
        var local = new SqlConnectionStringBuilder(SqlTransportPolicy.Secure("Server=127.0.0.1,1433;Encrypt=false;TrustServerCertificate=true"));
        var remote = new SqlConnectionStringBuilder(SqlTransportPolicy.Secure("Server=tcp:caja.local,1433;Encrypt=false;TrustServerCertificate=true"));
        Assert.Equal(SqlConnectionEncryptOption.Mandatory, local.Encrypt);
        Assert.True(local.TrustServerCertificate);
        Assert.Equal(SqlConnectionEncryptOption.Mandatory, remote.Encrypt);
        Assert.False(remote.TrustServerCertificate);
    }

    [Fact]
    public void SessionsAreBoundToTheirTerminalAndCountAgainstTheLicenceCap()
    {
        var store = new SessionStore();
        // With a cap of 1, two sessions on terminal A fit but one on terminal B throws. The cap
        // therefore counts terminals, not sessions.
        var first = store.Issue(Session("cashier", TimeSpan.FromHours(1)), "A", 1);
        store.Issue(Session("staff", TimeSpan.FromHours(1)), "A", 1);
        Assert.Throws<TerminalLimitException>(() => store.Issue(Session("staff", TimeSpan.FromHours(1)), "B", 1));
        Assert.True(store.IsFromAnotherTerminal(first, "B"));
        Assert.False(store.IsFromAnotherTerminal(first, "A"));
        Assert.Equal("A", store.Get(first)!.TerminalKey);
    }

    [Fact]
    public void ExpiredOrRevokedSessionsNoLongerAuthoriseNorHoldATerminalSlot()
    {
        var store = new SessionStore();
        // Get returns null for a session whose expiry is already past.
        var expired = store.Issue(Session("admin", TimeSpan.FromSeconds(-1)), "A", 1);
        Assert.Null(store.Get(expired));
        var live = store.Issue(Session("staff", TimeSpan.FromHours(1)), "B", 1);
        // After GetForCurrentRevocation returns the live session, Get no longer finds it. A
        // session on terminal C then fits under the cap of 1, so neither A nor B still holds a
        // slot.
        Assert.NotNull(store.GetForCurrentRevocation(live));
        Assert.Null(store.Get(live));
        Assert.NotNull(store.Get(store.Issue(Session("staff", TimeSpan.FromHours(1)), "C", 1)));
        var touch = store.Issue(Session("touch", TimeSpan.FromHours(1)), "C", 1);
        // For a session of kind touch, GetForCurrentRevocation throws instead of returning.
        Assert.Throws<UnauthorizedAccessException>(() => store.GetForCurrentRevocation(touch));
    }

    [Fact]
    public void EnrollmentAdmitsOnlyListedCertificatesAndRejectsRepeatedEntries()
    {
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest("CN=terminal", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // Two self-signed certificates from the same key with different validity starts are
        // different certificates. Only the hash of enrolled goes into the file.
        using var enrolled = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddDays(1));
        using var stranger = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-4), DateTimeOffset.UtcNow.AddDays(1));
        var id = Guid.NewGuid();
        // The $$ raw string keeps the JSON braces literal, while {{...}} interpolates the id, the
        // SHA-256 hash and the version.
        var entry = $$"""{"id":"{{id}}","sha256":"{{enrolled.GetCertHashString(HashAlgorithmName.SHA256)}}","version":"1.4.0"}""";
        var path = Path.GetTempFileName();
        try
        {
            File.WriteAllText(path, $"[{entry}]");
            var terminals = new TerminalEnrollment(path);
            Assert.Equal(new Version(1, 4, 0), terminals.Find(enrolled)!.Version);
            Assert.Null(terminals.Find(stranger));
            // The same entry listed twice makes the constructor throw InvalidDataException.
            File.WriteAllText(path, $"[{entry},{entry}]");
            Assert.Throws<InvalidDataException>(() => new TerminalEnrollment(path));
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void LicenceGateStaysInForceOnThisMachine()
    {
        // The temporary folder holds the public key path and the licence data, and is deleted
        // recursively at the end.
        var folder = Directory.CreateTempSubdirectory("quarilio-licence-").FullName;
        try
        {
            var licence = new CommercialLicenseService(LicenseIssuerConfiguration.PinnedSha256, Path.Combine(folder, "QUARILIO_LICENSE_PUBLIC.pem"), folder);
            // Here a SERVER check throws PlatformNotSupportedException with this exact message,
            // while a CLIENT check returns a result that is not permitted.
            Assert.Equal("La activación de QUARILIO requiere Windows.", Assert.Throws<PlatformNotSupportedException>(() => licence.Check("SERVER")).Message);
            Assert.False(licence.Check("CLIENT").Permitted);
        }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public async Task PinAttemptsAreSlowedAfterThreeFailuresFromOneTerminalOnly()
    {
        // A new random terminal key keeps failure counts from other runs of the static pacer out
        // of this test.
        var terminal = "LAN:" + Guid.NewGuid().ToString("N");
        // Three failed checks on one terminal. The fourth check there takes at least 450 ms even
        // though it succeeds, while a first check from another terminal takes less.
        for (var i = 0; i < 3; i++) Assert.False(await PinAttemptPacer.VerifyAsync(terminal, () => Task.FromResult(false), ok => ok, default));
        var paced = Stopwatch.StartNew();
        Assert.True(await PinAttemptPacer.VerifyAsync(terminal, () => Task.FromResult(true), ok => ok, default));
        Assert.True(paced.ElapsedMilliseconds >= 450);
        var other = Stopwatch.StartNew();
        await PinAttemptPacer.VerifyAsync("LAN:" + Guid.NewGuid().ToString("N"), () => Task.FromResult(true), ok => ok, default);
        Assert.True(other.ElapsedMilliseconds < 450);
    }
}
