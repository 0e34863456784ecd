/*
 * Stores upload progress items: reads all of them or one by id, upserts, and deletes per
 * measurement or for every measurement.
 */
namespace TorvaVia.Core.Uplink;

public interface IUploadProgressStore {
    Task<List<UploadProgress>> GetUploadProgress();
    Task<UploadProgress?> GetUploadProgress(Guid id);
    Task UpsertUploadProgress(UploadProgress uploadProgressItem);
    Task DeleteUploadProgressForMeasurement(Guid measurementId);
    Task DeleteUploadProgressForAllMeasurements();
}
