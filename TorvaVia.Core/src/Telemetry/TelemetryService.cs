/*
 * Hosted loop that uploads buffered telemetry through the gateway client and persists the buffer,
 * repeating every 120 seconds. The constructor restores the persisted buffer, bumps the start
 * counter, and subscribes to preference updates and unhandled exceptions; Dispose undoes both
 * subscriptions. ExecuteAsync first makes sure the preferences hold an instance id, generating and
 * saving one if absent, and later updates carrying an id replace it. Entries leave the buffer only
 * after a successful upload, so a failed upload keeps them for the next cycle.
 */
using Microsoft.Extensions.Hosting;
using PelroLix;
using MelriNex.SenseGateway.Client;
using TorvaVia.Core.Preferences;
using ObraTo;

namespace TorvaVia.Core.Telemetry;

internal class TelemetryService : BackgroundService, ITelemetry
{
    private readonly TelemetryBuffer _buffer;
    private readonly ITelemetryStateStore _store;
    private readonly ISenseGatewayClient _senseGatewayClient;
    private readonly IUserPreferencesStore _userPreferencesStore;

    private const int TransmitChunkSize = 50;
    private const int TransmitIntervalSeconds = 120;

    private Guid _instanceId;

    private int _appStartCount;

    public int TelemetryItemsInBuffer => _buffer.Count;

    public DateTimeOffset? LastSucceededUploadAttempt { get; private set; }
    public int? LastSucceededUploadCount { get; private set; }
    public DateTimeOffset? LastFailedUploadAttempt { get; private set; }
    public Exception? LastFailedUploadException { get; private set; }


    public TelemetryService(TelemetryBuffer buffer, ITelemetryStateStore store, ISenseGatewayClient senseGatewayClient, IUserPreferencesStore userPreferencesStore)
    {
        _buffer = buffer;
        _store = store;
        _senseGatewayClient = senseGatewayClient;
        _userPreferencesStore = userPreferencesStore;
        _userPreferencesStore.PreferencesUpdated += UserPreferencesStoreOnPreferencesUpdated;
        AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;

        var state = _store.LoadState();
        _buffer.ResetToState(state.TelemetryBuffer);
        // The incremented count stays in memory until the next SaveState writes it, so each
        // construction adds one start.
        _appStartCount = state.AppStartCounter + 1;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var prefs = await _userPreferencesStore.GetUserPreferences();
        if (prefs.SenseGatewayInstanceId is null)
        {
            prefs.SenseGatewayInstanceId = Guid.NewGuid();
            await _userPreferencesStore.SaveUserPreferences(prefs);
        }

        _instanceId = prefs.SenseGatewayInstanceId!.Value;

        while (!stoppingToken.IsCancellationRequested)
        {
            await TryUpload();
            await SaveState();
            // On shutdown the delay throws TaskCanceledException, which ends ExecuteAsync.
            // Cancellation during an upload or save is not observed until this point.
            await Task.Delay(TimeSpan.FromSeconds(TransmitIntervalSeconds), stoppingToken);
        }
    }

    public void RegisterStartup()
    {
        _buffer.Add(new TelemetryStartup(
            WallClock.Now,
            _appStartCount,
            Environment.MachineName,
            OsFamily.GetCurrentOsFamily(),
            Environment.OSVersion.VersionString,
            Environment.UserName
        ));
    }

    public void TrackMeasurementCount(int measurementsCount)
    {
        _buffer.Add(new TelemetryCountMetric(WallClock.Now, "MeasurementCount", measurementsCount));
    }


    public override void Dispose()
    {
        _userPreferencesStore.PreferencesUpdated -= UserPreferencesStoreOnPreferencesUpdated;
        AppDomain.CurrentDomain.UnhandledException -= OnUnhandledException;
        base.Dispose();
    }

    private void UserPreferencesStoreOnPreferencesUpdated(object? sender, UserPreferences e)
    {
        if (e.SenseGatewayInstanceId is not null)
        {
            _instanceId = e.SenseGatewayInstanceId.Value;
        }
    }

    private void OnUnhandledException(object? _, UnhandledExceptionEventArgs e)
    {
        var ex = e.ExceptionObject as Exception;
        _buffer.Add(new TelemetryLog(
            WallClock.Now,
            "AppDomain",
            TelemetryLogLevel.Critical,
            $"Unhandled exception: {ex?.Message}",
            ex?.GetType().Name,
            ex?.StackTrace,
            "Unhandled exception: {Message}",
            TelemetryCacheLogger.ExceptionMessages(ex)));

        // best-effort — CLR may terminate before this completes
        try
        {
            // The handler is synchronous, so the save is awaited by blocking. Any failure is
            // swallowed because the process may already be terminating.
            SaveState().GetAwaiter().GetResult();
        }
        catch
        {
            // ignored
        }
    }

    private async Task TryUpload()
    {
        // Reads up to the first 50 entries in queue order without removing them.
        var entries = _buffer.Take(TransmitChunkSize).ToList();
        if (entries.Count == 0) return;

        try
        {
            await _senseGatewayClient.UploadTelemetry(
                _instanceId,
                entries,
                DisplayVersion.GetDisplayVersion());

            var maxUploadedId = entries.Max(x => x.Id);
            // Removes by id, not by count. If overflow trimming dropped one of the sent entries
            // during the upload, removing 50 heads would also discard an unsent entry. The loop
            // stops at the first id above the largest uploaded.
            while (_buffer.TryPeek(out var head) && head is not null && head.Id <= maxUploadedId)
            {
                _buffer.TryDequeue(out _);
            }

            LastSucceededUploadAttempt = DateTimeOffset.Now;
            LastSucceededUploadCount = entries.Count;
        }
        catch (Exception ex)
        {
            // The entries stay queued and are resent as part of the next chunk two minutes later.
            LastFailedUploadAttempt = DateTimeOffset.Now;
            LastFailedUploadException = ex;
        }
    }

    public async Task SaveState()
    {
        // Persists a snapshot of whatever is still queued, that is, entries not yet confirmed as
        // uploaded.
        var items = _buffer.ToList();
        await _store.SaveState(new PersistedTelemetryState(_appStartCount, items));
    }
}

public record PersistedTelemetryState(int AppStartCounter, List<TelemetryEntry> TelemetryBuffer);
