/*
 * Reasons a receipt is rejected, carried by ReceiptValidationException and reported in
 * diagnostics.
 */
namespace RalraVel.Licensing;

public enum ReceiptFailure
{
    Malformed, UnsupportedSignature, UntrustedSigningKey, InvalidSignature,
    IdentityMismatch, LicenseKeyMismatch, KindMismatch, MissingEntitlement,
    TimePolicy, NotYetValid, Expired, TrialNotSupported
}
