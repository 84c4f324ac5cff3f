/*
 * Positional records for refund requests; both carry an operation key, sale id and shift id, and
 * the full refund also carries amounts and supervisor credentials.
 */
namespace Quarilio.LocalApi;

public sealed record RefundRequest(
    Guid OperationKey,
    long SaleId,
    long ShiftId,
    decimal Cash,
    decimal Card,
    string Reason,
    string SupervisorUserName,
    string SupervisorPassword,
    string ProductBarcode,
    long SaleLineId,
    decimal Zelle);

public sealed record RefundReconcileRequest(
    Guid OperationKey,
    long SaleId,
    long ShiftId);
