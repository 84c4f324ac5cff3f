/*
 * Immutable request records holding PIN logins, a table label with alias, and alias-only data.
 */
namespace Quarilio.LocalApi;

public sealed record StaffLogin(int StaffId,string Pin);
public sealed record TouchPinLogin(string Pin);
public sealed record TouchOpenTableRequest(string Label,string Alias);
public sealed record TouchAliasRequest(string Alias);
