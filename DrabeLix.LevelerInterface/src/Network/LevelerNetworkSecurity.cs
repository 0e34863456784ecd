namespace DrabeLix.LevelerInterface.Network;

/// <summary>
/// How a network connection to a leveler is authenticated and protected. This surfaces the honest
/// trust state so we never present "authenticated" wording while silently falling back to plain HTTP.
/// </summary>
public enum LevelerNetworkSecurity
{
    /// <summary>
    /// Plain HTTP. Commands are accepted only on a private / link-local subnet; the admin password
    /// is never sent. This is what a never-enrolled device offers, and it is sufficient for control.
    /// </summary>
    PlainHttp,

    /// <summary>
    /// HTTPS against the device's self-signed, factory-minted certificate, pinned by its SHA-256
    /// fingerprint captured at enrollment. There is no CA; the pin turns the server's own claim
    /// into an assertion this client authenticated. Encrypted, but not authenticated against a
    /// fetched verification key.
    /// </summary>
    HttpsPinned,

    /// <summary>
    /// HTTPS validated against the system trust store, for a device with an imported LetsEncrypt
    /// chain. Indistinguishable from ordinary TLS.
    /// </summary>
    HttpsSystemTrust,
}

/// <summary>
/// Why the device declined leveling control with <c>403</c>.
/// </summary>
public enum LevelingRejectReason
{
    /// <summary> The USB interface is actively controlling, so the network is locked out. </summary>
    UsbActive,
    /// <summary> Another network client already holds control. </summary>
    OtherNetworkClient,
    /// <summary> The device declined but gave no reason this client recognizes. </summary>
    Unknown,
}
