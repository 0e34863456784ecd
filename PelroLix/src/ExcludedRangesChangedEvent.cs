/*
 * Event recording that a measurement's excluded ranges were replaced, keeping both complete lists
 * rather than a diff.
 */
namespace PelroLix;

/// <summary>
/// Changes recomputes the difference from Old to New on every call; nothing is cached.
/// </summary>
public record ExcludedRangesChangedEvent(
    DateTimeOffset Timestamp,
    int MeasurementEventId,
    IReadOnlyList<ExcludedRange> Old,
    IReadOnlyList<ExcludedRange> New
) : Event(Timestamp, MeasurementEventId, EventType.ExcludedRangesChanged)
{
    /// <remarks>Delegates to <see cref="ExcludedRangeChange.Between"/>.</remarks>
    public IReadOnlyList<ExcludedRangeChange> Changes()
        => ExcludedRangeChange.Between(Old, New);
}
