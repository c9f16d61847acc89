/*
 * Records a battery percentage with the time it was reported and the time it was retrieved.
 */
namespace LogiOn.Core;

public sealed record BatteryReading(
    int Percent,
    DateTimeOffset? ReportedAt,
    DateTimeOffset RetrievedAt)
{
    /// <summary>
    /// A null ReportedAt never counts as old; otherwise a report becomes old after more than six
    /// hours.
    /// </summary>
    public bool IsOld(DateTimeOffset now) => ReportedAt is { } reportedAt && now - reportedAt > TimeSpan.FromHours(6);

    public static BatteryReading? Create(int percent, DateTimeOffset? reportedAt, DateTimeOffset now)
    {
        // Percentages outside 0 to 100 give null instead of a reading.
        if (percent is < 0 or > 100)
        {
            return null;
        }

        return new BatteryReading(percent, reportedAt, now);
    }
}
