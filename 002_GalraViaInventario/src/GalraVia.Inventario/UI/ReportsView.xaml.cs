/*
 * Shows sales reports for a local date range and, for users who pass the security permission
 * check, return and discount history tabs. Each refresh checks the two date pickers (end not
 * before start, span at most 366 days) and turns them into a UTC range from the start day's
 * midnight up to the midnight after the end day. The range is sent to a LAN terminal client or to
 * local database services, depending on which constructor built the view. Stale history results
 * are dropped by revision counters, while overlapping report loads are merged through the loading
 * and reloadRequested flags. The last successful bundle is kept for PDF export.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Globalization;
using GalraVia.Inventario.Services;
using Microsoft.Win32;

namespace GalraVia.Inventario.UI;

public partial class ReportsView : UserControl
{
    /// <summary>
    /// Only the connection-string constructor sets these four services, so the local paths check
    /// them for null before use.
    /// </summary>
    private readonly ReportsService? service;
    private readonly InventoryAccess? reportInventoryAccess;
    private readonly InventoryIdentity? admin;
    /// <summary>
    /// Set only by the LAN constructor; when present, reports are read from the terminal instead of
    /// the database.
    /// </summary>
    private readonly LanTerminalClient? lan;
    private readonly BottleTrackingService? returnHistory;
    /// <summary>
    /// The last successful bundle; it is cleared on any failed load so export cannot use figures
    /// that no longer match the screen.
    /// </summary>
    private ReportBundle? current;
    private string? logoPath;
    /// <summary>
    /// True while a report load is running; a call that arrives meanwhile only sets
    /// reloadRequested.
    /// </summary>
    private bool loading;
    private bool reloadRequested;
    /// <summary>
    /// Each history refresh bumps its counter and later ignores results if another refresh has
    /// started since.
    /// </summary>
    private int historyRevision;
    private int discountRevision;

    /// <summary>
    /// The Loaded handler added here runs after the refresh handler that InitializeDates adds. The
    /// history tabs become visible only once the permission check passes. Until then the history
    /// refreshes return early, and a denied check silently leaves the tabs as the markup set them.
    /// </summary>
    public ReportsView(string connectionString, InventoryIdentity administrator)
    {
        service = new ReportsService(connectionString, null);
        admin = administrator;
        reportInventoryAccess = new InventoryAccess(connectionString);
        returnHistory = new BottleTrackingService(connectionString, null);
        InitializeComponent();
        InitializeDates();
        Loaded += async (_, _) =>
        {
            try
            {
                await SecurityAccess.RequireCurrentPermissionAsync(connectionString, "module.seguridad");
                ReturnHistoryTab.Visibility = Visibility.Visible;
                DiscountHistoryTab.Visibility = Visibility.Visible;
            }
            catch (UnauthorizedAccessException)
            {
            }
            catch (Exception error)
            {
                StatusText.Text = UiMessages.Friendly(error);
            }
        };
    }

    /// <summary>
    /// Builds no local services or permission check, so both history refreshes always return early
    /// in this mode.
    /// </summary>
    public ReportsView(LanTerminalClient client)
    {
        lan = client;
        InitializeComponent();
        InitializeDates();
    }

    /// <summary>
    /// The default range is seven days ending today. The refresh runs on every Loaded event,
    /// including each time the control re-enters the visual tree.
    /// </summary>
    private void InitializeDates()
    {
        StartDate.SelectedDate = DateTime.Today.AddDays(-6);
        EndDate.SelectedDate = DateTime.Today;
        Loaded += async (_, _) => await RefreshAsync();
    }

    /// <summary>
    /// Forcing Unspecified makes the value be read as wall-clock time in the machine's zone
    /// whatever Kind the picker gave it. For example, in a UTC-5 zone, local midnight becomes 05:00
    /// UTC on the same day.
    /// </summary>
    private static DateTime ToUtc(DateTime local) =>
        TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(local, DateTimeKind.Unspecified), TimeZoneInfo.Local);

    private async void ReportTab_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged bubbles up from nested selectors such as grids and date pickers; only
        // the tab control's own changes should trigger a query.
        if (e.Source != sender) return;
        if (ReturnHistoryTab?.IsSelected == true) await RefreshHistoryAsync();
        if (DiscountHistoryTab?.IsSelected == true) await RefreshDiscountsAsync();
    }

    private async Task RefreshHistoryAsync()
    {
        if (returnHistory is null || ReturnHistoryTab.Visibility != Visibility.Visible) return;
        int revision = ++historyRevision;
        HistoryGrid.ItemsSource = null;
        // The span counts whole days including the end day. For example, 1 January to 31 December
        // of a leap year is 366 days and is accepted, while one more day is rejected.
        if (StartDate.SelectedDate is not { } from ||
            EndDate.SelectedDate is not { } to || to < from ||
            to.Date.AddDays(1) - from.Date > TimeSpan.FromDays(366))
        {
            ReturnHistoryStatus.Text = QuarilioLanguage.Text("Selecciona un rango válido de hasta 366 días.");
            return;
        }
        ReturnHistoryStatus.Text = QuarilioLanguage.Text("Consultando devoluciones…");
        try
        {
            var rows = await returnHistory.HistoryAsync(ToUtc(from.Date), ToUtc(to.Date.AddDays(1)));
            // A newer refresh has started since this one, so its rows must not overwrite the grid.
            if (revision != historyRevision) return;
            HistoryGrid.ItemsSource = rows;
            string count = rows.Count switch
            {
                0 => QuarilioLanguage.Text("No hay devoluciones"),
                1 => QuarilioLanguage.Text("1 devolución"),
                _ => QuarilioLanguage.Format("{0:N0} devoluciones", rows.Count)
            };
            ReturnHistoryStatus.Text = QuarilioLanguage.Format("{0} · {1:d} al {2:d} · Hora local", count, from, to);
        }
        catch (Exception error)
        {
            if (revision == historyRevision) ReturnHistoryStatus.Text = UiMessages.Friendly(error);
        }
    }

    private async Task RefreshDiscountsAsync()
    {
        if (service is null || DiscountHistoryTab.Visibility != Visibility.Visible) return;
        int revision = ++discountRevision;
        DiscountHistoryGrid.ItemsSource = null;
        if (StartDate.SelectedDate is not { } from ||
            EndDate.SelectedDate is not { } to || to < from ||
            to.Date.AddDays(1) - from.Date > TimeSpan.FromDays(366))
        {
            DiscountHistoryStatus.Text = QuarilioLanguage.Text("Selecciona un rango válido de hasta 366 días.");
            return;
        }
        DiscountHistoryStatus.Text = QuarilioLanguage.Text("Consultando descuentos…");
        try
        {
            var rows = await service.DiscountsAsync(ToUtc(from.Date), ToUtc(to.Date.AddDays(1)));
            if (revision != discountRevision) return;
            // Each row is copied with a formatted table caption, and the status total below is
            // still summed from the service's rows.
            DiscountHistoryGrid.ItemsSource = rows
                .Select(row => row with { Table = TableCaption.Format(row.Table) })
                .ToArray();
            DiscountHistoryStatus.Text = rows.Count == 0
                ? QuarilioLanguage.Text("No hay descuentos en el período seleccionado.")
                : QuarilioLanguage.Format("Total de descuentos: ${0:N2} · {1:d} al {2:d} · Hora local",
                    rows.Sum(row => row.Discount), from, to);
        }
        catch (Exception error)
        {
            if (revision == discountRevision) DiscountHistoryStatus.Text = UiMessages.Friendly(error);
        }
    }

    /// <summary>
    /// The reports query always runs; a history query joins it only when its tab is selected.
    /// </summary>
    private Task RefreshAsync()
    {
        if (ReturnHistoryTab.IsSelected)
            return Task.WhenAll(RefreshReportsAsync(), RefreshHistoryAsync());
        if (DiscountHistoryTab.IsSelected)
            return Task.WhenAll(RefreshReportsAsync(), RefreshDiscountsAsync());
        return RefreshReportsAsync();
    }

    private async Task RefreshReportsAsync()
    {
        // A call that arrives during a load returns at once, so its task finishes before the data
        // does. However many calls arrive, exactly one extra load runs afterwards, using the dates
        // in the pickers at that time.
        if (loading) { reloadRequested = true; return; }
        if (StartDate.SelectedDate is not { } fromDate ||
            EndDate.SelectedDate is not { } toDate || toDate.Date < fromDate.Date ||
            toDate.Date.AddDays(1) - fromDate.Date > TimeSpan.FromDays(366))
        {
            StatusText.Text = QuarilioLanguage.Text("Selecciona fechas validas (hasta 366 dias).");
            return;
        }
        // This is set only after validation, so a rejected range never blocks later loads.
        loading = true;
        StatusText.Text = QuarilioLanguage.Text("Leyendo ventas confirmadas sin modificar Caja...");
        try
        {
            DateTime fromUtc = ToUtc(fromDate.Date);
            DateTime toUtc = ToUtc(toDate.Date.AddDays(1));
            ReportBundle bundle;
            if (lan is not null)
            {
                bundle = await lan.ReportsAsync(fromUtc, toUtc);
            }
            else
            {
                // Throwing here sends missing services down the normal failure path, which clears
                // the display.
                if (service is null || admin is null || reportInventoryAccess is null)
                    throw new UnauthorizedAccessException();
                // The reports permission is checked again on every load, against the required
                // connection string and the administrator's user id.
                await SecurityAccess.RequirePermissionAsync(
                    InventoryConnection.RequiredConnectionString,
                    admin.UserId,
                    "module.reportes");
                bundle = await service.ReadAsync(admin.UserId, fromUtc, toUtc);
            }
            current = bundle;
            GrossValue.Text = bundle.Summary.Gross.ToString("N2", CultureInfo.CurrentCulture);
            RefundValue.Text = bundle.Summary.Refunds.ToString("N2", CultureInfo.CurrentCulture);
            NetValue.Text = bundle.Summary.NetPeriod.ToString("N2", CultureInfo.CurrentCulture);
            OperationsValue.Text = $"{bundle.Summary.SaleCount} / {bundle.Summary.RefundCount}";
            DaysGrid.ItemsSource = bundle.Days;
            // The chart takes the first 15 products in the bundle's order, while the grid lists
            // all of them.
            ProductBars.ItemsSource = bundle.Products.Take(15).ToList();
            ProductsGrid.ItemsSource = bundle.Products;
            CashiersGrid.ItemsSource = bundle.Cashiers;
            ShiftsGrid.ItemsSource = bundle.Shifts;
            CommissionGrid.ItemsSource = bundle.Commissions;
            TipsGrid.ItemsSource = bundle.Tips;
            StatusText.Text = "";
        }
        catch (Exception error)
        {
            // Every figure and grid is reset so no value from an earlier period remains beside the
            // error.
            current = null;
            ProductBars.ItemsSource = null;
            DaysGrid.ItemsSource = ProductsGrid.ItemsSource = null;
            TipsGrid.ItemsSource = null;
            CashiersGrid.ItemsSource = ShiftsGrid.ItemsSource = CommissionGrid.ItemsSource = null;
            GrossValue.Text = RefundValue.Text = NetValue.Text = OperationsValue.Text = "—";
            StatusText.Text = QuarilioLanguage.Text("No se pudo completar la lectura: ") + UiMessages.Friendly(error);
        }
        finally
        {
            loading = false;
        }
        // This check runs after the finally block so the rerun does not see loading still set and
        // simply re-flag itself.
        if (reloadRequested)
        {
            reloadRequested = false;
            await RefreshReportsAsync();
        }
    }

    private async void Today_Click(object sender, RoutedEventArgs e)
    {
        StartDate.SelectedDate = DateTime.Today;
        EndDate.SelectedDate = DateTime.Today;
        await RefreshAsync();
    }

    private async void Week_Click(object sender, RoutedEventArgs e)
    {
        StartDate.SelectedDate = DateTime.Today.AddDays(-6);
        EndDate.SelectedDate = DateTime.Today;
        await RefreshAsync();
    }

    private async void Month_Click(object sender, RoutedEventArgs e)
    {
        // The month range runs from the first day of the current month through today.
        StartDate.SelectedDate = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        EndDate.SelectedDate = DateTime.Today;
        await RefreshAsync();
    }

    private async void Year_Click(object sender, RoutedEventArgs e)
    {
        StartDate.SelectedDate = new DateTime(DateTime.Today.Year, 1, 1);
        EndDate.SelectedDate = DateTime.Today;
        await RefreshAsync();
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        await RefreshAsync();
    }

    /// <summary>
    /// The chosen path is kept only in memory and is read by PDF export.
    /// </summary>
    private void Logo_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = QuarilioLanguage.Text("Logo del establecimiento para PDF"),
            Filter = "Imagen|*.png;*.jpg;*.jpeg;*.bmp",
            CheckFileExists = true
        };
        if (dialog.ShowDialog(Window.GetWindow(this)) == true)
        {
            logoPath = dialog.FileName;
            LogoLabel.Text = Path.GetFileName(logoPath);
        }
    }

    private void ExportPdf_Click(object sender, RoutedEventArgs e)
    {
        // Current is null before the first successful load and after any failed one.
        if (current is null)
        {
            StatusText.Text = QuarilioLanguage.Text("Consulta primero un informe valido.");
            return;
        }
        var dialog = new SaveFileDialog
        {
            Title = QuarilioLanguage.Text("Exportar informe PDF"),
            Filter = "PDF|*.pdf",
            FileName = $"QUARILIO_Reporte_{DateTime.Today:yyyyMMdd}.pdf",
            AddExtension = true
        };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
        try
        {
            // The picked logo path and the bundle's own logo are both passed to the writer.
            ReportsPdfWriter.Save(current, dialog.FileName, logoPath, current.BusinessLogo);
            StatusText.Text = QuarilioLanguage.Text("Informe PDF generado. El documento no certifica impuestos ni pagos de nomina.");
        }
        catch (Exception error)
        {
            StatusText.Text = QuarilioLanguage.Text("No se pudo generar PDF: ") + UiMessages.Friendly(error);
        }
    }
}
