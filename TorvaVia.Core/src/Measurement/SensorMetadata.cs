/*
 * Carries the sensor's certificates together with its system information and level calibration as
 * one value. The constructor accepts null for each of them, and the init-only properties cannot be
 * reassigned after object initialization.
 */
using DrabeLix.SensorInterface;
using System.Security.Cryptography.X509Certificates;

namespace TorvaVia.Core.Measurement;

public class SensorMetadata
{
    public SensorMetadata(X509Certificate2? sensorCertificate, X509Certificate2? levelCalibrationCertificate,
        X509Certificate2? sysInfoCertificate, SysInfo? sensorInfo,
        LevelCalibration? levelCalibration)
    {
        SensorCertificate = sensorCertificate;
        LevelCalibrationCertificate = levelCalibrationCertificate;
        SysInfoCertificate = sysInfoCertificate;
        SensorInfo = sensorInfo;
        LevelCalibration = levelCalibration;
    }

    public X509Certificate2? SensorCertificate { get; init; }
    public X509Certificate2? LevelCalibrationCertificate { get; init; }
    public X509Certificate2? SysInfoCertificate { get; init; }
    public SysInfo? SensorInfo { get; init; }
    public LevelCalibration? LevelCalibration { get; init; }
}
