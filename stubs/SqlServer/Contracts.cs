// Stand-in for Microsoft SQL Server (not the real product): the seam between the TDS listener (Tds*.cs)
// and the T-SQL engine (Engine*.cs). Values travel as plain .NET objects: null (SQL NULL), bool, byte, short,
// int, long, decimal, double, float, string, byte[], Guid, DateTime (datetime2/datetime/date), DateTimeOffset, TimeSpan.
namespace SqlServerStandIn;

public enum SqlTypeKind { Bit, TinyInt, SmallInt, Int, BigInt, Decimal, Float, Real, Money, NVarChar, VarChar, NChar, Char, VarBinary, Binary, UniqueIdentifier, DateTime2, DateTime, Date, Time, DateTimeOffset, SqlVariant }

/// <summary>Length in characters (n-types) or bytes; -1 = max. Precision/Scale for decimal, Scale for datetime2/time.</summary>
public sealed record SqlType(SqlTypeKind Kind, int Length = 0, byte Precision = 0, byte Scale = 0);

public sealed record ResultColumn(string Name, SqlType Type);

public sealed class ResultSet
{
    public List<ResultColumn> Columns { get; } = [];
    public List<object?[]> Rows { get; } = [];
}

/// <summary>An error as SQL Server reports it (THROW: Class 16; the batch stops).</summary>
public sealed class SqlServerError(int number, string message, byte @class = 16, byte state = 1, string? procedure = null, int line = 1) : Exception(message)
{
    public int Number { get; } = number;
    public byte Class { get; } = @class;
    public byte State { get; } = state;
    public string? Procedure { get; } = procedure;
    public int LineNumber { get; } = line;
}

public sealed record RpcParameter(string Name, SqlType Type, object? Value, bool IsOutput);

/// <summary>What a batch or RPC produced, in order.</summary>
public abstract record ExecutionItem;
public sealed record ResultSetItem(ResultSet ResultSet) : ExecutionItem;
public sealed record RowCountItem(long Count) : ExecutionItem;          // a statement's DONE count (suppressed when NOCOUNT is ON)
public sealed record ErrorItem(SqlServerError Error) : ExecutionItem;    // the batch/RPC ends after it
public sealed record ReturnStatusItem(int Status) : ExecutionItem;      // RPC only
public sealed record ReturnValueItem(int Ordinal, string Name, SqlType Type, object? Value) : ExecutionItem; // OUTPUT parameters of an RPC

public interface ISqlSession : IDisposable
{
    /// <summary>Runs a SQLBatch text.</summary>
    IReadOnlyList<ExecutionItem> ExecuteBatch(string sql);
    /// <summary>Runs an RPC: a procedure name (dbo.X, sys.sp_set_session_context, sp_executesql with @stmt/@params).</summary>
    IReadOnlyList<ExecutionItem> ExecuteRpc(string procedureName, IReadOnlyList<RpcParameter> parameters);
}

public interface ISqlEngine
{
    /// <summary>Runs each file's batches (split on GO lines) in name order; throws on the first error.</summary>
    void LoadSchema(string folder);
    ISqlSession OpenSession();
}
