/*
 * Shows one staff member's sales, commissions, shared splits and external tips for the last 30
 * days, and lets an administrator change that member's pay mode, commission rate and tip
 * eligibility. The PIN constructor opens it for a single member with the selector and policy tab
 * collapsed. The admin constructor loads the staff list first, and LoadEmployeesAsync then calls
 * RefreshAsync. RefreshAsync fetches a report and fills labels, grids and policy controls through
 * ApplyPolicy. The busy flag keeps loads, refreshes and saves from overlapping, and a successful
 * save ends with another refresh.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using GalraVia.Inventario.Services;

namespace GalraVia.Inventario.UI;

public partial class CompensationSettingsWindow : Window
{
    private readonly ServiceStaffService service;
    private readonly ServiceStaffMember? pinOwner;
    /// <summary>
    /// Passed to CompensationReportAsync so the service can check the PIN session. It stays null in
    /// admin mode.
    /// </summary>
    private readonly Guid? pinSession;
    private readonly bool adminMode;
    /// <summary>
    /// Null in PIN mode. LoadEmployeesAsync dereferences it with !.Value, and only the admin
    /// constructor hooks that method.
    /// </summary>
    private readonly int? adminUserId;
    /// <summary>
    /// Replaced by report.Employee after each refresh, so save comparisons use the values the
    /// service last returned.
    /// </summary>
    private ServiceStaffMember? selected;
    private bool busy;
    /// <summary>
    /// True while code assigns ItemsSource and SelectedItem, so Employee_Changed ignores those
    /// programmatic selection events.
    /// </summary>
    private bool bindingEmployees;
    /// <summary>
    /// A failed save keeps this id while pendingSignature matches, so a retry of the same request
    /// sends the same operation id. It is cleared on success or when the employee changes.
    /// </summary>
    private Guid? pendingOperation;
    private string? pendingSignature;

    /// <summary>
    /// Sets selected to the PIN owner so RefreshAsync can run at once. adminMode false makes
    /// Employee_Changed and SavePolicy_Click return immediately.
    /// </summary>
    public CompensationSettingsWindow(ServiceStaffService service, ServiceStaffMember member, Guid token)
    {
        InitializeComponent();
        this.service = service;
        pinOwner = member;
        pinSession = token;
        selected = member;
        adminMode = false;
        AdminEmployeePanel.Visibility = Visibility.Collapsed;
        PolicyEditTab.Visibility = Visibility.Collapsed;
        EmployeeLabel.Text = "Empleado: " + member.Name;
        Loaded += async (_, _) => await RefreshAsync();
    }

    public CompensationSettingsWindow(ServiceStaffService service, InventoryIdentity adminIdentity)
    {
        InitializeComponent();
        this.service = service;
        adminMode = true;
        // The check runs after InitializeComponent, so the caller gets the exception from a
        // half-built window that is never shown.
        if (!adminIdentity.CanManageProducts)
        {
            throw new UnauthorizedAccessException(QuarilioLanguage.Text("Configuración requiere administrador."));
        }

        adminUserId = adminIdentity.UserId;
        // When the admin is the signed-in user, the credential fields and their labels are hidden.
        // Saving then goes through SessionSettingsService without a password.
        if (ApplicationSession.Identity?.UserId == adminIdentity.UserId)
        {
            AdminUser.Text = adminIdentity.UserName;
            AdminUser.IsReadOnly = true;
            AdminPassword.Visibility = Visibility.Collapsed;
            // Labels are found by their text in the password box's parent panel, so changing their
            // wording stops them from hiding.
            foreach (var label in ((Panel)AdminPassword.Parent).Children.OfType<TextBlock>())
            {
                if (label.Text.Contains("Contraseña", StringComparison.OrdinalIgnoreCase)
                    || label.Text.Contains("Usuario administrador", StringComparison.OrdinalIgnoreCase))
                {
                    label.Visibility = Visibility.Collapsed;
                }
            }

            AdminUser.Visibility = Visibility.Collapsed;
        }

        Loaded += async (_, _) => await LoadEmployeesAsync();
    }

    private async Task LoadEmployeesAsync()
    {
        if (busy)
        {
            return;
        }

        busy = true;
        bindingEmployees = true;
        try
        {
            // adminUserId stays null in PIN mode, so this call would fail there.
            var employees = await service.CompensationAdminEmployeesAsync(adminUserId!.Value);
            EmployeeSelector.ItemsSource = employees;
            // Picks the first active employee, falls back to the first one, and selects nothing
            // for an empty list.
            EmployeeSelector.SelectedItem = employees.FirstOrDefault(x => x.Active) ?? employees.FirstOrDefault();
            selected = EmployeeSelector.SelectedItem as ServiceStaffMember;
            EmployeeLabel.Text = selected is null
                ? QuarilioLanguage.Text("No hay personal registrado.")
                : "Empleado: " + selected.Name;
        }
        catch (Exception ex)
        {
            StatusLabel.Text = QuarilioLanguage.Text("No se pudo cargar personal: ") + UiMessages.Friendly(ex);
        }
        finally
        {
            bindingEmployees = false;
            busy = false;
        }

        // Runs after finally has cleared busy, because RefreshAsync returns early while busy is
        // true.
        if (selected is not null)
        {
            await RefreshAsync();
        }
    }

    private async void Employee_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!adminMode || bindingEmployees)
        {
            return;
        }

        if (EmployeeSelector.SelectedItem is not ServiceStaffMember member)
        {
            return;
        }

        // Dropping the pending operation means a save for the new employee never reuses the
        // previous employee's id. The outputs are blanked so old figures don't show while the new
        // report loads.
        selected = member;
        pendingOperation = null;
        pendingSignature = null;
        AdminPassword.Clear();
        PolicyReason.Clear();
        SalesLabel.Text = TipsLabel.Text = SettlementLabel.Text = CommissionLabel.Text = SharedLabel.Text = "";
        SharesGrid.ItemsSource = null;
        PolicyHistoryGrid.ItemsSource = null;
        await RefreshAsync();
    }

    /// <summary>
    /// Any mode other than COMISION, including legacy PROPINA, maps to selector index 0 with rate
    /// text "0". For example, Mode "PROPINA" with Commission 5 shows "PROPINA (legado)", index 0
    /// and rate "0".
    /// </summary>
    private void ApplyPolicy(ServiceStaffMember staff)
    {
        EmployeeLabel.Text = "Empleado: " + staff.Name + " (ID " + staff.Id + ")" + (staff.Active ? "" : " · INACTIVO");
        ModeLabel.Text = "Modalidad: " + (staff.Mode == "PROPINA" ? "PROPINA (legado)" : staff.Mode);
        RateLabel.Text = QuarilioLanguage.Text("Comisión vigente: ") + staff.Commission.ToString("0.##") + " %";
        TipsEnabledLabel.Text = QuarilioLanguage.Text("Recibe propinas: ") + (staff.TipsEnabled ? "SÍ" : "NO");
        PolicyMode.SelectedIndex = staff.Mode == "COMISION" ? 1 : 0;
        PolicyRate.Text = staff.Mode == "COMISION"
            ? staff.Commission.ToString("0.##", CultureInfo.CurrentCulture)
            : "0";
        PolicyTipsEnabled.IsChecked = staff.TipsEnabled;
        // ApplyPolicy runs inside RefreshAsync while busy is true, so this yields false there, and
        // RefreshAsync's finally sets the real state.
        SavePolicyButton.IsEnabled = adminMode && staff.Active && !busy;
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await RefreshAsync();

    private async Task RefreshAsync()
    {
        if (busy || selected is null)
        {
            return;
        }

        busy = true;
        SavePolicyButton.IsEnabled = false;
        EmployeeSelector.IsEnabled = false;
        StatusLabel.Text = QuarilioLanguage.Text("Consultando datos y políticas...");
        // Captured before the await so a result that arrives after the selection changed can be
        // detected.
        var staffId = selected.Id;
        try
        {
            // The window is 30 days back from now in UTC, and the settlement label prints these
            // same bounds.
            var to = DateTime.UtcNow;
            var from = to.AddDays(-30);
            var report = await service.CompensationReportAsync(staffId, pinSession, adminUserId, from, to);
            // Results for a member who is no longer selected are discarded. The finally block
            // still resets busy and the buttons.
            if (selected?.Id != staffId)
            {
                return;
            }

            selected = report.Employee;
            ApplyPolicy(report.Employee);
            SalesLabel.Text = QuarilioLanguage.Format(
                "Ventas últimos 30 días: {0} · Bruto: {1:C} · Devoluciones: {2:C}",
                report.Sales.Count,
                report.Sales.Sum(x => x.Gross),
                report.Sales.Sum(x => x.Refunded));
            CommissionLabel.Text = QuarilioLanguage.Format(
                "Comisiones estimadas (30 días): {0:C}",
                report.Sales.Sum(x => x.EstimatedCommission));
            SharedLabel.Text = QuarilioLanguage.Format("Repartos compartidos del período: {0}", report.Shares.Count);
            SharesGrid.ItemsSource = report.Shares;
            TipsLabel.Text = QuarilioLanguage.Format(
                "Propinas externas atribuidas, últimos 30 días: {0:C} ({1} asignaciones)\nAcumulado histórico externo: {2:C}",
                report.PeriodTips.Allocated,
                report.PeriodTips.Receipts,
                report.HistoricalTips.Allocated);
            // The informative total only adds the two figures. For example, 120.50 in commission
            // plus 30.00 in tips shows 150.50.
            var commission = report.Sales.Sum(x => x.EstimatedCommission);
            var externalTips = report.PeriodTips.Allocated;
            SettlementLabel.Text = QuarilioLanguage.Format(
                "Período UTC: {0:yyyy-MM-dd} a {1:yyyy-MM-dd}\nComisión estimada: {2:C}\nPropinas externas documentadas: {3:C}\nTotal informativo: {4:C}",
                from,
                to,
                commission,
                externalTips,
                commission + externalTips);
            PolicyHistoryGrid.ItemsSource = report.History;
            // The unverified-attribution warning appears only to admins and replaces the normal
            // success message.
            if (adminMode && report.UnverifiedAttributions > 0)
            {
                StatusLabel.Text = QuarilioLanguage.Format(
                    "Advertencia: {0} ventas heredadas carecen de atribución certificada. No recalcularlas sin auditoría.",
                    report.UnverifiedAttributions);
            }
            else
            {
                StatusLabel.Text = QuarilioLanguage.Text("Consulta actualizada. Los registros históricos no se modificaron.");
            }
        }
        catch (Exception ex)
        {
            // On failure every figure is cleared, so no partial or stale data remains beside the
            // error.
            SharesGrid.ItemsSource = null;
            PolicyHistoryGrid.ItemsSource = null;
            SalesLabel.Text = CommissionLabel.Text = SharedLabel.Text = TipsLabel.Text = SettlementLabel.Text = "";
            StatusLabel.Text = QuarilioLanguage.Text("Consulta no disponible: ") + UiMessages.Friendly(ex);
        }
        finally
        {
            busy = false;
            // Selector and save button are re-enabled only in admin mode, and saving also needs an
            // active member.
            EmployeeSelector.IsEnabled = adminMode;
            SavePolicyButton.IsEnabled = adminMode && selected?.Active == true;
        }
    }

    private async void SavePolicy_Click(object sender, RoutedEventArgs e)
    {
        // Validation runs in this order, and each failing step reports and returns without
        // touching busy.
        if (!adminMode || busy || selected is null || !selected.Active)
        {
            return;
        }

        var staff = selected;
        var mode = (PolicyMode.SelectedItem as ComboBoxItem)?.Tag?.ToString();
        // AllowDecimalPoint rejects signs and thousands separators. The rate must be 0–100 with at
        // most two decimals, and NORMAL needs exactly 0. So "12.345" fails the rounding check,
        // "-1" fails parsing, and "12.5" passes for COMISION.
        if (mode is not ("NORMAL" or "COMISION")
            || !decimal.TryParse(PolicyRate.Text, NumberStyles.AllowDecimalPoint, CultureInfo.CurrentCulture, out var rate)
            || rate is < 0 or > 100
            || decimal.Round(rate, 2) != rate
            || (mode == "NORMAL" && rate != 0))
        {
            StatusLabel.Text = QuarilioLanguage.Text("Modalidad/porcentaje inválido. En pago normal la comisión es 0 %.");
            return;
        }

        var tipsEnabled = PolicyTipsEnabled.IsChecked == true;
        // The form is compared with the policy last loaded, so an unchanged form never reaches the
        // service.
        if (staff.Mode == mode && staff.Commission == rate && staff.TipsEnabled == tipsEnabled)
        {
            StatusLabel.Text = QuarilioLanguage.Text("No hay cambios para guardar.");
            return;
        }

        var reason = PolicyReason.Text.Trim();
        // The reason is trimmed before counting, so padding spaces don't meet the 10-character
        // minimum. 400 is the upper limit.
        if (reason.Length is < 10 or > 400)
        {
            NotificationWindow.Present(this,
                QuarilioLanguage.Text("Explica el motivo del cambio con al menos 10 caracteres. Así quedará constancia de por qué se modificó la remuneración del empleado."),
                NoticeKind.Warning);
            return;
        }

        // Typed credentials are required only when the window's admin isn't the session user.
        if (ApplicationSession.Identity?.UserId != adminUserId
            && (string.IsNullOrWhiteSpace(AdminUser.Text) || string.IsNullOrWhiteSpace(AdminPassword.Password)))
        {
            StatusLabel.Text = QuarilioLanguage.Text("Escribe las credenciales de administrador.");
            return;
        }

        var confirm = MascotDialog.Show(this,
            QuarilioLanguage.Format(
                "¿Cambiar la política de {0} a {1}, {2:0.##}% y propinas {3}?",
                staff.Name,
                QuarilioLanguage.Text(mode),
                rate,
                QuarilioLanguage.Text(tipsEnabled ? "SÍ" : "NO")),
            QuarilioLanguage.Text("Confirmación administrativa"),
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);
        if (confirm != MessageBoxResult.Yes)
        {
            return;
        }

        // The key holds the old and new values, the admin name and the reason, but not the
        // password. Retyping the password alone keeps the same operation id.
        var signature =
            $"{staff.Id}|{staff.Mode}|{staff.Commission.ToString(CultureInfo.InvariantCulture)}|{staff.TipsEnabled}|{mode}|{rate.ToString(CultureInfo.InvariantCulture)}|{tipsEnabled}|{AdminUser.Text.Trim()}|{reason}";
        if (pendingOperation is null || signature != pendingSignature)
        {
            pendingOperation = Guid.NewGuid();
            pendingSignature = signature;
        }

        busy = true;
        EmployeeSelector.IsEnabled = false;
        SavePolicyButton.IsEnabled = false;
        try
        {
            // The signed-in admin saves through the session service. Anyone else authenticates
            // with the typed user and password.
            if (ApplicationSession.Identity?.UserId == adminUserId)
            {
                await new SessionSettingsService(InventoryConnection.RequiredConnectionString).SavePolicyAsync(
                    pendingOperation.Value,
                    staff.Id,
                    staff.Mode,
                    staff.Commission,
                    staff.TipsEnabled,
                    mode,
                    rate,
                    tipsEnabled,
                    reason);
            }
            else
            {
                await service.UpdateCompensationPolicyAsync(
                    pendingOperation.Value,
                    staff.Id,
                    staff.Mode,
                    staff.Commission,
                    staff.TipsEnabled,
                    mode,
                    rate,
                    tipsEnabled,
                    AdminUser.Text.Trim(),
                    AdminPassword.Password,
                    reason);
            }

            // Only success clears the reason and the pending id. A failure keeps both, so a retry
            // is matched as the same operation.
            PolicyReason.Clear();
            pendingOperation = null;
            pendingSignature = null;
            StatusLabel.Text = QuarilioLanguage.Text("Política guardada y el cambio quedó registrado.");
        }
        catch (Exception ex)
        {
            StatusLabel.Text = QuarilioLanguage.Text("No se guardó el cambio.");
            NotificationWindow.Present(this, UiMessages.Friendly(ex), NoticeKind.Error);
            // This return skips the refresh, but finally still runs first.
            return;
        }
        finally
        {
            // The password is cleared after every attempt, whether it succeeded or failed.
            AdminPassword.Clear();
            busy = false;
            EmployeeSelector.IsEnabled = adminMode;
            SavePolicyButton.IsEnabled = adminMode && selected?.Active == true;
        }

        // Reloads the saved policy and history. It runs after finally because RefreshAsync does
        // nothing while busy is true.
        await RefreshAsync();
    }
}
