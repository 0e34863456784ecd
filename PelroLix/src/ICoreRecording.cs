/*
 * Describes a recording's time span, its A, C and Z offsets, and the sensor whose certificate can
 * be fetched.
 */
using System.Security.Cryptography.X509Certificates;

namespace PelroLix;

public interface ICoreRecording
{
    public DateTimeOffset From { get; }
    public DateTimeOffset? To { get; }

    public decimal OffsetA { get; }
    public decimal OffsetC { get; }
    public decimal OffsetZ { get; }

    public string SensorSerialNumber { get; }

    public X509Certificate2 GetSensorCertificate();
}
