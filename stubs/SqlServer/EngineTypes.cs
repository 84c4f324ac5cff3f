// Part of a stand-in for Microsoft SQL Server (not the real product): SQL types, conversions and comparisons
// of the in-memory T-SQL engine, written from documented T-SQL semantics.
#nullable enable annotations
using System.Globalization;
using System.Text;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn;

static class ST
{
    public static readonly SqlType Bit = new(SqlTypeKind.Bit), TinyInt = new(SqlTypeKind.TinyInt), SmallInt = new(SqlTypeKind.SmallInt),
        Int = new(SqlTypeKind.Int), BigInt = new(SqlTypeKind.BigInt), Float = new(SqlTypeKind.Float), Real = new(SqlTypeKind.Real),
        Money = new(SqlTypeKind.Money, 0, 19, 4), Guid = new(SqlTypeKind.UniqueIdentifier), DateTime2 = new(SqlTypeKind.DateTime2, 0, 0, 7),
        DateTime = new(SqlTypeKind.DateTime, 0, 0, 3), Date = new(SqlTypeKind.Date), Time = new(SqlTypeKind.Time, 0, 0, 7),
        Dto = new(SqlTypeKind.DateTimeOffset, 0, 0, 7), Variant = new(SqlTypeKind.SqlVariant), NVarMax = new(SqlTypeKind.NVarChar, -1),
        VarBinMax = new(SqlTypeKind.VarBinary, -1), VarBin8000 = new(SqlTypeKind.VarBinary, 8000);
    public static SqlType NVar(int n) => new(SqlTypeKind.NVarChar, n < 0 || n > 4000 ? -1 : Math.Max(n, 1));
    public static SqlType Var(int n) => new(SqlTypeKind.VarChar, n < 0 || n > 8000 ? -1 : Math.Max(n, 1));
    /// <summary>
    /// Out-of-range values are clamped rather than rejected, so a declared decimal(40,2) reaches
    /// FromDataType as decimal(38,2), and decimal(5,9) as decimal(5,5). SQL Server raises an error
    /// for a precision above 38 or a scale above the precision.
    /// </summary>
    public static SqlType Dec(int p, int s) { p = Math.Clamp(p, 1, 38); s = Math.Clamp(s, 0, p); return new(SqlTypeKind.Decimal, 0, (byte)p, (byte)s); }

    public static bool IsStr(SqlTypeKind k) => k is SqlTypeKind.NVarChar or SqlTypeKind.VarChar or SqlTypeKind.NChar or SqlTypeKind.Char;
    public static bool IsUni(SqlTypeKind k) => k is SqlTypeKind.NVarChar or SqlTypeKind.NChar;
    public static bool IsBin(SqlTypeKind k) => k is SqlTypeKind.VarBinary or SqlTypeKind.Binary;
    public static bool IsInt(SqlTypeKind k) => k is SqlTypeKind.Bit or SqlTypeKind.TinyInt or SqlTypeKind.SmallInt or SqlTypeKind.Int or SqlTypeKind.BigInt;
    public static bool IsNum(SqlTypeKind k) => IsInt(k) || k is SqlTypeKind.Decimal or SqlTypeKind.Money or SqlTypeKind.Float or SqlTypeKind.Real;
    public static bool IsDate(SqlTypeKind k) => k is SqlTypeKind.DateTime2 or SqlTypeKind.DateTime or SqlTypeKind.Date or SqlTypeKind.Time or SqlTypeKind.DateTimeOffset;

    // data type precedence (higher wins)
    public static int Prec(SqlTypeKind k) => k switch
    {
        SqlTypeKind.SqlVariant => 30, SqlTypeKind.DateTimeOffset => 28, SqlTypeKind.DateTime2 => 27, SqlTypeKind.DateTime => 26,
        SqlTypeKind.Date => 25, SqlTypeKind.Time => 24, SqlTypeKind.Float => 23, SqlTypeKind.Real => 22, SqlTypeKind.Decimal => 21,
        SqlTypeKind.Money => 20, SqlTypeKind.BigInt => 19, SqlTypeKind.Int => 18, SqlTypeKind.SmallInt => 17, SqlTypeKind.TinyInt => 16,
        SqlTypeKind.Bit => 15, SqlTypeKind.UniqueIdentifier => 10, SqlTypeKind.NVarChar => 9, SqlTypeKind.NChar => 8,
        SqlTypeKind.VarChar => 7, SqlTypeKind.Char => 6, SqlTypeKind.VarBinary => 5, SqlTypeKind.Binary => 4, _ => 0
    };

    public static (int p, int s) DecOf(SqlType t) => t.Kind switch
    {
        SqlTypeKind.Decimal => (t.Precision, t.Scale), SqlTypeKind.Money => (19, 4), SqlTypeKind.BigInt => (19, 0), SqlTypeKind.Int => (10, 0),
        SqlTypeKind.SmallInt => (5, 0), SqlTypeKind.TinyInt => (3, 0), SqlTypeKind.Bit => (1, 0), _ => (38, 6)
    };

    static int StrLen(SqlType t) => t.Length;

    /// <summary>Result type when two branches/operands meet (CASE, COALESCE, UNION, comparisons).</summary>
    public static SqlType Merge(SqlType a, SqlType b)
    {
        if (a.Kind == SqlTypeKind.SqlVariant && b.Kind != SqlTypeKind.SqlVariant) return a;
        if (IsStr(a.Kind) && IsStr(b.Kind))
        {
            bool uni = IsUni(a.Kind) || IsUni(b.Kind);
            int n = a.Length < 0 || b.Length < 0 ? -1 : Math.Max(uni && !IsUni(a.Kind) ? a.Length : a.Length, b.Length);
            return uni ? NVar(n) : Var(n);
        }
        if (IsBin(a.Kind) && IsBin(b.Kind)) return new(SqlTypeKind.VarBinary, a.Length < 0 || b.Length < 0 ? -1 : Math.Max(a.Length, b.Length));
        if (a.Kind == SqlTypeKind.Decimal && (b.Kind == SqlTypeKind.Decimal || IsInt(b.Kind) || b.Kind == SqlTypeKind.Money) ||
            b.Kind == SqlTypeKind.Decimal && (IsInt(a.Kind) || a.Kind == SqlTypeKind.Money))
        {
            var (p1, s1) = DecOf(a); var (p2, s2) = DecOf(b);
            int s = Math.Max(s1, s2), ip = Math.Max(p1 - s1, p2 - s2);
            int p = ip + s; if (p > 38) { p = 38; s = Math.Max(0, 38 - ip); }
            return Dec(p, s);
        }
        if (a.Kind == b.Kind)
        {
            if (IsDate(a.Kind)) return a.Scale >= b.Scale ? a : b;
            return a;
        }
        return Prec(a.Kind) >= Prec(b.Kind) ? a : b;
    }

    public static SqlType FromDataType(DataTypeReference dt, bool castContext = false)
    {
        if (dt is SqlDataTypeReference s)
        {
            var ps = s.Parameters;
            int P(int i, int def) => ps.Count > i ? (ps[i] is MaxLiteral ? -1 : int.Parse(ps[i].Value)) : def;
            int defLen = castContext ? 30 : 1;
            switch (s.SqlDataTypeOption)
            {
                case SqlDataTypeOption.BigInt: return BigInt;
                case SqlDataTypeOption.Int: return Int;
                case SqlDataTypeOption.Bit: return Bit;
                case SqlDataTypeOption.Decimal: return Dec(P(0, 18), P(1, 0));
                case SqlDataTypeOption.DateTime: return DateTime;
                case SqlDataTypeOption.DateTime2: return new(SqlTypeKind.DateTime2, 0, 0, (byte)P(0, 7));
                case SqlDataTypeOption.Date: return Date;
                case SqlDataTypeOption.VarChar: return new(SqlTypeKind.VarChar, P(0, defLen));
                case SqlDataTypeOption.NVarChar: return new(SqlTypeKind.NVarChar, P(0, defLen));
                case SqlDataTypeOption.Binary: return new(SqlTypeKind.Binary, P(0, defLen));
                case SqlDataTypeOption.VarBinary: return new(SqlTypeKind.VarBinary, P(0, defLen));
                case SqlDataTypeOption.UniqueIdentifier: return Guid;
            }
            // Only the options listed above map to a type. Any other built-in option, such as
            // smallint, tinyint, float, money, char, nchar, time or numeric, ends in error 2715
            // here, while SQL Server accepts all of them.
            throw new SqlServerError(2715, $"Column, parameter, or variable: cannot find data type {s.SqlDataTypeOption}.");
        }
        throw new SqlServerError(2715, $"Column, parameter, or variable #1: Cannot find data type {dt.Name.BaseIdentifier.Value}.");
    }

    public static string Name(SqlType t) => t.Kind switch
    {
        SqlTypeKind.Decimal => "numeric", SqlTypeKind.NVarChar => "nvarchar", SqlTypeKind.VarChar => "varchar", SqlTypeKind.NChar => "nchar",
        SqlTypeKind.Char => "char", SqlTypeKind.VarBinary => "varbinary", SqlTypeKind.Binary => "binary", SqlTypeKind.UniqueIdentifier => "uniqueidentifier",
        SqlTypeKind.DateTimeOffset => "datetimeoffset", SqlTypeKind.SqlVariant => "sql_variant", _ => t.Kind.ToString().ToLowerInvariant()
    };

    public static SqlType OfValue(object? v) => v switch
    {
        null => Int, bool => Bit, byte => TinyInt, short => SmallInt, int => Int, long => BigInt,
        decimal d => Dec(38, d.Scale), double => Float, float => Real, string s => NVar(Math.Max(1, s.Length)), byte[] b => new(SqlTypeKind.VarBinary, Math.Max(1, b.Length)),
        System.Guid => Guid, System.DateTime => DateTime2, DateTimeOffset => Dto, TimeSpan => Time, _ => Variant
    };

    // ---------------- comparisons ----------------
    public static readonly CompareInfo CI = CultureInfo.InvariantCulture.CompareInfo;
    public const CompareOptions CIOpts = CompareOptions.IgnoreCase | CompareOptions.IgnoreKanaType | CompareOptions.IgnoreWidth;
    public static int StrCmp(string a, string b) => CI.Compare(a.TrimEnd(' '), b.TrimEnd(' '), CIOpts);

    static bool IsNumVal(object v) => v is bool or byte or short or int or long or decimal or double or float;
    public static decimal ToDec(object v) => v switch
    {
        bool b => b ? 1 : 0, byte x => x, short x => x, int x => x, long x => x, decimal x => x, double x => (decimal)x, float x => (decimal)x,
        _ => (decimal)Convert(v, Dec(38, 10))!
    };
    public static double ToDbl(object v) => v switch
    {
        bool b => b ? 1 : 0, byte x => x, short x => x, int x => x, long x => x, decimal x => (double)x, double x => x, float x => x,
        _ => (double)Convert(v, Float)!
    };

    public static int Compare(object a, object b)
    {
        if (a is string sa && b is string sb) return StrCmp(sa, sb);
        if (IsNumVal(a) && IsNumVal(b))
        {
            if (a is double or float || b is double or float) return ToDbl(a).CompareTo(ToDbl(b));
            if (a is decimal || b is decimal) return ToDec(a).CompareTo(ToDec(b));
            return ToLong(a).CompareTo(ToLong(b));
        }
        if (a is System.Guid ga && b is System.Guid gb) return GuidCmp(ga, gb);
        if (a is System.DateTime da && b is System.DateTime db) return da.CompareTo(db);
        if (a is DateTimeOffset oa && b is DateTimeOffset ob) return oa.UtcDateTime.CompareTo(ob.UtcDateTime);
        if (a is TimeSpan ta && b is TimeSpan tb) return ta.CompareTo(tb);
        if (a is byte[] ba && b is byte[] bb)
        {
            int n = Math.Min(ba.Length, bb.Length);
            for (int i = 0; i < n; i++) if (ba[i] != bb[i]) return ba[i].CompareTo(bb[i]);
            return ba.Length.CompareTo(bb.Length);
        }
        // mixed types: convert to the higher precedence type
        var ta2 = OfValue(a); var tb2 = OfValue(b);
        if (a is System.DateTime && b is DateTimeOffset) return Compare(new DateTimeOffset(((System.DateTime)a).Ticks, TimeSpan.Zero), b);
        if (b is System.DateTime && a is DateTimeOffset) return Compare(a, new DateTimeOffset(((System.DateTime)b).Ticks, TimeSpan.Zero));
        if (Prec(ta2.Kind) >= Prec(tb2.Kind)) return Compare(a, Convert(b, ta2)!);
        return Compare(Convert(a, tb2)!, b);
    }
    public static long ToLong(object v) => v switch { bool b => b ? 1 : 0, byte x => x, short x => x, int x => x, long x => x, _ => (long)ToDec(v) };

    static readonly int[] GuidOrder = [10, 11, 12, 13, 14, 15, 8, 9, 6, 7, 4, 5, 0, 1, 2, 3];
    public static int GuidCmp(System.Guid a, System.Guid b)
    {
        var x = a.ToByteArray(); var y = b.ToByteArray();
        foreach (var i in GuidOrder) if (x[i] != y[i]) return x[i].CompareTo(y[i]);
        return 0;
    }

    public static bool Eq(object? a, object? b) => a != null && b != null && Compare(a, b) == 0;

    /// <summary>Equality for grouping/DISTINCT/unique keys: NULLs are equal to each other.</summary>
    public sealed class KeyComparer : IEqualityComparer<object?[]>
    {
        public static readonly KeyComparer I = new();
        public bool Equals(object?[]? x, object?[]? y)
        {
            for (int i = 0; i < x!.Length; i++)
            {
                var a = x[i]; var b = y![i];
                if (a == null || b == null) { if (a != b) return false; continue; }
                if (Compare(a, b) != 0) return false;
            }
            return true;
        }
        public int GetHashCode(object?[] o)
        {
            int h = 17;
            foreach (var v in o) h = h * 31 + ValHash(v);
            return h;
        }
    }
    public static int ValHash(object? v) => v switch
    {
        null => 0, string s => CI.GetHashCode(s.TrimEnd(' '), CIOpts), double d => ((decimal)d).GetHashCode(), float f => ((decimal)f).GetHashCode(),
        bool or byte or short or int or long or decimal => ToDec(v).GetHashCode(), byte[] b => b.Length, _ => v.GetHashCode()
    };

    // ---------------- conversions ----------------
    static SqlServerError ConvErr(object v, SqlType to, SqlType? from = null)
    {
        var src = OfValue(v);
        var sname = from != null && IsStr(from.Kind) ? Name(from) : "nvarchar";
        if (v is string s)
        {
            if (IsDate(to.Kind)) return new SqlServerError(241, "Conversion failed when converting date and/or time from character string.");
            if (to.Kind == SqlTypeKind.UniqueIdentifier) return new SqlServerError(8169, "Conversion failed when converting from a character string to uniqueidentifier.");
            if (to.Kind is SqlTypeKind.Decimal or SqlTypeKind.Money or SqlTypeKind.Float or SqlTypeKind.Real)
                return new SqlServerError(8114, $"Error converting data type {sname} to {Name(to)}.");
            return new SqlServerError(245, $"Conversion failed when converting the {sname} value '{s}' to data type {Name(to)}.");
        }
        return new SqlServerError(529, $"Explicit conversion from data type {Name(src)} to {Name(to)} is not allowed.");
    }
    static SqlServerError Overflow(SqlType to) => new(8115, $"Arithmetic overflow error converting expression to data type {Name(to)}.");

    public static decimal WithScale(decimal d, int s)
    {
        d = Math.Round(d, s, MidpointRounding.AwayFromZero);
        if (d.Scale < s) d += new decimal(0, 0, 0, false, (byte)s);
        return d;
    }

    public static object? Convert(object? v, SqlType to, int style = 0, SqlType? from = null)
    {
        if (v == null) return null;
        switch (to.Kind)
        {
            case SqlTypeKind.SqlVariant: return v;
            case SqlTypeKind.Bit:
                if (v is bool) return v;
                if (v is string bs)
                {
                    bs = bs.Trim();
                    if (bs.Equals("true", StringComparison.OrdinalIgnoreCase)) return true;
                    if (bs.Equals("false", StringComparison.OrdinalIgnoreCase)) return false;
                    if (decimal.TryParse(bs, NumberStyles.Float, CultureInfo.InvariantCulture, out var bd)) return bd != 0;
                    throw ConvErr(v, to, from);
                }
                if (IsNumVal(v)) return ToDec(v) != 0;
                throw ConvErr(v, to, from);
            case SqlTypeKind.TinyInt: case SqlTypeKind.SmallInt: case SqlTypeKind.Int: case SqlTypeKind.BigInt:
            {
                long l;
                if (v is string s)
                {
                    s = s.Trim();
                    if (!long.TryParse(s, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out l))
                    {
                        if (s.Length == 0) l = 0; else throw ConvErr(v, to, from);
                    }
                }
                else if (v is decimal d) { d = decimal.Truncate(d); if (d > long.MaxValue || d < long.MinValue) throw Overflow(to); l = (long)d; }
                else if (v is double or float) { var db = Math.Truncate(ToDbl(v)); if (db > long.MaxValue || db < long.MinValue) throw Overflow(to); l = (long)db; }
                else if (IsNumVal(v)) l = ToLong(v);
                else if (v is byte[] bb) { l = 0; foreach (var x in bb.TakeLast(8)) l = (l << 8) | x; if (to.Kind == SqlTypeKind.Int) return unchecked((int)l); }
                else if (v is System.DateTime dt && to.Kind == SqlTypeKind.Int) { l = (long)(dt - new System.DateTime(1900, 1, 1)).TotalDays; }
                else throw ConvErr(v, to, from);
                return to.Kind switch
                {
                    SqlTypeKind.TinyInt => l is >= 0 and <= 255 ? (object)(byte)l : throw Overflow(to),
                    SqlTypeKind.SmallInt => l is >= short.MinValue and <= short.MaxValue ? (object)(short)l : throw Overflow(to),
                    SqlTypeKind.Int => l is >= int.MinValue and <= int.MaxValue ? (object)(int)l : throw Overflow(to),
                    _ => (object)l
                };
            }
            case SqlTypeKind.Decimal: case SqlTypeKind.Money:
            {
                decimal d;
                if (v is string s)
                {
                    s = s.Trim();
                    if (to.Kind == SqlTypeKind.Money) s = s.TrimStart('$');
                    if (!decimal.TryParse(s, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | (to.Kind == SqlTypeKind.Money ? NumberStyles.AllowThousands : 0), CultureInfo.InvariantCulture, out d))
                    {
                        // A string with an exponent, such as '1e3', is accepted here through
                        // double parsing and becomes 1000. SQL Server fails to convert such a
                        // string to decimal or numeric.
                        if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var dd) && s.Contains('e', StringComparison.OrdinalIgnoreCase)) d = (decimal)dd;
                        else throw ConvErr(v, to, from);
                    }
                }
                else if (v is double or float)
                {
                    var x = ToDbl(v);
                    if (double.IsNaN(x) || Math.Abs(x) > 7.9e28) throw new SqlServerError(8115, $"Arithmetic overflow error converting float to data type numeric.");
                    d = (decimal)x;
                }
                else if (IsNumVal(v)) d = ToDec(v);
                else throw ConvErr(v, to, from);
                int sc = to.Kind == SqlTypeKind.Money ? 4 : to.Scale, pr = to.Kind == SqlTypeKind.Money ? 19 : to.Precision;
                d = WithScale(d, sc);
                if (pr - sc < 29)
                {
                    var lim = Pow10(pr - sc);
                    if (Math.Abs(decimal.Truncate(d)) >= lim)
                        throw new SqlServerError(8115, $"Arithmetic overflow error converting {(from is { } f && IsInt(f.Kind) ? Name(f) : "numeric")} to data type numeric.");
                }
                return d;
            }
            case SqlTypeKind.Float: case SqlTypeKind.Real:
            {
                double x;
                if (v is string s) { if (!double.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out x)) throw ConvErr(v, to, from); }
                else if (IsNumVal(v)) x = ToDbl(v);
                else throw ConvErr(v, to, from);
                return to.Kind == SqlTypeKind.Real ? (object)(float)x : x;
            }
            case SqlTypeKind.NVarChar: case SqlTypeKind.VarChar: case SqlTypeKind.NChar: case SqlTypeKind.Char:
            {
                var s = ToStr(v, style, from);
                if (to.Length > 0 && s.Length > to.Length) s = s[..to.Length];
                if (to.Kind is SqlTypeKind.NChar or SqlTypeKind.Char && to.Length > 0 && s.Length < to.Length) s = s.PadRight(to.Length);
                return s;
            }
            case SqlTypeKind.VarBinary: case SqlTypeKind.Binary:
            {
                byte[] b = v switch
                {
                    byte[] x => x,
                    string s when style == 2 => ParseHex(s),
                    string s => (from is { } f && !IsUni(f.Kind)) ? Encoding.Latin1.GetBytes(s) : Encoding.Unicode.GetBytes(s),
                    System.Guid g => g.ToByteArray(),
                    int i => BitConverter.GetBytes(i).Reverse().ToArray(),
                    long l => BitConverter.GetBytes(l).Reverse().ToArray(),
                    short sh => BitConverter.GetBytes(sh).Reverse().ToArray(),
                    byte by => [by],
                    bool bo => [(byte)(bo ? 1 : 0)],
                    _ => throw ConvErr(v, to, from)
                };
                if (to.Length > 0 && b.Length > to.Length) b = b[..to.Length];
                if (to.Kind == SqlTypeKind.Binary && to.Length > 0 && b.Length < to.Length) { var nb = new byte[to.Length]; b.CopyTo(nb, 0); b = nb; }
                return b;
            }
            case SqlTypeKind.UniqueIdentifier:
                if (v is System.Guid) return v;
                if (v is string gs)
                {
                    gs = gs.Trim();
                    if (gs.Length > 36 && !gs.StartsWith('{')) gs = gs[..36];
                    if (System.Guid.TryParse(gs, out var g)) return g;
                    throw ConvErr(v, to, from);
                }
                if (v is byte[] gb && gb.Length >= 16) return new System.Guid(gb[..16]);
                throw ConvErr(v, to, from);
            case SqlTypeKind.DateTime2: case SqlTypeKind.DateTime: case SqlTypeKind.Date:
            {
                System.DateTime dt;
                if (v is System.DateTime d0) dt = d0;
                else if (v is DateTimeOffset o) dt = o.DateTime;
                else if (v is string s) dt = ParseDate(s, to);
                else if (v is TimeSpan ts) dt = new System.DateTime(1900, 1, 1) + ts;
                else if (IsNumVal(v) && to.Kind == SqlTypeKind.DateTime) dt = new System.DateTime(1900, 1, 1).AddDays(ToDbl(v));
                else throw ConvErr(v, to, from);
                if (to.Kind == SqlTypeKind.Date) return dt.Date;
                // datetime is rounded here to whole milliseconds, so 12:00:00.001 stays
                // 12:00:00.001. SQL Server stores datetime in steps ending in .000, .003 or .007
                // seconds and turns that input into 12:00:00.000.
                if (to.Kind == SqlTypeKind.DateTime) return RoundTicks(dt.Ticks, 3, x => new System.DateTime(x));
                return RoundTicks(dt.Ticks, to.Scale, x => new System.DateTime(x));
            }
            case SqlTypeKind.DateTimeOffset:
            {
                DateTimeOffset o;
                if (v is DateTimeOffset o0) o = o0;
                else if (v is System.DateTime dt) o = new DateTimeOffset(System.DateTime.SpecifyKind(dt, DateTimeKind.Unspecified), TimeSpan.Zero);
                else if (v is string s)
                {
                    if (!DateTimeOffset.TryParse(s.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out o)) throw ConvErr(v, to, from);
                }
                else throw ConvErr(v, to, from);
                var t = RoundTicks(o.Ticks, to.Scale, x => x);
                return new DateTimeOffset(t, o.Offset);
            }
            case SqlTypeKind.Time:
            {
                TimeSpan ts;
                if (v is TimeSpan t0) ts = t0;
                else if (v is System.DateTime dt) ts = dt.TimeOfDay;
                else if (v is DateTimeOffset o) ts = o.TimeOfDay;
                else if (v is string s) { if (!TimeSpan.TryParse(s.Trim(), CultureInfo.InvariantCulture, out ts)) ts = ParseDate(s, ST.DateTime2).TimeOfDay; }
                else throw ConvErr(v, to, from);
                return new TimeSpan(RoundTicks(ts.Ticks, to.Scale, x => x) % TimeSpan.TicksPerDay);
            }
        }
        throw ConvErr(v, to, from);
    }

    static T RoundTicks<T>(long ticks, int scale, Func<long, T> mk)
    {
        if (scale >= 7) return mk(ticks);
        long unit = (long)Math.Pow(10, 7 - scale);
        long r = (ticks + unit / 2) / unit * unit;
        return mk(r);
    }

    static decimal Pow10(int n) { decimal r = 1; for (int i = 0; i < n; i++) r *= 10; return r; }

    static readonly string[] DateFormats =
    [
        "yyyy-MM-dd", "yyyy-MM-dd HH:mm", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-ddTHH:mm", "yyyyMMdd", "yyyyMMdd HH:mm:ss",
        "yyyy-MM-dd HH:mm:ss.FFFFFFF", "yyyy-MM-ddTHH:mm:ss.FFFFFFF", "yyyy/MM/dd", "MM/dd/yyyy", "MM/dd/yyyy HH:mm:ss", "yyyy-MM-ddTHH:mm:ss.FFFFFFFK",
        "yyyy-MM-ddTHH:mm:ssK", "yyyy-MM-dd HH:mm:ss.FFFFFFF zzz", "yyyy-MM-dd HH:mm:ss zzz", "HH:mm:ss", "HH:mm:ss.FFFFFFF", "HH:mm"
    ];
    static System.DateTime ParseDate(string s, SqlType to)
    {
        s = s.Trim();
        if (System.DateTime.TryParseExact(s, DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.NoCurrentDateDefault, out var d))
        {
            if (d.Kind != DateTimeKind.Unspecified && DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out var o)) return o.DateTime;
            return d.Year == 1 && d.Month == 1 && d.Day == 1 ? new System.DateTime(1900, 1, 1) + d.TimeOfDay : d;
        }
        if (DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var o2)) return o2.DateTime;
        throw new SqlServerError(241, "Conversion failed when converting date and/or time from character string.");
    }

    public static byte[] ParseHex(string s)
    {
        s = s.Trim();
        if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) s = s[2..];
        if (s.Length % 2 == 1) s = "0" + s;
        try { return System.Convert.FromHexString(s); } catch { throw new SqlServerError(8114, "Error converting data type varchar to varbinary."); }
    }

    static string Frac(long ticks, int scale) => scale <= 0 ? "" : "." + (ticks % TimeSpan.TicksPerSecond).ToString("0000000")[..Math.Min(7, scale)];

    public static string ToStr(object v, int style = 0, SqlType? from = null)
    {
        var inv = CultureInfo.InvariantCulture;
        switch (v)
        {
            case string s: return s;
            case bool b: return b ? "1" : "0";
            case decimal d:
                if (from is { Kind: SqlTypeKind.Money }) return d.ToString("0.00", inv);
                return d.ToString(inv);
            case double x: return FloatStr(x);
            case float f: return FloatStr(f);
            case byte or short or int or long: return System.Convert.ToString(v, inv)!;
            case System.Guid g: return g.ToString().ToUpperInvariant();
            case byte[] bytes:
                return from is { } fb && !IsUni(fb.Kind) ? Encoding.Latin1.GetString(bytes) : Encoding.Unicode.GetString(bytes.Length % 2 == 0 ? bytes : bytes[..^1]);
            case TimeSpan ts:
            {
                int sc = from?.Kind == SqlTypeKind.Time ? from.Scale : 7;
                return new System.DateTime(ts.Ticks).ToString("HH:mm:ss", inv) + Frac(ts.Ticks, sc);
            }
            case System.DateTime dt:
            {
                var k = from?.Kind ?? SqlTypeKind.DateTime2; int sc = from?.Scale ?? 7;
                if (k == SqlTypeKind.Date) return dt.ToString("yyyy-MM-dd", inv);
                if (k == SqlTypeKind.DateTime) return dt.ToString("MMM dd yyyy h:mmtt", inv).Replace(" 0", "  ");
                return dt.ToString("yyyy-MM-dd HH:mm:ss", inv) + Frac(dt.Ticks, sc);
            }
            case DateTimeOffset o:
            {
                int sc = from?.Scale ?? 7;
                var off = (o.Offset < TimeSpan.Zero ? "-" : "+") + o.Offset.ToString(@"hh\:mm", inv);
                return o.DateTime.ToString("yyyy-MM-dd HH:mm:ss", inv) + Frac(o.Ticks, sc) + " " + off;
            }
        }
        return v.ToString() ?? "";
    }

    static string FloatStr(double x)
    {
        // Whole numbers below 1e15 print without an exponent and other values with up to 15
        // significant digits, so 1234567 gives '1234567'. SQL Server's default float-to-string
        // conversion keeps at most six digits and gives '1.23457e+006'.
        if (x == Math.Floor(x) && Math.Abs(x) < 1e15) return x.ToString("0", CultureInfo.InvariantCulture);
        return x.ToString("G15", CultureInfo.InvariantCulture);
    }

    /// <summary>Converts a value for storage into a column/variable of the given type (implicit conversion).</summary>
    public static object? Coerce(object? v, SqlType to, SqlType? from = null) => v == null ? null : Convert(v, to, 0, from);

    /// <summary>
    /// Date and time sizes ignore the scale here: datetime2 always gives 8, time 5 and
    /// datetimeoffset 10. SQL Server gives 6 to 8, 3 to 5 and 8 to 10 bytes for these types
    /// depending on fractional-second precision, for example 6 for datetime2(0).
    /// </summary>
    public static int DataLength(object v, SqlType t) => v switch
    {
        string s => IsUni(t.Kind) || t.Kind == SqlTypeKind.SqlVariant ? s.Length * 2 : Encoding.Latin1.GetByteCount(s),
        byte[] b => b.Length, bool => 1, byte => 1, short => 2, int => 4, long => 8, decimal => t.Precision <= 9 ? 5 : t.Precision <= 19 ? 9 : t.Precision <= 28 ? 13 : 17,
        double => 8, float => 4, System.Guid => 16, System.DateTime => t.Kind == SqlTypeKind.Date ? 3 : 8, DateTimeOffset => 10, TimeSpan => 5, _ => 8
    };
}
