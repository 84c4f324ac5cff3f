using System;

namespace Quarilio.LocalApi;

// Region: Reservation Requests

/// <summary>
/// Represents a request to update the status of a reservation.
/// </summary>
public sealed record ReservationStatusRequest(string Expected, string Next);

// Region: Inventory Requests

/// <summary>
/// Represents a request to add inventory by receiving a lot.
/// </summary>
/// <param name="OperationKey">Unique operation identifier for idempotency.</param>
/// <param name="ProductId">The product being received.</param>
/// <param name="Units">Number of units to receive.</param>
/// <param name="Expiry">Optional expiration date.</param>
public sealed record InventoryLotRequest(Guid OperationKey, int ProductId, decimal Units, DateTime? Expiry);

/// <summary>
/// Represents a request to sync inventory by counting actual units.
/// </summary>
/// <param name="OperationKey">Unique operation identifier for idempotency.</param>
/// <param name="ProductId">The product being counted.</param>
/// <param name="CountedUnits">Actual counted units in stock.</param>
public sealed record InventoryCountRequest(Guid OperationKey, int ProductId, decimal CountedUnits);

/// <summary>
/// Represents a request to remove a bottle from inventory.
/// </summary>
/// <param name="OperationKey">Unique operation identifier for idempotency.</param>
/// <param name="ProductId">The product being removed.</param>
public sealed record InventoryBottleRequest(Guid OperationKey, int ProductId);

/// <summary>
/// Represents a request to remove milliliters from inventory.
/// </summary>
/// <param name="OperationKey">Unique operation identifier for idempotency.</param>
/// <param name="ProductId">The product being poured.</param>
/// <param name="Milliliters">Amount in milliliters to remove.</param>
public sealed record InventoryShotRequest(Guid OperationKey, int ProductId, decimal Milliliters);

/// <summary>
/// Represents a request to reconcile inventory for a reservation item commit.
/// </summary>
/// <param name="OperationKey">Unique operation identifier.</param>
/// <param name="ProductId">The product being consumed.</param>
/// <param name="Units">Number of units consumed.</param>
public sealed record InventoryReceiptReconcileRequest(Guid OperationKey, int ProductId, decimal Units);

/// <summary>
/// Generic inventory operation reconcile request.
/// </summary>
/// <param name="OperationKey">Unique operation identifier.</param>
/// <param name="ProductId">The product being affected.</param>
/// <param name="Kind">Operation kind.</param>
/// <param name="Amount">Amount for the operation.</param>
public sealed record InventoryOperationReconcileRequest(
    Guid OperationKey, 
    int ProductId, 
    string Kind, 
    decimal Amount);
