namespace GalraVia.Inventario.Services;

// Producto de la comanda en recibo/cuenta. Total se envía como número.

public sealed record ReceiptProduct(
    string Name,
    int Quantity,
    decimal ServingMl,
    decimal UnitPrice,
    decimal Total,
    bool HasNameSnapshot);
