using System.Net;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using MelriNex.SenseGateway.Client;
using MelriNex.SenseGateway.Models;
using PelroLix;
using TorvaVia.Core.Models;
using ValueWithLimit = MelriNex.SenseGateway.Models.ValueWithLimit;
using ValueProfile = MelriNex.SenseGateway.Models.ValueProfile;
using Recording = TorvaVia.Core.Models.Recording;
using Offsets = MelriNex.SenseGateway.Models.Offsets;
namespace TorvaVia.Core.Uplink;

internal class UplinkWorker : BackgroundService
{
    /// <summary>
    /// 480 intervals or leveling stats go in one request, but only 40 events, so events are sent in
    /// smaller requests.
    /// </summary>
    private const int _intervalUploadChunkSize = 480;

    private const int _levelingStatsChunkSize = 480;

    private const int _eventUploadChunkSize = 40;

    private readonly UplinkStatus _status;

    private readonly ISenseGatewayClient _senseGatewayClient;

    private readonly IUploadProgressStore _uploadProgressStore;

    private readonly IMeasurementStore _measurementStore;

    private readonly IEventStore _eventStore;

    private readonly ILogger<UplinkWorker> _logger;

    private LiveValueHubConnection? _hubConnection;

    private StreamedLiveState? _lastKnownState;

    private readonly TimeSpan _loopDelay = TimeSpan.FromSeconds(10);

    private readonly TimeSpan _periodicStreamStateDelay = TimeSpan.FromSeconds(30);

    private DateTimeOffset? _lastPeriodicLiveState = null;

    private CancellationTokenSource _skipLoopDelayCts = new CancellationTokenSource();

    /// <summary>
    /// This is the pause between chunk uploads. It is settable internally, for example so it can be
    /// shortened.
    /// </summary>
    internal TimeSpan ChunkBackoffTime { get; set; } = TimeSpan.FromMilliseconds(1000);

    public UplinkWorker(
        UplinkStatus status,
        ISenseGatewayClient senseGatewayClient,
        IUploadProgressStore uploadProgressStore,
        IMeasurementStore measurementStore,
        IEventStore eventStore,
        ILogger<UplinkWorker> logger)
    {
        _status = status;
        _senseGatewayClient = senseGatewayClient;
        _uploadProgressStore = uploadProgressStore;
        _measurementStore = measurementStore;
        _eventStore = eventStore;
        _logger = logger;
    }

    internal string? ApiKey { get; set; }

    internal Func<RemoteCommandRequest, Task<RemoteCommandResult>>? RemoteCommandHandler { get; set; }

    internal async Task EnsureMeasurementInUploadQueue(Guid measurementId)
    {
        try
        {
            var uploadProgress = await _uploadProgressStore.GetUploadProgress(measurementId);

            // An existing entry keeps its upload positions. Only measurements with no entry are
            // added, starting from nothing uploaded.
            if(uploadProgress is not null) return;

            uploadProgress = new UploadProgress
            {
                MeasurementId = measurementId,
                LastIntervalUploaded = null,
                MeasurementMetaSyncPending = false,
                LastMeasurementEventIdUploaded = null,
                LastLevelingStatsUploaded = null,
            };
            await _uploadProgressStore.UpsertUploadProgress(uploadProgress);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error while activating upload for measurement {id}", measurementId);
        }
    }

    internal async Task OverwriteLastTransmittedForMeasurement(Guid measurementId, DateTimeOffset? lastIntervalUploaded,
        DateTimeOffset? latestLevelingStatsUploaded, int? latestMeasurementEventId)
    {

        // A missing or an existing entry takes all three cloud positions.
        var uploadProgress = await _uploadProgressStore.GetUploadProgress(measurementId);
        if(uploadProgress is null)
        {
            uploadProgress = new UploadProgress
            {
                MeasurementId = measurementId,
                LastIntervalUploaded = lastIntervalUploaded,
                MeasurementMetaSyncPending = false,
                LastMeasurementEventIdUploaded = latestMeasurementEventId,
                LastLevelingStatsUploaded = latestLevelingStatsUploaded,
            };
        }
        else
        {
            uploadProgress.LastIntervalUploaded = lastIntervalUploaded;
            uploadProgress.LastLevelingStatsUploaded = latestLevelingStatsUploaded;
            uploadProgress.LastMeasurementEventIdUploaded = latestMeasurementEventId;
        }

        await _uploadProgressStore.UpsertUploadProgress(uploadProgress);

        // Cancelling the skip token ends the current loop delay early, so the next upload cycle
        // starts at once from the new position.
        _skipLoopDelayCts.Cancel();
    }

    internal async Task StreamLiveValue(StreamedLiveValue liveValue)
    {
        // Live values are dropped when there is no connection. They are not buffered.
        var hubConnection = _hubConnection;
        if (hubConnection is null)
        {
            return;
        }
        try
        {
            await hubConnection.StreamLiveValue(liveValue);
        }
        catch (Exception e)
        {
            _logger.LogWarning(e, "Unexpected error while streaming live value");
            await DropFailedConnection(hubConnection);
        }
    }

    public async Task StreamLiveState(StreamedLiveState state)
    {
        // The state is kept even while offline, so it can be sent right after reconnecting and
        // repeated periodically.
        _lastKnownState = state;

        var hubConnection = _hubConnection;
        if (hubConnection is null)
        {
            return;
        }
        try
        {
            await hubConnection.StreamLiveState(state);
        }
        catch (Exception e)
        {
            _logger.LogWarning(e, "Unexpected error while streaming live state");
            await DropFailedConnection(hubConnection);
        }
    }

    /// <summary>
    /// Any streaming failure drops the connection. The worker loop then sees Offline and
    /// reconnects. A connection the worker has already let go (on stop) leaves the state as the
    /// worker set it.
    /// </summary>
    private async Task DropFailedConnection(LiveValueHubConnection hubConnection)
    {
        lock (_status)
        {
            if (_hubConnection != hubConnection) return;
            _status.ConnectionState = ConnectionState.Offline;
            _hubConnection = null;
        }
        await hubConnection.DisposeAsync();
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Without an API key the worker never connects and reports Disabled.
        if (string.IsNullOrEmpty(ApiKey))
        {
            _logger.LogError("Unable to start worker without API key! - stopping again");
            _status.ConnectionState = ConnectionState.Disabled;
            return;
        }

        _status.ConnectionState = ConnectionState.Offline;

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                switch (_status.ConnectionState)
                {
                    case ConnectionState.Offline:
                    // After a failed authentication the worker keeps retrying the connection on
                    // every loop with the same key.
                    case ConnectionState.AuthenticationFailed:
                        // A successful connect skips the loop delay, so the first upload cycle
                        // runs at once in the Online state.
                        if (await Connect(stoppingToken))
                        {
                            _logger.LogInformation("Successfully connected to cloud");
                            if (_hubConnection is not null && _lastKnownState != null)
                            {
                                _logger.LogInformation("Streaming last known state: {State}", _lastKnownState);
                                await _hubConnection.StreamLiveState(_lastKnownState);
                            }
                            continue;
                        }
                        break;
                    case ConnectionState.Online:
                        await DoConnectedUploadCycle(stoppingToken);

                        break;
                    default:
                        // Connecting and Disabled are set only inside Connect or outside the loop,
                        // so they should not be seen here.
                        throw new InvalidOperationException("Invalid state in worker loop: " + Enum.GetName(_status.ConnectionState));
                }
                // This runs in every state, but it only streams while Online and at most once
                // every 30 seconds.
                await CheckStreamLiveState();
                using CancellationTokenSource stopOrSkipDelayCts = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken, _skipLoopDelayCts.Token);
                await Task.Delay(_loopDelay, stopOrSkipDelayCts.Token);
            }
            catch (TaskCanceledException)
            {
                // A cancelled token source cannot be reset, so a new one is made for the next
                // delay. This branch also catches cancellation from stoppingToken, and the while
                // condition then ends the loop.
                _skipLoopDelayCts.Dispose();
                _skipLoopDelayCts = new CancellationTokenSource();

                //skip loop delay - restart circle and start
                //upload cycle again
            }
            catch(Exception e)
            {
                _logger.LogError(e, "Failed to run uplink background work");
            }
        }

        // On shutdown the connection is released and the status shows Disabled. The field is
        // cleared first, so a send that fails on this connection cannot set Offline afterwards.
        LiveValueHubConnection? hubConnection;
        lock (_status)
        {
            hubConnection = _hubConnection;
            _hubConnection = null;
        }
        if (hubConnection is not null)
        {
            await hubConnection.DisposeAsync();
        }

        _status.ConnectionState = ConnectionState.Disabled;
    }

    private async Task<bool> Connect(CancellationToken stoppingToken)
    {
        try
        {
            _status.ConnectionState = ConnectionState.Connecting;

            // Any earlier connection is disposed before a new one is built, so only one hub
            // connection is live at a time.
            if (_hubConnection is not null)
            {
                await _hubConnection.DisposeAsync();
            }
            _hubConnection = _senseGatewayClient.BuildHubConnection(ApiKey!);
            // When no handler is set, remote commands get a fixed "remote-control-disabled" error
            // instead of no reply.
            _hubConnection.OnRemoteCommand(request =>
                RemoteCommandHandler?.Invoke(request) ??
                Task.FromResult(RemoteCommandResult.Error("remote-control-disabled", "Remote control is not available.")));

            // A closed connection marks the worker Offline and skips the loop delay, so
            // reconnection starts at once.
            _hubConnection.Closed += _ =>
            {
                _status.ConnectionState = ConnectionState.Offline;
                _skipLoopDelayCts.Cancel(); //cancel cloud delay and retry upload as we have an error that connection was closed
                return Task.CompletedTask;
            };

            await _hubConnection.StartAsync(stoppingToken);
            // Online is set only after StartAsync has completed.
            _status.ConnectionState = ConnectionState.Online;

            return true;
        }
        catch (HttpRequestException e) when (e.StatusCode == HttpStatusCode.Unauthorized)
        {
            _logger.LogWarning("SignalR connect unauthorized: {ExMessage}", e.Message);
            _status.ConnectionState = ConnectionState.AuthenticationFailed;
            if (_hubConnection is not null)
            {
                await _hubConnection.DisposeAsync();
            }
            return false;
        }
        catch (HttpRequestException e)
        {
            _logger.LogWarning("Failed to connect SignalR client: {ExMessage}", e.Message);
            _status.ConnectionState = ConnectionState.Offline;
            if (_hubConnection is not null)
            {
                await _hubConnection.DisposeAsync();
            }
            return false;
        }
        catch (Exception e)
        {
            _logger.LogWarning(e, "Unexpected error while connecting SignalR client");
            _status.ConnectionState = ConnectionState.Offline;
            if (_hubConnection is not null)
            {
                await _hubConnection.DisposeAsync();
            }
            return false;
        }
    }

    internal async Task DoConnectedUploadCycle(CancellationToken stoppingToken)
    {
        var queuedMeasurements = await _uploadProgressStore.GetUploadProgress();
        try
        {
            foreach (var uploadProgress in queuedMeasurements)
            {
                // Measurements refused by the cloud are skipped until their meta is queued again.
                if (uploadProgress.Refused is not null) continue;

                try
                {

                    MeasurementMeta? measurement = null;
                    // The measurement is loaded only when meta or recordings must be synced. Data
                    // uploads need only the progress entry.
                    if (uploadProgress.MeasurementMetaSyncPending || uploadProgress.RecordingsSyncPending.Any())
                    {
                        measurement = await _measurementStore.GetMeasurement(uploadProgress.MeasurementId);
                        if (measurement is null)
                        {
                            _logger.LogError("Unable to sync measurement {Id} - not in store anymore!",
                                uploadProgress.MeasurementId);
                            // Without the measurement, its meta can never be synced, so the
                            // progress entry is dropped for good.
                            await _uploadProgressStore.DeleteUploadProgressForMeasurement(uploadProgress.MeasurementId);
                            continue;
                        }
                    }
                    // A completed measurement has its meta synced only after all its intervals,
                    // events and leveling stats, so the cloud gets the data before the meta that
                    // closes it. An open measurement syncs meta first, so the cloud knows the
                    // measurement before data for it arrives.
                    var syncMetaLast = measurement is not null && measurement.IsCompleted;
                    if (measurement is not null && !syncMetaLast)
                    {
                        await SyncMeta(uploadProgress, measurement);
                    }
                    await UploadPendingIntervals(uploadProgress, stoppingToken);
                    await UploadPendingEvents(uploadProgress, stoppingToken);
                    await UploadPendingLevelingStats(uploadProgress, stoppingToken);
                    if (measurement is not null && syncMetaLast)
                    {
                        await SyncMeta(uploadProgress, measurement);
                    }

                    measurement = null;
                }
                catch (HttpRequestException e) when (e.StatusCode == HttpStatusCode.Unauthorized)
                {
                    // A 401 is rethrown so the outer handler can mark the session as failed and
                    // end the loop over all measurements, instead of moving on to the next
                    // measurement with the same invalid key.
                    throw; //session invalid - continue in outer catch block
                }
                catch (HttpRequestException e) when (CloudRefused(e))
                {
                    _logger.LogWarning(e, "The cloud refused the data of measurement {MeasurementId} ({StatusCode}) - stop uploading it until its meta changes",
                            uploadProgress.MeasurementId, e.StatusCode);
                    // Setting Refused skips this measurement in later cycles until
                    // EnqueueMeasurementMetaForSync clears it. CloudRefused only matches when
                    // StatusCode is set, so the null-forgiving access holds.
                    uploadProgress.Refused = (int)e.StatusCode!.Value;
                    await _uploadProgressStore.UpsertUploadProgress(uploadProgress);
                }
                catch (HttpRequestException e)
                {
                    // Other HTTP failures, such as 5xx or no status code, leave the progress
                    // untouched, so the same data is tried again in the next cycle.
                    _logger.LogInformation(e, "Unable to sync measurement {MeasurementId} - retrying later",
                        uploadProgress.MeasurementId);
                }
                catch (Exception e)
                {
                    // Any other exception removes the progress entry, so this measurement is not
                    // uploaded again unless it is queued anew.
                    _logger.LogError(e, "Unable to sync data - remove status item: {StatusItem}.", uploadProgress);
                    await _uploadProgressStore.DeleteUploadProgressForMeasurement(uploadProgress.MeasurementId);
                }
            }
            return;
        }
        catch (HttpRequestException e) when (e.StatusCode == HttpStatusCode.Unauthorized)
        {
            _logger.LogWarning(e, "Cloud connect unauthorized");
            _status.ConnectionState = ConnectionState.AuthenticationFailed;
            if (_hubConnection is not null)
            {
                await _hubConnection.DisposeAsync();
            }
        }
        catch (Exception e)
        {
            _logger.LogWarning(e, "Failed to connect to the cloud");
            _status.ConnectionState = ConnectionState.Offline;
            if (_hubConnection is not null)
            {
                await _hubConnection.DisposeAsync();
            }
        }
    }

    /// <summary>
    /// A 4xx status other than 401 counts as a refusal of the data itself. For example, 400, 404
    /// and 422 match, while 401, 500 and a missing status do not.
    /// </summary>
    private static bool CloudRefused(HttpRequestException e)
        => e.StatusCode is not null
        && (int)e.StatusCode >= 400 && (int)e.StatusCode < 500 &&
        e.StatusCode != HttpStatusCode.Unauthorized;

    /// <summary>
    /// Only errors that are neither auth failures nor refusals are swallowed inside the chunk
    /// loops. 401 and 4xx errors propagate to DoConnectedUploadCycle.
    /// </summary>
    private static bool Retryable(HttpRequestException e)
        => e.StatusCode != HttpStatusCode.Unauthorized
        && !CloudRefused(e);

    private async Task UploadPendingIntervals(UploadProgress uploadProgress, CancellationToken stoppingToken)
    {
        var pendingIntervals =
            await _measurementStore.GetMeasurementDataAfter(uploadProgress.MeasurementId,
                uploadProgress.LastIntervalUploaded);
        if (!pendingIntervals.Any() )
        {
            _logger.LogDebug("No pending intervals to upload for measurement: {MeasurementId}",
                uploadProgress.MeasurementId);
            return;
        }

        // The status shows the full backlog before the first chunk is sent.
        _status.UpdateStatusEntryIntervalData(uploadProgress.MeasurementId, uploadProgress.LastIntervalUploaded, pendingIntervals.Count);

        var uploadedIntervals = new List<DrabeLix.SensorInterface.Interval>();
        DrabeLix.SensorInterface.Interval? lastSuccessfulUpload = null;

        // When offline or without a key, nothing is sent, but the status below still reports the
        // backlog.
        if (_status.ConnectionState == ConnectionState.Online && ApiKey != null)
        {
            try
            {
                // Sorting by IntervalTo makes the last item of each chunk the newest one sent, so
                // its IntervalTo is a valid resume point for GetMeasurementDataAfter.
                foreach (var intervalsChunk in pendingIntervals.OrderBy(interval => interval.IntervalTo).Chunk(_intervalUploadChunkSize))
                {
                    var senseGatewayIntervals = intervalsChunk
                        .Select(interval => interval.ToSenseGatewayModel());

                    await _senseGatewayClient.UploadIntervals(ApiKey, senseGatewayIntervals, uploadProgress.MeasurementId);

                    lastSuccessfulUpload = intervalsChunk.Last();
                    uploadedIntervals.AddRange(intervalsChunk);
                    var pending = pendingIntervals.Count - uploadedIntervals.Count;
                    _status.UpdateStatusEntryIntervalData(uploadProgress.MeasurementId, lastSuccessfulUpload?.IntervalTo, pending);
                    _logger.LogInformation("Upload success: {ChunkItems} intervals for measurement {MeasurementId} - pending: {Pending}", intervalsChunk.Length, uploadProgress.MeasurementId, pending);
                    if (pending > 0)
                    {
                        // The backoff runs only between chunks, never after the last one. Shutdown
                        // cancels it, and the resulting exception is caught by the generic handler
                        // in this method.
                        await Task.Delay(ChunkBackoffTime, stoppingToken);
                    }
                }

            }
            catch (HttpRequestException e) when (Retryable(e))
            {
                _logger.LogInformation(e, "Failed to upload intervals for measurement {id} - HTTP request issue. Retrying later...", uploadProgress.MeasurementId);
            }
            catch (Exception e) when (e is not HttpRequestException)
            {
                _logger.LogError(e, "Failed to upload intervals for measurement {id}", uploadProgress.MeasurementId);
            }
        }

        // Progress is saved up to the last chunk that succeeded, even after a later chunk fails.
        // With 1000 pending intervals and a failure on the third chunk of 480, the position
        // becomes the IntervalTo of item 960 and 40 remain.
        if (lastSuccessfulUpload is not null)
        {
            uploadProgress.LastIntervalUploaded = lastSuccessfulUpload.IntervalTo;
            await _uploadProgressStore.UpsertUploadProgress(uploadProgress);
        }

        _status.UpdateStatusEntryIntervalData(uploadProgress.MeasurementId, lastSuccessfulUpload?.IntervalTo, pendingIntervals.Count - uploadedIntervals.Count);
    }

    private async Task UploadPendingEvents(UploadProgress uploadProgress, CancellationToken stoppingToken)
    {
        var pendingEvents =
            await _eventStore.GetEventsAfter(uploadProgress.MeasurementId,
                uploadProgress.LastMeasurementEventIdUploaded);
        if (!pendingEvents.Any())
        {
            _logger.LogDebug("No pending events to upload for measurement: {MeasurementId}",
                uploadProgress.MeasurementId);
            return;
        }

        _status.UpdateStatusEntryEventsData(uploadProgress.MeasurementId, uploadProgress.LastMeasurementEventIdUploaded, pendingEvents.Count);

        var uploadedEvents = new List<PelroLix.Event>();
        PelroLix.Event? lastSuccessfulUpload = null;

        if (_status.ConnectionState == ConnectionState.Online && ApiKey != null)
        {
            try
            {
                // Sorting by event id makes the last event of each chunk the highest uploaded id.
                // That id becomes the resume point.
                foreach (var eventsChunk in pendingEvents.OrderBy(evt => evt.MeasurementEventId).Chunk(_eventUploadChunkSize))
                {
                    var senseGatewayEvents = eventsChunk
                        .Select(e => e.ToSenseGatewayModel());

                    await _senseGatewayClient.UploadEvents(ApiKey, senseGatewayEvents, uploadProgress.MeasurementId);

                    lastSuccessfulUpload = eventsChunk.Last();
                    uploadedEvents.AddRange(eventsChunk);
                    var pending = pendingEvents.Count - uploadedEvents.Count;
                    _status.UpdateStatusEntryEventsData(uploadProgress.MeasurementId, lastSuccessfulUpload?.MeasurementEventId, pending);
                    _logger.LogInformation("Upload success: {ChunkItems} events for measurement {MeasurementId} - pending: {Pending}", eventsChunk.Length, uploadProgress.MeasurementId, pending);
                    if (pending > 0)
                    {
                        await Task.Delay(ChunkBackoffTime, stoppingToken);
                    }
                }
            }
            catch (HttpRequestException e) when (Retryable(e))
            {
                _logger.LogInformation(e, "Failed to upload events for measurement {id} - HTTP request issue. Retrying later...", uploadProgress.MeasurementId);
            }
            catch (Exception e) when (e is not HttpRequestException)
            {
                _logger.LogError(e, "Failed to upload events for measurement {id}", uploadProgress.MeasurementId);
            }
        }

        if (lastSuccessfulUpload is not null)
        {
            uploadProgress.LastMeasurementEventIdUploaded = lastSuccessfulUpload.MeasurementEventId;
            await _uploadProgressStore.UpsertUploadProgress(uploadProgress);
        }

        _status.UpdateStatusEntryEventsData(uploadProgress.MeasurementId, lastSuccessfulUpload?.MeasurementEventId, pendingEvents.Count - uploadedEvents.Count);
    }

    private async Task UploadPendingLevelingStats(UploadProgress uploadProgress, CancellationToken stoppingToken)
    {
        var pendingStats =
            await _measurementStore.GetLevelingStatisticsAfter(uploadProgress.MeasurementId,
                uploadProgress.LastLevelingStatsUploaded);
        // Unlike intervals and events, this store result is checked for null as well as for empty.
        if (pendingStats is null || !pendingStats.Any() )
        {
            _logger.LogDebug("No pending leveling stats to upload for measurement: {MeasurementId}",
                uploadProgress.MeasurementId);
            return;
        }

        _status.UpdateStatusEntryLevelingStatsData(uploadProgress.MeasurementId, uploadProgress.LastLevelingStatsUploaded, pendingStats.Count);

        var uploadedStats = new List<PelroLix.LevelingStatistics>();
        PelroLix.LevelingStatistics? lastSuccessfulUpload = null;

        if (_status.ConnectionState == ConnectionState.Online && ApiKey != null)
        {
            try
            {
                // Sorting by StatisticsTo keeps the stored resume point equal to the newest
                // uploaded statistics.
                foreach (var statsChunk in pendingStats.OrderBy(stats => stats.StatisticsTo).Chunk(_levelingStatsChunkSize))
                {
                    await _senseGatewayClient.UploadLevelingStats(ApiKey, statsChunk, uploadProgress.MeasurementId);

                    lastSuccessfulUpload = statsChunk.Last();
                    uploadedStats.AddRange(statsChunk);
                    var pending = pendingStats.Count - uploadedStats.Count;
                    _status.UpdateStatusEntryLevelingStatsData(uploadProgress.MeasurementId, lastSuccessfulUpload?.StatisticsTo, pending);
                    _logger.LogInformation("Upload success: {ChunkItems} leveling stats for measurement {MeasurementId} - pending: {Pending}", statsChunk.Length, uploadProgress.MeasurementId, pending);
                    if (pending > 0)
                    {
                        await Task.Delay(ChunkBackoffTime, stoppingToken);
                    }
                }
            }
            catch (HttpRequestException e) when (Retryable(e))
            {
                _logger.LogInformation(e, "Failed to upload leveling stats for measurement {id} - HTTP request issue. Retrying later...", uploadProgress.MeasurementId);
            }
            catch (Exception e) when (e is not HttpRequestException)
            {
                _logger.LogError(e, "Failed to upload leveling stats for measurement {id}", uploadProgress.MeasurementId);
            }
        }

        if (lastSuccessfulUpload is not null)
        {
            uploadProgress.LastLevelingStatsUploaded = lastSuccessfulUpload.StatisticsTo;
            await _uploadProgressStore.UpsertUploadProgress(uploadProgress);
        }

        _status.UpdateStatusEntryLevelingStatsData(uploadProgress.MeasurementId, lastSuccessfulUpload?.StatisticsTo, pendingStats.Count - uploadedStats.Count);
    }

    private async Task SyncMeta(UploadProgress uploadProgress, MeasurementMeta measurement)
    {
        if (uploadProgress.MeasurementMetaSyncPending)
        {
            await SyncMeasurementMeta(uploadProgress, measurement);
        }
        // ToList copies the set first, because SyncRecordingMeta removes ids from it during the
        // loop.
        foreach (var recordingId in uploadProgress.RecordingsSyncPending.ToList())
        {
            await SyncRecordingMeta(uploadProgress, measurement, recordingId);
        }
    }

    private async Task SyncMeasurementMeta(UploadProgress uploadProgress, MeasurementMeta measurement)
    {
        // This throws if the key is missing. The generic catch in the cycle then removes the
        // progress entry.
        ArgumentException.ThrowIfNullOrWhiteSpace(ApiKey, nameof(ApiKey));

        _logger.LogInformation("Full Sync for measurement {Id} pending - do full sync", uploadProgress.MeasurementId);
        var measurementMetadata = CreateSenseMeasurementCloudRelevantMetadata(measurement, measurement.Recordings);

        var syncResult = await _senseGatewayClient.SyncMeasurementMeta(ApiKey, measurementMetadata);
        // The cloud reports what it already holds, and the local upload position moves to that
        // point. Data uploads then resume from the cloud's state, not from the station's last
        // record.
        await OverwriteLastTransmittedForMeasurement(measurement.Id, syncResult.LatestCloudIntervalTo, syncResult.LatestCloudLevelingStatsTo, syncResult.LatestCloudMeasurementEventId);
        // The cycle's own entry takes the same positions, so the upsert below keeps them and the
        // data uploads of this cycle start there.
        uploadProgress.LastIntervalUploaded = syncResult.LatestCloudIntervalTo;
        uploadProgress.LastLevelingStatsUploaded = syncResult.LatestCloudLevelingStatsTo;
        uploadProgress.LastMeasurementEventIdUploaded = syncResult.LatestCloudMeasurementEventId;
        // The pending flag is cleared only after the cloud sync and the position overwrite have
        // both succeeded.
        uploadProgress.MeasurementMetaSyncPending = false;
        await _uploadProgressStore.UpsertUploadProgress(uploadProgress);

        _status.UpdateStatusEntryMeta(uploadProgress.MeasurementId, measurementMetaSyncPending: false);
    }

    private async Task SyncRecordingMeta(UploadProgress uploadProgress, MeasurementMeta measurement, Guid recordingId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(ApiKey, nameof(ApiKey));
        // Single throws if the recording id is not in the measurement. The resulting exception
        // reaches the generic catch in DoConnectedUploadCycle, which deletes the progress entry.
        var recording = measurement.Recordings.Single(r => r.Id == recordingId);
        var singleRecordingMetadata = CreateSenseMeasurementCloudRelevantMetadata(measurement, [recording]);
        var syncResult = await _senseGatewayClient.SyncMeasurementMeta(ApiKey,
            singleRecordingMetadata);
        await OverwriteLastTransmittedForMeasurement(measurement.Id, syncResult.LatestCloudIntervalTo, syncResult.LatestCloudLevelingStatsTo, syncResult.LatestCloudMeasurementEventId);
        uploadProgress.LastIntervalUploaded = syncResult.LatestCloudIntervalTo;
        uploadProgress.LastLevelingStatsUploaded = syncResult.LatestCloudLevelingStatsTo;
        uploadProgress.LastMeasurementEventIdUploaded = syncResult.LatestCloudMeasurementEventId;
        // The id is removed only after the cloud has accepted the sync. If the call fails, the
        // recording stays pending for the next cycle.
        uploadProgress.RecordingsSyncPending.Remove(recordingId);
        await _uploadProgressStore.UpsertUploadProgress(uploadProgress);

        _status.UpdateStatusEntryMeta(uploadProgress.MeasurementId, recordingMetaSyncsPending: uploadProgress.RecordingsSyncPending.Count);
    }

    private async Task CheckStreamLiveState()
    {
        if (_lastKnownState == null)
            return;

        if (_lastPeriodicLiveState is not null)
        {
            // Periodic streaming uses local wall-clock time. A clock jump can shorten or lengthen
            // the 30-second gap.
            var span = DateTimeOffset.Now.Subtract(_lastPeriodicLiveState.Value);
            if (span < _periodicStreamStateDelay)
                return;
        }

        if (_status.ConnectionState == ConnectionState.Online && ApiKey != null)
        {
            try
            {
                _logger.LogDebug("Streaming periodic live state (_lastKnownState)");
                await StreamLiveState(_lastKnownState);
                // The timestamp is set only after the call returns, so the next periodic send
                // waits 30 seconds from here.
                _lastPeriodicLiveState = DateTimeOffset.Now;
            }
            catch (Exception e)
            {
                //we do not handle errors here, pause streaming if connection is lost
                //as live state must not be stored if not streamed
                _logger.LogWarning(e, "Failed to stream live state - disconnect client");
                _status.ConnectionState = ConnectionState.Offline;
                if (_hubConnection is not null)
                {
                    await _hubConnection.DisposeAsync();
                }
            }
        }
    }

    public async Task EnqueueMeasurementMetaForSync(Guid measurementId)
    {
        var uploadProgress = await _uploadProgressStore.GetUploadProgress(measurementId);

        if(uploadProgress is null)
        {
            uploadProgress = new UploadProgress()
            {
                MeasurementId = measurementId,
                LastIntervalUploaded = null,
                MeasurementMetaSyncPending = true,
                LastMeasurementEventIdUploaded = null,
                LastLevelingStatsUploaded = null,
            };
        }
        else
        {
            uploadProgress.MeasurementMetaSyncPending = true;
            //Reset, since the user may have corrected the error
            uploadProgress.Refused = null;
        }
        await _uploadProgressStore.UpsertUploadProgress(uploadProgress);

        _status.UpdateStatusEntryMeta(measurementId, measurementMetaSyncPending: true);
    }

    public async Task EnqueueRecordingForSync(Guid measurementId, Guid recordingId)
    {
        var uploadProgress = await _uploadProgressStore.GetUploadProgress(measurementId);

        if (uploadProgress is null)
        {
            uploadProgress = new UploadProgress()
            {
                MeasurementId = measurementId,
                LastIntervalUploaded = null,
                MeasurementMetaSyncPending = false,
                LastMeasurementEventIdUploaded = null,
                LastLevelingStatsUploaded = null,
            };
        }

        // Duplicate ids are ignored, so enqueueing the same recording twice syncs it only once.
        if (!uploadProgress.RecordingsSyncPending.Contains(recordingId))
        {
            uploadProgress.RecordingsSyncPending.Add(recordingId);
        }
        await _uploadProgressStore.UpsertUploadProgress(uploadProgress);

        _status.UpdateStatusEntryMeta(measurementId, recordingMetaSyncsPending: uploadProgress.RecordingsSyncPending.Count);
    }

    private static string GetCurrentIanaTimezone()
    {
        var timeZone = TimeZoneInfo.Local;

        // On Linux the local zone already has an IANA id. On Windows the id is converted. If
        // neither works, the throw fails the metadata sync.
        if (timeZone.HasIanaId)
        {
            return timeZone.Id;
        }

        if (TimeZoneInfo.TryConvertWindowsIdToIanaId(timeZone.Id, out string? ianaId))
        {
            return ianaId;
        }

        throw new TimeZoneNotFoundException($"No IANA time zone found for {timeZone.Id}.");
    }

    /// <summary>
    /// Recording, completion and interval times have nanoseconds removed before they are sent. The
    /// excluded ranges are passed as they are.
    /// </summary>
    private static SenseMeasurementCloudRelevantMetadata CreateSenseMeasurementCloudRelevantMetadata(
        MeasurementMeta measurement, IEnumerable<Recording> recordings) =>
        new(
            Id: measurement.Id,
            Name: measurement.Name ?? string.Empty,
            DayBoundary: measurement.DayBoundary,
            IanaTimezone: GetCurrentIanaTimezone(),
            Recordings: recordings.Select(r => new MelriNex.SenseGateway.Models.Recording(
                    r.Id,
                    r.From.RemoveNanoseconds(),
                    r.To?.RemoveNanoseconds(),
                    new Offsets(r.Offsets.DbA, r.Offsets.DbC, r.Offsets.DbZ),
                    r.SensorSysInfo.SerialNumber,
                    r.GetSensorCertificate()?.ExportCertificatePem()
                )).ToList(),
            CompletionDate: measurement.CompletionDate.RemoveNanoseconds(),
            ValueProfile: measurement.ValueProfile is null
                ? null
                : new ValueProfile(measurement.ValueProfile.Values.Select(v => new ValueWithLimit(v.ValueSpec, v.UpperLimit, v.UpperWarning, v.UpperNotification)).ToList()),
            ExcludedRanges: measurement.ExcludedRanges.Select(r => new ExcludedRangeModel(r.Id, r.From, r.To, r.Comment)).ToList()
            );
}
