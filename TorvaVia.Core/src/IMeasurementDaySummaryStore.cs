/*
 * Reads all day summaries of a measurement, and replaces either one day's summary or the whole
 * set.
 */
using PelroLix;

namespace TorvaVia.Core
{
    public interface IMeasurementDaySummaryStore
    {
        Task<List<MeasurementDaySummary>> GetDayOverviews(Guid measurementId);
        Task UpdateDayOverview(Guid id, DateOnly day, MeasurementDaySummary measurementDaySummary);
        Task UpdateDayOverviews(Guid id, List<MeasurementDaySummary> measurementDaySummaries);
    }
}
