/*
 * Holds one recording's time span, calibration, sensor info and level offsets, and fetches its
 * certificates on demand. Certificates aren't stored: each Get call passes a fixed file name to
 * the resolver given at construction, so what comes back, including null, is up to that resolver.
 */
using PelroLix;
using DrabeLix.SensorInterface;
using System.Security.Cryptography.X509Certificates;

namespace TorvaVia.Core.Models;

public class Recording(
	Guid id,
	DateTimeOffset from,
	DateTimeOffset? to,
	LevelCalibration? levelCalibration,
	SysInfo? sensorSysInfo,
	Offsets offsets,
	Func<string, X509Certificate2?> recordingFileResolver) : ICoreRecording
{
	public const string SysInfoCertFileName = "sysinfo.pem",
		SensorCertFileName = "sensor.pem",
		LevelCalibrationCertFileName = "levelcalibration.pem";

	private readonly Func<string, X509Certificate2?> _recordingFileResolver = recordingFileResolver;

	public Guid Id { get; init; } = id;

	/// <summary>
	/// Unlike Id and the calibration data, the span and the offsets can still be set after
	/// construction.
	/// </summary>
	public DateTimeOffset From { get; set; } = from;
	public DateTimeOffset? To { get; set; } = to;

	public LevelCalibration? LevelCalibration { get; init; } = levelCalibration;
	public SysInfo? SensorSysInfo { get; init; } = sensorSysInfo;

	public Offsets Offsets { get; set; } = offsets;

	/// <summary>
	/// These are shortcuts into Offsets, so replacing Offsets changes all three at once.
	/// </summary>
	public decimal OffsetA => Offsets.DbA;
	public decimal OffsetC => Offsets.DbC;
	public decimal OffsetZ => Offsets.DbZ;

	public LevelerSettings? LevelerSettings { get; set; }

	/// <summary>
	/// This is null whenever no SysInfo was given.
	/// </summary>
	public string? SensorSerialNumber => SensorSysInfo?.SerialNumber;

	public X509Certificate2? GetSensorCertificate() => _recordingFileResolver(SensorCertFileName);
	public X509Certificate2? GetLevelCalibrationCertificate() => _recordingFileResolver(LevelCalibrationCertFileName);
	public X509Certificate2? GetSysInfoCertificate() => _recordingFileResolver(SysInfoCertFileName);
}
