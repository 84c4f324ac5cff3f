/*
 * Draws a sales report into an A4 PDF with PdfSharp, top to bottom. The order is logo, business
 * name, title, period, a summary table, six detail tables, warnings and the issue time. Local
 * functions share the current page, the graphics object and the vertical cursor y. Room starts a
 * new page whenever the next block would pass the bottom margin. Table repeats its header row on
 * each page it spans. UTC times from the report are printed in local time.
 */
using System.Globalization;
using System.IO;
using GalraVia.Inventario.Services;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;

namespace GalraVia.Inventario.UI;

/// <summary>Exporta el informe de ventas a un PDF sencillo: título, período, resumen y una tabla por sección.</summary>
public static class ReportsPdfWriter
{
    /// <summary>
    /// Page margin and table row height, in points.
    /// </summary>
    const double Margin = 40, Line = 15;

    static ReportsPdfWriter()
    {
        // On Windows, PdfSharp resolves Arial from the installed system fonts.
        if (OperatingSystem.IsWindows()) GlobalFontSettings.UseWindowsFontsUnderWindows = true;
    }

    public static void Save(ReportBundle report, string path, string? logoPath, byte[]? logo = null)
    {
        var culture = CultureInfo.CurrentCulture;
        string Money(decimal value) => value.ToString("C", culture);
        string Local(DateTime utc) => DateTime.SpecifyKind(utc, DateTimeKind.Utc).ToLocalTime().ToString("dd/MM/yyyy HH:mm", culture);
        var regular = new XFont("Arial", 9);
        var bold = new XFont("Arial", 9, XFontStyleEx.Bold);
        var heading = new XFont("Arial", 13, XFontStyleEx.Bold);
        using var document = new PdfDocument();
        document.Info.Title = QuarilioLanguage.Text("Informe de ventas");
        // NewPage assigns page and graphics just below, before any drawing.
        PdfPage page = null!;
        XGraphics graphics = null!;
        double y = 0;
        NewPage();

        // A logo file path takes precedence over logo bytes; with neither, no logo is drawn.
        XImage? image = logoPath is not null ? XImage.FromFile(logoPath) : logo is { Length: > 0 } ? XImage.FromStream(new MemoryStream(logo)) : null;
        if (image is not null)
        {
            using (image)
            {
                var height = 60.0;
                // The height is fixed at 60 points and the width follows the aspect ratio, capped
                // at 200. A 400×100 image gives 240, capped to 200. Max(1, …) guards against a
                // zero pixel height.
                var width = Math.Min(200, height * image.PixelWidth / Math.Max(1, image.PixelHeight));
                graphics.DrawImage(image, Margin, y, width, height);
                y += height + 10;
            }
        }
        graphics.DrawString(report.Summary.Business, new XFont("Arial", 18, XFontStyleEx.Bold), XBrushes.Black, Margin, y + 14);
        y += 24;
        Text(QuarilioLanguage.Text("Informe de ventas"), heading);
        Text(QuarilioLanguage.Format("Período: {0} — {1}", Local(report.FromUtc), Local(report.ToUtc)), regular);
        y += 6;

        Table(QuarilioLanguage.Text("Resumen"), [QuarilioLanguage.Text("Concepto"), QuarilioLanguage.Text("Importe")], [
            [QuarilioLanguage.Text("Ventas"), report.Summary.SaleCount.ToString(culture)],
            [QuarilioLanguage.Text("Bruto"), Money(report.Summary.Gross)],
            [QuarilioLanguage.Text("Devoluciones"), $"{Money(report.Summary.Refunds)} ({report.Summary.RefundCount})"],
            [QuarilioLanguage.Text("Descuentos"), Money(report.Summary.Discounts)],
            [QuarilioLanguage.Text("Neto del período"), Money(report.Summary.NetPeriod)],
            [QuarilioLanguage.Text("Efectivo"), Money(report.Summary.NetCash)],
            [QuarilioLanguage.Text("Tarjeta"), Money(report.Summary.NetCard)],
            ["Zelle", Money(report.Summary.NetZelle)]]);
        Table(QuarilioLanguage.Text("Ventas por día"),
            [QuarilioLanguage.Text("Día"), QuarilioLanguage.Text("Ventas"), QuarilioLanguage.Text("Bruto"), QuarilioLanguage.Text("Devoluciones"), QuarilioLanguage.Text("Neto"), QuarilioLanguage.Text("Efectivo"), QuarilioLanguage.Text("Tarjeta"), "Zelle"],
            report.Days.Select(d => new[] { d.LocalDay.ToString("dd/MM/yyyy", culture), d.SaleCount.ToString(culture), Money(d.Gross), Money(d.Refunds), Money(d.Net), Money(d.NetCash), Money(d.NetCard), Money(d.NetZelle) }));
        Table(QuarilioLanguage.Text("Productos"), [QuarilioLanguage.Text("Producto"), QuarilioLanguage.Text("Unidades"), QuarilioLanguage.Text("Bruto")],
            report.Products.Select(p => new[] { p.Name, p.Units.ToString(culture), Money(p.Gross) }));
        Table(QuarilioLanguage.Text("Cajeros"), [QuarilioLanguage.Text("Cajero"), QuarilioLanguage.Text("Ventas"), QuarilioLanguage.Text("Bruto"), QuarilioLanguage.Text("Devoluciones"), QuarilioLanguage.Text("Descuentos"), QuarilioLanguage.Text("Neto")],
            report.Cashiers.Select(c => new[] { c.Name, c.SaleCount.ToString(culture), Money(c.Gross), Money(c.Refunds), Money(c.Discounts), Money(c.Net) }));
        Table(QuarilioLanguage.Text("Turnos de caja"), [QuarilioLanguage.Text("Turno"), QuarilioLanguage.Text("Cajero"), QuarilioLanguage.Text("Apertura"), QuarilioLanguage.Text("Cierre"), QuarilioLanguage.Text("Fondo"), QuarilioLanguage.Text("Esperado"), QuarilioLanguage.Text("Contado"), QuarilioLanguage.Text("Diferencia")],
            report.Shifts.Select(s => new[] { s.Id.ToString(culture), s.Cashier, Local(s.OpenedUtc), s.ClosedUtc is { } closed ? Local(closed) : QuarilioLanguage.Text("Abierto"), Money(s.OpeningCash), Optional(s.ExpectedCash), Optional(s.CountedCash), Optional(s.DifferenceCash) }));
        Table(QuarilioLanguage.Text("Comisiones"), [QuarilioLanguage.Text("Empleado"), QuarilioLanguage.Text("Neto atribuido"), QuarilioLanguage.Text("Comisión estimada")],
            report.Commissions.Select(c => new[] { c.Name, Money(c.NetAttributed), Money(c.EstimatedCommission) }));
        Table(QuarilioLanguage.Text("Propinas"), [QuarilioLanguage.Text("Empleado"), QuarilioLanguage.Text("Propinas externas asignadas")],
            report.Tips.Select(t => new[] { t.Name, Money(t.ExternalTipAllocated) }));
        // The warning line is printed only when either count is positive.
        if (report.Warnings.LegacyNameLines > 0 || report.Warnings.SalesWithoutCommissionSnapshot > 0)
            Text(QuarilioLanguage.Format("Avisos: {0} línea(s) con nombre actual del producto; {1} venta(s) sin registro de comisión.", report.Warnings.LegacyNameLines, report.Warnings.SalesWithoutCommissionSnapshot), regular);
        Text(QuarilioLanguage.Format("Emitido: {0:dd/MM/yyyy HH:mm}", DateTime.Now), regular);
        // The last page's graphics are disposed here; earlier ones are disposed by NewPage.
        graphics.Dispose();
        document.Save(path);

        // Null amounts, such as the expected cash of an open shift, print as a dash.
        string Optional(decimal? value) => value is { } amount ? Money(amount) : "—";

        // Disposes the previous page's graphics (there are none on the first call), adds an A4
        // page and resets y to the top margin.
        void NewPage()
        {
            graphics?.Dispose();
            page = document.AddPage();
            page.Size = PdfSharp.PageSize.A4;
            graphics = XGraphics.FromPdfPage(page);
            y = Margin;
        }

        // Breaks the page when a block would end below the bottom margin. On A4 (about 842 points
        // high), with y = 790, a 19-point text block needs 809 > 802 and moves to a new page.
        void Room(double height)
        {
            if (y + height > page.Height.Point - Margin) NewPage();
        }

        // Reserves one line plus 4 points but advances by the font size plus 8. That is 21 points
        // for the 13-point heading and 17 points for 9-point text.
        void Text(string text, XFont font)
        {
            Room(Line + 4);
            graphics.DrawString(text, font, XBrushes.Black, new XRect(Margin, y, page.Width.Point - 2 * Margin, Line + 4), XStringFormats.TopLeft);
            y += font.Size + 8;
        }

        // The 55-point check (3 × 15 + 10) fits the title (21), the header (15) and a first row
        // (15) together, so a title is not left alone at the bottom of a page.
        void Table(string title, string[] headers, IEnumerable<string[]> rows)
        {
            y += 8;
            Room(3 * Line + 10);
            Text(title, heading);
            // Columns split the printable width equally; A4's 595 points minus the margins leave
            // 515, or about 64 per column for 8 columns.
            var width = (page.Width.Point - 2 * Margin) / headers.Length;
            void Row(string[] cells, XFont font)
            {
                Room(Line);
                for (var i = 0; i < cells.Length; i++)
                    graphics.DrawString(Fit(cells[i], font, width - 4), font, XBrushes.Black, new XRect(Margin + i * width, y, width - 4, Line), XStringFormats.TopLeft);
                y += Line;
            }
            Row(headers, bold);
            graphics.DrawLine(XPens.Gray, Margin, y - 2, page.Width.Point - Margin, y - 2);
            var any = false;
            foreach (var row in rows)
            {
                // A data row that would cross the margin starts a new page, and the header is
                // redrawn first.
                if (y + Line > page.Height.Point - Margin) { NewPage(); Row(headers, bold); }
                Row(row, regular);
                any = true;
            }
            // A section with no rows still prints a line saying there is no data.
            if (!any) Text(QuarilioLanguage.Text("Sin datos en el período."), regular);
        }

        // Text that fits is returned unchanged. Otherwise one character at a time is trimmed until
        // the text plus an ellipsis fits. Trimming stops at a single character, which is then
        // returned with the ellipsis.
        string Fit(string text, XFont font, double room)
        {
            if (graphics.MeasureString(text, font).Width <= room) return text;
            while (text.Length > 1 && graphics.MeasureString(text + "…", font).Width > room) text = text[..^1];
            return text + "…";
        }
    }
}
