/// <summary>
/// Request carrying one integer, the version the caller expects.
/// </summary>
internal sealed record TouchPaymentRequest(int ExpectedVersion);
