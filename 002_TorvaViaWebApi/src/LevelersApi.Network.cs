// EthernetConfigDto / WifiConfigDto are the leveler's own records (DrabeLix.LevelerInterface).
global using EthernetConfigDto = DrabeLix.LevelerInterface.EthernetConfig;
global using WifiConfigDto = DrabeLix.LevelerInterface.WifiConfig;
using System.Security.Cryptography;

using MelriNex.SenseGateway.Client;

using MelriNex.SenseGateway.Models;

using DrabeLix.LevelerInterface;
namespace TorvaVia.WebApi
{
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
