/*
 * Records describing per-product stock totals and individual opened bottles; the ProductId of
 * OpenBottleView is set by initializer, not constructor, and stays 0 if omitted.
 */
namespace GalraVia.Inventario.Services;

public sealed record StockOverview(
    int ProductId,
    string Barcode,
    string Name,
    string Category,
    decimal PresentationMl,
    decimal Price,
    decimal SealedUnits,
    decimal OpenMl,
    decimal ExpiredUnits);

public sealed record OpenBottleView(
    long BottleId,
    string ProductName,
    decimal RemainingMl,
    DateTime OpenedAt,
    string OpenedBy)
{
    public int ProductId { get; init; }
}
