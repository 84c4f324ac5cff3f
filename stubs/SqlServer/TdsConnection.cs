// Stand-in for Microsoft SQL Server (not the real product): one client connection speaking TDS 7.4 —
// PRELOGIN, TLS inside PRELOGIN packets, LOGIN7, then SQLBatch / RPC / attention requests.
using System.Buffers.Binary;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace SqlServerStandIn;

/// <summary>
/// Serves one client through PRELOGIN, TLS and LOGIN7, then answers each request from its own
/// engine session, reading and replying to one request at a time on its own thread.
/// </summary>
internal sealed class TdsConnection(Socket socket, ISqlEngine engine, X509Certificate2 certificate, int spid) : IDisposable
{
    private const string ServerName = "QUARILIO-STANDIN";
    private const int LoginPacketSize = 4096;

    private readonly Socket _socket = socket;
    private readonly NetworkStream _raw = new(socket, ownsSocket: true);
    private Stream _stream = null!;
    private ISqlSession? _session;
    private int _packetSize = LoginPacketSize;
    private byte _packetId = 1;

    public void Run()
    {
        _stream = _raw;
        try
        {
            if (!PreLoginAndTls()) return;
            if (!Login()) return;
            while (true)
            {
                var msg = ReadMessage();
                if (msg is null) return;
                try
                {
                    HandleRequest(msg.Value.Type, msg.Value.Status, msg.Value.Payload);
                }
                catch (Exception e) when (e is not (IOException or SocketException or ObjectDisposedException))
                {
                    // a value the TDS layer cannot encode, a malformed request...: report it instead of dropping the connection
                    var w = new TdsWriter();
                    TdsTokens.WriteError(w, e as SqlServerError ?? new SqlServerError(50000, e.Message), ServerName);
                    TdsTokens.WriteDone(w, TdsTokens.Done, TdsTokens.DoneError, 0, 0);
                    Send(TdsPacket.TabularResult, w);
                }
            }
        }
        catch (Exception e) when (e is IOException or SocketException or ObjectDisposedException or AuthenticationException or InvalidDataException)
        {
            // client went away or spoke something we do not understand: drop the connection
        }
        finally
        {
            Dispose();
        }
    }

    public void Dispose()
    {
        try { _session?.Dispose(); } catch { /* engine cleanup failures do not matter here */ }
        _session = null;
        try { _stream?.Dispose(); } catch { }
        try { _raw.Dispose(); } catch { }
        try { _socket.Dispose(); } catch { }
    }

    // ------------------------------------------------------------------ framing

    private (byte Type, byte Status, byte[] Payload)? ReadMessage()
    {
        var header = new byte[TdsPacket.HeaderSize];
        using var ms = new MemoryStream();
        byte type = 0, firstStatus = 0;
        bool first = true;
        while (true)
        {
            if (!TdsPacket.ReadExactly(_stream, header))
            {
                if (first) return null;
                throw new EndOfStreamException();
            }
            int len = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2)) - TdsPacket.HeaderSize;
            if (len < 0) throw new InvalidDataException("Bad TDS packet length.");
            if (first) { type = header[0]; firstStatus = header[1]; first = false; }
            if (len > 0)
            {
                var body = new byte[len];
                TdsPacket.ReadExactly(_stream, body);
                ms.Write(body);
            }
            if ((header[1] & TdsPacket.StatusEom) != 0 || header[0] == TdsPacket.Attention) break;
        }
        return (type, firstStatus, ms.ToArray());
    }

    private void Send(byte type, TdsWriter w)
    {
        // One Write per TDS packet, so that each packet travels in its own TLS record(s), as SQL Server does:
        // SqlClient's reader is happiest when its network reads line up with packet boundaries.
        var framed = TdsPacket.Frame(type, w.Written, _packetSize, spid, ref _packetId);
        for (int pos = 0; pos < framed.Length;)
        {
            int len = BinaryPrimitives.ReadUInt16BigEndian(framed.AsSpan(pos + 2));
            _stream.Write(framed, pos, len);
            pos += len;
        }
        _stream.Flush();
    }

    // ------------------------------------------------------------------ PRELOGIN + TLS

    private bool PreLoginAndTls()
    {
        var msg = ReadMessage();
        if (msg is null || msg.Value.Type != TdsPacket.PreLogin) return false;

        // The application always connects with Encrypt=Mandatory (SqlTransportPolicy), so the client asks for
        // ENCRYPT_ON and we answer ON: the whole session is encrypted.
        byte answer = 0x01;
        byte[] version = [16, 0, 0x03, 0xE8, 0, 0];
        var options = new (byte Token, byte[] Data)[]
        {
            (0x00, version),                      // VERSION
            (0x01, [answer]),                     // ENCRYPTION
            (0x02, [0x00]),                       // INSTOPT
            (0x03, []),                           // THREADID
            (0x04, [0x00]),                       // MARS off
        };
        var w = new TdsWriter();
        int offset = options.Length * 5 + 1;
        foreach (var (token, data) in options)
        {
            w.Byte(token); w.UShortBE(offset); w.UShortBE(data.Length);
            offset += data.Length;
        }
        w.Byte(0xFF);
        foreach (var (_, data) in options) w.Bytes(data);
        Send(TdsPacket.TabularResult, w);

        var wrapper = new TdsTlsHandshakeStream(_stream);
        var ssl = new SslStream(wrapper, leaveInnerStreamOpen: false);
        ssl.AuthenticateAsServer(new SslServerAuthenticationOptions
        {
            ServerCertificate = certificate,
            ClientCertificateRequired = false,
            // TLS 1.2: with TLS 1.3 post-handshake messages would race the switch from wrapped to raw records.
            EnabledSslProtocols = SslProtocols.Tls12,
            CertificateRevocationCheckMode = X509RevocationMode.NoCheck,
        });
        wrapper.Passthrough = true;
        _stream = ssl;
        return true;
    }

    // ------------------------------------------------------------------ LOGIN7

    private bool Login()
    {
        var msg = ReadMessage();
        if (msg is null || msg.Value.Type != TdsPacket.Login7) return false;
        var p = msg.Value.Payload;
        if (p.Length < 94) return false;

        int requestedPacketSize = BinaryPrimitives.ReadInt32LittleEndian(p.AsSpan(8));
        bool hasFeatureExt = (p[27] & 0x10) != 0;
        string database = LoginString(p, 68);
        if (database.Length == 0) database = "master";
        int packetSize = requestedPacketSize is >= 512 and <= 32767 ? requestedPacketSize : LoginPacketSize;

        // This login checks no user name or password and never checks that the named database
        // exists, unlike SQL Server, which rejects bad credentials or an unknown database with an
        // error instead of completing the login.
        _session = engine.OpenSession();

        var w = new TdsWriter();
        TdsTokens.WriteEnvChange(w, 1, database, "master");                 // database
        TdsTokens.WriteEnvChangeBytes(w, 7, TdsTypes.Collation, []);         // SQL collation
        TdsTokens.WriteEnvChange(w, 2, "us_english", "");                   // language
        TdsTokens.WriteLoginAck(w);
        TdsTokens.WriteEnvChange(w, 4, packetSize.ToString(), LoginPacketSize.ToString()); // packet size
        if (hasFeatureExt) { w.Byte(0xAE); w.Byte(0xFF); }                 // FEATUREEXTACK: nothing acknowledged
        TdsTokens.WriteDone(w, TdsTokens.Done, TdsTokens.DoneFinal, 0, 0);
        Send(TdsPacket.TabularResult, w);
        _packetSize = packetSize;
        return true;
    }

    private static string LoginString(byte[] p, int at)
    {
        int ib = BinaryPrimitives.ReadUInt16LittleEndian(p.AsSpan(at));
        int cch = BinaryPrimitives.ReadUInt16LittleEndian(p.AsSpan(at + 2));
        if (cch == 0 || ib + cch * 2 > p.Length) return "";
        return Encoding.Unicode.GetString(p, ib, cch * 2);
    }

    // ------------------------------------------------------------------ requests

    private void HandleRequest(byte type, byte status, byte[] payload)
    {
        var w = new TdsWriter();
        if (type == TdsPacket.Attention)
        {
            TdsTokens.WriteDone(w, TdsTokens.Done, TdsTokens.DoneAttn, 0, 0);
            Send(TdsPacket.TabularResult, w);
            return;
        }
        if ((status & TdsPacket.StatusResetConnection) != 0)
        {
            try { _session?.Dispose(); } catch { }
            _session = engine.OpenSession();
            TdsTokens.WriteEnvChangeBytes(w, 18, [], []);   // RESETCONNECTION ack
        }
        var session = _session!;

        switch (type)
        {
            case TdsPacket.SqlBatch:
                {
                    var r = new TdsReader(payload);
                    SkipAllHeaders(r);
                    string sql = Encoding.Unicode.GetString(payload, r.Pos, payload.Length - r.Pos);
                    WriteBatchResponse(w, Execute(() => session.ExecuteBatch(sql)));
                    break;
                }
            case TdsPacket.Rpc:
                HandleRpc(w, session, payload);
                break;
            // Every other request type, including the transaction manager requests that SqlClient
            // sends for BeginTransaction, gets an error here, whereas SQL Server carries those
            // requests out.
            default:
                {
                    var items = new ExecutionItem[] { new ErrorItem(new SqlServerError(50000, $"TDS request type 0x{type:X2} is not supported by the stand-in.")) };
                    WriteBatchResponse(w, items);
                    break;
                }
        }
        Send(TdsPacket.TabularResult, w);
    }

    private static void SkipAllHeaders(TdsReader r)
    {
        if (r.Remaining < 4) return;
        int total = BinaryPrimitives.ReadInt32LittleEndian(r.Data.AsSpan(r.Pos));
        if (total >= 4 && total <= r.Remaining) r.Skip(total);
    }

    private static IReadOnlyList<ExecutionItem> Execute(Func<IReadOnlyList<ExecutionItem>> run)
    {
        try
        {
            return run();
        }
        catch (SqlServerError e)
        {
            return [new ErrorItem(e)];
        }
        catch (Exception e)
        {
            return [new ErrorItem(new SqlServerError(50000, e.Message))];
        }
    }

    private static void WriteResultSet(TdsWriter w, ResultSet rs, byte doneToken)
    {
        var types = rs.Columns.Select(c => TdsTypes.Normalize(c.Type)).ToArray();
        TdsTokens.WriteColMetadata(w, rs.Columns, types);
        foreach (var row in rs.Rows) TdsTokens.WriteRow(w, types, row);
        TdsTokens.WriteDone(w, doneToken, TdsTokens.DoneMore | TdsTokens.DoneCount, TdsTokens.CmdSelect, rs.Rows.Count);
    }

    private static void WriteBatchResponse(TdsWriter w, IReadOnlyList<ExecutionItem> items)
    {
        int lastDoneStatus = -1;
        bool error = false;
        foreach (var item in items)
        {
            switch (item)
            {
                case ResultSetItem rs:
                    WriteResultSet(w, rs.ResultSet, TdsTokens.Done);
                    lastDoneStatus = w.Length - 12;
                    continue;
                case RowCountItem rc:
                    lastDoneStatus = TdsTokens.WriteDone(w, TdsTokens.Done, TdsTokens.DoneMore | TdsTokens.DoneCount, TdsTokens.CmdDml, rc.Count);
                    continue;
                case ErrorItem err:
                    TdsTokens.WriteError(w, err.Error, ServerName);
                    lastDoneStatus = TdsTokens.WriteDone(w, TdsTokens.Done, TdsTokens.DoneMore | TdsTokens.DoneError, 0, 0);
                    error = true;
                    continue;
            }
        }
        if (lastDoneStatus >= 0 && lastDoneStatus == w.Length - 12)
            w.PatchUShort(lastDoneStatus, w.ReadUShortAt(lastDoneStatus) & ~TdsTokens.DoneMore);
        else
            TdsTokens.WriteDone(w, TdsTokens.Done, error ? TdsTokens.DoneError : TdsTokens.DoneFinal, 0, 0);
    }

    // ------------------------------------------------------------------ RPC

    private void HandleRpc(TdsWriter w, ISqlSession session, byte[] payload)
    {
        var r = new TdsReader(payload);
        SkipAllHeaders(r);
        while (r.Remaining > 0)
        {
            string name;
            List<RpcParameter> parameters = [];
            IReadOnlyList<ExecutionItem> items;
            try
            {
                int nameLen = r.UShort();
                if (nameLen == 0xFFFF)
                {
                    int procId = r.UShort();
                    // Only procedure ID 10 is recognised here, unlike SQL Server, which also runs
                    // the other well-known IDs such as sp_prepare and sp_execute; those reach the
                    // engine under a procid_ name.
                    name = procId == 10 ? "sp_executesql" : $"procid_{procId}";
                }
                else name = r.Unicode(nameLen);
                r.UShort();   // option flags (WithRecompile, NoMetaData, ReuseMetaData)

                while (r.Remaining > 0 && r.Data[r.Pos] is not (0xFF or 0x80 or 0xFE))
                {
                    string pname = r.BVarChar();
                    byte flags = r.Byte();
                    var ti = TdsTypes.ReadTypeInfo(r);
                    object? value = TdsTypes.ReadValue(r, ti);
                    if ((flags & 0x02) != 0) continue;   // fDefaultValue: the procedure's default applies
                    if (pname.Length > 0 && pname[0] != '@') pname = "@" + pname;
                    parameters.Add(new RpcParameter(pname, TdsTypes.ToSqlType(ti), value, (flags & 0x01) != 0));
                }
                if (name == "sp_executesql")
                {
                    if (parameters.Count > 0 && parameters[0].Name.Length == 0) parameters[0] = parameters[0] with { Name = "@stmt" };
                    if (parameters.Count > 1 && parameters[1].Name.Length == 0) parameters[1] = parameters[1] with { Name = "@params" };
                }
                items = Execute(() => session.ExecuteRpc(name, parameters));
            }
            catch (NotSupportedException e)
            {
                items = [new ErrorItem(new SqlServerError(50000, e.Message))];
                r.Pos = r.Data.Length;   // cannot find the next RPC reliably
            }

            bool last = true;
            if (r.Remaining > 0) { r.Byte(); last = r.Remaining == 0; }   // batch separator
            WriteRpcResponse(w, items, parameters, last);
        }
    }

    private static void WriteRpcResponse(TdsWriter w, IReadOnlyList<ExecutionItem> items, List<RpcParameter> sent, bool last)
    {
        bool error = false;
        foreach (var item in items)
        {
            switch (item)
            {
                case ResultSetItem rs:
                    WriteResultSet(w, rs.ResultSet, TdsTokens.DoneInProc);
                    break;
                case RowCountItem rc:
                    TdsTokens.WriteDone(w, TdsTokens.DoneInProc, TdsTokens.DoneMore | TdsTokens.DoneCount, TdsTokens.CmdDml, rc.Count);
                    break;
                case ErrorItem err:
                    TdsTokens.WriteError(w, err.Error, ServerName);
                    error = true;
                    break;
                case ReturnStatusItem st:
                    TdsTokens.WriteReturnStatus(w, st.Status);
                    break;
                case ReturnValueItem rv:
                    {
                        // echo the client's own spelling of the parameter name
                        int ordinal = rv.Ordinal;
                        string name = rv.Name.Length > 0 && rv.Name[0] != '@' ? "@" + rv.Name : rv.Name;
                        int idx = sent.FindIndex(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
                        if (idx >= 0) name = sent[idx].Name;
                        TdsTokens.WriteReturnValue(w, ordinal, name, rv.Type, rv.Value);
                        break;
                    }
            }
        }
        ushort status = (ushort)((last ? 0 : TdsTokens.DoneMore) | (error ? TdsTokens.DoneError : 0));
        TdsTokens.WriteDone(w, TdsTokens.DoneProc, status, TdsTokens.CmdExecute, 0);
    }
}
