/*
 * Contract for the active leveler device: it exposes the current device and connection flag,
 * raises events when the device or network status changes, and reads and writes Ethernet and Wi-Fi
 * settings. It also gives direct connection access and sets the hostname, API key, admin password
 * and TLS mode on the leveler.
 */
using DrabeLix.LevelerInterface;

namespace TorvaVia.Core.LevelerDevice;

public interface ILevelerDeviceManager : IDisposable {
    LevelerDeviceInfo ActiveLevelerInfo { get; }
    bool IsConnected { get; }

    event EventHandler<LevelerDeviceInfo> ActiveLevelerChanged;

    Task Initialize();

    // Network config operations
    Task<EthernetConfig> GetNetworkConfig();
    Task SetNetworkConfig(EthernetConfig config);
    Task<WifiConfig> GetWifiConfig();
    Task SetWifiConfig(WifiConfig config);

    // Network status
    Task<EthernetStatus> GetEthernetStatus();
    Task<WifiStatus> GetWifiStatus();
    event EventHandler<EthernetStatus>? EthernetStatusChanged;
    event EventHandler<WifiStatus>? WifiStatusChanged;
    IDisposable WatchNetworkStatus();

    // Connection direct access
    ILevelerConnection ConnectActive();

    // Leveler-side API settings
    Task<LevelerNetworkApiConfig> GetNetworkApiConfig();
    Task SetHostname(string hostname);
    Task SetApiKey(string apiKey);
    Task SetAdminPassword(string password);

    // TLS
    Task SetTlsMode(TlsMode mode);
    /// <summary>
    /// Unlike the other setters on this contract, regenerating the certificate hands a string back
    /// to the caller.
    /// </summary>
    Task<string> RegenerateCertificate();
}
