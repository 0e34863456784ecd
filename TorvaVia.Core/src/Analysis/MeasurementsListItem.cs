/*
 * Holds result records: a measurement with its optional day summaries for listing, and the data
 * loaded for one day of a measurement.
 */
using PelroLix;
using TorvaVia.Core.Models;

namespace TorvaVia.Core.Analysis
{
    public record MeasurementsListItem(MeasurementMeta Measurement, List<MeasurementDaySummary>? DaySummaries)
    {
        /// <summary>
        /// Latest date found in the day summaries.
        /// </summary>
        public DateOnly? LatestDate => DaySummaries?.Any() == true ? DaySummaries.Max(d => d.Day) : null;
    }

    public record MeasurementDayBundle(List<ValueSeries> ValueSeries, List<Models.Interval> SensorIntervals, List<Recording> Recordings, List<PelroLix.Verification.CheckedBlock> IntervalVerificationResult, List<LevelingStatistics> LevelingStatistics);
}
