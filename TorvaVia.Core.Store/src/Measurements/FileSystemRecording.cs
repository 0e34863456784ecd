using System.Security.Cryptography.X509Certificates;
using DrabeLix.SensorInterface;

namespace TorvaVia.Core.Store.Measurements;

internal record FileSystemRecording : FileSystemItem
{
    public FileSystemRecording(
        Guid id,
        DateTimeOffset from,
        DateTimeOffset? to,
        FileSystemSysInfo sysInfo,
        FileSystemLevelCalibration levelCalibration,
        FileSystemOffsets offsets)
    {
        Id = id;
        From = from;
        To = to;
        SysInfo = sysInfo;
        LevelCalibration = levelCalibration;
        Offsets = offsets;
    }

    public Guid Id { get; init; }
    public DateTimeOffset From { get; init; }
    public DateTimeOffset? To { get; init; }
    public FileSystemSysInfo SysInfo { get; init; }
    public FileSystemLevelCalibration LevelCalibration { get; init; }
    /// <summary>
    /// Unlike the other properties this one can be reassigned later; the zero default is
    /// overwritten by the constructor argument.
    /// </summary>
    public FileSystemOffsets Offsets { get; set; } = new FileSystemOffsets(0, 0, 0);
    public override int Version { get; init; } = Constants.CurrentRecordingVersion;

    internal static FileSystemRecording FromDomain(Models.Recording recording)
    {
        return new FileSystemRecording(
            recording.Id,
            recording.From,
            recording.To,
            FromDomain(recording.SensorSysInfo),
            FromDomain(recording.LevelCalibration),
            FileSystemOffsets.FromDomain(recording.Offsets)
        );
    }

    /// <summary>
    /// certResolver is passed through as given and may be null; Models.Recording takes the
    /// calibration before the system info, the reverse of this record's constructor, so keep the
    /// argument order when editing.
    /// </summary>
    internal Models.Recording ToDomain(Func<string, X509Certificate2?>? certResolver)
    {
        return new Models.Recording(
            Id,
            From,
            To,
            ToDomain(LevelCalibration),
            ToDomain(SysInfo),
            Offsets.ToDomain(),
            certResolver
        );
    }

    internal static FileSystemLevelCalibration? FromDomain(LevelCalibration? domain) =>
        domain is not null ? new(
            domain.Gain,
            domain.CapsuleType,
            domain.CapsuleSerialNumber,
            domain.CalibratedFor,
            domain.CalibrationDate.ToDateTime(TimeOnly.MinValue)) : null;

    internal static LevelCalibration? ToDomain(FileSystemLevelCalibration? dto) =>
        dto is not null ? new(
            dto.Gain,
            dto.CapsuleType,
            dto.CapsuleSerialNumber,
            dto.CalibratedFor,
            DateOnly.FromDateTime(dto.CalibrationDate)) : null;

    internal static FileSystemSysInfo FromDomain(SysInfo domain) =>
        new(
            domain.SerialNumber,
            domain.HardwareRevision,
            domain.InputConfiguration,
            domain.QCDate.ToDateTime(TimeOnly.MinValue),
            domain.FirmwareVersion,
            (int)domain.ProtocolVersion,
            domain.McuUid
        );

    internal static SysInfo ToDomain(FileSystemSysInfo dto) =>
        new(
            dto.SerialNumber,
            dto.HardwareRevision,
            dto.InputConfiguration,
            DateOnly.FromDateTime(dto.QCDate),
            dto.FirmwareVersion,
            (DrabeLix.SensorInterface.ProtocolVersions)dto.ProtocolVersion,
            dto.McuUid
        );
}

internal record FileSystemSysInfo(
    String SerialNumber,
    String HardwareRevision,
    Int32 InputConfiguration,
    DateTime QCDate,
    String FirmwareVersion,
    Int32 ProtocolVersion,
    String McuUid);

internal record FileSystemLevelCalibration(
    Decimal Gain,
    String CapsuleType,
    String CapsuleSerialNumber,
    String CalibratedFor,
    DateTime CalibrationDate);
