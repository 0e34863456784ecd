/*
 * A QuestPDF component that renders the deviation section for one measured value on one
 * measurement day. It writes a heading from the value's unit and caption, one summary line for
 * each warning state that occurs, and a two-column table with one chart block per limit time
 * frame. Compose filters the series' limit states to the day and groups them by state to get
 * counts, summed durations and maxima. It then passes each Limit frame to ComposeViolationBlock.
 * That method clamps the frame to the time span of the series data, which is computed once at
 * construction, and charts the nearby samples.
 */
using Microsoft.Extensions.Localization;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using ScottPlot;
using static System.TimeSpan;

namespace PelroLix.Reports;

public class ValueDeviationsBlock(
    IStringLocalizer loc,
    ValueWithLimit valueWithLimit,
    ValueSeries valValues,
    DateOnly dataDay,
    TimeOnly measurementDayBoundary
) : IComponent
{
    private readonly IStringLocalizer _loc = loc;
    private readonly ValueWithLimit _valueWithLimit = valueWithLimit;
    private readonly ValueSeries _valValues = valValues;
    private readonly DateOnly _dataDay = dataDay;
    private readonly TimeOnly _measurementDayBoundary = measurementDayBoundary;

    /// <summary>
    /// With an empty series these fall back to MinValue and MaxValue, so the clamping in
    /// ComposeViolationBlock leaves the frame bounds unchanged.
    /// </summary>
    private readonly DateTimeOffset _minDt = valValues.Values.Any() ? valValues.Values.Min(i => i.Dt) : DateTimeOffset.MinValue;
    private readonly DateTimeOffset _maxDt = valValues.Values.Any() ? valValues.Values.Max(i => i.Dt) : DateTimeOffset.MaxValue;
    /// <summary>
    /// Margin added before and after each violation frame when choosing which samples to chart.
    /// </summary>
    private const int MinutesBeforeAfterViolation = 5;

    public void Compose(IContainer container)
    {
        var (caption, unit, _) = _valueWithLimit.GetDisplayValues();
        container.Column(col =>
        {
            col.Item()
                .PaddingBottom(10)
                .Text(unit + " " + caption)
                .Style(TextStyles.H2Style);
            var todaysLimitStates = _valValues.LimitStates.FilterForMeasurementDay(_dataDay, _measurementDayBoundary);
            // TotalTime adds up the seconds of every frame in a state; for example, frames of 10
            // and 20 minutes give 00:30.
            var byState = todaysLimitStates
                .GroupBy(ls => ls.State)
                .ToDictionary(g => g.Key,
                g => new { Count = g.Count(), TotalTime = FromSeconds(g.Sum(gg => (gg.To - gg.From).TotalSeconds)), MaxValue = g.Max(gg => gg.MaxValue) }
                );
            if (byState.ContainsKey(WarningStates.Notification))
            {
                var alarmTime = byState[WarningStates.Notification].TotalTime;
                col.Item().Text($"> {_valValues.ValueSpec.UpperNotification} {unit}: {_loc["total time"]} {alarmTime:hh\\:mm}").FontColor(ReportColors.StateNotification);
            }
            if (byState.ContainsKey(WarningStates.Warning))
            {
                var alarmTime = byState[WarningStates.Warning].TotalTime;
                col.Item().Text($"> {_valValues.ValueSpec.UpperWarning} {unit}: {_loc["total time"]} {alarmTime:hh\\:mm}").FontColor(ReportColors.StateWarning);
            }
            // Only the Limit state also reports a count and a maximum. Without Limit frames, the
            // text depends on whether an upper limit is configured at all.
            if (byState.ContainsKey(WarningStates.Limit))
            {
                var errors = byState[WarningStates.Limit];
                col.Item().Text($"> {_valValues.ValueSpec.UpperLimit} {unit}: {_loc["{0} violations", errors.Count]}, {_loc["max {0} {1}", errors.MaxValue, unit]}, {_loc["total time: "]} {errors.TotalTime:hh\\:mm}").FontColor(ReportColors.StateError);
            }
            else if( _valValues.ValueSpec.UpperLimit.HasValue )
            {
                col.Item().Text(_loc["No limit violations"]).FontColor(ReportColors.StateOk);
            }
            else
            {
                col.Item().Text(_loc["No limit set"]);
            }
            col.Item()
            .PaddingTop(5)
            .PaddingHorizontal(-5)
            .Table(table =>
            {
                // Two equal relative columns place the violation blocks two per row.
                table.ColumnsDefinition(colDefs =>
                {
                    colDefs.RelativeColumn(1);
                    colDefs.RelativeColumn(1);
                });
                // Uses the already filtered day's frames, so only violations inside the
                // measurement day get a chart.
                foreach (var frame in todaysLimitStates.Where(l => l.State == WarningStates.Limit))
                {
                    table.Cell()
                        .Padding(5)
                        .Element(c => ComposeViolationBlock(c, frame, _valValues, unit));
                }

            });
        });
    }

    private void ComposeViolationBlock(IContainer container, LimitStateTimeFrame frame, ValueSeries valuesSeries, string unit)
    {
        // Clamps the frame to the data span; a frame from 09:55 to 10:20 with data starting at
        // 10:00 becomes 10:00 to 10:20.
        var from = _minDt > frame.From ? _minDt : frame.From;
        var to = _maxDt < frame.To ? _maxDt : frame.To;
        var time = to - from;
        // Widens the clamped window by the margin on both sides, so 10:00 to 10:20 selects samples
        // from 09:55 to 10:25 inclusive.
        var valuesFiltered = valuesSeries.Values
            .Where(v => v.Dt >= from.AddMinutes(-MinutesBeforeAfterViolation) &&
                        v.Dt <= to.AddMinutes(MinutesBeforeAfterViolation))
            .ToList();
        container
        .ShowEntire()
        .Column(col =>
        {
            col.Item()
                .Text($"{from:t} - {to:t} ({time.TotalMinutes:0} min), {_loc["max"]} {frame.MaxValue:0.0} {unit}")
                .Style(TextStyles.H3Style);
            col.Item()
                .Height(145)
                .ChartImage(plot =>
                {
                    // Without an upper limit the chart receives 0 as its limit line.
                    MeasurementCharts.RenderViolationChart(plot, valuesFiltered,
                        valuesSeries.ValueSpec.UpperLimit ?? 0);
                }
                );
        }
        );
    }
}
