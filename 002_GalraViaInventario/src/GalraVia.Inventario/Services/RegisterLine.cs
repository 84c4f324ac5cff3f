/*
 * Immutable record pairing a product id with a quantity and optional ServingMl.
 */
namespace GalraVia.Inventario.Services;
/// <summary>
/// ServingMl is zero unless given; equality compares all three values.
/// </summary>
public sealed record RegisterLine(int ProductId,int Quantity,decimal ServingMl=0);
