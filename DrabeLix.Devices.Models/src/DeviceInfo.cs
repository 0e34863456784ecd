/*
 * Record describing one device; only the serial number and registration flag are non-nullable.
 */
namespace DrabeLix.Devices.Models;

public record DeviceInfo(
    string SerialNumber,
    bool IsRegistred,
    string? DeviceType,
    string? HardwareRevision,
    int? BatchNumber,
    DeviceExtendedInfo? ExtendedInformation);
