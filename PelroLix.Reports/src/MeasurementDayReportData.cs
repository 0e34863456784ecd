namespace PelroLix.Reports;

/// <summary>
/// Data for a single measurement day report
/// 
/// Combines measurement, day, job name, value series, intervals, events and optionally the
/// organization's logo.
/// </summary>
public record MeasurementDayReportData(ICoreMeasurement Measurement, DateOnly Day, string JobName, List<ValueSeries> Values, List<ICoreInterval> Intervals, List<Event> Events, byte[] OrganizationLogo = null)
{
}
