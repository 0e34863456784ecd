/*
 * Contract for a file-system store of measurements. Metadata is listed, read and upserted by id.
 * Interval data and leveling statistics are read and replaced per measurement and day. It also
 * stores and loads recording certificates, deletes measurements, and exports or imports them as
 * streams or files.
 */
using System.Security.Cryptography.X509Certificates;
using PelroLix;
using TorvaVia.Core.Measurement;
using TorvaVia.Core.Models;

namespace TorvaVia.Core.Store.Measurements;

public interface IFileSystemMeasurementStore
{
    Task<List<MeasurementMeta>> GetMeasurementsList();
    Task<MeasurementMeta?> GetMeasurement(Guid id);
    Task UpsertMeasurement(MeasurementMeta measurement);
    List<DateOnly> GetMeasurementDataDays(Guid measurementId);
    Task<List<Interval>?> GetMeasurementData(Guid id, DateOnly date);
    Task<List<LevelingStatistics>?> GetLevelingStatistics(Guid id, DateOnly date);
    Task ReplaceMeasurementData(Guid measurementId, DateOnly date, IEnumerable<Interval> measurementData);
    Task ReplaceLevelingStatistics(Guid measurementId, DateOnly day, List<LevelingStatistics> dayData);
    Task StoreRecordingCertificates(Guid measurementId, Guid recordingId, SensorMetadata sensorMetadata);
    X509Certificate2 GetRecordingCertificate(Guid measurementId, Guid recordingId, string file);
    Task DeleteMeasurement(Guid id);
    Task<Stream> ExportMeasurement(Guid measurementId);
    /// <summary>
    /// Returns a measurement stream's id, name and day count, and whether that id is already in
    /// use, without importing it.
    /// </summary>
    Task<(Guid MeasurmentId, string? MeasurementName, int DayCount, bool IdInUse)> Peek(Stream measurement, bool leaveOpen);
    Task ImportMeasurement(Guid measurementId, Stream measurement);
    Task<(Guid MeasurementId, string? Name)> ImportMeasurement(string filePath);
}
