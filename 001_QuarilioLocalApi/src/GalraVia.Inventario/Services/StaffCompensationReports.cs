/*
 * Declares immutable records that group staff sales, commission, tip and audit data into report
 * results.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.SqlClient;

namespace GalraVia.Inventario.Services;

public sealed record StaffEarningsStatement(IReadOnlyList<StaffEarningsRow> Sales, IReadOnlyList<StaffTipRow> Tips);
/// <summary>
/// EstimatedTotal is stored as supplied; the record never derives it from the other amounts.
/// </summary>
public sealed record PersonalSettlement(decimal NetSales, decimal Commission, decimal ExternalTips, decimal EstimatedTotal);

/// <summary>
/// Record equality compares the list members by reference, not by their rows.
/// </summary>
public sealed record ServiceStaffCompensationReport(
    ServiceStaffMember Employee,
    IReadOnlyList<ServiceStaffCommission> Sales,
    IReadOnlyList<ServiceCommissionShare> Shares,
    ServiceTipSummary PeriodTips,
    ServiceTipSummary HistoricalTips,
    IReadOnlyList<ServiceStaffService.CompensationAuditRow> History,
    long UnverifiedAttributions);
