// Stand-in for Microsoft SQL Server (not the real product): byte-level helpers for the TDS protocol
// (little-endian writer/reader, packet framing, and the stream that wraps the TLS handshake in PRELOGIN packets).
using System.Buffers.Binary;
using System.Text;

namespace SqlServerStandIn;

/// <summary>A growable little-endian byte buffer for building TDS token streams.</summary>
internal sealed class TdsWriter
{
    private byte[] _buf = new byte[4096];
    private int _len;

    public int Length => _len;
    public ReadOnlySpan<byte> Written => _buf.AsSpan(0, _len);

    private void Ensure(int n)
    {
        if (_len + n > _buf.Length) Array.Resize(ref _buf, Math.Max(_buf.Length * 2, _len + n));
    }

    public void Byte(byte b) { Ensure(1); _buf[_len++] = b; }
    public void Bytes(ReadOnlySpan<byte> s) { Ensure(s.Length); s.CopyTo(_buf.AsSpan(_len)); _len += s.Length; }
    public void UShort(int v) { Ensure(2); BinaryPrimitives.WriteUInt16LittleEndian(_buf.AsSpan(_len), (ushort)v); _len += 2; }
    public void UShortBE(int v) { Ensure(2); BinaryPrimitives.WriteUInt16BigEndian(_buf.AsSpan(_len), (ushort)v); _len += 2; }
    public void Int(int v) { Ensure(4); BinaryPrimitives.WriteInt32LittleEndian(_buf.AsSpan(_len), v); _len += 4; }
    public void Long(long v) { Ensure(8); BinaryPrimitives.WriteInt64LittleEndian(_buf.AsSpan(_len), v); _len += 8; }
    public void ULong(ulong v) { Ensure(8); BinaryPrimitives.WriteUInt64LittleEndian(_buf.AsSpan(_len), v); _len += 8; }

    /// <summary>Low <paramref name="count"/> bytes of v, little-endian.</summary>
    public void UIntN(long v, int count) { for (int i = 0; i < count; i++) Byte((byte)(v >> (8 * i))); }

    public void Unicode(string s)
    {
        int n = Encoding.Unicode.GetByteCount(s);
        Ensure(n);
        Encoding.Unicode.GetBytes(s, _buf.AsSpan(_len));
        _len += n;
    }

    /// <summary>B_VARCHAR: byte character count, UTF-16LE.</summary>
    public void BVarChar(string? s) { s ??= ""; if (s.Length > 255) s = s[..255]; Byte((byte)s.Length); Unicode(s); }
    /// <summary>US_VARCHAR: ushort character count, UTF-16LE.</summary>
    public void USVarChar(string? s) { s ??= ""; if (s.Length > 65535) s = s[..65535]; UShort(s.Length); Unicode(s); }

    public int Reserve(int n) { Ensure(n); int p = _len; _len += n; return p; }
    public void PatchUShort(int pos, int v) => BinaryPrimitives.WriteUInt16LittleEndian(_buf.AsSpan(pos), (ushort)v);
    public ushort ReadUShortAt(int pos) => BinaryPrimitives.ReadUInt16LittleEndian(_buf.AsSpan(pos));
}

/// <summary>A little-endian reader over one reassembled TDS message.</summary>
internal sealed class TdsReader(byte[] data, int start = 0)
{
    private readonly byte[] _data = data;
    public int Pos = start;

    public int Remaining => _data.Length - Pos;
    public byte[] Data => _data;

    private ReadOnlySpan<byte> Take(int n)
    {
        if (n < 0 || Pos + n > _data.Length) throw new InvalidDataException("TDS message is truncated.");
        var s = _data.AsSpan(Pos, n);
        Pos += n;
        return s;
    }

    public byte Byte() => Take(1)[0];
    public ushort UShort() => BinaryPrimitives.ReadUInt16LittleEndian(Take(2));
    public int Int() => BinaryPrimitives.ReadInt32LittleEndian(Take(4));
    public long Long() => BinaryPrimitives.ReadInt64LittleEndian(Take(8));
    public ulong ULong() => BinaryPrimitives.ReadUInt64LittleEndian(Take(8));
    public byte[] Bytes(int n) => Take(n).ToArray();
    public void Skip(int n) => Take(n);
    public long UIntN(int count) { long v = 0; var s = Take(count); for (int i = 0; i < count; i++) v |= (long)s[i] << (8 * i); return v; }
    public string Unicode(int chars) => Encoding.Unicode.GetString(Take(chars * 2));
    public string BVarChar() => Unicode(Byte());
}

internal static class TdsPacket
{
    public const int HeaderSize = 8;
    public const byte StatusEom = 0x01;
    public const byte StatusResetConnection = 0x08;

    public const byte SqlBatch = 0x01, Rpc = 0x03, TabularResult = 0x04, Attention = 0x06,
        Login7 = 0x10, PreLogin = 0x12;

    /// <summary>Frames a message into packets of at most <paramref name="packetSize"/> bytes (EOM on the last).</summary>
    public static byte[] Frame(byte type, ReadOnlySpan<byte> payload, int packetSize, int spid, ref byte packetId)
    {
        int chunk = packetSize - HeaderSize;
        int count = Math.Max(1, (payload.Length + chunk - 1) / chunk);
        var result = new byte[payload.Length + count * HeaderSize];
        int src = 0, dst = 0;
        for (int i = 0; i < count; i++)
        {
            int n = Math.Min(chunk, payload.Length - src);
            result[dst] = type;
            result[dst + 1] = i == count - 1 ? StatusEom : (byte)0;
            BinaryPrimitives.WriteUInt16BigEndian(result.AsSpan(dst + 2), (ushort)(n + HeaderSize));
            BinaryPrimitives.WriteUInt16BigEndian(result.AsSpan(dst + 4), (ushort)spid);
            result[dst + 6] = packetId++;
            result[dst + 7] = 0;
            payload.Slice(src, n).CopyTo(result.AsSpan(dst + HeaderSize));
            src += n;
            dst += n + HeaderSize;
        }
        return result;
    }

    /// <summary>Reads exactly buffer.Length bytes; false on a clean end of stream before the first byte.</summary>
    public static bool ReadExactly(Stream s, Span<byte> buffer)
    {
        int got = 0;
        while (got < buffer.Length)
        {
            int n = s.Read(buffer[got..]);
            if (n == 0)
            {
                if (got == 0) return false;
                throw new EndOfStreamException("Connection closed in the middle of a TDS packet.");
            }
            got += n;
        }
        return true;
    }
}

/// <summary>
/// Sits under SslStream during the TLS handshake of TDS 7.x: TLS records travel inside PRELOGIN (0x12) packets.
/// After the handshake (<see cref="Passthrough"/> = true) TLS records go directly over the socket.
/// </summary>
internal sealed class TdsTlsHandshakeStream(Stream inner) : Stream
{
    private readonly Stream _inner = inner;
    private int _remainingInPacket;
    private byte _packetId = 1;

    public bool Passthrough { get; set; }

    public override int Read(byte[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));

    public override int Read(Span<byte> buffer)
    {
        if (Passthrough) return _inner.Read(buffer);
        if (buffer.Length == 0) return 0;
        Span<byte> header = stackalloc byte[TdsPacket.HeaderSize];
        while (_remainingInPacket == 0)
        {
            if (!TdsPacket.ReadExactly(_inner, header)) return 0;
            _remainingInPacket = BinaryPrimitives.ReadUInt16BigEndian(header[2..]) - TdsPacket.HeaderSize;
            if (_remainingInPacket < 0) throw new InvalidDataException("Bad TDS packet length during TLS handshake.");
        }
        int n = _inner.Read(buffer[..Math.Min(buffer.Length, _remainingInPacket)]);
        _remainingInPacket -= n;
        return n;
    }

    public override void Write(byte[] buffer, int offset, int count) => Write(buffer.AsSpan(offset, count));

    public override void Write(ReadOnlySpan<byte> buffer)
    {
        if (Passthrough) { _inner.Write(buffer); return; }
        _inner.Write(TdsPacket.Frame(TdsPacket.PreLogin, buffer, 4096, 0, ref _packetId));
    }

    public override void Flush() => _inner.Flush();

    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => true;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
}
