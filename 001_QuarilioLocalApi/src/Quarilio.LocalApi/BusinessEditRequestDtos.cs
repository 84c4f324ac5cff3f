/*
 * Immutable positional records holding a business profile edit, including expected revision and
 * reason.
 */
namespace Quarilio.LocalApi;

public sealed record BusinessUpdateRequest(
    Guid OperationKey,
    int ExpectedRevision,
    string Name,
    string Address,
    string Phone,
    string Footer,
    string Jurisdiction,
    string Password,
    string Reason);
