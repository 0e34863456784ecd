namespace PelroLix;

/// <summary>
/// Provides extension methods for converting UTC DateTime values to local DateTimeOffset values based on time zone.
/// </summary>
public static class DateTimeExtensions
{
    /// <summary>
    /// Converts a UTC DateTime to a local DateTimeOffset based on the specified IANA time zone identifier.
    /// </summary>
    /// <param name="utcDateTime">The UTC DateTime to convert, or null.</param>
    /// <param name="ianaTimezone">The IANA time zone identifier (e.g., "America/New_York", "Europe/London").</param>
    /// <returns>A DateTimeOffset representing the local date and time with its UTC offset, or null if utcDateTime is null.</returns>
    public static DateTimeOffset? GetLocalDateTimeOffsetByTimeZone(this DateTime? utcDateTime, string ianaTimezone)
    {
        if (utcDateTime == null)
        {
            return null;
        }

        // The Kind is forced to Utc whatever it was, so a Local or Unspecified input is
        // reinterpreted as UTC rather than converted.
        utcDateTime = DateTime.SpecifyKind(utcDateTime.Value, DateTimeKind.Utc);
        var result = new DateTimeOffset(utcDateTime.Value, TimeSpan.Zero);
        // An unknown or unavailable zone id falls back to a zero offset instead of throwing.
        if (!TimeZoneInfo.TryFindSystemTimeZoneById(ianaTimezone, out var timeZone))
        {
            return result;
        }
        
        // The offset is taken for this instant, so daylight saving transitions give different
        // offsets for different timestamps in the same zone.
        var timeSpan = timeZone.GetUtcOffset(utcDateTime.Value);
        result = result.ToOffset(timeSpan);
        return result;
    }
}
