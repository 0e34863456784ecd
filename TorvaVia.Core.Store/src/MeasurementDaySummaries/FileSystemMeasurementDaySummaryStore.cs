/*
 * Keeps the per-day summaries of one measurement in a single JSON file inside that measurement's
 * directory. Reading peeks at the version of the first entry and then deserializes the whole list
 * in the matching format, version 1 or current. Writing emits the current format sorted by day.
 * Updating one day reads, changes and rewrites the whole list under a lock shared by all
 * instances.
 */
using System.Text.Json;

using Microsoft.Extensions.Logging;

using PelroLix;

using TorvaVia.Core.Store.JsonSerialization;

using System.IO.Abstractions;

namespace TorvaVia.Core.Store.MeasurementDaySummaries;

internal class FileSystemMeasurementDaySummaryStore : FileSystemStoreBase,
    IMeasurementDaySummaryStore
{
    private const string DaySummaryFileName = "day-summary.json";
    private readonly ILogger<FileSystemMeasurementDaySummaryStore> _log;

    /// <summary>
    /// Static, so a single lock covers all instances: updating one day reads, changes and rewrites
    /// the whole file, and parallel updates would otherwise drop each other's summary.
    /// </summary>
    private static readonly SemaphoreSlim _updateDayOverviewSemaphore = new(1, 1);

    public FileSystemMeasurementDaySummaryStore(
        IFileSystem fileSystem,
        ILoggerFactory loggerFactory
    ) : base(fileSystem, loggerFactory)
    {
        _log = loggerFactory.CreateLogger<FileSystemMeasurementDaySummaryStore>();
    }

    public async Task<List<MeasurementDaySummary>> GetDayOverviews(
        Guid measurementId
    )
    {
        var measurementDirectory = FileSystemPaths.GetMeasurementDirectoryPath(
            measurementId
        );
        var filePath = Path.Combine(
            measurementDirectory,
            DaySummaryFileName
        );

        // A missing file means no day has been summarized yet, so an empty list is returned
        // instead of an error.
        var fileExists = FileSystem.AccessFileSystem(fs =>
        {
            return fs.File.Exists(filePath);
        });
        if (!fileExists)
        {
            return [];
        }

        var jsonContent = await FileSystem
            .AccessFileSystem(async fs =>
            {
                return await fs.File.ReadAllTextAsync(
                    filePath
                );
            });
        // This first pass reads only Version through the base type and needs no DateOnly
        // converter; the whole file is assumed to share the first entry's version.
        var versionInfo = JsonSerializer
            .Deserialize<List<FileSystemItem>>(jsonContent);
        // A JSON null or an empty array both give an empty result.
        if (
            versionInfo == null
            || !versionInfo.Any()
        )
        {
            return [];
        }

        var result = new List<MeasurementDaySummary>();
        if (versionInfo.First().Version == 1)
        {
            var versionedResult = JsonSerializer
                .Deserialize<List<FileSystemMeasurementDaySummaryV1>>(
                    jsonContent,
                    new JsonSerializerOptions()
                        .WithDateOnlyConverter()
                );
            if (versionedResult != null)
            {
                result = versionedResult
                    .Select(dto => dto.ToDomain())
                    .ToList();
            }
        }
        else if (versionInfo.First().Version == Constants.CurrentMeasurementDaySummaryVersion)
        {
            var versionedResult = JsonSerializer
                .Deserialize<List<FileSystemMeasurementDaySummary>>(
                    jsonContent,
                    new JsonSerializerOptions()
                        .WithDateOnlyConverter()
                );
            if (versionedResult != null)
            {
                result = versionedResult
                    .Select(dto => dto.ToDomain())
                    .ToList();
            }
        }
        else
        {
            // An unknown version is logged and an empty list returned, so callers see no days
            // rather than an exception.
            _log.LogWarning("Unable to deserialize day-summary.json - unknown version: {Version}", versionInfo.First().Version);
        }

        return result;
    }

    public async Task UpdateDayOverview(
        Guid measurementId,
        DateOnly day,
        MeasurementDaySummary measurementDaySummary
    )
    {
        // Held across both the read and the write so no other update can read the file in between.
        await _updateDayOverviewSemaphore.WaitAsync();
        try
        {
            var existingDaySummaries = await GetDayOverviews(
                measurementId
            );
            // Only the first summary for the same day is removed before the new one is appended:
            // days 1 and 3 updated with day 2 become 1, 3, 2 and sort to 1, 2, 3, while updating
            // day 3 replaces it.
            var index = existingDaySummaries
                .FindIndex(summary => summary.Day == day);
            if (index != -1)
            {
                existingDaySummaries.RemoveAt(index);
            }
            existingDaySummaries.Add(measurementDaySummary);

            var sortedList = existingDaySummaries
                .OrderBy(summary => summary.Day);

            await UpdateDayOverviews(
                measurementId,
                sortedList.ToList()
            );
        }
        finally
        {
            // Released in finally so a failed read or write cannot leave the lock held and block
            // later updates.
            _updateDayOverviewSemaphore.Release();
        }
    }

    public async Task UpdateDayOverviews(
        Guid measurementId,
        List<MeasurementDaySummary> measurementDaySummaries
    )
    {
        // Sorted again here, so the file stays ordered by day even when a caller passes an
        // unsorted list directly.
        var items = measurementDaySummaries
            .Select(FileSystemMeasurementDaySummary.FromDomain)
            .OrderBy(summary => summary.Day);
        var json = JsonSerializer
            .Serialize(items, new JsonSerializerOptions()
                .WithDateOnlyConverter()
            );
        var measurementDirectory = FileSystemPaths.GetMeasurementDirectoryPath(
            measurementId
        );
        // Makes sure the measurement directory exists before the file is written into it.
        await FileSystem.LockAccessFileSystem(fs =>
        {
            fs.Directory
                .Ensure(measurementDirectory);
        });
        var filePath = Path.Combine(
            measurementDirectory,
            DaySummaryFileName
        );
        await FileSystem.LockAccessFileSystem(async fs =>
        {
            await fs.File.WriteAllTextAsyncViaTempFile(
                filePath,
                json
            );
        });
    }
}
