/*
 * Records and exception types for the LAN client. The records carry settings, compensation and
 * refund data, with loosely structured parts kept as raw JsonElement values. Two
 * InvalidOperationException subclasses signal rejected refund and payment operations.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalraVia.Inventario.Services;

/// <summary>
/// The JSON names differ from the property names: Settings is read from "health" and Receipt from
/// "receipts".
/// </summary>
public sealed record LanConfigurationHealth(
    [property: JsonPropertyName("health")] JsonElement Settings,
    [property: JsonPropertyName("receipts")] JsonElement Receipt);

public sealed record LanBusinessSettingsResult(
    LanBusinessSettings Current,
    JsonElement History);

public sealed record LanCompensationEmployee(
    int Id,
    string Name,
    string Photo,
    string Phone,
    string Mode,
    decimal Commission,
    bool Active,
    bool TipsEnabled);

public sealed record LanCompensationReport(
    LanCompensationEmployee Employee,
    JsonElement Sales,
    JsonElement Shares,
    JsonElement PeriodTips,
    JsonElement HistoricalTips,
    JsonElement History,
    long UnverifiedAttributions);

public sealed record LanRefundPreview(RefundableBottle Match);

public sealed class LanConfirmedRefundRejection : InvalidOperationException
{
    public LanConfirmedRefundRejection(string message) : base(message)
    {
    }
}

public sealed class LanConfirmedPaymentRejection : InvalidOperationException
{
    /// <summary>
    /// Error number 51302 selects the message saying the table is already charged by another
    /// operation; any other number gets the generic rejection message.
    /// </summary>
    public LanConfirmedPaymentRejection(int sqlErrorNumber) : base(sqlErrorNumber == 51302
        ? "La mesa ya figura cobrada con otra operación. Actualiza Caja y revisa el comprobante."
        : "El cobro fue rechazado y la operación no se completó.")
    {
    }
}
