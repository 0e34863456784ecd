namespace DrabeLix.LevelerInterface;

/// <summary>
/// Higher-level interface to the Leveler serial port.
/// </summary>
public interface ILevelerConnection : IDisposable
{
    /// <summary>
    /// Serial port name this connection was opened on; it identifies the device even after the port
    /// closes.
    /// </summary>
    string Port { get; }

    /// <summary>
    /// Reflects the serial port itself, so it can turn false when the device is unplugged while
    /// this object still exists.
    /// </summary>
    bool UnderlyingPortIsOpen { get; }

    /// <exception cref="TimeoutException"></exception>
    Task<LevelerInfo> GetInfo();

    // Network commands
    Task<EthernetConfig> GetNetworkConfig();
    /// <summary>
    /// Network settings are written as one whole config object, not field by field, so read the
    /// current config first to keep the fields you leave alone.
    /// </summary>
    Task SetNetworkConfig(EthernetConfig config);
    Task<WifiConfig> GetWifiConfig();
    Task SetWifiConfig(WifiConfig config);
    Task<EthernetStatus> GetEthernetStatus();
    Task<WifiStatus> GetWifiStatus();

    // Network status events raised when the leveler pushes an unsolicited status notification.
    // Subscribing lazily registers for notifications; unsubscribing the last handler deregisters.
    event EventHandler<EthernetStatus>? EthernetStatusChanged;
    /// <summary>
    /// Raised only for unsolicited pushes from the leveler; polling with GetWifiStatus does not
    /// raise it.
    /// </summary>
    event EventHandler<WifiStatus>? WifiStatusChanged;

    // Device identity and access (hostname, REST API key, optional web-UI admin password, TLS).
    Task<HostnameConfig> GetHostname();
    Task SetHostname(string hostname);
    Task<string> GetApiKey();
    /// <summary>
    /// Replacing the REST API key affects every network client that holds the old key.
    /// </summary>
    Task SetApiKey(string apiKey);
    Task<bool> GetAdminPasswordSet();
    Task SetAdminPassword(string password);
    Task<TlsConfig> GetTlsConfig();
    Task SetTlsMode(TlsMode mode);
    Task<string> GetCertificateFingerprint();
    /// <summary>
    /// Regenerating changes the fingerprint, so a client pinned to the old one has to enroll again.
    /// </summary>
    Task<string> RegenerateCertificate();
    Task<string> UploadCustomCertificate(string pemBundle, CancellationToken cancellationToken = default);
    Task ClearCustomCertificate();

    Task<LevelerState> GetState();
    Task<GainState> GetGain();
    /// <summary>
    /// A null sense state sends the reduction alone.
    /// </summary>
    Task SetGain(float reductionDb, int? torvaViaState = null);
    Task SetGainAuto();
    Task<bool> GetBypass();
    Task SetBypass(bool enabled);
    Task SetTickEnabled(bool enabled);
    /// <summary>
    /// Readings keep coming until the token is cancelled, so callers must cancel to stop the
    /// stream.
    /// </summary>
    IAsyncEnumerable<LevelReading> GetLevelData(CancellationToken cancellationToken);
    Task ResetDevice();

    /// <summary>
    /// Push a firmware image to the device and reboot into it. Reports coarse
    /// <see cref="FirmwareUpdateProgress"/> milestones, not per-block progress. Throws
    /// <see cref="FirmwareUpdateException"/> on transport failure or device rejection.
    /// </summary>
    /// <param name="image">The image stream, positioned at the start.</param>
    /// <param name="format">The image container format.</param>
    /// <param name="progress">Optional milestone callback.</param>
    /// <param name="reboot">Boot the new firmware once it verifies; false stages it for the
    /// next manual restart.</param>
    /// <param name="cancellationToken">Cancels the transfer, leaving the leveler in safe mode.</param>
    Task UpdateFirmware(Stream image, FirmwareImageFormat format,
        Action<FirmwareUpdateProgress>? progress = null, bool reboot = true,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Return the last firmware update's observable outcome. Unavailable on devices that don't
    /// implement the command - that is normal rather than an error, so <see cref="FirmwareUpdateStatus.Supported"/>
    /// says whether this is meaningful, and old firmware just reports no result.
    /// </summary>
    Task<FirmwareUpdateStatus> GetFirmwareUpdateStatus();

    /// <summary>
    /// Cancel an in-progress update mid-stream: the leveler resumes and reports the update as
    /// aborted. Coordinates with <see cref="UpdateFirmware"/> on the same connection rather than
    /// running beside it on the wire.
    /// </summary>
    Task AbortFirmwareUpdate();

    /// <summary>
    /// Boot the device's USB bootloader channel.
    /// </summary>
    Task RebootToBootloader();
}
