/*
 * Lists measurements with their summaries and reads per-day data for them, and triggers
 * recalculation of day summaries for one day or for every day.
 */
using PelroLix;
using TorvaVia.Core.Analysis;

namespace TorvaVia.Core
{
    public interface IMeasurementAnalysis
    {
        Task<List<MeasurementsListItem>> GetMeasurementsWithOverviews();
        Task<List<MeasurementDaySummary>> GetMeasurementDays(Guid measurementId);
        Task<MeasurementDayBundle> GetMeasurementDayBundle(Guid measurementId, DateOnly day);
        Task RecalculateDayOverview(Guid measurementId, DateOnly day);
        Task RecalculateDayOverviews(Guid measurementId);
    }
}
