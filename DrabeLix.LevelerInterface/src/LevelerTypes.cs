namespace DrabeLix.LevelerInterface;

/// <summary>
/// Which connection currently owns leveling control. A device runs one channel at a time, and the
/// other is locked out until control is relinquished (microphone audio still streams on it either way).
/// </summary>
public enum LevelerControlSource
{
    /// <summary> No channel is in control. </summary>
    None,
    /// <summary> Leveling is under USB control. </summary>
    Usb,
    /// <summary> Leveling is under network control. </summary>
    Network,
}

/// <summary>
/// How the device's built-in HTTPS server is secured. Wire values match the device firmware.
/// </summary>
public enum TlsMode
{
    /// <summary> No TLS - the REST service is plain HTTP. </summary>
    Off = 0,
    /// <summary> Self-signed certificate generated on the device. Encrypts, but a client can't
    /// authenticate it, so a network attacker can intercept it. </summary>
    SelfSigned = 1,
    /// <summary> Your own certificate + private key uploaded to the device (encrypted flash):
    /// real public-PKI TLS. </summary>
    Custom = 2,
}

/// <summary>
/// Coarse link state of one network adapter, as reported by the leveler.
/// </summary>
public enum NetworkLinkState
{
    /// <summary> The adapter is switched off. </summary>
    Disabled = 0,
    /// <summary> Nothing connected / no peer (Wi-Fi idle, Ethernet cable out). </summary>
    Down = 1,
    /// <summary> A component is joining. For Wi-Fi this is the combined TCP + SNTP sync phase. </summary>
    Connecting = 2,
    /// <summary> Link is up (Ethernet cable in / Wi-Fi associated). </summary>
    Link = 3,
    /// <summary> Fully up: IP address plus a verified time source. The operational state. </summary>
    Connected = 4,
    /// <summary> The attempt ended on the bounded error row. </summary>
    Error = 5,
    /// <summary> Forward-compat escape hatch for an unrecognized wire value. </summary>
    Unknown = 6,
}
