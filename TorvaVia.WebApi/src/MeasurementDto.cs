/*
 * Immutable records shaping measurement data for the web API: a compact list entry with day
 * summaries and a recorded-day span, and a fuller detail form that adds offsets, a value profile
 * and excluded time ranges.
 */
namespace TorvaVia.WebApi;

public record MeasurementListItemDto(
    Guid Id,
    string Name,
    bool IsCompleted,
    DateTimeOffset? CompletionDate,
    bool EnableCloudUplink,
    List<DaySummaryDto> Days,
    RecordedDaysDto RecordedDays);

public record RecordedDaysDto(int Count, DateOnly First, DateOnly Last);

public record OffsetsDto(decimal DbA, decimal DbC, decimal DbZ);

public record MeasurementDto(
    Guid Id,
    string Name,
    string DayBoundary,
    bool IsCompleted,
    DateTimeOffset? CompletionDate,
    bool EnableCloudUplink,
    ValueProfileDto ValueProfile,
    OffsetsDto Offsets,
    bool HasRecordings,
    Guid? SelectedValueProfileTemplate,
    List<ExcludedRangeDto> ExcludedRanges);

/// <summary>
/// Each bound is a DateTimeOffset, so it keeps its own UTC offset.
/// </summary>
public record ExcludedRangeDto(Guid Id, DateTimeOffset From, DateTimeOffset To, string Comment);
