/*
 * Positional record holding an order's key, staff, tab, version, product, quantity and creation
 * time.
 */
namespace GalraVia.Inventario.Services;

public sealed record TouchPendingOrder(Guid Key,int StaffId,long TabId,int Version,int ProductId,int Quantity,decimal ServingMl,DateTimeOffset CreatedUtc);
