// Stand-in for Microsoft SQL Server (not the real product): writers for the TDS response tokens
// (LOGINACK, ENVCHANGE, COLMETADATA, ROW, DONE*, ERROR, RETURNVALUE, RETURNSTATUS, FEATUREEXTACK).
namespace SqlServerStandIn;

internal static class TdsTokens
{
    public const byte Done = 0xFD, DoneProc = 0xFE, DoneInProc = 0xFF;
    public const ushort DoneFinal = 0x00, DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttn = 0x20;
    public const ushort CmdSelect = 0xC1, CmdDml = 0xC5, CmdExecute = 0xE0;

    /// <summary>Writes DONE/DONEPROC/DONEINPROC; returns the position of its status field.</summary>
    public static int WriteDone(TdsWriter w, byte token, ushort status, ushort curCmd, long count)
    {
        w.Byte(token);
        int pos = w.Length;
        w.UShort(status);
        w.UShort(curCmd);
        w.Long(count);
        return pos;
    }

    public static void WriteError(TdsWriter w, SqlServerError e, string serverName)
    {
        w.Byte(0xAA);
        int lenPos = w.Reserve(2);
        int start = w.Length;
        w.Int(e.Number);
        w.Byte(e.State);
        w.Byte(e.Class);
        w.USVarChar(e.Message);
        w.BVarChar(serverName);
        w.BVarChar(e.Procedure ?? "");
        w.Int(e.LineNumber);
        w.PatchUShort(lenPos, w.Length - start);
    }

    public static void WriteEnvChange(TdsWriter w, byte type, string newValue, string oldValue)
    {
        w.Byte(0xE3);
        int lenPos = w.Reserve(2);
        int start = w.Length;
        w.Byte(type);
        w.BVarChar(newValue);
        w.BVarChar(oldValue);
        w.PatchUShort(lenPos, w.Length - start);
    }

    public static void WriteEnvChangeBytes(TdsWriter w, byte type, ReadOnlySpan<byte> newValue, ReadOnlySpan<byte> oldValue)
    {
        w.Byte(0xE3);
        w.UShort(1 + 1 + newValue.Length + 1 + oldValue.Length);
        w.Byte(type);
        w.Byte((byte)newValue.Length); w.Bytes(newValue);
        w.Byte((byte)oldValue.Length); w.Bytes(oldValue);
    }

    /// <summary>
    /// This stub always acknowledges TDS 7.4 and server version 16.0.1000, whatever the client's
    /// LOGIN7 asked for. Real SQL Server reports the TDS version it agreed with the client, and its
    /// own build number.
    /// </summary>
    public static void WriteLoginAck(TdsWriter w)
    {
        w.Byte(0xAD);
        int lenPos = w.Reserve(2);
        int start = w.Length;
        w.Byte(1);                                   // interface: SQL_TSQL
        w.Bytes([0x74, 0x00, 0x00, 0x04]);           // TDS 7.4, high byte first
        w.BVarChar("Microsoft SQL Server");
        w.Bytes([16, 0, 0x03, 0xE8]);                // 16.0.1000
        w.PatchUShort(lenPos, w.Length - start);
    }

    public static void WriteColMetadata(TdsWriter w, IReadOnlyList<ResultColumn> columns, IReadOnlyList<SqlType> types)
    {
        w.Byte(0x81);
        w.UShort(columns.Count);
        for (int i = 0; i < columns.Count; i++)
        {
            w.Int(0);                                          // UserType
            // Flags: always fNullable — SqlClient reads a non-nullable INTN/BITN/FLTN... column as the fixed-length
            // type (no length byte), so the nullable variants are only correct with the flag set.
            w.UShort(0x0001);
            TdsTypes.WriteTypeInfo(w, types[i]);
            w.BVarChar(columns[i].Name);
        }
    }

    public static void WriteRow(TdsWriter w, IReadOnlyList<SqlType> types, object?[] row)
    {
        w.Byte(0xD1);
        for (int i = 0; i < types.Count; i++)
            TdsTypes.WriteValue(w, types[i], i < row.Length ? row[i] : null);
    }

    public static void WriteReturnStatus(TdsWriter w, int status)
    {
        w.Byte(0x79);
        w.Int(status);
    }

    public static void WriteReturnValue(TdsWriter w, int ordinal, string name, SqlType type, object? value)
    {
        var t = TdsTypes.Normalize(type);
        w.Byte(0xAC);
        w.UShort(ordinal);
        w.BVarChar(name);
        w.Byte(0x01);               // output parameter
        w.Int(0);                   // UserType
        w.UShort(0x0001);           // nullable
        TdsTypes.WriteTypeInfo(w, t);
        TdsTypes.WriteValue(w, t, value);
    }
}
