/*
 * Sorts rows by a timestamp and splits them into contiguous ranges wherever two neighbours lie
 * further apart than a threshold.
 */
namespace ObraTo;

public static class RangeByTimeGapFinderExtensions
{
    public static List<Range> FindValidRanges<TRow>(
        this IEnumerable<TRow> source,
        Func<TRow, DateTimeOffset> dtSelector)
    {
        return FindValidRanges(source, dtSelector, TimeSpan.FromSeconds(61));
    }

    public static List<Range> FindValidRanges<TRow>(
        this IEnumerable<TRow> source,
        Func<TRow, DateTimeOffset> dtSelector,
        TimeSpan gapThreshold)
    {
        var rows = source.OrderBy(dtSelector).ToList();
        var result = new List<Range>();
        if (rows.Count == 0)
            return result;

        var prevDt = dtSelector(rows[0]);
        var rangeStart = prevDt;

        foreach (var row in rows.Skip(1))
        {
            var dt = dtSelector(row);
            var gap = dt - prevDt;

            // Only a gap strictly above the threshold splits: with 61 s, the times 10:00:00,
            // 10:01:01 and 10:03:00 give the ranges 10:00:00–10:01:01 and 10:03:00–10:03:00.
            if (gap > gapThreshold)
            {
                result.Add(new Range(rangeStart, prevDt));
                rangeStart = dt;
            }

            prevDt = dt;
        }

        // Closes the last open range; a single row yields one range whose From equals To.
        result.Add(new Range(rangeStart, prevDt));
        return result;
    }
}
