/*
 * Positional record for a table reservation: UTC time window, guests, deposit, minimum spend.
 */
namespace Quarilio.LocalApi;

public sealed record ReserveRequest(
    int TableId,
    string Customer,
    string Phone,
    DateTime StartUtc,
    DateTime EndUtc,
    int Guests,
    string Notes,
    decimal DepositRequired,
    decimal MinimumSpend);
