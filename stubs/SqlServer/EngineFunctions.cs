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
        // Any OVER clause raises error 102 here, unlike SQL Server, which evaluates ranking,
        // windowed aggregate and analytic functions.
        if (fc.OverClause != null) throw new SqlServerError(102, "OVER (window functions) is not supported by this stand-in.");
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
        // Only day, hour and minute, spelled out in full, are accepted here. SQL Server also takes
        // year, month, week, second and the other dateparts, plus abbreviations such as dd or mi.
        return n.ToLowerInvariant() switch
        {
            "day" => "day", "hour" => "hour", "minute" => "minute",
            _ => throw new SqlServerError(155, $"'{n}' is not a recognized datepart option.")
        };
    }

    static DateTime AsDT(object v) => v switch { DateTime d => d, DateTimeOffset o => o.DateTime, TimeSpan t => new DateTime(1900, 1, 1) + t, _ => (DateTime)ST.Convert(v, ST.DateTime2)! };

    static object DateAdd(string part, long n, object d, SqlType t)
    {
        DateTime Add(DateTime x) => part switch
        {
            "day" => x.AddDays(n), "hour" => x.AddHours(n), "minute" => x.AddMinutes(n), _ => throw new SqlServerError(9810, $"The datepart {part} is not supported by date function dateadd.")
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
            "day" => (long)(y.Date - x.Date).TotalDays,
            "hour" => Floor(y.Ticks, TimeSpan.TicksPerHour) - Floor(x.Ticks, TimeSpan.TicksPerHour),
            "minute" => Floor(y.Ticks, TimeSpan.TicksPerMinute) - Floor(x.Ticks, TimeSpan.TicksPerMinute),
            _ => throw new SqlServerError(9810, $"The datepart {part} is not supported by date function datediff.")
        };
    }

    static SqlType StrTypeOf(SqlType t) => ST.IsStr(t.Kind) ? (t.Kind == SqlTypeKind.NChar ? ST.NVar(t.Length) : t.Kind == SqlTypeKind.Char ? ST.Var(t.Length) : t) : ST.NVar(4000);
    static string? Str(object? v) => v == null ? null : ST.ToStr(v);

    static object? RoundNum(object v, int len, SqlType t)
    {
        if (v is double or float)
        {
            double x = ST.ToDbl(v), f = Math.Pow(10, len);
            double r = Math.Round(x * f, MidpointRounding.AwayFromZero) / f;
            return t.Kind == SqlTypeKind.Real ? (object)(float)r : r;
        }
        if (v is decimal d)
        {
            decimal r;
            if (len >= 0) r = Math.Round(d, Math.Min(len, 28), MidpointRounding.AwayFromZero);
            else { var f = Pow10(-len); r = Math.Round(d / f, MidpointRounding.AwayFromZero) * f; }
            return ST.Convert(r, t);
        }
        long l = ST.ToLong(v);
        if (len >= 0) return v;
        long p = (long)Math.Pow(10, -len);
        long rr = (long)Math.Round((decimal)l / p, MidpointRounding.AwayFromZero) * p;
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
            case "DATEADD":
            {
                N(3); var part = DatePartName(ps[0]); var n = A(1); var d = A(2);
                var t = d.T.Kind is SqlTypeKind.NVarChar or SqlTypeKind.VarChar ? ST.DateTime : d.T;
                return new CExpr(t, c => { var nv = n.F(c); var dv = d.F(c); if (nv == null || dv == null) return null; return DateAdd(part, ST.ToLong(nv), dv, t); });
            }
            case "DATEDIFF":
            {
                N(3); var part = DatePartName(ps[0]); var a = A(1); var b = A(2);
                return new CExpr(ST.Int, c =>
                {
                    var x = a.F(c); var y = b.F(c); if (x == null || y == null) return null;
                    var r = DateDiff(part, x, y);
                    if (r > int.MaxValue || r < int.MinValue) throw new SqlServerError(535, "The datediff function resulted in an overflow. The number of dateparts separating two date/time instances is too large. Try to use datediff with a less precise datepart.");
                    return (int)r;
                });
            }
            case "MONTH": return F1(ST.Int, v => AsDT(v).Month);
            case "DAY": return F1(ST.Int, v => AsDT(v).Day);
            // ---- strings ----
            case "LEN": return F1(ST.Int, v => ST.ToStr(v).TrimEnd(' ').Length);
            case "DATALENGTH": { N(1); var a = A(0); return new CExpr(ST.Int, c => a.F(c) is { } v ? ST.DataLength(v, a.T) : null); }
            case "UPPER": { N(1); var a = A(0); return new CExpr(StrTypeOf(a.T), c => Str(a.F(c))?.ToUpperInvariant()); }
            case "LTRIM": { N(1); var a = A(0); return new CExpr(StrTypeOf(a.T), c => Str(a.F(c))?.TrimStart(' ')); }
            case "RTRIM": { N(1); var a = A(0); return new CExpr(StrTypeOf(a.T), c => Str(a.F(c))?.TrimEnd(' ')); }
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
            // Only the two-argument form passes the count check here, whereas SQL Server's
            // CHARINDEX also takes an optional third start_location argument.
            case "CHARINDEX":
            {
                N(2); var f = A(0); var s = A(1);
                return new CExpr(ST.Int, c =>
                {
                    var fv = Str(f.F(c)); var sv = Str(s.F(c)); if (fv == null || sv == null) return null;
                    if (fv.Length == 0) return 0;
                    return ST.CI.IndexOf(sv, fv, 0, ST.CIOpts) + 1;
                });
            }
            case "REVERSE": { N(1); var a = A(0); return new CExpr(StrTypeOf(a.T), c => Str(a.F(c)) is { } s ? new string(s.Reverse().ToArray()) : null); }
            // ---- null handling ----
            case "ISNULL":
            {
                N(2); var a = A(0); var b = A(1);
                var t = a.NullLit ? b.T : a.T; var fb = Coercer(b, t);
                return new CExpr(t, c => a.F(c) ?? fb(c));
            }
            // ---- math ----
            case "ROUND":
            {
                // Exactly two arguments are accepted here, whereas SQL Server's ROUND also takes
                // an optional third function argument that truncates instead of rounding.
                N(2); var a = A(0); var l = A(1);
                var t = a.T.Kind is SqlTypeKind.TinyInt or SqlTypeKind.SmallInt or SqlTypeKind.Bit ? ST.Int : a.T;
                if (a.T.Kind is SqlTypeKind.NVarChar or SqlTypeKind.VarChar) t = ST.Float;
                if (t.Kind == SqlTypeKind.Decimal && ps[1] is IntegerLiteral) t = ST.Dec(Math.Min(38, t.Precision + 1), t.Scale);
                return new CExpr(t, c =>
                {
                    var v = a.F(c); var lv = l.F(c); if (v == null || lv == null) return null;
                    if (v is string) v = ST.Convert(v, ST.Float);
                    return RoundNum(v, (int)ST.ToLong(lv), t);
                });
            }
            case "FLOOR": case "CEILING":
            {
                N(1); var a = A(0); bool fl = name == "FLOOR";
                var t = a.T.Kind == SqlTypeKind.Decimal ? ST.Dec(a.T.Precision, 0) : a.T;
                return new CExpr(t, c => a.F(c) is { } v ? (v is double d ? (fl ? Math.Floor(d) : Math.Ceiling(d)) : ST.Convert(fl ? Math.Floor(ST.ToDec(v)) : Math.Ceiling(ST.ToDec(v)), t)) : null);
            }
            // ---- misc ----
            case "NEWID": return new CExpr(ST.Guid, _ => Guid.NewGuid());
            case "SCOPE_IDENTITY": return new CExpr(ST.Dec(38, 0), _ => ScopeIdentity);
            case "OBJECT_ID":
            {
                N(1, 2); var a = A(0); var ty = ps.Count > 1 ? A(1) : null;
                return new CExpr(ST.Int, c =>
                {
                    var n = Str(a.F(c)); if (n == null) return null;
                    var key = ObjKey(n);
                    if (!Cat.ObjectIds.TryGetValue(key, out var id)) return null;
                    var want = ty == null ? null : Str(ty.F(c))?.Trim();
                    if (want != null && !string.Equals(Cat.ObjectTypes[key].Trim(), want, StringComparison.OrdinalIgnoreCase)) return null;
                    return id;
                });
            }
            // Both return the fixed name sa whatever the session, while SQL Server reports the
            // actual login. Any arguments passed to either are ignored here.
            case "SUSER_SNAME": case "ORIGINAL_LOGIN": return Const(ST.NVar(128), "sa");
            case "ERROR_NUMBER": return new CExpr(ST.Int, _ => CurErr?.Number);
            case "SESSION_CONTEXT":
            {
                N(1); var k = A(0);
                return new CExpr(ST.Variant, c => Str(k.F(c)) is { } key && S.Context.TryGetValue(key, out var v) ? v.Value : null);
            }
            case "HASHBYTES":
            {
                N(2); var alg = A(0); var x = A(1);
                return new CExpr(ST.VarBin8000, c =>
                {
                    var a = Str(alg.F(c)); var v = x.F(c); if (a == null || v == null) return null;
                    byte[] data = v switch { byte[] b => b, string s => ST.IsUni(x.T.Kind) || x.T.Kind == SqlTypeKind.SqlVariant ? Encoding.Unicode.GetBytes(s) : Encoding.Latin1.GetBytes(s), _ => (byte[])ST.Convert(v, ST.VarBinMax, 0, x.T)! };
                    // Only SHA2_256 is hashed here. SQL Server also accepts MD2, MD4, MD5, SHA,
                    // SHA1 and SHA2_512, which raise error 8116 in this stub.
                    return a.ToUpperInvariant() switch
                    {
                        "SHA2_256" => SHA256.HashData(data), _ => throw new SqlServerError(8116, "Argument data type is invalid for argument 1 of hashbytes function.")
                    };
                });
            }
            case "CRYPT_GEN_RANDOM":
            {
                // The optional seed argument that SQL Server's CRYPT_GEN_RANDOM accepts is
                // rejected here by the one-argument count check.
                N(1); var n = A(0);
                return new CExpr(ST.VarBin8000, c => n.F(c) is { } v ? RandomNumberGenerator.GetBytes((int)Math.Clamp(ST.ToLong(v), 1, 8000)) : null);
            }
            case "BASE64_ENCODE":
            {
                N(1); var a = A(0);
                return new CExpr(a.T.Length < 0 ? ST.Var(-1) : ST.Var(Math.Min(8000, (Math.Max(a.T.Length, 1) + 2) / 3 * 4)), c => a.F(c) is byte[] b ? Convert.ToBase64String(b) : null);
            }
        }
        if (Cat.Funcs.ContainsKey(Catalog.Key(null, name))) return CallUserFunction(Catalog.Key(null, name), ps, sc);
        // Built-in names not in the switch, such as GETDATE or YEAR, are looked up as user
        // functions in the default schema and otherwise raise error 195, although SQL Server knows
        // them.
        throw new SqlServerError(195, $"'{name}' is not a recognized built-in function name.");
    }

    internal static string ObjKey(string n)
    {
        var parts = n.Split('.').Select(p => p.Trim().Trim('[', ']', '"')).Where(p => p.Length > 0).ToList();
        return parts.Count >= 2 ? Catalog.Key(parts[^2], parts[^1]) : Catalog.Key(null, parts.Count > 0 ? parts[0] : n);
    }
}
