/*
 * Immutable records carrying staff, table, menu product and commission values, with sale-level
 * commission rows and per-sale share rows kept as separate shapes.
 */
using Microsoft.Data.SqlClient;

namespace GalraVia.Inventario.Services;

/// <summary>
/// Positional records compare by value, so two members with identical fields are equal.
/// </summary>
public sealed record ServiceStaffMember(int Id,string Name,string Photo,string Phone,
    string Mode,decimal Commission,bool Active,bool TipsEnabled);
public sealed record ServiceStaffTable(long Id,string Table,int Version,decimal Total);
public sealed record ServiceMenuProduct(int Id,string Name,decimal Price,decimal SizeMl);
public sealed record ServiceStaffCommission(long SaleId,DateTime CreatedUtc,
    decimal Gross,decimal Refunded,decimal Net,decimal EstimatedCommission);
public sealed record ServiceCommissionShare(long SaleId,decimal SharePercent,
    decimal Rate,decimal Net,decimal Estimated);
