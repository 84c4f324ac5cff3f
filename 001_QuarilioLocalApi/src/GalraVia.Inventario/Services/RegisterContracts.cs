/*
 * Holds the data for register refunds and shift closing: a refund split into cash, card and Zelle
 * amounts, a shift summary that adds up the three payment kinds, and a closing receipt pairing a
 * cashier name with that summary.
 */
namespace GalraVia.Inventario.Services;

public sealed record RegisterRefundRequest(
    Guid OperationKey,
    long SaleId,
    long ShiftId,
    int CashierId,
    string CashierName,
    int SupervisorId,
    string SupervisorName,
    decimal Cash,
    decimal Card,
    string Reason)
{
    public decimal Zelle { get; init; }
    public string BottleCode { get; init; }
    public string ProductBarcode { get; init; }
    public long? SaleLineId { get; init; }
    /// <summary>
    /// Unlike the supervisor session, the cashier session may be null.
    /// </summary>
    internal Guid? CashierSession { get; init; }
    internal Guid SupervisorSession { get; init; }
}

public sealed record RegisterShiftSummary(
    long ShiftId,
    decimal OpeningCash,
    decimal CashSales,
    decimal CardSales,
    decimal CashRefunds,
    decimal CardRefunds,
    decimal? ExpectedCash,
    decimal? DifferenceCash)
{
    public decimal ZelleSales { get; init; }
    public decimal ZelleRefunds { get; init; }
    public DateTime? ClosedUtc { get; init; }
    public decimal? CountedCash { get; init; }
    /// <summary>
    /// Computed on each read, not stored; for example, cash 100, card 50 and Zelle 25 give 175.
    /// </summary>
    public decimal TotalSales => CashSales + CardSales + ZelleSales;
    public decimal TotalRefunds => CashRefunds + CardRefunds + ZelleRefunds;
}

public sealed record RegisterClosingReceipt(
    string CashierName,
    RegisterShiftSummary Summary);
