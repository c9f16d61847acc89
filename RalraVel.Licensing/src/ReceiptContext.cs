/*
 * Two records: the values a receipt is checked against, and a receipt's fields after verification.
 */
namespace RalraVel.Licensing;

public sealed record ReceiptContext(
    string Issuer,
    string AppId,
    string DeviceId,
    string LicenseKey,
    string RequiredEntitlement);

/// <summary>
/// Only LicenseExpiresUtc may be null; every other time is required.
/// </summary>
public sealed record VerifiedReceipt(
    string Subject,
    string Kind,
    DateTimeOffset IssuedUtc,
    DateTimeOffset NotBeforeUtc,
    DateTimeOffset OfflineUntilUtc,
    DateTimeOffset RefreshAfterUtc,
    DateTimeOffset? LicenseExpiresUtc);
