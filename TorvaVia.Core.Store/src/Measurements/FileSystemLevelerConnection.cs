/*
 * Maps leveler connection settings between the domain type and a file-storage record, copying each
 * field unchanged in both directions.
 */
using TorvaVia.Core.LevelerDevice;
using DrabeLix.LevelerInterface.Network;

namespace TorvaVia.Core.Store.Measurements;

internal record FileSystemLevelerConnection(LevelerConnectionType Type,
                                            string? Host,
                                            string? ApiKey,
                                            LevelerNetworkSecurity Security,
                                            string? CertificateSha256)
{
    /// <summary>
    /// Arguments are positional, so Host and ApiKey, both strings, would swap silently if
    /// reordered; nulls pass through as-is.
    /// </summary>
    public LevelerConnectionSettings ToDomain()
        => new(Type, Host, ApiKey, Security, CertificateSha256);

    public static FileSystemLevelerConnection FromDomain(LevelerConnectionSettings domain)
        => new(domain.Type, domain.Host, domain.ApiKey, domain.Security, domain.CertificateSha256);
}
