// Part of a stand-in for Microsoft SQL Server (not the real product): the in-memory T-SQL engine entry points
// (SqlEngine, sessions, batches, RPCs, schema loading). Everything the engine knows comes from the schema scripts.
#nullable enable annotations
using System.Text.RegularExpressions;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn;

public sealed class SqlEngine : ISqlEngine
{
    internal readonly Catalog Cat = new();
    internal readonly object Gate = new();
    internal string DatabaseName = "StandIn";
    int nextSpid = 51;

    internal static TSqlFragment Parse(string sql)
    {
        var parser = new TSql170Parser(true);
        using var reader = new StringReader(sql);
        var frag = parser.Parse(reader, out var errors);
        if (errors.Count > 0)
        {
            var e = errors[0];
            // Every parse error becomes error 102 with severity 15, carrying only the first
            // error's message and line; SQL Server also uses other numbers for syntax errors, such
            // as 156 near a keyword.
            throw new SqlServerError(102, e.Message, 15, 1, null, e.Line);
        }
        return frag;
    }

    public void LoadSchema(string folder)
    {
        var files = Directory.GetFiles(folder, "*.sql").OrderBy(f => Path.GetFileName(f), StringComparer.Ordinal).ToList();
        using var s = (Session)OpenSession();
        foreach (var file in files)
        {
            var text = File.ReadAllText(file);
            foreach (var batch in SplitBatches(text))
            {
                if (string.IsNullOrWhiteSpace(batch)) continue;
                var items = s.ExecuteBatch(batch);
                var err = items.OfType<ErrorItem>().FirstOrDefault();
                if (err != null)
                    throw new InvalidOperationException($"{Path.GetFileName(file)}: error {err.Error.Number} (line {err.Error.LineNumber}): {err.Error.Message}", err.Error);
            }
        }
    }

    internal static IEnumerable<string> SplitBatches(string text)
    {
        var sb = new System.Text.StringBuilder();
        foreach (var line in text.Replace("\r\n", "\n").Split('\n'))
        {
            if (Regex.IsMatch(line, @"^\s*GO\s*(--.*)?$", RegexOptions.IgnoreCase)) { yield return sb.ToString(); sb.Clear(); }
            else sb.Append(line).Append('\n');
        }
        if (sb.Length > 0) yield return sb.ToString();
    }

    public ISqlSession OpenSession() => new Session(this, Interlocked.Increment(ref nextSpid));
}

sealed class Var
{
    public string Name = "";
    public SqlType Type = ST.Int;
    public object? Value;
    public Table? Table;
}

sealed class Session : ISqlSession
{
    internal readonly SqlEngine E;
    internal readonly int Spid;
    internal readonly Dictionary<string, (object? Value, bool ReadOnly)> Context = new(StringComparer.OrdinalIgnoreCase);
    internal int TranCount;
    internal bool NoCount, XactAbort, Doomed;
    internal long RowCount;
    internal readonly List<Undo> Log = [];
    internal readonly List<SqlServerError> ErrorStack = [];
    internal List<ExecutionItem> Out = [];

    public Session(SqlEngine e, int spid) { E = e; Spid = spid; }

    public IReadOnlyList<ExecutionItem> ExecuteBatch(string sql)
    {
        lock (E.Gate)
        {
            Out = [];
            var frame = new Frame(this, null);
            try
            {
                var frag = SqlEngine.Parse(sql);
                foreach (var b in ((TSqlScript)frag).Batches)
                    frame.ExecList(b.Statements);
            }
            catch (Exception ex) { Fail(ex); }
            return Out;
        }
    }

    internal void Fail(Exception ex)
    {
        var err = Frame.ToSqlError(ex);
        // Any error that reaches this point rolls back an open transaction whether or not
        // XactAbort is set; in SQL Server, a statement-terminating error with XACT_ABORT OFF
        // leaves the transaction open.
        if (TranCount > 0) RollbackAll();
        Out.Add(new ErrorItem(err));
    }

    public IReadOnlyList<ExecutionItem> ExecuteRpc(string procedureName, IReadOnlyList<RpcParameter> parameters)
    {
        lock (E.Gate)
        {
            Out = [];
            var frame = new Frame(this, null);
            try
            {
                var name = Frame.NormalizeName(procedureName, out var schema);
                if (name.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
                {
                    var args = parameters.Select(p => new Frame.Arg(p.Name, p.Value, p.IsOutput, p.Type)).ToList();
                    var outs = frame.RunExecuteSql(args);
                    EmitOutputs(parameters, outs);
                    Out.Add(new ReturnStatusItem(0));
                }
                else
                {
                    var proc = frame.FindProc(schema, name);
                    var args = parameters.Select(p => new Frame.Arg(p.Name, p.Value, p.IsOutput, p.Type)).ToList();
                    var (ret, outs) = frame.CallProc(proc, args);
                    EmitOutputs(parameters, outs);
                    Out.Add(new ReturnStatusItem(ret));
                }
            }
            catch (Exception ex) { Fail(ex); }
            return Out;
        }
    }

    void EmitOutputs(IReadOnlyList<RpcParameter> parameters, Dictionary<int, (SqlType T, object? V)> outs)
    {
        for (int i = 0; i < parameters.Count; i++)
            if (parameters[i].IsOutput && outs.TryGetValue(i, out var o))
                Out.Add(new ReturnValueItem(i, parameters[i].Name, o.T, o.V));
    }

    internal void RollbackAll()
    {
        UndoTo(0, false);
        TranCount = 0;
        Doomed = false;
    }

    internal void UndoTo(int mark, bool tableVariables = true)
    {
        for (int i = Log.Count - 1; i >= mark; i--)
        {
            var u = Log[i];
            if (!tableVariables && u.T.IsTemp) continue;
            u.T.InvalidateIndexes();
            switch (u.Kind)
            {
                case UndoKind.Insert: RemoveRef(u.T.Rows, u.Row); break;
                case UndoKind.Delete: u.T.Rows.Add(u.Row); break;
                case UndoKind.Update: Array.Copy(u.Old!, u.Row, u.Row.Length); break;
            }
        }
        Log.RemoveRange(mark, Log.Count - mark);
    }

    internal static void RemoveRef(List<object?[]> rows, object?[] row)
    {
        for (int i = rows.Count - 1; i >= 0; i--) if (ReferenceEquals(rows[i], row)) { rows.RemoveAt(i); return; }
    }

    public void Dispose()
    {
        lock (E.Gate) { if (TranCount > 0) RollbackAll(); }
    }
}
