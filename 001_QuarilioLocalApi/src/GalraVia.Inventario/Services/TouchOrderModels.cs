using System;

namespace GalraVia.Inventario.Services;

/// <summary>Producto agotado en el momento del pedido.</summary>
public sealed class TouchProductUnavailableException : InvalidOperationException
{
    /// <summary>
    /// The message is fixed and carries no product id. Since the type derives from
    /// InvalidOperationException, any handler catching that base type also catches this one, so it
    /// has to be caught first if a sold-out product needs different handling.
    /// </summary>
    public TouchProductUnavailableException() : base("Producto agotado para este pedido.") { }
}

/// <summary>La cuenta está pendiente de cobro: no se le pueden agregar artículos.</summary>
public sealed class TouchPaymentPendingException : InvalidOperationException
{
    /// <summary>
    /// The message speaks to the operator directly ("No puedes agregar artículos"), so it can be
    /// shown as is. Like the sold-out exception, it derives from InvalidOperationException, so a
    /// handler for the base type placed before this one would hide it.
    /// </summary>
    public TouchPaymentPendingException() : base("La cuenta está pendiente de cobro. No puedes agregar artículos.") { }
}

/// <summary>Operadora de la barra.</summary>
/// <param name="Id">Identificador de la operadora.</param>
/// <param name="Name">Nombre con el que aparece en la barra.</param>
/// <param name="Token">Token de la operadora.</param>
public sealed record TouchOperator(int Id, string Name, Guid Token)
{
    /// <summary>Retrato de la operadora; null si no hay ninguno.</summary>
    public byte[]? Portrait { get; init; }
}

/// <summary>Mesa del salón, ocupada o no.</summary>
/// <param name="Table">Etiqueta de la mesa.</param>
/// <param name="State">Estado de la cuenta abierta; null si la mesa está libre.</param>
/// <param name="TabId">Cuenta abierta en esa mesa, si la hay.</param>
/// <param name="Version">Versión para control de concurrencia de la cuenta.</param>
/// <param name="Total">Total acumulado de la cuenta.</param>
/// <param name="CustomerAlias">Alias con el que entró el cliente.</param>
public sealed record TouchTable(string Table, string? State, long? TabId, int Version, decimal Total, string? CustomerAlias)
{
    /// <summary>Si el cliente ha pedido la cuenta.</summary>
    public bool PaymentRequested { get; init; }

    /// <summary>Si la cuenta está en estado 'MIA'.</summary>
    public bool Mine => State == "MIA";

    /// <summary>Nombre con el que aparece en la rejilla de mesas.</summary>
    public string Display => string.IsNullOrWhiteSpace(CustomerAlias) ? Table : $"{Table} · {CustomerAlias}";
}

/// <summary>Producto del catálogo.</summary>
/// <param name="Id">Identificador del producto.</param>
/// <param name="Name">Nombre del producto.</param>
/// <param name="Category">Categoría del producto.</param>
/// <param name="Price">Precio del producto.</param>
/// <param name="SizeMl">Volumen en mililitros.</param>
/// <param name="PhotoPath">Foto del producto.</param>
/// <param name="Barcode">Código de barras del producto, si lo tiene.</param>
public sealed record TouchProduct(int Id, string Name, string Category, decimal Price, decimal SizeMl, string? PhotoPath, string? Barcode = null);

/// <summary>Lo que ha pasado con un pedido.</summary>
/// <param name="TabId">Cuenta sobre la que se volcó.</param>
/// <param name="ExpectedVersion">Versión de la cuenta al pedir la escritura.</param>
/// <param name="ProductId">Producto servido.</param>
/// <param name="Quantity">Cantidad del producto.</param>
/// <param name="ServingMl">Ración en mililitros.</param>
/// <param name="NewVersion">Versión de la cuenta tras la escritura.</param>
public sealed record TouchOrderOutcome(long TabId, int ExpectedVersion, int ProductId, int Quantity, decimal ServingMl, int NewVersion);

/// <summary>Vínculo de una botella por su nombre.</summary>
/// <param name="Name">Nombre de la botella.</param>
/// <param name="WasLinked">Si la botella quedó vinculada.</param>
public sealed record TouchBottleLink(string Name, bool WasLinked);
