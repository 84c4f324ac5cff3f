// Part of a stand-in for Microsoft SQL Server (not the real product): built-in T-SQL functions and calls of
// user-defined scalar functions, with the result types T-SQL documents for them.
#nullable enable annotations
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn;

sealed partial class Frame
{
    CExpr CompileFunction(FunctionCall fc, Scope sc)
    {
        var name = fc.FunctionName.Value;
        if (fc.CallTarget is MultiPartIdentifierCallTarget mt)
        {
            var schema = mt.MultiPartIdentifier.Identifiers[^1].Value;
            if (!schema.Equals("sys", StringComparison.OrdinalIgnoreCase)) return CallUserFunction(Catalog.Key(schema, name), fc.Parameters, sc);
        }
        if (fc.OverClause != null) return CompileWindow(fc, sc);
        if (IsAggregate(name)) return CompileAggregate(fc, sc);
        return CallBuiltin(name.ToUpperInvariant(), fc.Parameters, sc, fc);
    }

    CExpr CallUserFunction(string key, IList<ScalarExpression> ps, Scope sc)
    {
        if (!Cat.Funcs.TryGetValue(key, out var fn) || fn.Return is not ScalarFunctionReturnType sr)
            throw new SqlServerError(4121, $"Cannot find either column \"{key.Split('.')[0]}\" or the user-defined function or aggregate \"{key}\", or the name is ambiguous.");
        var rt = ST.FromDataType(sr.DataType);
        var args = ps.Select(p => Compile(p, sc)).ToArray();
        if (args.Length != fn.Params.Count)
            throw new SqlServerError(args.Length > fn.Params.Count ? 8144 : 313, args.Length > fn.Params.Count ? $"Procedure or function {fn.Name} has too many arguments specified." : $"An insufficient number of arguments were supplied for the procedure or function {key}.");
        var ptypes = fn.Params.Select(p => ST.FromDataType(p.DataType)).ToArray();
        return new CExpr(rt, c =>
        {
            if (Depth > 32) throw new SqlServerError(217, "Maximum stored procedure, function, trigger, or view nesting level exceeded (limit 32).");
            var f2 = new Frame(S, key) { Depth = Depth + 1, IsFunction = true, FuncType = rt };
            for (int i = 0; i < args.Length; i++)
            {
                var p = fn.Params[i];
                var v = args[i].F(c);
                if (v is DefaultMarker) v = p.Value != null ? f2.Compile(p.Value, f2.RootScope()).F(RootCtx) : null;
                f2.Vars[p.VariableName.Value] = new Var { Name = p.VariableName.Value, Type = ptypes[i], Value = ST.Coerce(v, ptypes[i], args[i].T) };
            }
            var saveRc = S.RowCount;
            f2.ExecList(fn.Body!);
            S.RowCount = saveRc;
            return f2.FuncReturn;
        });
    }

    static string DatePartName(ScalarExpression e)
    {
        var n = e switch
        {
            ColumnReferenceExpression cr => cr.MultiPartIdentifier.Identifiers[^1].Value,
            Literal sl => sl.Value,
            _ => throw new SqlServerError(155, "Invalid date part.")
        };
        return n.ToLowerInvariant() switch
        {
            "year" or "yy" or "yyyy" => "year", "quarter" or "qq" or "q" => "quarter", "month" or "mm" or "m" => "month",
            "dayofyear" or "dy" or "y" => "dayofyear", "day" or "dd" or "d" => "day", "week" or "wk" or "ww" => "week",
            "weekday" or "dw" or "w" => "weekday", "hour" or "hh" => "hour", "minute" or "mi" or "n" => "minute",
            "second" or "ss" or "s" => "second", "millisecond" or "ms" => "millisecond", "microsecond" or "mcs" => "microsecond",
            "nanosecond" or "ns" => "nanosecond", "iso_week" or "isowk" or "isoww" => "iso_week", "tzoffset" or "tz" => "tzoffset",
            _ => throw new SqlServerError(155, $"'{n}' is not a recognized datepart option.")
        };
    }

    static DateTime AsDT(object v) => v switch { DateTime d => d, DateTimeOffset o => o.DateTime, TimeSpan t => new DateTime(1900, 1, 1) + t, _ => (DateTime)ST.Convert(v, ST.DateTime2)! };

    static object DateAdd(string part, long n, object d, SqlType t)
    {
        DateTime Add(DateTime x) => part switch
        {
            "year" => x.AddYears((int)n), "quarter" => x.AddMonths((int)n * 3), "month" => x.AddMonths((int)n),
            "dayofyear" or "day" or "weekday" => x.AddDays(n), "week" => x.AddDays(7 * n), "hour" => x.AddHours(n),
            "minute" => x.AddMinutes(n), "second" => x.AddSeconds(n), "millisecond" => x.AddMilliseconds(n),
            "microsecond" => x.AddTicks(n * 10), "nanosecond" => x.AddTicks(n / 100), _ => throw new SqlServerError(9810, $"The datepart {part} is not supported by date function dateadd.")
        };
        try
        {
            if (d is DateTimeOffset o) return new DateTimeOffset(Add(o.DateTime), o.Offset);
            if (d is TimeSpan ts) return new TimeSpan(Add(new DateTime(1900, 1, 1) + ts).TimeOfDay.Ticks);
            return ST.Convert(Add(AsDT(d)), t)!;
        }
        catch (ArgumentOutOfRangeException) { throw new SqlServerError(517, "Adding a value to a 'datetime2' column caused an overflow."); }
    }

    static long DateDiff(string part, object a, object b)
    {
        DateTime x, y;
        if (a is DateTimeOffset oa || b is DateTimeOffset)
        {
            x = a is DateTimeOffset o1 ? o1.UtcDateTime : AsDT(a); y = b is DateTimeOffset o2 ? o2.UtcDateTime : AsDT(b);
        }
        else { x = AsDT(a); y = AsDT(b); }
        static long Floor(long t, long unit) => t >= 0 ? t / unit : (t - unit + 1) / unit;
        return part switch
        {
            "year" => y.Year - x.Year,
            "quarter" => (y.Year - x.Year) * 4 + (y.Month - 1) / 3 - (x.Month - 1) / 3,
            "month" => (y.Year - x.Year) * 12 + y.Month - x.Month,
            "day" or "dayofyear" or "weekday" => (long)(y.Date - x.Date).TotalDays,
            "week" => (long)((y.Date.AddDays(-(int)y.DayOfWeek) - x.Date.AddDays(-(int)x.DayOfWeek)).TotalDays / 7),
            "hour" => Floor(y.Ticks, TimeSpan.TicksPerHour) - Floor(x.Ticks, TimeSpan.TicksPerHour),
            "minute" => Floor(y.Ticks, TimeSpan.TicksPerMinute) - Floor(x.Ticks, TimeSpan.TicksPerMinute),
            "second" => Floor(y.Ticks, TimeSpan.TicksPerSecond) - Floor(x.Ticks, TimeSpan.TicksPerSecond),
            "millisecond" => Floor(y.Ticks, TimeSpan.TicksPerMillisecond) - Floor(x.Ticks, TimeSpan.TicksPerMillisecond),
            "microsecond" => Floor(y.Ticks, 10) - Floor(x.Ticks, 10),
            "nanosecond" => (y.Ticks - x.Ticks) * 100,
            _ => throw new SqlServerError(9810, $"The datepart {part} is not supported by date function datediff.")
        };
    }

    static int DatePart(string part, object d)
    {
        if (part == "tzoffset") return d is DateTimeOffset o0 ? (int)o0.Offset.TotalMinutes : 0;
        var x = AsDT(d);
        return part switch
        {
            "year" => x.Year, "quarter" => (x.Month - 1) / 3 + 1, "month" => x.Month, "dayofyear" => x.DayOfYear, "day" => x.Day,
            "week" => (x.DayOfYear + (int)new DateTime(x.Year, 1, 1).DayOfWeek - 1) / 7 + 1, "weekday" => (int)x.DayOfWeek + 1,
            "hour" => x.Hour, "minute" => x.Minute, "second" => x.Second, "millisecond" => x.Millisecond,
            "microsecond" => (int)(x.Ticks % TimeSpan.TicksPerSecond / 10), "nanosecond" => (int)(x.Ticks % TimeSpan.TicksPerSecond * 100),
            "iso_week" => ISOWeek.GetWeekOfYear(x), _ => 0
        };
    }

    static SqlType StrTypeOf(SqlType t) => ST.IsStr(t.Kind) ? (t.Kind == SqlTypeKind.NChar ? ST.NVar(t.Length) : t.Kind == SqlTypeKind.Char ? ST.Var(t.Length) : t) : ST.NVar(4000);
    static string? Str(object? v) => v == null ? null : ST.ToStr(v);

    static object? RoundNum(object v, int len, bool trunc, SqlType t)
    {
        if (v is double or float)
        {
            double x = ST.ToDbl(v), f = Math.Pow(10, len);
            double r = trunc ? Math.Truncate(x * f) / f : Math.Round(x * f, MidpointRounding.AwayFromZero) / f;
            return t.Kind == SqlTypeKind.Real ? (object)(float)r : r;
        }
        if (v is decimal d)
        {
            decimal r;
            if (len >= 0) r = trunc ? Math.Truncate(d * Pow10(len)) / Pow10(len) : Math.Round(d, Math.Min(len, 28), MidpointRounding.AwayFromZero);
            else { var f = Pow10(-len); r = (trunc ? Math.Truncate(d / f) : Math.Round(d / f, MidpointRounding.AwayFromZero)) * f; }
            return ST.Convert(r, t);
        }
        long l = ST.ToLong(v);
        if (len >= 0) return v;
        long p = (long)Math.Pow(10, -len);
        long rr = trunc ? l / p * p : (long)Math.Round((decimal)l / p, MidpointRounding.AwayFromZero) * p;
        return ST.Convert(rr, t);
    }
    static decimal Pow10(int n) { decimal r = 1; for (int i = 0; i < n; i++) r *= 10; return r; }

    CExpr CallBuiltin(string name, IList<ScalarExpression> ps, Scope sc, FunctionCall? fc)
    {
        CExpr A(int i) => Compile(ps[i], sc);
        void N(int min, int max = -1)
        {
            if (ps.Count < min || ps.Count > (max < 0 ? min : max))
                throw new SqlServerError(174, $"The {name.ToLowerInvariant()} function requires {min} argument(s).");
        }
        CExpr F1(SqlType t, Func<object, object?> f) { N(1); var a = A(0); return new CExpr(t, c => a.F(c) is { } v ? f(v) : null); }
        switch (name)
        {
            // ---- date/time ----
            case "SYSUTCDATETIME": return new CExpr(ST.DateTime2, _ => DateTime.UtcNow);
            case "SYSDATETIME": return new CExpr(ST.DateTime2, _ => DateTime.Now);
            case "GETUTCDATE": return new CExpr(ST.DateTime, _ => ST.Convert(DateTime.UtcNow, ST.DateTime));
            case "GETDATE": return new CExpr(ST.DateTime, _ => ST.Convert(DateTime.Now, ST.DateTime));
            case "SYSDATETIMEOFFSET": return new CExpr(ST.Dto, _ => DateTimeOffset.Now);
            case "DATEADD":
            {
                N(3); var part = DatePartName(ps[0]); var n = A(1); var d = A(2);
                var t = d.T.Kind is SqlTypeKind.NVarChar or SqlTypeKind.VarChar ? ST.DateTime : d.T;
                return new CExpr(t, c => { var nv = n.F(c); var dv = d.F(c); if (nv == null || dv == null) return null; return DateAdd(part, ST.ToLong(nv), dv, t); });
            }
            case "DATEDIFF": case "DATEDIFF_BIG":
            {
                N(3); var part = DatePartName(ps[0]); var a = A(1); var b = A(2); bool big = name == "DATEDIFF_BIG";
                return new CExpr(big ? ST.BigInt : ST.Int, c =>
                {
                    var x = a.F(c); var y = b.F(c); if (x == null || y == null) return null;
                    var r = DateDiff(part, x, y);
                    if (!big && (r > int.MaxValue || r < int.MinValue)) throw new SqlServerError(535, "The datediff function resulted in an overflow. The number of dateparts separating two date/time instances is too large. Try to use datediff with a less precise datepart.");
                    return big ? r : (object)(int)r;
                });
            }
            case "DATEPART": { N(2); var part = DatePartName(ps[0]); var d = A(1); return new CExpr(ST.Int, c => d.F(c) is { } v ? DatePart(part, v is string ? ST.Convert(v, ST.Dto)! : v) : null); }
            case "DATENAME":
            {
                N(2); var part = DatePartName(ps[0]); var d = A(1);
                return new CExpr(ST.NVar(30), c => d.F(c) is { } v ? part switch
                {
                    "month" => AsDT(v).ToString("MMMM", CultureInfo.InvariantCulture), "weekday" => AsDT(v).DayOfWeek.ToString(),
                    _ => DatePart(part, v).ToString(CultureInfo.InvariantCulture)
                } : null);
            }
            case "YEAR": return F1(ST.Int, v => AsDT(v).Year);
            case "MONTH": return F1(ST.Int, v => AsDT(v).Month);
            case "DAY": return F1(ST.Int, v => AsDT(v).Day);
            case "EOMONTH":
            {
                N(1, 2); var d = A(0); var m = ps.Count > 1 ? A(1) : null;
                return new CExpr(ST.Date, c =>
                {
                    var v = d.F(c); if (v == null) return null; var x = AsDT(v).Date;
                    if (m != null) x = x.AddMonths((int)ST.ToLong(m.F(c) ?? 0));
                    return new DateTime(x.Year, x.Month, DateTime.DaysInMonth(x.Year, x.Month));
                });
            }
            case "DATEFROMPARTS":
            {
                N(3); var y = A(0); var m = A(1); var d = A(2);
                return new CExpr(ST.Date, c => { var a = y.F(c); var b = m.F(c); var e = d.F(c); if (a == null || b == null || e == null) return null; return new DateTime((int)ST.ToLong(a), (int)ST.ToLong(b), (int)ST.ToLong(e)); });
            }
            case "DATETIME2FROMPARTS": case "DATETIMEFROMPARTS":
            {
                var args = ps.Select(p => Compile(p, sc)).ToArray();
                var t = name == "DATETIMEFROMPARTS" ? ST.DateTime : new SqlType(SqlTypeKind.DateTime2, 0, 0, (byte)(ps.Count > 7 && ps[7] is IntegerLiteral il ? int.Parse(il.Value) : 7));
                return new CExpr(t, c =>
                {
                    var v = args.Take(7).Select(a => a.F(c)).ToArray(); if (v.Any(x => x == null)) return null;
                    var l = v.Select(x => (int)ST.ToLong(x!)).ToArray();
                    var dt = new DateTime(l[0], l[1], l[2], l[3], l[4], l[5]);
                    return name == "DATETIMEFROMPARTS" ? dt.AddMilliseconds(l[6]) : dt.AddTicks(l[6] * (long)Math.Pow(10, 7 - t.Scale));
                });
            }
            case "ISDATE": return F1(ST.Int, v => { try { ST.Convert(v, ST.DateTime); return 1; } catch (SqlServerError) { return 0; } });
            case "SWITCHOFFSET":
            {
                N(2); var d = A(0); var o = A(1);
                return new CExpr(ST.Dto, c => { var v = d.F(c); var ov = o.F(c); if (v == null || ov == null) return null; var dto = (DateTimeOffset)ST.Convert(v, ST.Dto)!; return dto.ToOffset(ParseOffset(ov)); });
            }
            case "TODATETIMEOFFSET":
            {
                N(2); var d = A(0); var o = A(1);
                return new CExpr(ST.Dto, c => { var v = d.F(c); var ov = o.F(c); if (v == null || ov == null) return null; return new DateTimeOffset(DateTime.SpecifyKind(AsDT(v), DateTimeKind.Unspecified), ParseOffset(ov)); });
            }
            // ---- strings ----
            case "LEN": return F1(ST.Int, v => ST.ToStr(v).TrimEnd(' ').Length);
            case "DATALENGTH": { N(1); var a = A(0); return new CExpr(ST.Int, c => a.F(c) is { } v ? ST.DataLength(v, a.T) : null); }
            case "UPPER": { N(1); var a = A(0); return new CExpr(StrTypeOf(a.T), c => Str(a.F(c))?.ToUpperInvariant()); }
            case "LOWER": { N(1); var a = A(0); return new CExpr(StrTypeOf(a.T), c => Str(a.F(c))?.ToLowerInvariant()); }
            case "LTRIM": { N(1, 2); var a = A(0); return new CExpr(StrTypeOf(a.T), c => Str(a.F(c))?.TrimStart(' ')); }
            case "RTRIM": { N(1, 2); var a = A(0); return new CExpr(StrTypeOf(a.T), c => Str(a.F(c))?.TrimEnd(' ')); }
            case "TRIM": { N(1, 2); var a = A(0); return new CExpr(StrTypeOf(a.T), c => Str(a.F(c))?.Trim(' ')); }
            case "LEFT": case "RIGHT":
            {
                N(2); var a = A(0); var n = A(1); bool left = name == "LEFT";
                return new CExpr(StrTypeOf(a.T), c =>
                {
                    var s = Str(a.F(c)); var nv = n.F(c); if (s == null || nv == null) return null;
                    long k = ST.ToLong(nv); if (k < 0) throw new SqlServerError(536, $"Invalid length parameter passed to the {name.ToLowerInvariant()} function.");
                    k = Math.Min(k, s.Length);
                    return left ? s[..(int)k] : s[(s.Length - (int)k)..];
                });
            }
            case "SUBSTRING":
            {
                N(3); var a = A(0); var st = A(1); var ln = A(2);
                var t = ST.IsBin(a.T.Kind) ? new SqlType(SqlTypeKind.VarBinary, a.T.Length) : StrTypeOf(a.T);
                return new CExpr(t, c =>
                {
                    var v = a.F(c); var sv = st.F(c); var lv = ln.F(c); if (v == null || sv == null || lv == null) return null;
                    long s0 = ST.ToLong(sv), l0 = ST.ToLong(lv);
                    if (l0 < 0) throw new SqlServerError(537, "Invalid length parameter passed to the LEFT or SUBSTRING function.");
                    long end = s0 + l0; long from = Math.Max(s0, 1);
                    if (v is byte[] b)
                    {
                        long e2 = Math.Min(end, b.Length + 1); if (e2 <= from) return Array.Empty<byte>();
                        return b[(int)(from - 1)..(int)(e2 - 1)];
                    }
                    var s = ST.ToStr(v);
                    long e = Math.Min(end, s.Length + 1); if (e <= from) return "";
                    return s.Substring((int)(from - 1), (int)(e - from));
                });
            }
            case "CHARINDEX":
            {
                N(2, 3); var f = A(0); var s = A(1); var st = ps.Count > 2 ? A(2) : null;
                return new CExpr(ST.Int, c =>
                {
                    var fv = Str(f.F(c)); var sv = Str(s.F(c)); if (fv == null || sv == null) return null;
                    int start = st == null ? 0 : Math.Max(0, (int)ST.ToLong(st.F(c) ?? 1) - 1);
                    if (fv.Length == 0 || start > sv.Length) return 0;
                    return ST.CI.IndexOf(sv, fv, start, ST.CIOpts) + 1;
                });
            }
            case "PATINDEX":
            {
                N(2); var p = A(0); var s = A(1);
                return new CExpr(ST.Int, c =>
                {
                    var pv = Str(p.F(c)); var sv = Str(s.F(c)); if (pv == null || sv == null) return null;
                    var core = pv.StartsWith('%') ? pv[1..] : pv; core = core.EndsWith('%') ? core[..^1] : core;
                    for (int i = 0; i < sv.Length; i++) if (LikeRegex(core + "%", null).IsMatch(sv[i..])) return i + 1;
                    return 0;
                });
            }
            case "REPLACE":
            {
                N(3); var s = A(0); var a = A(1); var b = A(2);
                var t = s.T.Length < 0 ? (ST.IsUni(s.T.Kind) ? ST.NVarMax : ST.Var(-1)) : ST.IsUni(s.T.Kind) || ST.IsUni(b.T.Kind) ? ST.NVar(4000) : ST.IsStr(s.T.Kind) ? ST.Var(8000) : ST.NVar(4000);
                return new CExpr(t, c =>
                {
                    var sv = Str(s.F(c)); var av = Str(a.F(c)); var bv = Str(b.F(c)); if (sv == null || av == null || bv == null) return null;
                    return av.Length == 0 ? sv : sv.Replace(av, bv, StringComparison.OrdinalIgnoreCase);
                });
            }
            case "CONCAT": case "CONCAT_WS":
            {
                var args = ps.Select(p => Compile(p, sc)).ToArray();
                bool ws = name == "CONCAT_WS";
                bool uni = args.Any(a => ST.IsUni(a.T.Kind) || !ST.IsStr(a.T.Kind));
                bool max = args.Any(a => a.T.Length < 0);
                int len = args.Sum(a => ST.IsStr(a.T.Kind) ? a.T.Length : 30);
                var t = max ? (uni ? ST.NVarMax : ST.Var(-1)) : uni ? ST.NVar(Math.Min(len, 4000)) : ST.Var(Math.Min(len, 8000));
                return new CExpr(t, c =>
                {
                    if (ws)
                    {
                        var sep = Str(args[0].F(c)) ?? "";
                        return string.Join(sep, args.Skip(1).Select(a => a.F(c)).Where(v => v != null).Select(v => ST.ToStr(v!, 0)));
                    }
                    var sb = new StringBuilder();
                    foreach (var a in args) { var v = a.F(c); if (v != null) sb.Append(ST.ToStr(v, 0, a.T)); }
                    return sb.ToString();
                });
            }
            case "STUFF":
            {
                N(4); var s = A(0); var st = A(1); var ln = A(2); var ins = A(3);
                return new CExpr(StrTypeOf(s.T), c =>
                {
                    var sv = Str(s.F(c)); var a = st.F(c); var b = ln.F(c); if (sv == null || a == null || b == null) return null;
                    int start = (int)ST.ToLong(a), len = (int)ST.ToLong(b);
                    if (start < 1 || start > sv.Length || len < 0) return null;
                    return sv[..(start - 1)] + (Str(ins.F(c)) ?? "") + sv[Math.Min(sv.Length, start - 1 + len)..];
                });
            }
            case "REPLICATE":
            {
                N(2); var s = A(0); var n = A(1);
                return new CExpr(StrTypeOf(s.T) is var t && t.Length > 0 ? (ST.IsUni(t.Kind) ? ST.NVar(4000) : ST.Var(8000)) : StrTypeOf(s.T), c =>
                {
                    var sv = Str(s.F(c)); var nv = n.F(c); if (sv == null || nv == null) return null;
                    long k = ST.ToLong(nv); if (k < 0) return null;
                    return string.Concat(Enumerable.Repeat(sv, (int)k));
                });
            }
            case "SPACE": return F1(ST.Var(8000), v => new string(' ', (int)Math.Max(0, ST.ToLong(v))));
            case "REVERSE": { N(1); var a = A(0); return new CExpr(StrTypeOf(a.T), c => Str(a.F(c)) is { } s ? new string(s.Reverse().ToArray()) : null); }
            case "QUOTENAME":
            {
                N(1, 2); var a = A(0); var q = ps.Count > 1 ? A(1) : null;
                return new CExpr(ST.NVar(258), c =>
                {
                    var s = Str(a.F(c)); if (s == null) return null; var qc = q == null ? "[" : Str(q.F(c)) ?? "[";
                    return qc switch { "'" => "'" + s.Replace("'", "''") + "'", "\"" => "\"" + s.Replace("\"", "\"\"") + "\"", _ => "[" + s.Replace("]", "]]") + "]" };
                });
            }
            case "CHAR": return F1(ST.Var(1), v => ((char)ST.ToLong(v)).ToString());
            case "NCHAR": return F1(ST.NVar(1), v => ((char)ST.ToLong(v)).ToString());
            case "ASCII": return F1(ST.Int, v => ST.ToStr(v) is { Length: > 0 } s ? (int)s[0] : null);
            case "UNICODE": return F1(ST.Int, v => ST.ToStr(v) is { Length: > 0 } s ? (int)s[0] : null);
            case "STR":
            {
                var a = A(0); var l = ps.Count > 1 ? A(1) : null; var d = ps.Count > 2 ? A(2) : null;
                return new CExpr(ST.Var(10), c =>
                {
                    var v = a.F(c); if (v == null) return null;
                    int len = l == null ? 10 : (int)ST.ToLong(l.F(c) ?? 10), dec = d == null ? 0 : (int)ST.ToLong(d.F(c) ?? 0);
                    var s = Math.Round(ST.ToDbl(v), dec, MidpointRounding.AwayFromZero).ToString("F" + dec, CultureInfo.InvariantCulture);
                    return s.Length > len ? new string('*', len) : s.PadLeft(len);
                });
            }
            case "FORMAT":
            {
                N(2, 3); var v = A(0); var f = A(1); var cu = ps.Count > 2 ? A(2) : null;
                return new CExpr(ST.NVar(4000), c =>
                {
                    var x = v.F(c); var fs = Str(f.F(c)); if (x == null || fs == null) return null;
                    var culture = cu == null ? CultureInfo.GetCultureInfo("en-US") : CultureInfo.GetCultureInfo(Str(cu.F(c)) ?? "en-US");
                    return x is IFormattable fm ? fm.ToString(fs, culture) : ST.ToStr(x);
                });
            }
            case "STRING_ESCAPE":
            {
                N(2); var a = A(0);
                return new CExpr(ST.NVarMax, c => Str(a.F(c)) is { } s ? System.Text.Json.JsonEncodedText.Encode(s, System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping).ToString() : null);
            }
            case "TRANSLATE":
            {
                N(3); var s = A(0); var f = A(1); var t = A(2);
                return new CExpr(StrTypeOf(s.T), c =>
                {
                    var sv = Str(s.F(c)); var fv = Str(f.F(c)); var tv = Str(t.F(c)); if (sv == null || fv == null || tv == null) return null;
                    var sb = new StringBuilder(sv);
                    for (int i = 0; i < sb.Length; i++) { int k = fv.IndexOf(sb[i]); if (k >= 0) sb[i] = tv[k]; }
                    return sb.ToString();
                });
            }
            case "ISNUMERIC": return F1(ST.Int, v => v is string s ? (decimal.TryParse(s.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out _) ? 1 : 0) : 1);
            // ---- null handling ----
            case "ISNULL":
            {
                N(2); var a = A(0); var b = A(1);
                var t = a.NullLit ? b.T : a.T; var fb = Coercer(b, t);
                return new CExpr(t, c => a.F(c) ?? fb(c));
            }
            case "CHOOSE":
            {
                var i = A(0); var opts = ps.Skip(1).Select(p => Compile(p, sc)).ToList(); var t = MergeTypes(opts); var fs = opts.Select(o => Coercer(o, t)).ToArray();
                return new CExpr(t, c => { var iv = i.F(c); if (iv == null) return null; var k = (int)ST.ToLong(iv); return k >= 1 && k <= fs.Length ? fs[k - 1](c) : null; });
            }
            case "GREATEST": case "LEAST":
            {
                var args = ps.Select(p => Compile(p, sc)).ToList(); var t = MergeTypes(args); var fs = args.Select(o => Coercer(o, t)).ToArray(); bool g = name == "GREATEST";
                return new CExpr(t, c =>
                {
                    object? best = null;
                    foreach (var f in fs) { var v = f(c); if (v != null && (best == null || (g ? ST.Compare(v, best) > 0 : ST.Compare(v, best) < 0))) best = v; }
                    return best;
                });
            }
            // ---- math ----
            case "ABS": { N(1); var a = A(0); return new CExpr(a.T, c => a.F(c) is { } v ? ST.Convert(v is double d ? Math.Abs(d) : v is float fl ? Math.Abs(fl) : Math.Abs(ST.ToDec(v)), a.T) : null); }
            case "SIGN": { N(1); var a = A(0); return new CExpr(a.T, c => a.F(c) is { } v ? ST.Convert(Math.Sign(ST.ToDec(v)), a.T) : null); }
            case "ROUND":
            {
                N(2, 3); var a = A(0); var l = A(1); var f = ps.Count > 2 ? A(2) : null;
                var t = a.T.Kind is SqlTypeKind.TinyInt or SqlTypeKind.SmallInt or SqlTypeKind.Bit ? ST.Int : a.T;
                if (a.T.Kind is SqlTypeKind.NVarChar or SqlTypeKind.VarChar) t = ST.Float;
                if (t.Kind == SqlTypeKind.Decimal && ps[1] is IntegerLiteral) t = ST.Dec(Math.Min(38, t.Precision + 1), t.Scale);
                return new CExpr(t, c =>
                {
                    var v = a.F(c); var lv = l.F(c); if (v == null || lv == null) return null;
                    if (v is string) v = ST.Convert(v, ST.Float);
                    return RoundNum(v, (int)ST.ToLong(lv), f != null && ST.ToLong(f.F(c) ?? 0) != 0, t);
                });
            }
            case "FLOOR": case "CEILING":
            {
                N(1); var a = A(0); bool fl = name == "FLOOR";
                var t = a.T.Kind == SqlTypeKind.Decimal ? ST.Dec(a.T.Precision, 0) : a.T;
                return new CExpr(t, c => a.F(c) is { } v ? (v is double d ? (fl ? Math.Floor(d) : Math.Ceiling(d)) : ST.Convert(fl ? Math.Floor(ST.ToDec(v)) : Math.Ceiling(ST.ToDec(v)), t)) : null);
            }
            case "POWER":
            {
                N(2); var a = A(0); var b = A(1);
                var t = a.T.Kind == SqlTypeKind.Decimal ? ST.Dec(38, a.T.Scale) : ST.IsInt(a.T.Kind) ? (a.T.Kind == SqlTypeKind.BigInt ? ST.BigInt : ST.Int) : ST.Float;
                return new CExpr(t, c => { var x = a.F(c); var y = b.F(c); if (x == null || y == null) return null; return ST.Convert(Math.Pow(ST.ToDbl(x), ST.ToDbl(y)), t); });
            }
            case "SQRT": return F1(ST.Float, v => Math.Sqrt(ST.ToDbl(v)));
            case "EXP": return F1(ST.Float, v => Math.Exp(ST.ToDbl(v)));
            case "LOG": return F1(ST.Float, v => Math.Log(ST.ToDbl(v)));
            case "LOG10": return F1(ST.Float, v => Math.Log10(ST.ToDbl(v)));
            case "PI": return Const(ST.Float, Math.PI);
            case "RAND": return new CExpr(ST.Float, _ => Random.Shared.NextDouble());
            // ---- misc ----
            case "NEWID": case "NEWSEQUENTIALID": return new CExpr(ST.Guid, _ => Guid.NewGuid());
            case "SCOPE_IDENTITY": return new CExpr(ST.Dec(38, 0), _ => ScopeIdentity);
            case "IDENT_CURRENT":
            {
                N(1); var a = A(0);
                return new CExpr(ST.Dec(38, 0), c =>
                {
                    var n = Str(a.F(c)); if (n == null) return null;
                    var key = ObjKey(n);
                    return Cat.Tables.TryGetValue(key, out var t) && t.IdentityCol >= 0 ? (t.IdUsed ? t.IdCurrent : t.IdSeed) : null;
                });
            }
            case "OBJECT_ID":
            {
                N(1, 2); var a = A(0); var ty = ps.Count > 1 ? A(1) : null;
                return new CExpr(ST.Int, c =>
                {
                    var n = Str(a.F(c)); if (n == null) return null;
                    if (n.StartsWith("tempdb..", StringComparison.OrdinalIgnoreCase)) n = n[8..];
                    if (n.StartsWith('#')) return S.TempTables.ContainsKey(n) ? -100 - n.Length : null;
                    var key = ObjKey(n);
                    if (!Cat.ObjectIds.TryGetValue(key, out var id)) return null;
                    var want = ty == null ? null : Str(ty.F(c))?.Trim();
                    if (want != null && !string.Equals(Cat.ObjectTypes[key].Trim(), want, StringComparison.OrdinalIgnoreCase)
                        && !(want.Equals("FN", StringComparison.OrdinalIgnoreCase) && Cat.ObjectTypes[key] is "IF" or "TF")) return null;
                    return id;
                });
            }
            case "OBJECT_NAME": return F1(ST.NVar(128), v => Cat.ObjectIds.FirstOrDefault(kv => kv.Value == (int)ST.ToLong(v)).Key?.Split('.')[1]);
            case "DB_NAME": return new CExpr(ST.NVar(128), _ => S.E.DatabaseName);
            case "DB_ID": return Const(ST.SmallInt, (short)5);
            case "SUSER_SNAME": case "SUSER_NAME": case "USER_NAME": case "ORIGINAL_LOGIN": case "CURRENT_USER": case "SYSTEM_USER": return Const(ST.NVar(128), "sa");
            case "HOST_NAME": return Const(ST.NVar(128), "localhost");
            case "APP_NAME": return Const(ST.NVar(128), "");
            case "USER_ID": case "SUSER_ID": return Const(ST.Int, 1);
            case "ERROR_NUMBER": return new CExpr(ST.Int, _ => CurErr?.Number);
            case "ERROR_MESSAGE": return new CExpr(ST.NVar(4000), _ => CurErr?.Message);
            case "ERROR_SEVERITY": return new CExpr(ST.Int, _ => CurErr == null ? null : (int)CurErr.Class);
            case "ERROR_STATE": return new CExpr(ST.Int, _ => CurErr == null ? null : (int)CurErr.State);
            case "ERROR_LINE": return new CExpr(ST.Int, _ => CurErr?.LineNumber);
            case "ERROR_PROCEDURE": return new CExpr(ST.NVar(128), _ => CurErr?.Procedure);
            case "XACT_STATE": return new CExpr(ST.SmallInt, _ => (short)(S.TranCount == 0 ? 0 : S.Doomed ? -1 : 1));
            case "@@TRANCOUNT": return GlobalVar("@@TRANCOUNT");
            case "SESSION_CONTEXT":
            {
                N(1); var k = A(0);
                return new CExpr(ST.Variant, c => Str(k.F(c)) is { } key && S.Context.TryGetValue(key, out var v) ? v.Value : null);
            }
            case "CONTEXT_INFO": return Const(ST.VarBinMax, null);
            case "HASHBYTES":
            {
                N(2); var alg = A(0); var x = A(1);
                return new CExpr(ST.VarBin8000, c =>
                {
                    var a = Str(alg.F(c)); var v = x.F(c); if (a == null || v == null) return null;
                    byte[] data = v switch { byte[] b => b, string s => ST.IsUni(x.T.Kind) || x.T.Kind == SqlTypeKind.SqlVariant ? Encoding.Unicode.GetBytes(s) : Encoding.Latin1.GetBytes(s), _ => (byte[])ST.Convert(v, ST.VarBinMax, 0, x.T)! };
                    return a.ToUpperInvariant() switch
                    {
                        "SHA2_256" => SHA256.HashData(data), "SHA2_512" => SHA512.HashData(data), "SHA1" or "SHA" => SHA1.HashData(data),
                        "MD5" => MD5.HashData(data), _ => throw new SqlServerError(8116, "Argument data type is invalid for argument 1 of hashbytes function.")
                    };
                });
            }
            case "CRYPT_GEN_RANDOM":
            {
                N(1, 2); var n = A(0);
                return new CExpr(ST.VarBin8000, c => n.F(c) is { } v ? RandomNumberGenerator.GetBytes((int)Math.Clamp(ST.ToLong(v), 1, 8000)) : null);
            }
            case "BASE64_ENCODE":
            {
                N(1, 2); var a = A(0);
                return new CExpr(a.T.Length < 0 ? ST.Var(-1) : ST.Var(Math.Min(8000, (Math.Max(a.T.Length, 1) + 2) / 3 * 4)), c => a.F(c) is byte[] b ? Convert.ToBase64String(b) : null);
            }
            case "BASE64_DECODE":
            {
                N(1); var a = A(0);
                return new CExpr(a.T.Length < 0 ? ST.VarBinMax : ST.VarBin8000, c =>
                {
                    var s = Str(a.F(c)); if (s == null) return null;
                    try { return Convert.FromBase64String(s.Replace('-', '+').Replace('_', '/').PadRight((s.Length + 3) / 4 * 4, '=')); }
                    catch { throw new SqlServerError(9803, "Invalid data for type \"base64\"."); }
                });
            }
            case "COMPRESS":
            {
                N(1); var a = A(0);
                return new CExpr(ST.VarBinMax, c =>
                {
                    var v = a.F(c); if (v == null) return null;
                    var data = v is byte[] b ? b : ST.IsUni(a.T.Kind) ? Encoding.Unicode.GetBytes(ST.ToStr(v)) : Encoding.Latin1.GetBytes(ST.ToStr(v));
                    using var ms = new MemoryStream();
                    using (var gz = new System.IO.Compression.GZipStream(ms, System.IO.Compression.CompressionLevel.Optimal)) gz.Write(data);
                    return ms.ToArray();
                });
            }
            case "DECOMPRESS":
            {
                N(1); var a = A(0);
                return new CExpr(ST.VarBinMax, c =>
                {
                    if (a.F(c) is not byte[] b) return null;
                    using var gz = new System.IO.Compression.GZipStream(new MemoryStream(b), System.IO.Compression.CompressionMode.Decompress);
                    using var ms = new MemoryStream(); gz.CopyTo(ms); return ms.ToArray();
                });
            }
            case "CHECKSUM": case "BINARY_CHECKSUM":
            {
                var args = ps.Select(p => Compile(p, sc)).ToArray();
                return new CExpr(ST.Int, c => args.Aggregate(17, (h, a) => h * 31 + ST.ValHash(a.F(c))));
            }
            case "JSON_VALUE": case "JSON_QUERY":
            {
                N(1, 2); var j = A(0); var p = ps.Count > 1 ? A(1) : null; bool q = name == "JSON_QUERY";
                return new CExpr(q ? ST.NVarMax : ST.NVar(4000), c =>
                {
                    var js = j.F(c); if (js == null) return null;
                    var path = p == null ? "$" : Str(p.F(c)); if (path == null) return null;
                    var el = JsonRoot(js, path); if (el == null) return null;
                    var e = el.Value;
                    if (q) return e.ValueKind is System.Text.Json.JsonValueKind.Object or System.Text.Json.JsonValueKind.Array ? e.GetRawText() : null;
                    return e.ValueKind switch
                    {
                        System.Text.Json.JsonValueKind.String => e.GetString(), System.Text.Json.JsonValueKind.Number => e.GetRawText(),
                        System.Text.Json.JsonValueKind.True => "true", System.Text.Json.JsonValueKind.False => "false", _ => null
                    };
                });
            }
            case "ISJSON":
            {
                N(1, 2); var j = A(0);
                return new CExpr(ST.Int, c =>
                {
                    var s = Str(j.F(c)); if (s == null) return null;
                    try { using var d = System.Text.Json.JsonDocument.Parse(s); return d.RootElement.ValueKind is System.Text.Json.JsonValueKind.Object or System.Text.Json.JsonValueKind.Array ? 1 : 0; }
                    catch { return 0; }
                });
            }
        }
        if (Cat.Funcs.ContainsKey(Catalog.Key(null, name))) return CallUserFunction(Catalog.Key(null, name), ps, sc);
        throw new SqlServerError(195, $"'{name}' is not a recognized built-in function name.");
    }

    static TimeSpan ParseOffset(object ov)
    {
        if (ov is string s)
        {
            s = s.Trim(); int sign = s.StartsWith('-') ? -1 : 1; s = s.TrimStart('+', '-');
            var p = s.Split(':');
            return TimeSpan.FromMinutes(sign * (int.Parse(p[0]) * 60 + (p.Length > 1 ? int.Parse(p[1]) : 0)));
        }
        return TimeSpan.FromMinutes(ST.ToLong(ov));
    }

    internal static string ObjKey(string n)
    {
        var parts = n.Split('.').Select(p => p.Trim().Trim('[', ']', '"')).Where(p => p.Length > 0).ToList();
        return parts.Count >= 2 ? Catalog.Key(parts[^2], parts[^1]) : Catalog.Key(null, parts.Count > 0 ? parts[0] : n);
    }
}
