/*
 * Persists measurements: their metadata, their interval data and leveling statistics grouped by
 * day, their recordings, and export, peek and import of whole measurements as streams or files.
 */
using PelroLix;
using TorvaVia.Core.Measurement;
using TorvaVia.Core.Models;

namespace TorvaVia.Core
{
    public interface IMeasurementStore
    {
        Task<List<MeasurementMeta>> GetMeasurementsList();
        /// <summary>
        /// The return type is not nullable, but MeasurementAnalysis still checks the result for
        /// null and throws when it is null.
        /// </summary>
        Task<MeasurementMeta> GetMeasurement(Guid id);
        Task CreateMeasurement(MeasurementMeta measurement);
        /// <summary>
        /// This is synchronous, unlike the other reads, and callers that need chronological days
        /// sort the result themselves.
        /// </summary>
        List<DateOnly> GetMeasurementDataDays(Guid measurementId);
        Task<List<Models.Interval>> GetMeasurementData(Guid id, DateOnly date);
        Task<List<PelroLix.LevelingStatistics>> GetLevelingStatistics(Guid id, DateOnly date);
        Task<List<Models.Interval>> GetMeasurementDataAfter(Guid id, DateTimeOffset? from);
        Task<List<LevelingStatistics>> GetLevelingStatisticsAfter(Guid id, DateTimeOffset? from);
        Task<Recording> StartNewRecording(Guid measurementId, DateTimeOffset recordingStart, SensorMetadata sensorMetadata);

        /// <summary>
        /// The dayBoundary time is passed with each stored interval, as it is with leveling
        /// statistics.
        /// </summary>
        Task StoreMeasurementData(Guid measurementId, TimeOnly dayBoundary, Models.Interval measurementData);

        Task StoreLevelingStatistics(Guid measurementId, TimeOnly dayBoundary, LevelingStatistics statistics);

        Task UpdateMeasurement(MeasurementMeta measurement);

        Task DeleteMeasurement(Guid id);
        Task<Stream> ExportMeasurement(Guid measurementId);
        /// <summary>
        /// Reads id, name, day count and whether the id is already in use from an export stream
        /// without importing it.
        /// </summary>
        Task<(Guid id, string name, int days, bool idInUse)> Peek(Stream measurement);
        /// <summary>
        /// This overload adds a leaveOpen flag for the given stream.
        /// </summary>
        Task<(Guid id, string name, int days, bool idInUse)> Peek(Stream measurement, bool leaveOpen);

        Task ImportMeasurement(Guid measurementId, Stream measurement);
        /// <summary>
        /// This imports from a file path and returns the id and name read from it, while the
        /// overload above imports a stream under an id chosen by the caller.
        /// </summary>
        Task<(Guid id, string name)> ImportMeasurement(string filePath);
    }
}
