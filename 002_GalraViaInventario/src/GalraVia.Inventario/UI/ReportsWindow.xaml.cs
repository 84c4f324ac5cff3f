/*
 * Shows a sales report for a chosen date range and can export it to PDF with an optional logo. The
 * data comes from one of two sources, picked by the constructor: a LAN terminal client, or a local
 * ReportsService that first checks the administrator's "products" access. RefreshAsync checks the
 * dates, turns them into a UTC range, loads a ReportBundle into `current` and binds its parts to
 * the summary labels and grids. ExportPdf_Click works only from that stored bundle, so a failed
 * refresh also blocks export.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using GalraVia.Inventario.Services;

namespace GalraVia.Inventario.UI;

public partial class ReportsWindow : Window
{
    /// <summary>
    /// Set only by the connection-string constructor. The LAN constructor leaves these null and
    /// RefreshAsync uses `lan` instead.
    /// </summary>
    readonly ReportsService? service;
    readonly InventoryAccess? reportInventoryAccess;
    readonly InventoryIdentity? admin;
    readonly LanTerminalClient? lan;
    /// <summary>
    /// Holds the last report that loaded. It is reset to null on failure, and ExportPdf_Click
    /// refuses to export while it is null.
    /// </summary>
    ReportBundle? current;
    /// <summary>
    /// Stays null until a logo is picked, and is passed to the PDF writer as is.
    /// </summary>
    string? logoPath;
    /// <summary>
    /// A refresh started while another is still running returns at once.
    /// </summary>
    bool loading;

    /// <summary>Offline reporting requires explicit products-section access.</summary>
    public ReportsWindow(string connectionString, InventoryIdentity administrator)
    {
        service = new ReportsService(connectionString);
        admin = administrator;
        reportInventoryAccess = new InventoryAccess(connectionString);
        InitializeComponent();
        InitializeDates();
    }

    public ReportsWindow(LanTerminalClient client)
    {
        lan = client;
        InitializeComponent();
        InitializeDates();
    }

    /// <summary>
    /// Both constructors call this after InitializeComponent, because the date pickers must exist
    /// first. The default range is seven days including today, from today minus 6 through today.
    /// </summary>
    void InitializeDates()
    {
        StartDate.SelectedDate = DateTime.Today.AddDays(-6);
        EndDate.SelectedDate = DateTime.Today;
        Loaded += async (_, _) => await RefreshAsync();
    }

    /// <summary>
    /// Treats the picker value as local wall-clock time. For example, local midnight in a UTC-5
    /// zone becomes 05:00 UTC.
    /// </summary>
    static DateTime ToUtc(DateTime local) => TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(local, DateTimeKind.Unspecified), TimeZoneInfo.Local);

    async Task RefreshAsync()
    {
        if (loading) return;
        // The range counts whole days with the end date included. One day is 1, and a full leap
        // year from January 1 to December 31 is 366 and is allowed. 367 days is rejected.
        if (!StartDate.SelectedDate.HasValue || !EndDate.SelectedDate.HasValue ||
            EndDate.SelectedDate.Value.Date < StartDate.SelectedDate.Value.Date ||
            (EndDate.SelectedDate.Value.Date.AddDays(1) - StartDate.SelectedDate.Value.Date).TotalDays > 366)
        {
            StatusText.Text = QuarilioLanguage.Text("Selecciona fechas validas (hasta 366 dias).");
            return;
        }
        // This is set only after validation, so bad dates never leave the flag stuck.
        loading = true;
        StatusText.Text = QuarilioLanguage.Text("Leyendo ventas confirmadas sin modificar Caja...");
        try
        {
            var fromUtc = ToUtc(StartDate.SelectedDate.Value.Date);
            // The start of the day after the end date, so the whole end date falls before this
            // exclusive bound.
            var toUtc = ToUtc(EndDate.SelectedDate.Value.Date.AddDays(1));
            if (lan is not null)
            {
                current = await lan.ReportsAsync(fromUtc, toUtc);
            }
            else
            {
                // The offline path needs all three fields from the first constructor. Throwing
                // here ends up in the catch below as a status message.
                if (service is null || admin is null || reportInventoryAccess is null)
                {
                    throw new UnauthorizedAccessException();
                }
                // Runs before any data is read, and an access failure clears the view like any
                // other error.
                await reportInventoryAccess.RequireAsync(admin, "products");
                current = await service.ReadAsync(admin.UserId, fromUtc, toUtc);
            }
            GrossValue.Text = current.Summary.Gross.ToString("N2", CultureInfo.CurrentCulture);
            RefundValue.Text = current.Summary.Refunds.ToString("N2", CultureInfo.CurrentCulture);
            NetValue.Text = current.Summary.NetPeriod.ToString("N2", CultureInfo.CurrentCulture);
            OperationsValue.Text = $"{current.Summary.SaleCount} / {current.Summary.RefundCount}";
            DaysGrid.ItemsSource = current.Days;
            // The bars show at most the first 15 products in the order returned, while the grid
            // below gets all of them.
            ProductBars.ItemsSource = current.Products.Take(15).ToList();
            ProductsGrid.ItemsSource = current.Products;
            CashiersGrid.ItemsSource = current.Cashiers;
            ShiftsGrid.ItemsSource = current.Shifts;
            CommissionGrid.ItemsSource = current.Commissions;
            TipsGrid.ItemsSource = current.Tips;
            Title = "QUARILIO | Reportes - " + current.Summary.Business;
            StatusText.Text = "";
        }
        catch (Exception ex)
        {
            // Clears every view so figures from an earlier range are not left showing.
            current = null;
            DaysGrid.ItemsSource = ProductsGrid.ItemsSource = CashiersGrid.ItemsSource = ShiftsGrid.ItemsSource =
                CommissionGrid.ItemsSource = TipsGrid.ItemsSource = ProductBars.ItemsSource = null;
            GrossValue.Text = RefundValue.Text = NetValue.Text = OperationsValue.Text = "—";
            StatusText.Text = QuarilioLanguage.Text("No se pudo completar la lectura: ") +
                UiMessages.Friendly(ex);
        }
        finally { loading = false; }
    }

    async void Today_Click(object sender, RoutedEventArgs e) { StartDate.SelectedDate = DateTime.Today; EndDate.SelectedDate = DateTime.Today; await RefreshAsync(); }
    async void Week_Click(object sender, RoutedEventArgs e) { StartDate.SelectedDate = DateTime.Today.AddDays(-6); EndDate.SelectedDate = DateTime.Today; await RefreshAsync(); }
    async void Month_Click(object sender, RoutedEventArgs e) { StartDate.SelectedDate = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1); EndDate.SelectedDate = DateTime.Today; await RefreshAsync(); }
    /// <summary>
    /// Year-to-date can reach 366 days in a leap year, which is still within the limit.
    /// </summary>
    async void Year_Click(object sender, RoutedEventArgs e) { StartDate.SelectedDate = new DateTime(DateTime.Today.Year, 1, 1); EndDate.SelectedDate = DateTime.Today; await RefreshAsync(); }
    async void Refresh_Click(object sender, RoutedEventArgs e) => await RefreshAsync();
    /// <summary>
    /// Only remembers the path. The file is not opened until export.
    /// </summary>
    void Logo_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Title = QuarilioLanguage.Text("Logo del establecimiento para PDF"), Filter = "Imagen|*.png;*.jpg;*.jpeg;*.bmp", CheckFileExists = true };
        if (dialog.ShowDialog(this) == true) { logoPath = dialog.FileName; LogoLabel.Text = System.IO.Path.GetFileName(logoPath); }
    }
    void ExportPdf_Click(object sender, RoutedEventArgs e)
    {
        if (current is null) { StatusText.Text = QuarilioLanguage.Text("Consulta primero un informe valido."); return; }
        // The default file name uses today's date, not the report range.
        var dialog = new SaveFileDialog { Title = QuarilioLanguage.Text("Exportar informe PDF"), Filter = "PDF|*.pdf", FileName = $"QUARILIO_Reporte_{DateTime.Today:yyyyMMdd}.pdf", AddExtension = true };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            ReportsPdfWriter.Save(current, dialog.FileName, logoPath);
            StatusText.Text = QuarilioLanguage.Text("Informe PDF generado. El documento no certifica impuestos ni pagos de nomina.");
        }
        catch (Exception ex) { StatusText.Text = QuarilioLanguage.Text("No se pudo generar PDF: ") + UiMessages.Friendly(ex); }
    }
}
