/*
 * Holds a table's closing receipt: line items with price, quantity and optional serving size,
 * header details, and a total summed from the line totals.
 */
using System.Text.Json;

namespace GalraVia.Inventario.Services;

public sealed record MiniCloseLine(long Id, string Product, int Quantity, decimal UnitPrice, decimal Total)
{
    public int ProductId { get; init; }
    public decimal ServingMl { get; init; }
    /// <summary>
    /// Serving size is appended only when positive, with up to three decimals, e.g. 330.5 gives "…
    /// · 330.5 ml".
    /// </summary>
    public string Description => ServingMl > 0 ? $"{Product} · {ServingMl:0.###} ml" : Product;
}

public sealed record MiniCloseReceipt(
    string Table,
    string Staff,
    int Version,
    IReadOnlyList<MiniCloseLine> Lines)
{
    public string CustomerAlias { get; init; }
    public DateTime? OpenedUtc { get; init; }
    public DateTime? PaymentRequestedUtc { get; init; }
    public byte[]? Logo { get; init; }
    public string Business { get; init; } = "QUARILIO";
    public decimal Total => Lines.Sum(x => x.Total);

    /// <summary>
    /// Matching lines merge into the first one, summing quantity and total; lines with ProductId 0
    /// key on their own Id, so they never merge.
    /// </summary>
    public IEnumerable<MiniCloseLine> ConsolidatedLines() =>
        Lines.GroupBy(line => (line.ProductId, line.Product, line.ServingMl, line.UnitPrice, Isolated: line.ProductId == 0 ? line.Id : 0L))
            .Select(group => group.First() with
            {
                Quantity = group.Sum(line => line.Quantity),
                Total = group.Sum(line => line.Total)
            });
}
