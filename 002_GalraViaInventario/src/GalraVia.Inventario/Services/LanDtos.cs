/*
 * Declares immutable records that carry receipt, reconciliation, refund, table and reservation
 * data; two of them map a JSON "id" property onto a more specific name.
 */
using System;
using System.Text.Json.Serialization;

namespace GalraVia.Inventario.Services;

public sealed record LanReceipt(string Receipt);
/// <summary>
/// Cancelled defaults to false when the caller leaves it out, and each id may be null.
/// </summary>
public sealed record LanReconciliation(long? SaleId, string? TabStatus, long? TabSaleId, bool OperationMatchesTab, bool Cancelled = false);
/// <summary>
/// With System.Text.Json, the JSON "id" value binds to RefundId.
/// </summary>
public sealed record LanRefund([property: JsonPropertyName("id")] long RefundId);
public sealed record LanRefundCheck(long? RefundId, bool OperationMatchesSale, bool Cancelled = false);

public sealed record LanVenueTable(int Id, string Table, string Zone, int Capacity, bool Blocked, string State);
/// <summary>
/// The record does not check that StartUtc and EndUtc are UTC or in order.
/// </summary>
public sealed record LanVenueReservation(long Id, string Table, string Customer, DateTime StartUtc, DateTime EndUtc,
    int Guests, string State, decimal DepositRequired, decimal MinimumSpend);
public sealed record LanReservationCreated([property: JsonPropertyName("id")] long ReservationId);
