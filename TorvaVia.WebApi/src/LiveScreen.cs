using PelroLix;

namespace TorvaVia.WebApi;

/// <summary>
/// Widget settings exchanged with clients. The three thresholds are nullable, so a widget may leave
/// any of them unset. X, Y, Width and Height default to null and are filled only by the screen
/// designer.
/// </summary>
public record LiveScreenWidgetDto(
	string WidgetKey,
	int Size,
	decimal? NotificationThreshold,
	decimal? WarningThreshold,
	decimal? LimitThreshold,
	bool ApplyThresholdsFromValueProfile,
	bool ShowTrendGraph,
	int? X = null, //Used by the designer. Widget's X in design screen
	int? Y = null,  //Used by the designer. Widget's Y in design screen
	int? Width = null,  //Used by the designer. Widget's Width in design screen
	int? Height = null  //Used by the designer. Widget's Height in design screen
);

/// <summary>
/// Measured value series for a single calendar Day.
/// </summary>
public record DaySeriesDto(
	DateOnly Day,
	List<ValueSeriesDto> Series
);

public record ValueSeriesDto(
	ValueWithLimitDto ValueSpec,
	List<ValuePointDto> Points,
	List<LimitStateDto> LimitStates
);

public record ValuePointDto(
	DateTimeOffset Dt,
	decimal Value
);

/// <summary>
/// One period from From to To spent in a warning State, with MaxValue the highest value measured in
/// it.
/// </summary>
public record LimitStateDto(
	DateTimeOffset From,
	DateTimeOffset To,
	WarningStates State,
	decimal MaxValue
);
