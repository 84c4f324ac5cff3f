/*
 * Builds WPF flow documents for thermal-printer slips in three forms: a paid sale receipt, a
 * pending table account that is not proof of payment, and a register shift closing summary. Each
 * public Create overload starts from CreateHeader, which checks the width and fixes page size,
 * padding, font and the optional logo and business name. The overload then appends paragraphs,
 * horizontal rules and two- or four-column tables. The page width picked there decides, through
 * CompactWidth, whether facts and product lines are stacked as paragraphs or laid out in tables.
 * Every amount is formatted by Money, and every label goes through QuarilioLanguage.Text except
 * the few literal ones.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Controls;
using System.Windows.Media;
using System;
using GalraVia.Inventario.Services;

namespace GalraVia.Inventario.UI;

public static class ThermalReceiptDocument
{
    /// <summary>
    /// Lowest page width CreateHeader accepts; any smaller value makes every Create overload throw.
    /// </summary>
    internal const double MinimumWidth = 140;
    /// <summary>
    /// Page widths below this switch the sale facts and product lines to stacked paragraphs.
    /// AmountLine also stops enlarging the bold total font below it.
    /// </summary>
    private const double CompactWidth = 235;

    // Every money amount on the receipt passes through here, so the whole receipt
    // shares one set of decimal separators regardless of the operator's locale.
    private static string Money(decimal amount) =>
        amount.ToString("0.00", CultureInfo.InvariantCulture);

    /// <summary>
    /// Builds every text paragraph on the slips. KeepTogether stops one paragraph from being split
    /// across a page break.
    /// </summary>
    private static Paragraph Text(string value, double size = 11,
                                  bool bold = false,
                                  TextAlignment alignment = TextAlignment.Left) => new(new Run(value))
    {
        FontSize = size,
        FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
        TextAlignment = alignment,
        Margin = new Thickness(0, 1, 0, 1),
        KeepTogether = true
    };

    /// <summary>
    /// A Border with only a bottom edge draws a thin horizontal line. It is wrapped in a
    /// BlockUIContainer because a FlowDocument only holds blocks.
    /// </summary>
    private static void Rule(FlowDocument document)
    {
        Border rule = new()
        {
            BorderBrush = Brushes.Black,
            BorderThickness = new Thickness(0, 0, 0, 0.6),
            Margin = new Thickness(0, 7, 0, 7)
        };
        document.Blocks.Add(new BlockUIContainer(rule));
    }

    /// <summary>
    /// The 2-unit right padding keeps right-aligned amounts from running into the next column.
    /// </summary>
    private static TableCell Cell(string value, bool bold = false,
                                  TextAlignment align = TextAlignment.Left,
                                  double size = 11) => new(Text(value, size, bold, align))
    {
        Padding = new Thickness(0, 3, 2, 3)
    };

    /// <summary>
    /// The product lines, the discount and the stored total must agree before anything is drawn.
    /// For example, lines of 10.00 and 5.50 with a 1.50 discount need a total of 14.00. An empty
    /// product list also throws.
    /// </summary>
    public static FlowDocument Create(SaleReceipt receipt, double width)
    {
        if (receipt.Products.Count == 0 || receipt.Products.Sum(p => p.Total) - receipt.DiscountAmount != receipt.Total)
            throw new InvalidOperationException("El detalle del recibo no coincide con la venta.");
        // From here on the layout checks read document.PageWidth, which CreateHeader set from
        // width after range-checking it.
        FlowDocument document = CreateHeader(receipt.Business, receipt.Logo, width);
        if (!string.IsNullOrWhiteSpace(receipt.Address))
            document.Blocks.Add(Text(receipt.Address, 11, false, TextAlignment.Center));
        if (!string.IsNullOrWhiteSpace(receipt.Phone))
            document.Blocks.Add(Text("Tel: " + receipt.Phone, 11, false, TextAlignment.Center));
        Rule(document);
        // Date and time are printed in the local time of the machine that builds the receipt.
        DateTime time = receipt.CreatedUtc.ToLocalTime();
        // The table caption and an optional customer alias share one line, as in "caption, alias".
        string where = TableCaption.Format(receipt.Table);
        if (!string.IsNullOrWhiteSpace(receipt.CustomerAlias))
            where += ", " + receipt.CustomerAlias;

        // On narrow receipts every fact is its own paragraph so long values wrap
        // to the column width; wider receipts keep the two-column grid.
        bool compact = document.PageWidth < CompactWidth;
        if (compact)
        {
            document.Blocks.Add(Text(QuarilioLanguage.Text("RECIBO: ") + receipt.Id.ToString("D6"), 11, false, TextAlignment.Left));
            document.Blocks.Add(Text(QuarilioLanguage.Text("FECHA: ") + time.ToString(QuarilioLanguage.IsEnglish ? "MM/dd/yyyy" : "dd/MM/yyyy"), 11, false, TextAlignment.Left));
            document.Blocks.Add(Text(QuarilioLanguage.Text("HORA: ") + time.ToString("HH:mm:ss"), 11, false, TextAlignment.Left));
            document.Blocks.Add(Text(QuarilioLanguage.Text("TURNO: ") + (receipt.ShiftId?.ToString("D2") ?? "—"), 11, false, TextAlignment.Left));
            document.Blocks.Add(Text(QuarilioLanguage.Text("CAJERO: ") + receipt.CashierName, 11, false, TextAlignment.Left));
            document.Blocks.Add(Text(QuarilioLanguage.Text("ATENDIÓ: ") + receipt.Staff, 11, false, TextAlignment.Left));
            document.Blocks.Add(Text(where, 11, false, TextAlignment.Left));
        }
        else
        {
            Table meta = new() { CellSpacing = 0, Margin = new Thickness(0) };
            // Column widths are taken from the page width minus the 8-unit padding on each side.
            // At width 300 this gives 284 × 0.52 = 147.68 and 284 × 0.48 = 136.32.
            meta.Columns.Add(new TableColumn { Width = new GridLength((width - 16) * 0.52) });
            meta.Columns.Add(new TableColumn { Width = new GridLength((width - 16) * 0.48) });
            TableRowGroup metadata = new();
            // Local helper that adds a left/right pair to the metadata row group it captures. That
            // group is already attached to the table, so rows added later still show.
            void Meta(string left, string right)
            {
                TableRow row = new();
                row.Cells.Add(Cell(left, false, TextAlignment.Left, 11));
                row.Cells.Add(Cell(right, false, TextAlignment.Right, 11));
                metadata.Rows.Add(row);
            }
            meta.RowGroups.Add(metadata);
            Meta(QuarilioLanguage.Text("RECIBO: ") + receipt.Id.ToString("D6"), QuarilioLanguage.Text("FECHA: ") + time.ToString(QuarilioLanguage.IsEnglish ? "MM/dd/yyyy" : "dd/MM/yyyy"));
            Meta(QuarilioLanguage.Text("TURNO: ") + (receipt.ShiftId?.ToString("D2") ?? "—"), QuarilioLanguage.Text("HORA: ") + time.ToString("HH:mm:ss"));
            TableRow cashierRow = new();
            // Cashier, staff and location rows span both columns so long values get the full
            // width.
            cashierRow.Cells.Add(new TableCell(Text(QuarilioLanguage.Text("CAJERO: ") + receipt.CashierName, 11)) { ColumnSpan = 2, Padding = new Thickness(0, 2, 0, 2) });
            metadata.Rows.Add(cashierRow);
            TableRow staffRow = new();
            staffRow.Cells.Add(new TableCell(Text(QuarilioLanguage.Text("ATENDIÓ: ") + receipt.Staff, 11)) { ColumnSpan = 2, Padding = new Thickness(0, 2, 0, 2) });
            metadata.Rows.Add(staffRow);
            TableRow tableRow = new();
            tableRow.Cells.Add(new TableCell(Text(where, 11)) { ColumnSpan = 2, Padding = new Thickness(0, 2, 0, 2) });
            metadata.Rows.Add(tableRow);
            document.Blocks.Add(meta);
        }

        Rule(document);
        // Each description is the item name, plus " *" when no name snapshot was kept, plus a
        // serving size when one is set. For example, 350.5 ml prints as " · 350.5 ml" and 350 ml
        // as " · 350 ml".
        AddProducts(document, receipt.Products.Select(item =>
            (item.Quantity, item.Name + (item.HasNameSnapshot ? "" : " *") +
            (item.ServingMl > 0 ? $" · {item.ServingMl:0.###} ml" : ""), item.UnitPrice, item.Total)));
        // The 60/40 amount grid lines up the subtotal, discount and total labels with their
        // right-aligned values.
        Table amounts = new() { CellSpacing = 0, Margin = new Thickness(0) };
        amounts.Columns.Add(new TableColumn { Width = new GridLength((width - 16) * 0.6) });
        amounts.Columns.Add(new TableColumn { Width = new GridLength((width - 16) * 0.4) });
        TableRowGroup amountRows = new();
        amounts.RowGroups.Add(amountRows);
        // The subtotal is rebuilt as total plus discount. Because of the check at the top, it
        // equals the sum of the product lines: 14.00 + 1.50 = 15.50.
        AmountLine("SUBTOTAL:", receipt.Total + receipt.DiscountAmount, false, amountRows, width);
        // The discount row is printed as a negative amount and only when a discount exists.
        if (receipt.DiscountAmount > 0) AmountLine(QuarilioLanguage.Text("DESCUENTO:"), -receipt.DiscountAmount, false, amountRows, width);
        AmountLine("TOTAL:", receipt.Total, true, amountRows, width);
        document.Blocks.Add(amounts);
        Rule(document);
        document.Blocks.Add(Text(QuarilioLanguage.Text("PAGO: ") + QuarilioLanguage.Text(receipt.PaymentMethod), 11, false, TextAlignment.Left));
        // This table is created here but added to the document only after the Zelle reference
        // paragraph. So the reference prints under the payment line and above the amount rows.
        Table method = new() { CellSpacing = 0, Margin = new Thickness(0) };
        method.Columns.Add(new TableColumn { Width = new GridLength((width - 16) * 0.6) });
        method.Columns.Add(new TableColumn { Width = new GridLength((width - 16) * 0.4) });
        TableRowGroup methodRows = new();
        method.RowGroups.Add(methodRows);
        // The cash, card and Zelle split lines are printed only for this exact payment-method
        // code.
        if (receipt.PaymentMethod == "MIXTO")
        {
            PaidLine(QuarilioLanguage.Text("EFECTIVO:"), receipt.CashAmount, methodRows, width);
            PaidLine(QuarilioLanguage.Text("TARJETA:"), receipt.CardAmount, methodRows, width);
            PaidLine("ZELLE:", receipt.ZelleAmount, methodRows, width);
        }
        if (!string.IsNullOrWhiteSpace(receipt.ZelleReference))
            document.Blocks.Add(Text(QuarilioLanguage.Text("REF. ZELLE: ") + receipt.ZelleReference, 11, false, TextAlignment.Left));
        // The received and change lines are printed for every payment method.
        PaidLine(QuarilioLanguage.Text("RECIBIDO:"), receipt.Paid, methodRows, width);
        PaidLine(QuarilioLanguage.Text("CAMBIO:"), receipt.Change, methodRows, width);
        document.Blocks.Add(method);
        if (!string.IsNullOrWhiteSpace(receipt.Footer))
        {
            Rule(document);
            document.Blocks.Add(Text(receipt.Footer, 12, true, TextAlignment.Center));
        }
        // Footnote explaining the " *" marker placed on product names.
        if (receipt.HasLegacyNames)
            document.Blocks.Add(Text(QuarilioLanguage.Text("* Nombre actual: la venta antigua no guardó el nombre original."), 9, false, TextAlignment.Left));
        return document;
    }

    /// <summary>
    /// Prints an open table account for the staff or the customer. It has the same header and
    /// product layout as a sale, but a single total and a warning that it is not a receipt.
    /// </summary>
    public static FlowDocument Create(MiniCloseReceipt account, double width)
    {
        FlowDocument document = CreateHeader(account.Business, account.Logo, width);
        Paragraph state = Text(QuarilioLanguage.Text("PENDIENTE DE COBRO"), 13, true, TextAlignment.Center);
        // The status heading gets its own brush, so it is the only text not drawn in the
        // document's black foreground.
        state.Foreground = new SolidColorBrush(Color.FromRgb(0x85, 0x49, 0x0D)); document.Blocks.Add(state);
        Rule(document);
        foreach (string fact in AccountHeading(account))
            document.Blocks.Add(Text(fact, 11, false, TextAlignment.Left));
        document.Blocks.Add(Text(QuarilioLanguage.Text("ATENDIÓ: ") + account.Staff, 11, false, TextAlignment.Left));
        document.Blocks.Add(Text(QuarilioLanguage.Text("VERSIÓN DE CUENTA: ") + account.Version, 11, false, TextAlignment.Left));
        Rule(document);
        // The consolidated account lines are reshaped into the same tuple AddProducts takes for
        // sale items.
        AddProducts(document, account.ConsolidatedLines()
            .Select(line => (line.Quantity, line.Description, line.UnitPrice, line.Total)));
        // The pending total is a single right-aligned paragraph rather than an amount table.
        document.Blocks.Add(Text("TOTAL: " + Money(account.Total), 14, true, TextAlignment.Right));
        Rule(document);
        document.Blocks.Add(Text(QuarilioLanguage.Text("NO ES COMPROBANTE DE PAGO"), 11, true, TextAlignment.Center));
        document.Blocks.Add(Text(QuarilioLanguage.Text("Cobrar exclusivamente en Caja."), 10, false, TextAlignment.Center));
        return document;
    }

    /// <summary>
    /// Yields one to three heading strings: table and optional alias first, then table opening time
    /// and bill request time when each is present.
    /// </summary>
    internal static IEnumerable<string> AccountHeading(MiniCloseReceipt account)
    {
        yield return string.IsNullOrWhiteSpace(account.CustomerAlias)
            ? account.Table
            : account.Table + ", " + account.CustomerAlias;
        if (account.OpenedUtc is DateTime opened)
            yield return QuarilioLanguage.Text("APERTURA DE MESA: ") + LocalReceiptTime(opened);
        if (account.PaymentRequestedUtc is DateTime requested)
            yield return QuarilioLanguage.Text("CUENTA SOLICITADA: ") + LocalReceiptTime(requested);
    }

    /// <summary>
    /// Formats a UTC time as local date and 12-hour time, with two spaces between date and time. In
    /// Spanish mode 14:05 becomes "2:05 p. m." through the hour test. In English the en-US "tt"
    /// pattern gives "2:05 PM".
    /// </summary>
    private static string LocalReceiptTime(DateTime utc)
    {
        DateTime local = utc.ToLocalTime();
        if (!QuarilioLanguage.IsEnglish)
            return local.ToString("dd/MM/yyyy  h:mm", CultureInfo.InvariantCulture) + (local.Hour < 12 ? " a. m." : " p. m.");
        CultureInfo english = CultureInfo.GetCultureInfo("en-US");
        return local.ToString("MM/dd/yyyy  h:mm tt", english);
    }

    /// <summary>
    /// Creates the empty slip and checks the width for every Create overload. Widths outside
    /// 140–500 and values that are not finite throw before anything is built.
    /// </summary>
    private static FlowDocument CreateHeader(string business, byte[] logo, double width)
    {
        if (!double.IsFinite(width) || width < MinimumWidth || width > 500)
            throw new ArgumentOutOfRangeException(nameof(width));
        // ColumnWidth equals the page width minus both paddings, so text flows in one column. All
        // table widths elsewhere are computed from this same width - 16.
        FlowDocument document = new() { PageWidth = width, PagePadding = new Thickness(8), ColumnWidth = width - 16,
            FontFamily = new FontFamily("Consolas"), FontSize = 11, Foreground = Brushes.Black, Background = Brushes.White };
        if (logo is not null)
        {
            // The logo is capped at 180 wide or the column width, whichever is smaller. At page
            // width 140 that is 124. Uniform stretch keeps its aspect ratio inside the 92-high
            // box.
            Image image = new()
            {
                Source = BusinessLogoImage.Load(logo),
                Height = 92,
                Width = Math.Min(180, document.ColumnWidth),
                Stretch = Stretch.Uniform,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 2, 0, 7)
            };
            document.Blocks.Add(new BlockUIContainer(image));
        }
        if (!string.IsNullOrWhiteSpace(business))
            document.Blocks.Add(Text(business.ToUpperInvariant(), 14, true, TextAlignment.Center));
        return document;
    }

    /// <summary>
    /// Writes product lines and a closing rule. Narrow slips get a bold description paragraph
    /// followed by a smaller line such as "2 × 3.50 = 7.00". Wider slips get a four-column table
    /// with a header row. Either branch goes through items once.
    /// </summary>
    private static void AddProducts(FlowDocument document, IEnumerable<(int Quantity, string Description, decimal UnitPrice, decimal Total)> items)
    {
        if (document.PageWidth < CompactWidth)
        {
            foreach (var item in items)
            {
                // Keep the description together with its quantity-price-total line on a thin receipt.
                Paragraph description = Text(item.Description, 11, true, TextAlignment.Left);
                // KeepWithNext stops a page break from separating a description from its price
                // line.
                description.KeepWithNext = true;
                document.Blocks.Add(description);
                Paragraph detail = Text($"{item.Quantity} × {Money(item.UnitPrice)} = {Money(item.Total)}", 10, false, TextAlignment.Left);
                // The bottom margin separates one product from the next in the stacked layout.
                detail.Margin = new Thickness(0, 0, 0, 5);
                document.Blocks.Add(detail);
            }
            Rule(document);
        }
        else
        {
        Table table = new() { CellSpacing = 0, Margin = new Thickness(0) };
        // The shares add up to 1.0, so quantity, description, unit price and total together fill
        // the column width exactly.
        foreach (double share in new[] { 0.11, 0.43, 0.23, 0.23 })
            table.Columns.Add(new TableColumn { Width = new GridLength(document.ColumnWidth * share) });
        TableRowGroup rows = new();
        table.RowGroups.Add(rows);
        TableRow head = new();
        head.Cells.Add(Cell(QuarilioLanguage.Text("CANT."), true, TextAlignment.Left, 11));
        head.Cells.Add(Cell(QuarilioLanguage.Text("DESCRIPCIÓN"), true, TextAlignment.Left, 11));
        head.Cells.Add(Cell(QuarilioLanguage.Text("P.UNIT."), true, TextAlignment.Right, 11));
        head.Cells.Add(Cell("TOTAL", true, TextAlignment.Right, 11));
        rows.Rows.Add(head);
        foreach (var item in items)
        {
            TableRow row = new();
            row.Cells.Add(Cell(item.Quantity.ToString(CultureInfo.InvariantCulture), false, TextAlignment.Left, 11));
            row.Cells.Add(Cell(item.Description, false, TextAlignment.Left, 11));
            row.Cells.Add(Cell(Money(item.UnitPrice), false, TextAlignment.Right, 11));
            row.Cells.Add(Cell(Money(item.Total), false, TextAlignment.Right, 11));
            rows.Rows.Add(row);
        }
        document.Blocks.Add(table);
        Rule(document);
        }
    }

    /// <summary>
    /// Adds one right-aligned label/amount row to the totals grid. Bold rows are enlarged to 14
    /// only on wide slips, so the total still fits a narrow column.
    /// </summary>
    private static void AmountLine(string label, decimal value, bool bold, TableRowGroup amounts, double width)
    {
        double amountSize = bold && width >= CompactWidth ? 14 : 11;
        TableRow row = new();
        row.Cells.Add(Cell(label, bold, TextAlignment.Right, amountSize));
        row.Cells.Add(Cell(Money(value), bold, TextAlignment.Right, amountSize));
        amounts.Rows.Add(row);
    }

    /// <summary>
    /// Adds one payment row with the label on the left and the amount on the right.
    /// </summary>
    private static void PaidLine(string label, decimal value, TableRowGroup rows, double width)
    {
        TableRow row = new();
        row.Cells.Add(Cell(label, false, TextAlignment.Left, 11));
        row.Cells.Add(Cell(Money(value), false, TextAlignment.Right, 11));
        rows.Rows.Add(row);
    }

    /// <summary>
    /// Prints the shift closing summary. Closing time and the counted, expected and difference cash
    /// must all be set. The patterns both check that and unwrap the values used further down.
    /// </summary>
    public static FlowDocument Create(RegisterShiftSummary shift, string cashier, double width)
    {
        if (shift.ClosedUtc is not DateTime closedUtc || shift.CountedCash is not decimal counted ||
            shift.ExpectedCash is not decimal expected || shift.DifferenceCash is not decimal difference)
            throw new InvalidOperationException(QuarilioLanguage.Text("El turno aún no está cerrado."));
        // The translated title takes the place of the business name, so it is printed uppercased,
        // and no logo is shown.
        FlowDocument document = CreateHeader(QuarilioLanguage.Text("Cierre de caja"), null, width);
        document.Blocks.Add(Text(QuarilioLanguage.Text("CAJERO: ") + cashier, 11, false, TextAlignment.Left));
        document.Blocks.Add(Text(QuarilioLanguage.Text("TURNO: ") + shift.ShiftId, 11, false, TextAlignment.Left));
        document.Blocks.Add(Text(LocalReceiptTime(closedUtc), 11, false, TextAlignment.Left));
        Rule(document);
        Table table = new() { CellSpacing = 0, Margin = new Thickness(0) };
        table.Columns.Add(new TableColumn { Width = new GridLength((width - 16) * 0.57) });
        table.Columns.Add(new TableColumn { Width = new GridLength((width - 16) * 0.43) });
        TableRowGroup rowGroup = new(); table.RowGroups.Add(rowGroup);
        CashLine("Efectivo", shift.CashSales, false, rowGroup, width);
        CashLine("Zelle", shift.ZelleSales, false, rowGroup, width);
        CashLine("Tarjeta", shift.CardSales, false, rowGroup, width);
        CashLine("Total vendido", shift.TotalSales, true, rowGroup, width);
        // The refund and net rows appear only when refunds are positive. Net equals sales minus
        // refunds, for example 500.00 − 20.00 = 480.00.
        if (shift.TotalRefunds > 0)
        {
            CashLine("Devoluciones", shift.TotalRefunds, false, rowGroup, width);
            CashLine("Total neto", shift.TotalSales - shift.TotalRefunds, true, rowGroup, width);
        }
        document.Blocks.Add(table);
        Rule(document);
        // The second table reuses the variables but is a new table, so the cash-drawer rows are
        // printed below their own rule.
        table = new() { CellSpacing = 0, Margin = new Thickness(0) };
        table.Columns.Add(new TableColumn { Width = new GridLength((width - 16) * 0.57) });
        table.Columns.Add(new TableColumn { Width = new GridLength((width - 16) * 0.43) });
        rowGroup = new(); table.RowGroups.Add(rowGroup);
        CashLine("Fondo inicial", shift.OpeningCash, false, rowGroup, width);
        CashLine("Efectivo esperado", expected, false, rowGroup, width);
        CashLine("Efectivo contado", counted, false, rowGroup, width);
        CashLine("Diferencia", difference, true, rowGroup, width);
        document.Blocks.Add(table);
        return document;
    }

    /// <summary>
    /// Translates the label itself, so callers pass the untranslated text.
    /// </summary>
    private static void CashLine(string label, decimal value, bool bold, TableRowGroup rows, double width)
    {
        TableRow row = new();
        row.Cells.Add(Cell(QuarilioLanguage.Text(label), bold, TextAlignment.Left, 11));
        row.Cells.Add(Cell(Money(value), bold, TextAlignment.Right, 11));
        rows.Rows.Add(row);
    }
}
