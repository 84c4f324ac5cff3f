// Part of a stand-in for Microsoft SQL Server (not the real product): query evaluation (FROM/JOIN/APPLY, WHERE,
// GROUP BY, aggregates, window functions, ORDER BY, TOP/OFFSET, DISTINCT, UNION, CTEs, OPENJSON) of the T-SQL engine.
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
            case QueryParenthesisExpression qp:
            {
                var inner = CompileQuery(qp.QueryExpression, parent);
                return ApplyOuterOrder(inner, qp.OrderByClause, qp.OffsetClause);
            }
            case BinaryQueryExpression bq:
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
                var kind = bq.BinaryQueryExpressionType; bool all = bq.All;
                plan.Run = c =>
                {
                    var ra = a.Run(c).Select(r => ConvRow(r, a.Cols, types)); var rb = b.Run(c).Select(r => ConvRow(r, b.Cols, types));
                    List<object?[]> res;
                    if (kind == BinaryQueryExpressionType.Union) res = all ? ra.Concat(rb).ToList() : ra.Concat(rb).Distinct(ST.KeyComparer.I).ToList();
                    else if (kind == BinaryQueryExpressionType.Except) { var hb = new HashSet<object?[]>(rb, ST.KeyComparer.I); res = ra.Distinct(ST.KeyComparer.I).Where(r => !hb.Contains(r)).ToList(); }
                    else { var hb = new HashSet<object?[]>(rb, ST.KeyComparer.I); res = ra.Distinct(ST.KeyComparer.I).Where(r => hb.Contains(r)).ToList(); }
                    return res;
                };
                return ApplyOuterOrder(plan, bq.OrderByClause, bq.OffsetClause);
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

    QPlan ApplyOuterOrder(QPlan inner, OrderByClause? ob, OffsetClause? off)
    {
        if (ob == null && off == null) return inner;
        var sc = new Scope(null);
        foreach (var c in inner.Cols) sc.Cols.Add(new ColInfo(null, c.Name, c.Type));
        var keys = new List<(CExpr E, bool Desc)>();
        if (ob != null)
            foreach (var el in ob.OrderByElements)
            {
                CExpr e;
                if (el.Expression is IntegerLiteral il) { int idx = int.Parse(il.Value) - 1; e = ColAt(0, idx, inner.Cols[idx].Type); }
                else e = Compile(el.Expression, sc);
                keys.Add((e, el.SortOrder == SortOrder.Descending));
            }
        var offE = off?.OffsetExpression != null ? Compile(off.OffsetExpression, RootScope()) : null;
        var fetchE = off?.FetchExpression != null ? Compile(off.FetchExpression, RootScope()) : null;
        return new QPlan
        {
            Cols = inner.Cols,
            Run = c =>
            {
                IEnumerable<object?[]> rows = inner.Run(c);
                if (keys.Count > 0)
                {
                    var arr = rows.Select(r => (r, k: keys.Select(k => k.E.F(new Ctx { Row = r })).ToArray())).ToList();
                    arr = StableSort(arr, x => x.k, keys.Select(k => k.Desc).ToArray());
                    rows = arr.Select(x => x.r);
                }
                if (offE != null) rows = rows.Skip((int)ST.ToLong(offE.F(c) ?? 0));
                if (fetchE != null) rows = rows.Take((int)ST.ToLong(fetchE.F(c) ?? 0));
                return rows.ToList();
            }
        };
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
        sc.Aggs = []; sc.Wins = [];
        // select list
        var plan = new QPlan();
        var proj = new List<CExpr>();
        var assigns = new List<(Var V, AssignmentKind K, CExpr E)>();
        foreach (var el in qs.SelectElements)
        {
            switch (el)
            {
                case SelectStarExpression star:
                {
                    string? q = star.Qualifier?.Identifiers[^1].Value;
                    bool any = false;
                    for (int i = 0; i < sc.Cols.Count; i++)
                    {
                        var c = sc.Cols[i];
                        if (c.Hidden || (q != null && !string.Equals(c.Src, q, StringComparison.OrdinalIgnoreCase))) continue;
                        proj.Add(ColAt(0, i, c.T)); plan.Cols.Add(new ResultColumn(c.Name, c.T)); any = true;
                    }
                    if (!any && q != null) throw new SqlServerError(4104, $"The multi-part identifier \"{q}\" could not be bound.");
                    break;
                }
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
                if (el.Expression is IntegerLiteral il) { order.Add(new OrderKey(int.Parse(il.Value) - 1, null, desc)); continue; }
                if (el.Expression is ColumnReferenceExpression { MultiPartIdentifier.Identifiers.Count: 1 } ocr && assigns.Count == 0)
                {
                    var nm = ocr.MultiPartIdentifier.Identifiers[0].Value;
                    int pi = -1;
                    for (int i = 0; i < qs.SelectElements.Count && pi < 0; i++)
                        if (qs.SelectElements[i] is SelectScalarExpression { ColumnName: not null } sse && sse.ColumnName.Value.Equals(nm, StringComparison.OrdinalIgnoreCase)) pi = ProjIndex(qs, i, sc);
                    if (pi >= 0) { order.Add(new OrderKey(pi, null, desc)); continue; }
                }
                order.Add(new OrderKey(-1, Compile(el.Expression, sc), desc));
            }
        var aggs = sc.Aggs; var wins = sc.Wins;
        sc.Aggs = null; sc.Wins = null;
        bool grouped = groupKeys != null || aggs.Count > 0 || having != null;
        var top = qs.TopRowFilter != null ? Compile(qs.TopRowFilter.Expression, RootScopeLike(parent)) : null;
        bool topPercent = qs.TopRowFilter?.Percent ?? false, withTies = qs.TopRowFilter?.WithTies ?? false;
        var offE = qs.OffsetClause?.OffsetExpression != null ? Compile(qs.OffsetClause.OffsetExpression, parent) : null;
        var fetchE = qs.OffsetClause?.FetchExpression != null ? Compile(qs.OffsetClause.FetchExpression, parent) : null;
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
            if (wins.Count > 0) ComputeWindows(wins, ctxs);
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
                for (int i = 0; i < p.Length; i++) { var v = projArr[i].F(c); p[i] = v is DefaultMarker ? null : v; }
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
            if (offE != null) res = res.Skip((int)ST.ToLong(offE.F(outer) ?? 0));
            if (fetchE != null) res = res.Take((int)ST.ToLong(fetchE.F(outer) ?? 0));
            if (top != null)
            {
                var tv = top.F(outer);
                long n = tv == null ? 0 : topPercent ? (long)Math.Ceiling(rows.Count * ST.ToDbl(tv) / 100.0) : ST.ToLong(tv);
                if (withTies && order.Count > 0)
                {
                    var list = res.ToList(); int cnt = (int)Math.Min(n, list.Count);
                    while (cnt > 0 && cnt < list.Count && ST.KeyComparer.I.Equals(list[cnt].K, list[cnt - 1].K)) cnt++;
                    res = list.Take(cnt);
                }
                else res = res.Take((int)Math.Max(0, n));
            }
            return res.Select(r => r.P).ToList();
        };
        return plan;
    }

    static Scope RootScopeLike(Scope parent) => parent;

    static Scope WithoutAgg(Scope sc) => sc; // group keys never contain aggregates

    static int ProjIndex(QuerySpecification qs, int elementIndex, Scope sc)
    {
        int idx = 0;
        for (int i = 0; i < elementIndex; i++)
        {
            if (qs.SelectElements[i] is SelectStarExpression st)
            {
                var q = st.Qualifier?.Identifiers[^1].Value;
                idx += sc.Cols.Count(c => !c.Hidden && (q == null || string.Equals(c.Src, q, StringComparison.OrdinalIgnoreCase)));
            }
            else idx++;
        }
        return idx;
    }

    internal void Assign(Var v, AssignmentKind k, CExpr e, Ctx c)
    {
        var val = e.F(c);
        if (k != AssignmentKind.Equals)
        {
            var cur = new CExpr(v.Type, _ => v.Value);
            var op = k switch
            {
                AssignmentKind.AddEquals => BinaryExpressionType.Add, AssignmentKind.SubtractEquals => BinaryExpressionType.Subtract,
                AssignmentKind.MultiplyEquals => BinaryExpressionType.Multiply, AssignmentKind.DivideEquals => BinaryExpressionType.Divide,
                AssignmentKind.ModEquals => BinaryExpressionType.Modulo, AssignmentKind.BitwiseAndEquals => BinaryExpressionType.BitwiseAnd,
                AssignmentKind.BitwiseOrEquals => BinaryExpressionType.BitwiseOr, _ => BinaryExpressionType.BitwiseXor
            };
            val = Binary(op, cur, new CExpr(e.T, _ => val)).F(c);
        }
        v.Value = ST.Coerce(val is DefaultMarker ? null : val, v.Type, e.T);
    }

    // ---------------- aggregates ----------------
    internal static bool IsAggregate(string name) => name.ToUpperInvariant() is "COUNT" or "COUNT_BIG" or "SUM" or "AVG" or "MIN" or "MAX" or "STRING_AGG" or "STDEV" or "VAR" or "CHECKSUM_AGG";

    CExpr CompileAggregate(FunctionCall fc, Scope sc)
    {
        var name = fc.FunctionName.Value.ToUpperInvariant();
        if (fc.OverClause != null) return CompileWindow(fc, sc);
        if (sc.Aggs == null) throw new SqlServerError(147, "An aggregate may not appear in the WHERE clause unless it is in a subquery contained in a HAVING clause or a select list, and the column being aggregated is an outer reference.");
        var aggs = sc.Aggs; var wins = sc.Wins;
        sc.Aggs = null; sc.Wins = null;
        try
        {
            var spec = new AggSpec { Fn = name, Distinct = fc.UniqueRowFilter == UniqueRowFilter.Distinct };
            bool star = fc.Parameters.Count == 1 && fc.Parameters[0] is ColumnReferenceExpression { ColumnType: ColumnType.Wildcard };
            if (!star && fc.Parameters.Count > 0) spec.Arg = Compile(fc.Parameters[0], sc);
            if (name == "STRING_AGG")
            {
                spec.Sep = fc.Parameters.Count > 1 && fc.Parameters[1] is StringLiteral sl ? sl.Value : (fc.Parameters.Count > 1 ? ST.ToStr(Compile(fc.Parameters[1], sc).F(RootCtx) ?? "") : "");
                if (fc.WithinGroupClause?.OrderByClause != null)
                    spec.Order = fc.WithinGroupClause.OrderByClause.OrderByElements.Select(o => (Compile(o.Expression, sc), o.SortOrder == SortOrder.Descending)).ToList();
            }
            spec.T = AggType(name, spec.Arg?.T);
            aggs.Add(spec);
            int i = aggs.Count - 1;
            return new CExpr(spec.T, c => c.Agg![i]);
        }
        finally { sc.Aggs = aggs; sc.Wins = wins; }
    }

    static SqlType AggType(string fn, SqlType? a)
    {
        switch (fn)
        {
            case "COUNT": return ST.Int;
            case "COUNT_BIG": return ST.BigInt;
            case "MIN": case "MAX": return a!;
            case "STRING_AGG": return a != null && ST.IsUni(a.Kind) ? (a.Length < 0 ? ST.NVarMax : ST.NVar(4000)) : (a != null && a.Length < 0 ? ST.Var(-1) : ST.Var(8000));
            case "STDEV": case "VAR": return ST.Float;
            case "CHECKSUM_AGG": return ST.Int;
        }
        return a!.Kind switch
        {
            SqlTypeKind.Bit or SqlTypeKind.TinyInt or SqlTypeKind.SmallInt or SqlTypeKind.Int => ST.Int,
            SqlTypeKind.BigInt => ST.BigInt,
            SqlTypeKind.Decimal => fn == "AVG" ? ST.Dec(38, Math.Max((int)a.Scale, 6)) : ST.Dec(38, a.Scale),
            SqlTypeKind.Money => ST.Money,
            SqlTypeKind.Float or SqlTypeKind.Real => ST.Float,
            _ => throw new SqlServerError(8117, $"Operand data type {ST.Name(a)} is invalid for {fn.ToLowerInvariant()} operator.")
        };
    }

    object? ComputeAgg(AggSpec a, List<object?[]> rows, Ctx outer)
    {
        if (a.Arg == null) return a.Fn == "COUNT_BIG" ? (object)(long)rows.Count : rows.Count;
        var vals = new List<object>(rows.Count);
        List<object?[]>? okeys = a.Order != null ? new() : null;
        foreach (var r in rows)
        {
            var c = new Ctx { Row = r, Outer = outer };
            var v = a.Arg.F(c);
            if (v == null) continue;
            vals.Add(v);
            okeys?.Add(a.Order!.Select(o => o.E.F(c)).ToArray());
        }
        IEnumerable<object> vs = vals;
        if (a.Distinct) vs = vals.Select(v => new object?[] { v }).Distinct(ST.KeyComparer.I).Select(x => x[0]!).ToList();
        switch (a.Fn)
        {
            case "COUNT": return vs.Count();
            case "COUNT_BIG": return (long)vs.Count();
            case "MIN": return vs.Any() ? vs.Aggregate((x, y) => ST.Compare(x, y) <= 0 ? x : y) : null;
            case "MAX": return vs.Any() ? vs.Aggregate((x, y) => ST.Compare(x, y) >= 0 ? x : y) : null;
            case "STRING_AGG":
            {
                if (!vs.Any()) return null;
                var list = vs.ToList();
                if (okeys != null && !a.Distinct)
                    list = StableSort(Enumerable.Range(0, list.Count).ToList(), i => okeys[i], a.Order!.Select(o => o.Desc).ToArray()).Select(i => list[i]).ToList();
                return string.Join(a.Sep, list.Select(v => ST.ToStr(v)));
            }
            case "SUM": case "AVG":
            {
                if (!vs.Any()) return null;
                var t = a.T;
                if (t.Kind == SqlTypeKind.Float) { var s = vs.Sum(ST.ToDbl); return a.Fn == "AVG" ? s / vs.Count() : s; }
                if (t.Kind is SqlTypeKind.Int or SqlTypeKind.BigInt)
                {
                    long s = 0; foreach (var v in vs) s = checked(s + ST.ToLong(v));
                    if (a.Fn == "AVG") s /= vs.Count();
                    return ST.Convert(s, t);
                }
                decimal d = 0; foreach (var v in vs) d += ST.ToDec(v);
                if (a.Fn == "AVG") d /= vs.Count();
                return ST.Convert(d, t);
            }
            case "STDEV": case "VAR":
            {
                var xs = vs.Select(ST.ToDbl).ToList(); if (xs.Count < 2) return null;
                var m = xs.Average(); var var = xs.Sum(x => (x - m) * (x - m)) / (xs.Count - 1);
                return a.Fn == "VAR" ? var : Math.Sqrt(var);
            }
            case "CHECKSUM_AGG": return vs.Aggregate(0, (h, v) => h ^ ST.ValHash(v));
        }
        return null;
    }

    // ---------------- window functions ----------------
    CExpr CompileWindow(FunctionCall fc, Scope sc)
    {
        if (sc.Wins == null) throw new SqlServerError(4108, "Windowed functions can only appear in the SELECT or ORDER BY clauses.");
        var name = fc.FunctionName.Value.ToUpperInvariant();
        var wins = sc.Wins; sc.Wins = null;
        try
        {
            var spec = new WinSpec { Fn = name };
            bool star = fc.Parameters.Count == 1 && fc.Parameters[0] is ColumnReferenceExpression { ColumnType: ColumnType.Wildcard };
            if (!star && fc.Parameters.Count > 0) spec.Arg = Compile(fc.Parameters[0], sc);
            if (fc.Parameters.Count > 1) spec.Arg2 = Compile(fc.Parameters[1], sc);
            if (fc.Parameters.Count > 2) spec.Arg3 = Compile(fc.Parameters[2], sc);
            foreach (var p in fc.OverClause.Partitions) spec.Part.Add(Compile(p, sc));
            if (fc.OverClause.OrderByClause != null)
                foreach (var o in fc.OverClause.OrderByClause.OrderByElements) spec.Order.Add((Compile(o.Expression, sc), o.SortOrder == SortOrder.Descending));
            spec.T = name switch
            {
                "ROW_NUMBER" or "RANK" or "DENSE_RANK" or "NTILE" => ST.BigInt,
                "LAG" or "LEAD" or "FIRST_VALUE" or "LAST_VALUE" => spec.Arg!.T,
                _ => AggType(name, spec.Arg?.T)
            };
            wins.Add(spec);
            int i = wins.Count - 1;
            return new CExpr(spec.T, c => c.Win![i]);
        }
        finally { sc.Wins = wins; }
    }

    void ComputeWindows(List<WinSpec> wins, List<Ctx> ctxs)
    {
        foreach (var c in ctxs) c.Win = new object?[wins.Count];
        for (int w = 0; w < wins.Count; w++)
        {
            var spec = wins[w];
            var parts = new Dictionary<object?[], List<Ctx>>(ST.KeyComparer.I);
            var partOrder = new List<List<Ctx>>();
            foreach (var c in ctxs)
            {
                var k = spec.Part.Select(p => p.F(c)).ToArray();
                if (!parts.TryGetValue(k, out var l)) { l = []; parts[k] = l; partOrder.Add(l); }
                l.Add(c);
            }
            var desc = spec.Order.Select(o => o.Desc).ToArray();
            foreach (var part in partOrder)
            {
                var sorted = spec.Order.Count > 0 ? StableSort(part, c => spec.Order.Select(o => o.E.F(c)).ToArray(), desc) : part;
                var keys = sorted.Select(c => spec.Order.Select(o => o.E.F(c)).ToArray()).ToList();
                long rank = 0, dense = 0;
                for (int i = 0; i < sorted.Count; i++)
                {
                    bool newPeer = i == 0 || !ST.KeyComparer.I.Equals(keys[i], keys[i - 1]);
                    if (newPeer) { rank = i + 1; dense++; }
                    object? v;
                    switch (spec.Fn)
                    {
                        case "ROW_NUMBER": v = (long)(i + 1); break;
                        case "RANK": v = rank; break;
                        case "DENSE_RANK": v = dense; break;
                        case "NTILE": { long n = ST.ToLong(spec.Arg!.F(sorted[i])!); v = (long)(i * n / sorted.Count) + 1; break; }
                        case "LAG": case "LEAD":
                        {
                            long off = spec.Arg2 != null ? ST.ToLong(spec.Arg2.F(sorted[i]) ?? 1L) : 1;
                            int j = (int)(spec.Fn == "LAG" ? i - off : i + off);
                            v = j >= 0 && j < sorted.Count ? spec.Arg!.F(sorted[j]) : spec.Arg3?.F(sorted[i]);
                            v = ST.Coerce(v, spec.T);
                            break;
                        }
                        case "FIRST_VALUE": v = spec.Arg!.F(sorted[0]); break;
                        case "LAST_VALUE":
                        {
                            int j = i; while (j + 1 < sorted.Count && ST.KeyComparer.I.Equals(keys[j + 1], keys[i])) j++;
                            v = spec.Arg!.F(sorted[j]); break;
                        }
                        default:
                        {
                            int end = sorted.Count - 1;
                            if (spec.Order.Count > 0) { end = i; while (end + 1 < sorted.Count && ST.KeyComparer.I.Equals(keys[end + 1], keys[i])) end++; }
                            var agg = new AggSpec { Fn = spec.Fn, Arg = spec.Arg, T = spec.T };
                            v = ComputeAgg(agg, sorted.Take(end + 1).Select(c => c.Row).ToList(), sorted[i].Outer!);
                            // aggregate arguments were compiled against the grouped ctx: evaluate per ctx instead
                            if (sorted[i].Agg != null)
                            {
                                var sub = sorted.Take(end + 1).ToList();
                                v = ComputeAggCtx(agg, sub);
                            }
                            break;
                        }
                    }
                    sorted[i].Win![w] = v;
                }
            }
        }
    }

    object? ComputeAggCtx(AggSpec a, List<Ctx> ctxs)
    {
        // evaluate the argument in each (grouped) ctx, then aggregate the constants
        var vals = ctxs.Select(c => a.Arg == null ? (object?)1 : a.Arg.F(c)).ToList();
        var fake = new AggSpec { Fn = a.Fn, T = a.T, Distinct = a.Distinct, Arg = a.Arg == null ? null : new CExpr(a.Arg.T, c => c.Row[0]) };
        return ComputeAgg(fake, vals.Select(v => new object?[] { v }).ToList(), RootCtx);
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
                int lw = l.Cols.Count, rw = r.Cols.Count;
                var hk = kind is QualifiedJoinType.Inner or QualifiedJoinType.LeftOuter ? HashKeys(qj.SearchCondition, l, r) : null;
                if (hk != null)
                {
                    var (lk, rk) = hk.Value;
                    res.Rows = c => HashJoinRows(l.Rows(c), r.Rows(c), lk, rk, cond, c, kind == QualifiedJoinType.LeftOuter, rw);
                }
                else res.Rows = c => JoinRows(l.Rows(c), r.Rows(c).ToList(), cond, c, kind, lw, rw);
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
                bool outerApply = uj.UnqualifiedJoinType == UnqualifiedJoinType.OuterApply;
                int rw = r.Cols.Count;
                res.Rows = c => l.Rows(c).SelectMany(a =>
                {
                    var rr = r.Rows(new Ctx { Row = a, Outer = c }).ToList();
                    if (rr.Count == 0 && outerApply) return [Concat(a, new object?[rw])];
                    return rr.Select(b => Concat(a, b));
                });
                return res;
            }
            case JoinParenthesisTableReference jp: return CompileTableRef(jp.Join, parent, leftForApply);
            case OpenJsonTableReference oj: return OpenJsonSource(oj, parent);
            case SchemaObjectFunctionTableReference sf: return FunctionSource(sf, parent);
            case GlobalFunctionTableReference gf: return GlobalFunctionSource(gf, parent);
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

    static IEnumerable<object?[]> JoinRows(IEnumerable<object?[]> left, List<object?[]> right, Func<Ctx, bool?> cond, Ctx outer, QualifiedJoinType kind, int lw, int rw)
    {
        var matchedRight = kind is QualifiedJoinType.RightOuter or QualifiedJoinType.FullOuter ? new bool[right.Count] : null;
        var c = new Ctx { Outer = outer };
        foreach (var a in left)
        {
            bool any = false;
            for (int j = 0; j < right.Count; j++)
            {
                var row = Concat(a, right[j]);
                c.Row = row;
                if (cond(c) == true) { any = true; if (matchedRight != null) matchedRight[j] = true; yield return row; }
            }
            if (!any && kind is QualifiedJoinType.LeftOuter or QualifiedJoinType.FullOuter) yield return Concat(a, new object?[rw]);
        }
        if (matchedRight != null)
            for (int j = 0; j < right.Count; j++)
                if (!matchedRight[j]) yield return Concat(new object?[lw], right[j]);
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
        var bn = name.BaseIdentifier.Value;
        if (bn.StartsWith('#'))
        {
            if (S.TempTables.TryGetValue(bn, out var tt)) return tt;
        }
        else if (Cat.Tables.TryGetValue(Catalog.Key(name), out var t)) return t;
        if (!throwIfMissing) return null!;
        throw new SqlServerError(208, $"Invalid object name '{FullName(name)}'.");
    }

    static string FullName(SchemaObjectName n) => n.SchemaIdentifier != null ? $"{n.SchemaIdentifier.Value}.{n.BaseIdentifier.Value}" : n.BaseIdentifier.Value;

    SrcPlan NamedSource(SchemaObjectName name, string? alias, Scope parent)
    {
        var bn = name.BaseIdentifier.Value;
        if (name.SchemaIdentifier == null && recursiveCtes.TryGetValue(bn, out var rct)) return TableSource(rct, alias ?? bn);
        if (name.SchemaIdentifier == null && FindCte(parent, bn) is { } cte)
        {
            var plan = CompileCte(cte, parent);
            return PlanSource(plan, alias ?? bn, cte.Columns.Count > 0 ? cte.Columns.Select(c => c.Value).ToList() : null);
        }
        var t = ResolveTable(name, false);
        if (t != null) return TableSource(t, alias ?? bn);
        var key = Catalog.Key(name);
        if (Cat.Views.TryGetValue(key, out var view))
        {
            var plan = CompileQuery(view.Select.QueryExpression, RootScope(view.Select.WithCtesAndXmlNamespaces));
            return PlanSource(plan, alias ?? bn, view.Columns.Count > 0 ? view.Columns : null);
        }
        if (string.Equals(name.SchemaIdentifier?.Value, "sys", StringComparison.OrdinalIgnoreCase)) return SysSource(bn, alias ?? bn);
        throw new SqlServerError(208, $"Invalid object name '{FullName(name)}'.");
    }

    readonly HashSet<CommonTableExpression> cteInProgress = [];
    QPlan CompileCte(CommonTableExpression cte, Scope parent)
    {
        // recursive CTE: anchor UNION ALL recursive member referencing the CTE itself
        if (cte.QueryExpression is BinaryQueryExpression { BinaryQueryExpressionType: BinaryQueryExpressionType.Union, All: true } bq && ReferencesName(bq.SecondQueryExpression, cte.ExpressionName.Value))
        {
            var anchor = CompileQuery(bq.FirstQueryExpression, parent);
            var cols = anchor.Cols;
            // the recursive member sees the CTE as the rows of the previous iteration
            var tmp = new Table { Name = cte.ExpressionName.Value, IsTemp = true };
            var names = cte.Columns.Count > 0 ? cte.Columns.Select(c => c.Value).ToList() : cols.Select(c => c.Name).ToList();
            for (int i = 0; i < cols.Count; i++) tmp.Cols.Add(new Column { Name = names[i], Type = cols[i].Type });
            recursiveCtes[cte.ExpressionName.Value] = tmp;
            QPlan rec;
            try { rec = CompileQuery(bq.SecondQueryExpression, parent); }
            finally { recursiveCtes.Remove(cte.ExpressionName.Value); }
            return new QPlan
            {
                Cols = cols,
                Run = c =>
                {
                    var all = anchor.Run(c);
                    var cur = all;
                    for (int guard = 0; cur.Count > 0 && guard < 100; guard++)
                    {
                        tmp.Rows = cur.Select(r => (object?[])r.Clone()).ToList();
                        cur = rec.Run(c).Select(r => r.Select((v, i) => ST.Coerce(v, cols[i].Type)).ToArray()).ToList();
                        all.AddRange(cur);
                    }
                    return all;
                }
            };
        }
        return CompileQuery(cte.QueryExpression, parent);
    }
    readonly Dictionary<string, Table> recursiveCtes = new(StringComparer.OrdinalIgnoreCase);

    static bool ReferencesName(TSqlFragment f, string name)
    {
        var v = new NameFinder(name); f.Accept(v); return v.Found;
    }
    sealed class NameFinder(string name) : TSqlFragmentVisitor
    {
        public bool Found;
        public override void Visit(NamedTableReference node) { if (node.SchemaObject.SchemaIdentifier == null && node.SchemaObject.BaseIdentifier.Value.Equals(name, StringComparison.OrdinalIgnoreCase)) Found = true; }
    }

    SrcPlan SysSource(string name, string alias)
    {
        var res = new SrcPlan();
        var rows = new List<object?[]>();
        switch (name.ToLowerInvariant())
        {
            case "objects": case "tables": case "procedures": case "views":
                res.Cols.Add(new ColInfo(alias, "name", ST.NVar(128)));
                res.Cols.Add(new ColInfo(alias, "object_id", ST.Int));
                res.Cols.Add(new ColInfo(alias, "type", new SqlType(SqlTypeKind.Char, 2)));
                res.Cols.Add(new ColInfo(alias, "schema_id", ST.Int));
                foreach (var (k, id) in Cat.ObjectIds)
                {
                    var type = Cat.ObjectTypes[k];
                    if (name.Equals("tables", StringComparison.OrdinalIgnoreCase) && type != "U") continue;
                    if (name.Equals("procedures", StringComparison.OrdinalIgnoreCase) && type != "P") continue;
                    if (name.Equals("views", StringComparison.OrdinalIgnoreCase) && type != "V") continue;
                    rows.Add([k[(k.IndexOf('.') + 1)..], id, type.PadRight(2), 1]);
                }
                break;
            case "columns":
                res.Cols.Add(new ColInfo(alias, "name", ST.NVar(128)));
                res.Cols.Add(new ColInfo(alias, "object_id", ST.Int));
                res.Cols.Add(new ColInfo(alias, "column_id", ST.Int));
                foreach (var t in Cat.Tables.Values)
                    for (int i = 0; i < t.Cols.Count; i++) rows.Add([t.Cols[i].Name, Cat.ObjectIds.GetValueOrDefault(t.FullName), i + 1]);
                break;
            case "indexes":
                res.Cols.Add(new ColInfo(alias, "name", ST.NVar(128)));
                res.Cols.Add(new ColInfo(alias, "object_id", ST.Int));
                res.Cols.Add(new ColInfo(alias, "is_unique", ST.Bit));
                foreach (var t in Cat.Tables.Values)
                    foreach (var k in t.Keys) rows.Add([k.Name, Cat.ObjectIds.GetValueOrDefault(t.FullName), true]);
                foreach (var (t, n) in indexNames) rows.Add([n, Cat.ObjectIds.GetValueOrDefault(t), false]);
                break;
            default: throw new SqlServerError(208, $"Invalid object name 'sys.{name}'.");
        }
        res.Rows = _ => rows;
        return res;
    }
    internal static readonly List<(string Table, string Name)> indexNames = [];

    // ---------------- OPENJSON ----------------
    SrcPlan OpenJsonSource(OpenJsonTableReference oj, Scope parent)
    {
        var json = Compile(oj.Variable, parent);
        var path = oj.RowPattern != null ? Compile(oj.RowPattern, parent) : null;
        var alias = oj.Alias?.Value;
        var res = new SrcPlan();
        var items = oj.SchemaDeclarationItems;
        if (items == null || items.Count == 0)
        {
            res.Cols.Add(new ColInfo(alias, "key", ST.NVar(4000)));
            res.Cols.Add(new ColInfo(alias, "value", ST.NVarMax));
            res.Cols.Add(new ColInfo(alias, "type", ST.TinyInt));
            res.Rows = c =>
            {
                var root = JsonRoot(json.F(c), path?.F(c) as string);
                if (root == null) return [];
                var el = root.Value;
                var list = new List<object?[]>();
                if (el.ValueKind == JsonValueKind.Array) { int i = 0; foreach (var x in el.EnumerateArray()) list.Add([(i++).ToString(), JsonText(x), JsonType(x)]); }
                else if (el.ValueKind == JsonValueKind.Object) foreach (var p in el.EnumerateObject()) list.Add([p.Name, JsonText(p.Value), JsonType(p.Value)]);
                return list;
            };
            return res;
        }
        var cols = new List<(SqlType T, string Path, bool AsJson)>();
        foreach (var it in items)
        {
            var t = ST.FromDataType(it.ColumnDefinition.DataType);
            var p = it.Mapping is StringLiteral sl ? sl.Value : "$." + it.ColumnDefinition.ColumnIdentifier.Value;
            res.Cols.Add(new ColInfo(alias, it.ColumnDefinition.ColumnIdentifier.Value, t));
            cols.Add((t, p, it.AsJson));
        }
        res.Rows = c =>
        {
            var root = JsonRoot(json.F(c), path?.F(c) as string);
            if (root == null) return [];
            var el = root.Value;
            IEnumerable<JsonElement> elems = el.ValueKind == JsonValueKind.Array ? el.EnumerateArray() : [el];
            return elems.Select(x => cols.Select(col =>
            {
                var v = JsonPath(x, col.Path);
                if (v == null) return null;
                var jv = v.Value;
                if (jv.ValueKind is JsonValueKind.Object or JsonValueKind.Array) return col.AsJson ? jv.GetRawText() : null;
                if (jv.ValueKind == JsonValueKind.Null) return null;
                var txt = jv.ValueKind == JsonValueKind.String ? jv.GetString() : jv.GetRawText();
                return ST.Convert(txt, col.T);
            }).ToArray()).ToList();
        };
        return res;
    }

    internal static JsonElement? JsonRoot(object? json, string? path)
    {
        if (json == null) return null;
        JsonDocument doc;
        try { doc = JsonDocument.Parse(ST.ToStr(json)); }
        catch { throw new SqlServerError(13609, "JSON text is not properly formatted. Unexpected character is found at position 0."); }
        var root = doc.RootElement;
        return path == null ? root : JsonPath(root, path);
    }

    internal static JsonElement? JsonPath(JsonElement el, string path)
    {
        path = path.Trim();
        if (path.StartsWith("lax ", StringComparison.OrdinalIgnoreCase)) path = path[4..].Trim();
        else if (path.StartsWith("strict ", StringComparison.OrdinalIgnoreCase)) path = path[7..].Trim();
        if (!path.StartsWith('$')) throw new SqlServerError(13607, "JSON path is not properly formatted.");
        int i = 1;
        var cur = el;
        while (i < path.Length)
        {
            if (path[i] == '.')
            {
                i++;
                string key;
                if (i < path.Length && path[i] == '"') { int j = path.IndexOf('"', i + 1); key = path[(i + 1)..j]; i = j + 1; }
                else { int j = i; while (j < path.Length && path[j] != '.' && path[j] != '[') j++; key = path[i..j]; i = j; }
                if (cur.ValueKind != JsonValueKind.Object || !cur.TryGetProperty(key, out var nx)) return null;
                cur = nx;
            }
            else if (path[i] == '[')
            {
                int j = path.IndexOf(']', i);
                int idx = int.Parse(path[(i + 1)..j]);
                i = j + 1;
                if (cur.ValueKind != JsonValueKind.Array || idx >= cur.GetArrayLength()) return null;
                cur = cur[idx];
            }
            else return null;
        }
        return cur;
    }

    static string? JsonText(JsonElement x) => x.ValueKind switch
    {
        JsonValueKind.String => x.GetString(), JsonValueKind.Null => null, JsonValueKind.True => "true", JsonValueKind.False => "false", _ => x.GetRawText()
    };
    static byte JsonType(JsonElement x) => x.ValueKind switch
    {
        JsonValueKind.Null => 0, JsonValueKind.String => 1, JsonValueKind.Number => 2, JsonValueKind.True or JsonValueKind.False => 3, JsonValueKind.Array => 4, _ => 5
    };

    SrcPlan GlobalFunctionSource(GlobalFunctionTableReference gf, Scope parent)
    {
        var name = gf.Name.Value.ToUpperInvariant();
        var alias = gf.Alias?.Value;
        if (name == "STRING_SPLIT")
        {
            var s = Compile(gf.Parameters[0], parent); var sep = Compile(gf.Parameters[1], parent);
            bool ord = gf.Parameters.Count > 2;
            var res = new SrcPlan();
            res.Cols.Add(new ColInfo(alias, "value", ST.IsUni(s.T.Kind) ? ST.NVar(s.T.Length) : ST.Var(s.T.Length)));
            if (ord) res.Cols.Add(new ColInfo(alias, "ordinal", ST.BigInt));
            res.Rows = c =>
            {
                var str = s.F(c) as string; var sp = sep.F(c) as string;
                if (str == null) return [];
                var parts = str.Split(sp ?? ",");
                return parts.Select((p, i) => ord ? new object?[] { p, (long)(i + 1) } : new object?[] { p });
            };
            return res;
        }
        throw new SqlServerError(208, $"Invalid object name '{gf.Name.Value}'.");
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
                if (val is DefaultMarker || i >= args.Count) val = fn.Params[i].Value != null ? f2.Compile(fn.Params[i].Value, f2.RootScope()).F(RootCtx) : null;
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
        if (fn.Return is TableValuedFunctionReturnType tv)
        {
            var tdef = BuildTable(tv.DeclareTableVariableBody.Definition, "@" + fn.Name, true);
            var res = new SrcPlan();
            foreach (var c in tdef.Cols) res.Cols.Add(new ColInfo(alias, c.Name, c.Type));
            res.Rows = c =>
            {
                Bind(c);
                var t = BuildTable(tv.DeclareTableVariableBody.Definition, "@" + fn.Name, true);
                f2.Vars[tv.DeclareTableVariableBody.VariableName.Value] = new Var { Name = tv.DeclareTableVariableBody.VariableName.Value, Table = t };
                f2.ExecList(fn.Body!);
                return t.Rows.Select(r => (object?[])r.Clone()).ToList();
            };
            return res;
        }
        throw new SqlServerError(208, $"Invalid object name '{FullName(sf.SchemaObject)}'.");
    }
}
