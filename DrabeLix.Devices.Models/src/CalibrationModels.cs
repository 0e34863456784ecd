namespace DrabeLix.Devices.Models
{
    /// <summary>
    /// Request to sign a level calibration of a sensor.
    /// </summary>
    /// <param name="SensorSn">The sensor serial number.</param>
    /// <param name="SensorMcuId">The sensor MCU ID.</param>
    /// <param name="Calibration">Calibration data.</param>
    /// <param name="CalibratorId">Calibrator ID.</param>
    /// <param name="CalibratorDevice">Name or model of the calibrating device.</param>
    /// <param name="CertificateNumber">Certificate number.</param>
    public record SignLevelCalibrationRequest(
        string SensorSn,
        string SensorMcuId,
        LevelCalibrationData Calibration,
        Guid CalibratorId,
        string CalibratorDevice,
        int CertificateNumber);

    /// <summary>
    /// Calibration data for a level (FENLEDEX) calibration.
    /// </summary>
    /// <param name="Gain">Gain of the calibration.</param>
    /// <param name="CapsuleType">Type of microphone capsule.</param>
    /// <param name="CapsuleSerialNumber">Serial number of the microphone capsule.</param>
    /// <param name="CalibratedFor">Intended use of the calibration.</param>
    /// <param name="CalibrationDate">Date of the calibration.</param>
    public record LevelCalibrationData(
        decimal Gain,
        string CapsuleType,
        string CapsuleSerialNumber,
        string CalibratedFor,
        DateTime CalibrationDate);

    /// <summary>
    /// Response containing detached signature and calibrator certificate.
    /// </summary>
    /// <param name="SignatureBase64">Base64‑encoded signature.</param>
    /// <param name="CalibratorCertificatePem">Calibrator certificate in PEM format.</param>
    /// <param name="SensorCertificatePem">Sensor certificate in PEM format.</param>
    /// <param name="SensorKeyBase64">Sensor key in Base64.</param>
    /// <param name="ValidFrom">Start of validity period.</param>
    /// <param name="ValidTo">End of validity period.</param>
    public record SignLevelCalibrationResponseWithSensorCert(
        string SignatureBase64,
        string CalibratorCertificatePem,
        string SensorCertificatePem,
        string SensorKeyBase64,
        DateTimeOffset ValidFrom,
        DateTimeOffset ValidTo);

    /// <summary>
    /// Request to add a frequency calibration to a sensor.
    /// </summary>
    /// <param name="SensorSn">The sensor serial number.</param>
    /// <param name="SensorMcuId">The sensor MCU ID.</param>
    /// <param name="Calibration">Frequency calibration data.</param>
    /// <param name="CalibratorId">Calibrator identifier.</param>
    public record AddFrequencyCalibrationRequest(
        string SensorSn,
        string SensorMcuId,
        FrequencyCalibrationData Calibration,
        Guid CalibratorId);

    /// <summary>
    /// Frequency calibration data.
    /// </summary>
    /// <param name="CalibrationDate">Date of the frequency calibration.</param>
    /// <param name="CalibrationSetup">Setup name/description.</param>
    /// <param name="Steps">List of frequency‑response data points.</param>
    public record FrequencyCalibrationData(
        DateTime CalibrationDate,
        string CalibrationSetup,
        List<FrequencyCalibrationStep> Steps);
}
