namespace MelriNex.SenseGateway.Models;
/// <summary>
/// Represents a recording with timestamps and sensor offsets.
/// </summary>
/// <param name="Id">The unique identifier of the recording on the sensor.</param>
/// <param name="From">The start timestamp of the recording.</param>
/// <param name="To">The end timestamp of the recording (optional).</param>
/// <param name="Offsets">The sensor offsets associated with this recording.</param>
/// <param name="SensorSerialNumber">The serial number of the sensor.</param>
/// <param name="SensorCertificatePem">The PEM-encoded certificate of the sensor.</param>
public record Recording(Guid Id, DateTimeOffset From, DateTimeOffset? To, Offsets Offsets, string SensorSerialNumber, string SensorCertificatePem);
