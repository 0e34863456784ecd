/*
 * Record of a measurement's id, name, day boundary, IANA timezone name, recordings, value profile
 * and excluded ranges.
 */
namespace MelriNex.SenseGateway.Models;

/// <summary>
/// ExcludedRanges defaults to null, so callers may leave it out; CompletionDate is nullable too.
/// </summary>
public record SenseMeasurementCloudRelevantMetadata(
    Guid Id,
    string Name,
    TimeOnly DayBoundary,
    string IanaTimezone,
    List<Recording> Recordings,
    DateTimeOffset? CompletionDate,
    ValueProfile ValueProfile,
    List<ExcludedRangeModel>? ExcludedRanges = null
);
