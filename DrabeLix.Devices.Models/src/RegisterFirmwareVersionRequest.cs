/*
 * Request record pairing a sensor serial number with a firmware version string.
 */
namespace DrabeLix.Devices.Models;

public record RegisterFirmwareVersionRequest(string SensorSn, string FirmwareVersion);
