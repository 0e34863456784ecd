namespace TorvaVia.WebApi
{
    /// <summary>
    /// Sensor device details for API response.
    /// </summary>
    /// <param name="Name">Sensor name from store.</param>
    /// <param name="SerialNumber">Sensor serial number.</param>
    /// <param name="FirmwareVersion">Sensor firmware version.</param>
    /// <param name="WeatherProtectionFilterEnabled">Whether weather protection filter is enabled.</param>
    /// <param name="CalibrationValid">Whether calibration is valid.</param>
    /// <param name="SensorCertExpiry">Sensor certificate expiry date, or null when not available.</param>
    /// <param name="HardwareRevision">Hardware revision.</param>
    /// <param name="McuUid">MCU UID.</param>
    /// <param name="QcDate">QC date.</param>
    /// <param name="QcBy">QC by (operator).</param>
    /// <param name="CalibrationDate">Calibration date, or null when not available.</param>
    /// <param name="CalibratedBy">Calibrated by (operator), or null when not available.</param>
    /// <param name="CalibratedFor">Calibrated for (entity), or null when not available.</param>
    /// <param name="CalibratedGain">Calibrated gain, or null when not available.</param>
    /// <param name="CapsuleType">Capsule type.</param>
    /// <param name="WeatherProtectionFilterMode">Current weather protection filter mode.</param>
    /// <param name="SupportsWeatherProtectionFilterModes">Whether weather protection filter modes are supported.</param>
    public record SensorDto(
        string? Name,
        string SerialNumber,
        string FirmwareVersion,
        bool WeatherProtectionFilterEnabled,
        bool CalibrationValid,
        DateOnly? SensorCertExpiry,
        string HardwareRevision,
        string McuUid,
        DateOnly QcDate,
        string QcBy,
        DateOnly? CalibrationDate,
        string? CalibratedBy,
        string? CalibratedFor,
        decimal? CalibratedGain,
        string CapsuleType,
        string WeatherProtectionFilterMode,
        bool SupportsWeatherProtectionFilterModes);

    /// <summary>
    /// Leveler device details for API response.
    /// </summary>
    /// <param name="Name">Leveler name from store.</param>
    /// <param name="SerialNumber">Leveler serial number.</param>
    /// <param name="Type">Leveler type.</param>
    /// <param name="FirmwareVersion">Leveler firmware version.</param>
    public record LevelerDeviceDto(
        string? Name,
        string SerialNumber,
        string Type,
        string FirmwareVersion);

    /// <summary>
    /// Request body for leveler bypass endpoint.
    /// </summary>
    /// <param name="Bypass">True to enable bypass, false to disable.</param>
    public record BypassRequest(bool Bypass);
}
