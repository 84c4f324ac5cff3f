/*
 * Declares immutable records with value equality that carry login, staff, menu, table, bottle and
 * transfer data.
 */
namespace Quarilio.LocalApi;

public sealed record TouchBottleRequest(int ExpectedVersion, string Code, bool Detach);
public sealed record TouchTransferRequest(Guid OperationKey, int ExpectedVersion, string ReceiverPin);
public sealed record TouchMenuRow(int Id, string Name, string Category, decimal Price, decimal SizeMl, bool HasPhoto, string Barcode);
public sealed record CashierLogin(string UserName, string Password);
public sealed record LoginResult(string Token, string DisplayName, string Role, int UserId, DateTimeOffset ExpiresUtc)
{
    /// <summary>
    /// Portrait sits outside the positional parameters, so it is set only through an object
    /// initializer and stays null otherwise; record equality compares this array by reference.
    /// </summary>
    public byte[]? Portrait { get; init; }
}
public sealed record StaffDirectoryRow(int Id, string Name);
public sealed record OpenTableRequest(string Label);
