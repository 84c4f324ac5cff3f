namespace GalraVia.Inventario.Services;

// Mesa/comanda abierta del panel Caja (tarjeta de mesa). Total se envía como número.

public sealed record CashierTable(
    long Id,
    string TableLabel,
    string WaitressLabel,
    int Version,
    decimal Total,
    string? CustomerAlias = null)
{
    /// <summary>
    /// Not a constructor parameter, so it stays false unless set in an object initializer; it still
    /// counts in record equality.
    /// </summary>
    public bool IsEmpty { get; init; }

    // true si el mesero marcó "cuenta lista".
    public bool PaymentRequested { get; init; }
}
