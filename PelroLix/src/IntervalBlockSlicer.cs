namespace PelroLix;

/// <summary>
/// Represents a contiguous block of intervals sharing the same criterion value.
/// </summary>
/// <typeparam name="TCriterion">The type of the measurement criterion value.</typeparam>
/// <param name="From">Start time of the block (end time of the first interval).</param>
/// <param name="To">End time of the block (end time of the last interval).</param>
/// <param name="Criterion">The measurement criterion value shared by all intervals in this block.</param>
public record IntervalBlockResult<TCriterion>(DateTimeOffset From, DateTimeOffset To, TCriterion Criterion);

/// <summary>
/// Provides utilities for slicing sequential intervals into blocks based on measurement criteria.
/// </summary>
public static class IntervalBlockSlicerExtensions
{
    /// <summary>
    /// Groups consecutive intervals by their measurement criterion into contiguous time blocks.
    /// Method processes intervals in ascending order by interval end time (IntervalTo).
    /// Intervals whose criterion equals the default value do not start a block.
    /// </summary>
    /// <typeparam name="TInterval">The specific type of intervals, constrained to ICoreInterval.</typeparam>
    /// <typeparam name="TCriterion">The type of the measurement criterion value extracted from each interval.</typeparam>
    /// <param name="intervals">The source sequence of intervals to process.</param>
    /// <param name="criteria">Projection function that extracts the measurement criterion from each interval.</param>
    /// <returns>A sequence of IntervalBlockResult records, each representing a contiguous block where all intervals share the same criterion value.</returns>
    public static IEnumerable<IntervalBlockResult<TCriterion>> SliceIntervals<TInterval, TCriterion>(
        this IEnumerable<TInterval> intervals, Func<TInterval, TCriterion> criteria)
        where TInterval : ICoreInterval
        where TCriterion : IEquatable<TCriterion>
    {
        // OrderBy is stable, so intervals with equal end times keep their source order.
        var list = intervals.OrderBy(i => i.IntervalTo).ToList();

        DateTimeOffset? start = null;
        DateTimeOffset? end = null;
        var value = default(TCriterion);

        // Example: A, A, B, default, B at t1..t5 yields (t1,t2,A), (t3,t3,B), (t5,t5,B).
        foreach (var i in list)
        {
            var c = criteria(i);
            // A change of value closes the open block; end still holds the previous interval's
            // end, so the block stops before this interval.
            if (!EqualityComparer<TCriterion>.Default.Equals(value, c) && start != null && end != null)
            {
                yield return new IntervalBlockResult<TCriterion>(start!.Value, end!.Value, value!);
                start = null;
                value = default;
            }

            // The default check comes first, so c is never null when c.Equals runs; default-valued
            // intervals only close blocks.
            if (!EqualityComparer<TCriterion>.Default.Equals(c, default) && !c.Equals(value) && start is null)
            {
                // A block starts at the end time of its first interval, not at that interval's
                // start.
                start = i.IntervalTo;
                value = c;
            }

            // This is set for every interval, so it is always one step behind when the next change
            // is found.
            end = i.IntervalTo;
        }

        // Emits the last block, which no later change closes; empty input yields nothing.
        if (start != null && end != null)
            yield return new IntervalBlockResult<TCriterion>(start!.Value, end!.Value, value!);
    }
}
