/*
 * Immutable records that carry meter state, the current measurement with its per-value limit
 * profile and live screen data, plus the request that selects a live screen.
 */
namespace TorvaVia.WebApi;

public record MeterDto(TorvaVia.Core.Meter.RecordingState State, Guid? CurrentMeasurementId, bool SensorConnected);
public record CurrentMeasurementDto(Guid Id, string Name, string DayBoundary, ValueProfileDto ValueProfile, Guid? LiveScreenId);
public record ValueProfileDto(List<ValueWithLimitDto> Values);
/// <summary>
/// All three thresholds are nullable, so a value can have any mix of limit, warning and
/// notification levels set, or none.
/// </summary>
public record ValueWithLimitDto(string ValueSpec, decimal? UpperLimit, decimal? UpperWarning, decimal? UpperNotification);

public record LiveScreenSelectionRequest(Guid LiveScreenId);

public record LiveScreenDto(Guid Id, string Name, bool IsBuiltIn, int SortOrder, List<LiveScreenWidgetDto> Widgets);
