/*
 * Maps timestamps to measurement days, which begin at a configurable time of day rather than
 * midnight. A timestamp counts as the end of an interval, so a value exactly on the boundary
 * belongs to the previous day.
 */
namespace ObraTo;

public static class TimeHelper
{
    public static List<DateOnly> GetMeasurementDaysBetweenInclusive(DateTimeOffset from, DateTimeOffset to,
        TimeOnly dayBoundary)
    {
        if (from > to)
        {
            throw new ArgumentException("'from' must be smaller or equal than 'to'", nameof(from));
        }

        var fromDate = GetMeasurementDate(from.DateTime, dayBoundary);
        var toDate = GetMeasurementDate(to.DateTime, dayBoundary);

        // Both dates are whole days apart, so the +1 makes the list inclusive: equal dates give
        // one day.
        var amountOfRelevantDays = (int)Math.Ceiling((toDate.ToDateTime(TimeOnly.MinValue) -
                                                      fromDate.ToDateTime(TimeOnly.MinValue)).TotalDays) + 1;

        return Enumerable.Range(0, amountOfRelevantDays)
            .Select(day => fromDate.AddDays(day))
            .ToList();
    }

    
    public static DateOnly GetMeasurementDate(this DateTimeOffset intervalTo, TimeOnly dayBoundary)
    {
       return GetMeasurementDate(intervalTo.DateTime, dayBoundary);
    }
    
    public static DateOnly? GetMeasurementDate(this DateTimeOffset? intervalTo, TimeOnly dayBoundary)
    {
        return intervalTo == null  ? null : GetMeasurementDate(intervalTo.Value.DateTime, dayBoundary);
    }

    public static DateOnly GetMeasurementDate(this DateTime intervalTo, TimeOnly dayBoundary)
    {
        // Returns early because shifting DateTime.MinValue backwards would leave the DateTime
        // range and throw.
        if (intervalTo == DateTime.MinValue)
        {
            return DateOnly.MinValue;
        }
        
        // Only the hours and minutes of the boundary count; with boundary 06:00, 06:15 on day D
        // maps to D and 05:59 on D maps to D−1.
        var corrected = intervalTo.AddHours(-dayBoundary.Hour).AddMinutes(-dayBoundary.Minute);
        var remainingTicks = corrected.Ticks - corrected.Date.Ticks;
        corrected = corrected.AddTicks(-remainingTicks);
        // An end exactly on the boundary, such as 06:00 on D, steps back one tick and so maps to
        // D−1.
        if (remainingTicks == 0)
        {
            corrected = corrected.AddTicks(-1);
        }
        return DateOnly.FromDateTime(corrected);
    }

    public static bool IsInMeasurementDay(DateTimeOffset? intervalTo, DateOnly measurementDay, TimeOnly dayBoundary)
    {
        if (intervalTo == null)
        {
            return false;
        }

        // No tick is subtracted here, so with boundary 06:00 the time 06:00 on D matches D.
        var measurementDayCorrected = intervalTo.Value.AddHours(-dayBoundary.Hour).AddMinutes(-dayBoundary.Minute);
        return DateOnly.FromDateTime(measurementDayCorrected.Date) == measurementDay;
    }

    /// <summary>
    /// Returns the date boundaries (start and end) for a given measurement day,
    /// considering the specified day boundary time.
    /// </summary>
    /// <param name="measurementDay">The measurement day</param>
    /// <param name="dayBoundary">The time boundary for the measurement day</param>
    /// <returns>Tuple containing the start and end boundaries of the measurement day</returns>
    public static (DateTimeOffset StartOfDay, DateTimeOffset EndOfDay) GetMeasurementDayBoundaries(DateOnly measurementDay, TimeOnly dayBoundary)
    {
        // These DateTime values have unspecified kind, so the implicit conversion to
        // DateTimeOffset uses the local time zone offset.
        var start = measurementDay.ToDateTime(dayBoundary);
        var end = measurementDay.AddDays(1).ToDateTime(dayBoundary);
        return (start, end);
    }
}
