using DrabeLix.LevelerInterface;

namespace TorvaVia.Core.LevelerDevice;

/// <summary>
/// Network/API settings of the leveler.
/// </summary>
public record LevelerNetworkApiConfig(
    HostnameConfig Hostname,
    string ApiKey,
    bool AdminPasswordSet,
    TlsConfig Tls);
