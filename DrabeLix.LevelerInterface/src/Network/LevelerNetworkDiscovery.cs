using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Zeroconf;

namespace DrabeLix.LevelerInterface.Network;

/// <summary>
/// Discovers FENLEDEX Leveler units on the LAN via the _fenledex-leveler._tcp mDNS service type,
/// reading the TXT records for the unit's type, serial, version, TLS mode and host.
/// </summary>
public class LevelerNetworkDiscovery : ILevelerNetworkDiscovery
{
    public const string ServiceType = "_fenledex-leveler._tcp.local.";

    private readonly ILogger<LevelerNetworkDiscovery> _log;

    /// <summary>Logs to <see cref="NullLogger{T}"/>. Use the logger overload to capture diagnostics.</summary>
    public LevelerNetworkDiscovery() : this(NullLogger<LevelerNetworkDiscovery>.Instance) { }

    /// <summary>Creates a discovery instance that logs resolved units at Debug.</summary>
    public LevelerNetworkDiscovery(ILogger<LevelerNetworkDiscovery> log)
    {
        _log = log;
    }

    /// <summary>
    /// Browses mDNS for FENLEDEX Leveler units. <paramref name="timeout"/> is the
    /// query scan period (default 2s); the query is retried twice, 2s apart.
    /// Only units whose TXT "type" is "L1" are returned. Cancelling
    /// <paramref name="cancellationToken"/> ends the scan early.
    /// </summary>
    public async Task<IReadOnlyList<NetworkLeveler>> Browse(TimeSpan? timeout = null, CancellationToken cancellationToken = default)
    {
        var results = new List<NetworkLeveler>();
        // Cancellation is passed straight to the resolver, so a cancelled scan surfaces from this
        // await before any results are built.
        var hosts = await ZeroconfResolver.ResolveAsync(ServiceType, scanTime: timeout ?? TimeSpan.FromSeconds(2),
            retries: 2, retryDelayMilliseconds: 2000, cancellationToken: cancellationToken);
        foreach (var host in hosts)
        {
            // Only the first service entry whose key ends with the service type is read; a host
            // without one is skipped rather than added with empty fields.
            var svc = host.Services.FirstOrDefault(kv => kv.Key.EndsWith(ServiceType, StringComparison.OrdinalIgnoreCase)).Value;
            if (svc == null)
                continue;
            // TXT properties can arrive in several record sets; when a key repeats, the first
            // value wins, so a later duplicate never overrides it.
            var props = svc.Properties.SelectMany(p => p)
                .GroupBy(p => p.Key)
                .ToDictionary(g => g.Key, g => g.First().Value);
            // A missing "type" key yields null, which also fails this test, so units that announce
            // no type are dropped.
            if (props.GetValueOrDefault("type") != "L1")
                continue;  // only leveling units count

            // TLS labels are matched case-sensitively; a lowercase "self" falls to the port rule
            // below, so 443 gives SelfSigned and any other port gives Off.
            var tls = props.GetValueOrDefault("tls") switch
            {
                "SELF" => TlsMode.SelfSigned,
                "CUSTOM" => TlsMode.Custom,
                "OFF" => TlsMode.Off,
                _ => svc.Port == 443 ? TlsMode.SelfSigned : TlsMode.Off,   // unlabeled: infer from the port
            };
            string hostName = props.GetValueOrDefault("host") ?? "";
            // An announced but empty "host" also takes this fallback. For a display name "Stage
            // Left (lev-01)" the host becomes "lev-01".
            if (hostName.Length == 0)
            {
                // No "host" key: fall back to the text inside the last parentheses of the display name.
                int open = host.DisplayName.LastIndexOf('(');
                int close = host.DisplayName.LastIndexOf(')');
                // If parentheses are missing or reversed, the host stays empty instead of
                // throwing.
                if (open >= 0 && close > open)
                    hostName = host.DisplayName[(open + 1)..close];
            }
            results.Add(new NetworkLeveler(
                DisplayName: host.DisplayName,
                Host: hostName,
                Addresses: host.IPAddresses.ToList(),
                Port: svc.Port,
                Serial: props.GetValueOrDefault("serial") ?? "",
                Version: props.GetValueOrDefault("ver") ?? "",
                Tls: tls,
                Fingerprint: props.GetValueOrDefault("fp")));
        }
        _log.LogDebug("mDNS browse found {Count} leveler(s)", results.Count);
        return results;
    }
}

/// <summary>One mDNS-discovered FENLEDEX Leveler unit.</summary>
/// <param name="DisplayName">mDNS display name of the host.</param>
/// <param name="Host">Host name from the TXT key "host".</param>
/// <param name="Addresses">All IP addresses advertised.</param>
/// <param name="Port">TCP port of the service.</param>
/// <param name="Serial">Serial from the TXT key "serial".</param>
/// <param name="Version">Firmware version string.</param>
/// <param name="Tls">HTTPS serving mode.</param>
/// <param name="Fingerprint">mDNS TXT key "fp" - certificate fingerprint, if announced.</param>
public record NetworkLeveler(
    string DisplayName,
    string Host,
    IReadOnlyList<string> Addresses,
    int Port,
    string Serial,
    string Version,
    TlsMode Tls,
    string? Fingerprint);
