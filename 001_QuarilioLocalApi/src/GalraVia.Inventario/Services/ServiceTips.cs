/*
 * Holds a tip summary as an allocated amount and a receipt count.
 */
namespace GalraVia.Inventario.Services;

public sealed record ServiceTipSummary(decimal Allocated, int Receipts);
