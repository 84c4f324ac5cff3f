/*
 * Checks that LAN client types read what the server types write by round-tripping each server
 * value through System.Text.Json with web defaults, which use camelCase names and case-insensitive
 * reading. Anonymous objects supply the server's JSON shape where only an id or version field
 * matters.
 */
using System.Text.Json;
using GalraVia.Inventario.Services;

namespace Quarilio.Tests;

public sealed class LanContractTests
{
    static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Serializes in the server's shape and reads back as the client type, so a renamed property
    /// surfaces as a default value in an assertion.
    /// </summary>
    static T Read<T>(object server) => JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(server, Web), Web)!;

    [Fact]
    public void ClientReadsWhatTheServerAnswers()
    {
        var tab = Read<LanTab>(new RegisterTab(9, "Mesa 4", "Ana", "ABIERTA", 3,
            [new RegisterTabLine(1, 2, "Ron", 2, 0m, 5.50m, 11.00m)]) { SaleId = null });
        Assert.Equal(("Mesa 4", "Ana", "ABIERTA", 3), (tab.TableLabel, tab.WaitressLabel, tab.Status, tab.Version));
        Assert.Equal(11.00m, Assert.Single(tab.Lines).LineTotal);
        // A server field named id lands in client properties with other names, such as ShiftId or
        // TabId.
        Assert.Equal(41, Read<LanShift>(new { id = 41L }).ShiftId);
        Assert.Equal(7, Read<LanCreatedTable>(new { id = 7L }).TabId);
        Assert.Equal(12, Read<LanReservationCreated>(new { id = 12L }).ReservationId);
        Assert.Equal(5, Read<LanRefund>(new { id = 5L }).RefundId);
        Assert.Equal(4, Read<LanNewVersion>(new { version = 4 }).Version);
        // The nested health and receipts objects arrive as raw JSON elements exposed as Settings
        // and Receipt.
        var health = Read<LanConfigurationHealth>(new { health = new { ok = true }, receipts = new { broken = 0 } });
        Assert.True(health.Settings.GetProperty("ok").GetBoolean());
        Assert.Equal(0, health.Receipt.GetProperty("broken").GetInt32());
    }
}
