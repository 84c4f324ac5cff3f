/*
 * Immutable records that carry report rows for cash shifts, staff commissions, tips, warning
 * counts and discounted sales; they only hold values and compute nothing.
 */
using System;
using Microsoft.Data.SqlClient;

namespace GalraVia.Inventario.Services;

/// <summary>
/// ClosedUtc and the expected, counted and difference cash amounts are nullable, so readers must
/// handle them being absent.
/// </summary>
public sealed record ReportShift(
    long Id,
    string Cashier,
    DateTime OpenedUtc,
    DateTime? ClosedUtc,
    decimal OpeningCash,
    decimal? ExpectedCash,
    decimal? CountedCash,
    decimal? DifferenceCash);

public sealed record ReportCommission(
    int StaffId,
    string Name,
    decimal NetAttributed,
    decimal EstimatedCommission);

public sealed record ReportTip(
    int StaffId,
    string Name,
    decimal ExternalTipAllocated);


/// <summary>
/// Both fields are plain long counts.
/// </summary>
public sealed record ReportWarnings(
    long LegacyNameLines,
    long SalesWithoutCommissionSnapshot);

public sealed record ReportDiscount(
    DateTime Date,
    long SaleId,
    string Table,
    string Cashier,
    decimal OriginalTotal,
    decimal Discount,
    decimal Collected);
