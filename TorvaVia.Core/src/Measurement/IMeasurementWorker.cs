/*
 * Hosted-service contract for a measurement worker that takes the measurement metadata and sensor
 * through setters. It reports recorded intervals, recording updates, failed interval signature
 * checks and live values through events, and exposes a task for the start of recording.
 */
using Microsoft.Extensions.Hosting;
using PelroLix.Verification;
using TorvaVia.Core.Models;
using DrabeLix.SensorInterface;

namespace TorvaVia.Core.Measurement;

internal interface IMeasurementWorker : IHostedService {
    event EventHandler<Models.Interval> IntervalRecorded;
    event EventHandler<Recording> RecordingUpdated;
    event EventHandler<SingleIntervalVerificationResult> IntervalSignatureCheckFailed;
    event EventHandler<LiveValue> LiveValueReady;

    void SetMeasurement(MeasurementMeta measurementMeta);
    void SetSensor(DiscoveredSensor sensor);

    /// <summary>
    /// Completes once the measurement worker has started recording.
    /// </summary>
    Task RecordingStarted { get; }
}
