/*
 * Builds a sales report for one administrator and period from SQL Server stored procedures.
 * ReadAsync reads one multi-result procedure in a fixed order of result sets. It then runs a
 * second procedure on the same connection for the logo and Zelle amounts, and merges those amounts
 * into the summary and daily rows. DiscountsAsync opens its own connection from the connection
 * string and returns a separate discount list.
 */
namespace GalraVia.Inventario.Services;

using System.Data;
using System.Threading;
using Microsoft.Data.SqlClient;

public sealed record ReportBundle(DateTime FromUtc,DateTime ToUtc,ReportSummary Summary,IReadOnlyList<ReportDay> Days,
    IReadOnlyList<ReportProduct> Products,IReadOnlyList<ReportCashier> Cashiers,IReadOnlyList<ReportShift> Shifts,
    IReadOnlyList<ReportCommission> Commissions,IReadOnlyList<ReportTip> Tips,ReportWarnings Warnings) {public byte[]? BusinessLogo {get;init;}}

/// <summary>
/// When sessionToken is null, DiscountsAsync sends ApplicationSession.Token instead, while
/// ReadAsync hands the null on to ServiceStaffService.
/// </summary>
public sealed class ReportsService(string connectionString,Guid? sessionToken=null)
{
    public async Task<IReadOnlyList<ReportDiscount>> DiscountsAsync(DateTime fromUtc,DateTime toUtc,CancellationToken ct=default)
    {
        var rows=new List<ReportDiscount>();
        await using var c=new SqlConnection(connectionString);
        await c.OpenAsync(ct);
        await using var q=new SqlCommand("dbo.QuarilioDiscountHistory",c){CommandType=CommandType.StoredProcedure};
        q.Parameters.Add("@SessionToken",SqlDbType.UniqueIdentifier).Value=sessionToken??ApplicationSession.Token;
        q.Parameters.Add("@FromUtc",SqlDbType.DateTime2).Value=fromUtc;
        q.Parameters.Add("@ToUtc",SqlDbType.DateTime2).Value=toUtc;
        // Each row's timestamp is marked as UTC and converted to local time. A null third column
        // is reported as "Barra".
        await using var r=await q.ExecuteReaderAsync(ct);
        while(await r.ReadAsync(ct))rows.Add(new(DateTime.SpecifyKind(r.GetDateTime(0),DateTimeKind.Utc).ToLocalTime(),r.GetInt64(1),r.IsDBNull(2)?"Barra":r.GetString(2),r.GetString(3),r.GetDecimal(4),r.GetDecimal(5),r.GetDecimal(6)));
        return rows;
    }

    public async Task<ReportBundle> ReadAsync(int administratorId,DateTime fromUtc,DateTime toUtc,CancellationToken ct=default)
    {
        // The period must be non-empty and at most 366 days long, so a span of 366 days plus one
        // hour is rejected.
        if(administratorId<=0||fromUtc>=toUtc||(toUtc-fromUtc).TotalDays>366)throw new ArgumentException("Administrador y periodo de 366 dias como maximo requeridos.");
        var staff=new ServiceStaffService(connectionString,sessionToken);
        // The staff service opens the connection for the "module.reportes" module. It is disposed
        // when this method returns.
        await using var c=await staff.OpenReportConnectionAsync(administratorId,ct,"module.reportes");
        await using var cmd=new SqlCommand("dbo.QuarilioReportsRead",c){CommandType=CommandType.StoredProcedure,CommandTimeout=90};
        cmd.Parameters.Add("@AdminUserId",SqlDbType.Int).Value=administratorId;
        cmd.Parameters.Add("@FromUtc",SqlDbType.DateTime2).Value=fromUtc;
        cmd.Parameters.Add("@ToUtc",SqlDbType.DateTime2).Value=toUtc;
        // The same local zone id goes to both procedures, so the daily keys of the Zelle rows can
        // line up with ReportDay.LocalDay.
        var timeZone=TimeZoneInfo.Local.Id;
        cmd.Parameters.Add("@TimeZone",SqlDbType.NVarChar,128).Value=timeZone;
        await using var r=await cmd.ExecuteReaderAsync(ct);

        // The first result set must hold at least one row, the establishment summary, or the
        // report fails.
        if(!await r.ReadAsync(ct))throw new InvalidOperationException("No se encontro la configuracion del establecimiento.");
        var summary=new ReportSummary(r.GetString(0),r.GetInt64(1),r.GetDecimal(2),r.GetDecimal(3),r.GetDecimal(4),r.GetDecimal(5),r.GetDecimal(6),r.GetInt64(7))
        {
            Discounts=r.GetDecimal(8)
        };

        // The result sets are read strictly in order. Any missing set throws instead of shifting
        // later data into the wrong lists.
        if(!await r.NextResultAsync(ct))throw new InvalidOperationException("Falta la serie diaria del reporte.");
        var days=new List<ReportDay>();
        while(await r.ReadAsync(ct))days.Add(new(r.GetDateTime(0),r.GetInt64(1),r.GetDecimal(2),r.GetDecimal(3),r.GetDecimal(4),r.GetDecimal(5),r.GetDecimal(6))
        {
            Discounts=r.GetDecimal(7)
        });

        if(!await r.NextResultAsync(ct))throw new InvalidOperationException("Falta la clasificacion de productos.");
        var products=new List<ReportProduct>();
        while(await r.ReadAsync(ct))products.Add(new(r.GetInt32(0),r.GetString(1),r.GetInt64(2),r.GetDecimal(3),r.GetInt64(4)));
        // BarWidth scales units against the best seller up to 265. With a maximum of 30 units, a
        // product with 10 units gets 88.3. An empty list, or a maximum of 0, gives width 0.
        var max=products.Count==0?0:products.Max(x=>x.Units);
        var ranked=products.Select(x=>x with{BarWidth=max>0?Math.Round(265d*x.Units/max,1):0}).ToArray();

        if(!await r.NextResultAsync(ct))throw new InvalidOperationException("Falta el desglose por cajero.");
        var cashiers=new List<ReportCashier>();
        while(await r.ReadAsync(ct))cashiers.Add(new(r.GetInt32(0),r.GetString(1),r.GetInt64(2),r.GetDecimal(3),r.GetDecimal(4),r.GetDecimal(5))
        {
            Discounts=r.GetDecimal(6)
        });

        if(!await r.NextResultAsync(ct))throw new InvalidOperationException("Falta la consulta de cierres.");
        var shifts=new List<ReportShift>();
        // Columns 3 and 5 to 7 may be null, for example a shift with no end time, and they stay
        // null in the record.
        while(await r.ReadAsync(ct))shifts.Add(new(r.GetInt64(0),r.GetString(1),r.GetDateTime(2),r.IsDBNull(3)?null:r.GetDateTime(3),r.GetDecimal(4),
            r.IsDBNull(5)?null:r.GetDecimal(5),r.IsDBNull(6)?null:r.GetDecimal(6),r.IsDBNull(7)?null:r.GetDecimal(7)));

        if(!await r.NextResultAsync(ct))throw new InvalidOperationException("Faltan las comisiones.");
        var commissions=new List<ReportCommission>();
        while(await r.ReadAsync(ct))commissions.Add(new(r.GetInt32(0),r.GetString(1),r.GetDecimal(2),r.GetDecimal(3)));

        if(!await r.NextResultAsync(ct))throw new InvalidOperationException("Faltan las propinas externas.");
        var tips=new List<ReportTip>();
        while(await r.ReadAsync(ct))tips.Add(new(r.GetInt32(0),r.GetString(1),r.GetDecimal(2)));

        // The integrity set must exist and have a row.
        if(!await r.NextResultAsync(ct)||!await r.ReadAsync(ct))throw new InvalidOperationException("Faltan los indicadores de integridad.");
        var warnings=new ReportWarnings(r.GetInt64(0),r.GetInt64(1));
        // The reader is closed so that the second command can run on the same connection.
        await r.CloseAsync();

        await using var zq=new SqlCommand("dbo.QuarilioReportBrandingAndZelle",c){CommandType=CommandType.StoredProcedure};
        zq.Parameters.AddWithValue("@AdminUserId",administratorId);
        zq.Parameters.AddWithValue("@FromUtc",fromUtc);
        zq.Parameters.AddWithValue("@ToUtc",toUtc);
        zq.Parameters.Add("@TimeZone",SqlDbType.NVarChar,128).Value=timeZone;
        var zelleDays=new Dictionary<DateTime,decimal>();
        byte[]? logo=null;
        await using(var zr=await zq.ExecuteReaderAsync(ct))
        {
            // The logo is optional: with no row or a null value, it stays null.
            if(await zr.ReadAsync(ct)&&!zr.IsDBNull(0))logo=(byte[])zr[0];
            if(!await zr.NextResultAsync(ct))throw new InvalidOperationException("No se recibió el detalle de Zelle.");
            while(await zr.ReadAsync(ct))
            {
                var d=zr.GetDateTime(0);
                // Amounts that share a date are added together into one entry.
                zelleDays[d]=zelleDays.GetValueOrDefault(d)+zr.GetDecimal(1);
            }
        }
        // The summary takes the Zelle total over every returned date, including dates that have no
        // daily row.
        summary=summary with{NetZelle=zelleDays.Values.Sum()};
        // A day with no Zelle entry gets 0.
        days=days.Select(d=>d with{NetZelle=zelleDays.GetValueOrDefault(d.LocalDay)}).ToList();

        return new(fromUtc,toUtc,summary,days,ranked,cashiers,shifts,commissions,tips,warnings){BusinessLogo=logo};
    }
}
