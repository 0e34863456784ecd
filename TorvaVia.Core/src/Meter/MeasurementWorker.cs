/*
 * Runs one sensor recording session as a hosted background service. Once a sensor and a
 * measurement are set, ExecuteAsync connects to the sensor, reads its system info, certificates
 * and calibration, enables measure values, syncs the clock, opens a new recording in the store and
 * then reads the sensor's value stream until it ends. Ticks become live values through the
 * aggregator. Intervals are stored first, then analysed, signature-checked and announced on a
 * serial background chain. Diagnostics reports are compared with the previous report.
 * RecordingStarted lets callers await the moment the recording exists, or learn why it never did.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using PelroLix.Verification;
using TorvaVia.Core.Measurement;
using TorvaVia.Core.Models;
using DrabeLix.SensorInterface;
using ObraTo;
using System.Diagnostics;

namespace TorvaVia.Core.Meter;

internal class MeasurementWorker : BackgroundService, IMeasurementWorker
{
    private readonly ISensorDiscovery _sensorDiscovery;
    private readonly Aggregator _aggregator;
    private readonly IMeasurementStore _measurementStore;
    private readonly IMeasurementAnalysis _measurementAnalysis;
    private readonly ISystemUtilities _systemUtilities;
    private readonly ISensorDataWatchdog _watchdog;
    private readonly ILogger<MeasurementWorker> _log;
    private DiscoveredSensor? _sensor;
    private MeasurementMeta? _measurementMeta;
    /// <summary>
    /// True from the start of ExecuteAsync until its finally block; while it is set, SetMeasurement
    /// refuses changes.
    /// </summary>
    private bool _isRunning = false;
    /// <summary>
    /// Completes once a recording has been created, or faults with a SensorReadException if the run
    /// fails or ends first. Continuations run asynchronously, so awaiters are not resumed inline on
    /// the worker thread inside TrySetResult.
    /// </summary>
    private TaskCompletionSource _recordingStarted = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public Task RecordingStarted => _recordingStarted.Task;
    public event EventHandler<LiveValue>? LiveValueReady;
    public event EventHandler<Models.Interval>? IntervalRecorded;
    public event EventHandler<Recording>? RecordingUpdated;
    public event EventHandler<SingleIntervalVerificationResult>? IntervalSignatureCheckFailed;


    public MeasurementWorker(
        ISensorDiscovery sensorDiscovery,
        Aggregator aggregator,
        IMeasurementStore measurementStore,
        IMeasurementAnalysis measurementAnalysis,
        ISystemUtilities systemUtilities,
        ISensorDataWatchdog watchdog,
        ILogger<MeasurementWorker> log)
    {
        _sensorDiscovery = sensorDiscovery;
        _aggregator = aggregator;
        _measurementStore = measurementStore;
        _measurementAnalysis = measurementAnalysis;
        _systemUtilities = systemUtilities;
        _watchdog = watchdog;
        _log = log;
    }

    public void SetSensor(DiscoveredSensor sensor)
    {
        _sensor = sensor;
        _log.LogTrace("Sensor set: {SensorSN} (Port: {SensorPort})", sensor.SerialNumber, sensor.SerialPort);
    }


    public void SetMeasurement(MeasurementMeta measurementMeta)
    {
        if (_isRunning)
        {
            throw new InvalidOperationException("The measurement can't be changed when the sensor is already capturing data");
        }

        _measurementMeta = measurementMeta;
        _log.LogTrace("Measurement set: {MesurementName} ({MeasurementId})", measurementMeta?.Name, measurementMeta?.Id);
    }

    public override Task StartAsync(CancellationToken cancellationToken)
    {
        // Each start gets a fresh source, so a restarted worker does not hand out the task that
        // the previous run already completed or faulted.
        _recordingStarted = new(TaskCreationOptions.RunContinuationsAsynchronously);
        return base.StartAsync(cancellationToken);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // Sleep prevention lasts for the whole try block, and KeepAwake renews it on every
            // received value.
            using var sleepPreventer = _systemUtilities.PreventSleep();
            _isRunning = true;
            // The watchdog is reset before connecting, so its timer counts from this run and not
            // from earlier idle time.
            _watchdog.Reset();

            // A missing sensor or measurement throws into the outer catch, which turns the error
            // into a faulted RecordingStarted.
            if (_sensor == null)
            {
                throw new InvalidOperationException("Sensor must be set before starting MeasurementWorker");
            }
            if (_measurementMeta == null)
            {
                throw new InvalidOperationException("Measurement must be set before starting MeasurementWorker");
            }
            _log.LogDebug("Starting MeasurementWorker with Sensor: {SensorSN}", _sensor.SerialNumber);

            using var connection = _sensorDiscovery.Connect(_sensor);

            // 1. Get sysinfo and its certificate
            var (sysInfo, sysInfoCert) = await connection.GetSysInfo();

            // 2. Get sensor certificate
            var sensorCert = await connection.GetSensorCertificate();

            // 3. Get calibration and its certificate
            var (levelCalibration, levelCalibrationCert) = await connection.GetLevelCalibration();
            _log.LogTrace("Loaded calibration: {CaliDate} / {CaliFor} (Expiry: {CaliExp})",
                levelCalibration?.CalibrationDate, levelCalibration?.CalibratedFor, levelCalibrationCert?.NotAfter);

            // The enumerator is disposed at the end of the try block. Its first MoveNextAsync is
            // called here, before measure values are enabled, and is awaited only at the loop
            // head.
            await using var data = connection.GetMeasureData(stoppingToken).GetAsyncEnumerator(stoppingToken);
            var next = data.MoveNextAsync();

            // 4. Set measure values and sync clock
            await connection.SetEnabledMeasureValues(EnabledMeasureValues.TI);
            await connection.SyncClock();
            _log.LogTrace("Set measure values and synced clock");

            // 5. Start recording with sensor metadata
            var meta = new SensorMetadata(sensorCert, levelCalibrationCert, sysInfoCert, sysInfo, levelCalibration);
            // The aggregator is pointed at this measurement before the recording opens and before
            // any tick is aggregated.
            _aggregator.ForMeasurement(_measurementMeta.Id);
            var recording = await _measurementStore.StartNewRecording(_measurementMeta.Id, WallClock.Now, meta);
            RecordingUpdated?.Invoke(this, recording);
            // RecordingStarted is signalled only after the recording is stored and announced. From
            // here on, failures are logged instead of faulting it.
            _recordingStarted.TrySetResult();
            _log.LogTrace("Recording started ({RecordingID})", recording.Id);

            var signatureChecker = new IntervalSignatureChecker(sensorCert);
            var diagnosticsCheck = new SensorDiagnosticsCheck();
            // Each interval's background work is chained to the previous one's, so the signature
            // checker gets the intervals one at a time and in arrival order.
            var intervalWork = Task.CompletedTask;

            // Loop debug time tick
            var sw = new Stopwatch();
            sw.Start();

            while (await next)
            {
                var value = data.Current;
                // The stopwatch is restarted for each value, so the logged loop time covers
                // handling one value and not the wait for the next.
                sw.Restart();
                sleepPreventer?.KeepAwake();
                // Every value type, diagnostics and unknown types included, resets the watchdog.
                _watchdog.Reset();

                switch (value)
                {
                    case Tick tick:
                        diagnosticsCheck.TickReceived();
                        var offsetTick = tick.AddOffsets(recording);
                        var liveValue = _aggregator.AggeregateTick(offsetTick, recording.From);
                        // Live value subscribers run on the thread pool without being awaited, so
                        // a slow handler does not delay reading the stream. Only faults reach the
                        // logging continuation.
                        Task.Run(() => LiveValueReady?.Invoke(this, liveValue))
                            .ContinueWith(t => _log.LogError(t.Exception, "Error while processing live value event subscribers"),
                                          TaskContinuationOptions.OnlyOnFaulted);
                        _log.LogTrace("Recorded tick: {TickTo} (LeqA: {TickLeqA})", tick.TickTo, tick.Leq1sA);
                        break;
                    case DrabeLix.SensorInterface.Interval interval:
                        var intervalModel = TorvaVia.Core.Models.Interval.From(interval);
                        // The measurement day is computed here, before the background work, from
                        // the interval end and the measurement's day boundary.
                        var currentMeasurementDay = TimeHelper.GetMeasurementDate(intervalModel.IntervalTo.DateTime, _measurementMeta.DayBoundary);
                        // Storing is awaited inside the loop, so the interval is persisted before
                        // its day overview is recalculated in the background.
                        await _measurementStore.StoreMeasurementData(_measurementMeta.Id, _measurementMeta.DayBoundary, intervalModel);

                        // ContinueWith with a discarded antecedent runs whatever state the
                        // previous link ended in. A link that succeeded ends canceled, because its
                        // trailing OnlyOnFaulted continuation never runs, and the chain still
                        // moves on. Unwrap makes each link finish only when its async lambda
                        // finishes.
                        intervalWork = intervalWork.ContinueWith(async _ =>
                        {
                            await _measurementAnalysis.RecalculateDayOverview(_measurementMeta.Id, currentMeasurementDay);
                            var signatureResult = signatureChecker.RegisterInterval(intervalModel);
                            // The failure event fires for a bad signature or for a signature made
                            // with an expired certificate. IntervalRecorded is raised in either
                            // case.
                            if (!signatureResult.SignatureOk || signatureResult.SignedWithExpiredCerificate)
                            {
                                IntervalSignatureCheckFailed?.Invoke(this, signatureResult);
                            }
                            IntervalRecorded?.Invoke(this, intervalModel);
                        }).Unwrap()
                        .ContinueWith(t => _log.LogError(t.Exception, "Error while processing interval event subscribers"),
                                      TaskContinuationOptions.OnlyOnFaulted);

                        _log.LogTrace("Recorded interval: {IntervalTo} (Secs: {IntervalSecs}, LeqA: {IntervalLeqA})", intervalModel.IntervalTo, intervalModel.SecondsIntegrated, intervalModel.LeqA);
                        break;

                    case Diagnostics diagnostics:
                        // The first diagnostics report yields no findings; later reports yield the
                        // changes since the previous report.
                        foreach (var (finding, count) in diagnosticsCheck.Check(diagnostics))
                        {
                            _log.LogWarning("Sensor diagnostics: {SensorDiagnosticsFinding} ({Amount}) in the last interval",
                                            finding, count);
                        }
                        _log.LogTrace("Sensor diagnostics: {TicksProcessed} ticks, worst loop {LoopTimeMaxMs} ms", diagnostics.TicksProcessed, diagnostics.LoopTimeMaxMs);

                        break;

                    default:
                        _log.LogWarning("Unknown measure value type: {MeasureValueType}", value.GetType().FullName);
                        break;
                }
                _log.LogDebug("Measurement worker (Thread {ThreadId}) loop time: {Elapsed}", Thread.CurrentThread.ManagedThreadId, sw.Elapsed);
                // Starts fetching the next value, which the loop head then awaits.
                next = data.MoveNextAsync();
            }

            _log.LogDebug("Measurement stream ended - worker stopping");

            // After the while loop ends (MoveNextAsync returned false)

            // A) Sensor stopped without cancel - register stop time
            try
            {
                // Reached only when the stream ends without an exception. The stop time comes from
                // the wall clock, not from the last interval.
                recording.To = WallClock.Now;
                await _measurementStore.UpdateMeasurement(_measurementMeta);
                RecordingUpdated?.Invoke(this, recording);
            }
            catch (Exception ex)
            {
                // A failed update is logged and not rethrown, so the sensor is still switched off
                // below.
                _log.LogError(ex, "Unable to update measurement {MeasurementId} (recording {RecordingId}) after stop", _measurementMeta.Id, recording.Id);
            }

            // B) Sensor stopped without cancel - stop sending ticks
            if (connection.UnderlyingPortIsOpen)
            {
                // Only these three exceptions are treated as a disconnected sensor and logged at
                // debug level; any other goes to the outer catch.
                try
                {
                    await connection.SetEnabledMeasureValues(EnabledMeasureValues.NONE);
                    _log.LogDebug("Sensor connection still open: set enabled measure values back to none");
                }
                catch (InvalidOperationException)
                {
                    _log.LogDebug("Unable to reset measure values back to none: invalid operation - sensor have been disconnected");
                }
                catch (NullReferenceException)
                {
                    _log.LogDebug("Unable to reset measure values back to none: null reference - sensor have been disconnected");
                }
                catch (TimeoutException)
                {
                    _log.LogDebug("Unable to reset measure values back to none: timeout - sensor may have been disconnected");
                }
            }
        }
        catch (Exception ex)
        {
            // TrySetException fails once the recording has started. Errors before that point
            // surface only through RecordingStarted, and later ones are logged here.
            if (!_recordingStarted.TrySetException(new SensorReadException("Unable to read the sensor.", ex)))
            {
                _log.LogError(ex, "Unhandled exception in MeasurementWorker-ExecuteAsync");
            }
        }
        finally
        {
            // A no-op when RecordingStarted has already completed; otherwise awaiters learn that
            // the run ended without a recording.
            _recordingStarted.TrySetException(
                new SensorReadException("The sensor stopped before the recording started."));
            _isRunning = false;
            _log.LogDebug("MeasurementWorker stopped");
        }
    }
}
