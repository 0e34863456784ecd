namespace PelroLix;

/// <summary>
/// Extension methods for ValueSeries to compute current status and warning state information.
/// </summary>
public static class ValueSeriesExtensions
{
    /// <summary>
    /// Computes the current status of a value series, including the latest value, timestamp,
    /// and when each threshold level was first exceeded.
    /// </summary>
    /// <param name="series">The value series to evaluate.</param>
    /// <returns>A CurrentValueStatus object containing all status information.</returns>
    public static CurrentValueStatus GetCurrentStatus(this ValueSeries series)
    {
        var valueSpec = series.ValueSpec;

        // With no values there is nothing to evaluate, so the state is reported as Ok and every
        // timestamp and value is null.
        if (series.Values.Count == 0)
        {
            return new CurrentValueStatus(
                valueSpec,
                null,
                null,
                WarningStates.Ok,
                null,
                null,
                null);
        }

        // The last element is treated as the latest reading, so Values must be ordered by time
        // ascending.
        var latestValue = series.Values[^1];
        var state = valueSpec.GetWarningState(latestValue.Value);

        // The GetWarningState ordering is relied on: a reading at Limit also counts as above
        // Warning and Notification, so several periods can be open at once.
        var aboveNotificationSince = AboveSince(series, WarningStates.Notification, valueSpec.UpperNotification != null);
        var aboveWarningSince = AboveSince(series, WarningStates.Warning, valueSpec.UpperWarning != null);
        var aboveLimitSince = AboveSince(series, WarningStates.Limit, valueSpec.UpperLimit != null);

        return new CurrentValueStatus(
            valueSpec,
            latestValue.Value,
            latestValue.Dt,
            state,
            aboveNotificationSince,
            aboveWarningSince,
            aboveLimitSince);
    }
    
    /// <summary>
    /// Returns null when the threshold is unset or the latest reading is below it; otherwise the
    /// timestamp of the earliest reading in the unbroken run ending at the latest one.
    /// </summary>
    private static DateTimeOffset? AboveSince(ValueSeries series, WarningStates threshold, bool thresholdSet)
    {
        if (!thresholdSet)
        {
            return null;
        }

        // currently not above this threshold

        var values = series.Values;
        if (series.ValueSpec.GetWarningState(values[^1].Value) < threshold)
        {
            return null;
        }
        
        // find starting point of the series above this threshold, unless the entire series is above this threshold

        var datetime = values[^1].Dt;
        // Walking backward from the end, stopping at the first reading below the threshold; if
        // none is below, the first reading's time is returned.
        for (var i = values.Count - 1; i >= 0; i--)
        {
            if (series.ValueSpec.GetWarningState(values[i].Value) < threshold)
            {
                break;
            }
            datetime = values[i].Dt;
        }

        return datetime;
    }
}
