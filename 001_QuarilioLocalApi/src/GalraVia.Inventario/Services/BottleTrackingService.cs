/*
 * Looks up, previews and records returns of individually barcoded bottles, each through one SQL
 * Server stored procedure. The history of returns comes back in a time range, and refundable sales
 * come back as picker labels. A scanned code can be matched against a closed sale or an open tab,
 * and a return can be committed on an open tab. Each method opens and disposes its own connection.
 * The only state shared between methods is the connection string and an optional session token.
 * The trimmed code that MatchOpenAsync stores in its result is the code that ReturnOpenAsync later
 * sends back.
 */
using Microsoft.Data.SqlClient;
using System.Data;

namespace GalraVia.Inventario.Services;

public sealed record BottleReturnHistory(
    DateTime Date,
    string Cashier,
    string Staff,
    string Account,
    string Product,
    string Barcode,
    decimal Amount,
    string Reason);

public sealed class BottleTrackingService
{
    private readonly string connection;
    /// <summary>
    /// When null, HistoryAsync and ReturnOpenAsync read ApplicationSession.Token on each call,
    /// while the other methods pass the null through to CashierSql.Read.
    /// </summary>
    private readonly Guid? sessionToken;

    public BottleTrackingService(string connectionString, Guid? sessionToken = null)
    {
        connection = connectionString;
        this.sessionToken = sessionToken;
    }

    public async Task<IReadOnlyList<BottleReturnHistory>> HistoryAsync(DateTime fromUtc, DateTime toUtc)
    {
        using var db = new SqlConnection(connection);
        await db.OpenAsync();
        using var q = new SqlCommand("dbo.QuarilioBarcodeReturnHistory", db)
        { CommandType = CommandType.StoredProcedure };
        q.Parameters.Add("@SessionToken", SqlDbType.UniqueIdentifier).Value = sessionToken ?? ApplicationSession.Token;
        q.Parameters.Add("@FromUtc", SqlDbType.DateTime2).Value = fromUtc;
        q.Parameters.Add("@ToUtc", SqlDbType.DateTime2).Value = toUtc;
        using var r = await q.ExecuteReaderAsync();
        var rows = new List<BottleReturnHistory>();
        // Every text column is read with GetString without a null check, so a NULL in any of them
        // ends the read with an exception.
        while (await r.ReadAsync())
            rows.Add(new(DateTime.SpecifyKind(r.GetDateTime(0), DateTimeKind.Utc).ToLocalTime(),
                r.GetString(1), r.GetString(2), r.GetString(3), r.GetString(4),
                r.GetString(5), r.GetDecimal(6), r.GetString(7)));
        return rows;
    }

    /// <summary>
    /// A null input becomes empty and so fails the length check. Otherwise " ab-12 " becomes
    /// "AB-12", and the 80-character limit matches the NVarChar(80) code parameters.
    /// </summary>
    public static string NormalizeCode(string? input)
    {
        string c = input?.Trim().ToUpperInvariant() ?? "";
        // Uppercasing runs before this check, so lowercase ASCII passes, but any non-ASCII letter,
        // such as one with an accent, is rejected.
        if (c.Length < 4
            || c.Length > 80
            || c.Any(ch => !(char.IsAsciiLetterUpper(ch) || char.IsAsciiDigit(ch)
                || ch is '_' or '-' or '.')))
            throw new ArgumentException("Escanea un código individual válido, de 4 a 80 caracteres.");
        return c;
    }

    public async Task<IReadOnlyList<BottleSaleChoice>> SalesAsync(long? invoice = null)
    {
        using var db = new SqlConnection(connection);
        await db.OpenAsync();
        using var q = CashierSql.Read(db, "dbo.QuarilioCashierRefundSales", sessionToken);
        // A null invoice is sent as DBNull.
        q.Parameters.Add("@invoice", SqlDbType.BigInt).Value = (object?)invoice ?? DBNull.Value;
        using var r = await q.ExecuteReaderAsync();
        var sales = new List<BottleSaleChoice>();
        while (await r.ReadAsync())
            sales.Add(new(r.GetInt64(0), $"{(r.IsDBNull(1) ? "Barra" : r.GetString(1))} · Venta #{r.GetInt64(0)} · {DateTime.SpecifyKind(r.GetDateTime(2), DateTimeKind.Utc).ToLocalTime():g} · ${r.GetDecimal(3):N2}"));
        return sales;
    }

    public async Task<RefundableBottle?> MatchAsync(long sale, string input)
    {
        // The code is only trimmed, not passed through NormalizeCode, so case and characters reach
        // the procedure as scanned.
        string code = input.Trim();
        using var db = new SqlConnection(connection);
        await db.OpenAsync();
        using var q = CashierSql.Read(db, "dbo.QuarilioCashierMatchBottle", sessionToken);
        q.Parameters.Add("@sale", SqlDbType.BigInt).Value = sale;
        q.Parameters.Add("@code", SqlDbType.NVarChar, 80).Value = code;
        using var r = await q.ExecuteReaderAsync();
        // Only the first row is read, and a missing row yields null.
        return await r.ReadAsync()
            ? new(code, r.GetString(1), r.GetDecimal(0), r.GetDecimal(2),
                r.GetDecimal(3), r.GetDecimal(4), r.GetInt64(5))
            : null;
    }

    public async Task<RefundableBottle?> MatchOpenAsync(long tabId, string input)
    {
        string code = input.Trim();
        using var db = new SqlConnection(connection);
        await db.OpenAsync();
        using var q = CashierSql.Read(db, "dbo.QuarilioPreviewOpenBarcodeReturn", sessionToken);
        q.Parameters.Add("@TabId", SqlDbType.BigInt).Value = tabId;
        q.Parameters.Add("@Code", SqlDbType.NVarChar, 80).Value = code;
        using var r = await q.ExecuteReaderAsync();
        return await r.ReadAsync()
            ? new(code, r.GetString(0), r.GetDecimal(1), 0, 0, 0, r.GetInt64(2))
            : null;
    }

    public async Task ReturnOpenAsync(Guid key, RegisterTab tab, RefundableBottle bottle,
        string condition, string reason, long shift)
    {
        using var db = new SqlConnection(connection);
        await db.OpenAsync();
        using var q = new SqlCommand("dbo.QuarilioReturnOpenBarcode", db)
        { CommandType = CommandType.StoredProcedure };
        q.Parameters.Add("@OperationKey", SqlDbType.UniqueIdentifier).Value = key;
        q.Parameters.Add("@TabId", SqlDbType.BigInt).Value = tab.Id;
        // The tab's version goes along with the operation key, so the procedure can compare it
        // with the current one.
        q.Parameters.Add("@ExpectedVersion", SqlDbType.Int).Value = tab.Version;
        q.Parameters.Add("@Code", SqlDbType.NVarChar, 80).Value = bottle.Code;
        q.Parameters.Add("@LineId", SqlDbType.BigInt).Value = bottle.LineId;
        // Precision and scale are set one by one to declare decimal(18,2), since this Add overload
        // takes only the type.
        q.Parameters.Add("@Amount", SqlDbType.Decimal).Precision = 18;
        q.Parameters["@Amount"].Scale = 2;
        q.Parameters["@Amount"].Value = bottle.Price;
        q.Parameters.Add("@Condition", SqlDbType.NVarChar, 12).Value = condition;
        q.Parameters.Add("@Reason", SqlDbType.NVarChar, 400).Value = reason;
        q.Parameters.Add("@ShiftId", SqlDbType.BigInt).Value = shift;
        q.Parameters.Add("@SessionToken", SqlDbType.UniqueIdentifier).Value = sessionToken ?? ApplicationSession.Token;
        // No result is read, and any error raised by the procedure surfaces here as an exception.
        await q.ExecuteNonQueryAsync();
    }
}
