namespace ObraTo;

public static class DateTimeOffsetExtensions
{
    /// <summary>
    /// Removes nanoseconds from a nullable <see cref="DateTimeOffset"/> by discarding
    /// sub-microsecond precision. If the value is null, null is returned.
    /// </summary>
    /// <param name="value">The nullable <see cref="DateTimeOffset"/> to remove nanoseconds from.</param>
    /// <returns>A new nullable <see cref="DateTimeOffset"/> with nanoseconds removed, or null if the input value is null.</returns>
    public static DateTimeOffset? RemoveNanoseconds(this DateTimeOffset? value)
    {
        if (value == null)
        {
            return null;
        }

        // Null passes straight through; otherwise the non-nullable overload does the trimming.
        return value.Value.RemoveNanoseconds();
    }

    /// <summary>
    /// Removes nanoseconds from a <see cref="DateTimeOffset"/> instance by discarding
    /// sub-microsecond precision.
    /// </summary>
    /// <param name="value">The <see cref="DateTimeOffset"/> instance to remove nanoseconds from.</param>
    /// <returns>A new <see cref="DateTimeOffset"/> instance with nanoseconds removed.</returns>
    public static DateTimeOffset RemoveNanoseconds(this DateTimeOffset value)
    {
        // Rebuilding from components drops the 0–9 ticks below one microsecond and keeps the
        // offset, e.g. 12:00:00.1234567 becomes 12:00:00.1234560.
        return new DateTimeOffset(
            value.Year, value.Month, value.Day,
            value.Hour, value.Minute, value.Second,
            value.Millisecond, value.Microsecond,
            value.Offset);
    }

    /// <summary>
    /// Rounds the specified <see cref="DateTimeOffset"/> to the nearest whole second.
    /// </summary>
    /// <param name="dateTime">The <see cref="DateTimeOffset"/> to be rounded to the nearest second.</param>
    /// <returns>A new <see cref="DateTimeOffset"/> rounded to the nearest second.</returns>
    public static DateTimeOffset RoundToNearestSecond(this DateTimeOffset dateTime)
    {
        var ticksInSecond = TimeSpan.TicksPerSecond;
        var halfSecondTicks = ticksInSecond / 2;
        // Ticks are the clock ticks in the value's own offset, so rounding applies to the
        // displayed time and the offset is kept.
        var remainder = dateTime.Ticks % ticksInSecond;

        // Adjust to round down or up based on the half-second threshold
        var adjustment = remainder < halfSecondTicks
            ? -remainder
            : ticksInSecond - remainder;

        // Exact halves round up: 10:00:00.5 leaves 5,000,000 ticks, which is not below the half,
        // so it adds 5,000,000 and gives 10:00:01.
        return dateTime.AddTicks(adjustment);
    }
}
