/*
 * Controls a disposable sound level meter that holds the current measurement, the active sensor
 * and the recording state. After Initialize, callers start and stop recording, switch the
 * measurement, or stream preview ticks. Results reach subscribers through events: recorded
 * intervals, recording updates, live values and failed interval signature checks.
 */
using TorvaVia.Core.Meter;
using TorvaVia.Core.Models;
using DrabeLix.SensorInterface;
using System.Security.Cryptography.X509Certificates;

namespace TorvaVia.Core;

public interface ISoundLevelMeter : IDisposable
{
    MeasurementMeta CurrentMeasurement { get; }
    ExtendedSensorInformation? ActiveSensor { get; }
    RecordingState State { get; }
    Task Initialize();

    Task StartMeasurementAsync();
    /// <summary>
    /// This overload records a RecordingStartedReason with the start.
    /// </summary>
    Task StartMeasurementAsync(PelroLix.RecordingStartedReason reason);
    Task StopMeasurementAsync();
    /// <summary>
    /// The preview stream is an async sequence bound to the given cancellation token.
    /// </summary>
    IAsyncEnumerable<DrabeLix.SensorInterface.Tick> GetPreviewTicks(CancellationToken cancellationToken);
    event EventHandler? OnStarted;
    event EventHandler? OnStopped;
    event EventHandler<MeasurementMeta?>? OnMeasurementChanged;
    event EventHandler<ExtendedSensorInformation?> ActiveSensorChanged;

    event EventHandler<Models.Interval> IntervalRecorded;
    event EventHandler<Recording> RecordingUpdated;
    event EventHandler<LiveValue> LiveValueReady;
    event EventHandler<PelroLix.Verification.SingleIntervalVerificationResult> IntervalSignatureCheckFailed;

    /// <summary>
    /// The id is nullable, matching OnMeasurementChanged, which can carry a null measurement.
    /// </summary>
    Task SetCurrentMeasurement(Guid? id);

    Task<SensorState> GetSensorState();
    Task SetWeatherProtectionFilter(WPFilterModes mode);
    /// <summary>
    /// Calibration, calibrator certificate, signature, sensor certificate and the sensor key in
    /// Base64 are passed together in one call.
    /// </summary>
    Task SetCalibrationAndSensorCert(LevelCalibration calibration, X509Certificate2 calibratorCert, byte[] signature, X509Certificate2 sensorCert, string sensorKeyBase64);
}
