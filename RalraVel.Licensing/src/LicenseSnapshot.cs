/*
 * Immutable license status for callers, combining status text, entitlement and key flags, and
 * optional time limits.
 */
namespace RalraVel.Licensing;

public sealed record LicenseSnapshot
{
    public required string Status { get; init; }
    public required string Message { get; init; }
    /// <summary>
    /// Empty string by default, unlike the nullable fields below.
    /// </summary>
    public string DeviceId { get; init; } = "";
    public bool IsEntitled { get; init; }
    public bool HasLicenseKey { get; init; }
    public bool CanStartTrial { get; init; }
    public string? Kind { get; init; }
    public DateTimeOffset? OfflineUntilUtc { get; init; }
    public DateTimeOffset? LicenseExpiresUtc { get; init; }
    public DateTimeOffset? RefreshAfterUtc { get; init; }
}
