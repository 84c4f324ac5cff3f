/*
 * Row shapes for a staff report: per-sale earnings figures, and per-sale tip amounts split into
 * assigned and pending.
 */
using Microsoft.Data.SqlClient;

namespace GalraVia.Inventario.Services;

public sealed record StaffEarningsRow(long SaleId, DateTime CreatedUtc, decimal Gross, decimal Refunds, decimal Net, decimal Commission);
public sealed record StaffTipRow(long SaleId, string Reference, string Channel, DateTime CreatedUtc, decimal Assigned, decimal Pending);
