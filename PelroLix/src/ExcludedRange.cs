namespace PelroLix;

/// <summary>
/// Represents a time range that should be excluded from data analytics.
/// </summary>
/// <param name="Id">Unique identifier for this excluded range.</param>
/// <param name="From">Start of the excluded range (exclusive).</param>
/// <param name="To">End of the excluded range (inclusive).</param>
/// <param name="Comment">A reason or note explaining why this range is excluded.</param>
public record ExcludedRange(Guid Id, DateTimeOffset From, DateTimeOffset To, string Comment)
{
    /// <summary>
    /// Checks whether the given DateTimeOffset falls within this excluded range.
    /// </summary>
    /// <param name="dt">The DateTimeOffset to test.</param>
    /// <returns>True if dt is strictly greater than From and less than or equal to To.</returns>
    public bool Contains(DateTimeOffset dt) =>
        dt > From && dt <= To;
}

/// <summary>
/// Represents a change record used when ExcludedRanges are updated.
/// Contains both the old and new states for audit/logging purposes.
/// </summary>
/// <param name="Old">The previous state of the excluded range (null if this is a new entry).</param>
/// <param name="New">The updated state of the excluded range (null if this is a deletion).</param>
public record ExcludedRangeChange(ExcludedRange? Old, ExcludedRange? New)
{
    /// <summary>
    /// Generates change records by comparing two sets of ranges.
    /// </summary>
    /// <param name="oldRanges">Previous set of excluded ranges.</param>
    /// <param name="newRanges">Updated set of excluded ranges.</param>
    /// <returns>A list of ExcludedRangeChange records describing what changed.</returns>
    public static IReadOnlyList<ExcludedRangeChange> Between(
        IReadOnlyList<ExcludedRange> oldRanges,
        IReadOnlyList<ExcludedRange> newRanges) =>
        oldRanges.Select(o => new ExcludedRangeChange(o, newRanges.FirstOrDefault(n => n.Id == o.Id)))
            .Concat(newRanges.Where(n => oldRanges.All(o => o.Id != n.Id))
                .Select(n => new ExcludedRangeChange(null, n)))
            .Where(c => c.Old != c.New)
            .OrderBy(c => (c.New ?? c.Old)!.From)
            .ToList();
}

/// <summary>
/// Extension methods for testing whether dates fall within excluded ranges.
/// </summary>
public static class ExcludedRangeExtensions
{
    /// <summary>
    /// Determines if a DateTimeOffset falls within any of the specified excluded ranges.
    /// </summary>
    /// <param name="ranges">The collection of excluded ranges to check against.</param>
    /// <param name="dt">The DateTimeOffset to test.</param>
    /// <returns>True if the DateTimeOffset is within at least one excluded range.</returns>
    public static bool IsExcluded(this IReadOnlyList<ExcludedRange> ranges, DateTimeOffset dt)
    {
        // Ranges may overlap and need no order; the first range that contains the time settles it.
        // Each range excludes its To but not its From, so 10:00–11:00 excludes 10:15 and 11:00 but
        // not 10:00.
        for (var i = 0; i < ranges.Count; i++)
            if (ranges[i].Contains(dt))
                return true;
        // An empty list, which is the default on ICoreMeasurement, never excludes anything.
        return false;
    }
}
