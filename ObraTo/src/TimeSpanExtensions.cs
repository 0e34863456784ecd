namespace ObraTo;

public static class TimeSpanExtensions
{
    /// <summary>
    /// Converts a nullable <see cref="TimeSpan"/> into a human-readable string format.
    /// </summary>
    /// <param name="ts">The nullable <see cref="TimeSpan"/> to be humanized. If null, the method returns "--".</param>
    /// <returns>A string representation of the <see cref="TimeSpan"/> in a human-readable format. Returns "--" if the input is null.</returns>
    public static string HumanizeTimeSpan(this TimeSpan? ts)
    {
        if (ts == null)
        {
            return "--";
        }
        
        // Strict comparison: exactly one hour prints "60m 00s", while 90 minutes prints "1h 30m".
        if (ts.Value.TotalHours > 1)
        {
            return $"{Math.Floor(ts.Value.TotalHours):0}h {ts.Value.Minutes:00}m";
        }

        // From exactly one minute on, minutes are shown: 60 seconds prints "1m 00s".
        if (ts.Value.TotalMinutes >= 1)
        {
            return $"{Math.Floor(ts.Value.TotalMinutes):0}m {ts.Value.Seconds:00}s"; 
        }

        // Fractions of a second are dropped, not rounded.
        return $"{ts.Value.Seconds:0}s";
    }
}
