// Part of a stand-in for Microsoft SQL Server (not the real product): query evaluation (FROM/JOIN/APPLY, WHERE,
// GROUP BY, aggregates, ORDER BY, TOP, DISTINCT, UNION ALL, CTEs, OPENJSON) of the T-SQL engine.
#nullable enable annotations
using System.Text.Json;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn;

sealed class QPlan
{
    public List<ResultColumn> Cols = [];
    public Func<Ctx, List<object?[]>> Run = null!;
}

sealed class SrcPlan
{
    public List<ColInfo> Cols = [];
    public List<SrcInfo> Srcs = [];
    public Func<Ctx, IEnumerable<object?[]>> Rows = null!;
}

sealed partial class Frame
{
    static readonly Ctx RootCtx = new();

    internal Scope RootScope(WithCtesAndXmlNamespaces? with = null)
    {
        var s = new Scope(null);
        if (with != null)
        {
            s.Ctes = new(StringComparer.OrdinalIgnoreCase);
            foreach (var c in with.CommonTableExpressions) s.Ctes[c.ExpressionName.Value] = c;
        }
        return s;
    }

    static CommonTableExpression? FindCte(Scope? sc, string name)
    {
        for (var s = sc; s != null; s = s.Parent)
            if (s.Ctes != null && s.Ctes.TryGetValue(name, out var c)) return c;
        return null;
    }

    internal QPlan CompileQuery(QueryExpression q, Scope parent, List<(Var V, AssignmentKind K, CExpr? E)>? assign = null)
    {
        switch (q)
        {
            case QuerySpecification qs: return CompileSpec(qs, parent);
            // Only UNION ALL without ORDER BY or OFFSET is compiled here. Plain UNION, INTERSECT
            // and EXCEPT reach the error below, unlike SQL Server, which supports all of them.
            case BinaryQueryExpression { BinaryQueryExpressionType: BinaryQueryExpressionType.Union, All: true, OrderByClause: null, OffsetClause: null } bq:
            {
                var a = CompileQuery(bq.FirstQueryExpression, parent);
                var b = CompileQuery(bq.SecondQueryExpression, parent);
                if (a.Cols.Count != b.Cols.Count) throw new SqlServerError(205, "All queries combined using a UNION, INTERSECT or EXCEPT operator must have an equal number of expressions in their target lists.");
                var plan = new QPlan();
                var types = new SqlType[a.Cols.Count];
                for (int i = 0; i < a.Cols.Count; i++)
                {
                    types[i] = ST.Merge(a.Cols[i].Type, b.Cols[i].Type);
                    plan.Cols.Add(new ResultColumn(a.Cols[i].Name, types[i]));
                }
                plan.Run = c =>
                {
                    var ra = a.Run(c).Select(r => ConvRow(r, a.Cols, types)); var rb = b.Run(c).Select(r => ConvRow(r, b.Cols, types));
                    return ra.Concat(rb).ToList();
                };
                return plan;
            }
        }
        throw new SqlServerError(102, $"Unsupported query: {q.GetType().Name}");
    }

    static object?[] ConvRow(object?[] r, List<ResultColumn> cols, SqlType[] types)
    {
        var o = new object?[r.Length];
        for (int i = 0; i < r.Length; i++) o[i] = cols[i].Type == types[i] ? r[i] : ST.Convert(r[i], types[i], 0, cols[i].Type);
        return o;
    }

    static List<T> StableSort<T>(List<T> items, Func<T, object?[]> key, bool[] desc)
    {
        var idx = Enumerable.Range(0, items.Count).ToArray();
        var keys = items.Select(key).ToArray();
        Array.Sort(idx, (x, y) =>
        {
            var a = keys[x]; var b = keys[y];
            for (int i = 0; i < desc.Length; i++)
            {
                int c = CmpNullsFirst(a[i], b[i]);
                if (c != 0) return desc[i] ? -c : c;
            }
            return x.CompareTo(y);
        });
        return idx.Select(i => items[i]).ToList();
    }

    internal static int CmpNullsFirst(object? a, object? b) => a == null ? (b == null ? 0 : -1) : b == null ? 1 : ST.Compare(a, b);

    sealed record OrderKey(int Proj, CExpr? E, bool Desc);

    QPlan CompileSpec(QuerySpecification qs, Scope parent, List<(Var V, AssignmentKind K, CExpr? E)>? assignOut = null)
    {
        // FROM
        var sc = new Scope(parent);
        SrcPlan? from = null;
        if (qs.FromClause != null)
        {
            from = CompileFrom(qs.FromClause.TableReferences, parent);
            sc.Cols = from.Cols; sc.Srcs = from.Srcs;
        }
        var where = qs.WhereClause?.SearchCondition != null ? CompileBool(qs.WhereClause.SearchCondition, sc) : null;
        sc.Aggs = [];
        // select list
        var plan = new QPlan();
        var proj = new List<CExpr>();
        var assigns = new List<(Var V, AssignmentKind K, CExpr E)>();
        foreach (var el in qs.SelectElements)
        {
            switch (el)
            {
                case SelectScalarExpression se:
                {
                    var e = Compile(se.Expression, sc);
                    string name = se.ColumnName?.Value ?? (se.Expression is ColumnReferenceExpression cr && cr.MultiPartIdentifier != null ? cr.MultiPartIdentifier.Identifiers[^1].Value : "");
                    proj.Add(e); plan.Cols.Add(new ResultColumn(name, e.NullLit ? ST.Int : e.T));
                    break;
                }
                case SelectSetVariable sv:
                {
                    var v = GetVar(sv.Variable.Name);
                    assigns.Add((v, sv.AssignmentKind, Compile(sv.Expression, sc)));
                    break;
                }
                // SELECT * and other select-list forms beyond scalar expressions and variable
                // assignments raise error 102 here, although SQL Server expands and evaluates
                // them.
                default: throw new SqlServerError(102, $"{el.GetType().Name} is not supported by this stand-in.");
            }
        }
        if (assigns.Count > 0 && proj.Count > 0) throw new SqlServerError(141, "A SELECT statement that assigns a value to a variable must not be combined with data-retrieval operations.");
        // GROUP BY / HAVING
        var groupKeys = qs.GroupByClause?.GroupingSpecifications.Select(g => g is ExpressionGroupingSpecification eg ? Compile(eg.Expression, WithoutAgg(sc)) : throw new SqlServerError(102, "Unsupported GROUP BY")).ToList();
        var having = qs.HavingClause != null ? CompileBool(qs.HavingClause.SearchCondition, sc) : null;
        // ORDER BY
        var order = new List<OrderKey>();
        if (qs.OrderByClause != null)
            foreach (var el in qs.OrderByClause.OrderByElements)
            {
                bool desc = el.SortOrder == SortOrder.Descending;
                if (el.Expression is ColumnReferenceExpression { MultiPartIdentifier.Identifiers.Count: 1 } ocr && assigns.Count == 0)
                {
                    var nm = ocr.MultiPartIdentifier.Identifiers[0].Value;
                    int pi = -1;
                    for (int i = 0; i < qs.SelectElements.Count && pi < 0; i++)
                        if (qs.SelectElements[i] is SelectScalarExpression { ColumnName: not null } sse && sse.ColumnName.Value.Equals(nm, StringComparison.OrdinalIgnoreCase)) pi = i;
                    if (pi >= 0) { order.Add(new OrderKey(pi, null, desc)); continue; }
                }
                order.Add(new OrderKey(-1, Compile(el.Expression, sc), desc));
            }
        var aggs = sc.Aggs;
        sc.Aggs = null;
        bool grouped = groupKeys != null || aggs.Count > 0 || having != null;
        // TOP PERCENT, TOP WITH TIES and OFFSET/FETCH are rejected here, though SQL Server
        // supports all three.
        if (qs.TopRowFilter is { Percent: true } or { WithTies: true } || qs.OffsetClause != null) throw new SqlServerError(102, "TOP PERCENT/WITH TIES and OFFSET are not supported by this stand-in.");
        var top = qs.TopRowFilter != null ? Compile(qs.TopRowFilter.Expression, RootScopeLike(parent)) : null;
        bool distinct = qs.UniqueRowFilter == UniqueRowFilter.Distinct;
        int width = sc.Cols.Count;
        var projArr = proj.ToArray();
        var descs = order.Select(o => o.Desc).ToArray();

        plan.Run = outer =>
        {
            // rows
            IEnumerable<object?[]> src = from != null ? from.Rows(outer) : [Array.Empty<object?>()];
            var ctxs = new List<Ctx>();
            foreach (var r in src)
            {
                var c = new Ctx { Row = r, Outer = outer };
                if (where == null || where(c) == true) ctxs.Add(c);
            }
            if (grouped)
            {
                var groups = new List<(Ctx Rep, List<object?[]> Rows)>();
                if (groupKeys == null) groups.Add((ctxs.Count > 0 ? ctxs[0] : new Ctx { Row = new object?[width], Outer = outer }, ctxs.Select(x => x.Row).ToList()));
                else
                {
                    var map = new Dictionary<object?[], int>(ST.KeyComparer.I);
                    foreach (var c in ctxs)
                    {
                        var k = groupKeys.Select(g => g.F(c)).ToArray();
                        if (!map.TryGetValue(k, out var gi)) { gi = groups.Count; map[k] = gi; groups.Add((c, [])); }
                        groups[gi].Rows.Add(c.Row);
                    }
                }
                ctxs = new List<Ctx>();
                foreach (var g in groups)
                {
                    var gc = new Ctx { Row = g.Rep.Row, Outer = outer, Agg = new object?[aggs.Count] };
                    for (int i = 0; i < aggs.Count; i++) gc.Agg[i] = ComputeAgg(aggs[i], g.Rows, outer);
                    if (having == null || having(gc) == true) ctxs.Add(gc);
                }
            }
            if (assigns.Count > 0)
            {
                if (order.Count > 0)
                    ctxs = StableSort(ctxs, c => order.Select(o => o.E!.F(c)).ToArray(), descs);
                long n = ctxs.Count;
                if (top != null) { n = Math.Min(n, ST.ToLong(top.F(outer) ?? 0)); }
                for (int i = 0; i < n; i++)
                    foreach (var a in assigns) Assign(a.V, a.K, a.E, ctxs[i]);
                S.RowCount = n;
                return [];
            }
            var rows = new List<(object?[] P, object?[] K)>(ctxs.Count);
            foreach (var c in ctxs)
            {
                var p = new object?[projArr.Length];
                for (int i = 0; i < p.Length; i++) p[i] = projArr[i].F(c);
                object?[] k = order.Count == 0 ? [] : new object?[order.Count];
                for (int i = 0; i < order.Count; i++) k[i] = order[i].Proj >= 0 ? p[order[i].Proj] : order[i].E!.F(c);
                rows.Add((p, k));
            }
            if (distinct)
            {
                var seen = new HashSet<object?[]>(ST.KeyComparer.I);
                rows = rows.Where(r => seen.Add(r.P)).ToList();
            }
            if (order.Count > 0) rows = StableSort(rows, r => r.K, descs);
            IEnumerable<(object?[] P, object?[] K)> res = rows;
            if (top != null)
            {
                var tv = top.F(outer);
                long n = tv == null ? 0 : ST.ToLong(tv);
                res = res.Take((int)Math.Max(0, n));
            }
            return res.Select(r => r.P).ToList();
        };
        return plan;
    }

    static Scope RootScopeLike(Scope parent) => parent;

    static Scope WithoutAgg(Scope sc) => sc; // group keys never contain aggregates

    internal void Assign(Var v, AssignmentKind k, CExpr e, Ctx c)
    {
        // Only plain = assignment runs here. SQL Server's compound forms in a SELECT, such as @v
        // += expr, raise error 102 in this stub.
        if (k != AssignmentKind.Equals) throw new SqlServerError(102, $"{k} is not supported by this stand-in.");
        var val = e.F(c);
        v.Value = ST.Coerce(val, v.Type, e.T);
    }

    // ---------------- aggregates ----------------
    internal static bool IsAggregate(string name) => name.ToUpperInvariant() is "COUNT" or "COUNT_BIG" or "SUM" or "MIN" or "MAX";

    /// <summary>
    /// Only COUNT, COUNT_BIG, SUM, MIN and MAX are treated as aggregates here. AVG, STDEV, VAR,
    /// STRING_AGG and the like go to the built-in lookup instead and end in error 195 unless a user
    /// function of that name exists.
    /// </summary>
    CExpr CompileAggregate(FunctionCall fc, Scope sc)
    {
        var name = fc.FunctionName.Value.ToUpperInvariant();
        if (sc.Aggs == null) throw new SqlServerError(147, "An aggregate may not appear in the WHERE clause unless it is in a subquery contained in a HAVING clause or a select list, and the column being aggregated is an outer reference.");
        var aggs = sc.Aggs;
        sc.Aggs = null;
        try
        {
            var spec = new AggSpec { Fn = name, Distinct = fc.UniqueRowFilter == UniqueRowFilter.Distinct };
            bool star = fc.Parameters.Count == 1 && fc.Parameters[0] is ColumnReferenceExpression { ColumnType: ColumnType.Wildcard };
            if (!star && fc.Parameters.Count > 0) spec.Arg = Compile(fc.Parameters[0], sc);
            spec.T = AggType(name, spec.Arg?.T);
            aggs.Add(spec);
            int i = aggs.Count - 1;
            return new CExpr(spec.T, c => c.Agg![i]);
        }
        finally { sc.Aggs = aggs; }
    }

    static SqlType AggType(string fn, SqlType? a)
    {
        switch (fn)
        {
            case "COUNT": return ST.Int;
            case "COUNT_BIG": return ST.BigInt;
            case "MIN": case "MAX": return a!;
        }
        return a!.Kind switch
        {
            SqlTypeKind.Bit or SqlTypeKind.TinyInt or SqlTypeKind.SmallInt or SqlTypeKind.Int => ST.Int,
            SqlTypeKind.BigInt => ST.BigInt,
            SqlTypeKind.Decimal => ST.Dec(38, a.Scale),
            SqlTypeKind.Money => ST.Money,
            SqlTypeKind.Float or SqlTypeKind.Real => ST.Float,
            _ => throw new SqlServerError(8117, $"Operand data type {ST.Name(a)} is invalid for {fn.ToLowerInvariant()} operator.")
        };
    }

    object? ComputeAgg(AggSpec a, List<object?[]> rows, Ctx outer)
    {
        if (a.Arg == null) return a.Fn == "COUNT_BIG" ? (object)(long)rows.Count : rows.Count;
        var vals = new List<object>(rows.Count);
        foreach (var r in rows)
        {
            var c = new Ctx { Row = r, Outer = outer };
            var v = a.Arg.F(c);
            if (v == null) continue;
            vals.Add(v);
        }
        IEnumerable<object> vs = vals;
        if (a.Distinct) vs = vals.Select(v => new object?[] { v }).Distinct(ST.KeyComparer.I).Select(x => x[0]!).ToList();
        switch (a.Fn)
        {
            case "COUNT": return vs.Count();
            case "COUNT_BIG": return (long)vs.Count();
            case "MIN": return vs.Any() ? vs.Aggregate((x, y) => ST.Compare(x, y) <= 0 ? x : y) : null;
            case "MAX": return vs.Any() ? vs.Aggregate((x, y) => ST.Compare(x, y) >= 0 ? x : y) : null;
            case "SUM":
            {
                if (!vs.Any()) return null;
                var t = a.T;
                if (t.Kind == SqlTypeKind.Float) return vs.Sum(ST.ToDbl);
                if (t.Kind is SqlTypeKind.Int or SqlTypeKind.BigInt)
                {
                    long s = 0; foreach (var v in vs) s = checked(s + ST.ToLong(v));
                    return ST.Convert(s, t);
                }
                decimal d = 0; foreach (var v in vs) d += ST.ToDec(v);
                return ST.Convert(d, t);
            }
        }
        return null;
    }

    // ---------------- FROM ----------------
    SrcPlan CompileFrom(IList<TableReference> refs, Scope parent)
    {
        SrcPlan? acc = null;
        foreach (var tr in refs)
        {
            var p = CompileTableRef(tr, parent, acc);
            acc = acc == null ? p : CrossJoin(acc, p);
        }
        return acc!;
    }

    static SrcPlan Combine(SrcPlan l, SrcPlan r)
    {
        var res = new SrcPlan();
        res.Cols.AddRange(l.Cols); res.Cols.AddRange(r.Cols);
        res.Srcs.AddRange(l.Srcs);
        int off = l.Cols.Count;
        foreach (var s in r.Srcs) res.Srcs.Add(new SrcInfo { Alias = s.Alias, Table = s.Table, Offset = s.Offset + off, RefIdx = s.RefIdx < 0 ? -1 : s.RefIdx + off });
        return res;
    }

    static object?[] Concat(object?[] a, object?[] b)
    {
        var r = new object?[a.Length + b.Length];
        a.CopyTo(r, 0); b.CopyTo(r, a.Length);
        return r;
    }

    static SrcPlan CrossJoin(SrcPlan l, SrcPlan r)
    {
        var res = Combine(l, r);
        res.Rows = c => { var rr = r.Rows(c).ToList(); return l.Rows(c).SelectMany(a => rr.Select(b => Concat(a, b))); };
        return res;
    }

    SrcPlan CompileTableRef(TableReference tr, Scope parent, SrcPlan? leftForApply)
    {
        switch (tr)
        {
            case NamedTableReference nt: return NamedSource(nt.SchemaObject, nt.Alias?.Value, parent);
            case VariableTableReference vt:
            {
                var v = GetVar(vt.Variable.Name);
                if (v.Table == null) throw new SqlServerError(1087, $"Must declare the table variable \"{vt.Variable.Name}\".");
                return TableSource(v.Table, vt.Alias?.Value ?? vt.Variable.Name);
            }
            case QueryDerivedTable qd:
            {
                var plan = CompileQuery(qd.QueryExpression, parent);
                return PlanSource(plan, qd.Alias?.Value, qd.Columns.Select(c => c.Value).ToList());
            }
            case InlineDerivedTable idt:
            {
                var rows = idt.RowValues.Select(rv => rv.ColumnValues.Select(v => Compile(v, parent)).ToArray()).ToList();
                int n = rows[0].Length;
                var types = Enumerable.Range(0, n).Select(i => MergeTypes(rows.Select(r => r[i]))).ToArray();
                var res = new SrcPlan();
                var names = idt.Columns.Select(c => c.Value).ToList();
                for (int i = 0; i < n; i++) res.Cols.Add(new ColInfo(idt.Alias?.Value, i < names.Count ? names[i] : $"Column{i + 1}", types[i]));
                var fs = rows.Select(r => r.Select((e, i) => Coercer(e, types[i])).ToArray()).ToList();
                res.Rows = c => fs.Select(r => r.Select(f => f(c)).ToArray());
                return res;
            }
            case QualifiedJoin qj:
            {
                var l = CompileTableRef(qj.FirstTableReference, parent, null);
                var r = CompileTableRef(qj.SecondTableReference, parent, null);
                var res = Combine(l, r);
                var jsc = new Scope(parent) { Cols = res.Cols, Srcs = res.Srcs };
                var cond = CompileBool(qj.SearchCondition, jsc);
                var kind = qj.QualifiedJoinType;
                // RIGHT and FULL OUTER joins raise error 102 here, unlike SQL Server.
                if (kind is not (QualifiedJoinType.Inner or QualifiedJoinType.LeftOuter)) throw new SqlServerError(102, $"{kind} joins are not supported by this stand-in.");
                int lw = l.Cols.Count, rw = r.Cols.Count;
                var hk = HashKeys(qj.SearchCondition, l, r);
                if (hk != null)
                {
                    var (lk, rk) = hk.Value;
                    res.Rows = c => HashJoinRows(l.Rows(c), r.Rows(c), lk, rk, cond, c, kind == QualifiedJoinType.LeftOuter, rw);
                }
                else res.Rows = c => JoinRows(l.Rows(c), r.Rows(c).ToList(), cond, c, kind == QualifiedJoinType.LeftOuter, rw);
                return res;
            }
            case UnqualifiedJoin uj:
            {
                var l = CompileTableRef(uj.FirstTableReference, parent, null);
                if (uj.UnqualifiedJoinType == UnqualifiedJoinType.CrossJoin)
                    return CrossJoin(l, CompileTableRef(uj.SecondTableReference, parent, null));
                var lsc = new Scope(parent) { Cols = l.Cols, Srcs = l.Srcs };
                var r = CompileTableRef(uj.SecondTableReference, lsc, null);
                var res = Combine(l, r);
                // OUTER APPLY is rejected here and only CROSS APPLY runs, while SQL Server
                // supports both.
                if (uj.UnqualifiedJoinType != UnqualifiedJoinType.CrossApply) throw new SqlServerError(102, $"{uj.UnqualifiedJoinType} is not supported by this stand-in.");
                res.Rows = c => l.Rows(c).SelectMany(a =>
                {
                    var rr = r.Rows(new Ctx { Row = a, Outer = c }).ToList();
                    return rr.Select(b => Concat(a, b));
                });
                return res;
            }
            case OpenJsonTableReference oj: return OpenJsonSource(oj, parent);
            case SchemaObjectFunctionTableReference sf: return FunctionSource(sf, parent);
        }
        throw new SqlServerError(102, $"Unsupported table source: {tr.GetType().Name}");
    }

    static int KeyFamily(SqlType t) => ST.IsNum(t.Kind) ? 1 : ST.IsStr(t.Kind) ? 2 : t.Kind == SqlTypeKind.UniqueIdentifier ? 3 : ST.IsDate(t.Kind) ? 4 + (int)t.Kind : 0;

    /// <summary>Equality conjuncts of an ON clause whose sides reference only the left / only the right input (for a hash join).</summary>
    (CExpr[] L, CExpr[] R)? HashKeys(BooleanExpression cond, SrcPlan l, SrcPlan r)
    {
        var terms = new List<BooleanExpression>();
        void Split(BooleanExpression b)
        {
            if (b is BooleanBinaryExpression { BinaryExpressionType: BooleanBinaryExpressionType.And } bb) { Split(bb.FirstExpression); Split(bb.SecondExpression); }
            else if (b is BooleanParenthesisExpression p) Split(p.Expression);
            else terms.Add(b);
        }
        Split(cond);
        var ls = new Scope(null) { Cols = l.Cols }; var rs = new Scope(null) { Cols = r.Cols };
        CExpr? Try(ScalarExpression e, Scope s) { try { return Compile(e, s); } catch (SqlServerError) { return null; } }
        var lk = new List<CExpr>(); var rk = new List<CExpr>();
        foreach (var t in terms)
        {
            if (t is not BooleanComparisonExpression { ComparisonType: BooleanComparisonType.Equals } eq) continue;
            if (eq.FirstExpression is ScalarSubquery || eq.SecondExpression is ScalarSubquery) continue;
            CExpr? a = Try(eq.FirstExpression, ls), b = a != null ? Try(eq.SecondExpression, rs) : null;
            if (a == null || b == null) { a = Try(eq.SecondExpression, ls); b = a != null ? Try(eq.FirstExpression, rs) : null; }
            if (a == null || b == null || a.NullLit || b.NullLit || KeyFamily(a.T) == 0 || KeyFamily(a.T) != KeyFamily(b.T)) continue;
            lk.Add(a); rk.Add(b);
        }
        return lk.Count == 0 ? null : (lk.ToArray(), rk.ToArray());
    }

    static IEnumerable<object?[]> HashJoinRows(IEnumerable<object?[]> left, IEnumerable<object?[]> right, CExpr[] lk, CExpr[] rk, Func<Ctx, bool?> cond, Ctx outer, bool leftOuter, int rw)
    {
        var map = new Dictionary<object?[], List<object?[]>>(ST.KeyComparer.I);
        var kc = new Ctx();
        foreach (var r in right)
        {
            kc.Row = r;
            var k = new object?[rk.Length];
            bool hasNull = false;
            for (int i = 0; i < rk.Length; i++) { k[i] = rk[i].F(kc); if (k[i] == null) hasNull = true; }
            if (hasNull) continue;
            if (!map.TryGetValue(k, out var list)) map[k] = list = [];
            list.Add(r);
        }
        var c = new Ctx { Outer = outer };
        foreach (var a in left)
        {
            kc.Row = a;
            var k = new object?[lk.Length];
            bool hasNull = false;
            for (int i = 0; i < lk.Length; i++) { k[i] = lk[i].F(kc); if (k[i] == null) hasNull = true; }
            bool any = false;
            if (!hasNull && map.TryGetValue(k, out var cands))
                foreach (var b in cands)
                {
                    var row = Concat(a, b);
                    c.Row = row;
                    if (cond(c) == true) { any = true; yield return row; }
                }
            if (!any && leftOuter) yield return Concat(a, new object?[rw]);
        }
    }

    static IEnumerable<object?[]> JoinRows(IEnumerable<object?[]> left, List<object?[]> right, Func<Ctx, bool?> cond, Ctx outer, bool leftOuter, int rw)
    {
        var c = new Ctx { Outer = outer };
        foreach (var a in left)
        {
            bool any = false;
            for (int j = 0; j < right.Count; j++)
            {
                var row = Concat(a, right[j]);
                c.Row = row;
                if (cond(c) == true) { any = true; yield return row; }
            }
            if (!any && leftOuter) yield return Concat(a, new object?[rw]);
        }
    }

    SrcPlan TableSource(Table t, string alias)
    {
        var res = new SrcPlan();
        foreach (var c in t.Cols) res.Cols.Add(new ColInfo(alias, c.Name, c.Type));
        res.Cols.Add(new ColInfo(alias, "%ref", ST.Int, true));
        int n = t.Cols.Count;
        res.Srcs.Add(new SrcInfo { Alias = alias, Table = t, Offset = 0, RefIdx = n });
        res.Rows = _ => t.Rows.ToArray().Select(r => { var a = new object?[n + 1]; Array.Copy(r, a, n); a[n] = r; return a; });
        return res;
    }

    static SrcPlan PlanSource(QPlan plan, string? alias, List<string>? names)
    {
        var res = new SrcPlan();
        for (int i = 0; i < plan.Cols.Count; i++)
        {
            var nm = names != null && i < names.Count ? names[i] : plan.Cols[i].Name;
            res.Cols.Add(new ColInfo(alias, nm, plan.Cols[i].Type));
        }
        res.Rows = c => plan.Run(c);
        return res;
    }

    internal Table ResolveTable(SchemaObjectName name, bool throwIfMissing = true)
    {
        if (Cat.Tables.TryGetValue(Catalog.Key(name), out var t)) return t;
        if (!throwIfMissing) return null!;
        throw new SqlServerError(208, $"Invalid object name '{FullName(name)}'.");
    }

    static string FullName(SchemaObjectName n) => n.SchemaIdentifier != null ? $"{n.SchemaIdentifier.Value}.{n.BaseIdentifier.Value}" : n.BaseIdentifier.Value;

    SrcPlan NamedSource(SchemaObjectName name, string? alias, Scope parent)
    {
        var bn = name.BaseIdentifier.Value;
        if (name.SchemaIdentifier == null && FindCte(parent, bn) is { } cte)
        {
            // A CTE with a column list, or one that refers to itself, raises error 102 here. SQL
            // Server accepts both, treating the latter as a recursive CTE.
            if (cte.Columns.Count > 0 || !cteInProgress.Add(cte)) throw new SqlServerError(102, "CTE column lists and recursive CTEs are not supported by this stand-in.");
            QPlan plan;
            try { plan = CompileQuery(cte.QueryExpression, parent); }
            finally { cteInProgress.Remove(cte); }
            return PlanSource(plan, alias ?? bn, null);
        }
        var t = ResolveTable(name, false);
        if (t != null) return TableSource(t, alias ?? bn);
        throw new SqlServerError(208, $"Invalid object name '{FullName(name)}'.");
    }

    readonly HashSet<CommonTableExpression> cteInProgress = [];

    // ---------------- OPENJSON ----------------
    SrcPlan OpenJsonSource(OpenJsonTableReference oj, Scope parent)
    {
        var json = Compile(oj.Variable, parent);
        var alias = oj.Alias?.Value;
        var res = new SrcPlan();
        var items = oj.SchemaDeclarationItems;
        // Only the WITH form with a string path for each column is supported here. The default
        // schema returning key, value and type, the second path argument, and AS JSON columns all
        // raise error 102, though SQL Server handles them.
        if (oj.RowPattern != null || items == null || items.Count == 0 || items.Any(it => it.AsJson || it.Mapping is not StringLiteral))
            throw new SqlServerError(102, "OPENJSON is supported by this stand-in only as OPENJSON(json) WITH (column type 'path', ...).");
        var cols = new List<(SqlType T, string Path)>();
        foreach (var it in items)
        {
            var t = ST.FromDataType(it.ColumnDefinition.DataType);
            var p = ((StringLiteral)it.Mapping).Value;
            res.Cols.Add(new ColInfo(alias, it.ColumnDefinition.ColumnIdentifier.Value, t));
            cols.Add((t, p));
        }
        res.Rows = c =>
        {
            var root = JsonRoot(json.F(c));
            if (root == null) return [];
            var el = root.Value;
            IEnumerable<JsonElement> elems = el.ValueKind == JsonValueKind.Array ? el.EnumerateArray() : [el];
            return elems.Select(x => cols.Select(col =>
            {
                var v = JsonPath(x, col.Path);
                if (v == null) return null;
                var jv = v.Value;
                if (jv.ValueKind is JsonValueKind.Object or JsonValueKind.Array) return null;
                if (jv.ValueKind == JsonValueKind.Null) return null;
                var txt = jv.ValueKind == JsonValueKind.String ? jv.GetString() : jv.GetRawText();
                return ST.Convert(txt, col.T);
            }).ToArray()).ToList();
        };
        return res;
    }

    static JsonElement? JsonRoot(object? json)
    {
        if (json == null) return null;
        JsonDocument doc;
        try { doc = JsonDocument.Parse(ST.ToStr(json)); }
        catch { throw new SqlServerError(13609, "JSON text is not properly formatted. Unexpected character is found at position 0."); }
        return doc.RootElement;
    }

    static JsonElement? JsonPath(JsonElement el, string path)
    {
        path = path.Trim();
        // Only dotted member steps after $ are understood here. SQL Server's lax and strict
        // prefixes, array indexes such as [0], and quoted keys raise error 13607 in this stub.
        if (!path.StartsWith('$')) throw new SqlServerError(13607, "JSON path is not properly formatted.");
        int i = 1;
        var cur = el;
        while (i < path.Length)
        {
            if (path[i] == '.')
            {
                i++;
                int j = i; while (j < path.Length && path[j] != '.') j++;
                var key = path[i..j]; i = j;
                if (cur.ValueKind != JsonValueKind.Object || !cur.TryGetProperty(key, out var nx)) return null;
                cur = nx;
            }
            else throw new SqlServerError(13607, "JSON path is not properly formatted.");
        }
        return cur;
    }

    SrcPlan FunctionSource(SchemaObjectFunctionTableReference sf, Scope parent)
    {
        var key = Catalog.Key(sf.SchemaObject);
        if (!Cat.Funcs.TryGetValue(key, out var fn)) throw new SqlServerError(208, $"Invalid object name '{FullName(sf.SchemaObject)}'.");
        var args = sf.Parameters.Select(p => Compile(p, parent)).ToList();
        var alias = sf.Alias?.Value ?? sf.SchemaObject.BaseIdentifier.Value;
        var f2 = new Frame(S, key) { Depth = Depth + 1 };
        for (int i = 0; i < fn.Params.Count; i++)
        {
            var p = fn.Params[i];
            f2.Vars[p.VariableName.Value] = new Var { Name = p.VariableName.Value, Type = ST.FromDataType(p.DataType) };
        }
        void Bind(Ctx c)
        {
            for (int i = 0; i < fn.Params.Count; i++)
            {
                var v = f2.Vars[fn.Params[i].VariableName.Value];
                object? val = i < args.Count ? args[i].F(c) : null;
                // A missing argument takes the parameter's default or NULL here, whereas SQL
                // Server requires every function argument to be supplied, with DEFAULT written out
                // for defaulted ones.
                if (i >= args.Count) val = fn.Params[i].Value != null ? f2.Compile(fn.Params[i].Value, f2.RootScope()).F(RootCtx) : null;
                v.Value = ST.Coerce(val, v.Type);
            }
        }
        if (fn.Return is SelectFunctionReturnType sel)
        {
            var plan = f2.CompileQuery(sel.SelectStatement.QueryExpression, f2.RootScope(sel.SelectStatement.WithCtesAndXmlNamespaces));
            var res = PlanSource(plan, alias, null);
            res.Rows = c => { Bind(c); return plan.Run(RootCtx); };
            return res;
        }
        // Only inline table-valued functions are read here. A multi-statement table-valued
        // function, which SQL Server runs, is reported as an invalid object name.
        throw new SqlServerError(208, $"Invalid object name '{FullName(sf.SchemaObject)}'.");
    }
}
