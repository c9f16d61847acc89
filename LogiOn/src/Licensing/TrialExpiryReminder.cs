/*
 * Decides when to show the trial-ended reminder: once per instance, after an hour of uptime, while
 * not busy. Afterwards Highlighted stays true while the trial remains expired.
 */
namespace LogiOn.Licensing;

/// <summary>Shows one trial-ended reminder per process and keeps it highlighted afterwards.</summary>
sealed class TrialExpiryReminder
{
    public const string Message = "Your trial has ended. Please consider purchasing a license.";

    private bool _shown;
    public bool Highlighted { get; private set; }

    public bool Evaluate(LicenseView license, TimeSpan uptime)
    {
        bool expired = license.LicensingRequired && license.TrialExpired && !license.IsEntitled;
        // Highlighted drops to false once the trial is no longer expired, but _shown stays set, so
        // Evaluate never returns true again.
        Highlighted = expired && _shown;
        if (!expired || license.Busy || _shown || uptime < TimeSpan.FromHours(1)) return false;

        _shown = Highlighted = true;
        return true;
    }
}
