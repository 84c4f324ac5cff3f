namespace GalraVia.Inventario.Services;

// DTO del panel Caja: mesero con pedidos pendientes y número de sus mesas abiertas.

public sealed record CashierWaitress(string Key, string Label, long PendingCount = 0)
{
    /// <summary>
    /// Set only through an initializer; it defaults to 0 apart from PendingCount.
    /// </summary>
    public long OpenTableCount { get; init; }
}
