/*
 * Positional records that carry one day's data as a single bundle.
 */
namespace TorvaVia.WebApi;

public record RecordingDto(Guid Id, DateTimeOffset From, DateTimeOffset? To, string SensorSerialNumber);

/// <summary>
/// Record equality compares these List members by reference, not by content.
/// </summary>
public record DayBundleDto(
    DateOnly Day,
    List<ValueSeriesDto> Series,
    List<ChartBlockDto> Blocks,
    List<LevelingStatsDto> LevelingStats,
    List<IntervalSummaryDto> Intervals,
    List<VerificationBlockDto> Verification,
    List<RecordingDto> Recordings
);
