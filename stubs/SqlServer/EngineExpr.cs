// Part of a stand-in for Microsoft SQL Server (not the real product): compiles T-SQL scalar and boolean
// expressions (ScriptDom AST) into typed closures, following T-SQL typing and three-valued NULL logic.
#nullable enable annotations
using System.Text.RegularExpressions;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn;

/// <summary>
/// Compiles ScriptDom scalar and boolean expressions once into CExpr closures that carry a result
/// type and are called later with a Ctx row. Column references resolve against a chain of Scopes,
/// and a match found d scopes up becomes a read d steps along Ctx.Outer, so correlated subqueries
/// can see outer rows. Boolean closures return null for unknown, and AND, OR, NOT, IN and the
/// comparisons follow three-valued logic.
/// </summary>
sealed class Ctx
{
    public object?[] Row = [];
    public Ctx? Outer;
    public object?[]? Agg;
}

sealed record CExpr(SqlType T, Func<Ctx, object?> F, bool NullLit = false);

sealed class ColInfo
{
    public string? Src; public string Name = ""; public SqlType T = ST.Int; public bool Hidden;
    public ColInfo() { }
    public ColInfo(string? src, string name, SqlType t, bool hidden = false) { Src = src; Name = name; T = t; Hidden = hidden; }
}

sealed class SrcInfo { public string Alias = ""; public Table? Table; public int Offset; public int RefIdx = -1; }

sealed class AggSpec { public string Fn = ""; public CExpr? Arg; public bool Distinct; public SqlType T = ST.Int; }

sealed class Scope
{
    public List<ColInfo> Cols = [];
    public List<SrcInfo> Srcs = [];
    public Scope? Parent;
    public Dictionary<string, CommonTableExpression>? Ctes;
    public List<AggSpec>? Aggs;
    public Scope(Scope? parent) { Parent = parent; }
}

sealed partial class Frame
{
    // ---------------- column & variable resolution ----------------
    CExpr ColumnRef(ColumnReferenceExpression cr, Scope sc)
    {
        if (cr.ColumnType != ColumnType.Regular || cr.MultiPartIdentifier == null)
            throw new SqlServerError(207, "Invalid column name '*'.");
        var ids = cr.MultiPartIdentifier.Identifiers;
        string col = ids[^1].Value;
        string? qual = ids.Count >= 2 ? ids[^2].Value : null;
        int depth = 0;
        for (var s = sc; s != null; s = s.Parent, depth++)
        {
            int found = -1;
            for (int i = 0; i < s.Cols.Count; i++)
            {
                var c = s.Cols[i];
                if (c.Hidden || !c.Name.Equals(col, StringComparison.OrdinalIgnoreCase)) continue;
                if (qual != null && !string.Equals(c.Src, qual, StringComparison.OrdinalIgnoreCase)) continue;
                if (found >= 0 && qual == null) throw new SqlServerError(209, $"Ambiguous column name '{col}'.");
                if (found < 0) found = i;
            }
            if (found >= 0) return ColAt(depth, found, s.Cols[found].T);
        }
        if (qual != null && !AnySource(sc, qual)) throw new SqlServerError(4104, $"The multi-part identifier \"{string.Join(".", ids.Select(i => i.Value))}\" could not be bound.");
        throw new SqlServerError(207, $"Invalid column name '{col}'.");
    }

    static bool AnySource(Scope? sc, string q)
    {
        for (var s = sc; s != null; s = s.Parent) if (s.Cols.Any(c => string.Equals(c.Src, q, StringComparison.OrdinalIgnoreCase))) return true;
        return false;
    }

    static CExpr ColAt(int depth, int idx, SqlType t) => depth switch
    {
        0 => new CExpr(t, c => c.Row[idx]),
        1 => new CExpr(t, c => c.Outer!.Row[idx]),
        2 => new CExpr(t, c => c.Outer!.Outer!.Row[idx]),
        _ => new CExpr(t, c => { for (int d = 0; d < depth; d++) c = c.Outer!; return c.Row[idx]; })
    };

    internal Var GetVar(string name)
    {
        if (Vars.TryGetValue(name, out var v)) return v;
        throw new SqlServerError(137, $"Must declare the scalar variable \"{name}\".");
    }

    // ---------------- expressions ----------------
    internal CExpr Compile(ScalarExpression e, Scope sc)
    {
        switch (e)
        {
            case ParenthesisExpression p: return Compile(p.Expression, sc);
            case NullLiteral: return new CExpr(ST.Int, _ => null, true);
            case IntegerLiteral il:
            {
                if (int.TryParse(il.Value, out var iv)) return Const(ST.Int, iv);
                if (long.TryParse(il.Value, out var lv)) return Const(ST.Dec(il.Value.Length, 0), (decimal)lv);
                return Const(ST.Dec(il.Value.Length, 0), decimal.Parse(il.Value));
            }
            case NumericLiteral nl:
            {
                var txt = nl.Value; var parts = txt.Split('.');
                int s = parts.Length > 1 ? parts[1].Length : 0; int p = Math.Max(parts[0].TrimStart('0').Length + s, Math.Max(s, 1));
                return Const(ST.Dec(p, s), ST.WithScale(decimal.Parse(txt, System.Globalization.CultureInfo.InvariantCulture), s));
            }
            case StringLiteral sl: return Const(sl.IsNational ? ST.NVar(Math.Max(1, sl.Value.Length)) : ST.Var(Math.Max(1, sl.Value.Length)), sl.Value);
            case BinaryLiteral bl: { var b = ST.ParseHex(bl.Value); return Const(new SqlType(SqlTypeKind.VarBinary, Math.Max(1, b.Length)), b); }
            case VariableReference vr:
            {
                var v = GetVar(vr.Name);
                return new CExpr(v.Type, _ => v.Value);
            }
            case GlobalVariableExpression gv: return GlobalVar(gv.Name);
            case ColumnReferenceExpression cr: return ColumnRef(cr, sc);
            case UnaryExpression { UnaryExpressionType: UnaryExpressionType.Negative } u:
            {
                var a = Compile(u.Expression, sc);
                var t = a.T.Kind == SqlTypeKind.Bit ? ST.Int : a.T;
                return new CExpr(t, c => a.F(c) is { } v ? Neg(v, t) : null);
            }
            case BinaryExpression be: return Binary(be.BinaryExpressionType, Compile(be.FirstExpression, sc), Compile(be.SecondExpression, sc));
            case CastCall cc: { var a = Compile(cc.Parameter, sc); var t = ST.FromDataType(cc.DataType, true); return new CExpr(t, c => ST.Convert(a.F(c), t, 0, a.T)); }
            case ConvertCall cv:
            {
                var a = Compile(cv.Parameter, sc); var t = ST.FromDataType(cv.DataType, true);
                var st = cv.Style != null ? Compile(cv.Style, sc) : null;
                return new CExpr(t, c => ST.Convert(a.F(c), t, st == null ? 0 : (int)ST.ToLong(st.F(c) ?? 0), a.T));
            }
            case SearchedCaseExpression sce:
            {
                var whens = sce.WhenClauses.Select(w => (P: CompileBool(w.WhenExpression, sc), V: Compile(w.ThenExpression, sc))).ToList();
                var els = sce.ElseExpression != null ? Compile(sce.ElseExpression, sc) : null;
                var t = MergeTypes(whens.Select(w => w.V).Append(els));
                var ws = whens.Select(w => (w.P, V: Coercer(w.V, t))).ToArray(); var el = els != null ? Coercer(els, t) : null;
                return new CExpr(t, c =>
                {
                    foreach (var w in ws) if (w.P(c) == true) return w.V(c);
                    return el?.Invoke(c);
                });
            }
            case SimpleCaseExpression sce2:
            {
                var inp = Compile(sce2.InputExpression, sc);
                var whens = sce2.WhenClauses.Select(w => (K: Compile(w.WhenExpression, sc), V: Compile(w.ThenExpression, sc))).ToList();
                var els = sce2.ElseExpression != null ? Compile(sce2.ElseExpression, sc) : null;
                var t = MergeTypes(whens.Select(w => w.V).Append(els));
                var ws = whens.Select(w => (w.K, V: Coercer(w.V, t))).ToArray(); var el = els != null ? Coercer(els, t) : null;
                return new CExpr(t, c =>
                {
                    var x = inp.F(c);
                    if (x != null) foreach (var w in ws) if (ST.Eq(x, w.K.F(c))) return w.V(c);
                    return el?.Invoke(c);
                });
            }
            case CoalesceExpression ce:
            {
                var args = ce.Expressions.Select(x => Compile(x, sc)).ToList();
                var t = MergeTypes(args); var fs = args.Select(a => Coercer(a, t)).ToArray();
                return new CExpr(t, c => { foreach (var f in fs) { var v = f(c); if (v != null) return v; } return null; });
            }
            case NullIfExpression ni:
            {
                var a = Compile(ni.FirstExpression, sc); var b = Compile(ni.SecondExpression, sc);
                return new CExpr(a.T, c => { var x = a.F(c); return x != null && ST.Eq(x, b.F(c)) ? null : x; });
            }
            case ScalarSubquery sq:
            {
                var plan = CompileQuery(sq.QueryExpression, sc);
                if (plan.Cols.Count != 1) throw new SqlServerError(116, "Only one expression can be specified in the select list when the subquery is not introduced with EXISTS.");
                return new CExpr(plan.Cols[0].Type, c =>
                {
                    var rows = plan.Run(c);
                    if (rows.Count > 1) throw new SqlServerError(512, "Subquery returned more than 1 value. This is not permitted when the subquery follows =, !=, <, <= , >, >= or when the subquery is used as an expression.");
                    return rows.Count == 0 ? null : rows[0][0];
                });
            }
            case AtTimeZoneCall atz:
            {
                var d = Compile(atz.DateValue, sc); var z = Compile(atz.TimeZone, sc);
                return new CExpr(ST.Dto, c =>
                {
                    var v = d.F(c); var zn = z.F(c) as string;
                    if (v == null || zn == null) return null;
                    TimeZoneInfo tz;
                    // The name is looked up in the host's time zone database, so this stub may
                    // accept names, such as IANA ones, that SQL Server rejects. SQL Server accepts
                    // only the Windows zone names listed in sys.time_zone_info.
                    try { tz = TimeZoneInfo.FindSystemTimeZoneById(zn); }
                    catch { throw new SqlServerError(9820, $"The time zone parameter '{zn}' provided to AT TIME ZONE clause is invalid."); }
                    if (v is DateTimeOffset o) return TimeZoneInfo.ConvertTime(o, tz);
                    var dt = DateTime.SpecifyKind(v is DateTime x ? x : (DateTime)ST.Convert(v, ST.DateTime2)!, DateTimeKind.Unspecified);
                    if (tz.IsInvalidTime(dt)) dt = dt.AddHours(1);
                    return new DateTimeOffset(dt, tz.GetUtcOffset(dt));
                });
            }
            case LeftFunctionCall lf: return CallBuiltin("LEFT", lf.Parameters, sc, null);
            case RightFunctionCall rf: return CallBuiltin("RIGHT", rf.Parameters, sc, null);
            case FunctionCall fc: return CompileFunction(fc, sc);
        }
        // Expression kinds not matched above end here. These include IIF, which SQL Server
        // supports but this stub rejects with error 102.
        throw new SqlServerError(102, $"Unsupported expression: {e.GetType().Name}");
    }

    static CExpr Const(SqlType t, object? v) => new(t, _ => v);

    internal static SqlType MergeTypes(IEnumerable<CExpr?> xs)
    {
        SqlType? t = null;
        foreach (var x in xs)
        {
            if (x == null || x.NullLit) continue;
            t = t == null ? x.T : ST.Merge(t, x.T);
        }
        return t ?? ST.Int;
    }

    internal static Func<Ctx, object?> Coercer(CExpr e, SqlType t)
    {
        if (e.T == t || e.NullLit) return e.F;
        if (ST.IsStr(t.Kind) && ST.IsStr(e.T.Kind) && (t.Length < 0 || (e.T.Length > 0 && e.T.Length <= t.Length))) return e.F;
        var f = e.F; var from = e.T;
        return c => ST.Convert(f(c), t, 0, from);
    }

    static object Neg(object v, SqlType t) => v switch
    {
        int i => i == int.MinValue ? throw new SqlServerError(8115, "Arithmetic overflow error converting expression to data type int.") : -i,
        long l => -l, decimal d => -d, double x => -x, float f => -f, short s => ST.Convert(-(int)s, t)!, byte b => ST.Convert(-(int)b, t)!, bool b => b ? -1 : 0,
        _ => throw new SqlServerError(8117, $"Operand data type {ST.Name(t)} is invalid for minus operator.")
    };

    // ---------------- arithmetic ----------------
    static SqlType DecResult(BinaryExpressionType op, SqlType a, SqlType b)
    {
        var (p1, s1) = ST.DecOf(a); var (p2, s2) = ST.DecOf(b);
        int p, s;
        switch (op)
        {
            case BinaryExpressionType.Add: case BinaryExpressionType.Subtract:
            {
                s = Math.Max(s1, s2); int ip = Math.Max(p1 - s1, p2 - s2); p = ip + s + 1;
                if (p > 38) { s = Math.Max(0, Math.Min(s, 38 - ip)); p = 38; }
                return ST.Dec(p, s);
            }
            case BinaryExpressionType.Multiply: p = p1 + p2 + 1; s = s1 + s2; break;
            default: s = Math.Max(6, s1 + p2 + 1); p = p1 - s1 + s2 + s; break;
        }
        if (p > 38)
        {
            int ip = p - s;
            s = ip < 32 ? Math.Min(s, 38 - ip) : Math.Min(s, 6);
            p = 38;
        }
        return ST.Dec(p, s);
    }

    internal static CExpr Binary(BinaryExpressionType op, CExpr a, CExpr b)
    {
        var ta = a.T; var tb = b.T;
        if (a.NullLit && !b.NullLit) ta = tb;
        if (b.NullLit && !a.NullLit) tb = ta;
        // string concatenation
        if (op == BinaryExpressionType.Add && ST.IsStr(ta.Kind) && ST.IsStr(tb.Kind))
        {
            bool uni = ST.IsUni(ta.Kind) || ST.IsUni(tb.Kind);
            int n = ta.Length < 0 || tb.Length < 0 ? -1 : ta.Length + tb.Length;
            var t = uni ? ST.NVar(n > 4000 ? -1 : n) : ST.Var(n > 8000 ? -1 : n);
            if (n > (uni ? 4000 : 8000)) t = uni ? ST.NVar(4000) : ST.Var(8000);
            if (ta.Length < 0 || tb.Length < 0) t = uni ? ST.NVarMax : ST.Var(-1);
            return new CExpr(t, c => { var x = a.F(c); if (x == null) return null; var y = b.F(c); if (y == null) return null; return ST.ToStr(x) + ST.ToStr(y); });
        }
        if (op == BinaryExpressionType.Add && ST.IsBin(ta.Kind) && ST.IsBin(tb.Kind))
            return new CExpr(ST.VarBinMax, c => { var x = a.F(c) as byte[]; var y = b.F(c) as byte[]; return x == null || y == null ? null : x.Concat(y).ToArray(); });
        // date +/- number
        if (ST.IsDate(ta.Kind) && ST.IsNum(tb.Kind) && op is BinaryExpressionType.Add or BinaryExpressionType.Subtract)
        {
            int sign = op == BinaryExpressionType.Add ? 1 : -1;
            return new CExpr(ta, c => { var x = a.F(c); var y = b.F(c); if (x == null || y == null) return null; return ST.Convert(((DateTime)ST.Convert(x, ST.DateTime2)!).AddDays(sign * ST.ToDbl(y)), ta); });
        }
        if (ST.IsDate(ta.Kind) && ST.IsDate(tb.Kind) && op == BinaryExpressionType.Subtract)
            return new CExpr(ST.DateTime, c => { var x = a.F(c); var y = b.F(c); if (x == null || y == null) return null; return new DateTime(1900, 1, 1) + ((DateTime)x - (DateTime)y); });

        SqlType rt;
        var hk = ST.Prec(ta.Kind) >= ST.Prec(tb.Kind) ? ta : tb;
        if (ST.IsStr(hk.Kind) || hk.Kind == SqlTypeKind.UniqueIdentifier || ST.IsBin(hk.Kind) || ST.IsDate(hk.Kind))
            throw new SqlServerError(402, $"The data types {ST.Name(ta)} and {ST.Name(tb)} are incompatible in the {op.ToString().ToLowerInvariant()} operator.");
        // Modulo (%) and the bitwise &, | and ^ operators stop here with error 102 in this stub,
        // whereas SQL Server evaluates them on integer operands.
        if (op is not (BinaryExpressionType.Add or BinaryExpressionType.Subtract or BinaryExpressionType.Multiply or BinaryExpressionType.Divide))
            throw new SqlServerError(102, $"The {op} operator is not supported by this stand-in.");
        if (hk.Kind is SqlTypeKind.Float or SqlTypeKind.Real) rt = ST.Float;
        else if (hk.Kind == SqlTypeKind.Decimal) rt = DecResult(op, ta, tb);
        else if (hk.Kind == SqlTypeKind.Money) rt = ST.Money;
        else rt = hk.Kind == SqlTypeKind.Bit ? ST.Int : hk;
        var fa = a.F; var fb = b.F; var rtt = rt;
        if (ST.IsInt(rt.Kind))
        {
            return new CExpr(rt, c =>
            {
                var x = fa(c); if (x == null) return null; var y = fb(c); if (y == null) return null;
                long l = ST.ToLong(x is string ? ST.Convert(x, rtt)! : x), r = ST.ToLong(y is string ? ST.Convert(y, rtt)! : y), res;
                try
                {
                    res = op switch
                    {
                        BinaryExpressionType.Add => checked(l + r), BinaryExpressionType.Subtract => checked(l - r), BinaryExpressionType.Multiply => checked(l * r),
                        _ => r == 0 ? throw new SqlServerError(8134, "Divide by zero error encountered.") : l / r
                    };
                }
                catch (OverflowException) { throw new SqlServerError(8115, $"Arithmetic overflow error converting expression to data type {ST.Name(rtt)}."); }
                return ST.Convert(res, rtt);
            });
        }
        if (rt.Kind == SqlTypeKind.Float)
        {
            return new CExpr(rt, c =>
            {
                var x = fa(c); if (x == null) return null; var y = fb(c); if (y == null) return null;
                double l = ST.ToDbl(x), r = ST.ToDbl(y);
                return op switch
                {
                    BinaryExpressionType.Add => l + r, BinaryExpressionType.Subtract => l - r, BinaryExpressionType.Multiply => l * r,
                    _ => r == 0 ? throw new SqlServerError(8134, "Divide by zero error encountered.") : l / r
                };
            });
        }
        return new CExpr(rt, c =>
        {
            var x = fa(c); if (x == null) return null; var y = fb(c); if (y == null) return null;
            // Decimal arithmetic runs on System.Decimal, which holds about 28 to 29 significant
            // digits. A result that fits numeric(38) but exceeds that range overflows here into
            // error 8115, while SQL Server would return it.
            decimal l = ST.ToDec(x), r = ST.ToDec(y), res;
            try
            {
                res = op switch
                {
                    BinaryExpressionType.Add => l + r, BinaryExpressionType.Subtract => l - r, BinaryExpressionType.Multiply => l * r,
                    _ => r == 0 ? throw new SqlServerError(8134, "Divide by zero error encountered.") : l / r
                };
            }
            catch (OverflowException) { throw new SqlServerError(8115, "Arithmetic overflow error converting expression to data type numeric."); }
            return ST.Convert(res, rtt);
        });
    }

    // ---------------- booleans ----------------
    internal Func<Ctx, bool?> CompileBool(BooleanExpression b, Scope sc)
    {
        switch (b)
        {
            case BooleanParenthesisExpression p: return CompileBool(p.Expression, sc);
            case BooleanNotExpression n: { var f = CompileBool(n.Expression, sc); return c => !f(c); }
            case BooleanBinaryExpression bb:
            {
                var l = CompileBool(bb.FirstExpression, sc); var r = CompileBool(bb.SecondExpression, sc);
                if (bb.BinaryExpressionType == BooleanBinaryExpressionType.And)
                    return c => { var x = l(c); if (x == false) return false; var y = r(c); if (y == false) return false; return x == true && y == true ? true : null; };
                return c => { var x = l(c); if (x == true) return true; var y = r(c); if (y == true) return true; return x == false && y == false ? false : null; };
            }
            case BooleanComparisonExpression bc:
            {
                var l = Compile(bc.FirstExpression, sc); var r = Compile(bc.SecondExpression, sc);
                var ct = bc.ComparisonType;
                // Only <> is accepted as not-equal. In this stub, != and the !< and !> forms raise
                // error 102, while SQL Server treats != like <> and supports !< and !>.
                Func<int, bool> test = ct switch
                {
                    BooleanComparisonType.Equals => x => x == 0, BooleanComparisonType.GreaterThan => x => x > 0, BooleanComparisonType.LessThan => x => x < 0,
                    BooleanComparisonType.GreaterThanOrEqualTo => x => x >= 0, BooleanComparisonType.LessThanOrEqualTo => x => x <= 0,
                    BooleanComparisonType.NotEqualToBrackets => x => x != 0,
                    _ => throw new SqlServerError(102, $"The {ct} comparison is not supported by this stand-in.")
                };
                return c => { var x = l.F(c); if (x == null) return null; var y = r.F(c); if (y == null) return null; return test(ST.Compare(x, y)); };
            }
            case BooleanIsNullExpression isn:
            {
                var e = Compile(isn.Expression, sc); bool not = isn.IsNot;
                return c => (e.F(c) == null) != not;
            }
            case InPredicate ip:
            {
                var v = Compile(ip.Expression, sc); bool not = ip.NotDefined;
                Func<Ctx, IEnumerable<object?>> list;
                if (ip.Subquery != null)
                {
                    var plan = CompileQuery(ip.Subquery.QueryExpression, sc);
                    list = c => plan.Run(c).Select(r => r[0]);
                }
                else { var vals = ip.Values.Select(x => Compile(x, sc)).ToArray(); list = c => vals.Select(x => x.F(c)); }
                return c =>
                {
                    var x = v.F(c);
                    bool sawNull = false; bool found = false;
                    foreach (var y in list(c))
                    {
                        if (y == null) { sawNull = true; continue; }
                        if (x != null && ST.Compare(x, y) == 0) { found = true; break; }
                    }
                    bool? r = found ? true : (x == null || sawNull) ? null : false;
                    if (x == null && !found) { r = null; }
                    return not ? !r : r;
                };
            }
            case LikePredicate lp:
            {
                if (lp.EscapeExpression != null) throw new SqlServerError(102, "LIKE ... ESCAPE is not supported by this stand-in.");
                var v = Compile(lp.FirstExpression, sc); var p = Compile(lp.SecondExpression, sc);
                bool not = lp.NotDefined;
                return c =>
                {
                    var x = v.F(c); var pat = p.F(c); if (x == null || pat == null) return null;
                    var rx = LikeRegex(ST.ToStr(pat));
                    var r = rx.IsMatch(ST.ToStr(x));
                    return not ? !r : r;
                };
            }
            case ExistsPredicate ep:
            {
                var plan = CompileQuery(ep.Subquery.QueryExpression, sc);
                return c => plan.Run(c).Count > 0;
            }
        }
        // BETWEEN and any other predicate kinds not listed above reach this error in the stub,
        // whereas SQL Server evaluates BETWEEN.
        throw new SqlServerError(102, $"Unsupported predicate: {b.GetType().Name}");
    }

    static readonly Dictionary<string, Regex> LikeCache = new();
    static Regex LikeRegex(string pat)
    {
        var key = pat;
        lock (LikeCache)
        {
            if (LikeCache.TryGetValue(key, out var rx)) return rx;
            var sb = new System.Text.StringBuilder("^");
            for (int i = 0; i < pat.Length; i++)
            {
                char ch = pat[i];
                if (ch == '%') sb.Append(".*");
                else if (ch == '_') sb.Append('.');
                else if (ch == '[')
                {
                    int j = pat.IndexOf(']', i + 1);
                    if (j < 0) { sb.Append("\\["); continue; }
                    var inner = pat.Substring(i + 1, j - i - 1);
                    if (inner.StartsWith('^')) inner = "^" + inner[1..].Replace("\\", "\\\\").Replace("[", "\\[");
                    else inner = inner.Replace("\\", "\\\\").Replace("[", "\\[");
                    sb.Append('[').Append(inner).Append(']');
                    i = j;
                }
                else sb.Append(Regex.Escape(ch.ToString()));
            }
            // trailing spaces are not significant in comparisons
            sb.Append(" *$");
            // The regex is always case-insensitive and culture-invariant here, whereas SQL
            // Server's LIKE follows the collation. Under a case-sensitive collation, 'ABC' LIKE
            // 'abc' is false in SQL Server but true in this stub.
            rx = new Regex(sb.ToString(), RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant);
            if (LikeCache.Count > 5000) LikeCache.Clear();
            LikeCache[key] = rx;
            return rx;
        }
    }

    // ---------------- global variables ----------------
    CExpr GlobalVar(string name)
    {
        // Only @@ROWCOUNT and @@TRANCOUNT exist here. Any other name, such as @@ERROR or
        // @@IDENTITY, raises error 137 in this stub, whereas SQL Server returns a value for its
        // built-in global variables.
        switch (name.ToUpperInvariant())
        {
            case "@@ROWCOUNT": return new CExpr(ST.Int, _ => (int)S.RowCount);
            case "@@TRANCOUNT": return new CExpr(ST.Int, _ => S.TranCount);
        }
        throw new SqlServerError(137, $"Must declare the scalar variable \"{name}\".");
    }
}
