/*
 * Immutable data for one sale's receipt, covering the payment split, business details and
 * products; the change and legacy-name flag are recomputed on each read.
 */
namespace GalraVia.Inventario.Services;

public sealed record SaleReceipt(
    long Id,
    DateTime CreatedUtc,
    int CashierId,
    string CashierName,
    string Table,
    string Staff,
    string PaymentMethod,
    decimal Total,
    decimal Paid,
    long? ShiftId,
    decimal CashAmount,
    decimal CardAmount,
    string? Business,
    string? Address,
    string? Phone,
    string? Footer,
    IReadOnlyList<ReceiptProduct> Products)
{
    // Referencia de pago Zelle de la venta.
    public string? ZelleReference { get; init; }
    // Logo del negocio.
    public byte[]? Logo { get; init; }
    /// <summary>
    /// Change never goes negative: Paid 50 and Total 42.5 give 7.5, while Paid 30 gives 0.
    /// </summary>
    public decimal Change => Math.Max(0m, Paid - Total);
    public decimal ZelleAmount { get; init; }
    public decimal DiscountAmount { get; init; }
    public string? CustomerAlias { get; init; }
    /// <summary>
    /// True when at least one product has no name snapshot; an empty product list gives false.
    /// </summary>
    public bool HasLegacyNames => Products.Any(p => !p.HasNameSnapshot);
}
