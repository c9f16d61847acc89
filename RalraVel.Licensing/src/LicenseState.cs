/*
 * Mutable state with settable members, holding the key, token, trial request, server replies and
 * timing markers.
 */
namespace RalraVel.Licensing;

public sealed class LicenseState
{
    public int Version { get; set; } = 1;
    /// <summary>
    /// Empty by default rather than null.
    /// </summary>
    public string DeviceId { get; set; } = "";
    public string? LicenseKey { get; set; }
    public string? ValidationToken { get; set; }
    public bool TrialRequested { get; set; }
    public DateTimeOffset? MaxObservedUtc { get; set; }
    public DateTimeOffset? NextAttemptUtc { get; set; }
    public string? ServerStatus { get; set; }
    public string? ServerMessage { get; set; }
}
