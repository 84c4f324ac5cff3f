/*
 * Holds the inventory records for products, stock lots and quantity movements, plus static rules
 * that reject malformed products and count the whole servings left in a container.
 */
namespace GalraVia.Inventario.Domain
{
    public sealed record Product(int Id,string Barcode,string Name,string Category,decimal SizeMl,decimal SalePrice,bool TracksExpiry,string PhotoPath);
    public sealed record StockLot(long Id,int ProductId,decimal Units,DateOnly? ExpiryDate);
    public sealed record InventoryMovement(long Id,int ProductId,decimal QuantityDelta,string Reason,string Actor,DateTimeOffset At);

    public static class InventoryRules
    {
        public static void ValidateProduct(Product p)
        {
            if(string.IsNullOrWhiteSpace(p.Barcode)||string.IsNullOrWhiteSpace(p.Name))
                throw new ArgumentException("Código y nombre son obligatorios.");
            bool badText=p.Barcode.Length>80||p.Name.Length>200||string.IsNullOrWhiteSpace(p.Category)||p.Category.Length>80;
            // A null PhotoPath counts as length zero; size must be positive, while a zero price
            // passes.
            bool badRest=(p.PhotoPath?.Length??0)>500||p.SizeMl<=0m||p.SalePrice<0m;
            if(badText||badRest)
                throw new ArgumentException("Presentación o precio inválido.");
        }

        public static decimal Portions(decimal remainingMl,decimal servingMl)
        {
            if(servingMl<=0m||remainingMl<0m) throw new ArgumentOutOfRangeException(nameof(servingMl));
            // Partial servings are dropped: 750 ml at 60 ml gives 12.5, floored to 12.
            return decimal.Floor(remainingMl/servingMl);
        }
    }
}
