namespace PelroLix;

/// <summary>
/// Interface for core measurement entities containing metadata and recordings.
/// </summary>
public interface ICoreMeasurement
{
    /// <summary>Gets the unique identifier for the measurement.</summary>
    Guid Id { get; }

    /// <summary>Gets the starting time of the day. This is used to remove time shifts in measurements with uneven period lengths. Also it assures that "summer"/"summary days" are calculated at the same time of the day throughout the measurement</summary>
    TimeOnly DayBoundary { get; }

    /// <summary>Gets the value profile for the measurement.</summary>
    ValueProfile ValueProfile { get; }

    /// <summary>Gets the sequence of recordings associated with the measurement.</summary>
    IEnumerable<ICoreRecording> CoreRecordings { get; }

    /// <summary>Gets the name of the measurement.</summary>
    string Name { get; }

    /// <summary>
    /// Gets time ranges that should be excluded from data analytics. Default is empty.
    /// </summary>
    IReadOnlyList<ExcludedRange> ExcludedRanges => Array.Empty<ExcludedRange>();
}
