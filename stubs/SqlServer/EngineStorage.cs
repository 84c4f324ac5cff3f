// Part of a stand-in for Microsoft SQL Server (not the real product): in-memory tables, constraints and the
// catalog (tables, procedures, functions) of the T-SQL engine.
#nullable enable annotations
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn;

sealed class Column
{
    public string Name = "";
    public SqlType Type = ST.Int;
    public bool Nullable = true;
    public bool Identity;
    public ScalarExpression? Default;
}

sealed class UniqueKey
{
    public string Name = "";
    public int[] Cols = [];
    public bool IsPrimary, IsConstraint;
    public Dictionary<object?[], List<object?[]>>? Index; // lazily built hash index; dropped on delete/update/undo
}

sealed class Table
{
    public string Schema = "dbo", Name = "";
    public List<Column> Cols = [];
    public List<object?[]> Rows = [];
    public List<UniqueKey> Keys = [];
    public int IdentityCol = -1;
    public decimal IdSeed = 1, IdInc = 1, IdCurrent; public bool IdUsed;
    public bool IsTemp; // table variable: not part of transactions
    public string FullName => $"{Schema}.{Name}";
    public void InvalidateIndexes() { foreach (var k in Keys) k.Index = null; }
    public int ColIndex(string name) => Cols.FindIndex(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
}

sealed class ProcDef
{
    public string Schema = "dbo", Name = "";
    public List<ProcedureParameter> Params = [];
    public StatementList Body = null!;
}

sealed class FuncDef
{
    public string Schema = "dbo", Name = "";
    public List<ProcedureParameter> Params = [];
    public FunctionReturnType Return = null!;
    public StatementList? Body;
}

sealed class Catalog
{
    static readonly StringComparer C = StringComparer.OrdinalIgnoreCase;
    public readonly Dictionary<string, Table> Tables = new(C);
    public readonly Dictionary<string, ProcDef> Procs = new(C);
    public readonly Dictionary<string, FuncDef> Funcs = new(C);
    public readonly Dictionary<string, int> ObjectIds = new(C);
    public readonly Dictionary<string, string> ObjectTypes = new(C);
    int nextId = 245575913;

    public static string Key(string? schema, string name) => $"{(string.IsNullOrEmpty(schema) ? "dbo" : schema)}.{name}";
    public static string Key(SchemaObjectName n) => Key(n.SchemaIdentifier?.Value, n.BaseIdentifier.Value);

    public void Register(string key, string type)
    {
        if (!ObjectIds.ContainsKey(key)) ObjectIds[key] = nextId += 16000;
        ObjectTypes[key] = type;
    }
}

enum UndoKind { Insert, Delete, Update }
readonly record struct Undo(UndoKind Kind, Table T, object?[] Row, object?[]? Old);
