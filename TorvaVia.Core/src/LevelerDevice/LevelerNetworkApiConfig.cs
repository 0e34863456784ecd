using DrabeLix.LevelerInterface;

namespace TorvaVia.Core.LevelerDevice;

/// <summary>
/// Réglages réseau/API du Leveler.
/// </summary>
public record LevelerNetworkApiConfig(
    HostnameConfig Hostname,
    string ApiKey,
    bool AdminPasswordSet,
    TlsConfig Tls);
