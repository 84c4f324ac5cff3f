/*
 * Immutable records describing a stock movement and an inventory lot with an optional expiry date.
 */
namespace GalraVia.Inventario.Services;

public sealed record MovementView(long MovementId, string ProductName, decimal QuantityDelta, string? Reason, string Actor, DateTime CreatedAt)
{
    /// <summary>
    /// These are not constructor parameters, so they stay 0 unless set in an object initializer.
    /// </summary>
    public int ProductId { get; init; }
    public decimal VolumeMlDelta { get; init; }
}

public sealed record InventoryLot(long LotId, int ProductId, decimal Units, DateTime? ExpiryDate);
