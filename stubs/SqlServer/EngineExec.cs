// Part of a stand-in for Microsoft SQL Server (not the real product): statement execution of the T-SQL engine
// (DDL, variables, control flow, TRY/CATCH, transactions, procedures, INSERT/UPDATE/DELETE/MERGE).
#nullable enable annotations
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn;

enum Flow { Normal, Break, Continue, Return }

sealed partial class Frame
{
    internal readonly Session S;
    Catalog Cat => S.E.Cat;
    internal readonly Dictionary<string, Var> Vars = new(StringComparer.OrdinalIgnoreCase);
    internal readonly string? Proc;
    internal int Depth;
    internal bool IsFunction;
    internal SqlType? FuncType;
    internal object? FuncReturn;
    internal int ReturnCode;
    internal decimal? ScopeIdentity;
    internal List<List<object?[]>>? Capture; // INSERT ... EXEC
    SqlServerError? CurErr => S.ErrorStack.Count > 0 ? S.ErrorStack[^1] : null;
    readonly HashSet<string> identityInsert = new(StringComparer.OrdinalIgnoreCase);

    public Frame(Session s, string? proc) { S = s; Proc = proc; }

    internal static SqlServerError ToSqlError(Exception ex) => ex switch
    {
        SqlServerError e => e,
        DivideByZeroException => new SqlServerError(8134, "Divide by zero error encountered."),
        OverflowException => new SqlServerError(8115, "Arithmetic overflow error converting expression to data type numeric."),
        _ => new SqlServerError(50000, "Stand-in engine error: " + ex.GetType().Name + ": " + ex.Message
            + (Environment.GetEnvironmentVariable("STANDIN_ENGINE_TRACE") == "1" ? "\n" + ex.StackTrace : ""))
    };

    internal static string NormalizeName(string name, out string? schema)
    {
        var parts = name.Split('.').Select(p => p.Trim().Trim('[', ']')).ToList();
        schema = parts.Count >= 2 && parts[^2].Length > 0 ? parts[^2] : null;
        return parts[^1];
    }

    void Emit(ExecutionItem item)
    {
        if (Capture != null && item is ResultSetItem rs) { Capture.Add(rs.ResultSet.Rows); return; }
        if (Capture != null && item is RowCountItem) return;
        S.Out.Add(item);
    }

    void EmitCount(long n) { if (!S.NoCount) Emit(new RowCountItem(n)); }

    internal Flow ExecList(StatementList? list) => list == null ? Flow.Normal : ExecList(list.Statements);

    internal Flow ExecList(IList<TSqlStatement> stmts)
    {
        foreach (var st in stmts)
        {
            var f = Exec(st);
            if (f != Flow.Normal) return f;
        }
        return Flow.Normal;
    }

    Flow Exec(TSqlStatement st)
    {
        try { return ExecInner(st); }
        catch (SqlServerError e) when (e.LineNumber <= 1 && st.StartLine > 1 && e.Number != 102 && !(e.Data.Contains("lined")))
        {
            var ne = new SqlServerError(e.Number, e.Message, e.Class, e.State, e.Procedure ?? Proc?.Split('.')[^1], st.StartLine);
            ne.Data["lined"] = true;
            throw ne;
        }
    }

    Flow ExecInner(TSqlStatement st)
    {
        switch (st)
        {
            case BeginEndBlockStatement be: return ExecList(be.StatementList);
            case IfStatement ifs:
            {
                var p = CompileBool(ifs.Predicate, RootScope());
                if (p(RootCtx) == true) return Exec(ifs.ThenStatement);
                return ifs.ElseStatement != null ? Exec(ifs.ElseStatement) : Flow.Normal;
            }
            case WhileStatement ws:
            {
                while (true)
                {
                    var p = CompileBool(ws.Predicate, RootScope());
                    if (p(RootCtx) != true) break;
                    var f = Exec(ws.Statement);
                    if (f == Flow.Break) break;
                    if (f == Flow.Return) return f;
                }
                return Flow.Normal;
            }
            case BreakStatement: return Flow.Break;
            case ContinueStatement: return Flow.Continue;
            case ReturnStatement rs:
            {
                if (IsFunction)
                {
                    FuncReturn = rs.Expression == null ? null : ST.Coerce(EvalScalar(rs.Expression, out var t), FuncType!, t);
                }
                else if (rs.Expression != null)
                {
                    var v = EvalScalar(rs.Expression, out _);
                    ReturnCode = v == null ? 0 : (int)ST.ToLong(v);
                }
                return Flow.Return;
            }
            case TryCatchStatement tc: return ExecTry(tc);
            case ThrowStatement th:
            {
                if (th.ErrorNumber == null)
                {
                    var cur = CurErr ?? throw new SqlServerError(10704, "To rethrow an error, a THROW statement must be used inside a CATCH block.");
                    var re = new SqlServerError(cur.Number, cur.Message, cur.Class, cur.State, cur.Procedure, cur.LineNumber);
                    re.Data["lined"] = true;
                    throw re;
                }
                var num = EvalScalar(th.ErrorNumber, out _); var msg = EvalScalar(th.Message, out _); var state = EvalScalar(th.State, out _);
                int n = (int)ST.ToLong(num ?? 0);
                if (n < 50000) throw new SqlServerError(35100, $"Error number {n} in the THROW statement is outside the valid range. Specify an error number in the valid range of 50000 to 2147483647.");
                throw new SqlServerError(n, ST.ToStr(msg ?? ""), 16, (byte)ST.ToLong(state ?? 1), Proc?.Split('.')[^1], th.StartLine) { Data = { ["lined"] = true } };
            }
            case RaiseErrorStatement re: return RaiseError(re);
            case PrintStatement: return Flow.Normal;
            case DeclareVariableStatement dv:
                foreach (var d in dv.Declarations)
                {
                    var name = d.VariableName.Value;
                    if (d.DataType is UserDataTypeReference ut && Cat.TableTypes.TryGetValue(Catalog.Key(ut.Name), out var tt))
                    {
                        Vars[name] = new Var { Name = name, Table = CloneTableDef(tt) };
                        continue;
                    }
                    var t = ST.FromDataType(d.DataType);
                    if (!Vars.TryGetValue(name, out var v)) { v = new Var { Name = name, Type = t }; Vars[name] = v; }
                    if (d.Value != null) { var val = EvalScalar(d.Value, out var vt); v.Value = ST.Coerce(val, t, vt); }
                }
                return Flow.Normal;
            case DeclareTableVariableStatement dt:
            {
                var name = dt.Body.VariableName.Value;
                if (!Vars.ContainsKey(name)) Vars[name] = new Var { Name = name, Table = BuildTable(dt.Body.Definition, name, true) };
                return Flow.Normal;
            }
            case SetVariableStatement sv:
            {
                var v = GetVar(sv.Variable.Name);
                var e = Compile(sv.Expression, RootScope());
                Assign(v, sv.AssignmentKind, e, RootCtx);
                S.RowCount = 1;
                return Flow.Normal;
            }
            case PredicateSetStatement ps:
                if (ps.Options.HasFlag(SetOptions.NoCount)) S.NoCount = ps.IsOn;
                if (ps.Options.HasFlag(SetOptions.XactAbort)) S.XactAbort = ps.IsOn;
                return Flow.Normal;
            case SetTransactionIsolationLevelStatement or SetCommandStatement or UseStatement or SetStatisticsStatement or SetRowCountStatement
                or GrantStatement or DenyStatement or RevokeStatement or CreateSchemaStatement or CreateUserStatement or CreateRoleStatement
                or AlterRoleStatement or CreateLoginStatement or AlterDatabaseStatement or CreateStatisticsStatement or UpdateStatisticsStatement:
                return Flow.Normal;
            case SetIdentityInsertStatement sii:
            {
                var t = ResolveTable(sii.Table);
                if (sii.IsOn) identityInsert.Add(t.FullName); else identityInsert.Remove(t.FullName);
                return Flow.Normal;
            }
            case BeginTransactionStatement:
                S.TranCount++; return Flow.Normal;
            case CommitTransactionStatement:
                if (S.TranCount == 0) throw new SqlServerError(3902, "The COMMIT TRANSACTION request has no corresponding BEGIN TRANSACTION.");
                if (S.Doomed) throw new SqlServerError(3930, "The current transaction cannot be committed and cannot support operations that write to the log file. Roll back the transaction.");
                if (--S.TranCount == 0) S.Log.Clear();
                return Flow.Normal;
            case RollbackTransactionStatement rb:
            {
                if (S.TranCount == 0) throw new SqlServerError(3903, "The ROLLBACK TRANSACTION request has no corresponding BEGIN TRANSACTION.");
                var sp = rb.Name?.Value;
                if (sp != null && savepoints.TryGetValue(sp, out var mark)) { S.UndoTo(Math.Min(mark, S.Log.Count)); return Flow.Normal; }
                S.RollbackAll();
                return Flow.Normal;
            }
            case SaveTransactionStatement sav:
                savepoints[sav.Name?.Value ?? ""] = S.Log.Count; return Flow.Normal;
            case ExecuteStatement ex: ExecExecute(ex.ExecuteSpecification); return Flow.Normal;
            case SelectStatement sel: Dml(() => ExecSelect(sel), sel.Into != null); return Flow.Normal;
            case InsertStatement ins: Dml(() => ExecInsert(ins.InsertSpecification, ins.WithCtesAndXmlNamespaces), true); return Flow.Normal;
            case UpdateStatement up: Dml(() => ExecUpdate(up.UpdateSpecification, up.WithCtesAndXmlNamespaces), true); return Flow.Normal;
            case DeleteStatement del: Dml(() => ExecDelete(del.DeleteSpecification, del.WithCtesAndXmlNamespaces), true); return Flow.Normal;
            case MergeStatement mg: Dml(() => ExecMerge(mg.MergeSpecification, mg.WithCtesAndXmlNamespaces), true); return Flow.Normal;
            case TruncateTableStatement tr:
            {
                var t = ResolveTable(tr.TableName);
                Dml(() => { foreach (var r in t.Rows.ToList()) LogDelete(t, r); t.Rows.Clear(); t.InvalidateIndexes(); if (t.IdentityCol >= 0) t.IdUsed = false; }, true);
                return Flow.Normal;
            }
            default: ExecDdl(st); return Flow.Normal;
        }
    }
    readonly Dictionary<string, int> savepoints = new(StringComparer.OrdinalIgnoreCase);

    object? EvalScalar(ScalarExpression e, out SqlType t)
    {
        var c = Compile(e, RootScope());
        t = c.T;
        var v = c.F(RootCtx);
        return v is DefaultMarker ? null : v;
    }

    /// <summary>Statement atomicity: a failing data modification leaves no partial changes.</summary>
    void Dml(Action a, bool writes)
    {
        if (writes && S.Doomed) throw new SqlServerError(3930, "The current transaction cannot be committed and cannot support operations that write to the log file. Roll back the transaction.");
        int mark = S.Log.Count;
        try { a(); }
        catch { S.UndoTo(Math.Min(mark, S.Log.Count)); throw; }
        if (S.TranCount == 0) S.Log.Clear();
    }

    Flow ExecTry(TryCatchStatement tc)
    {
        int tran = S.TranCount;
        try
        {
            return ExecList(tc.TryStatements);
        }
        catch (Exception ex) when (ex is not StackOverflowException)
        {
            var err = ToSqlError(ex);
            if (S.TranCount > 0 && S.XactAbort) S.Doomed = true;
            S.ErrorStack.Add(err);
            S.LastError = err.Number;
            try { return ExecList(tc.CatchStatements); }
            finally { S.ErrorStack.RemoveAt(S.ErrorStack.Count - 1); }
        }
    }

    Flow RaiseError(RaiseErrorStatement re)
    {
        var first = EvalScalar(re.FirstParameter, out _);
        var sev = (int)ST.ToLong(EvalScalar(re.SecondParameter, out _) ?? 16);
        var state = (int)ST.ToLong(EvalScalar(re.ThirdParameter, out _) ?? 1);
        var args = re.OptionalParameters.Select(p => EvalScalar(p, out _)).ToList();
        int num = 50000; string msg;
        if (first is string fmt)
        {
            var sb = new System.Text.StringBuilder(); int ai = 0;
            for (int i = 0; i < fmt.Length; i++)
            {
                if (fmt[i] == '%' && i + 1 < fmt.Length)
                {
                    int j = i + 1;
                    while (j < fmt.Length && "-+ #0123456789.lhI64".Contains(fmt[j])) j++;
                    if (j < fmt.Length && "sdiuxXo".Contains(fmt[j])) { sb.Append(ai < args.Count ? (args[ai] == null ? "(null)" : ST.ToStr(args[ai]!)) : ""); ai++; i = j; continue; }
                    if (fmt[j - 1] == '%' && j < fmt.Length && fmt[j] == '%') { sb.Append('%'); i = j; continue; }
                }
                sb.Append(fmt[i]);
            }
            msg = sb.ToString();
        }
        else { num = (int)ST.ToLong(first ?? 50000); msg = $"Error {num}"; }
        if (sev <= 10) return Flow.Normal;
        throw new SqlServerError(num, msg, (byte)Math.Min(sev, 25), (byte)state, Proc?.Split('.')[^1], re.StartLine) { Data = { ["lined"] = true } };
    }

    // ---------------- EXEC ----------------
    internal sealed record Arg(string? Name, object? Value, bool IsOutput, SqlType? Type);

    internal ProcDef FindProc(string? schema, string name)
    {
        if (Cat.Procs.TryGetValue(Catalog.Key(schema, name), out var p)) return p;
        throw new SqlServerError(2812, $"Could not find stored procedure '{(schema != null ? schema + "." : "")}{name}'.");
    }

    void ExecExecute(ExecuteSpecification spec)
    {
        if (spec.ExecutableEntity is ExecutableStringList sl)
        {
            var sql = string.Concat(sl.Strings.Select(s => ST.ToStr(EvalScalar(s, out _) ?? "")));
            var f2 = new Frame(S, Proc) { Depth = Depth + 1, Capture = Capture };
            var frag = SqlEngine.Parse(sql);
            foreach (var b in ((TSqlScript)frag).Batches) f2.ExecList(b.Statements);
            return;
        }
        var pr = (ExecutableProcedureReference)spec.ExecutableEntity;
        if (pr.ProcedureReference.ProcedureReference == null) throw new SqlServerError(2812, "Could not find stored procedure.");
        var pname = pr.ProcedureReference.ProcedureReference.Name;
        var name = pname.BaseIdentifier.Value; var schema = pname.SchemaIdentifier?.Value;
        var args = new List<Arg>();
        var outVars = new List<(int Index, Var V)>();
        foreach (var p in pr.Parameters)
        {
            object? val; SqlType? t = null;
            if (p.ParameterValue is DefaultLiteral) val = DefaultMarker.I;
            else
            {
                var c = Compile(p.ParameterValue, RootScope()); val = c.F(RootCtx); t = c.NullLit ? null : c.T;
                if (p.ParameterValue is ColumnReferenceExpression { MultiPartIdentifier.Identifiers.Count: 1 } && false) val = null;
            }
            if (p.IsOutput && p.ParameterValue is VariableReference vr) outVars.Add((args.Count, GetVar(vr.Name)));
            args.Add(new Arg(p.Variable?.Name, val, p.IsOutput, t));
        }
        Dictionary<int, (SqlType T, object? V)> outs;
        int ret = 0;
        if (name.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase)) outs = RunExecuteSql(args);
        else if (name.Equals("sp_set_session_context", StringComparison.OrdinalIgnoreCase)) { SetSessionContext(args); outs = []; }
        else (ret, outs) = CallProc(FindProc(schema, name), args);
        foreach (var (idx, v) in outVars)
            if (outs.TryGetValue(idx, out var o)) v.Value = ST.Coerce(o.V, v.Type, o.T);
        if (spec.Variable != null) GetVar(spec.Variable.Name).Value = ret;
    }

    internal void SetSessionContext(List<Arg> args)
    {
        object? key = null, value = null; bool ro = false;
        for (int i = 0; i < args.Count; i++)
        {
            var n = args[i].Name?.TrimStart('@').ToLowerInvariant();
            if (n == "key" || (n is null or "" && i == 0)) key = args[i].Value;
            else if (n == "value" || (n is null or "" && i == 1)) value = args[i].Value;
            else if (n == "read_only" || (n is null or "" && i == 2)) ro = args[i].Value != null && ST.ToLong(args[i].Value!) != 0;
        }
        if (key is DefaultMarker) key = null;
        if (value is DefaultMarker) value = null;
        var k = key == null ? throw new SqlServerError(201, "Procedure or function 'sp_set_session_context' expects parameter '@key', which was not supplied.") : ST.ToStr(key);
        if (S.Context.TryGetValue(k, out var cur) && cur.ReadOnly)
            throw new SqlServerError(15664, $"Cannot set key '{k}' in the session context. The key has been set as read_only for this session.");
        S.Context[k] = (value, ro);
    }

    internal Dictionary<int, (SqlType T, object? V)> RunExecuteSql(List<Arg> args)
    {
        if (args.Count == 0) throw new SqlServerError(201, "Procedure or function 'sp_executesql' expects parameter '@statement', which was not supplied.");
        int si = args.FindIndex(a => a.Name != null && (a.Name.Equals("@stmt", StringComparison.OrdinalIgnoreCase) || a.Name.Equals("@statement", StringComparison.OrdinalIgnoreCase)));
        if (si < 0) si = 0;
        var stmt = ST.ToStr(args[si].Value ?? "");
        int pi = args.FindIndex(a => a.Name != null && a.Name.Equals("@params", StringComparison.OrdinalIgnoreCase));
        if (pi < 0 && args.Count > 1 && string.IsNullOrEmpty(args[1].Name)) pi = 1;
        var decl = pi >= 0 ? args[pi].Value as string : null;
        var proc = new ProcDef { Name = "sp_executesql" };
        if (!string.IsNullOrWhiteSpace(decl))
        {
            var pf = (TSqlScript)SqlEngine.Parse("CREATE PROCEDURE dbo.__sp_executesql " + decl + " AS RETURN 0");
            proc.Params = ((ProcedureStatementBody)pf.Batches[0].Statements[0]).Parameters.ToList();
        }
        var script = (TSqlScript)SqlEngine.Parse(stmt);
        var sl = new StatementList();
        foreach (var b in script.Batches) foreach (var s in b.Statements) sl.Statements.Add(s);
        proc.Body = sl;
        var rest = new List<Arg>(); var map = new List<int>();
        for (int i = 0; i < args.Count; i++) if (i != si && i != pi) { rest.Add(args[i]); map.Add(i); }
        var (_, outs) = CallProc(proc, rest);
        return outs.ToDictionary(kv => map[kv.Key], kv => kv.Value);
    }

    internal (int Ret, Dictionary<int, (SqlType T, object? V)> Outs) CallProc(ProcDef proc, List<Arg> args)
    {
        if (Depth >= 32) throw new SqlServerError(217, "Maximum stored procedure, function, trigger, or view nesting level exceeded (limit 32).");
        var key = Catalog.Key(proc.Schema, proc.Name);
        var f = new Frame(S, key) { Depth = Depth + 1, Capture = Capture };
        var bound = new int[proc.Params.Count];
        Array.Fill(bound, -1);
        int positional = 0; bool named = false;
        for (int i = 0; i < args.Count; i++)
        {
            var a = args[i];
            int idx;
            if (string.IsNullOrEmpty(a.Name))
            {
                if (named) throw new SqlServerError(119, "Must pass parameter number 2 and subsequent parameters as '@name = value'. After the form '@name = value' has been used, all subsequent parameters must be passed in the form '@name = value'.");
                idx = positional++;
                if (idx >= proc.Params.Count) throw new SqlServerError(8144, $"Procedure or function {proc.Name} has too many arguments specified.");
            }
            else
            {
                named = true;
                var n = a.Name.StartsWith('@') ? a.Name : "@" + a.Name;
                idx = proc.Params.FindIndex(p => p.VariableName.Value.Equals(n, StringComparison.OrdinalIgnoreCase));
                if (idx < 0) throw new SqlServerError(8145, $"{n} is not a parameter for procedure {proc.Name}.");
            }
            bound[idx] = i;
        }
        for (int i = 0; i < proc.Params.Count; i++)
        {
            var p = proc.Params[i];
            var t = ST.FromDataType(p.DataType);
            var v = new Var { Name = p.VariableName.Value, Type = t };
            if (p.DataType is UserDataTypeReference ut && Cat.TableTypes.TryGetValue(Catalog.Key(ut.Name), out var tt)) v.Table = CloneTableDef(tt);
            object? val;
            if (bound[i] >= 0 && args[bound[i]].Value is not DefaultMarker)
            {
                val = ST.Coerce(args[bound[i]].Value, t, args[bound[i]].Type);
                if (args[bound[i]].IsOutput && p.Modifier != ParameterModifier.Output)
                    throw new SqlServerError(8162, $"The formal parameter \"{p.VariableName.Value}\" was not declared as an OUTPUT parameter, but the actual parameter passed in requested output.");
            }
            else if (p.Value != null) val = ST.Coerce(f.EvalScalar(p.Value, out var dt), t, dt);
            else if (bound[i] >= 0) throw new SqlServerError(201, $"Procedure or function '{proc.Name}' expects parameter '{p.VariableName.Value}', which was not supplied.");
            else throw new SqlServerError(201, $"Procedure or function '{proc.Name}' expects parameter '{p.VariableName.Value}', which was not supplied.");
            v.Value = val;
            f.Vars[v.Name] = v;
        }
        bool nc = S.NoCount, xa = S.XactAbort;
        int tran = S.TranCount;
        try { f.ExecList(proc.Body); }
        finally { S.NoCount = nc; S.XactAbort = xa; }
        if (S.TranCount != tran && proc.Name != "sp_executesql" && Depth >= 0)
        {
            if (!(tran == 0 && Depth == 0 && S.TranCount == 0))
                throw new SqlServerError(266, $"Transaction count after EXECUTE indicates a mismatching number of BEGIN and COMMIT statements. Previous count = {tran}, current count = {S.TranCount}.");
        }
        var outs = new Dictionary<int, (SqlType T, object? V)>();
        for (int i = 0; i < proc.Params.Count; i++)
            if (bound[i] >= 0 && args[bound[i]].IsOutput)
            {
                var v = f.Vars[proc.Params[i].VariableName.Value];
                outs[bound[i]] = (v.Type, v.Value);
            }
        return (f.ReturnCode, outs);
    }

    // ---------------- DDL ----------------
    void ExecDdl(TSqlStatement st)
    {
        switch (st)
        {
            case CreateTableStatement ct:
            {
                var name = ct.SchemaObjectName;
                var bn = name.BaseIdentifier.Value;
                var t = BuildTable(ct.Definition, bn, false);
                t.Schema = name.SchemaIdentifier?.Value ?? "dbo";
                if (bn.StartsWith('#'))
                {
                    if (S.TempTables.ContainsKey(bn)) throw new SqlServerError(2714, $"There is already an object named '{bn}' in the database.");
                    S.TempTables[bn] = t;
                    return;
                }
                var key = Catalog.Key(name);
                if (Cat.ObjectIds.ContainsKey(key)) throw new SqlServerError(2714, $"There is already an object named '{bn}' in the database.");
                Cat.Tables[key] = t; Cat.Register(key, "U");
                return;
            }
            case CreateIndexStatement ci:
            {
                var t = ResolveTable(ci.OnName);
                var cols = ci.Columns.Select(c => ColIdx(t, c.Column)).ToArray();
                if (ci.Unique) t.Keys.Add(new UniqueKey { Name = ci.Name.Value, Cols = cols, Filter = ci.FilterPredicate });
                else indexNames.Add((t.FullName, ci.Name.Value));
                return;
            }
            case ProcedureStatementBody pb when pb is CreateProcedureStatement or CreateOrAlterProcedureStatement or AlterProcedureStatement:
            {
                var n = pb.ProcedureReference.Name; var key = Catalog.Key(n);
                if (pb is CreateProcedureStatement && Cat.Procs.ContainsKey(key)) throw new SqlServerError(2714, $"There is already an object named '{n.BaseIdentifier.Value}' in the database.");
                if (pb is AlterProcedureStatement && !Cat.Procs.ContainsKey(key)) throw new SqlServerError(208, $"Invalid object name '{n.BaseIdentifier.Value}'.");
                Cat.Procs[key] = new ProcDef { Schema = n.SchemaIdentifier?.Value ?? "dbo", Name = n.BaseIdentifier.Value, Params = pb.Parameters.ToList(), Body = pb.StatementList };
                Cat.Register(key, "P");
                return;
            }
            case FunctionStatementBody fb:
            {
                var n = fb.Name; var key = Catalog.Key(n);
                if (fb is CreateFunctionStatement && Cat.Funcs.ContainsKey(key)) throw new SqlServerError(2714, $"There is already an object named '{n.BaseIdentifier.Value}' in the database.");
                Cat.Funcs[key] = new FuncDef { Schema = n.SchemaIdentifier?.Value ?? "dbo", Name = n.BaseIdentifier.Value, Params = fb.Parameters.ToList(), Return = fb.ReturnType, Body = fb.StatementList };
                Cat.Register(key, fb.ReturnType is ScalarFunctionReturnType ? "FN" : fb.ReturnType is SelectFunctionReturnType ? "IF" : "TF");
                return;
            }
            case ViewStatementBody vb:
            {
                var key = Catalog.Key(vb.SchemaObjectName);
                Cat.Views[key] = new ViewDef { Schema = vb.SchemaObjectName.SchemaIdentifier?.Value ?? "dbo", Name = vb.SchemaObjectName.BaseIdentifier.Value, Columns = vb.Columns.Select(c => c.Value).ToList(), Select = vb.SelectStatement };
                Cat.Register(key, "V");
                return;
            }
            case CreateTypeTableStatement ctt:
            {
                var key = Catalog.Key(ctt.Name);
                Cat.TableTypes[key] = BuildTable(ctt.Definition, ctt.Name.BaseIdentifier.Value, true);
                return;
            }
            case AlterTableAddTableElementStatement at:
            {
                var t = ResolveTable(at.SchemaObjectName);
                var def = at.Definition;
                foreach (var cd in def.ColumnDefinitions)
                {
                    if (t.ColIndex(cd.ColumnIdentifier.Value) >= 0) throw new SqlServerError(2705, $"Column names in each table must be unique. Column name '{cd.ColumnIdentifier.Value}' in table '{t.FullName}' is specified more than once.");
                    var col = MakeColumn(t, cd);
                    t.Cols.Add(col);
                    for (int i = 0; i < t.Rows.Count; i++)
                    {
                        var r = t.Rows[i]; var nr = new object?[t.Cols.Count]; Array.Copy(r, nr, r.Length);
                        if (col.Default != null && (!col.Nullable || cd.DefaultConstraint?.WithValues == true)) nr[^1] = ST.Coerce(EvalScalar(col.Default, out var dt), col.Type, dt);
                        if (col.Identity) nr[^1] = ST.Convert(NextIdentity(t), col.Type);
                        if (!col.Nullable && nr[^1] == null) throw new SqlServerError(4901, $"ALTER TABLE only allows columns to be added that can contain nulls, or have a DEFAULT definition specified, or the column being added is an identity or timestamp column, or alternatively if none of the previous conditions are satisfied the table must be empty to allow addition of this column. Column '{col.Name}' cannot be added to non-empty table '{t.Name}' because it does not satisfy these conditions.");
                        t.Rows[i] = nr;
                    }
                    AddColumnConstraints(t, cd, t.Cols.Count - 1);
                }
                foreach (var tc in def.TableConstraints) AddTableConstraint(t, tc);
                t.InvalidateIndexes();
                return;
            }
            case AlterTableConstraintModificationStatement or AlterTableAlterColumnStatement or AlterTableSetStatement or AlterIndexStatement:
                return;
            case AlterTableDropTableElementStatement ad:
            {
                var t = ResolveTable(ad.SchemaObjectName);
                foreach (var el in ad.AlterTableDropTableElements)
                {
                    if (el.TableElementType == TableElementType.Column)
                    {
                        int ci = t.ColIndex(el.Name.Value);
                        if (ci < 0) { if (el.IsIfExists) continue; throw new SqlServerError(4924, $"ALTER TABLE DROP COLUMN failed because column '{el.Name.Value}' does not exist in table '{t.Name}'."); }
                        t.Cols.RemoveAt(ci);
                        for (int i = 0; i < t.Rows.Count; i++) { var l = t.Rows[i].ToList(); l.RemoveAt(ci); t.Rows[i] = l.ToArray(); }
                        foreach (var k in t.Keys) k.Cols = k.Cols.Select(x => x > ci ? x - 1 : x).ToArray();
                        if (t.IdentityCol == ci) t.IdentityCol = -1; else if (t.IdentityCol > ci) t.IdentityCol--;
                        t.InvalidateIndexes();
                    }
                    else t.Keys.RemoveAll(k => k.Name.Equals(el.Name.Value, StringComparison.OrdinalIgnoreCase));
                }
                return;
            }
            case DropObjectsStatement dr:
            {
                foreach (var o in dr.Objects)
                {
                    var key = Catalog.Key(o);
                    bool removed = dr switch
                    {
                        DropTableStatement => o.BaseIdentifier.Value.StartsWith('#') ? S.TempTables.Remove(o.BaseIdentifier.Value) : Cat.Tables.Remove(key),
                        DropProcedureStatement => Cat.Procs.Remove(key),
                        DropFunctionStatement => Cat.Funcs.Remove(key),
                        DropViewStatement => Cat.Views.Remove(key),
                        _ => true
                    };
                    if (removed) Cat.Unregister(key);
                    else if (!dr.IsIfExists) throw new SqlServerError(3701, $"Cannot drop the object '{FullName(o)}', because it does not exist or you do not have permission.");
                }
                return;
            }
            case DropIndexStatement di:
                foreach (var c in di.DropIndexClauses)
                    if (c is DropIndexClause dic && ResolveTable(dic.Object, false) is { } t)
                    {
                        t.Keys.RemoveAll(k => k.Name.Equals(dic.Index.Value, StringComparison.OrdinalIgnoreCase));
                        indexNames.RemoveAll(x => x.Name.Equals(dic.Index.Value, StringComparison.OrdinalIgnoreCase));
                    }
                return;
            case CreateTriggerStatement:
                throw new SqlServerError(102, "Triggers are not supported by this stand-in.");
        }
        throw new SqlServerError(102, $"Statement not supported by this stand-in: {st.GetType().Name}");
    }

    static int ColIdx(Table t, ColumnReferenceExpression c)
    {
        var n = c.MultiPartIdentifier.Identifiers[^1].Value;
        int i = t.ColIndex(n);
        if (i < 0) throw new SqlServerError(1911, $"Column name '{n}' does not exist in the target table or view.");
        return i;
    }

    static Table CloneTableDef(Table tt) => new() { Name = tt.Name, Cols = tt.Cols, Keys = tt.Keys, IdentityCol = tt.IdentityCol, IdSeed = tt.IdSeed, IdInc = tt.IdInc, IsTemp = true };

    Column MakeColumn(Table t, ColumnDefinition cd)
    {
        var col = new Column { Name = cd.ColumnIdentifier.Value, Default = cd.DefaultConstraint?.Expression, Computed = cd.ComputedColumnExpression };
        if (cd.DataType != null) col.Type = ST.FromDataType(cd.DataType);
        else if (cd.ComputedColumnExpression != null)
        {
            var sc = new Scope(null); foreach (var c in t.Cols) sc.Cols.Add(new ColInfo(null, c.Name, c.Type));
            col.Type = Compile(cd.ComputedColumnExpression, sc).T;
        }
        if (cd.IdentityOptions != null)
        {
            col.Identity = true; col.Nullable = false;
            t.IdentityCol = t.Cols.Count;
            if (cd.IdentityOptions.IdentitySeed != null) t.IdSeed = ST.ToDec(EvalScalar(cd.IdentityOptions.IdentitySeed, out _)!);
            if (cd.IdentityOptions.IdentityIncrement != null) t.IdInc = ST.ToDec(EvalScalar(cd.IdentityOptions.IdentityIncrement, out _)!);
        }
        foreach (var c in cd.Constraints)
        {
            if (c is NullableConstraintDefinition nc) col.Nullable = nc.Nullable;
            else if (c is UniqueConstraintDefinition { IsPrimaryKey: true }) col.Nullable = false;
            else if (c is DefaultConstraintDefinition dc) col.Default = dc.Expression;
        }
        return col;
    }

    void AddColumnConstraints(Table t, ColumnDefinition cd, int idx)
    {
        foreach (var c in cd.Constraints)
            if (c is UniqueConstraintDefinition u)
                t.Keys.Add(new UniqueKey { Name = u.ConstraintIdentifier?.Value ?? AutoName(u.IsPrimaryKey ? "PK" : "UQ", t), Cols = [idx], IsPrimary = u.IsPrimaryKey, IsConstraint = true });
        if (cd.Index is { } ix && ix.Unique) t.Keys.Add(new UniqueKey { Name = ix.Name?.Value ?? AutoName("IX", t), Cols = [idx] });
    }

    static int autoNameSeq = 0x1A2B3C;
    static string AutoName(string prefix, Table t) => $"{prefix}__{t.Name}__{Interlocked.Increment(ref autoNameSeq):X8}";

    void AddTableConstraint(Table t, ConstraintDefinition tc)
    {
        if (tc is UniqueConstraintDefinition u)
        {
            var cols = u.Columns.Select(c => ColIdx(t, c.Column)).ToArray();
            if (u.IsPrimaryKey) foreach (var i in cols) t.Cols[i].Nullable = false;
            t.Keys.Add(new UniqueKey { Name = u.ConstraintIdentifier?.Value ?? AutoName(u.IsPrimaryKey ? "PK" : "UQ", t), Cols = cols, IsPrimary = u.IsPrimaryKey, IsConstraint = true });
        }
        else if (tc is DefaultConstraintDefinition dc && dc.Column != null)
        {
            int i = t.ColIndex(dc.Column.Value);
            if (i >= 0) t.Cols[i].Default = dc.Expression;
        }
    }

    internal Table BuildTable(TableDefinition def, string name, bool isVar)
    {
        var t = new Table { Name = name, IsTemp = isVar };
        foreach (var cd in def.ColumnDefinitions) t.Cols.Add(MakeColumn(t, cd));
        for (int i = 0; i < def.ColumnDefinitions.Count; i++) AddColumnConstraints(t, def.ColumnDefinitions[i], i);
        foreach (var tc in def.TableConstraints) AddTableConstraint(t, tc);
        if (def.Indexes != null)
            foreach (var ix in def.Indexes)
                if (ix.Unique) t.Keys.Add(new UniqueKey { Name = ix.Name?.Value ?? AutoName("IX", t), Cols = ix.Columns.Select(c => ColIdx(t, c.Column)).ToArray(), Filter = ix.FilterPredicate });
        return t;
    }
}
