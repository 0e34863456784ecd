/*
 * Converts core objects (value profiles, live screen configurations, measurement day bundles, live
 * meter values and leveler state) into flat DTO records for the UI API. Each conversion is an
 * extension method, so endpoints call ToDto directly on core objects. Nested values reuse the
 * smaller overloads, such as the ValueWithLimit mapping inside a profile.
 */
using PelroLix;
using TorvaVia.Core;
using TorvaVia.Core.Analysis;
using TorvaVia.Core.Leveler;
using TorvaVia.Core.LiveScreens;

namespace TorvaVia.WebApi;

/// <summary>
/// Positional record filled by position in ToDto(ILeveler), so reordering parameters would silently
/// swap same-typed values such as the three line levels.
/// </summary>
public record LevelerDto(LevelerState State, bool Bypass, bool Panic, bool GainReductionActive, decimal? GainReduction, decimal? HeadroomBeforeGainReduction, decimal? LineLevelDbA, decimal? LineLevelDbC, decimal? LineLevelDbZ, DateTimeOffset? LineLevelUpdated, decimal? LineCorrelationA, decimal? LineCorrelationC, decimal? LineCorrelationZ, decimal? WorstCaseLineCorrelation, char? DominantWeighting);

internal static class UiApiMapping
{
	public static ValueWithLimitDto ToDto(this ValueWithLimit v)
		=> new(
			v.ValueSpec,
			v.UpperLimit,
			v.UpperWarning,
			v.UpperNotification);

	/// <summary>
	/// Each profile value goes through the ValueWithLimit overload, keeping the profile's order.
	/// </summary>
	public static ValueProfileDto ToDto(this ValueProfile p)
		=> new(p.Values.Select(ToDto).ToList());

	/// <summary>
	/// Each widget is paired by index with the position Arrange computes for the same widget list.
	/// Zip stops at the shorter of the two sequences.
	/// </summary>
	public static LiveScreenDto ToDto(this LiveScreenConfiguration c)
		=> new(
			c.Id,
			c.Name,
			c.IsBuiltIn,
			c.SortOrder,
			c.Widgets
				.Zip(LiveScreenLayout.Arrange(c.Widgets), (w, p) => new LiveScreenWidgetDto(
					w.WidgetKey,
					w.Size,
					w.NotificationThreshold,
					w.WarningThreshold,
					w.LimitThreshold,
					w.ApplyThresholdsFromValueProfile,
					w.ShowTrendGraph,
					p.X,
					p.Y,
					p.Width,
					p.Height))
				.ToList());

	/// <summary>
	/// The day is passed in rather than read from the bundle, so the caller decides which calendar
	/// day the series is labelled with.
	/// </summary>
	public static DaySeriesDto ToDaySeriesDto(this MeasurementDayBundle bundle, DateOnly day)
		=> new(
			day,
			bundle.ValueSeries.Select(s => new ValueSeriesDto(
				s.ValueSpec.ToDto(),
				s.Values.Select(p => new ValuePointDto(p.Dt, p.Value)).ToList(),
				s.LimitStates.Select(l => new LimitStateDto(l.From, l.To, l.State, l.MaxValue)).ToList())).ToList());

	/// <summary>
	/// Recording duration is rounded to whole seconds with Math.Round's default to-even rule, so
	/// 89.6 s gives 90 and 90.5 s gives 90. Integrations are sorted by target length so the
	/// shortest window comes first whatever the dictionary order. When includeSpectrum is false,
	/// both spectra are sent as null.
	/// </summary>
	public static LiveValueDto ToDto(this LiveValue v, bool includeSpectrum)
		=> new(
			v.TickDt,
			(int)Math.Round(v.RecordingDuration.TotalSeconds),
			v.LeqA, v.LeqC, v.LeqZ,
			v.MaxFA, v.MaxFC, v.MaxFZ,
			v.Clip, v.Low,
			v.Integrations.Values
				.OrderBy(i => i.IntegrationSecondsTarget)
				.Select(i => new LiveValueIntegrationDto(
					i.IntegrationSecondsTarget,
					i.IntegrationSecondsReal,
					i.LeqA, i.LeqC, i.LeqZ,
					i.MaxFA, i.MaxFC, i.MaxFZ))
				.ToList(),
			includeSpectrum ? v.LeqSpectrum : null,
			includeSpectrum ? v.MaxFSpectrum : null);

	public static LevelerDto ToDto(this ILeveler l)
		=> new(
			l.State,
			l.Bypass,
			l.Panic,
			l.GainReductionActive,
			l.GainReduction,
			l.HeadroomBeforeGainReduction,
			l.LineLevelDbA,
			l.LineLevelDbC,
			l.LineLevelDbZ,
			l.LineLevelUpdated,
			l.LineCorrelationA,
			l.LineCorrelationC,
			l.LineCorrelationZ,
			l.WorstCaseLineCorrelation,
			l.DominantWeighting);
}

/// <summary>
/// Transport-agnostic view of a named, built-in-or-user-authored value profile.
/// </summary>
public record ValueProfileTemplateDto(Guid Id, string Name, bool IsBuiltIn, ValueProfileDto ValueProfile);

/// <summary>
/// Parameters for creating a new measurement.
/// </summary>
public record CreateMeasurementRequest(
	string Name,
	string DayBoundary,
	bool EnableCloudUplink,
	Guid? SelectedValueProfileTemplate,
	ValueProfileDto ValueProfile);
