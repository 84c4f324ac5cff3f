/*
 * Immutable positional records for product stock, stock alerts, inventory movements, apply and
 * receipt-confirmation results, and business settings. They hold data only, with value-based
 * equality and no validation.
 */
using System;

namespace GalraVia.Inventario.Services;

/// <summary>
/// Stock counts are decimals, so fractional units can be stored, and nothing here limits OpenMl to
/// PresentationMl.
/// </summary>
public sealed record LanStock(
    int ProductId,
    string Barcode,
    string Name,
    string Category,
    decimal PresentationMl,
    decimal Price,
    decimal SealedUnits,
    decimal OpenMl,
    decimal ExpiredUnits);

public sealed record LanStockAlert(int ProductId, string ProductName, string Type, decimal Quantity);

/// <summary>
/// QuantityDelta has no sign rule here.
/// </summary>
public sealed record LanInventoryMovement(
    long MovementId,
    string ProductName,
    decimal QuantityDelta,
    string Reason,
    string Actor,
    DateTime CreatedAt);

public sealed record LanInventoryApplied(bool Applied);

public sealed record LanReceiptCheck(bool Confirmed);

public sealed record LanBusinessSettings(
    string Name,
    string Address,
    string Phone,
    string ReceiptFooter,
    string TaxJurisdiction,
    int Revision,
    DateTime UpdatedUtc);
