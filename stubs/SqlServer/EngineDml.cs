// Part of a stand-in for Microsoft SQL Server (not the real product): SELECT/INSERT/UPDATE/DELETE execution with
// identity, defaults, NOT NULL, truncation, PRIMARY KEY/UNIQUE enforcement and undo logging for rollback.
#nullable enable annotations
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn;

sealed partial class Frame
{
    string Db => S.E.DatabaseName;

    void ExecSelect(SelectStatement sel)
    {
        if (sel.Into != null) throw new SqlServerError(102, "SELECT INTO is not supported by this stand-in.");
        var root = RootScope(sel.WithCtesAndXmlNamespaces);
        if (sel.QueryExpression is QuerySpecification qs && qs.SelectElements.Any(e => e is SelectSetVariable))
        {
            CompileSpec(qs, root).Run(RootCtx);
            return;
        }
        var plan = CompileQuery(sel.QueryExpression, root);
        var rows = plan.Run(RootCtx);
        var rs = new ResultSet();
        rs.Columns.AddRange(plan.Cols);
        rs.Rows.AddRange(rows);
        Emit(new ResultSetItem(rs));
        S.RowCount = rows.Count;
    }

    Table TargetTable(TableReference tr)
    {
        return tr switch
        {
            NamedTableReference nt => ResolveTable(nt.SchemaObject),
            VariableTableReference vt => GetVar(vt.Variable.Name).Table ?? throw new SqlServerError(1087, $"Must declare the table variable \"{vt.Variable.Name}\"."),
            _ => throw new SqlServerError(102, $"Unsupported DML target {tr.GetType().Name}")
        };
    }

    void LogInsert(Table t, object?[] r) => S.Log.Add(new Undo(UndoKind.Insert, t, r, null));
    void LogDelete(Table t, object?[] r) => S.Log.Add(new Undo(UndoKind.Delete, t, r, null));
    void LogUpdate(Table t, object?[] r, object?[] old) => S.Log.Add(new Undo(UndoKind.Update, t, r, old));

    decimal NextIdentity(Table t)
    {
        t.IdCurrent = t.IdUsed ? t.IdCurrent + t.IdInc : t.IdSeed;
        t.IdUsed = true;
        return t.IdCurrent;
    }

    object? StoreValue(Table t, int ci, object? v, SqlType? from)
    {
        if (v == null) return null;
        var col = t.Cols[ci]; var ty = col.Type;
        if (ST.IsStr(ty.Kind) && ty.Length > 0)
        {
            var s = v as string ?? ST.ToStr(v, 0, from);
            if (s.Length > ty.Length && s.TrimEnd(' ').Length > ty.Length)
                throw new SqlServerError(2628, $"String or binary data would be truncated in table '{Db}.{t.Schema}.{t.Name}', column '{col.Name}'. Truncated value: '{s[..ty.Length]}'.");
        }
        if (ST.IsBin(ty.Kind) && ty.Length > 0 && v is byte[] b && b.Length > ty.Length)
            throw new SqlServerError(2628, $"String or binary data would be truncated in table '{Db}.{t.Schema}.{t.Name}', column '{col.Name}'. Truncated value: ''.");
        return ST.Convert(v, ty, 0, from);
    }

    void CheckNotNull(Table t, object?[] row, string verb)
    {
        for (int i = 0; i < t.Cols.Count; i++)
            if (row[i] == null && !t.Cols[i].Nullable)
                throw new SqlServerError(515, $"Cannot insert the value NULL into column '{t.Cols[i].Name}', table '{Db}.{t.Schema}.{t.Name}'; column does not allow nulls. {verb} fails.");
    }

    void BuildIndex(Table t, UniqueKey k)
    {
        k.Index = new Dictionary<object?[], List<object?[]>>(ST.KeyComparer.I);
        foreach (var r in t.Rows) AddToIndex(t, k, r);
    }

    void AddToIndex(Table t, UniqueKey k, object?[] r)
    {
        if (k.Index == null) return;
        var key = k.Cols.Select(ci => r[ci]).ToArray();
        if (!k.Index.TryGetValue(key, out var l)) k.Index[key] = l = [];
        l.Add(r);
    }

    void UniqueCheck(Table t, object?[] row)
    {
        foreach (var k in t.Keys)
        {
            if (k.Index == null) BuildIndex(t, k);
            var key = k.Cols.Select(ci => row[ci]).ToArray();
            if (!k.Index!.TryGetValue(key, out var cands) || cands.All(r => ReferenceEquals(r, row))) continue;
            var vals = string.Join(", ", k.Cols.Select(ci => row[ci] == null ? "<NULL>" : ST.ToStr(row[ci]!, 0, t.Cols[ci].Type)));
            var obj = t.IsTemp ? t.Name : $"{t.Schema}.{t.Name}";
            if (k.IsConstraint)
                throw new SqlServerError(2627, $"Violation of {(k.IsPrimary ? "PRIMARY KEY" : "UNIQUE KEY")} constraint '{k.Name}'. Cannot insert duplicate key in object '{obj}'. The duplicate key value is ({vals}).", 14);
            throw new SqlServerError(2601, $"Cannot insert duplicate key row in object '{obj}' with unique index '{k.Name}'. The duplicate key value is ({vals}).", 14);
        }
    }

    List<object?[]> InsertRows(Table t, int[] cols, List<object?[]> rows, SqlType?[] types)
    {
        var res = new List<object?[]>();
        foreach (var src in rows)
        {
            var row = new object?[t.Cols.Count];
            var supplied = new bool[t.Cols.Count];
            for (int k = 0; k < cols.Length; k++)
            {
                int ci = cols[k]; var v = src[k];
                // Every explicit value for the identity column is refused, because no
                // IDENTITY_INSERT setting is consulted here; SQL Server accepts such values after
                // SET IDENTITY_INSERT ON for the table.
                if (ci == t.IdentityCol) throw new SqlServerError(544, $"Cannot insert explicit value for identity column in table '{t.Name}' when IDENTITY_INSERT is set to OFF.");
                row[ci] = StoreValue(t, ci, v, types[k]); supplied[ci] = true;
            }
            for (int i = 0; i < t.Cols.Count; i++)
            {
                if (supplied[i]) continue;
                var col = t.Cols[i];
                if (col.Identity) row[i] = ST.Convert(NextIdentity(t), col.Type);
                else if (col.Default != null) row[i] = StoreValue(t, i, EvalScalar(col.Default, out var dt), dt);
            }
            // Only NOT NULL and unique keys are tested before a row is stored; FOREIGN KEY and
            // CHECK constraints are not, whereas SQL Server rejects such rows with error 547.
            CheckNotNull(t, row, "INSERT");
            UniqueCheck(t, row);
            t.Rows.Add(row); LogInsert(t, row);
            foreach (var k in t.Keys) AddToIndex(t, k, row);
            res.Add(row);
        }
        if (t.IdentityCol >= 0 && res.Count > 0)
        {
            var last = ST.ToDec(res[^1][t.IdentityCol]!);
            ScopeIdentity = last;
        }
        return res;
    }

    void ExecInsert(InsertSpecification spec, WithCtesAndXmlNamespaces? with)
    {
        var root = RootScope(with);
        var t = TargetTable(spec.Target);
        int[] cols = spec.Columns.Count > 0
            ? spec.Columns.Select(c => ColIdx(t, c)).ToArray()
            : Enumerable.Range(0, t.Cols.Count).Where(i => !t.Cols[i].Identity).ToArray();
        List<object?[]> rows; SqlType?[] types;
        switch (spec.InsertSource)
        {
            case ValuesInsertSource vs when !vs.IsDefaultValues:
            {
                rows = []; types = new SqlType?[cols.Length];
                foreach (var rv in vs.RowValues)
                {
                    if (rv.ColumnValues.Count != cols.Length)
                        throw new SqlServerError(rv.ColumnValues.Count > cols.Length ? 110 : 109, rv.ColumnValues.Count > cols.Length
                            ? "There are fewer columns in the INSERT statement than values specified in the VALUES clause. The number of values in the VALUES clause must match the number of columns specified in the INSERT statement."
                            : "There are more columns in the INSERT statement than values specified in the VALUES clause. The number of values in the VALUES clause must match the number of columns specified in the INSERT statement.");
                    var r = new object?[cols.Length];
                    for (int i = 0; i < cols.Length; i++) { var c = Compile(rv.ColumnValues[i], root); r[i] = c.F(RootCtx); types[i] = c.NullLit ? null : c.T; }
                    rows.Add(r);
                }
                break;
            }
            case SelectInsertSource ss:
            {
                var plan = CompileQuery(ss.Select, root);
                if (plan.Cols.Count != cols.Length) throw new SqlServerError(120, "The select list for the INSERT statement contains fewer items than the insert list. The number of SELECT values must match the number of INSERT columns.");
                rows = plan.Run(RootCtx); types = plan.Cols.Select(c => (SqlType?)c.Type).ToArray();
                break;
            }
            default: throw new SqlServerError(102, "Unsupported INSERT source");
        }
        if (spec.OutputClause != null || spec.OutputIntoClause != null) throw new SqlServerError(102, "OUTPUT is not supported by this stand-in.");
        var ins = InsertRows(t, cols, rows, types);
        S.RowCount = ins.Count; EmitCount(ins.Count);
    }

    (SrcPlan Src, SrcInfo Target, Scope Scope) DmlSource(TableReference target, FromClause? from, Scope root)
    {
        if (from == null)
        {
            var t = TargetTable(target);
            var alias = target is NamedTableReference nt ? nt.Alias?.Value ?? nt.SchemaObject.BaseIdentifier.Value : ((VariableTableReference)target).Alias?.Value ?? ((VariableTableReference)target).Variable.Name;
            var src = TableSource(t, alias);
            return (src, src.Srcs[0], new Scope(root) { Cols = src.Cols, Srcs = src.Srcs });
        }
        var sp = CompileFrom(from.TableReferences, root);
        SrcInfo? hit = null;
        if (target is NamedTableReference n && n.SchemaObject.SchemaIdentifier == null)
            hit = sp.Srcs.FirstOrDefault(s => s.Alias.Equals(n.SchemaObject.BaseIdentifier.Value, StringComparison.OrdinalIgnoreCase));
        if (target is VariableTableReference v)
            hit = sp.Srcs.FirstOrDefault(s => s.Alias.Equals(v.Variable.Name, StringComparison.OrdinalIgnoreCase)) ?? sp.Srcs.FirstOrDefault(s => s.Table == GetVar(v.Variable.Name).Table);
        if (hit == null)
        {
            var t = TargetTable(target);
            var all = sp.Srcs.Where(s => s.Table == t).ToList();
            if (all.Count == 1) hit = all[0];
            else if (all.Count == 0) throw new SqlServerError(208, $"Invalid object name '{t.Name}'.");
            else throw new SqlServerError(8154, $"The table '{t.Name}' is ambiguous.");
        }
        return (sp, hit, new Scope(root) { Cols = sp.Cols, Srcs = sp.Srcs });
    }

    void ExecUpdate(UpdateSpecification spec, WithCtesAndXmlNamespaces? with)
    {
        if (spec.OutputClause != null || spec.OutputIntoClause != null) throw new SqlServerError(102, "OUTPUT is not supported by this stand-in.");
        var root = RootScope(with);
        var (src, target, sc) = DmlSource(spec.Target, spec.FromClause, root);
        var t = target.Table!;
        var where = spec.WhereClause?.SearchCondition != null ? CompileBool(spec.WhereClause.SearchCondition, sc) : null;
        var sets = new List<(int Col, CExpr E)>();
        foreach (var s in spec.SetClauses)
        {
            if (s is not AssignmentSetClause { Column: not null, Variable: null, AssignmentKind: AssignmentKind.Equals } a) throw new SqlServerError(102, "Unsupported SET clause");
            var e = Compile(a.NewValue, sc);
            int ci = ColIdx(t, a.Column);
            if (t.Cols[ci].Identity) throw new SqlServerError(8102, $"Cannot update identity column '{t.Cols[ci].Name}'.");
            sets.Add((ci, e));
        }
        if (spec.TopRowFilter != null) throw new SqlServerError(102, "UPDATE TOP is not supported by this stand-in.");
        var seen = new HashSet<object?[]>(ReferenceEqualityComparer.Instance);
        var changes = new List<(object?[] Row, object?[] New)>();
        foreach (var r in src.Rows(RootCtx).ToList())
        {
            var c = new Ctx { Row = r, Outer = RootCtx };
            if (where != null && where(c) != true) continue;
            // When the FROM joins yield the same target row more than once, the first match is
            // applied and later ones are skipped; SQL Server also applies a single match but does
            // not define which.
            if (r[target.RefIdx] is not object?[] tr || !seen.Add(tr)) continue;
            var nv = (object?[])tr.Clone();
            foreach (var s in sets)
            {
                var v = s.E.F(c);
                nv[s.Col] = StoreValue(t, s.Col, v, s.E.T);
            }
            changes.Add((tr, nv));
        }
        if (changes.Count > 0) t.InvalidateIndexes();
        foreach (var (row, nv) in changes)
        {
            CheckNotNull(t, nv, "UPDATE");
            LogUpdate(t, row, (object?[])row.Clone());
            Array.Copy(nv, row, row.Length);
        }
        if (t.Keys.Count > 0) foreach (var (row, _) in changes) UniqueCheck(t, row);
        S.RowCount = changes.Count; EmitCount(changes.Count);
    }

    void ExecDelete(DeleteSpecification spec, WithCtesAndXmlNamespaces? with)
    {
        if (spec.OutputClause != null || spec.OutputIntoClause != null) throw new SqlServerError(102, "OUTPUT is not supported by this stand-in.");
        var root = RootScope(with);
        var (src, target, sc) = DmlSource(spec.Target, spec.FromClause, root);
        var t = target.Table!;
        var where = spec.WhereClause?.SearchCondition != null ? CompileBool(spec.WhereClause.SearchCondition, sc) : null;
        if (spec.TopRowFilter != null) throw new SqlServerError(102, "DELETE TOP is not supported by this stand-in.");
        var del = new HashSet<object?[]>(ReferenceEqualityComparer.Instance);
        foreach (var r in src.Rows(RootCtx).ToList())
        {
            if (where != null && where(new Ctx { Row = r, Outer = RootCtx }) != true) continue;
            // Rows are removed without looking at rows in other tables that refer to them; SQL
            // Server would stop such a DELETE with error 547 or cascade it, as the FOREIGN KEY
            // says.
            if (r[target.RefIdx] is object?[] tr) del.Add(tr);
        }
        if (del.Count > 0)
        {
            foreach (var r in t.Rows) if (del.Contains(r)) LogDelete(t, r);
            t.Rows.RemoveAll(r => del.Contains(r));
            t.InvalidateIndexes();
        }
        S.RowCount = del.Count; EmitCount(del.Count);
    }
}
