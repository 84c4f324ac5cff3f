/*
 * Holds one payment's amounts by method, the cash received and an optional reference.
 */
namespace GalraVia.Inventario.UI;
public sealed record PaymentSplit(decimal Cash, decimal Card, decimal Zelle,
                                  decimal ReceivedCash, string? Reference);
