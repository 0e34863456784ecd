using DrabeLix.LevelerInterface;
namespace TorvaVia.WebApi
{
    /// <summary>Ethernet — DHCP toggle + static fields.</summary>
    public record EthernetConfigDto(bool Dhcp, string Ip, string Netmask, string Gateway, string Dns);

    /// <summary>WiFi — enable + credentials + static fields.</summary>
    public record WifiConfigDto(bool Enabled, string Ssid, string Password, bool Dhcp,
        string Ip, string Netmask, string Gateway, string Dns);

    /// <summary>Local API — hostname / ApiKey / AdminPassword / TLS.</summary>
    public record NetworkApiConfigDto(
        string       Hostname,
        string       HostnameEffective,
        string       ApiKey,
        bool         AdminPasswordSet,
        TlsMode      Tls,
        bool         CustomCertificateAvailable,
        string       CertificateSha256);

    /// <summary>Local API SET-payload shape.</summary>
    public record NetworkApiRequest(
        string Hostname, string ApiKey, string AdminPassword, TlsMode Tls);
}
