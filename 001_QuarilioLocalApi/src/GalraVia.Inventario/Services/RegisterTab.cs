/*
 * Carries a register tab's details and lines as a value-equal record.
 */
namespace GalraVia.Inventario.Services;

public sealed record RegisterTab(
    long Id,
    string TableLabel,
    string WaitressLabel,
    string Status,
    int Version,
    IReadOnlyList<RegisterTabLine> Lines)
{
    /// <summary>
    /// Stays null unless set in an initializer, because the constructor omits it.
    /// </summary>
    public long? SaleId { get; init; }
}
