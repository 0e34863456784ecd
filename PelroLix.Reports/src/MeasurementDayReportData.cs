namespace PelroLix.Reports;

/// <summary>
/// Daten für einen einzelnen Messtag-Bericht
/// 
/// Fasst Messung, Tag, Auftragsname, Messwertreihen, Intervalle, Ereignisse und optional das
/// Logo der Organisation zusammen.
/// </summary>
public record MeasurementDayReportData(ICoreMeasurement Measurement, DateOnly Day, string JobName, List<ValueSeries> Values, List<ICoreInterval> Intervals, List<Event> Events, byte[] OrganizationLogo = null)
{
}
