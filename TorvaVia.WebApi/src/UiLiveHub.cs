/*
 * Pushes meter, leveler, sensor, network and remote-control events to websocket clients as JSON
 * messages carrying a type, a sequence number and data. Each connection gets a Client with its own
 * topic set and bounded outgoing queue; Run registers it, a receive loop applies subscribe,
 * unsubscribe and ping messages, and a send loop drains the queue to the socket. Event handlers
 * and Publish go through Broadcast, which picks subscribers under the client lock and serializes
 * into their queues via Enqueue. Subscription and meter changes re-evaluate a sensor preview
 * capture loop and a leveler network watch, each kept running only while some client wants it.
 */
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using TorvaVia.Core;
using TorvaVia.Core.Leveler;
using TorvaVia.Core.LevelerDevice;
using TorvaVia.Core.Meter;
using TorvaVia.Core.Models;
using TorvaVia.Core.Uplink;
using PelroLix.Verification;
using DrabeLix.LevelerInterface;

namespace TorvaVia.WebApi;

/// <summary>
/// Streams meter and leveler events to UI clients over a websocket. Every outgoing
/// message carries an increasing sequence number so clients can detect lost events.
/// </summary>
internal sealed class UiLiveHub : IDisposable
{
    /// <summary>
    /// The twelve topic names a client may subscribe to; any other name in a subscribe message is
    /// skipped, so it neither joins the client's topics nor triggers a snapshot.
    /// </summary>
    public static readonly IReadOnlySet<string> Topics = new HashSet<string>
    {
        UiApiTopics.Meter,
        UiApiTopics.Live,
        UiApiTopics.Interval,
        UiApiTopics.Leveler,
        UiApiTopics.Signature,
        UiApiTopics.Sensor,
        UiApiTopics.Preview,
        UiApiTopics.LevelerLink,
        UiApiTopics.Update,
        UiApiTopics.LevelerDevice,
        UiApiTopics.LevelerNetwork,
        UiApiTopics.RemoteControl
    };

    /// <summary>
    /// Capacity of each client's outgoing queue; with the drop-oldest mode set on the channel, a
    /// slow client loses its oldest pending messages instead of blocking the publishers.
    /// </summary>
    private const int SendQueueLength = 16;

    private readonly ISoundLevelMeter _slm;
    private readonly ILeveler _leveler;
    private readonly ILevelerLink _levelerLink;
    private readonly ILevelerDeviceManager _levelerDevices;
    private readonly IRemoteControl _remoteControl;
    private readonly ILogger<UiLiveHub> _log;
    /// <summary>
    /// One counter shared by all clients, incremented once per message built in Enqueue, so the
    /// numbers a single client sees rise but may skip values used for other clients.
    /// </summary>
    private long _seq;

    public UiLiveHub(
        ISoundLevelMeter slm,
        ILeveler leveler,
        ILevelerLink levelerLink,
        ILevelerDeviceManager levelerDevices,
        IRemoteControl remoteControl,
        SensorPreviewGate previewGate,
        ILogger<UiLiveHub> log)
    {
        // Hands WithoutPreview to the preview gate before any event is wired up.
        previewGate.Register(WithoutPreview);
        _slm = slm;
        _leveler = leveler;
        _levelerLink = levelerLink;
        _levelerDevices = levelerDevices;
        _remoteControl = remoteControl;
        _log = log;
        _slm.OnStarted += OnMeterChanged;
        _slm.OnStopped += OnMeterChanged;
        _slm.OnMeasurementChanged += OnMeterChanged;
        _slm.ActiveSensorChanged += OnMeterChanged;
        // ActiveSensorChanged is wired to two handlers, so a sensor switch refreshes both the
        // "meter" and the "sensor" topics.
        _slm.ActiveSensorChanged += OnSensorChanged;
        _slm.LiveValueReady += OnLiveValue;
        _slm.IntervalRecorded += OnIntervalRecorded;
        _slm.IntervalSignatureCheckFailed += OnSignatureCheckFailed;
        _leveler.Updated += OnLevelerUpdated;
        _levelerLink.StatusChanged += OnLevelerLinkChanged;
        _levelerDevices.ActiveLevelerChanged += OnLevelerDeviceChanged;
        _levelerDevices.EthernetStatusChanged += OnEthernetStatusChanged;
        _levelerDevices.WifiStatusChanged += OnWifiStatusChanged;
        _remoteControl.ActiveChanged += OnRemoteControlChanged;
        _remoteControl.CommandExecuted += OnRemoteCommandExecuted;
    }


    /// <summary>
    /// Detaches every handler attached in the constructor, then releases the network watch and
    /// cancels any running preview loop.
    /// </summary>
    public void Dispose()
    {
        _slm.OnStarted -= OnMeterChanged;
        _slm.OnStopped -= OnMeterChanged;
        _slm.OnMeasurementChanged -= OnMeterChanged;
        _slm.ActiveSensorChanged -= OnMeterChanged;
        _slm.ActiveSensorChanged -= OnSensorChanged;
        _slm.LiveValueReady -= OnLiveValue;
        _slm.IntervalRecorded -= OnIntervalRecorded;
        _slm.IntervalSignatureCheckFailed -= OnSignatureCheckFailed;
        _leveler.Updated -= OnLevelerUpdated;
        _levelerLink.StatusChanged -= OnLevelerLinkChanged;
        _levelerDevices.ActiveLevelerChanged -= OnLevelerDeviceChanged;
        _levelerDevices.EthernetStatusChanged -= OnEthernetStatusChanged;
        _levelerDevices.WifiStatusChanged -= OnWifiStatusChanged;
        _remoteControl.ActiveChanged -= OnRemoteControlChanged;
        _remoteControl.CommandExecuted -= OnRemoteCommandExecuted;
        lock (_levelerWatchLock)
            _levelerWatch?.Dispose();
        _previewCts?.Cancel();
    }

    /// <summary>Number of connected websocket clients.</summary>
    public int ClientCount
    {
        get
        {
            lock (_clientsLock)
                return _clients.Count;
        }
    }

    /// <summary>Meter state as sent with every "meter" event.</summary>
    public MeterDto MeterSnapshot() =>
        new(_slm.State, _slm.CurrentMeasurement?.Id, _slm.ActiveSensor != null);

    /// <summary>
    /// Serves one client: receives subscription messages on the calling thread and
    /// pushes events from a background send loop.
    /// </summary>
    public async Task Run(WebSocket socket, CancellationToken cancellationToken)
    {
        // SendLoop is started before ReceiveLoop so snapshots queued by the first subscribe
        // message are sent while receiving continues.
        var client = new Client(socket);
        lock (_clientsLock)
            _clients.Add(client);
        var send = SendLoop(client, cancellationToken);
        try
        {
            await ReceiveLoop(client, cancellationToken);
        }
        finally
        {
            // Removed before completing the queue, so no broadcast picks this client after its
            // queue is closed; the preview and network watch are re-evaluated without its
            // subscriptions.
            lock (_clientsLock)
                _clients.Remove(client);
            // Recomputes the preview and network watch now that this client's subscriptions no
            // longer count.
            UpdateWatches();
            // Completing the writer ends ReadAllAsync in SendLoop, letting the awaited send task
            // finish; its exceptions are swallowed because the connection is already over.
            client.Queue.Writer.TryComplete();
            try { await send; } catch (Exception) { }
        }
    }

    private async Task ReceiveLoop(Client client, CancellationToken cancellationToken)
    {
        var buffer = new byte[4096];
        // Each pass of the outer loop assembles one text message from one or more frames and hands
        // it to HandleClientMessage.
        while (client.Socket.State == WebSocketState.Open)
        {
            using var message = new MemoryStream();
            WebSocketReceiveResult result;
            do
            {
                result = await client.Socket.ReceiveAsync(buffer, cancellationToken);
                // A close frame is answered with a normal closure of the output side, ending the
                // receive loop and so the client's Run.
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    await client.Socket.CloseOutputAsync(
                        WebSocketCloseStatus.NormalClosure, null, cancellationToken);
                    return;
                }
                message.Write(buffer, 0, result.Count);
            } while (!result.EndOfMessage && message.Length < 64 * 1024);

            HandleClientMessage(client, Encoding.UTF8.GetString(message.ToArray()));
        }
    }

    private void HandleClientMessage(Client client, string text)
    {
        ClientMessage? message;
        try
        {
            // Malformed JSON is dropped silently and the connection stays open; a JSON null leaves
            // message null, which matches no case below.
            message = JsonSerializer.Deserialize<ClientMessage>(text, UiApiJson.Options);
        }
        catch (JsonException)
        {
            return;
        }

        switch (message?.Op)
        {
            case "subscribe":
                // A missing topic list is treated as empty; each known topic is added under the
                // set's lock because broadcasts read it from other threads.
                foreach (var topic in message.Topics ?? [])
                {
                    if (!Topics.Contains(topic))
                        continue;
                    lock (client.Topics)
                        client.Topics.Add(topic);
                    // Sent on every subscribe, including a repeated one, so the client always gets
                    // the current value of the six topics SendSnapshot handles; other topics
                    // deliver data only on their next event.
                    SendSnapshot(client, topic);
                }
                // Spectrum only overwrites the setting when the client sent it; an omitted value
                // keeps the previous choice, which starts as true.
                if (message.Options?.Live?.Spectrum is { } spectrum)
                    client.LiveWithSpectrum = spectrum;
                UpdateWatches();
                break;
            case "unsubscribe":
                lock (client.Topics)
                    foreach (var topic in message.Topics ?? [])
                        client.Topics.Remove(topic);
                UpdateWatches();
                break;
            case "ping":
                // The pong bypasses Enqueue, so it carries no sequence number and does not advance
                // the shared counter.
                client.Queue.Writer.TryWrite(JsonSerializer.Serialize(new { type = "pong" }, UiApiJson.Options));
                break;
        }
    }

    /// <summary>Sends the current value of a topic straight to a newly subscribed client.</summary>
    private void SendSnapshot(Client client, string topic)
    {
        // Only topics with a current state are covered; event-only topics such as live values or
        // intervals fall through and send nothing.
        switch (topic)
        {
            case UiApiTopics.Meter:
                Enqueue(client, topic, MeterSnapshot());
                break;
            case UiApiTopics.Leveler:
                Enqueue(client, topic, UiApiMapping.ToDto(_leveler));
                break;
            case UiApiTopics.Sensor:
                Enqueue(client, topic, SensorSnapshot());
                break;
            case UiApiTopics.LevelerLink:
                Enqueue(client, topic, UiApiEditMapping.ToDto(_levelerLink));
                break;
            case UiApiTopics.LevelerDevice:
                Enqueue(client, topic, LevelerDeviceSnapshot());
                break;
            case UiApiTopics.RemoteControl:
                Enqueue(client, topic, new RemoteControlTopicDto(_remoteControl.Active, null));
                break;
        }
    }

    private object SensorSnapshot() =>
        new { sensor = _slm.ActiveSensor is { } sensor ? UiApiMeasurementMapping.ToDto(sensor) : null };

    private static async Task SendLoop(Client client, CancellationToken cancellationToken)
    {
        try
        {
            await foreach (var json in client.Queue.Reader.ReadAllAsync(cancellationToken))
            {
                // Once the socket leaves the Open state, messages still queued are discarded
                // rather than sent.
                if (client.Socket.State != WebSocketState.Open)
                    break;
                await client.Socket.SendAsync(
                    Encoding.UTF8.GetBytes(json), WebSocketMessageType.Text, true, cancellationToken);
            }
        }
        catch (Exception e) when (e is WebSocketException || e is OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Per-connection state shared between the receive loop, the send loop and broadcasting
    /// threads; Topics is guarded by locking the set itself.
    /// </summary>
    private sealed class Client(WebSocket socket)
    {
        public WebSocket Socket { get; } = socket;
        public HashSet<string> Topics { get; } = new();
        public bool LiveWithSpectrum { get; set; } = true;
        /// <summary>
        /// SingleReader holds because SendLoop is the queue's only consumer; writers are any thread
        /// that enqueues.
        /// </summary>
        public Channel<string> Queue { get; } = Channel.CreateBounded<string>(
            new BoundedChannelOptions(SendQueueLength) { FullMode = BoundedChannelFullMode.DropOldest, SingleReader = true });

        public bool IsSubscribed(string topic)
        {
            lock (Topics)
                return Topics.Contains(topic);
        }
    }

    // --- publishing ---

    /// <summary>Pushes a result event to the clients subscribed to its topic.</summary>
    public void Publish(string topic, object data) => Broadcast(topic, _ => data);

    /// <summary>The active leveler device's details, for the "levelerDevice" snapshot.</summary>
    private object LevelerDeviceSnapshot() =>
        new { device = _levelerDevices.ActiveLevelerInfo is { } info ? UiApiDeviceMapping.ToDetailsDto(info) : null };

    /// <summary>Starts or stops the sensor preview and the network watch to match the subscriptions.</summary>
    private void UpdateWatches()
    {
        UpdatePreview();
        UpdateLevelerWatch();
    }

    private void UpdateLevelerWatch()
    {
        bool wanted;
        // The wish is computed under the client lock, then acted on under the watch lock, so the
        // two locks are never held together here.
        lock (_clientsLock)
            wanted = _clients.Any(c => c.IsSubscribed(UiApiTopics.LevelerNetwork));
        lock (_levelerWatchLock)
        {
            if (wanted && _levelerWatch == null)
                _levelerWatch = _levelerDevices.WatchNetworkStatus();
            else if (!wanted && _levelerWatch != null)
            {
                _levelerWatch.Dispose();
                _levelerWatch = null;
            }
        }
    }

    private void OnLevelerDeviceChanged(object? sender, LevelerDeviceInfo info) =>
        Broadcast(UiApiTopics.LevelerDevice, _ => LevelerDeviceSnapshot());

    private void OnEthernetStatusChanged(object? sender, EthernetStatus status) =>
        Broadcast(UiApiTopics.LevelerNetwork, _ => new { ethernet = UiApiDeviceMapping.ToDto(status) });

    private void OnWifiStatusChanged(object? sender, WifiStatus status) =>
        Broadcast(UiApiTopics.LevelerNetwork, _ => new { wifi = UiApiDeviceMapping.ToDto(status) });

    /// <summary>Sends the payload built for each subscribed client (the payload is per-client
    /// because it depends on client options such as the live-value spectrum flag).</summary>
    private void Broadcast(string topic, Func<Client, object> payload)
    {
        List<Client> subscribers;
        lock (_clientsLock)
            subscribers = _clients.Where(c => c.IsSubscribed(topic)).ToList();
        foreach (var client in subscribers)
            Enqueue(client, topic, payload(client));
    }

    private void Enqueue(Client client, string topic, object data)
    {
        var seq = Interlocked.Increment(ref _seq);
        client.Queue.Writer.TryWrite(
            JsonSerializer.Serialize(new { type = topic, seq, data }, UiApiJson.Options));
    }

    private void OnMeterChanged(object? sender, object? e)
    {
        Broadcast(UiApiTopics.Meter, _ => MeterSnapshot());
        // The preview depends on the meter being stopped with an active sensor, so every meter
        // change re-checks it.
        UpdatePreview();
    }

    private readonly object _clientsLock = new();
    private readonly List<Client> _clients = new();
    private CancellationTokenSource? _previewCts;
    private Task _previewTask = Task.CompletedTask;
    private readonly object _previewLock = new();
    private bool _previewPaused;
    private readonly object _levelerWatchLock = new();
    private IDisposable? _levelerWatch;

    /// <summary>
    /// Runs <paramref name="action"/> while preview ticks are stopped, waits for the
    /// preview capture to actually go idle first (so devices are released), then shows
    /// the preview again afterwards.
    /// </summary>
    public async Task WithoutPreview(Func<Task> action)
    {
        Task previous;
        // Setting the pause flag and cancelling under the lock keeps UpdatePreview from starting a
        // new loop before the action has run.
        lock (_previewLock)
        {
            _previewPaused = true;
            _previewCts?.Cancel();
            previous = _previewTask;
        }
        try
        {
            // Waiting for the last preview task ensures capture has stopped before the action
            // runs.
            await previous;
            await action();
        }
        finally
        {
            // The flag is cleared and the preview re-evaluated even when the action throws, so a
            // failed action does not leave the preview paused.
            lock (_previewLock)
                _previewPaused = false;
            UpdatePreview();
        }
    }

    private void UpdatePreview()
    {
        bool wanted;
        lock (_clientsLock)
            wanted = _clients.Any(c => c.IsSubscribed(UiApiTopics.Preview));
        // The preview runs only while the meter is stopped and has an active sensor, even if
        // clients are subscribed.
        wanted &= _slm.State == RecordingState.Stopped && _slm.ActiveSensor != null;
        lock (_previewLock)
        {
            // A loop counts as running while its token source exists and has not been cancelled;
            // after a cancel a new loop may start at once.
            var running = _previewCts is { IsCancellationRequested: false };
            if (wanted && !running && !_previewPaused)
            {
                var cts = new CancellationTokenSource();
                var previous = _previewTask;
                _previewCts = cts;
                _previewTask = Task.Run(async () =>
                {
                    // Each new loop first awaits the previous task, so two preview captures never
                    // overlap even when a restart follows a cancel immediately.
                    await previous;
                    await PreviewLoop(cts.Token);
                });
            }
            else if (!wanted && running)
                _previewCts!.Cancel();
        }
    }

    private async Task PreviewLoop(CancellationToken cancellationToken)
    {
        try
        {
            await foreach (var tick in _slm.GetPreviewTicks(cancellationToken))
                Broadcast(UiApiTopics.Preview, _ => new PreviewDto(tick.Leq1sA, tick.Leq1sC, tick.Leq1sZ));
        }
        catch (OperationCanceledException) { }
        catch (Exception e)
        {
            // Any other failure is logged and ends this loop.
            _log.LogWarning(e, "Sensor preview failed");
        }
    }

    private void OnLevelerLinkChanged(object? sender, LevelerLinkStatus e)
    {
        Broadcast(UiApiTopics.LevelerLink, _ => UiApiEditMapping.ToDto(_levelerLink));
    }

    private void OnRemoteControlChanged(object? sender, EventArgs e) =>
        Publish(UiApiTopics.RemoteControl, new RemoteControlTopicDto(_remoteControl.Active, null));

    private void OnRemoteCommandExecuted(object? sender, RemoteCommandExecuted e) =>
        Publish(UiApiTopics.RemoteControl, new RemoteControlTopicDto(
            _remoteControl.Active, new RemoteCommandDto(e.Command, e.UserName, e.MeasurementName)));
    private void OnLiveValue(object? sender, LiveValue value)
    {
        LiveValueDto? withSpectrum = null;
        LiveValueDto? withoutSpectrum = null;
        // At most two DTOs are built per live value and reused: for example, three subscribers,
        // two with spectrum and one without, cause exactly two ToDto calls, and none if nobody is
        // subscribed.
        Broadcast(UiApiTopics.Live, c => c.LiveWithSpectrum
            ? withSpectrum ??= UiApiMapping.ToDto(value, true)
            : withoutSpectrum ??= UiApiMapping.ToDto(value, false));
    }

    private void OnIntervalRecorded(object? sender, Interval interval) => Broadcast(UiApiTopics.Interval,
        _ => new IntervalRecordedDto(_slm.CurrentMeasurement?.Id, interval.IntervalTo, interval.SecondsIntegrated));

    private void OnSignatureCheckFailed(object? sender, SingleIntervalVerificationResult result) => Broadcast(
        UiApiTopics.Signature, _ => new SignatureFailureDto(result.SignedWithExpiredCerificate));

    private void OnLevelerUpdated(object? sender, EventArgs e) => Broadcast(UiApiTopics.Leveler, _ => UiApiMapping.ToDto(_leveler));

    private void OnSensorChanged(object? sender, ExtendedSensorInformation? e) => Broadcast(UiApiTopics.Sensor, _ => SensorSnapshot());

    /// <summary>A message received from a client.</summary>
    /// <param name="Op">Operation: subscribe, unsubscribe or ping.</param>
    /// <param name="Topics">Topics to subscribe or unsubscribe.</param>
    /// <param name="Options">Options for the client's subscription.</param>
    private record ClientMessage(string? Op, List<string>? Topics, ClientOptions? Options);

    /// <summary>Per-client options. <paramref name="Live"/> selects the live-value variant
    /// (with or without the spectrum array) broadcast to this client.</summary>
    private record ClientOptions(LiveOptions? Live);

    /// <summary>Options for the "live" topic. <paramref name="Spectrum"/> decides whether live
    /// values include the spectrum; when omitted the client's current setting is kept.</summary>
    private record LiveOptions(bool? Spectrum);
}
