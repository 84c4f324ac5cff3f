/*
 * Immutable records carry cashier data about tables, tabs with their lines, waitresses, shifts and
 * sales; two of them read a JSON "id" field into differently named properties.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace GalraVia.Inventario.Services;

public sealed record LanCashierTable(long Id, string TableLabel, string WaitressLabel, int Version, decimal Total, bool PaymentRequested)
{
    /// <summary>
    /// Total uses the current culture's currency format, so in en-US, label "Mesa 3" and total 120
    /// give "Mesa 3 · $120.00", with the pending suffix only when PaymentRequested.
    /// </summary>
    public string Caption => $"{TableLabel} · {Total:C}{(PaymentRequested ? " · Pendiente de cobro" : string.Empty)}";
}

public sealed record LanTabLine(long Id, int ProductId, string Name, int Quantity, decimal ServingMl, decimal UnitPrice, decimal LineTotal);
public sealed record LanTab(long Id, string TableLabel, string WaitressLabel, string Status, int Version, IReadOnlyList<LanTabLine> Lines);
public sealed record LanWaitress(string Key, string Label);
/// <summary>
/// ShiftId is nullable, so an absent or null "id" deserializes to null.
/// </summary>
public sealed record LanShift([property: JsonPropertyName("id")] long? ShiftId);
public sealed record LanCreatedTable([property: JsonPropertyName("id")] long TabId);
public sealed record LanNewVersion(int Version);
public sealed record LanSale(long SaleId);
