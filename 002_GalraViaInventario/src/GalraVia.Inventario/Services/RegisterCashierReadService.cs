/*
 * Reads cashier-screen data from SQL Server: waitresses with their open-table counts, one
 * waitress's tables, a tab's customer alias, staff portraits, and sale receipts as printable text
 * or as a structured SaleReceipt. Each public method opens its own connection. All except the
 * portrait lookup build their commands through CashierSql.Read and pass it the optional session
 * token. Both receipt methods read a header row and then a product result set from the same
 * procedure, and refuse the sale when line totals minus discount differ from the recorded total.
 * Only then do they run further procedures on that same open connection.
 */
using System.Data;
using System.Text;
using Microsoft.Data.SqlClient;

namespace GalraVia.Inventario.Services;

/// <summary>
/// Holds the connection string and an optional session token; the token goes unchanged to every
/// CashierSql.Read call below.
/// </summary>
public sealed class RegisterCashierReadService(string connectionString, Guid? sessionToken = null)
{
    private readonly string cs = connectionString;
    private readonly Guid? token = sessionToken;

    /// <summary>
    /// Resolves a display name to a staff Id with a direct query, then hands the photo lookup to
    /// ServiceStaffService using the same connection string. If several staff share the name,
    /// ExecuteScalar yields the first row's Id.
    /// </summary>
    public async Task<byte[]?> StaffPortraitAsync(string name, CancellationToken ct = default)
    {
        await using var connection = new SqlConnection(cs);
        await connection.OpenAsync(ct);
        await using var command = new SqlCommand("SELECT Id FROM dbo.ServiceStaff WHERE DisplayName=@Name", connection);
        command.Parameters.Add("@Name", SqlDbType.NVarChar, 100).Value = name;
        // The type pattern covers both a missing row (null) and a DBNull Id, returning null in
        // either case.
        if (await command.ExecuteScalarAsync(ct) is not int id)
            return null;
        return await new ServiceStaffService(cs).GetPhotoAsync(id, ct);
    }

    /// <summary>
    /// Column 0 is the waitress name, column 1 her open-table count, and column 2 a further bigint
    /// passed straight to the constructor.
    /// </summary>
    public async Task<IReadOnlyList<CashierWaitress>> WaitressesAsync(CancellationToken ct = default)
    {
        var rows = new List<CashierWaitress>();
        await using var c = new SqlConnection(cs);
        await c.OpenAsync(ct);
        await using var q = CashierSql.Read(c, "dbo.QuarilioCashierWaitresses", token);
        await using var r = await q.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
        {
            var waitress = r.GetString(0);
            var mesas = r.GetInt64(1);
            // Builds the picker label with singular or plural, e.g. count 1 gives "Ana  •  1 mesa"
            // and count 3 gives "Ana  •  3 mesas".
            rows.Add(new CashierWaitress(waitress, $"{waitress}  •  {mesas} {(mesas == 1 ? "mesa" : "mesas")}", r.GetInt64(2))
            {
                OpenTableCount = mesas
            });
        }
        return rows;
    }

    public async Task<IReadOnlyList<CashierTable>> TablesAsync(string waitress, CancellationToken ct = default)
    {
        // Rejects blank or whitespace names before any connection is opened.
        if (string.IsNullOrWhiteSpace(waitress))
            throw new ArgumentException("Mesera requerida.");
        var rows = new List<CashierTable>();
        await using var c = new SqlConnection(cs);
        await c.OpenAsync(ct);
        await using var q = CashierSql.Read(c, "dbo.QuarilioCashierTables", token);
        q.Parameters.Add("@Waitress", SqlDbType.NVarChar, 100).Value = waitress;
        await using var r = await q.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
        {
            // Column 5 may be NULL and maps to null. IsEmpty is true only when column 6 is zero,
            // and column 7 is read as the payment-requested flag.
            rows.Add(new CashierTable(r.GetInt64(0), r.GetString(1), r.GetString(2), r.GetInt32(3), r.GetDecimal(4), r.IsDBNull(5) ? null : r.GetString(5))
            {
                IsEmpty = r.GetInt64(6) == 0,
                PaymentRequested = r.GetBoolean(7)
            });
        }
        return rows;
    }

    public async Task<string?> CustomerAliasAsync(long tabId, CancellationToken ct = default)
    {
        // Only positive tab ids are queried; zero or negative ids throw before touching the
        // database.
        if (tabId <= 0)
            throw new ArgumentOutOfRangeException(nameof(tabId));
        await using var c = new SqlConnection(cs);
        await c.OpenAsync(ct);
        await using var q = CashierSql.Read(c, "dbo.QuarilioCashierAlias", token);
        q.Parameters.Add("@TabId", SqlDbType.BigInt).Value = tabId;
        // Returns null when the procedure produces no row.
        return (string?)await q.ExecuteScalarAsync(ct);
    }

    /// <summary>
    /// Formats a plain-text receipt: header fields, one two-line block per product, a totals
    /// section, and then branding wrapped around the result.
    /// </summary>
    public async Task<string> ReceiptAsync(long saleId, CancellationToken ct = default)
    {
        if (saleId <= 0)
            throw new ArgumentOutOfRangeException(nameof(saleId));
        await using var c = new SqlConnection(cs);
        await c.OpenAsync(ct);
        // The body is built inside its own using block so the receipt reader is closed before the
        // branding command runs. A connection without multiple active result sets cannot run a
        // second command while a reader is still open.
        string body;
        await using (var q = CashierSql.Read(c, "dbo.QuarilioCashierReadReceipt", token))
        {
            q.Parameters.Add("@SaleId", SqlDbType.BigInt).Value = saleId;
            await using var r = await q.ExecuteReaderAsync(ct);
            if (!await r.ReadAsync(ct))
                throw new InvalidOperationException("Venta no encontrada.");
            // A NULL table means a bar sale shown as "Barra". An alias is appended to it, e.g.
            // "Mesa 4, Luis".
            var table = r.IsDBNull(3) ? "Barra" : r.GetString(3);
            var alias = ReadReceiptAlias(r);
            if (!string.IsNullOrWhiteSpace(alias))
                table += $", {alias}";
            var total = r.GetDecimal(6);
            var paid = r.GetDecimal(7);
            var shift = r.IsDBNull(8) ? "—" : r.GetInt64(8).ToString();
            // The discount column is optional: it is read only when the procedure returns more
            // than nine columns, otherwise it is zero.
            var discount = r.FieldCount > 9 ? r.GetDecimal(9) : 0m;
            var receipt = $"""
VENTA #{r.GetInt64(0)}
Fecha UTC: {r.GetDateTime(1):yyyy-MM-dd HH:mm}
Cajero: {r.GetInt32(2)}
{table}
Mesera: {(r.IsDBNull(4) ? "Sin asignar" : r.GetString(4))}
Forma de pago: {r.GetString(5)}
Turno: {shift}
""";
            // The product lines must arrive as a second result set; a missing set throws instead
            // of printing a receipt with no lines.
            if (!await r.NextResultAsync(ct))
                throw new InvalidOperationException("Falta el detalle de productos del comprobante.");
            var lines = new StringBuilder();
            var subtotal = 0m;
            var count = 0;
            var missingSnapshot = false;
            while (await r.ReadAsync(ct))
            {
                var name = r.GetString(1);
                // A false flag in column 6 marks the line name with " *" and adds the footnote
                // under the totals.
                var snapshot = r.GetBoolean(6);
                if (!snapshot)
                    missingSnapshot = true;
                var quantity = r.GetInt32(2);
                var price = r.GetDecimal(4);
                var lineTotal = r.GetDecimal(5);
                lines.AppendLine($"{quantity} x {name}{(snapshot ? "" : " *")}  @ {price:N2}");
                lines.AppendLine($"                     {lineTotal:N2}");
                subtotal += lineTotal;
                count++;
            }
            // The check uses exact decimal equality. For lines of 30.00 and 20.00 with a 5.00
            // discount, the total must be exactly 45.00. Any difference, or a sale with no lines,
            // throws so that a wrong receipt is never printed.
            if (count == 0 || subtotal - discount != total)
                throw new InvalidOperationException("Las líneas de la venta no concuerdan con su subtotal. Revisar antes de imprimir.");
            // The SUBTOTAL and DESCUENTO lines appear only when the discount is above zero.
            body = $"""
{receipt}
------------------------
{lines.ToString().TrimEnd()}
------------------------{(discount > 0 ? $"\nSUBTOTAL: ${subtotal:N2}\nDESCUENTO: -${discount:N2}" : "")}
TOTAL REGISTRADO: ${total:N2}
RECIBIDO: ${paid:N2}{(missingSnapshot ? "\n* Nombre actual del catálogo: nombre original no registrado." : "")}
""";
        }
        // Runs after the first reader is disposed. An empty address, phone or footer is left out
        // so the receipt has no blank lines.
        await using var branding = CashierSql.Read(c, "dbo.QuarilioCashierReadBranding", token);
        branding.Parameters.Add("@SaleId", SqlDbType.BigInt).Value = saleId;
        await using var row = await branding.ExecuteReaderAsync(ct);
        if (!await row.ReadAsync(ct))
            throw new InvalidOperationException("Falta la información del comprobante.");
        var business = row.GetString(0);
        var address = row.GetString(1);
        var phone = row.GetString(2);
        var footer = row.GetString(3);

        return $"""
{business}{(address.Length == 0 ? "" : $"\n{address}")}{(phone.Length == 0 ? "" : $"\n{phone}")}
------------------------
{body}{(footer.Length == 0 ? "" : $"\n------------------------\n{footer}")}
""";
    }

    /// <summary>
    /// Reads the same header and line data as ReceiptAsync and applies the same total check. It
    /// then runs branding, payment-amount and logo procedures one after another on one connection,
    /// and returns everything as a SaleReceipt.
    /// </summary>
    public async Task<SaleReceipt> ReceiptDetailsAsync(long saleId, CancellationToken ct = default)
    {
        if (saleId <= 0)
            throw new ArgumentOutOfRangeException(nameof(saleId));
        await using var c = new SqlConnection(cs);
        await c.OpenAsync(ct);
        string? table;
        string staff;
        string method;
        string? alias;
        List<ReceiptProduct> products;
        long id;
        DateTime created;
        int cashier;
        decimal total, paid, discount;
        long? shift;
        await using (var q = CashierSql.Read(c, "dbo.QuarilioCashierReadReceipt", token))
        {
            products = new();
            q.Parameters.Add("@SaleId", SqlDbType.BigInt).Value = saleId;
            await using var receipt = await q.ExecuteReaderAsync(ct);
            if (!await receipt.ReadAsync(ct))
                throw new InvalidOperationException("Venta no encontrada.");
            id = receipt.GetInt64(0);
            // The stored time is tagged as UTC, matching the "Fecha UTC" label of the text
            // receipt.
            created = DateTime.SpecifyKind(receipt.GetDateTime(1), DateTimeKind.Utc);
            cashier = receipt.GetInt32(2);
            table = receipt.IsDBNull(3) ? "Barra" : receipt.GetString(3);
            staff = receipt.IsDBNull(4) ? "Sin asignar" : receipt.GetString(4);
            method = receipt.GetString(5);
            total = receipt.GetDecimal(6);
            paid = receipt.GetDecimal(7);
            // A missing shift stays null here, where the text receipt shows "—".
            shift = receipt.IsDBNull(8) ? null : receipt.GetInt64(8);
            discount = receipt.FieldCount > 9 ? receipt.GetDecimal(9) : 0m;
            alias = ReadReceiptAlias(receipt);
            if (!await receipt.NextResultAsync(ct))
                throw new InvalidOperationException("Falta el detalle del recibo.");
            while (await receipt.ReadAsync(ct))
                products.Add(new ReceiptProduct(receipt.GetString(1), receipt.GetInt32(2), receipt.GetDecimal(3), receipt.GetDecimal(4), receipt.GetDecimal(5), receipt.GetBoolean(6)));
        }
        // Same rule as the text receipt, checked after the reader is closed: at least one product,
        // and the line totals minus discount must equal the total.
        if (products.Count == 0 || products.Sum(p => p.Total) - discount != total)
            throw new InvalidOperationException("El detalle no coincide con el total registrado. Revisa la venta antes de imprimir.");
        string business, address, phone, footer;
        await using (var brand = CashierSql.Read(c, "dbo.QuarilioCashierReadBranding", token))
        {
            brand.Parameters.Add("@SaleId", SqlDbType.BigInt).Value = saleId;
            await using var row = await brand.ExecuteReaderAsync(ct);
            if (!await row.ReadAsync(ct))
                throw new InvalidOperationException("Falta la información del establecimiento en la venta.");
            business = row.GetString(0);
            address = row.GetString(1);
            phone = row.GetString(2);
            footer = row.GetString(3);
        }
        decimal cash, card, zelle;
        string? zelleRef;
        string cashierName;
        await using (var amounts = CashierSql.Read(c, "dbo.QuarilioCashierReceiptAmounts", token))
        {
            // This procedure and the logo procedure take the sale id under @id, not @SaleId.
            amounts.Parameters.Add("@id", SqlDbType.BigInt).Value = saleId;
            await using var d = await amounts.ExecuteReaderAsync(ct);
            if (!await d.ReadAsync(ct))
                throw new InvalidOperationException("Venta no encontrada.");
            cash = d.GetDecimal(0);
            card = d.GetDecimal(1);
            // Column order is 0 cash, 1 card, 2 cashier name, 3 Zelle amount and 4 Zelle
            // reference. A NULL name falls back to "Cajero #" plus the numeric cashier id.
            zelle = d.GetDecimal(3);
            zelleRef = d.IsDBNull(4) ? null : d.GetString(4);
            cashierName = d.IsDBNull(2) ? $"Cajero #{cashier}" : d.GetString(2);
        }
        byte[]? logo;
        await using (var logoCmd = CashierSql.Read(c, "dbo.QuarilioCashierReceiptLogo", token))
        {
            logoCmd.Parameters.AddWithValue("@id", saleId);
            // The as cast gives null both when no row comes back and when the value is DBNull, so
            // Logo is null when no image is stored.
            logo = await logoCmd.ExecuteScalarAsync(ct) as byte[];
        }
        return new SaleReceipt(id, created, cashier, cashierName, table, staff, method, total, paid, shift,
            cash, card, business, address, phone, footer, products)
        {
            Logo = logo,
            ZelleAmount = zelle,
            ZelleReference = zelleRef,
            DiscountAmount = discount,
            CustomerAlias = alias
        };
    }
    /// <summary>
    /// The alias is an optional eleventh column. It is null when the procedure returns ten or fewer
    /// columns or when the value is NULL; both receipt methods share this rule.
    /// </summary>
    private static string? ReadReceiptAlias(SqlDataReader receipt) =>
        receipt.FieldCount > 10 && !receipt.IsDBNull(10) ? receipt.GetString(10) : null;
}
