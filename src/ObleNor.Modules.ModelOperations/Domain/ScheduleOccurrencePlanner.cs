/*
 * Computes a schedule's next due time by stepping its last scheduled time forward by the cadence,
 * under the chosen catch-up policy.
 */
namespace ObleNor.Modules.ModelOperations.Domain;

public sealed class ScheduleOccurrencePlanner
{
    public static DateTimeOffset GetNextDueAt(
        DateTimeOffset scheduledFor,
        string cadence,
        string catchUpPolicy,
        int maxCatchUp,
        DateTimeOffset now)
    {
        // Rejects maxCatchUp outside 0 to 31 before the cadence or policy is checked.
        if (maxCatchUp is < 0 or > 31)
        {
            throw new ArgumentOutOfRangeException(nameof(maxCatchUp));
        }

        var candidate = Advance(scheduledFor, cadence);
        // ALL_WITH_LIMIT returns just the one next step, even when it is at or before now.
        if (catchUpPolicy.Equals("ALL_WITH_LIMIT", StringComparison.OrdinalIgnoreCase))
        {
            return candidate;
        }

        if (!catchUpPolicy.Equals("LATEST_ONLY", StringComparison.OrdinalIgnoreCase) &&
            !catchUpPolicy.Equals("SKIP_MISSED", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException($"Unsupported catch-up policy '{catchUpPolicy}'.");
        }

        var guard = 0;
        // Steps until strictly after now. For example, DAILY with scheduledFor at 09:00 two days
        // ago and now at 09:00 today gives yesterday, then today (equal, so stepped again), then
        // tomorrow 09:00.
        while (candidate <= now)
        {
            candidate = Advance(candidate, cadence);
            guard++;
            // Throws after 5000 extra steps, so a scheduledFor far behind now fails instead of
            // looping on.
            if (guard > 5000)
            {
                throw new InvalidOperationException("Schedule catch-up exceeded safety guard.");
            }
        }

        return candidate;
    }

    /// <summary>
    /// Matching ignores case. AddMonths clamps to month end, so the 31st plus one month gives the
    /// last day of a shorter month.
    /// </summary>
    private static DateTimeOffset Advance(DateTimeOffset value, string cadence) => cadence.ToUpperInvariant() switch
    {
        "DAILY" => value.AddDays(1),
        "WEEKLY" => value.AddDays(7),
        "MONTHLY" => value.AddMonths(1),
        "QUARTERLY" => value.AddMonths(3),
        "EVENT_DRIVEN" => value.AddYears(100),
        _ => throw new InvalidOperationException($"Unsupported cadence '{cadence}'.")
    };
}
