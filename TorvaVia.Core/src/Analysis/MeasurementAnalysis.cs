/*
 * Builds per-day summaries for measurements: it reads interval data from the measurement store,
 * passes it to MeasurementCoreAnalysis.CalculateDaySummary, and saves the result in the
 * day-summary store. The listing path reads stored summaries, and only for measurements that are
 * not completed. The recalculation paths always compute summaries again from raw data. Each
 * summary also needs the data of a preceding day, so both recalculation methods load that data
 * alongside the current day.
 */
using Microsoft.Extensions.Logging;
using PelroLix;
using TorvaVia.UI.Utils;

namespace TorvaVia.Core.Analysis;

internal partial class MeasurementAnalysis(IMeasurementStore store, IMeasurementDaySummaryStore daySummaryStore, ILogger<MeasurementAnalysis> log) : IMeasurementAnalysis
{
    private readonly IMeasurementStore _measurementStore = store;
    private readonly IMeasurementDaySummaryStore _daySummaryStore = daySummaryStore;
    private readonly ILogger<MeasurementAnalysis> _log = log;

    public async Task<List<MeasurementsListItem>> GetMeasurementsWithOverviews()
    {
        using var _ = Tracing.Profile(_log, LogLevel.Trace, "GetMeasurementsWithOverviews");
        var result = new List<MeasurementsListItem>();

        // A failure in GetMeasurementsList itself is outside the try and propagates; only failures
        // for a single measurement are caught below.
        foreach (var meta in await _measurementStore.GetMeasurementsList())
        {
            try
            {
                List<MeasurementDaySummary>? daySummaries = null;
                // Completed measurements get null DaySummaries, so their list item has no
                // LatestDate.
                if (!meta.IsCompleted)
                {
                    daySummaries = await _daySummaryStore.GetDayOverviews(meta.Id);
                }
                result.Add(new MeasurementsListItem(meta, daySummaries));
            }
            catch (Exception ex)
            {
                // The measurement is left out of the result, so one failing entry does not fail
                // the whole list.
                _log.LogWarning(ex, "Exception while loading day overview for measurement: {Id} - skip measurement", meta.Id);
            }
        }
        return result;
    }

    public async Task<List<MeasurementDaySummary>> GetMeasurementDays(Guid id)
    {
        return await _daySummaryStore.GetDayOverviews(id);
    }

    public async Task RecalculateDayOverview(Guid measurementId, DateOnly day)
    {
        using var _ = Tracing.Profile(_log, LogLevel.Trace, "RecalculateDayOverview");
        var measurement = await _measurementStore.GetMeasurement(measurementId);
        if (measurement is null)
        {
            throw new InvalidOperationException($"Measurement with id {measurementId} was not found");
        }
        // This reads the calendar day before, even if that day has no data, and writes only this
        // day's summary; the next day's stored summary is left as it is.
        List<Models.Interval> previousDayData = await _measurementStore.GetMeasurementData(measurement.Id, day.AddDays(-1));
        List<Models.Interval> dayData = await _measurementStore.GetMeasurementData(measurement.Id, day);
        MeasurementDaySummary measurementDaySummary = MeasurementCoreAnalysis.CalculateDaySummary(day, measurement, dayData, previousDayData);
        await _daySummaryStore.UpdateDayOverview(measurement.Id, day, measurementDaySummary);
    }

    public async Task RecalculateDayOverviews(Guid measurementId)
    {
        using var _ = Tracing.Profile(_log, LogLevel.Trace, "RecalculateDayOverviews");
        var measurement = await _measurementStore.GetMeasurement(measurementId);
        if (measurement is null)
        {
            throw new InvalidOperationException($"Measurement with id {measurementId} was not found");
        }
        // Ensure day overviews are in chronological order for downstream checks that assume chronology.
        var days = _measurementStore.GetMeasurementDataDays(measurementId).OrderBy(day => day);
        // OrderBy is deferred, so Any, First and the loop each enumerate a sorted view of the list
        // that was fetched once. With no days nothing is written, and any stored summaries stay in
        // place.
        if (!days.Any())
        {
            return; // No data, no day overviews
        }
        var measurementDaySummaries = new List<MeasurementDaySummary>(); // Pre-allocation would be a premature optimization, but it's approximately (measurement.DateSpan)
        List<Models.Interval> previousDayData = await _measurementStore.GetMeasurementData(measurement.Id, days.First().AddDays(-1));
        foreach (var day in days)
        {
            List<Models.Interval> dayData = await _measurementStore.GetMeasurementData(measurement.Id, day);

            var measurementDaySummary = MeasurementCoreAnalysis.CalculateDaySummary(day, measurement, dayData, previousDayData);
            measurementDaySummaries.Add(measurementDaySummary);
            // The preceding data comes from the last day that has data, not the calendar day
            // before: for days 3, 4 and 6, day 6 is paired with day 4's intervals.
            previousDayData = dayData;
        }
        await _daySummaryStore.UpdateDayOverviews(measurementId, measurementDaySummaries);
    }
}
