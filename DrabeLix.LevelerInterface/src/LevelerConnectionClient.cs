/*
 * Client wrapper that forwards every device call to one shared LevelerConnection and relays its
 * status events. The constructor subscribes to the shared connection's Ethernet and Wi-Fi status
 * events, and the handlers re-raise them with this client as the sender. Dispose removes those
 * subscriptions and then reports the client through the callback it was given. Dispose never
 * closes the shared connection itself, so the connection outlives any single client. Every
 * operation returns the shared connection's result unchanged, so all clients on one port drive the
 * same device.
 */
namespace DrabeLix.LevelerInterface
{
    /// <summary>
    /// Represents a client connection to a level meter device that uses a shared underlying connection.
    /// Allows multiple clients to interact with the same physical device without needing to manage
    /// the underlying connection resource.
    /// </summary>
    public class LevelerConnectionClient : ILevelerConnection
    {
        /// <summary>
        /// Subscribers of both events see this client as the sender, never the shared connection,
        /// so they can tell which client an event came through.
        /// </summary>
        public event EventHandler<EthernetStatus>? EthernetStatusChanged;
        public event EventHandler<WifiStatus>? WifiStatusChanged;

        // Underlying connection instance shared by clients. This client acts like
        // a proxy for the underlying real, shared connection.
        private readonly LevelerConnection _connection;

        // Method to call when this client instance is disposed (closed or disconnected).
        // Callee is responsible for closing the physical connection once
        // all clients on that device have been disposed too.
        private readonly Action<LevelerConnectionClient> _disposeCallback;

        /// <summary>
        /// Both properties read through to the shared connection, so every client on the same
        /// connection reports the same port and open state.
        /// </summary>
        public string Port => _connection.Port;

        public bool UnderlyingPortIsOpen => _connection.UnderlyingPortIsOpen;

        /// <summary>
        /// Internal, so only code in this assembly can create clients. The subscriptions made here
        /// keep this client referenced by the shared connection's events until Dispose removes
        /// them.
        /// </summary>
        internal LevelerConnectionClient(
            LevelerConnection connection,
            Action<LevelerConnectionClient> disposeCallback
        )
        {
            _connection = connection;
            _disposeCallback = disposeCallback;

            _connection.EthernetStatusChanged += OnEthernetStatusChanged;
            _connection.WifiStatusChanged += OnWifiStatusChanged;
        }

        #region Dispose Pattern
        /// <summary>
        /// The event handlers are detached before the callback runs. That way this client stops
        /// relaying status changes before its owner is told it is gone, and the owner may then
        /// dispose the shared connection.
        /// </summary>
        public void Dispose()
        {
            _connection.EthernetStatusChanged -= OnEthernetStatusChanged;
            _connection.WifiStatusChanged -= OnWifiStatusChanged;
            _disposeCallback.Invoke(this);
        }
        #endregion

        #region Event Handling
        /// <summary>
        /// The incoming sender is dropped and replaced by this client, so subscribers only ever
        /// receive the proxy.
        /// </summary>
        private void OnEthernetStatusChanged(object? sender, EthernetStatus status)
        {
            EthernetStatusChanged?.Invoke(this, status);
        }

        private void OnWifiStatusChanged(object? sender, WifiStatus status)
        {
            WifiStatusChanged?.Invoke(this, status);
        }
        #endregion

        #region ILevelerConnection forwards
        /// <summary>
        /// Each forward returns the shared connection's task directly without awaiting it.
        /// Exceptions and cancellation therefore reach the caller exactly as the shared connection
        /// produces them.
        /// </summary>
        public Task<LevelerInfo> GetInfo()
        {
            return _connection.GetInfo();
        }

        public Task<EthernetConfig> GetNetworkConfig()
        {
            return _connection.GetNetworkConfig();
        }

        public Task SetNetworkConfig(EthernetConfig config)
        {
            return _connection.SetNetworkConfig(config);
        }

        public Task<WifiConfig> GetWifiConfig()
        {
            return _connection.GetWifiConfig();
        }

        public Task SetWifiConfig(WifiConfig config)
        {
            return _connection.SetWifiConfig(config);
        }

        public Task<EthernetStatus> GetEthernetStatus()
        {
            return _connection.GetEthernetStatus();
        }

        public Task<WifiStatus> GetWifiStatus()
        {
            return _connection.GetWifiStatus();
        }

        public Task<HostnameConfig> GetHostname()
        {
            return _connection.GetHostname();
        }

        public Task SetHostname(string hostname)
        {
            return _connection.SetHostname(hostname);
        }

        public Task<string> GetApiKey()
        {
            return _connection.GetApiKey();
        }

        public Task SetApiKey(string apiKey)
        {
            return _connection.SetApiKey(apiKey);
        }

        public Task<bool> GetAdminPasswordSet()
        {
            return _connection.GetAdminPasswordSet();
        }

        public Task SetAdminPassword(string password)
        {
            return _connection.SetAdminPassword(password);
        }

        public Task<TlsConfig> GetTlsConfig()
        {
            return _connection.GetTlsConfig();
        }

        public Task SetTlsMode(TlsMode mode)
        {
            return _connection.SetTlsMode(mode);
        }

        public Task<string> GetCertificateFingerprint()
        {
            return _connection.GetCertificateFingerprint();
        }

        public Task<string> RegenerateCertificate()
        {
            return _connection.RegenerateCertificate();
        }

        /// <summary>
        /// The cancellation token is passed through unchanged, so cancelling it acts on the shared
        /// connection's upload.
        /// </summary>
        public Task<string> UploadCustomCertificate(
            string pemBundle,
            CancellationToken cancellationToken = default)
        {
            return _connection.UploadCustomCertificate(pemBundle, cancellationToken);
        }

        public Task ClearCustomCertificate()
        {
            return _connection.ClearCustomCertificate();
        }

        public Task<LevelerState> GetState()
        {
            return _connection.GetState();
        }

        public Task<GainState> GetGain()
        {
            return _connection.GetGain();
        }

        /// <summary>
        /// A null torvaViaState is handed on as null; this layer adds no default of its own.
        /// </summary>
        public Task SetGain(float reductionDb, int? torvaViaState = null)
        {
            return _connection.SetGain(reductionDb, torvaViaState);
        }

        public Task SetGainAuto()
        {
            return _connection.SetGainAuto();
        }

        public Task<bool> GetBypass()
        {
            return _connection.GetBypass();
        }

        public Task SetBypass(bool enabled)
        {
            return _connection.SetBypass(enabled);
        }

        public Task SetTickEnabled(bool enabled)
        {
            return _connection.SetTickEnabled(enabled);
        }

        /// <summary>
        /// The async stream is returned as-is. What each enumeration yields depends entirely on the
        /// shared connection's GetLevelData.
        /// </summary>
        public IAsyncEnumerable<LevelReading> GetLevelData(CancellationToken cancellationToken)
        {
            return _connection.GetLevelData(cancellationToken);
        }

        /// <summary>
        /// ResetDevice and RebootToBootloader act through the shared connection. Their effect
        /// therefore reaches the device that every other client on that connection also uses.
        /// </summary>
        public Task ResetDevice()
        {
            return _connection.ResetDevice();
        }

        /// <summary>
        /// All five arguments are forwarded in the same order. This method neither reads nor
        /// disposes the image stream itself.
        /// </summary>
        public Task UpdateFirmware(
            Stream image,
            FirmwareImageFormat format,
            Action<FirmwareUpdateProgress>? progress = null,
            bool reboot = true,
            CancellationToken cancellationToken = default)
        {
            return _connection.UpdateFirmware(image, format, progress, reboot, cancellationToken);
        }

        public Task<FirmwareUpdateStatus> GetFirmwareUpdateStatus()
        {
            return _connection.GetFirmwareUpdateStatus();
        }

        public Task AbortFirmwareUpdate()
        {
            return _connection.AbortFirmwareUpdate();
        }

        public Task RebootToBootloader()
        {
            return _connection.RebootToBootloader();
        }
        #endregion
    }
}
