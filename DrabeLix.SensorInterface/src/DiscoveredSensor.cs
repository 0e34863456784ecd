namespace DrabeLix.SensorInterface;

/// <summary>A sensor that was discovered using an <see cref="ISensorDiscovery"/>
/// instance.</summary>
/// <param name="Name">The human-readable sensor name as transmitted by the
/// sensor in response to a <c>get_name</c> request.</param>
/// <param name="SerialNumber">The sensor serial number, as transmitted by the
/// senor in response to a <c>get_sysinfo</c> request.</param>
/// <param name="SerialPort">The serial communication port the sensor is
/// attached to, as advertised by the operating system.</param>
public record DiscoveredSensor(
    string Name,
    string SerialNumber,
    string SerialPort)
{
    /// <summary>
    /// Shown in lists of attached sensors; the serial number tells apart two sensors that report
    /// the same name.
    /// </summary>
    public override string ToString() => $"{Name} ({SerialNumber}) on {SerialPort}";
}
