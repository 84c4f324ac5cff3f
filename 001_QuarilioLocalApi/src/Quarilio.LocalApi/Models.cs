/*
 * Immutable positional records with value equality that carry request inputs for adding lines,
 * opening and closing shifts, paying and reconciling, each keyed by a Guid OperationKey.
 */
namespace Quarilio.LocalApi;

public sealed record AddLineRequest(Guid OperationKey, int ExpectedVersion, int ProductId, int Quantity, decimal ServingMl);

public sealed record ShiftOpenRequest(Guid OperationKey, decimal OpeningCash);

public sealed record ShiftCloseRequest(Guid OperationKey, long ShiftId, decimal CountedCash, string? Note);

/// <summary>
/// Zelle and discount fields are optional, defaulting to zero amounts and null strings when
/// omitted.
/// </summary>
public sealed record PayRequest(Guid OperationKey, int ExpectedVersion, long ShiftId,
    string PaymentMethod, decimal Paid, decimal? CashAmount, decimal? CardAmount,
    decimal ZelleAmount = 0, string? ZelleReference = null,
    decimal DiscountAmount = 0, string? DiscountPassword = null);

public sealed record ReconcileRequest(Guid OperationKey, long TabId);
