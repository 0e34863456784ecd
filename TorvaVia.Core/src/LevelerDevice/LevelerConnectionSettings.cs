using DrabeLix.LevelerInterface.Network;

namespace TorvaVia.Core.LevelerDevice;

/// <summary>
/// Connection parameters for a leveler. Host, ApiKey and CertificateSha256 may be null; Security
/// falls back to the enum default.
/// </summary>
public record LevelerConnectionSettings(LevelerConnectionType Type,
    string Host = null,
    string ApiKey = null,
    LevelerNetworkSecurity Security = default,
    string CertificateSha256 = null)
{
    /// <summary>
    /// The default settings for a new connection.
    /// Due to the sense dongle being way more likely to be used than L1 using it.
    /// </summary>
    public static LevelerConnectionSettings Default { get; } = 
        new LevelerConnectionSettings(LevelerConnectionType.SenseApi);
    
    /// <summary>
    /// The default settings when recording new measurements
    /// </summary>
    public static LevelerConnectionSettings ForNewMeasurement { get; } = 
        new LevelerConnectionSettings(LevelerConnectionType.L1Usb);
    
    
    /// <summary>
    /// If the connection is for an L1.
    /// Which means we can be connected to either USB or Network and still use L1 features
    /// </summary>
    public bool IsL1 => Type is LevelerConnectionType.L1Usb or LevelerConnectionType.L1Network;
    
    /// <summary>
    /// A null Host becomes an empty string, so the endpoint never carries a null host.
    /// </summary>
    public LevelerEndpoint ToEndpoint()
        => new LevelerEndpoint(Host ?? "", Security, CertificateSha256);
}
