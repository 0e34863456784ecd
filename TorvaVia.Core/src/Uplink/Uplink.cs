/*
 * Connects the sound level meter, the leveler and the user preferences to a background upload
 * worker and a gateway client. Meter events push recording state and live readings to the worker.
 * Recorded intervals and updated recordings queue uploads for measurements that have cloud uplink
 * enabled. Preference updates carry the API key and the remote-control flag. The key starts or
 * stops the worker depending on the shared connection state, and while no key is set the sync
 * calls skip with a warning. Initialize loads the stored preferences and streams a first state, so
 * both fields hold values before the first preference event arrives.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using MelriNex.SenseGateway.Client;
using MelriNex.SenseGateway.Models;
using TorvaVia.Core.Leveler;
using TorvaVia.Core.Models;
using TorvaVia.Core.Preferences;

// ReSharper disable StructuredMessageTemplateProblem

namespace TorvaVia.Core.Uplink;

internal class Uplink : IUplink
{
    private readonly UplinkWorker _worker;
    /// <summary>
    /// ConnectionState is read from this object to decide whether the worker is started or stopped
    /// and to report Enabled, but nothing in this class assigns it.
    /// </summary>
    private readonly UplinkStatus _status;
    private readonly ISoundLevelMeter _slm;
    private readonly ILeveler _leveler;
    private readonly IUserPreferencesStore _userPreferencesStore;
    private readonly IMeasurementStore _measurementStore;
    private readonly IUploadProgressStore _uploadProgressStore;

    private readonly ISenseGatewayClient _senseGatewayClient;
    private readonly ILogger<Uplink> _logger;

    /// <summary>
    /// Null means the instance is not registered. SyncRecording, SyncMeasurement and
    /// GetInstanceInfo all check it, and ApiKeyUpdated keeps it equal to the worker's copy.
    /// </summary>
    private string? _apiKey;
    /// <summary>
    /// Cached so that a preference update can tell whether the flag really changed before resending
    /// state.
    /// </summary>
    private bool _remoteControlEnabled;

    public Uplink(UplinkWorker worker, UplinkStatus status, ISoundLevelMeter slm, ILeveler leveler,
        IUserPreferencesStore userPreferencesStore, IMeasurementStore measurementStore,
        IUploadProgressStore uploadProgressStore, ISenseGatewayClient senseGatewayClient, ILogger<Uplink> logger)
    {
        _worker = worker;
        _status = status;
        _slm = slm;
        _leveler = leveler;
        // These handlers are async void lambdas. StreamState catches and logs its own exceptions,
        // so a failed send does not escape into the code that raised the meter event.
        _slm.ActiveSensorChanged += async (_, _) => { await StreamState(); };
        _slm.OnMeasurementChanged += async (_, _) => { await StreamState(); };
        _slm.OnStarted += async (_, _) => { await StreamState(); };
        _slm.OnStopped += async (_, _) => { await StreamState(); };
        _slm.RecordingUpdated += async (_, r) => await SyncRecording(r);
        _slm.LiveValueReady += StreamLiveValue;
        _slm.IntervalRecorded += ActivateUploadForMeasurement;

        _senseGatewayClient = senseGatewayClient;
        _userPreferencesStore = userPreferencesStore;
        _measurementStore = measurementStore;
        _uploadProgressStore = uploadProgressStore;
        // The order matters here. The flag is compared and stored before the key is applied, and
        // state is resent only after the worker may have been started or stopped. For example,
        // switching the flag from false to true with an unchanged key leaves the worker as it is
        // and then streams RemoteControlEnabled true.
        _userPreferencesStore.PreferencesUpdated += async (_, prefs) =>
        {
            var remoteControlChanged = prefs.RemoteControlEnabled != _remoteControlEnabled;
            _remoteControlEnabled = prefs.RemoteControlEnabled;
            await ApiKeyUpdated(prefs.SenseGatewayApiKey);

            if (remoteControlChanged)
            {
                await StreamState();
            }
        };
        _logger = logger;
    }

    /// <summary>
    /// This reflects the worker's connection state, not whether an API key is currently set.
    /// </summary>
    public bool Enabled => _status.ConnectionState != ConnectionState.Disabled;
    public IUplinkStatus Status => _status;
    public bool RemoteControlEnabled => _remoteControlEnabled;

    public async Task Initialize()
    {
        var prefs = await _userPreferencesStore.GetUserPreferences();
        _remoteControlEnabled = prefs.RemoteControlEnabled;
        await ApiKeyUpdated(prefs.SenseGatewayApiKey);
        await StreamState();
    }

    public Task<bool> IsCloudReachable()
    {
        return _senseGatewayClient.IsReachable();
    }

    /// <summary>
    /// The key is stored both here and on the worker before the decision is made. Starting and
    /// stopping follow ConnectionState, so a non-null key while Disabled starts the worker, while a
    /// second non-null key while Online only swaps the key. A default token means these start and
    /// stop calls cannot be cancelled.
    /// </summary>
    private async Task ApiKeyUpdated(string? apiKey)
    {
        _apiKey = apiKey;
        _worker.ApiKey = apiKey;
        if (apiKey == null)
        {
            if (_status.ConnectionState != ConnectionState.Disabled)
            {
                await _worker.StopAsync(default);
            }
        }
        else
        {
            if (_status.ConnectionState == ConnectionState.Disabled)
            {
                await _worker.StartAsync(default);
            }
        }
    }

    /// <summary>
    /// Runs once per live reading as an async void handler, so failures inside the try are caught
    /// and logged here. The offline return leaves the method before the timing trace, so elapsed
    /// time is logged only after a send attempt or a caught error.
    /// </summary>
    private async void StreamLiveValue(object? sender, LiveValue value)
    {
        // If uplink is offline, do not bother with all the serialization overhead
        var sw = new Stopwatch();
        sw.Start();
        // Captured before the try so the error log can still name the measurement if a later step
        // throws.
        var currentMeasurementId = _slm.CurrentMeasurement!.Id;
        try
        {
            if (_status.ConnectionState != ConnectionState.Online)
            {
                return;
            }

            // Add levels data Json - this part should take 10 - 50 uS
            var streamedIntegrations = new Dictionary<int, StreamedLiveValueIntegration>();
            // Each integration is copied under its own key into the streamed form, which carries
            // both the target and the real integration seconds.
            foreach (var integration in value.Integrations)
            {
                streamedIntegrations.Add(integration.Key, new StreamedLiveValueIntegration
                (
                    integration.Value.IntegrationSecondsTarget,
                    integration.Value.IntegrationSecondsReal,
                    integration.Value.LeqA,
                    integration.Value.LeqC,
                    integration.Value.LeqZ,
                    integration.Value.MaxFA,
                    integration.Value.MaxFC,
                    integration.Value.MaxFZ
                ));
            }

            // Leveler Data - convert now so we don't need to reference the leveler in the thread
            StreamedLiveValueLevelerState? levelerState = null;
            // Leveler fields are sent only while the leveler is enabled; otherwise the streamed
            // value carries null. The state and mode enums are sent as their integer values.
            if (_leveler.State != Leveler.LevelerState.LevelerDisabled)
            {
                levelerState = new StreamedLiveValueLevelerState
                (
                    (int) _leveler.State,
                    (int) _slm.CurrentMeasurement.LevelerSettings.Mode,
                    _leveler.Bypass,
                    _leveler.LineLevelUpdated,
                    _leveler.GainReduction,
                    _leveler.LineLevelDbA,
                    _leveler.LineLevelDbC,
                    _leveler.LineLevelDbZ,
                    _leveler.LineCorrelationA,
                    _leveler.LineCorrelationC,
                    _leveler.LineCorrelationZ,
                    _leveler.CompensatedRelevantFenledexA,
                    _leveler.CompensatedRelevantFenledexC,
                    _leveler.CompensatedRelevantFenledexZ,
                    _leveler.HeadroomBeforeGainReduction,
                    _leveler.DominantWeighting,
                    _leveler.Panic
                );
            }

            var liveValue = new StreamedLiveValue
            (
                value.TickDt,
                value.LeqA,
                value.LeqC,
                value.LeqZ,
                value.MaxFA,
                value.MaxFC,
                value.MaxFZ,
                value.Clip,
                value.Low,
                streamedIntegrations,
                value.LeqSpectrum,
                value.MaxFSpectrum,
                value.RecordingDuration,
                levelerState
            );

            // Awaited inside the try so that worker failures are logged together with the
            // measurement id.
            await _worker.StreamLiveValue(liveValue);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error streaming live value for measurement {id}", currentMeasurementId);
        }

        sw.Stop();
        _logger.LogTrace($"{nameof(StreamLiveValue)} took {{Elapsed}}", sw.Elapsed);
    }

    /// <summary>
    /// Sends a snapshot of the sensor, recording state, measurement identity and remote-control
    /// flag. Fields are null when no sensor or measurement is active. The meter state is cast
    /// directly to the gateway's RecordingState, so the two enums must keep matching underlying
    /// values.
    /// </summary>
    private async Task StreamState()
    {
        try
        {
            StreamedLiveState state = new
            (
                _slm.ActiveSensor?.SerialNumber,
                (RecordingState)_slm.State,
                _slm.CurrentMeasurement?.Id,
                _slm.CurrentMeasurement?.Name,
                _slm.CurrentMeasurement?.EnableCloudUplink,
                _remoteControlEnabled,
                RemoteControlProtocol: MelriNex.SenseGateway.Models.RemoteControl.Protocol
            );
            await _worker.StreamLiveState(state);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error streaming live state");
        }
    }

    /// <summary>
    /// Each recorded interval re-ensures the current measurement is queued. This relies on the
    /// worker ignoring ids already in the queue. Measurements without cloud uplink are skipped.
    /// The measurement is read once, as it may be deactivated while this async void handler runs.
    /// </summary>
    private async void ActivateUploadForMeasurement(object? sender, Models.Interval e)
    {
        var measurement = _slm.CurrentMeasurement;
        if (measurement == null)
        {
            return;
        }

        if (!measurement.EnableCloudUplink)
        {
            return;
        }

        await _worker.EnsureMeasurementInUploadQueue(measurement.Id);
    }

    /// <summary>
    /// The gates are checked in this order: a current measurement must exist (otherwise a warning),
    /// it must have cloud uplink on (otherwise a silent skip), and an API key must be set
    /// (otherwise a warning). Only then is the recording queued under the current measurement's id.
    /// </summary>
    private async Task SyncRecording(Models.Recording recording)
    {
        try
        {
            if (_slm.CurrentMeasurement == null)
            {
                _logger.LogWarning("Unable to sync recording - current measurement is null");
                return;
            }

            if (!_slm.CurrentMeasurement.EnableCloudUplink)
            {
                return;
            }
            if(_apiKey == null)
            {
                _logger.LogWarning(
                    "Skipping cloud sync of recording {RecordingId} for measurement {MeasurementId} - instance is not registered with the cloud.",
                    recording.Id, _slm.CurrentMeasurement.Id);
                return;
            }
            
            await _worker.EnqueueRecordingForSync(_slm.CurrentMeasurement.Id, recording.Id);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error syncing recording {RecordingId}", recording.Id);
        }
    }
    
    /// <summary>
    /// Deletes upload progress for all measurements first, then turns cloud uplink off on each
    /// measurement that had it and saves them one at a time. The API key and the worker are left as
    /// they are. If a save throws partway through, earlier measurements stay updated and later ones
    /// keep the flag.
    /// </summary>
    public async Task RemoveCloudFlagsAndResetState()
    {
        await _uploadProgressStore.DeleteUploadProgressForAllMeasurements();
        // Where is deferred, so the filter runs as the loop enumerates the fetched list.
        var allMeasurements = (await _measurementStore.GetMeasurementsList())
            .Where(m => m.EnableCloudUplink);

        foreach (var measurement in allMeasurements)
        {
            _logger.LogInformation("Unregister instance - disconnect measurement: {MeasurementId}", measurement.Id);
            measurement.EnableCloudUplink = false;
            await _measurementStore.UpdateMeasurement(measurement);
        }
    }

    /// <summary>
    /// Unlike SyncRecording, this does not check EnableCloudUplink; the API key is the only gate.
    /// </summary>
    public async Task SyncMeasurement(MeasurementMeta measurement)
    {
        if (_apiKey == null)
        {
            _logger.LogWarning(
                "Skipping cloud sync for measurement {MeasurementId} - instance is not registered with the cloud.",
                measurement.Id);
            return;
        }

        await _worker.EnqueueMeasurementMetaForSync(measurement.Id);
    }

    /// <summary>
    /// Clears only the stored progress for this measurement. The worker is not called here.
    /// </summary>
    public async Task RemoveMeasurementPendingUplinkItems(Guid measurementId)
    {
        await _uploadProgressStore.DeleteUploadProgressForMeasurement(measurementId);
    }

    /// <summary>
    /// Because this method is not async, a missing key throws InvalidOperationException directly to
    /// the caller before any gateway call, rather than returning a faulted task.
    /// </summary>
    public Task<InstanceInfo> GetInstanceInfo()
    {
        return _senseGatewayClient.GetInstanceInfo(
            _apiKey ?? throw new InvalidOperationException("Unable to get instance info - instance not registered"));
    }
}
