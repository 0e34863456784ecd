/*
 * Builds a snapshot of the sound level meter for the API. GetCurrentState reads the meter's state,
 * active sensor and current measurement on each call. It turns the state into text, maps the
 * sensor through MapSensor, and hands the measurement to the shared MeasurementsDataProvider.
 */
using DrabeLix.SensorInterface;
using TorvaVia.Core;

namespace TorvaVia.API;
internal class StateDataProvider(ISoundLevelMeter slm, MeasurementsDataProvider measurementsDataProvider)
{
    /// <summary>
    /// SlmState holds the meter state as text produced by ToString; the sensor and measurement may
    /// be null.
    /// </summary>
    public record ApiState(string SlmState, ApiStateSensor? ActiveSensor, MeasurementsDataProvider.ApiMeasurement? CurrentMeasurement);

    public record ApiStateSensor(string Name, string SerialNumber, string HardwareRevision, string FirmwareVersion,
        string McuUid, DateOnly QcDate, string QcBy, string CalibratedFor, DateOnly? CalibrationDate,
        string CalibratedBy, DateOnly? SensorCertExpiry, bool WeatherProtectionFilterEnabled,
        WPFilterModes WeatherProtectionFilterMode);

    public record ApiStateCurrentMeasurement;
    public ApiState GetCurrentState()
    {
        return new ApiState(
            SlmState: slm.State.ToString(),
            ActiveSensor: MapSensor(slm.ActiveSensor),
            CurrentMeasurement: measurementsDataProvider.MapMeasurement(slm.CurrentMeasurement)
            );
    }

    private ApiStateSensor? MapSensor(ExtendedSensorInformation sensorInformation)
    {
        // When the meter has no active sensor, ActiveSensor comes back null, so a state is still
        // returned.
        if (sensorInformation == null)
            return null;

        // WeatherProtectionFilterEnabled is derived: it is true for every filter mode except OFF,
        // and the mode itself is passed alongside.
        return new ApiStateSensor(
            Name: sensorInformation.Name,
            SerialNumber: sensorInformation.SerialNumber,
            HardwareRevision: sensorInformation.HardwareRevision,
            FirmwareVersion: sensorInformation.FirmwareVersion,
            McuUid: sensorInformation.McuUid,
            QcDate: sensorInformation.QcDate,
            QcBy: sensorInformation.QcBy,
            CalibratedFor: sensorInformation.CalibratedFor,
            CalibrationDate: sensorInformation.CalibrationDate,
            CalibratedBy: sensorInformation.CalibratedBy,
            SensorCertExpiry: sensorInformation.SensorCertExpiry,
            WeatherProtectionFilterEnabled: sensorInformation.WeatherProtectionFilterMode is not WPFilterModes.OFF,
            WeatherProtectionFilterMode: sensorInformation.WeatherProtectionFilterMode
            );
    }
}
