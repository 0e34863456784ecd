/*
 * Device row record with serial and MCU identifiers, plus nullable calibration, expiry and QC
 * dates.
 */
namespace DrabeLix.Devices.Models;

public record DeviceListItem(
    string SerialNumber,
    string McuId,
    string? DeviceType,
    string? HardwareRevision,
    int? BatchNumber,
    DateTimeOffset? LatestCalibratedOn,
    DateTimeOffset? LatestCalibrationExpiry,
    DateTime? QcDate,
    bool IsRegistred);
