// Part of a stand-in for Microsoft SQL Server (not the real product): in-memory tables, constraints and the
// catalog (tables, views, procedures, functions) of the T-SQL engine.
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
    public ScalarExpression? Computed;
}

sealed class UniqueKey
{
    public string Name = "";
    public int[] Cols = [];
    public bool IsPrimary, IsConstraint;
    public BooleanExpression? Filter;
    public Dictionary<object?[], List<object?[]>>? Index; // lazily built hash index; dropped on delete/update/undo
}

sealed class CheckDef { public string Name = ""; public BooleanExpression Expr = null!; public string? Column; }

sealed class ForeignKeyDef
{
    public string Name = ""; public int[] Cols = []; public string RefTable = ""; public string[] RefCols = [];
    public DeleteUpdateAction OnDelete, OnUpdate;
}

sealed class Table
{
    public string Schema = "dbo", Name = "";
    public List<Column> Cols = [];
    public List<object?[]> Rows = [];
    public List<UniqueKey> Keys = [];
    public List<CheckDef> Checks = [];
    public List<ForeignKeyDef> Fks = [];
    public int IdentityCol = -1;
    public decimal IdSeed = 1, IdInc = 1, IdCurrent; public bool IdUsed;
    public bool IsTemp; // table variable or #temp: not part of transactions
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

sealed class ViewDef { public string Schema = "dbo", Name = ""; public List<string> Columns = []; public SelectStatement Select = null!; }

sealed class Catalog
{
    static readonly StringComparer C = StringComparer.OrdinalIgnoreCase;
    public readonly Dictionary<string, Table> Tables = new(C);
    public readonly Dictionary<string, ProcDef> Procs = new(C);
    public readonly Dictionary<string, FuncDef> Funcs = new(C);
    public readonly Dictionary<string, ViewDef> Views = new(C);
    public readonly Dictionary<string, int> ObjectIds = new(C);
    public readonly Dictionary<string, string> ObjectTypes = new(C);
    public readonly Dictionary<string, Table> TableTypes = new(C);
    int nextId = 245575913;

    public static string Key(string? schema, string name) => $"{(string.IsNullOrEmpty(schema) ? "dbo" : schema)}.{name}";
    public static string Key(SchemaObjectName n) => Key(n.SchemaIdentifier?.Value, n.BaseIdentifier.Value);

    public void Register(string key, string type)
    {
        if (!ObjectIds.ContainsKey(key)) ObjectIds[key] = nextId += 16000;
        ObjectTypes[key] = type;
    }
    public void Unregister(string key) { ObjectIds.Remove(key); ObjectTypes.Remove(key); }
}

enum UndoKind { Insert, Delete, Update }
readonly record struct Undo(UndoKind Kind, Table T, object?[] Row, object?[]? Old);
