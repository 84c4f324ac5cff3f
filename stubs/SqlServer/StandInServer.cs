// Stand-in for Microsoft SQL Server (not the real product): a TCP listener on 127.0.0.1 that serves each
// connection with the TDS protocol over its own session of the in-memory T-SQL engine.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace SqlServerStandIn;

/// <summary>
/// Stands in for a SQL Server instance: it accepts connections only on the loopback address and
/// presents a self-signed certificate made in memory, whereas a real instance listens on its
/// configured endpoints with its own certificate.
/// </summary>
public sealed class StandInServer : IDisposable
{
    private static readonly Lazy<X509Certificate2> s_certificate = new(CreateCertificate);

    private readonly TcpListener _listener;
    private readonly ISqlEngine _engine;
    private readonly CancellationTokenSource _stop = new();
    private readonly HashSet<TdsConnection> _connections = [];
    private int _nextSpid = 51;

    public int Port { get; }
    public string ConnectionString =>
        $"Server=127.0.0.1,{Port};Database=Quarilio;User ID=quarilio;Password=quarilio;Encrypt=Mandatory;TrustServerCertificate=true";

    private StandInServer(ISqlEngine engine, int port)
    {
        _engine = engine;
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _ = s_certificate.Value;
        Task.Run(AcceptLoop);
    }

    /// <summary>Loads the schema folder into a fresh engine and starts listening (port 0 = any free port).</summary>
    public static StandInServer Start(string schemaFolder, int port = 0)
    {
        var engine = new SqlEngine();
        engine.LoadSchema(schemaFolder);
        return new StandInServer(engine, port);
    }

    private async Task AcceptLoop()
    {
        while (!_stop.IsCancellationRequested)
        {
            Socket socket;
            try
            {
                socket = await _listener.AcceptSocketAsync(_stop.Token);
            }
            catch (Exception) when (_stop.IsCancellationRequested)
            {
                return;
            }
            catch (SocketException)
            {
                continue;
            }
            socket.NoDelay = true;
            var conn = new TdsConnection(socket, _engine, s_certificate.Value, Interlocked.Increment(ref _nextSpid) & 0x7FFF);
            lock (_connections) _connections.Add(conn);
            _ = Task.Factory.StartNew(() =>
            {
                try { conn.Run(); }
                finally { lock (_connections) _connections.Remove(conn); }
            }, TaskCreationOptions.LongRunning);
        }
    }

    public void Dispose()
    {
        if (_stop.IsCancellationRequested) return;
        _stop.Cancel();
        _listener.Stop();
        TdsConnection[] open;
        lock (_connections) open = [.. _connections];
        foreach (var c in open) c.Dispose();
    }

    private static X509Certificate2 CreateCertificate()
    {
        using var rsa = RSA.Create(2048);
        var req = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        req.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
        req.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, false));
        req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        var san = new SubjectAlternativeNameBuilder();
        san.AddDnsName("localhost");
        san.AddIpAddress(IPAddress.Loopback);
        req.CertificateExtensions.Add(san.Build());
        using var cert = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));
        // Re-import so that SslStream on Linux gets a usable private key.
        return X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pfx), null);
    }
}
