using System.Security.Cryptography.X509Certificates;
using TorvaVia.Core.Models;

namespace TorvaVia.Core.Store.Measurements;

/// <summary>
/// Stored form of a measurement's metadata.json. Version 2 keeps the recordings in this file;
/// version 1 kept each recording's metadata in its own recording directory.
/// </summary>
internal record FileSystemMeasurementMeta : FileSystemItem
{
    /// <summary>
    /// FromDomain does not set Version, so every record it builds carries the current version
    /// constant.
    /// </summary>
    public override int Version { get; init; } = Constants.CurrentMeasurementMetaVersion;
    public Guid Id { get; init; }
    public string Name { get; init; } = "";
    public List<FileSystemRecording> Recordings { get; init; } = [];
    public DateTimeOffset? CompletionDate { get; init; }
    public Guid SelectedValueProfileTemplate { get; init; }
    public FileSystemValueProfile? ValueProfile { get; init; }
    /// <summary>
    /// The day boundary as minutes after midnight.
    /// </summary>
    public int DayBoundaryInMinutes { get; init; }
    public bool EnableCloudUplink { get; init; }
    public FileSystemOffsets Offsets { get; init; } = new(0, 0, 0);
    public FileSystemLevelerSettings? LevelerSettings { get; init; }
    public FileSystemLevelerConnection? LevelerConnection { get; init; }
    public List<FileSystemExcludedRange> ExcludedRanges { get; init; } = [];
    public string? LiveScreenExitPin { get; init; }

    internal static FileSystemMeasurementMeta FromDomain(MeasurementMeta domain) => new()
    {
        Id = domain.Id,
        Name = domain.Name,
        Recordings = domain.Recordings.Select(FileSystemRecording.FromDomain).ToList(),
        CompletionDate = domain.CompletionDate,
        SelectedValueProfileTemplate = domain.SelectedValueProfileTemplate,
        ValueProfile = domain.ValueProfile is null ? null : FileSystemValueProfile.FromDomain(domain.ValueProfile),
        DayBoundaryInMinutes = domain.DayBoundary.Hour * 60 + domain.DayBoundary.Minute,
        EnableCloudUplink = domain.EnableCloudUplink,
        Offsets = FileSystemOffsets.FromDomain(domain.Offsets),
        LevelerSettings = domain.LevelerSettings is null ? null : FileSystemLevelerSettings.FromDomain(domain.LevelerSettings),
        LevelerConnection = domain.LevelerConnection is null ? null : FileSystemLevelerConnection.FromDomain(domain.LevelerConnection),
        ExcludedRanges = domain.ExcludedRanges.Select(FileSystemExcludedRange.FromDomain).ToList(),
        LiveScreenExitPin = domain.LiveScreenExitPin,
    };

    /// <summary>
    /// Used for version 1 files, whose recordings were read from their own metadata files.
    /// </summary>
    internal static MeasurementMeta ToDomain(FileSystemMeasurementMeta dto, List<Recording> recordings) => new()
    {
        Id = dto.Id,
        Name = dto.Name,
        Recordings = recordings,
        CompletionDate = dto.CompletionDate,
        SelectedValueProfileTemplate = dto.SelectedValueProfileTemplate,
        ValueProfile = dto.ValueProfile?.ToDomain(),
        DayBoundary = new TimeOnly(dto.DayBoundaryInMinutes / 60, dto.DayBoundaryInMinutes % 60),
        EnableCloudUplink = dto.EnableCloudUplink,
        Offsets = dto.Offsets.ToDomain(),
        LevelerSettings = dto.LevelerSettings?.ToDomain(),
        LevelerConnection = dto.LevelerConnection?.ToDomain(),
        ExcludedRanges = dto.ExcludedRanges.Select(r => r.ToDomain()).ToList(),
        LiveScreenExitPin = dto.LiveScreenExitPin,
    };

    /// <summary>
    /// Each recording reads its certificates from its own recording directory when asked.
    /// </summary>
    internal static MeasurementMeta ToDomain(FileSystemMeasurementMeta dto, Func<string, string?, X509Certificate2?> readFromPem) =>
        ToDomain(dto, dto.Recordings
            .Select(r => r.ToDomain(file => readFromPem(FileSystemPaths.GetRecordingDirectoryPath(dto.Id, r.Id), file)))
            .ToList());
}
