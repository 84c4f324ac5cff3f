namespace GalraVia.Inventario.Services;

public sealed record StockOverview(int ProductId, string? Barcode, string Name, string? Category, decimal PresentationMl, decimal Price, decimal SealedUnits, decimal OpenMl, decimal ExpiredUnits);

public sealed record OpenBottleView(long BottleId, string ProductName, decimal RemainingMl, DateTime OpenedAt, string OpenedBy)
{
    public int ProductId { get; init; }
}

public sealed record MovementView(long MovementId, string ProductName, decimal QuantityDelta, string? Reason, string Actor, DateTime CreatedAt)
{
    public int ProductId { get; init; }
    public decimal VolumeMlDelta { get; init; }
}

public sealed record InventoryLot(long LotId, int ProductId, decimal Units, DateTime? ExpiryDate);
