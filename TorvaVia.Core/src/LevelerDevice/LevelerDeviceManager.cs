/*
 * Tracks which discovered leveler is active and forwards configuration calls to it. Initialize and
 * the discovery connect and disconnect events all go through SetActiveLevelerFromDiscovered, which
 * picks the last discovered leveler, loads its info with retries, and only then publishes it and
 * raises ActiveLevelerChanged. Each configuration getter or setter opens its own short-lived
 * connection to the active leveler and disposes it after the call. Network status events come from
 * one shared connection that the first watcher opens, the last watcher closes, and a change of
 * active leveler rebuilds while watchers remain.
 */
using DrabeLix.LevelerInterface;
using Microsoft.Extensions.Logging;

namespace TorvaVia.Core.LevelerDevice;

internal class LevelerDeviceManager : ILevelerDeviceManager, IDisposable
{
    private readonly ILevelerDiscovery _discovery;
    private readonly ILogger<LevelerDeviceManager> _log;

    /// <summary>
    /// Assigned together with _activeDiscoveredLeveler, and only once device info has loaded; null
    /// means no active leveler, which is what IsConnected reports.
    /// </summary>
    public LevelerDeviceInfo ActiveLevelerInfo { get; private set; }
    /// <summary>
    /// The discovery entry that connections are opened against; disconnect events are compared with
    /// it to tell whether the active leveler left.
    /// </summary>
    private DiscoveredLeveler _activeDiscoveredLeveler = null;
    /// <summary>
    /// Discovery events and Initialize update the active leveler one at a time, so a slower load
    /// cannot overwrite a newer selection.
    /// </summary>
    private readonly SemaphoreSlim _activeLevelerLock = new(1, 1);
    public bool IsConnected => ActiveLevelerInfo is not null;

    public event EventHandler<LevelerDeviceInfo> ActiveLevelerChanged;
    public event EventHandler<EthernetStatus> EthernetStatusChanged;
    public event EventHandler<WifiStatus> WifiStatusChanged;

    /// <summary>
    /// Guards _statusWatchers and _statusConnection, so that opening, closing and rebinding the
    /// shared status connection never interleave.
    /// </summary>
    private readonly Lock _statusLock = new();
    /// <summary>
    /// Number of outstanding StatusWatch handles; the status connection is kept open only while
    /// this is above zero and a leveler is active.
    /// </summary>
    private int _statusWatchers;
    private ILevelerConnection _statusConnection;

    public LevelerDeviceManager(ILevelerDiscovery discovery, ILogger<LevelerDeviceManager> log)
    {
        _discovery = discovery;
        _log = log;
        // These handlers are removed again in Dispose.
        _discovery.LevelerConnected += DiscoveryOnLevelerConnected;
        _discovery.LevelerDisconnected += DiscoveryOnLevelerDisconnected;
    }

    /// <summary>
    /// Awaits USB setup before the first selection; after that, the discovery events subscribed in
    /// the constructor keep the selection current.
    /// </summary>
    public async Task Initialize()
    {
        await _discovery.InitializeUSBSupport();
        await SetActiveLevelerFromDiscovered();
    }


    
    
    /// <summary>
    /// Opens a fresh connection for just this call and disposes it once the awaited result returns;
    /// the other getters and setters follow the same pattern.
    /// </summary>
    public async Task<EthernetConfig> GetNetworkConfig()
    {
        if (_activeDiscoveredLeveler is null)
            throw new InvalidOperationException("No leveler connected");

        using var connection = _discovery.Connect(_activeDiscoveredLeveler);
        return await connection.GetNetworkConfig();
    }

    public async Task SetNetworkConfig(EthernetConfig config)
    {
        if (_activeDiscoveredLeveler is null)
            throw new InvalidOperationException("No leveler connected");

        using var connection = _discovery.Connect(_activeDiscoveredLeveler);
        await connection.SetNetworkConfig(config);
    }

    public async Task<WifiConfig> GetWifiConfig()
    {
        if (_activeDiscoveredLeveler is null)
            throw new InvalidOperationException("No leveler connected");

        using var connection = _discovery.Connect(_activeDiscoveredLeveler);
        return await connection.GetWifiConfig();
    }

    public async Task SetWifiConfig(WifiConfig config)
    {
        if (_activeDiscoveredLeveler is null)
            throw new InvalidOperationException("No leveler connected");

        using var connection = _discovery.Connect(_activeDiscoveredLeveler);
        await connection.SetWifiConfig(config);
    }

    public async Task<EthernetStatus> GetEthernetStatus()
    {
        if (_activeDiscoveredLeveler is null)
            throw new InvalidOperationException("No leveler connected");

        using var connection = _discovery.Connect(_activeDiscoveredLeveler);
        return await connection.GetEthernetStatus();
    }

    public async Task<WifiStatus> GetWifiStatus()
    {
        if (_activeDiscoveredLeveler is null)
            throw new InvalidOperationException("No leveler connected");

        using var connection = _discovery.Connect(_activeDiscoveredLeveler);
        return await connection.GetWifiStatus();
    }

    /// <summary>
    /// Reference counted: with two watchers the count is 2, disposing one leaves 1 and the
    /// connection open, and disposing the second drops it to 0 and closes the connection.
    /// </summary>
    public IDisposable WatchNetworkStatus()
    {
        using (_statusLock.EnterScope())
        {
            if (_statusWatchers++ == 0)
                OpenStatusConnection();
        }
        // The caller must dispose the returned handle to release its share of the status
        // connection.
        return new StatusWatch(this);
    }

    private void ReleaseStatusWatch()
    {
        using var scope = _statusLock.EnterScope();
        if (--_statusWatchers == 0)
            CloseStatusConnection();
    }

    /// <summary>
    /// Called after the active leveler changes, so that status events come from the new device; it
    /// reconnects only if someone is still watching.
    /// </summary>
    private void RebindStatusConnection()
    {
        using var scope = _statusLock.EnterScope();
        CloseStatusConnection();
        if (_statusWatchers > 0)
            OpenStatusConnection();
    }

    /// <summary>
    /// Callers must hold _statusLock. With no active leveler it does nothing, and a failed connect
    /// is logged and leaves _statusConnection null, so watchers get no events until the next
    /// rebind.
    /// </summary>
    private void OpenStatusConnection()
    {
        if (_activeDiscoveredLeveler is null)
            return;

        try
        {
            var connection = _discovery.Connect(_activeDiscoveredLeveler);
            connection.EthernetStatusChanged += OnEthernetStatusChanged;
            connection.WifiStatusChanged += OnWifiStatusChanged;
            // The connection is stored only after both handlers are attached.
            _statusConnection = connection;
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Unable to open leveler connection for network status");
        }
    }

    private void CloseStatusConnection()
    {
        if (_statusConnection is null)
            return;

        // The handlers are detached before Dispose, so late events from the old connection are not
        // forwarded.
        _statusConnection.EthernetStatusChanged -= OnEthernetStatusChanged;
        _statusConnection.WifiStatusChanged -= OnWifiStatusChanged;
        try
        {
            _statusConnection.Dispose();
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "Disposing leveler status connection failed");
        }
        // Cleared even when Dispose threw, so the next open starts from a clean state.
        _statusConnection = null;
    }

    /// <summary>
    /// Re-raised with the manager as sender, so subscribers stay attached across rebinds of the
    /// underlying connection.
    /// </summary>
    private void OnEthernetStatusChanged(object sender, EthernetStatus status)
        => EthernetStatusChanged?.Invoke(this, status);

    private void OnWifiStatusChanged(object sender, WifiStatus status)
        => WifiStatusChanged?.Invoke(this, status);

    /// <summary>
    /// Copies the field once so that the null check and Connect use the same leveler. Returns null
    /// when none is active, and the caller owns and must dispose the connection.
    /// </summary>
    public ILevelerConnection ConnectActive()
    {
        var leveler = _activeDiscoveredLeveler;
        if (leveler is null)
            return null;

        return _discovery.Connect(leveler);
    }

    /// <summary>
    /// All four reads share one connection and run one after another.
    /// </summary>
    public async Task<LevelerNetworkApiConfig> GetNetworkApiConfig()
    {
        using var connection = ConnectOrThrow();
        var hostname = await connection.GetHostname();
        var apiKey = await connection.GetApiKey();
        var adminPasswordSet = await connection.GetAdminPasswordSet();
        var tls = await connection.GetTlsConfig();
        return new LevelerNetworkApiConfig(hostname, apiKey, adminPasswordSet, tls);
    }

    public async Task SetHostname(string hostname)
    {
        using var connection = ConnectOrThrow();
        await connection.SetHostname(hostname);
    }

    public async Task SetApiKey(string apiKey)
    {
        using var connection = ConnectOrThrow();
        await connection.SetApiKey(apiKey);
    }

    public async Task SetAdminPassword(string password)
    {
        using var connection = ConnectOrThrow();
        await connection.SetAdminPassword(password);
    }

    public async Task SetTlsMode(TlsMode mode)
    {
        using var connection = ConnectOrThrow();
        await connection.SetTlsMode(mode);
    }

    public async Task<string> RegenerateCertificate()
    {
        using var connection = ConnectOrThrow();
        return await connection.RegenerateCertificate();
    }

    private ILevelerConnection ConnectOrThrow()
        => ConnectActive() ?? throw new InvalidOperationException("No leveler connected");


    /// <summary>
    /// As an async void handler it has no awaiting caller, so every exception is caught and logged
    /// here rather than escaping.
    /// </summary>
    private async void DiscoveryOnLevelerConnected(object sender, DiscoveredLeveler leveler)
    {
        try
        {
            await SetActiveLevelerFromDiscovered();
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Processing {Event} failed", nameof(DiscoveryOnLevelerConnected));
        }
    }

    private async void DiscoveryOnLevelerDisconnected(object sender, DiscoveredLeveler leveler)
    {
        try
        {
            // Disconnects of levelers other than the active one are ignored.
            if (leveler == _activeDiscoveredLeveler)
            {
                _log.LogInformation("Active Leveler disconnected.");
                await SetActiveLevelerFromDiscovered();
            }
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Processing {Event} failed", nameof(DiscoveryOnLevelerDisconnected));
        }
    }

    /// <summary>
    /// The semaphore lets only one selection run at a time, including across the awaited info load,
    /// so a slower load cannot overwrite a newer selection.
    /// </summary>
    private async Task SetActiveLevelerFromDiscovered()
    {
        await _activeLevelerLock.WaitAsync();
        try
        {
            // The last entry wins: with levelers A and then B listed, B becomes active.
            var newActiveDiscovered = _discovery.DiscoveredLevelers.LastOrDefault();
            if (newActiveDiscovered != _activeDiscoveredLeveler)
            {
                if (newActiveDiscovered is not null)
                {
                    var deviceInfo = await LoadLevelerInfoWithRetry(newActiveDiscovered);
                    // When info cannot be loaded after the retries, the previous selection stays
                    // unchanged and no event is raised.
                    if (deviceInfo is null)
                        return;
                
                    _log.LogInformation("Active leveler changed! Using: {LevelerSn} on port {LevelerPort}",
                        newActiveDiscovered.SerialNumber, newActiveDiscovered.SerialPort);
                
                    // The fields are updated before the rebind so that OpenStatusConnection
                    // connects to the new leveler, and the event fires last, once the state is
                    // consistent.
                    ActiveLevelerInfo = deviceInfo;
                    _activeDiscoveredLeveler = newActiveDiscovered;
                    RebindStatusConnection();
                    ActiveLevelerChanged?.Invoke(this, deviceInfo);
                }
                else
                {
                    _log.LogInformation("Active leveler set to null. No leveler found.");
                    ActiveLevelerInfo = null;
                    _activeDiscoveredLeveler = null;
                    RebindStatusConnection();
                    ActiveLevelerChanged?.Invoke(this, null);
                }
            }
        }
        finally
        {
            _activeLevelerLock.Release();
        }
    }
    /// <summary>
    /// Makes up to three attempts with 500 ms between them. The exception filter sends attempts 1
    /// and 2 to the retry branch; a failure on attempt 3 is logged as an error, and the method
    /// returns null.
    /// </summary>
    private async Task<LevelerDeviceInfo> LoadLevelerInfoWithRetry(DiscoveredLeveler discoveredLeveler)
    {
        const int maxAttempts = 3;

        for (var attempt = 1; attempt <= maxAttempts; attempt++)
        {
            try
            {
                return await LoadLevelerInfo(discoveredLeveler);
            }
            catch (Exception ex) when (attempt < maxAttempts)
            {
                _log.LogWarning(ex,
                    "Loading leveler information failed (attempt {Attempt}/{MaxAttempts}) - retrying",
                    attempt, maxAttempts);
                await Task.Delay(TimeSpan.FromMilliseconds(500));
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Unable to load leveler information!");
                break;
            }
        }
        
        return null;

    }
    private async Task<LevelerDeviceInfo> LoadLevelerInfo(DiscoveredLeveler discoveredLeveler)
    {
        // Name and serial number come from discovery, while type, version and MAC addresses come
        // from the device itself.
        using var connection = _discovery.Connect(discoveredLeveler);
        var info = await connection.GetInfo();
        return new LevelerDeviceInfo(discoveredLeveler.Name, discoveredLeveler.SerialNumber, info.Type, info.Version, info.WifiMac, info.EthernetMac);
    }
    /// <summary>
    /// Closes the status connection under the lock and stops reacting to discovery; a StatusWatch
    /// disposed afterwards only decrements the count.
    /// </summary>
    public void Dispose()
    {
        using (_statusLock.EnterScope())
            CloseStatusConnection();
        _discovery.LevelerConnected -= DiscoveryOnLevelerConnected;
        _discovery.LevelerDisconnected -= DiscoveryOnLevelerDisconnected;
    }

    private sealed class StatusWatch(LevelerDeviceManager manager) : IDisposable
    {
        private int _disposed;

        public void Dispose()
        {
            // The atomic swap ensures that repeated or concurrent Dispose calls release the watch
            // count only once.
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
                manager.ReleaseStatusWatch();
        }
    }
}
