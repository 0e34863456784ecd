/*
 * Keeps measurement metadata in a concurrent in-memory dictionary over an
 * `IFileSystemMeasurementStore`. Every metadata method first calls `EnsureCacheIsPreloaded`, which
 * loads the full list once, then changes the cache before writing through to the file store.
 * Per-day interval data and leveling statistics are not cached. They are read, merged, sorted by
 * end time and written back as a whole day. Interval writes are serialized by a static semaphore,
 * and imports evict and reload the affected cache entry.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using PelroLix;
using TorvaVia.Core.Measurement;
using TorvaVia.Core.Models;
using TorvaVia.UI.Utils;
using ObraTo;
using Interval = TorvaVia.Core.Models.Interval;

namespace TorvaVia.Core.Store.Measurements;

public class MeasurementStore : IMeasurementStore
{
    /// <summary>
    /// Static, so the lock is shared by every instance and guards only `StoreMeasurementData`.
    /// </summary>
    private static readonly SemaphoreSlim _addIntervalsSemaphore = new (1, 1); // on Android we sometimes get multiple intervals in parallel, which leads to file access issues
    
    private readonly IFileSystemMeasurementStore _fileSystemStore;
    private readonly ILogger<MeasurementStore> _log;
    private readonly ConcurrentDictionary<Guid, MeasurementMeta> _measurementCache;
    /// <summary>
    /// Becomes true once the full list has been loaded. After that, the cache changes only through
    /// this class's own calls.
    /// </summary>
    private bool _isInitialized;

    public MeasurementStore(IFileSystemMeasurementStore fileSystemStore, ILogger<MeasurementStore> log)
    {
        _fileSystemStore = fileSystemStore;
        _log = log;
        _measurementCache = new ConcurrentDictionary<Guid, MeasurementMeta>();
    }

    public async Task CreateMeasurement(MeasurementMeta measurementMeta)
    {
        await EnsureCacheIsPreloaded();
        _measurementCache.TryAdd(measurementMeta.Id, measurementMeta);
        await _fileSystemStore.UpsertMeasurement(measurementMeta);
    }

    public async Task UpdateMeasurement(MeasurementMeta measurementMeta)
    {
        await EnsureCacheIsPreloaded();
        _measurementCache.AddOrUpdate(measurementMeta.Id, _ => measurementMeta, (_, _) => measurementMeta);
        await _fileSystemStore.UpsertMeasurement(measurementMeta);
    }

    public async Task DeleteMeasurement(Guid id)
    {
        await EnsureCacheIsPreloaded();
        _measurementCache.TryRemove(id, out _);
        await _fileSystemStore.DeleteMeasurement(id);
    }

    public async Task<MeasurementMeta?> GetMeasurement(Guid id)
    {
        await EnsureCacheIsPreloaded();

        // A cache hit returns the cached instance itself, so callers that mutate it, as
        // `StartNewRecording` does with `Recordings`, change the cached entry before it is
        // persisted.
        if (_measurementCache.TryGetValue(id, out var meta))
            return meta;

        // On a cache miss, the file store is read. Only a found measurement is cached, so an
        // unknown id is looked up on disk again on each call.
        var measurementFromFileSystem = await _fileSystemStore.GetMeasurement(id);
        if (measurementFromFileSystem is not null)
        {
            _measurementCache.AddOrUpdate(id, _ => measurementFromFileSystem, (_, _) => measurementFromFileSystem);
        }

        return measurementFromFileSystem;
    }

    public async Task<List<MeasurementMeta>> GetMeasurementsList()
    {
        await EnsureCacheIsPreloaded();
        // Returns a snapshot copy in the dictionary's own order, not sorted.
        return _measurementCache.Values.ToList();
    }

    public List<DateOnly> GetMeasurementDataDays(Guid measurementId)
    {
        return _fileSystemStore.GetMeasurementDataDays(measurementId);
    }

    public Task<List<Interval>?> GetMeasurementData(Guid id, DateOnly date)
    {
        return _fileSystemStore.GetMeasurementData(id, date);
    }

    public Task<List<LevelingStatistics>?> GetLevelingStatistics(Guid id, DateOnly date)
    {
        return _fileSystemStore.GetLevelingStatistics(id, date);
    }
    
    /// <summary>
    /// Existing cache entries win over loaded ones because of `TryAdd`, so entries added while the
    /// list loads are not overwritten.
    /// </summary>
    private async Task EnsureCacheIsPreloaded()
    {
        if (_isInitialized)
            return;

        _log.LogDebug("Cache not initialized yet, preload measurement list");
        
        var stopWatch = new Stopwatch();
        stopWatch.Start();
        
        // load meta of existing measurements into memory 
        var measurements = await _fileSystemStore.GetMeasurementsList();
        foreach (var m in measurements)
        {
            _measurementCache.TryAdd(m.Id, m);
        }
            
        _isInitialized = true;
        
        stopWatch.Stop();
        _log.LogInformation("Preloading measurement cache done, took {ElapsedMilliseconds} ms", stopWatch.ElapsedMilliseconds);
    }

    public async Task StoreMeasurementData(Guid measurementId, TimeOnly dayBoundary, Interval intervalToAdd)
    {
        using var _ = Tracing.Profile(_log, LogLevel.Trace, "StoreMeasurementData");
        
        try
        {
            await _addIntervalsSemaphore.WaitAsync();
            
            // The day is chosen from the interval's end time and the measurement's day boundary,
            // so an interval ending after midnight but before the boundary is stored with the
            // previous day's data.
            DateOnly day = TimeHelper.GetMeasurementDate(intervalToAdd.IntervalTo.DateTime, dayBoundary);
            var intervals = await GetMeasurementData(measurementId, day);
            // An interval with the same `IntervalTo` is replaced rather than duplicated.
            // `SingleOrDefault` throws if the stored day already holds two such intervals.
            var existingInterval = intervals.SingleOrDefault(d => d.IntervalTo == intervalToAdd.IntervalTo);
            if (existingInterval is not null)
            {
                intervals.Remove(existingInterval);
            }

            intervals.Add(intervalToAdd);

            // Sorting must happen before `RemoveOverlappingSignatures`, which compares each
            // interval only with its immediate successor.
            intervals = intervals.OrderBy(i => i.IntervalTo).ToList();
            
            RemoveOverlappingSignatures(intervals);

            // The whole day's list is written back, not just the new interval.
            await _fileSystemStore.ReplaceMeasurementData(measurementId, day, intervals);
        }
        finally
        {
            _addIntervalsSemaphore.Release();
        }
    }

    /// <summary>
    /// Same merge-by-end-time and sort as `StoreMeasurementData`, but without the semaphore. A day
    /// with no statistics yet starts from an empty list.
    /// </summary>
    public async Task StoreLevelingStatistics(Guid measurementId, TimeOnly dayBoundary, LevelingStatistics statistics)
    {
        using var _ = Tracing.Profile(_log, LogLevel.Trace, "StoreLevelingStatistics");
        DateOnly day = TimeHelper.GetMeasurementDate(statistics.StatisticsTo.DateTime, dayBoundary);
        var stats = await GetLevelingStatistics(measurementId, day) ?? new List<LevelingStatistics>();
        var existingStatistics = stats.SingleOrDefault(d => d.StatisticsTo == statistics.StatisticsTo);
        if (existingStatistics is not null)
        {
            stats.Remove(existingStatistics);
        }

        stats.Add(statistics);

        stats = stats.OrderBy(i => i.StatisticsTo).ToList();

        await _fileSystemStore.ReplaceLevelingStatistics(measurementId, day, stats);
    }

    public async Task<Recording> StartNewRecording(Guid measurementId, DateTimeOffset recordingStart,
        SensorMetadata sensorMetadata)
    {
        MeasurementMeta? meta = await GetMeasurement(measurementId);
        if (meta is null)
            throw new InvalidOperationException($"Measurement with id {measurementId} was not found");

        Guid recordingId = Guid.NewGuid();

        // The loader lambda captures both ids, so a certificate is fetched from the file store
        // only when the recording asks for it.
        var recording = new Recording(recordingId, PelroLix.DateTimeOffsetExtensions.RemoveNanoseconds(recordingStart), null,
            sensorMetadata.LevelCalibration, sensorMetadata.SensorInfo, meta.Offsets,
            file => _fileSystemStore.GetRecordingCertificate(measurementId, recordingId, file));

        meta.Recordings.Add(recording);

        // Metadata is persisted with the new recording before its certificates are stored.
        await UpdateMeasurement(meta);
        await _fileSystemStore.StoreRecordingCertificates(measurementId, recordingId, sensorMetadata);

        return recording;
    }

    public async Task<Stream> ExportMeasurement(Guid measurementId)
    {
        return await _fileSystemStore.ExportMeasurement(measurementId);
    }

    public Task<(Guid id, string name, int days, bool idInUse)> Peek(Stream measurement)
    {
        // The stream is closed after peeking unless the overload with `leaveOpen` is used.
        return Peek(measurement, false);
    }

    public async Task<(Guid id, string name, int days, bool idInUse)> Peek(Stream measurement, bool leaveOpen)
    {
        return await _fileSystemStore.Peek(measurement, leaveOpen);
    }
    
    public async Task ImportMeasurement(Guid measurementId, Stream measurement)
    {
        await _fileSystemStore.ImportMeasurement(measurementId, measurement);
        // The import may replace metadata for an id that is already cached, so the entry is
        // evicted and read again from disk.
        await ReloadIntoCache(measurementId);
    }

    public async Task<(Guid id, string name)> ImportMeasurement(string filePath)
    {
        var info = await _fileSystemStore.ImportMeasurement(filePath);
        await ReloadIntoCache(info.MeasurementId);

        return info;
    }

    /// <summary>
    /// `from` is first used to skip whole days before the measurement day containing it, then to
    /// keep only intervals ending strictly after it. An interval whose `IntervalTo` equals `from`
    /// is excluded. A null `from` returns every stored day's intervals, and an unknown measurement
    /// with a `from` set yields an empty list.
    /// </summary>
    public async Task<List<Interval>> GetMeasurementDataAfter(Guid measurementId, DateTimeOffset? from)
    {
        List<DateOnly> daysWithRecordedData = _fileSystemStore.GetMeasurementDataDays(measurementId);

        List<Interval> intervals = [];

        if (from.HasValue)
        {
            var meta = await GetMeasurement(measurementId);
            if (meta == null)
                return intervals;

            // The day boundary comes from the measurement's metadata, the same rule used when the
            // data was stored, so the day containing `from` is kept.
            var fromDay = TimeHelper.GetMeasurementDate(from.Value.DateTime, meta.DayBoundary);

            daysWithRecordedData = daysWithRecordedData.Where(day => day >= fromDay).ToList();
        }

        foreach (DateOnly day in daysWithRecordedData)
        {
            List<Interval> remainingIntervals = await _fileSystemStore.GetMeasurementData(measurementId, day);
            intervals.AddRange(remainingIntervals);
        }

        return from.HasValue ? intervals.Where(interval => interval.IntervalTo > from).ToList() : intervals;
    }

    /// <summary>
    /// Mirrors `GetMeasurementDataAfter` for leveling statistics. Days without a statistics file
    /// are skipped, and the final filter keeps only entries ending strictly after `from`.
    /// </summary>
    public async Task<List<LevelingStatistics>> GetLevelingStatisticsAfter(Guid measurementId, DateTimeOffset? from)
    {
        List<DateOnly> daysWithRecordedData = _fileSystemStore.GetMeasurementDataDays(measurementId);

        List<LevelingStatistics> stats = [];

        if (from.HasValue)
        {
            var meta = await GetMeasurement(measurementId);
            if (meta == null)
                return stats;

            var fromDay = TimeHelper.GetMeasurementDate(from.Value.DateTime, meta.DayBoundary);

            daysWithRecordedData = daysWithRecordedData.Where(day => day >= fromDay).ToList();
        }

        foreach (DateOnly day in daysWithRecordedData)
        {
            var statistics = await _fileSystemStore.GetLevelingStatistics(measurementId, day);
            if (statistics is not null)
                stats.AddRange(statistics);
        }

        return from.HasValue ? stats.Where(s => s.StatisticsTo > from).ToList() : stats;
    }

    private async Task ReloadIntoCache(Guid id)
    {
        // Evicting first makes `GetMeasurement` miss the cache and read the imported metadata from
        // the file store.
        _measurementCache.TryRemove(id, out _);
        await GetMeasurement(id);
    }

    /// <summary>
    /// Within one signature block, keeps a signature only on an interval whose direct successor is
    /// not the next signed interval of the same block. Example: block 5 with `IntervalsInSignature`
    /// 1, 2 and 3, all signed. At i=0 the successor (2) is signed, so 1 is cleared. At i=1 the
    /// successor (3) is signed, so 2 is cleared. Interval 3 has no such successor and keeps its
    /// signature. Only the element at i is replaced, so the successor's signature is still the
    /// original when checked.
    /// </summary>
    internal static void RemoveOverlappingSignatures(List<Interval> measurementData)
    {
        for (int i = 0; i < measurementData.Count; i++)
        {
            var interval = measurementData[i];
            var next = i < measurementData.Count - 1 ? measurementData[i + 1] : null;
            if (next?.SignatureBlockNumber == interval.SignatureBlockNumber
                && next.IntervalsInSignature == interval.IntervalsInSignature + 1
                && next.Signature.Any())
            {
                measurementData[i] = interval with { Signature = [] };
            }
        }
    }
}
