using Microsoft.Data.SqlClient;
namespace GalraVia.Inventario.Services;

/// <summary>Operación física elegida por una persona y reconocida por el servidor.</summary>
public sealed record StockAction(Guid Key, int UserId, string UserName, int ProductId, StockActionKind Kind, decimal Quantity, DateTime? ExpiryDate = null, long? LotId = null, string? Reason = null, string? BottleCodes = null);

/// <summary>
/// Receive needs "receive", Adjust and WithdrawLot need "adjust", and the rest need "bottles".
/// </summary>
public enum StockActionKind { Receive, Adjust, OpenBottle, Shot, WithdrawLot }
