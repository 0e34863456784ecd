using DrabeLix.SensorInterface;

namespace TorvaVia.Core;

/// <summary>
/// Contains detailed information about a sensor's identity, calibration, and
/// certification status.
/// </summary>
/// <param name="Name">Sensor name (e.g., from BLE GAP device name).</param>
/// <param name="SerialNumber">Sensor serial number.</param>
/// <param name="HardwareRevision">Hardware revision identifier.</param>
/// <param name="FirmwareVersion">Firmware version identifier.</param>
/// <param name="McuUid">Microcontroller unit unique identifier.</param>
/// <param name="QcDate">The date on which the quality control function passed sensor. Returns default() if not avaliable.</param>
/// <param name="QcBy">Id of the employee who performed quality control. Returns null if not avaliable.</param>
/// <param name="CapsuleType">The name of the capsule model required / supported by the sensor.</param>
/// <param name="CapsuleSerialNumber">The serial number of the capsule attached to the sensor. Returns null if not avaliable.</param>
/// <param name="CalibratedGain">The gain from the last calibration day. Returns null if not avaliable</param>
/// <param name="CalibrationDate">The date of the last calibration. Returns null if not avaliable</param>
/// <param name="CalibratedBy">Id of the employee who performed the calibration. Returns null if not avaliable</param>
/// <param name="SensorCertExpiry">The date at which the sensor certificate expires. Returns null if not avaliable</param>
public record ExtendedSensorInformation(string Name, string SerialNumber, string HardwareRevision, string FirmwareVersion, string McuUid, DateOnly QcDate, string QcBy, string CapsuleType, string CapsuleSerialNumber, decimal? CalibratedGain, string CalibratedFor, DateOnly? CalibrationDate, string CalibratedBy, DateOnly? SensorCertExpiry, bool SupportsWeatherProtectionFilterModes, WPFilterModes WeatherProtectionFilterMode)
{
    /// <summary>
    /// Gets a value indicating whether the current calibration status is valid.
    /// </summary>
    /// <remarks>Calibration is considered valid only when both the calibration date and the Sensor
    /// certification expiry are set, and certificate has not passed it's expiry date.
    /// This property is typically used to verify that calibration data is
    /// complete before proceeding with operations that rely on valid calibration.</remarks>
    public bool CalibrationValid => CalibrationDate.HasValue && SensorCertExpiry.HasValue && SensorCertExpiry >= DateOnly.FromDateTime(DateTime.Now);
}
