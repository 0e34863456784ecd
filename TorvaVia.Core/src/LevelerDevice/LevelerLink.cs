using System.Net;
using Microsoft.Extensions.Logging;
using TorvaVia.Core.Leveler;
using TorvaVia.Core.Meter;
using TorvaVia.Core.Models;
using DrabeLix.LevelerInterface;
using DrabeLix.LevelerInterface.Control;
using DrabeLix.LevelerInterface.Network;

namespace TorvaVia.Core.LevelerDevice
{
    /// <summary>
    /// Drives the connected leveler from the measurement state: meter running drives the leveler,
    /// anything else releases it.
    ///
    /// A dedicated worker loop runs the exchanges one at a time, streaming the live gain reduction
    /// to the leveler and reading the line levels back. With no L1 connected the worker simply
    /// idles - the measurement runs on its own.
    ///
    /// All failures of one cycle are caught and classified into <see cref="LevelerLinkStatus"/> -
    /// the link keeps running and retries.
    /// The channel is disposed only by the worker itself, after the release, since disposing may
    /// block behind a pending read.
    /// </summary>
    internal class LevelerLink : ILevelerLink, IDisposable
    {
        private const string LevelerType = "DrabeLix L1";
        private const int StateDisabled = 0;
        private const int StateMeasurementStopped = 1;
        private const int StateMeasurementInterrupted = 2;
        private const int StateNoReduction = 10;
        private const int StateReduction = 20;
        private const int StatePanic = 21;
        private const int StateBypass = 99;

        private static readonly TimeSpan CycleInterval = TimeSpan.FromSeconds(1);
        private static readonly TimeSpan MaxRetryInterval = TimeSpan.FromSeconds(5);

        // Dependencies
        private readonly ISoundLevelMeter _slm;
        private readonly ILeveler _leveler;
        private readonly ILevelerDeviceManager _devices;
        private readonly ILoggerFactory _loggerFactory;
        private readonly ILogger<LevelerLink> _log;
        private readonly Func<LevelerConnectionSettings, ILevelerControlChannel?> _channelFactory;

        // Worker state
        private readonly SemaphoreSlim _reconfigureLock = new(1, 1);
        private LevelerConnectionSettings _running;
        private string? _runningUsbSerial;
        private CancellationTokenSource? _workerCts;
        private Task? _workerTask;

        /// <summary>
        /// Follows the current measurement's leveler settings and falls back to the defaults while
        /// no measurement is loaded, so IsL1Active and Reconfigure always see a non-null value.
        /// </summary>
        public LevelerConnectionSettings Connection => _slm.CurrentMeasurement?.LevelerConnection ?? LevelerConnectionSettings.Default;
        public bool IsL1Active => Connection.IsL1;
        public LevelerLinkStatus Status { get; private set; } = new(LevelerConnectionType.SenseApi, LevelerLinkState.Inactive);

        public event EventHandler<LevelerLinkStatus>? StatusChanged;

        public LevelerLink(ISoundLevelMeter slm, ILeveler leveler, ILevelerDeviceManager devices, ILoggerFactory loggerFactory)
            : this(slm, leveler, devices, loggerFactory, null)
        {
        }

        /// <summary>
        /// Internal constructor with an injectable channel factory - tests drive the link with a
        /// fake channel instead of a real leveler.
        /// </summary>
        internal LevelerLink(ISoundLevelMeter slm, ILeveler leveler, ILevelerDeviceManager devices, ILoggerFactory loggerFactory,
            Func<LevelerConnectionSettings, ILevelerControlChannel?>? channelFactory)
        {
            _channelFactory = channelFactory ?? CreateChannel;
            _slm = slm;
            _leveler = leveler;
            _devices = devices;
            _loggerFactory = loggerFactory;
            _log = loggerFactory.CreateLogger<LevelerLink>();

            _slm.OnMeasurementChanged += OnMeasurementChanged;
            _devices.ActiveLevelerChanged += OnActiveLevelerChanged;
        }

        /// <summary>
        /// Starts the link per the current effective settings (idle when already running with them).
        /// </summary>
        public Task Initialize() => Reconfigure();

        /// <summary>
        /// Event handlers are async void, so an exception escaping here would go unobserved or tear
        /// down the process; ReconfigureLogged catches and logs everything instead.
        /// </summary>
        private async void OnMeasurementChanged(object? _, MeasurementMeta __) => await ReconfigureLogged();

        private async void OnActiveLevelerChanged(object? _, LevelerDeviceInfo __) => await ReconfigureLogged();

        private async Task ReconfigureLogged()
        {
            try
            {
                await Reconfigure();
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Reconfiguring the leveler link failed");
            }
        }

        public async Task Reconfigure()
        {
            // Measurement changes and device changes can fire together; the lock serialises
            // Reconfigure so two workers never start and StopWorker never races a fresh start.
            await _reconfigureLock.WaitAsync();
            try
            {
                var desired = Connection;
                // The USB serial is only part of the identity for L1Usb. Swapping the plugged-in
                // L1 therefore restarts the worker even when the settings record is unchanged.
                var usbSerial = desired.Type == LevelerConnectionType.L1Usb ? _devices.ActiveLevelerInfo?.SerialNumber : null;
                // Already running with the same settings and device does nothing. A worker that
                // has ended (no host, no device) gets restarted, which is how a later device
                // plug-in is retried.
                if (desired == _running && usbSerial == _runningUsbSerial && (_workerTask is { IsCompleted: false }))
                    return;

                // The old worker is stopped and awaited before the fields change, so its finally
                // block releases and disposes its own channel before a new channel is opened.
                await StopWorker();
                _running = desired;
                _runningUsbSerial = usbSerial;

                if (!desired.IsL1)
                {
                    SetStatus(new LevelerLinkStatus(desired.Type, LevelerLinkState.Inactive));
                    return;
                }

                _log.LogInformation("Leveler link: starting {Type} {Host}", desired.Type, desired.Host);
                _workerCts = new CancellationTokenSource();
                // The token is captured once here; StopWorker later nulls _workerCts, but the
                // running worker keeps its own token.
                _workerTask = Task.Run(() => RunWorker(desired, _workerCts.Token));
            }
            finally
            {
                _reconfigureLock.Release();
            }
        }

        private async Task StopWorker()
        {
            // Nothing to stop on the first call or after a non-L1 setting.
            if (_workerCts == null) return;

            await _workerCts.CancelAsync();
            try
            {
                // Awaiting the worker means its release and dispose have finished; errors are only
                // logged so that stopping itself never throws.
                if (_workerTask != null) await _workerTask;
            }
            catch (Exception ex)
            {
                _log.LogDebug(ex, "Leveler link worker ended with an error");
            }
            _workerCts.Dispose();
            _workerCts = null;
            _workerTask = null;
        }

        private ILevelerControlChannel? CreateChannel(LevelerConnectionSettings settings)
        {
            if (settings.Type == LevelerConnectionType.L1Usb)
            {
                var connection = _devices.ConnectActive();
                // A null return makes RunWorker report NoDevice and end; the next device or
                // measurement change retries.
                if (connection == null) return null;
                // The USB channel wraps the connection so that disposing the channel also closes
                // the connection it was opened with.
                return new OwningUsbChannel(new UsbControlChannel(connection, _loggerFactory.CreateLogger<UsbControlChannel>()), connection);
            }

            var http = new LevelerHttpClient(settings.ToEndpoint(), settings.ApiKey, _loggerFactory.CreateLogger<LevelerHttpClient>());
            return new NetworkControlChannel(http);
        }

        private async Task RunWorker(LevelerConnectionSettings settings, CancellationToken ct)
        {
            if (settings.Type == LevelerConnectionType.L1Network && string.IsNullOrWhiteSpace(settings.Host))
            {
                SetStatus(new LevelerLinkStatus(settings.Type, LevelerLinkState.Error, "No host configured"));
                return;
            }

            var channel = _channelFactory(settings);
            if (channel == null)
            {
                SetStatus(new LevelerLinkStatus(settings.Type, LevelerLinkState.NoDevice, "No DrabeLix L1 on USB"));
                return;
            }

            SetStatus(new LevelerLinkStatus(settings.Type, LevelerLinkState.Connecting, channel.Description));
            var controlling = false;      // currently holding the leveling control
            var failures = 0;             // consecutive failed cycles - drives backoff and recovery
            LevelReading? levels = null;  // line levels from the last exchange
            var firmwareVersion = _devices.ActiveLevelerInfo?.FirmwareVersion;

            try
            {
                while (!ct.IsCancellationRequested)
                {
                    var started = DateTimeOffset.Now;
                    try
                    {
                        // Levels are read explicitly only on the first cycle and after a failure;
                        // otherwise each exchange returns the next reading.
                        levels ??= await channel.ReadLevels(ct);
                        // The levels from the previous exchange are fed to the leveler before the
                        // next command, so the gain reduction sent below is computed from fresh
                        // line levels.
                        _leveler.Level(new List<LineLevel> { ToLineLevel(levels) }, LevelerType, firmwareVersion);

                        // Controlling is cleared only once the release went through; if Exchange
                        // or Release throws, the next cycle or the finally block releases again.
                        var (command, release) = NextCommand(ref controlling);
                        var result = await channel.Exchange(command, ct);
                        if (release)
                        {
                            await channel.Release(ct);
                            controlling = false;
                        }
                        levels = result.Levels;

                        // An empty command asks for no control, so a not-accepted result is
                        // refused only when something was actually commanded.
                        var refused = !command.IsEmpty && !result.Accepted;
                        SetStatus(new LevelerLinkStatus(settings.Type,
                            refused ? LevelerLinkState.ControlledElsewhere : LevelerLinkState.Active,
                            refused ? DescribeController(result.Controller, result.Holder) : channel.Description,
                            result.Controller, result.Holder, DateTimeOffset.Now));
                        if (failures > 0)
                            _log.LogInformation("Leveler link recovered after {Failures} failed cycles", failures);
                        failures = 0;
                    }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested)
                    {
                        return;
                    }
                    catch (Exception ex)
                    {
                        failures++;
                        // A failed exchange may have left the device in any state - re-read after recovery.
                        levels = null;
                        var status = Classify(settings.Type, ex);
                        // Logged only on the first failure of a streak or when the failure kind
                        // changes, so a leveler that stays offline does not log once a second.
                        if (failures == 1 || status.State != Status.State)
                            _log.LogWarning(ex, "Leveler link: {State} {Detail}", status.State, status.Detail);
                        // Keeps the time of the last good exchange, so the status shows how long
                        // ago the link last worked.
                        SetStatus(status with { LastExchange = Status.LastExchange });
                    }

                    // On success the next cycle starts one second after the last one began, e.g. a
                    // 300 ms exchange waits 700 ms. After failures the wait grows 1, 2, 3, 4, 5 s
                    // and then stays at 5 s.
                    var delay = failures == 0
                        ? CycleInterval - (DateTimeOffset.Now - started)
                        : TimeSpan.FromSeconds(Math.Min(MaxRetryInterval.TotalSeconds, failures));
                    if (delay > TimeSpan.Zero)
                    {
                        try
                        {
                            await Task.Delay(delay, ct);
                        }
                        catch (OperationCanceledException)
                        {
                            return;
                        }
                    }
                }
            }
            finally
            {
                // Release is sent only while holding control, so a leveler that was never taken or
                // already handed back is left alone.
                if (controlling)
                {
                    // Shutdown: hand the device back - the meter keeps running without the leveler.
                    try
                    {
                        // The worker token is already cancelled at shutdown, so the release gets
                        // its own 2 s budget; this also bounds how long StopWorker and Dispose can
                        // block.
                        using var releaseCts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                        await channel.Release(releaseCts.Token);
                    }
                    catch (Exception ex)
                    {
                        _log.LogDebug(ex, "Releasing the L1 failed");
                    }
                }
                // Safe HERE: only the worker disposes the channel and it awaits the release first
                // (socket dispose may block behind a pending read).
                await channel.DisposeAsync();
                _log.LogInformation("Leveler link: {Type} stopped", settings.Type);
            }
        }

        /// <summary>
        /// Decides the next exchange command from the current state, setting
        /// <paramref name="controlling"/> on the way (re-take the control when measuring again). The
        /// bool in the result asks for an explicit release right away, after which the caller
        /// clears it.
        /// </summary>
        private (LevelerCommand Command, bool Release) NextCommand(ref bool controlling)
        {
            // Measurement not running → hand the device back to the local controls.
            if (_slm.State == RecordingState.Stopped)
            {
                // Stopped and not controlling sends an empty command, which keeps the levels
                // flowing without claiming the device.
                if (!controlling) return (new LevelerCommand(), false);
                // Sent on the transition to stopped: zero gain and the stopped relay state,
                // followed by an explicit release that clears controlling.
                return (new LevelerCommand(GainReduction: 0f, TorvaViaState: StateMeasurementStopped), true);
            }

            // Any state other than Stopped (running or interrupted) takes control again.
            controlling = true;
            if (_slm.State == RecordingState.Interrupted)
                return (new LevelerCommand(TorvaViaState: StateMeasurementInterrupted), false);

            if (_leveler.Bypass)
                return (new LevelerCommand(Bypass: true, TorvaViaState: StateBypass), false);

            // A missing gain reduction counts as 0 dB, which maps to StateNoReduction unless the
            // leveler is disabled.
            var gr = _leveler.GainReduction ?? 0m;
            var disabled = _leveler.State is Leveler.LevelerState.LevelerDisabled or Leveler.LevelerState.DisabledMissingConfiguration;
            // Priority order: disabled, then no reduction, then panic, then reduction. Panic is
            // reported only while some reduction is active.
            var relay = disabled ? StateDisabled : gr == 0m ? StateNoReduction : _leveler.Panic ? StatePanic : StateReduction;
            return (new LevelerCommand(GainReduction: (float)gr, Bypass: false, TorvaViaState: relay), false);
        }

        private static LineLevel ToLineLevel(LevelReading r) => new((decimal)r.LineA, (decimal)r.LineC, (decimal)r.LineZ);

        private static string DescribeController(LevelerControlSource controller, string? holder)
            => controller switch
            {
                LevelerControlSource.Usb => "Controlled over USB",
                LevelerControlSource.Network => $"Controlled by {holder}",
                _ => "Refused"
            };

        /// <summary>
        /// Classifies a cycle failure into a user-facing status.
        /// </summary>
        private static LevelerLinkStatus Classify(LevelerConnectionType type, Exception ex)
        {
            switch (ex)
            {
                // The lockout case must come before the 401 case, since a locked-out response may
                // also carry 401 and would otherwise show as a wrong key.
                case LevelerApiException { IsLockedOut: true }:
                    return new LevelerLinkStatus(type, LevelerLinkState.Unauthorized, "Locked out after wrong API keys");
                case LevelerApiException { StatusCode: HttpStatusCode.Unauthorized }:
                    return new LevelerLinkStatus(type, LevelerLinkState.Unauthorized, "Wrong or missing API key");
                case LevelerApiException:
                    return new LevelerLinkStatus(type, LevelerLinkState.Error, ex.Message);
                case LevelerCertificateMismatchException m:
                    return new LevelerLinkStatus(type, LevelerLinkState.CertificateMismatch, $"Certificate changed: {m.Actual}");
                // TaskCanceledException reaching this point is not the worker's own cancellation,
                // since that is filtered earlier; it is treated as a network timeout.
                case HttpRequestException or TimeoutException or TaskCanceledException:
                    return new LevelerLinkStatus(type, LevelerLinkState.Unreachable, ex.Message);
                default:
                    return new LevelerLinkStatus(type, LevelerLinkState.Error, ex.Message);
            }
        }

        private void SetStatus(LevelerLinkStatus status)
        {
            // LastExchange changes on every successful cycle; it is left out of the comparison so
            // that listeners are notified only on real state changes.
            var changed = status with { LastExchange = null } != Status with { LastExchange = null };
            Status = status;
            if (changed) StatusChanged?.Invoke(this, status);
        }

        /// <summary>
        /// Dials a leveler over the network and brings back its info + one live reading - nothing is
        /// saved. Providing BOTH confirms the endpoint is an L1 AND serves the API. Throws
        /// <see cref="LevelerApiException"/> / <see cref="LevelerCertificateMismatchException"/> /
        /// <see cref="HttpRequestException"/> unclassified, for the dialog to phrase.
        /// </summary>
        public async Task<NetworkLevelerInfo> TestNetworkConnection(LevelerConnectionSettings settings, CancellationToken cancellationToken = default)
        {
            using var http = new LevelerHttpClient(settings.ToEndpoint(), settings.ApiKey, _loggerFactory.CreateLogger<LevelerHttpClient>());

            var info = await http.GetInfo(cancellationToken);
            await http.GetLevels(cancellationToken);  // proves the API itself, not just /info
            return info;
        }

        /// <summary>
        /// Fills the network-over-USB switch form from the connected leveler: its API key is created
        /// when missing, the hostname and TLS pin are read off the device.
        ///
        /// The returned host is the hostname WITH the local-network suffix (".local").
        /// </summary>
        public async Task<LevelerConnectionSettings> CreateNetworkSettingsFromUsb()
        {
            // Opens a second connection of its own, beside any worker connection, and closes it
            // when this method returns.
            using var connection = _devices.ConnectActive()
                                   ?? throw new InvalidOperationException("No leveler connected");

            var apiKey = await connection.GetApiKey();
            // An empty key means none is set on the device; a new 32-character key is written, and
            // the same key goes into the returned settings.
            if (apiKey.Length == 0)
            {
                apiKey = ObraTo.RandomStringGenerator.GetRandomAlphanumericString(32);
                await connection.SetApiKey(apiKey);
                _log.LogInformation("Set a new API key on the L1 for network leveling");
            }

            var hostname = await connection.GetHostname();
            var tls = await connection.GetTlsConfig();
            return new LevelerConnectionSettings(
                LevelerConnectionType.L1Network,
                hostname.Effective + ".local",
                apiKey,
                tls.Active == TlsMode.Off ? LevelerNetworkSecurity.PlainHttp : LevelerNetworkSecurity.HttpsPinned,
                tls.Active == TlsMode.Off ? null : tls.CertificateSha256);
        }

        public void Dispose()
        {
            _slm.OnMeasurementChanged -= OnMeasurementChanged;
            _devices.ActiveLevelerChanged -= OnActiveLevelerChanged;
            // Blocks until the worker has released and disposed its channel; the 2 s release
            // timeout bounds this wait.
            StopWorker().GetAwaiter().GetResult();
        }

        /// <summary>
        /// An <see cref="ILevelerControlChannel"/> that owns its <see cref="ILevelerConnection"/> -
        /// the factory-created USB channel disposes both when the worker disposes it.
        /// </summary>
        private sealed class OwningUsbChannel : ILevelerControlChannel, IAsyncDisposable
        {
            private readonly UsbControlChannel _inner;
            private readonly ILevelerConnection _connection;

            public OwningUsbChannel(UsbControlChannel inner, ILevelerConnection connection)
            {
                _inner = inner;
                _connection = connection;
            }

            public LevelerChannelKind Kind => _inner.Kind;
            public string Description => _inner.Description;
            public Task<LevelerExchangeResult> Exchange(LevelerCommand command, CancellationToken cancellationToken = default) => _inner.Exchange(command, cancellationToken);
            public Task<LevelReading> ReadLevels(CancellationToken cancellationToken = default) => _inner.ReadLevels(cancellationToken);
            public Task Release(CancellationToken cancellationToken = default) => _inner.Release(cancellationToken);

            public async ValueTask DisposeAsync()
            {
                // The inner channel is disposed before the connection it uses.
                await _inner.DisposeAsync();
                _connection.Dispose();
            }
        }
    }
}
