/*
 * Converts API records to leveler and profile domain models and back, as extension methods.
 * Incoming connection settings are normalized before they become a model. Discovered network
 * levelers become client records, with a security mode chosen from their TLS mode.
 */
using PelroLix;
using TorvaVia.Core.LevelerDevice;
using DrabeLix.LevelerInterface;
using DrabeLix.LevelerInterface.Network;

namespace TorvaVia.WebApi;

internal static class UiApiEditMapping
{
    public static ValueProfileTemplateDto ToDto(this ValueProfileTemplate t)
        => new(t.Id, t.Name, t.IsBuiltIn, UiApiMapping.ToDto(t.ValueProfile));

    /// <summary>
    /// Each value keeps its spec and its three upper thresholds, in the original order.
    /// </summary>
    public static ValueProfile ToModel(this ValueProfileDto p)
        => new(p.Values.Select(v => new ValueWithLimit(v.ValueSpec, v.UpperLimit, v.UpperWarning, v.UpperNotification)).ToList());

    public static Offsets ToModel(this OffsetsDto o)
        => new(o.DbA, o.DbC, o.DbZ);

    public static LevelerSettings ToModel(this LevelerSettingsDto s)
        => new(s.LimitValueDbA, s.LimitValueDbC, s.LimitValueDbZ, s.LineOffsetDbA, s.LineOffsetDbC, s.LineOffsetDbZ, s.Mode);

    public static LevelerConnectionDto ToDto(this LevelerConnectionSettings c)
        => new(c.Type, c.Host, c.ApiKey, c.Security, c.CertificateSha256);

    /// <summary>
    /// Only L1Network keeps host, key and security. Null host or key becomes "". Every other type
    /// passes just the type. The fingerprint survives only under HttpsPinned: colons are removed,
    /// then it is trimmed and lower-cased, so "AB:cd:EF " becomes "abcdef".
    /// </summary>
    public static LevelerConnectionSettings ToModel(this LevelerConnectionDto c)
        => c.Type == LevelerConnectionType.L1Network
            ? new LevelerConnectionSettings(c.Type, c.Host?.Trim() ?? "", c.ApiKey?.Trim() ?? "",
                c.Security, c.Security == LevelerNetworkSecurity.HttpsPinned
                    ? c.CertificateSha256?.Replace(":", "").Trim().ToLowerInvariant() : null)
            : new LevelerConnectionSettings(c.Type);

    /// <summary>Link for the client ← <see cref="ILevelerLink" />.</summary>
    public static LevelerLinkDto ToDto(this ILevelerLink link)
        => new(link.IsL1Active, link.Status.Type, link.Status.State, link.Status.IsProblem,
            link.Status.Detail, link.Status.Controller, link.Status.ControllerClient, link.Status.LastExchange);

    /// <summary>Discovered leveler ← <see cref="NetworkLeveler" />.</summary>
    public static DiscoveredLevelerDto ToDto(this NetworkLeveler l)
    {
        var serial = l.Serial;
        // The advertised hostname gets ".local" appended, so "fenledex01" becomes "fenledex01.local".
        var hostname = l.Host + ".local";
        var addresses = l.Addresses.Select(a => a.ToString()).ToList();
        // The TLS mode is sent as its enum name, separate from the mapped security value.
        var tlsSupport = l.Tls.ToString();

        // This is the security suggested for storing the connection: Off maps to plain HTTP and
        // Custom maps to system-trusted HTTPS.
        LevelerNetworkSecurity storedSecurity;
        switch (l.Tls)
        {
            case TlsMode.Off:
                storedSecurity = LevelerNetworkSecurity.PlainHttp;
                break;

            case TlsMode.Custom:
                storedSecurity = LevelerNetworkSecurity.HttpsSystemTrust;
                break;

            // Every TLS mode other than Off and Custom, including values added to TlsMode later,
            // maps to HttpsPinned.
            default:
                storedSecurity = LevelerNetworkSecurity.HttpsPinned;
                break;
        }

        // Unlike the connection mapping above, the fingerprint is passed through without
        // normalization.
        string? certificateSha256 = l.Fingerprint;

        return new(serial, hostname, addresses, tlsSupport, storedSecurity, certificateSha256);
    }
}
