/*
 * Keeps upload progress records in uplinkState.json through JsonFileStore, keyed by measurement
 * id, so there is at most one record per measurement. The public methods pass straight to the base
 * operations, and the overrides give the conversion and the key.
 */
using System.IO.Abstractions;
using Microsoft.Extensions.Logging;
using TorvaVia.Core.Uplink;

namespace TorvaVia.Core.Store.Uplink;

internal class UploadProgressStore: JsonFileStore<UploadProgress, FileSystemUploadProgress>, IUploadProgressStore
{
    public UploadProgressStore(IFileSystem fileSystem, ILoggerFactory loggerFactory) : base(fileSystem, "uplinkState.json", loggerFactory)
    {
    }
    
    public async Task<List<UploadProgress>> GetUploadProgress()
    {
        return await GetAllOrEmpty();
    }
    
    public async Task<UploadProgress?> GetUploadProgress(Guid measurementId)
    {
        return await Get(measurementId);
    }

    public async Task UpsertUploadProgress(UploadProgress uploadProgressItem)
    {
        await Upsert(uploadProgressItem);
    }

    public async Task DeleteUploadProgressForMeasurement(Guid measurementId)
    {
        // Passes false to Delete, whereas ValueProfileTemplateStore passes true.
        await Delete(measurementId, false);
    }

    public async Task DeleteUploadProgressForAllMeasurements()
    {
        await DeleteAll();
    }

    public override FileSystemUploadProgress FromDomain(UploadProgress item)
    {
        return FileSystemUploadProgress.FromDomain(item);
    }

    public override UploadProgress ToDomain(FileSystemUploadProgress item)
    {
        return item.ToDomain();
    }

    /// <summary>
    /// Because the key is MeasurementId, upserting a second record for the same measurement targets
    /// the existing entry.
    /// </summary>
    public override Guid GetIdentifier(UploadProgress item)
    {
        return item.MeasurementId;
    }
}
