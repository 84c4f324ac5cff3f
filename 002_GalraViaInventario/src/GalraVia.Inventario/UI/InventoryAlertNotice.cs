/*
 * Record carrying one product's inventory alert; Type defaults to an empty string.
 */
namespace GalraVia.Inventario.UI;

public sealed record InventoryAlertNotice(int ProductId,string Product,string Description,decimal Quantity)
{
 public string Type{get;init;}="";
}
