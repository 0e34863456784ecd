using Microsoft.Extensions.Logging;
using PelroLix;
using TorvaVia.UI.Utils;

namespace TorvaVia.Core.Analysis;

internal partial class MeasurementAnalysis
{
    /// <summary>
    /// One measurement day: the value series of the measurement's value profile (offsets applied,
    /// points in excluded ranges flagged), the day's stored intervals, the recordings that overlap
    /// the day, the signature check of the day's intervals and the day's leveling statistics.
    /// </summary>
    public async Task<MeasurementDayBundle> GetMeasurementDayBundle(Guid measurementId, DateOnly day)
    {
        using var _ = Tracing.Profile(_log, LogLevel.Trace, "GetMeasurementDayBundle");
        var measurement = await _measurementStore.GetMeasurement(measurementId);
        if (measurement is null)
        {
            throw new InvalidOperationException($"Measurement with id {measurementId} was not found");
        }
        // The previous day's intervals give values near the day start their full integration window.
        List<Models.Interval> previousDayData = await _measurementStore.GetMeasurementData(measurement.Id, day.AddDays(-1));
        List<Models.Interval> dayData = await _measurementStore.GetMeasurementData(measurement.Id, day);

        var valueSeries = MeasurementCoreAnalysis.GetMeasurementValueSeriesByValueProfile(measurement, dayData, previousDayData);
        var recordings = measurement.Recordings.FixupRecordingBounds()
            .FilterForMeasurementDay(day, measurement.DayBoundary)
            .Select(r => r.Recording)
            .ToList();
        var verification = MeasurementCoreAnalysis.VerifyMeasurementData(measurement, dayData);
        var levelingStatistics = await _measurementStore.GetLevelingStatistics(measurement.Id, day);

        return new MeasurementDayBundle(valueSeries, dayData, recordings, verification, levelingStatistics);
    }
}
