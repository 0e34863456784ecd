namespace PelroLix;

/// <summary>
/// Represents the current status of a value series, including the latest value and time,
/// the current warning state, and when each threshold level was exceeded.
/// </summary>
/// <param name="ValueSpec">The value limit with notification, warning, and limit thresholds.</param>
/// <param name="LatestValue">The most recent value in the series, or null if no data exists.</param>
/// <param name="LatestAt">The timestamp of the most recent value, or null if no data exists.</param>
/// <param name="CurrentState">The warning state of the latest value (Ok, Notification, Warning, or Limit).</param>
/// <param name="AboveNotificationSince">The start timestamp of the current contiguous period where values have been above or at the notification threshold, or null if not currently above that threshold or no notification threshold is configured.</param>
/// <param name="AboveWarningSince">The start timestamp of the current contiguous period where values have been above or at the warning threshold, or null if not currently above that threshold or no warning threshold is configured.</param>
/// <param name="AboveLimitSince">The start timestamp of the current contiguous period where values have been above or at the limit threshold, or null if not currently above that threshold or no limit threshold is configured.</param>
public record CurrentValueStatus(
    ValueWithLimit ValueSpec,
    decimal? LatestValue,
    DateTimeOffset? LatestAt,
    WarningStates CurrentState,
    DateTimeOffset? AboveNotificationSince,
    DateTimeOffset? AboveWarningSince,
    DateTimeOffset? AboveLimitSince)
{
    /// <summary>
    /// Gets the start timestamp of the current contiguous period where values have been above or at the specified threshold.
    /// </summary>
    /// <param name="threshold">The warning threshold level to check.</param>
    /// <returns>The timestamp when the current above-threshold period started, or null if not currently above that threshold or if that threshold is not configured.</returns>
    public DateTimeOffset? AboveSince(WarningStates threshold)
    {
        // Ok and any other state have no threshold period, so they always map to null rather than
        // throwing.
        return threshold switch
        {
            WarningStates.Notification => AboveNotificationSince,
            WarningStates.Warning => AboveWarningSince,
            WarningStates.Limit => AboveLimitSince,
            _ => null
        };
    }
}
