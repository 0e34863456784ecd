/*
 * Manages one active sound sensor and one current measurement, and starts, stops, interrupts and
 * resumes recording. Discovery connect and disconnect events pick the active sensor under a lock
 * and load its information with retries. StartAsync starts the data watchdog and the measurement
 * worker together, and their events are passed on from this class. When the active sensor
 * disappears or the watchdog reports a data delay, recording stops into the Interrupted state. A
 * background loop then reads preview ticks from the sensor until data returns and restarts
 * recording. The _capturing flag is shared by recording and preview, and each of them throws if
 * the flag is already set.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Logging;
using PelroLix;
using PelroLix.Verification;
using TorvaVia.Core.Measurement;
using TorvaVia.Core.Models;
using TorvaVia.Core.Preferences;
using DrabeLix.SensorInterface;
using ObraTo;

namespace TorvaVia.Core.Meter;

/// <summary>
/// Of the two disposal paths, only the asynchronous one awaits the stop, and it also ends a pending
/// resume loop when no measurement is running.
/// </summary>
internal class SoundLevelMeter : ISoundLevelMeter, IDisposable, IAsyncDisposable
{
    private readonly ISensorDiscovery _discovery;
    private readonly IMeasurementStore _measurementStore;
    private readonly IEventStore _eventStore;
    private readonly IMeasurementWorker _measurementWorker;
    private readonly ISensorDataWatchdog _sensorDataWatchdog;
    private readonly IUserPreferencesStore _userPrefsStore;
    private readonly SensorPreviewGate _previewGate;
    private readonly ILogger<SoundLevelMeter> _log;

    /// <summary>
    /// Set while the worker records or a preview enumeration runs. StartAsync and GetPreviewTicks
    /// both refuse to begin while it is set; StopAsync, the start failure path and the preview's
    /// finally block clear it.
    /// </summary>
    private bool _capturing;
    /// <summary>
    /// Discovery handle of the active sensor, kept in step with ActiveSensor by
    /// SetActiveSensorFromDiscovered and ClearActiveSensor. Every direct sensor connection here
    /// opens from it, and when it is null, preview, state queries and configuration calls return
    /// early.
    /// </summary>
    private DiscoveredSensor? _activeDiscoveredSensor;

    /// <summary>
    /// Counts retries after the first failed load, so TryLoadSensorInformation makes at most 4
    /// attempts with 3 delays between them.
    /// </summary>
    private const int SensorReadRetries = 3;
    /// <summary>
    /// Cancellation source of the current resume loop; StartResume swaps it atomically and
    /// CancelResume cancels it.
    /// </summary>
    private CancellationTokenSource? _resumeCts;

    public RecordingState State { get; private set; } = RecordingState.Stopped;

    /// <summary>Delay between attempts to resume the measurement. Configurable for tests.</summary>
    internal TimeSpan ResumeRetryDelay { get; init; } = TimeSpan.FromSeconds(5);

    /// <summary>Delay between retried sensor reads. Configurable for tests.</summary>
    internal TimeSpan SensorReadRetryDelay { get; init; } = TimeSpan.FromSeconds(1);
    /// <summary>
    /// Serializes active-sensor selection, which Initialize and the async void discovery handlers
    /// can enter at the same time.
    /// </summary>
    private readonly SemaphoreSlim _activeSensorLock = new(1, 1);
    /// <summary>
    /// Limits one probe of the resume loop: if no tick arrives within 10 seconds, the probe is
    /// cancelled and retried after ResumeRetryDelay.
    /// </summary>
    private static readonly TimeSpan ResumeProbeTimeout = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Starts out completed so that CancelResume can await it even when no resume loop was ever
    /// started.
    /// </summary>
    private Task _resumeTask = Task.CompletedTask;

    public ExtendedSensorInformation? ActiveSensor { get; private set; }
    public MeasurementMeta? CurrentMeasurement { get; private set; }

    public event EventHandler? OnStarted;
    public event EventHandler? OnStopped;
    public event EventHandler<MeasurementMeta?>? OnMeasurementChanged;
    public event EventHandler<ExtendedSensorInformation?>? ActiveSensorChanged;
    public event EventHandler<LiveValue>? LiveValueReady;
    public event EventHandler<Models.Interval>? IntervalRecorded;
    public event EventHandler<Models.Recording>? RecordingUpdated;
    public event EventHandler<SingleIntervalVerificationResult>? IntervalSignatureCheckFailed;

    public SoundLevelMeter(
        ISensorDiscovery discovery,
        IMeasurementStore measurementStore,
        IEventStore eventStore,
        IMeasurementWorker worker,
        ISensorDataWatchdog sensorDataWatchdog,
        IUserPreferencesStore userPrefsStore,
        SensorPreviewGate previewGate,
        ILogger<SoundLevelMeter> log)
    {
        _previewGate = previewGate;
        _discovery = discovery;
        _measurementStore = measurementStore;
        _eventStore = eventStore;
        _measurementWorker = worker;
        _log = log;
        _sensorDataWatchdog = sensorDataWatchdog;
        _userPrefsStore = userPrefsStore;

        // Connect and disconnect events drive active-sensor selection and the interrupt/resume
        // flow.
        _discovery.SensorConnected += DiscoveryOnSensorConnected;
        _discovery.SensorDisconnected += DiscoveryOnSensorDisconnected;
        // Worker events are re-raised with this meter as sender, so subscribers only ever see the
        // meter.
        _measurementWorker.LiveValueReady += (_, value) => LiveValueReady?.Invoke(this, value);
        _measurementWorker.RecordingUpdated += (_, recording) => RecordingUpdated?.Invoke(this, recording);
        _measurementWorker.IntervalRecorded += (_, interval) => IntervalRecorded?.Invoke(this, interval);
        _measurementWorker.IntervalSignatureCheckFailed += (_, interval) => IntervalSignatureCheckFailed?.Invoke(this, interval);
    }

    /// <summary>
    /// Order matters: USB support comes first so discovery can list sensors, then a sensor is
    /// chosen, and only then can autonomous mode start a recording that needs both a sensor and a
    /// measurement.
    /// </summary>
    public async Task Initialize()
    {
        await _discovery.InitializeUSBSupport();
        await SetActiveSensorFromDiscovered();
        var prefs = await _userPrefsStore.GetUserPreferences();

        if (prefs.AutonomousMode != UserPreferences.AutonomousModes.Off && prefs.AutonomousModeMeasurementId.HasValue)
        {
            try
            {
                _log.LogInformation("Autonomous mode active, start measurement: {MeasurementId}",
                    prefs.AutonomousModeMeasurementId);

                // A completed measurement throws MeasurementCompletedException here, which the
                // handler below answers by switching autonomous mode off.
                await SetCurrentMeasurement((Guid)prefs.AutonomousModeMeasurementId);

                if (ActiveSensor == null)
                {
                    _log.LogWarning("Unable to start into autonomous mode: sensor disconnected");
                    // With no sensor, the measurement is marked Interrupted rather than Stopped,
                    // so a later SensorConnected event restarts it with the SensorReconnected
                    // reason.
                    await this.StopAsync(RecordingStoppedReason.SensorDisconnected, RecordingState.Interrupted);
                    return;
                }

                await this.StartAsync(RecordingStartedReason.AutonomousModeStarted);
            }
            catch (MeasurementCompletedException e)
            {
                _log.LogError(e, "Unable to start autonomous measurement! Measurement is completed. Remove autonomous mode.");
                // Clearing and saving both preference fields keeps later Initialize calls from
                // trying the completed measurement again.
                prefs.AutonomousMode = UserPreferences.AutonomousModes.Off;
                prefs.AutonomousModeMeasurementId = null;
                await _userPrefsStore.SaveUserPreferences(prefs);
            }
            catch (Exception e)
            {
                // Other failures leave the preferences unchanged, so the next Initialize tries the
                // autonomous start again.
                _log.LogError(e, "Unable to start autonomous measurement!");
            }
        }
    }

    public Task StartMeasurementAsync() => StartAsync(RecordingStartedReason.UserInitiated);
    public Task StartMeasurementAsync(RecordingStartedReason reason) => StartAsync(reason);

    /// <summary>
    /// Checks three preconditions before any state changes: not capturing, an active sensor and a
    /// current measurement; each missing one throws InvalidOperationException.
    /// </summary>
    private async Task StartAsync(RecordingStartedReason recordingStartedReason)
    {
        if (_capturing) throw new InvalidOperationException("Active sensor is already capturing");
        if (ActiveSensor == null)
            throw new InvalidOperationException("No active sensor! Unable to start measurement.");
        if (CurrentMeasurement == null)
            throw new InvalidOperationException("No active measurement! Unable to start recording.");

        // The flag is set before the worker is awaited, so a preview or a second start is refused
        // while startup is still pending.
        _capturing = true;
        // The handler is attached before the watchdog starts so no delay signal is missed; both
        // the failure path below and StopAsync detach it again.
        _sensorDataWatchdog.DelayDetected += OnDataDelayDetected;
        await _sensorDataWatchdog.StartAsync(CancellationToken.None);
        await _measurementWorker.StartAsync(CancellationToken.None);
        try
        {
            // wait until the first sensor read confirming the sensor delivers measurement values
            await _measurementWorker.RecordingStarted;
        }
        catch (SensorReadException e)
        {
            // The sensor was unreadable on all retries; revert all state and leave
            // it to the reconnect/resume flow to restart the recording.
            _log.LogError(e, "Unable to start the measurement: the sensor couldn't be read");
            _sensorDataWatchdog.DelayDetected -= OnDataDelayDetected;
            await _sensorDataWatchdog.StopAsync(CancellationToken.None);
            await _measurementWorker.StopAsync(CancellationToken.None);
            _capturing = false;
            throw;
        }
        // State becomes Measuring only after the first successful read; listeners and the event
        // store hear of the start only after that.
        State = RecordingState.Measuring;
        OnStarted?.Invoke(this, EventArgs.Empty);
        await _eventStore.AddEvent(CurrentMeasurement.Id,
            new RecordingStartedEvent(WallClock.Now, -1, recordingStartedReason));

        _log.LogInformation(
            "Measurement started: {MeasurementName} ({MeasurementId}), Sensor: {SensorName}, CalibrationDate: {CalibrationDate}, SensorCertExpiry: {SensorCertExpiry}",
            CurrentMeasurement.Name, CurrentMeasurement.Id, ActiveSensor.Name, ActiveSensor.CalibrationDate,
            ActiveSensor.SensorCertExpiry);
    }

    public async Task StopMeasurementAsync()
    {
        await StopAsync(RecordingStoppedReason.UserInitiated);
    }

    /// <summary>
    /// Serves user stops, disconnects, data delays and shutdown. The after parameter chooses
    /// Stopped or Interrupted, and only Interrupted lets the connect handler and the resume loop
    /// restart the measurement.
    /// </summary>
    private async Task StopAsync(
        RecordingStoppedReason recordingStoppedReason,
        RecordingState after = RecordingState.Stopped)
    {
        // The resume loop is cancelled and awaited first, so it cannot call StartAsync after this
        // stop has torn the worker down.
        await CancelResume();
        _sensorDataWatchdog.DelayDetected -= OnDataDelayDetected;
        // The watchdog and the worker each get their own token, which cancels after 5 seconds.
        await _sensorDataWatchdog.StopAsync(new CancellationTokenSource(TimeSpan.FromSeconds(5)).Token);
        await _measurementWorker.StopAsync(new CancellationTokenSource(TimeSpan.FromSeconds(5)).Token);
        _capturing = false;
        State = after;
        OnStopped?.Invoke(this, EventArgs.Empty);
        // State and OnStopped are updated even with no current measurement; only the stored event
        // is skipped.
        if (CurrentMeasurement == null)
        {
            _log.LogWarning("Measurement stopped but not current anymore! Unable to write event!");
            return;
        }

        await _eventStore.AddEvent(CurrentMeasurement.Id,
            new RecordingStoppedEvent(WallClock.Now, -1, recordingStoppedReason));

        _log.LogInformation(
            "Measurement stopped: {MeasurementName} ({MeasurementId})",
            CurrentMeasurement?.Name, CurrentMeasurement?.Id);
    }

    /// <summary>
    /// Streams only Tick values from a fresh connection with TI measure values enabled and drops
    /// other measure data. It yields nothing when no sensor is active. Breaking out early or
    /// cancelling disposes the enumerator, which closes the connection and clears _capturing
    /// through the finally block.
    /// </summary>
    public async IAsyncEnumerable<Tick> GetPreviewTicks([EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // Because an async iterator's body is deferred, this check runs at the first
        // MoveNextAsync, not when the method is called.
        if (_capturing) throw new InvalidOperationException("Active sensor is already capturing");
        if (_activeDiscoveredSensor == null) yield break;

        _capturing = true;
        try
        {
            using var sensor = _discovery.Connect(_activeDiscoveredSensor);
            await sensor.SetEnabledMeasureValues(EnabledMeasureValues.TI);
            await foreach (var measureData in sensor.GetMeasureData(cancellationToken))
            {
                if (measureData is Tick tick)
                {
                    yield return tick;
                }
            }
        }
        finally
        {
            _capturing = false;
        }
    }

    /// <summary>
    /// Allowed only in the Stopped state, so an Interrupted measurement cannot be swapped either. A
    /// null id clears the measurement in the meter and the worker and notifies listeners without
    /// storing an event.
    /// </summary>
    public async Task SetCurrentMeasurement(Guid? id)
    {
        if (State != RecordingState.Stopped) throw new InvalidOperationException("Unable to stop running measurement.");

        if (id == null)
        {
            CurrentMeasurement = null;
            _measurementWorker.SetMeasurement(null);
            OnMeasurementChanged?.Invoke(this, CurrentMeasurement);
            return;
        }

        // An unknown id or a completed measurement throws before any state changes.
        var loadedMeasurement = await _measurementStore.GetMeasurement((Guid)id) ??
                                throw new InvalidOperationException($"Unable to get measurement: {id}");

        if (loadedMeasurement.IsCompleted)
        {
            throw new MeasurementCompletedException("Unable to activate a completed measurement.");
        }

        // MeasurementActivated is stored only when the id changes, so choosing the same
        // measurement again, as Initialize may, reloads it and notifies listeners without a
        // duplicate event.
        var writeEvent = CurrentMeasurement?.Id != loadedMeasurement.Id;
        CurrentMeasurement = loadedMeasurement;
        _measurementWorker.SetMeasurement(CurrentMeasurement);
        OnMeasurementChanged?.Invoke(this, CurrentMeasurement);

        if (writeEvent)
        {
            await _eventStore.AddEvent(loadedMeasurement.Id,
                new Event(WallClock.Now, -1, EventType.MeasurementActivated));
        }

        _log.LogInformation(
            "Current measurement set: {MeasurementName} ({MeasurementId})",
            CurrentMeasurement.Name, CurrentMeasurement.Id);
    }

    /// <summary>
    /// Opens a short-lived connection for each call; returns null when no sensor is active.
    /// </summary>
    public async Task<SensorState?> GetSensorState()
    {
        if (_activeDiscoveredSensor == null) return null;
        using var sensor = _discovery.Connect(_activeDiscoveredSensor);
        return await sensor.GetState();
    }

    /// <summary>
    /// Does nothing without an active sensor, and throws in any state other than Stopped, including
    /// Interrupted.
    /// </summary>
    public async Task SetWeatherProtectionFilter(WPFilterModes mode)
    {
        if (_activeDiscoveredSensor == null) return;
        if (State != RecordingState.Stopped)
            throw new InvalidOperationException(
                "Unable to change the weather protection filter while a measurement is running.");

        await _previewGate.WithoutPreview(async () =>
        {
            using var sensor = _discovery.Connect(_activeDiscoveredSensor);
            var (sysInfo, _) = await sensor.GetSysInfo();

            // Firmware with filter modes takes the mode directly. Older firmware has only an
            // on/off state, so any mode other than OFF turns the filter on; for example, ON_V1_OEM
            // becomes true.
            if (CompatibilityInfo.SupportsWeatherProtectionCompensationFilterModes(sysInfo))
            {
                await sensor.SetWeatherProtectionCompensationFilterMode(mode);
            }
            else
            {
                await sensor.SetWeatherProtectionCompensationFilterState(mode != WPFilterModes.OFF);
            }
        });

        // The information is reloaded from the sensor rather than patched locally, so ActiveSensor
        // shows what the firmware reports after the write.
        ActiveSensor = await LoadSensorInformation(_activeDiscoveredSensor);
        ActiveSensorChanged?.Invoke(this, ActiveSensor);

        _log.LogInformation("Weather protection compensation filter set: {WeatherProtectionCompensationFilterState}",
            Enum.GetName(mode));
    }

    /// <summary>
    /// Has the same early return and Stopped precondition as the filter setter, and writes the
    /// calibration before the sensor certificate over a single connection.
    /// </summary>
    public async Task SetCalibrationAndSensorCert(
        LevelCalibration calibration,
        X509Certificate2 calibratorCert,
        byte[] signature,
        X509Certificate2 sensorCert,
        string sensorKeyBase64)
    {
        if (_activeDiscoveredSensor == null) return;
        if (State != RecordingState.Stopped)
            throw new InvalidOperationException("Unable to set calibration while measurement is running.");

        await _previewGate.WithoutPreview(async () =>
        {
            using var sensor = _discovery.Connect(_activeDiscoveredSensor);
            await sensor.SetLevelCalibration(calibration, calibratorCert, signature);
            _log.LogInformation(
                "Level calibration set: {CapsuleType}, {CapsuleSerialNumber}, {CalibratedFor}, {CalibrationDate}",
                calibration.CapsuleType, calibration.CapsuleSerialNumber, calibration.CalibratedFor,
                calibration.CalibrationDate);

            // Pauses 200 ms between the two writes, and again before the information reload below.
            await Task.Delay(200);

            await sensor.SetSensorCertificate(sensorCert, sensorKeyBase64);
            _log.LogInformation("Sensor certificate set: {SensorCertExpiry}",
                DateOnly.FromDateTime(sensorCert.NotAfter));
            await Task.Delay(200);
        });

        ActiveSensor = await LoadSensorInformation(_activeDiscoveredSensor);
        ActiveSensorChanged?.Invoke(this, ActiveSensor);
    }

    /// <summary>
    /// Because this is an async void handler, every exception is caught and logged here; otherwise
    /// it would escape to the thread pool or synchronization context. Only the active sensor's
    /// disconnect is acted on.
    /// </summary>
    private async void DiscoveryOnSensorDisconnected(object? sender, DiscoveredSensor sensor)
    {
        try
        {
            if (sensor == _activeDiscoveredSensor)
            {
                if (State == RecordingState.Measuring)
                {
                    _log.LogWarning("Active Sensor disconnected while measurement running! Stopping measurement.");
                    await StopAsync(RecordingStoppedReason.SensorDisconnected, RecordingState.Interrupted);
                }
                else
                {
                    _log.LogInformation("Active Sensor disconnected.");
                }

                // Picks another discovered sensor if one exists. If one is found while
                // Interrupted, the resume loop probes it, because the probe connects through
                // _activeDiscoveredSensor.
                await SetActiveSensorFromDiscovered();

                if (State == RecordingState.Interrupted && _activeDiscoveredSensor != null)
                {
                    await StartResume();
                }
            }
        }
        catch (Exception e)
        {
            _log.LogError(e, "Processing {event} failed", nameof(DiscoveryOnSensorDisconnected));
        }
    }

    /// <summary>
    /// In Stopped, the selection keeps the current sensor if it is still present, so a new sensor
    /// does not replace it. In Interrupted, the new sensor is preferred and recording restarts at
    /// once. While measuring, the event is ignored.
    /// </summary>
    private async void DiscoveryOnSensorConnected(object? sender, DiscoveredSensor sensor)
    {
        try
        {
            if (State == RecordingState.Stopped)
            {
                await SetActiveSensorFromDiscovered();
            }
            else if (State == RecordingState.Interrupted)
            {
                // resume the interrupted measurement – prefer the sensor that just connected
                await CancelResume();
                await SetActiveSensorFromDiscovered(sensor);
                // State is checked again because the awaits above give other handlers time to
                // change it.
                if (State == RecordingState.Interrupted)
                {
                    try
                    {
                        await StartAsync(RecordingStartedReason.SensorReconnected);
                    }
                    catch (SensorReadException)
                    {
                        // reconnected but still unreadable: keep the measurement interrupted
                        // and wait for the next watchdog signal or connect event
                        await StartResume();
                    }
                }
            }
            else
            {
                _log.LogInformation("New Sensor connected while measurement running. Do nothing.");
            }
        }
        catch (Exception e)
        {
            _log.LogError(e, "Processing {event} failed", nameof(DiscoveryOnSensorConnected));
        }
    }

    /// <summary>
    /// Chooses the preferred sensor, else the current one if it is still discovered, else the last
    /// discovered one. Example: active A is gone and the discovered list is [B, C], so C is chosen.
    /// If the choice is unchanged, it returns with no reload and no event.
    /// </summary>
    private async Task SetActiveSensorFromDiscovered(DiscoveredSensor? preferred = null)
    {
        await _activeSensorLock.WaitAsync();
        try
        {
            var discoveredSensors = _discovery.DiscoveredSensors.ToList();
            var newActiveDiscovered = preferred
                                      ?? (_activeDiscoveredSensor is not null && discoveredSensors.Contains(_activeDiscoveredSensor)
                                          ? _activeDiscoveredSensor
                                          : discoveredSensors.LastOrDefault());

            if (newActiveDiscovered == _activeDiscoveredSensor)
                return;

            if (newActiveDiscovered == null)
            {
                _log.LogInformation("Active sensor set to null. No sensor found.");
                ClearActiveSensor();
                return;
            }

            // The load and its retries run while the lock is held, so a concurrent selection waits
            // for all attempts.
            var sensorInformation =
                await TryLoadSensorInformation(newActiveDiscovered);

            // No information: Do not change the active sensor, but keep the existing if it's not disconnected.
            // Notify when the current sensor is disconnected. (Edge: preferred = active sensor)
            if (sensorInformation == null)
            {
                // The live list is checked, not the snapshot, because the active sensor may have
                // gone during the retry delays.
                if (_activeDiscoveredSensor is not null && !_discovery.DiscoveredSensors.Contains(_activeDiscoveredSensor))
                {
                    ClearActiveSensor();
                }

                return;
            }

            _log.LogInformation("Active sensor changed! Using: {sensorSn} on port {sensorPort}",
                newActiveDiscovered.SerialNumber, newActiveDiscovered.SerialPort);

            // The worker is bound before ActiveSensor changes and the event fires, so
            // ActiveSensorChanged handlers see a worker already using the new sensor.
            _measurementWorker.SetSensor(newActiveDiscovered);

            // Set new active sensor
            ActiveSensor = sensorInformation;
            _activeDiscoveredSensor = newActiveDiscovered;

            ActiveSensorChanged?.Invoke(this, sensorInformation);
        }
        finally
        {
            _activeSensorLock.Release();
        }
    }

    /// <summary>
    /// Clears both sensor fields together so they always agree, then tells listeners there is no
    /// sensor.
    /// </summary>
    private void ClearActiveSensor()
    {
        ActiveSensor = null;
        _activeDiscoveredSensor = null;
        ActiveSensorChanged?.Invoke(this, null);
    }

    /// <summary>
    /// The exception filter retries attempts 0, 1 and 2 after SensorReadRetryDelay. A failure on
    /// attempt 3 falls to the second catch and returns null. With the defaults, that is about 3
    /// seconds of delay plus the read time.
    /// </summary>
    private async Task<ExtendedSensorInformation?> TryLoadSensorInformation(DiscoveredSensor sensor)
    {
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                return await LoadSensorInformation(sensor);
            }
            catch (Exception e) when (attempt < SensorReadRetries)
            {
                _log.LogWarning(e, "Unable to load sensor information of {Sensor}, retrying", sensor);
                await Task.Delay(SensorReadRetryDelay);
            }
            catch (Exception e)
            {
                _log.LogError(e, "Unable to load sensor information of {Sensor}, not using it", sensor);
                return null;
            }
        }
    }

    /// <summary>
    /// Reads system info, calibration and certificate over one connection and throws on any failed
    /// read. TryLoadSensorInformation retries; the configuration setters let the error propagate.
    /// </summary>
    private async Task<ExtendedSensorInformation> LoadSensorInformation(DiscoveredSensor discoveredSensor)
    {
        using var sensor = _discovery.Connect(discoveredSensor);

        var (sysInfo, qcCert) = await sensor.GetSysInfo();
        var (calibration, caliCert) = await sensor.GetLevelCalibration();
        var sensorCert = await sensor.GetSensorCertificate();

        var wpModesSupported = CompatibilityInfo.SupportsWeatherProtectionCompensationFilterModes(sysInfo);
        // On firmware without filter modes, an enabled filter is reported as ON_V1_OEM.
        var wpMode = wpModesSupported
            ? await sensor.GetWeatherProtectionCompensationFilterMode()
            : (await sensor.GetWeatherProtectionCompensationFilterState() ? WPFilterModes.ON_V1_OEM : WPFilterModes.OFF);

        // Each signer is named by the simple name of its certificate; a missing certificate gives
        // null.
        var qcCertName = qcCert?.GetNameInfo(X509NameType.SimpleName, false);
        var caliCertName = caliCert?.GetNameInfo(X509NameType.SimpleName, false);

        return new ExtendedSensorInformation(
            Name: discoveredSensor!.Name,
            SerialNumber: sysInfo.SerialNumber,
            HardwareRevision: sysInfo.HardwareRevision,
            FirmwareVersion: sysInfo.FirmwareVersion,
            McuUid: sysInfo.McuUid,
            QcDate: sysInfo.QCDate,
            QcBy: qcCertName,
            CapsuleType: calibration?.CapsuleType,
            CapsuleSerialNumber: calibration?.CapsuleSerialNumber,
            CalibratedGain: calibration?.Gain,
            CalibratedFor: calibration?.CalibratedFor,
            CalibrationDate: calibration?.CalibrationDate,
            CalibratedBy: caliCertName,
            SensorCertExpiry: sensorCert == null ? null : DateOnly.FromDateTime(sensorCert!.NotAfter),
            SupportsWeatherProtectionFilterModes: wpModesSupported,
            WeatherProtectionFilterMode: wpMode
        );
    }

    /// <summary>
    /// An async void handler again, so failures are logged here instead of escaping.
    /// </summary>
    private async void OnDataDelayDetected(object? sender, EventArgs args)
    {
        try
        {
            if (State != RecordingState.Measuring)
            {
                // The watchdog kept running while the measurement was interrupted or stopped
                // (e.g. while the active sensor was still disconnected); stale delay signals
                // must not re-arm a resume that would otherwise hot-loop on a weak connection.
                return;
            }

            _log.LogWarning("Data delay detected, measurement interrupted until the sensor delivers again");
            // StopAsync already cancels any earlier loop, and only then is a fresh resume loop
            // started for the Interrupted state.
            await StopAsync(RecordingStoppedReason.SensorDisconnected, RecordingState.Interrupted);
            await StartResume();
        }
        catch (Exception e)
        {
            _log.LogError(e, "Failed to interrupt measurement");
        }
    }

    /// <summary>
    /// Awaits the end of the old loop, then installs a new source. The loop's task is stored
    /// without being awaited, so this returns while the loop keeps running.
    /// </summary>
    private async Task StartResume()
    {
        await CancelResume();
        var cts = new CancellationTokenSource();
        // A loop that a concurrent StartResume began in the meantime is cancelled, not orphaned.
        Interlocked.Exchange(ref _resumeCts, cts)?.Cancel();
        _resumeTask = ResumeWhenDataReturns(cts.Token);
    }

    /// <summary>
    /// Runs until it is cancelled, the state leaves Interrupted, or no sensor is active. Each round
    /// probes for one tick for up to 10 seconds and restarts recording if one arrives; otherwise it
    /// waits ResumeRetryDelay. With the defaults, a silent sensor whose probe ends on the timeout
    /// is tried about every 15 seconds.
    /// </summary>
    private async Task ResumeWhenDataReturns(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested && State == RecordingState.Interrupted
               && _activeDiscoveredSensor != null)
        {
            try
            {
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                timeout.CancelAfter(ResumeProbeTimeout);
                var dataReturned = false;
                // One tick is enough. The break disposes the enumerator, which closes the preview
                // connection and clears _capturing before StartAsync checks it.
                await foreach (var _ in GetPreviewTicks(timeout.Token))
                {
                    dataReturned = true;
                    break;
                }

                // Cancellation is checked again so a loop cancelled during the probe does not
                // restart recording.
                if (dataReturned && !cancellationToken.IsCancellationRequested)
                {
                    _log.LogInformation("Sensor delivers again, resuming measurement");
                    // A SensorReadException here leaves the state Interrupted; the general catch
                    // below logs it and the loop tries again after the delay.
                    await this.StartAsync(RecordingStartedReason.SensorReconnected);
                    return;
                }
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // probe timed out, retry after the retry delay
            }
            catch (Exception e) when (!cancellationToken.IsCancellationRequested)
            {
                _log.LogWarning(e, "Waiting for sensor data failed");
            }

            try
            {
                // The delay watches the token, so cancellation ends the wait at once and the loop
                // returns.
                await Task.Delay(ResumeRetryDelay, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }

    /// <summary>
    /// Awaiting the task means the loop has fully exited before the caller goes on. Cancellation is
    /// expected and swallowed; any other failure of the loop is logged instead of rethrown.
    /// </summary>
    private async Task CancelResume()
    {
        _resumeCts?.Cancel();
        try
        {
            await _resumeTask;
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception e)
        {
            _log.LogWarning(e, "Resuming the measurement failed");
        }
    }

    public async ValueTask DisposeAsync()
    {
        try
        {
            // Only a running measurement gets a stop event with SoftwareShutDown; otherwise just
            // the resume loop is ended.
            if (State == RecordingState.Measuring)
                await StopAsync(RecordingStoppedReason.SoftwareShutDown);
            else
                await CancelResume();
        }
        catch (Exception e)
        {
            _log.LogError(e, "Unable to stop recording!");
        }
    }

    /// <summary>
    /// Stops only a running measurement, and does not await that stop: Dispose returns at once, and
    /// a continuation logs any failure of the stop.
    /// </summary>
    public void Dispose()
    {
        if (State == RecordingState.Measuring)
        {
            StopAsync(RecordingStoppedReason.SoftwareShutDown).ContinueWith(t =>
            {
                if (t.Exception != null)
                    _log.LogError(t.Exception, "Unable to stop recording!");
            });
        }
    }
}
