// Part of a stand-in for Microsoft SQL Server (not the real product): statement execution of the T-SQL engine
// (DDL, variables, control flow, TRY/CATCH, transactions, procedures, INSERT/UPDATE/DELETE).
#nullable enable annotations
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn;

/// <summary>
/// Runs parsed T-SQL statements within one frame, which stands for a procedure or batch. ExecList
/// walks statements in order and stops at the first one that yields Break or Return. Exec tags
/// errors with the statement's line. ExecInner dispatches control flow, variables, transactions,
/// EXEC and DML, and sends any other statement to ExecDdl. Frames share the Session's transaction
/// count, undo log, error stack and SET options, and CallProc builds a new child frame for each
/// call.
/// </summary>
enum Flow { Normal, Break, Return }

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
    SqlServerError? CurErr => S.ErrorStack.Count > 0 ? S.ErrorStack[^1] : null;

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
            // Only BREAK is handled here. In this stub CONTINUE falls through to ExecDdl and fails
            // with error 102, whereas SQL Server supports CONTINUE inside WHILE loops.
            case BreakStatement: return Flow.Break;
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
            case DeclareVariableStatement dv:
                foreach (var d in dv.Declarations)
                {
                    var name = d.VariableName.Value;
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
            // Only NOCOUNT and XACT_ABORT take effect. Every other SET ON/OFF option, such as
            // ANSI_NULLS, is accepted and silently ignored in this stub, whereas SQL Server
            // applies it.
            case PredicateSetStatement ps:
                if (ps.Options.HasFlag(SetOptions.NoCount)) S.NoCount = ps.IsOn;
                if (ps.Options.HasFlag(SetOptions.XactAbort)) S.XactAbort = ps.IsOn;
                return Flow.Normal;
            case BeginTransactionStatement:
                S.TranCount++; return Flow.Normal;
            case CommitTransactionStatement:
                if (S.TranCount == 0) throw new SqlServerError(3902, "The COMMIT TRANSACTION request has no corresponding BEGIN TRANSACTION.");
                if (S.Doomed) throw new SqlServerError(3930, "The current transaction cannot be committed and cannot support operations that write to the log file. Roll back the transaction.");
                if (--S.TranCount == 0) S.Log.Clear();
                return Flow.Normal;
            // ROLLBACK ignores any transaction or savepoint name and always calls RollbackAll. SQL
            // Server instead rolls back only to a named savepoint and leaves @@TRANCOUNT
            // unchanged. SAVE TRANSACTION is not handled here and ends in error 102.
            case RollbackTransactionStatement:
            {
                if (S.TranCount == 0) throw new SqlServerError(3903, "The ROLLBACK TRANSACTION request has no corresponding BEGIN TRANSACTION.");
                S.RollbackAll();
                return Flow.Normal;
            }
            case ExecuteStatement ex: ExecExecute(ex.ExecuteSpecification); return Flow.Normal;
            case SelectStatement sel: Dml(() => ExecSelect(sel), false); return Flow.Normal;
            case InsertStatement ins: Dml(() => ExecInsert(ins.InsertSpecification, ins.WithCtesAndXmlNamespaces), true); return Flow.Normal;
            case UpdateStatement up: Dml(() => ExecUpdate(up.UpdateSpecification, up.WithCtesAndXmlNamespaces), true); return Flow.Normal;
            case DeleteStatement del: Dml(() => ExecDelete(del.DeleteSpecification, del.WithCtesAndXmlNamespaces), true); return Flow.Normal;
            default: ExecDdl(st); return Flow.Normal;
        }
    }

    object? EvalScalar(ScalarExpression e, out SqlType t)
    {
        var c = Compile(e, RootScope());
        t = c.T;
        return c.F(RootCtx);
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
            try { return ExecList(tc.CatchStatements); }
            finally { S.ErrorStack.RemoveAt(S.ErrorStack.Count - 1); }
        }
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
        if (spec.ExecutableEntity is not ExecutableProcedureReference pr) throw new SqlServerError(102, "EXEC of a string is not supported by this stand-in.");
        if (pr.ProcedureReference.ProcedureReference == null) throw new SqlServerError(2812, "Could not find stored procedure.");
        var pname = pr.ProcedureReference.ProcedureReference.Name;
        var name = pname.BaseIdentifier.Value; var schema = pname.SchemaIdentifier?.Value;
        var args = new List<Arg>();
        var outVars = new List<(int Index, Var V)>();
        foreach (var p in pr.Parameters)
        {
            object? val; SqlType? t = null;
            {
                var c = Compile(p.ParameterValue, RootScope()); val = c.F(RootCtx); t = c.NullLit ? null : c.T;
            }
            if (p.IsOutput && p.ParameterValue is VariableReference vr) outVars.Add((args.Count, GetVar(vr.Name)));
            args.Add(new Arg(p.Variable?.Name, val, p.IsOutput, t));
        }
        Dictionary<int, (SqlType T, object? V)> outs;
        int ret = 0;
        if (name.Equals("sp_set_session_context", StringComparison.OrdinalIgnoreCase)) { SetSessionContext(args); outs = []; }
        else (ret, outs) = CallProc(FindProc(schema, name), args);
        foreach (var (idx, v) in outVars)
            if (outs.TryGetValue(idx, out var o)) v.Value = ST.Coerce(o.V, v.Type, o.T);
    }

    internal void SetSessionContext(List<Arg> args)
    {
        object? key = null, value = null; bool ro = false;
        for (int i = 0; i < args.Count; i++)
        {
            var n = args[i].Name?.TrimStart('@').ToLowerInvariant();
            if (n == "key") key = args[i].Value;
            else if (n == "value") value = args[i].Value;
            else if (n == "read_only") ro = args[i].Value != null && ST.ToLong(args[i].Value!) != 0;
        }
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
        var f = new Frame(S, key) { Depth = Depth + 1 };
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
            object? val;
            if (bound[i] >= 0)
            {
                val = ST.Coerce(args[bound[i]].Value, t, args[bound[i]].Type);
                if (args[bound[i]].IsOutput && p.Modifier != ParameterModifier.Output)
                    throw new SqlServerError(8162, $"The formal parameter \"{p.VariableName.Value}\" was not declared as an OUTPUT parameter, but the actual parameter passed in requested output.");
            }
            else if (p.Value != null) val = ST.Coerce(f.EvalScalar(p.Value, out var dt), t, dt);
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
                var key = Catalog.Key(name);
                if (Cat.ObjectIds.ContainsKey(key)) throw new SqlServerError(2714, $"There is already an object named '{bn}' in the database.");
                Cat.Tables[key] = t; Cat.Register(key, "U");
                return;
            }
            case CreateIndexStatement ci:
            {
                var t = ResolveTable(ci.OnName);
                // CREATE INDEX only checks that the named columns exist and stores no index.
                // UNIQUE and filtered forms are rejected, whereas SQL Server builds all of these
                // indexes.
                if (ci.Unique || ci.FilterPredicate != null) throw new SqlServerError(102, "UNIQUE and filtered indexes are not supported by this stand-in.");
                foreach (var c in ci.Columns) ColIdx(t, c.Column);
                return;
            }
            case CreateOrAlterProcedureStatement pb:
            {
                var n = pb.ProcedureReference.Name; var key = Catalog.Key(n);
                Cat.Procs[key] = new ProcDef { Schema = n.SchemaIdentifier?.Value ?? "dbo", Name = n.BaseIdentifier.Value, Params = pb.Parameters.ToList(), Body = pb.StatementList };
                Cat.Register(key, "P");
                return;
            }
            // Multi-statement table-valued functions do not match this case and end in error 102
            // in this stub, whereas SQL Server supports them.
            case CreateOrAlterFunctionStatement fb when fb.ReturnType is ScalarFunctionReturnType or SelectFunctionReturnType:
            {
                var n = fb.Name; var key = Catalog.Key(n);
                Cat.Funcs[key] = new FuncDef { Schema = n.SchemaIdentifier?.Value ?? "dbo", Name = n.BaseIdentifier.Value, Params = fb.Parameters.ToList(), Return = fb.ReturnType, Body = fb.StatementList };
                Cat.Register(key, fb.ReturnType is ScalarFunctionReturnType ? "FN" : "IF");
                return;
            }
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

    Column MakeColumn(Table t, ColumnDefinition cd)
    {
        if (cd.DataType == null) throw new SqlServerError(102, "Computed columns are not supported by this stand-in.");
        var col = new Column { Name = cd.ColumnIdentifier.Value, Default = cd.DefaultConstraint?.Expression };
        col.Type = ST.FromDataType(cd.DataType);
        if (cd.IdentityOptions != null)
        {
            col.Identity = true; col.Nullable = false;
            t.IdentityCol = t.Cols.Count;
            if (cd.IdentityOptions.IdentitySeed != null) t.IdSeed = ST.ToDec(EvalScalar(cd.IdentityOptions.IdentitySeed, out _)!);
            if (cd.IdentityOptions.IdentityIncrement != null) t.IdInc = ST.ToDec(EvalScalar(cd.IdentityOptions.IdentityIncrement, out _)!);
        }
        // Column constraints other than NULL/NOT NULL, PRIMARY KEY and UNIQUE, such as CHECK or
        // FOREIGN KEY, raise error 102 here. SQL Server accepts and enforces them.
        foreach (var c in cd.Constraints)
        {
            if (c is NullableConstraintDefinition nc) col.Nullable = nc.Nullable;
            else if (c is UniqueConstraintDefinition { IsPrimaryKey: true }) col.Nullable = false;
            else if (c is not UniqueConstraintDefinition) throw new SqlServerError(102, $"{c.GetType().Name} is not supported by this stand-in.");
        }
        return col;
    }

    void AddColumnConstraints(Table t, ColumnDefinition cd, int idx)
    {
        foreach (var c in cd.Constraints)
            if (c is UniqueConstraintDefinition u)
                t.Keys.Add(new UniqueKey { Name = u.ConstraintIdentifier?.Value ?? AutoName(u.IsPrimaryKey ? "PK" : "UQ", t), Cols = [idx], IsPrimary = u.IsPrimaryKey, IsConstraint = true });
        if (cd.Index is { Unique: true }) throw new SqlServerError(102, "UNIQUE indexes are not supported by this stand-in.");
    }

    static int autoNameSeq = 0x1A2B3C;
    static string AutoName(string prefix, Table t) => $"{prefix}__{t.Name}__{Interlocked.Increment(ref autoNameSeq):X8}";

    void AddTableConstraint(Table t, ConstraintDefinition tc)
    {
        // Only PRIMARY KEY and UNIQUE table constraints are accepted. CHECK and FOREIGN KEY table
        // constraints raise error 102 in this stub, unlike SQL Server.
        if (tc is UniqueConstraintDefinition u)
        {
            var cols = u.Columns.Select(c => ColIdx(t, c.Column)).ToArray();
            if (u.IsPrimaryKey) foreach (var i in cols) t.Cols[i].Nullable = false;
            t.Keys.Add(new UniqueKey { Name = u.ConstraintIdentifier?.Value ?? AutoName(u.IsPrimaryKey ? "PK" : "UQ", t), Cols = cols, IsPrimary = u.IsPrimaryKey, IsConstraint = true });
        }
        else throw new SqlServerError(102, $"{tc.GetType().Name} is not supported by this stand-in.");
    }

    internal Table BuildTable(TableDefinition def, string name, bool isVar)
    {
        var t = new Table { Name = name, IsTemp = isVar };
        foreach (var cd in def.ColumnDefinitions) t.Cols.Add(MakeColumn(t, cd));
        for (int i = 0; i < def.ColumnDefinitions.Count; i++) AddColumnConstraints(t, def.ColumnDefinitions[i], i);
        foreach (var tc in def.TableConstraints) AddTableConstraint(t, tc);
        if (def.Indexes != null && def.Indexes.Any(ix => ix.Unique)) throw new SqlServerError(102, "UNIQUE indexes are not supported by this stand-in.");
        return t;
    }
}
