/*
 * Exports a measurement as a CSV stream, either whole or for a single day.
 */
namespace TorvaVia.Core
{
    public interface ICsvExporter
    {
        Task<Stream> ExportMeasurement(Guid measurementId);
        Task<Stream> ExportMeasurement(Guid measurementId, DateOnly measurementDay);
    }
}
