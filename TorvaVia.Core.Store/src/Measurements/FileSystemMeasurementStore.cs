/*
 * Keeps measurements on an IFileSystem: each measurement is a directory with a JSON metadata file,
 * a recordings directory holding PEM certificates per recording, and day-by-day TSV files for
 * interval data and leveling statistics. GetMeasurement reads the metadata and, for the legacy
 * version, rebuilds the recordings from per-recording metadata files, rewrites the measurement
 * metadata and then deletes those files. Saving metadata with a changed day boundary makes
 * RegroupMeasurementData reread every day file in date order and redistribute its intervals by the
 * new boundary. Export zips the measurement directory through a temp file into memory, and import
 * peeks at the archive's metadata before replacing the target directory with the archive contents.
 */
using System.Diagnostics;
using System.IO.Abstractions;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using PelroLix;
using TorvaVia.Core.Measurement;
using TorvaVia.Core.Models;
using TorvaVia.UI.Utils;

namespace TorvaVia.Core.Store.Measurements;

// Measurement data and leveling statistics are stored in daily files: "[YYYY-MM-DD].[FileExtension]"
// File extension is:
// * tsv - tab separated values.
internal class FileSystemMeasurementStore(IFileSystem fileSystem, ILoggerFactory loggerFactory) : FileSystemStoreBase(fileSystem, loggerFactory), IFileSystemMeasurementStore
{
    /// <summary>
    /// Custom date format that BuildMeasurementDataFileName uses to name day files;
    /// GetMeasurementDataDays parses the names back with DateOnly.Parse, so both directions must
    /// agree.
    /// </summary>
    private const string DailyMeasurementDataEntryFormat = "yyyy-MM-dd";
    private const string DailyLevelingStatisticsDataEntryFormat = "yyyy-MM-dd";
    /// <summary>
    /// Matches any name with at least two hyphens; joined with the extension it becomes
    /// "*-*-*.tsv".
    /// </summary>
    private const string DateSearchPattern = "*-*-*";
    private const string MeasurementDataFileExtension = "tsv";
    private const string LevelingStatisticsDataFileExtension = "tsv";

    /// <summary>
    /// Kept apart from the base class's FileSystem accessor; only the import from a file path uses
    /// it, to open the source archive.
    /// </summary>
    private readonly IFileSystem _fileSystem = fileSystem;
    private readonly ILogger<FileSystemMeasurementStore> _log = loggerFactory.CreateLogger<FileSystemMeasurementStore>();
    
    #region Measurements
    
    /// <summary>
    /// Parses each top-level directory name as a measurement id and loads it through
    /// GetMeasurement. A parse failure, a missing metadata file or a read error is logged and that
    /// directory is skipped, so one broken measurement does not fail the whole list. Loading can
    /// also migrate legacy metadata, so listing may write to disk.
    /// </summary>
    public async Task<List<MeasurementMeta>> GetMeasurementsList()
    {
        _log.LogDebug("Begin GetMeasurementsList");
        
        // Creates the base directory first, because GetDirectories throws when the directory is
        // absent, for example on a first run.
        await EnsureBaseDirectory();
        
        var measurements = new List<MeasurementMeta>();

        var measurementDirectories = FileSystem.AccessFileSystem(fs => fs.Directory.GetDirectories(FileSystemPaths.MeasurementsBasePath, GuidSearchPattern, SearchOption.TopDirectoryOnly));

        foreach (var measurementDirectoryPath in measurementDirectories)
        {
            try
            {
                // Attention! Currently we assume id is the same as the directory name
                var id = Guid.ParseExact(new DirectoryInfo(measurementDirectoryPath).Name, "D"); 
                var fileSystemMeasurementMeta = await GetMeasurement(id);
                if (fileSystemMeasurementMeta != null) measurements.Add(fileSystemMeasurementMeta);

            }
            catch (Exception exc)
            {
                _log.LogError(exc, "Unable to load measurement: {MeasurementDirectoryPath}", measurementDirectoryPath);
            }
        }
        
        _log.LogDebug("End GetMeasurementsList - return {NumberOfMeasurements}", measurements.Count);
        
        return measurements;
    }

    /// <summary>
    /// Throws InvalidOperationException when the metadata file is absent, rather than returning
    /// null. The stopwatch only measures the elapsed time for the closing debug log.
    /// </summary>
    public async Task<MeasurementMeta?> GetMeasurement(Guid measurementId)
    {
        var stopWatch = new Stopwatch();
        
        stopWatch.Start();
        
        _log.LogDebug("Begin GetMeasurement");
        
        var measurementDirectoryPath = FileSystemPaths.GetMeasurementDirectoryPath(measurementId);
        var metadataFilePath = Path.Combine(measurementDirectoryPath, MetadataFileName);
        
        if (!FileSystem.AccessFileSystem(fs => fs.File.Exists(metadataFilePath)))
        {
            throw new InvalidOperationException(FileNotFoundMessage(MetadataFileName, measurementDirectoryPath));
        }

        var measurementMetadataDto = await ReadFromJsonFile<FileSystemMeasurementMeta>(metadataFilePath);

        MeasurementMeta measurementMeta;
        // The legacy format keeps the recording metadata in one file per recording directory
        // instead of in the measurement metadata.
        if (measurementMetadataDto.Version == Constants.LegacyRecordingMeasurementMetaVersion)
        {
            _log.LogWarning("Measurement {Id}: Legacy recording format detected, migrate to v2", measurementId);
            
            // The recordings are read before anything is written. If the old files were deleted
            // first and the upsert then failed, the recording metadata would be lost.
            var recordings = await GetRecordingsFromLegacyMetaFiles(measurementId);
        
            measurementMeta = FileSystemMeasurementMeta.ToDomain(measurementMetadataDto, recordings);
            // Writes the converted metadata in the current format through UpsertMetadata, which
            // also compares the day boundary against the file still on disk.
            await UpsertMeasurement(measurementMeta);
            
            // delete legacy meta files
            foreach(var recording in recordings)
            {
                var recordingDirectoryPath = FileSystemPaths.GetRecordingDirectoryPath(measurementId, recording.Id);
                var recordingMetadataFilePath = Path.Combine(recordingDirectoryPath, MetadataFileName);
                // Only the per-recording metadata files are removed; the recording directories and
                // their PEM certificates stay.
                await FileSystem.LockAccessFileSystem(fs =>
                {
                    fs.File.Delete(recordingMetadataFilePath);
                });
            }
        }
        else
        {
            // ReadFromPem is passed as a method group, so the conversion can load the recording
            // certificates from disk.
            measurementMeta = FileSystemMeasurementMeta.ToDomain(measurementMetadataDto, ReadFromPem);
        }
        
        stopWatch.Stop();
        
        _log.LogDebug("End GetMeasurement {Id} took {ElapsedMs} ms", measurementId, stopWatch.ElapsedMilliseconds);
        
        return measurementMeta;
    }

    /// <summary>
    /// Creates the recordings directory for the id before writing the metadata, so a new
    /// measurement gets its whole directory layout on its first save.
    /// </summary>
    public async Task UpsertMeasurement(MeasurementMeta measurementMetadata)
    {
        _log.LogDebug("Begin UpsertMeasurement {MeasurementId}", measurementMetadata.Id);

        var measurementDirectoryPath = FileSystemPaths.GetMeasurementDirectoryPath(measurementMetadata.Id);
        
        await EnsureRecordingsDirectory(measurementMetadata.Id);

        await UpsertMetadata(measurementDirectoryPath, measurementMetadata);
        
        _log.LogDebug("End UpsertMeasurement");
    }
    #endregion
    
    /// <summary>
    /// The recursive delete removes the metadata, the recordings, the certificates and every day
    /// file together.
    /// </summary>
    public async Task DeleteMeasurement(Guid id)
    {
        _log.LogDebug("Begin DeleteMeasurement {MeasurementId}", id);

        var measurementDirectoryPath = FileSystemPaths.GetMeasurementDirectoryPath(id);
        
        await FileSystem.LockAccessFileSystem(fs => fs.Directory.Delete(measurementDirectoryPath, true));
        
        await Task.CompletedTask;
        
        _log.LogDebug("End DeleteMeasurement");
    }
    
    #region Measurements v2
    
    /// <summary>
    /// Returns an empty list when the data directory does not exist yet. The days come back in
    /// ascending order, which RegroupMeasurementData needs so that it can walk them one after
    /// another.
    /// </summary>
    public List<DateOnly> GetMeasurementDataDays(Guid measurementId)
    {
        _log.LogDebug("Begin GetMeasurementDataDays {MeasurementId}", measurementId);
            
        var dayMeasurementDataFilesPath = FileSystemPaths.GetMeasurementDataDirectoryPath(measurementId);
        var nonExistingDirectory = FileSystem.AccessFileSystem(fs => !fs.Directory.Exists(dayMeasurementDataFilesPath));
        
        if (nonExistingDirectory) return [];

        var filesByDate = FileSystem.AccessFileSystem(fs => fs.Directory.GetFiles(dayMeasurementDataFilesPath, DateSearchPattern + "." + MeasurementDataFileExtension));
        
        // Any file that matches the pattern but whose name is not a date makes DateOnly.Parse
        // throw, which aborts the whole call.
        var results = filesByDate
            .Select(filePath => DateOnly.Parse(Path.GetFileNameWithoutExtension(filePath)))
            .OrderBy(item => item)
            .ToList();
        
        _log.LogDebug("End GetMeasurementDataDays: {days} days returned", results.Count);
        
        return results;
    }

    /// <summary>
    /// A day with no file yields an empty list rather than null. Tracing.Profile returns a
    /// disposable scope that covers the rest of the method.
    /// </summary>
    public async Task<List<Interval>> GetMeasurementData(Guid id, DateOnly date)
    {
        _log.LogDebug("Begin GetMeasurementData {MeasurementId} - date: {date}", id, date);
        
        using var _ = Tracing.Profile(_log, LogLevel.Trace, nameof(GetMeasurementData));

        var measurementDataFilePath = FileSystemPaths.GetMeasurementDataDirectoryPath(id);
        var fileName = BuildMeasurementDataFileName(date);
        var filePath = Path.Combine(measurementDataFilePath, fileName);
        
        var fileNotFound = !FileSystem.AccessFileSystem(fs => fs.File.Exists(filePath));
        
        if(fileNotFound) return new List<Interval>();
        
        var tsvContent = await FileSystem.LockAccessFileSystem(async fs => await fs.File.ReadAllTextAsync(filePath));
        
        var result = IntervalTsvSerializer.FromTsv(tsvContent);
        
        _log.LogDebug("End GetMeasurementData: {intervals} intervals returned", result.Count);
        
        return result;
    }
    
    /// <summary>
    /// Unlike GetMeasurementData, a missing day file yields null, so callers can tell a day with no
    /// statistics from a file with no rows.
    /// </summary>
    public async Task<List<LevelingStatistics>?> GetLevelingStatistics(Guid id, DateOnly date)
    {
        _log.LogDebug("Begin GetLevelingStatistics {MeasurementId} - date: {date}", id, date);
        
        using var _ = Tracing.Profile(_log, LogLevel.Trace, nameof(GetLevelingStatistics));

        var levelingStatisticsDataDirectoryPath = FileSystemPaths.GetLevelingStatisticsDataDirectoryPath(id);
        var fileName = BuildLevelingStatisticsDataFileName(date);
        var filePath = Path.Combine(levelingStatisticsDataDirectoryPath, fileName);
        
        var fileNotFound = !FileSystem.AccessFileSystem(fs => fs.File.Exists(filePath));
        
        if(fileNotFound) return null;
        
        var tsvContent = await FileSystem.LockAccessFileSystem(async fs => await fs.File.ReadAllTextAsync(filePath));
        
        var results = LevelingStatisticsTsvSerializer.FromTsv(tsvContent);
        
        _log.LogDebug("End GetLevelingStatistics: {intervals} rows returned", results.Count);
        
        return results;
    }

    /// <summary>
    /// Replaces the whole day file through WriteAllTextAsyncViaTempFile. An empty sequence still
    /// writes a file, whereas OverwriteMeasurementData deletes the file in that case.
    /// </summary>
    public async Task ReplaceMeasurementData(Guid measurementId, DateOnly date, IEnumerable<Interval> dayMeasurementData)
    {
        _log.LogDebug("Begin ReplaceMeasurementData {MeasurementId} - date: {date}", measurementId, date);
            
        var measurementDataDirectoryPath = FileSystemPaths.GetMeasurementDataDirectoryPath(measurementId);
        
        await FileSystem.LockAccessFileSystem(fs => fs.Directory.Ensure(measurementDataDirectoryPath));

        var fileName = BuildMeasurementDataFileName(date);
        var filePath = Path.Combine(measurementDataDirectoryPath, fileName);
        var tsvContent = IntervalTsvSerializer.ToTsv(dayMeasurementData);

        await FileSystem.LockAccessFileSystem(async fs => await fs.File.WriteAllTextAsyncViaTempFile(filePath, tsvContent, Encoding.UTF8));
            
        _log.LogDebug("End ReplaceMeasurementData");
    }
    
    /// <summary>
    /// Leveling statistics files are keyed by day in the same way, but RegroupMeasurementData moves
    /// only measurement data files when the day boundary changes.
    /// </summary>
    public async Task ReplaceLevelingStatistics(Guid measurementId, DateOnly day, List<LevelingStatistics> dayData)
    {
        _log.LogDebug("Begin ReplaceLevelingStatistics {MeasurementId} - date: {date}", measurementId, day);
            
        var dataDirectoryPath = FileSystemPaths.GetLevelingStatisticsDataDirectoryPath(measurementId);
        
        await FileSystem.LockAccessFileSystem(fs => fs.Directory.Ensure(dataDirectoryPath));
        
        var fileName = BuildLevelingStatisticsDataFileName(day);
        var filePath = Path.Combine(dataDirectoryPath, fileName);
        var tsvContent = LevelingStatisticsTsvSerializer.ToTsv(dayData);

        await FileSystem.LockAccessFileSystem(async fs => await fs.File.WriteAllTextAsyncViaTempFile(filePath, tsvContent, Encoding.UTF8));
            
        _log.LogDebug("End ReplaceLevelingStatistics");
    }

    
    #endregion

    #region Measurement Recording Certificates
    /// <summary>
    /// Writes up to three PEM files with fixed names into the recording directory. WriteToPem
    /// writes no file for a null certificate.
    /// </summary>
    public async Task StoreRecordingCertificates(Guid measurementId, Guid recordingId, SensorMetadata sensorMetadata)
    {
        _log.LogDebug("Begin StoreRecordingCertificates {MeasurementId} - recording: {recordingId} - sensor: {sensorMeta}", measurementId, recordingId, sensorMetadata);
        
        var recordingDirectoryPath = FileSystemPaths.GetRecordingDirectoryPath(measurementId, recordingId);
        
        await FileSystem.LockAccessFileSystem(fs => fs.Directory.Ensure(recordingDirectoryPath));
        
        await WriteToPem(recordingDirectoryPath, "sensor.pem", sensorMetadata.SensorCertificate);
        await WriteToPem(recordingDirectoryPath, "sysinfo.pem", sensorMetadata.SysInfoCertificate);
        await WriteToPem(recordingDirectoryPath, "levelcalibration.pem", sensorMetadata.LevelCalibrationCertificate);
        
        _log.LogDebug("End StoreRecordingCertificates");
    }
    
    
    /// <summary>
    /// Returns null when the file name is empty or the file does not exist; invalid PEM content
    /// throws from CreateFromPem.
    /// </summary>
    public X509Certificate2? GetRecordingCertificate(Guid measurementId, Guid recordingId, string fileName)
    {
        _log.LogDebug("Begin GetRecordingCertificate {MeasurementId} - recording: {recordingId} - file: {fileName}", measurementId, recordingId, fileName);

        var recordingDirectoryPath = FileSystemPaths.GetRecordingDirectoryPath(measurementId, recordingId);
        var certificate = ReadFromPem(recordingDirectoryPath, fileName);
        
        _log.LogDebug("End GetRecordingCertificate");
        
        return certificate;
    }

    #endregion
    
    #region Measurement Import & Export

    /// <summary>
    /// Zips the measurement directory to a temp file named after the id, copies it into memory and
    /// deletes the temp file. Passing false for the base directory keeps the archive entries
    /// relative to the measurement directory, so the metadata file sits at the archive root, where
    /// Peek looks for it.
    /// </summary>
    public async Task<Stream> ExportMeasurement(Guid measurementId)
    {
        _log.LogDebug("Begin ExportMeasurement {MeasurementId}", measurementId);
        
        var measurementDirectory = FileSystemPaths.GetMeasurementDirectoryPath(measurementId);
        var tempZipDirectory = Path.Combine(FileSystemPaths.TorvaViaAppDataBasePath, "temp");
       
        await FileSystem.LockAccessFileSystem(fs => fs.Directory.CreateDirectory(tempZipDirectory));
        
        var tempZipFilePath = Path.Combine(tempZipDirectory, measurementId.ToString());
        ZipFile.CreateFromDirectory(measurementDirectory, tempZipFilePath, CompressionLevel.Fastest, false);

        using var zipFileStream = await FileSystem.LockAccessFileSystem(fs => fs.File.OpenRead(tempZipFilePath));
        
        var memoryStream = new MemoryStream();
        
        await zipFileStream.CopyToAsync(memoryStream);
        // Closed explicitly because the using would dispose the stream only at the end of the
        // method, after the Delete below, and the open handle could block the delete.
        zipFileStream.Close();
        
        await FileSystem.LockAccessFileSystem(fs => fs.File.Delete(tempZipFilePath));
        
        _log.LogDebug("End ExportMeasurement");
        
        // After CopyToAsync the stream's position is at its end; Peek and ImportMeasurement both
        // seek back to zero before reading it.
        return memoryStream;
    }

    /// <summary>
    /// Passes false for leaveOpen, so disposing the archive also closes the caller's stream.
    /// </summary>
    public Task<(Guid MeasurmentId, string? MeasurementName, int DayCount, bool IdInUse)> Peek(Stream measurement)
    {
        return Peek(measurement, false);
    }

    /// <summary>
    /// The stream must be seekable because it is rewound first. The method reads the metadata entry
    /// at the archive root, counts the day files, and reports whether a directory for the id in the
    /// metadata already exists.
    /// </summary>
    public async Task<(Guid MeasurmentId, string? MeasurementName, int DayCount, bool IdInUse)> Peek(Stream measurement, bool leaveOpen)
    {
        _log.LogDebug("Begin Peek");
        
        measurement.Seek(0, SeekOrigin.Begin);
        
        using var archive = new ZipArchive(measurement, ZipArchiveMode.Read, leaveOpen);
        
        var entry = archive.GetEntry(MetadataFileName);
       
        if (entry == null) throw new ArgumentException("The import contains no metadata information", nameof(measurement));
        
        // This counts entries whose names end in "tsv" in the measurement data folder. Leveling
        // statistics files share that extension but lie in their own folder, so they are not counted.
        var measurementDataDirectoryName = Path.GetFileName(FileSystemPaths.GetMeasurementDataDirectoryPath(Guid.Empty));
        // The data folder name is the last segment of a path built for Guid.Empty, which assumes
        // the folder name is the same for every id. Zip entry names use "/" as separator, so an
        // entry such as "<folder>/<day>.tsv" counts, while a ".tsv" at the root does not.
        var measurmentDaysCount = archive.Entries.Count(entry => entry.Name.EndsWith(MeasurementDataFileExtension) && entry.FullName.StartsWith(measurementDataDirectoryName + "/"));
        
        var metadataStream = entry.Open();
        
        // StreamReader decodes as UTF-8 by default. The reader itself is not disposed; the entry
        // stream is closed on the next line.
        var metadataStringValue = await new StreamReader(metadataStream).ReadToEndAsync();
        metadataStream.Close();
        
        // Malformed JSON throws a JsonException here; null comes back only for a literal JSON
        // null, and the next line handles that.
        var metadataDto = JsonSerializer.Deserialize<FileSystemMeasurementMeta>(metadataStringValue);
        
        if (metadataDto == null) throw new ArgumentException("The metadata information could not be deserialized", nameof(measurement));
        
        var measurementDirectory = FileSystemPaths.GetMeasurementDirectoryPath(metadataDto.Id);
        // True means an import would replace an existing measurement, since ImportMeasurement
        // deletes the target directory first.
        var isIdInUse = FileSystem.AccessFileSystem(fs => fs.Directory.Exists(measurementDirectory));
        
        _log.LogDebug("End Peek - Id: {Id}", metadataDto.Id);
        
        return (metadataDto.Id, metadataDto.Name, measurmentDaysCount, isIdInUse);
    }

    /// <summary>
    /// The target directory comes from the id parameter, not from the metadata inside the archive,
    /// which is extracted unchanged. The ZipArchive is built with leaveOpen false, so the caller's
    /// stream is closed when the method ends.
    /// </summary>
    public async Task ImportMeasurement(Guid measurmentId, Stream measurement)
    {
        _log.LogDebug("Begin ImportMeasurement");
        
        measurement.Seek(0, SeekOrigin.Begin);
        
        using var archive = new ZipArchive(measurement);
        
        var measurementDirectory = FileSystemPaths.GetMeasurementDirectoryPath(measurmentId);
        
        // Deleting, recreating and extracting run in one LockAccessFileSystem call. The directory
        // is always fresh, so extraction never meets existing files.
        await FileSystem.LockAccessFileSystem(fs =>
        {
            if (fs.Directory.Exists(measurementDirectory))
            {
                fs.Directory.Delete(measurementDirectory, true);
            }
            
            fs.Directory.CreateDirectory(measurementDirectory);
            
            archive.ExtractToDirectory(measurementDirectory);
        });
        
        _log.LogDebug("End Peek - ImportMeasurement");
    }

    /// <summary>
    /// Uses the id found in the archive metadata as the target. When the metadata has no name,
    /// "&lt;unknown&gt;" is returned instead.
    /// </summary>
    public async Task<(Guid MeasurementId, string? Name)> ImportMeasurement(string filePath)
    {
        _log.LogDebug("Begin ImportMeasurement - from file");
        
        using var stream = _fileSystem.File.OpenRead(filePath);
        
        // leaveOpen is true so the file stream survives the disposal of Peek's archive and can be
        // read again below.
        var (id, name, _, _) = await Peek(stream, true);
        
        // Peek left the stream at an arbitrary position, so it is rewound here. ImportMeasurement
        // also seeks to zero.
        stream.Seek(0, SeekOrigin.Begin);
        
        await ImportMeasurement(id, stream);
        
        _log.LogDebug("End ImportMeasurement - from file");
        
        return (id, name ?? "<unknown>");
    }

    #endregion
    
    #region Helper Methods
    
    /// <summary>
    /// Creates the measurements base directory when it is missing and returns its path.
    /// </summary>
    private async Task<string> EnsureBaseDirectory()
    {
        var basePath = FileSystemPaths.MeasurementsBasePath;
        
        await FileSystem.LockAccessFileSystem(fs => fs.Directory.Ensure(basePath));
        
        return basePath;
    }
    
    private async Task<string> EnsureRecordingsDirectory(Guid id)
    {
        var recordingsDirectoryPath = FileSystemPaths.GetRecordingsDirectoryPath(id);
        
        await FileSystem.LockAccessFileSystem(fs => fs.Directory.Ensure(recordingsDirectoryPath));
        
        return recordingsDirectoryPath;
    }

    /// <summary>
    /// Each recording directory must hold a legacy metadata file. Certificates are resolved
    /// relative to that recording's own directory. Nothing is caught here, so one unreadable
    /// recording makes GetMeasurement throw. The result is sorted by From.
    /// </summary>
    private async Task<List<Recording>> GetRecordingsFromLegacyMetaFiles(Guid measurementId)
    {
        var recordings = new List<Recording>();
        
        var recordingsDirectoryPath = FileSystemPaths.GetRecordingsDirectoryPath(measurementId);
        var recordingDirectories = FileSystem.AccessFileSystem(fs => fs.Directory.EnumerateDirectories(recordingsDirectoryPath, GuidSearchPattern));
        
        foreach (var recordingDirectoryPath in recordingDirectories)
        {
            var metadataFilePath = Path.Combine(recordingDirectoryPath, MetadataFileName);
             
            var fileSystemRecording = await ReadFromJsonFile<FileSystemRecording>(metadataFilePath);
            var recording = fileSystemRecording.ToDomain(file => ReadFromPem(recordingDirectoryPath, file));
            
            recordings.Add(recording);
        }
        
        return recordings.OrderBy(r => r.From).ToList();
    }
        
    #endregion

    #region Utility Methods Private

    /// <summary>
    /// The old file is read before the new one is written, so the comparison sees the previous day
    /// boundary. Regrouping runs after the write, so the metadata on disk already holds the new
    /// boundary while the day files are moved.
    /// </summary>
    private async Task UpsertMetadata(string measurementDirectoryPath, MeasurementMeta metadata)
    {
        var metadataFilePath = Path.Combine(measurementDirectoryPath, MetadataFileName);
        var measurementMetaDto = FileSystemMeasurementMeta.FromDomain(metadata);
        
        await FileSystem.LockAccessFileSystem(fs => fs.Directory.Ensure(measurementDirectoryPath));
        
        var rearrangeMeasurementFiles = false;
        
        if (await FileSystem.LockAccessFileSystem(fs => fs.File.Exists(metadataFilePath)))
        {
            var metaDataFromDisk = await ReadFromJsonFile<FileSystemMeasurementMeta>(metadataFilePath);
            rearrangeMeasurementFiles = metaDataFromDisk.DayBoundaryInMinutes != measurementMetaDto.DayBoundaryInMinutes;
        }
        
        _log.LogInformation("Updating measurement meta file: {MetaFilePath}", metadataFilePath);
        
        await WriteToJsonFile(metadataFilePath, measurementMetaDto);

        if (rearrangeMeasurementFiles)
        {
            await RegroupMeasurementData(metadata.Id, metadata.DayBoundary);
        }
    }
    
    /// <summary>
    /// Each file is split by the new boundary, and its parts are merged into pending days. A
    /// pending day that the current file adds nothing to is flushed. This relies on every target
    /// day getting intervals only from consecutive files in date order: a day that is already
    /// flushed would be overwritten, not extended, if a later file produced it again.
    /// </summary>
    private async Task RegroupMeasurementData(Guid measurementId, TimeOnly newDayBoundary)
    {
        var filesByDate = GetMeasurementDataDays(measurementId);
        var lastDailyMeasurementDatasets = new Dictionary<DateOnly, List<Interval>>();

        var index = 0;
        
        // After the last file, the loop runs once more with no input. That pass makes the split
        // empty, so every pending day is flushed, and the loop ends when none are left.
        while (index < filesByDate.Count || lastDailyMeasurementDatasets.Any())
        {
            var lastMeasurementData = new List<Interval>();

            // Example with files D1 and D2, where D1 splits into D0:x and D1:y, and D2 splits into
            // D1:z and D2:w. In the first pass D0 and D1 become pending. In the second pass D0 is
            // written with x, and D1 grows to y and z. In the last pass D1 and D2 are written.
            if(index <= filesByDate.Count - 1) lastMeasurementData = await GetMeasurementData(measurementId, filesByDate[index]);
            
            var currentDailyMeasurementDataSets = SplitMeasurementData(lastMeasurementData, newDayBoundary);

            // The file's own day joins the pending days before the flush, so a day whose intervals
            // all moved to a neighbouring day is deleted, and one written with data moved in stays.
            if (index < filesByDate.Count) lastDailyMeasurementDatasets.TryAdd(filesByDate[index], []);

            foreach (var lastDailyMeasurementDataset in lastDailyMeasurementDatasets)
            {
                if (!currentDailyMeasurementDataSets.ContainsKey(lastDailyMeasurementDataset.Key))
                {
                    // A pending day this file adds nothing to is complete and written out; a source
                    // day whose intervals all moved to a neighbouring day is written empty, which
                    // deletes its file.
                    await OverwriteMeasurementData(measurementId, lastDailyMeasurementDataset.Key, lastDailyMeasurementDataset.Value);
                    // Once a day has been flushed, it leaves the pending set, so a later pass
                    // never writes it again.
                    lastDailyMeasurementDatasets.Remove(lastDailyMeasurementDataset.Key);
                }
            }
            
            // Parts for a day that is already pending are appended in file order.
            // OverwriteMeasurementData sorts them again before writing.
            foreach (var currentDailyMeasurementDataset in currentDailyMeasurementDataSets)
            {
                if (lastDailyMeasurementDatasets.ContainsKey(currentDailyMeasurementDataset.Key))
                {
                    lastDailyMeasurementDatasets[currentDailyMeasurementDataset.Key].AddRange(currentDailyMeasurementDataset.Value);
                }
                else
                {
                    lastDailyMeasurementDatasets.Add(currentDailyMeasurementDataset.Key, currentDailyMeasurementDataset.Value);
                }
            }

            index++;
        }
    }

    /// <summary>
    /// Groups intervals by the measurement date of their IntervalTo under the given boundary.
    /// Sorting first keeps each day's list in time order. Empty input gives an empty dictionary.
    /// </summary>
    private static Dictionary<DateOnly, List<Interval>> SplitMeasurementData(List<Interval> measurementData, TimeOnly dayBoundary)
    {
        var dailyMeasurementDataSets = new Dictionary<DateOnly, List<Interval>>();
        var orderedMeasurementData = measurementData.OrderBy(interval => interval.IntervalTo);

        foreach (var interval in orderedMeasurementData)
        {
            var measurementDate = ObraTo.TimeHelper.GetMeasurementDate(interval.IntervalTo.DateTime, dayBoundary);

            if (dailyMeasurementDataSets.ContainsKey(measurementDate))
            {
                dailyMeasurementDataSets[measurementDate].Add(interval);
            }
            else
            {
                dailyMeasurementDataSets.Add(measurementDate, new List<Interval> { interval });
            }
        }

        return dailyMeasurementDataSets;
    }
    
    /// <summary>
    /// Rewrites one day file. An empty list deletes an existing file and otherwise writes nothing.
    /// The directory is not created here because RegroupMeasurementData only runs for days that
    /// GetMeasurementDataDays found on disk.
    /// </summary>
    private async Task OverwriteMeasurementData(Guid measurementId, DateOnly date, List<Interval> measurementData)
    {
        var measurementDataDirectoryPath = FileSystemPaths.GetMeasurementDataDirectoryPath(measurementId);
        // The sort is needed because a pending day can combine parts from several source files,
        // and each part is sorted only on its own.
        var orderedMeasurementData = measurementData.OrderBy(integration => integration.IntervalTo);
        var fileName = BuildMeasurementDataFileName(date);
        var filePath = Path.Combine(measurementDataDirectoryPath, fileName);

        if (!orderedMeasurementData.Any()
            && await FileSystem.LockAccessFileSystem(fs => fs.File.Exists(filePath)))
        {
            await FileSystem.LockAccessFileSystem(fs => fs.File.Delete(filePath));
            return;
        }

        // Covers an empty list whose file never existed, so no empty file is created.
        if (!orderedMeasurementData.Any()) return;
        
        var tsvContent = IntervalTsvSerializer.ToTsv(orderedMeasurementData.ToList());

        await FileSystem.LockAccessFileSystem(async fs => await fs.File.WriteAllTextAsyncViaTempFile(filePath, tsvContent, Encoding.UTF8));
    }

    /// <summary>
    /// Gives "&lt;yyyy-MM-dd&gt;.tsv" for the day, the same name the search pattern and
    /// DateOnly.Parse expect.
    /// </summary>
    private static string BuildMeasurementDataFileName(DateOnly date)
        => $"{date.ToString(DailyMeasurementDataEntryFormat)}.{MeasurementDataFileExtension}";
  
    private static string BuildLevelingStatisticsDataFileName(DateOnly date)
        => $"{date.ToString(DailyLevelingStatisticsDataEntryFormat)}.{LevelingStatisticsDataFileExtension}";

    private static string FileNotFoundMessage(string archiveName, string measurementFilePath)
        => $"The file '{archiveName}' does not exist in '{measurementFilePath}'";

    /// <summary>
    /// A null certificate returns null without touching disk. Otherwise the DER bytes are wrapped
    /// in a "CERTIFICATE" PEM block and written as UTF-8, replacing any existing file, without a
    /// temp file.
    /// </summary>
    private async Task<string?> WriteToPem(string recordingDirectoryPath, string fileName, X509Certificate2? certificate)
    {
        if(certificate is null) return null;
        
        var bytes = certificate.RawData;
        var pem = PemEncoding.Write("CERTIFICATE", bytes);
        var pemPath = Path.Combine(recordingDirectoryPath, fileName);
        var pemBytes = Encoding.UTF8.GetBytes(pem);

        await FileSystem.LockAccessFileSystem(async fs => await fs.File.WriteAllBytesAsync(pemPath, pemBytes));

        return pemPath;
    }
    
    /// <summary>
    /// Returns null when the file name is null or empty, or when the file does not exist. Invalid
    /// content throws from CreateFromPem.
    /// </summary>
    private X509Certificate2? ReadFromPem(string basePath, string? filePath)
    {
        if(string.IsNullOrEmpty(filePath)) return null;
        
        var fullPath = Path.Combine(basePath, filePath);

        return FileSystem.AccessFileSystem(fs =>
        {
            if (!fs.File.Exists(fullPath)) return null;

            // Disposing the reader also closes the underlying file stream.
            using var reader = new StreamReader(fs.FileStream.New(fullPath, FileMode.Open));
            
            return X509Certificate2.CreateFromPem(reader.ReadToEnd());
        });
    }

    
    
    #endregion
}
