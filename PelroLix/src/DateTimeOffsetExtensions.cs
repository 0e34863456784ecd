namespace PelroLix;

/// <summary>
/// Provides extension methods for removing nanoseconds from DateTimeOffset values.
/// </summary>
public static class DateTimeOffsetExtensions
{
    /// <summary>
    /// Removes the nanosecond component from a nullable DateTimeOffset value.
    /// </summary>
    /// <param name="value">The DateTimeOffset value to process, or null.</param>
    /// <returns>A DateTimeOffset with nanoseconds removed (set to zero), or null if the input is null.</returns>
    public static DateTimeOffset? RemoveNanoseconds(this DateTimeOffset? value)
    {
        if (value == null)
        {
            return null;
        }

        return value.Value.RemoveNanoseconds();
    }

    /// <summary>
    /// Removes the nanosecond component from a DateTimeOffset value.
    /// </summary>
    /// <param name="value">The DateTimeOffset value to process.</param>
    /// <returns>A DateTimeOffset with nanoseconds removed (set to zero).</returns>
    public static DateTimeOffset RemoveNanoseconds(this DateTimeOffset value)
    {
        // Rebuilding from components through Microsecond drops the sub-microsecond ticks (the last
        // 100 ns digit); for example 12:00:00.1234567 becomes 12:00:00.1234560, with Offset kept.
        return new DateTimeOffset(value.Year, value.Month, value.Day, value.Hour, value.Minute, value.Second, value.Millisecond, value.Microsecond, value.Offset);
    }
}
