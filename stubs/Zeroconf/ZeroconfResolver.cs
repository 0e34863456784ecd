// Stand-in for the Zeroconf NuGet package (not served here): only the members the leveler's network
// discovery calls (ZeroconfResolver.ResolveAsync, IZeroconfHost, IService). The DNS-SD browse is real,
// done by Makaretu.Dns.Multicast on every interface that is up, loopback included.
using System.Net.NetworkInformation;
using Makaretu.Dns;

namespace Zeroconf;

public interface IZeroconfHost
{
    string DisplayName { get; }
    IReadOnlyList<string> IPAddresses { get; }
    /// <summary>Keyed by the full service name, e.g. "_x._tcp.local.".</summary>
    IReadOnlyDictionary<string, IService> Services { get; }
}

public interface IService
{
    int Port { get; }
    /// <summary>One key/value dictionary per TXT record.</summary>
    IReadOnlyList<IReadOnlyDictionary<string, string>> Properties { get; }
}

internal sealed record ZeroconfHost(string DisplayName, IReadOnlyList<string> IPAddresses, IReadOnlyDictionary<string, IService> Services) : IZeroconfHost;

internal sealed record ZeroconfService(int Port, IReadOnlyList<IReadOnlyDictionary<string, string>> Properties) : IService;

public static class ZeroconfResolver
{
    /// <summary>
    /// Browses <paramref name="protocol"/> (e.g. "_x._tcp.local.") with a PTR query, repeated
    /// <paramref name="retries"/> more times, and collects the PTR/SRV/TXT/A records answered within
    /// <paramref name="scanTime"/> into one host per service instance.
    /// </summary>
    public static async Task<IReadOnlyList<IZeroconfHost>> ResolveAsync(string protocol, TimeSpan scanTime,
        int retries, int retryDelayMilliseconds, CancellationToken cancellationToken = default)
    {
        var service = protocol.TrimEnd('.');
        var records = new List<ResourceRecord>();
        // Makaretu leaves loopback out when another interface is up, so it is named here.
        using var mdns = new MulticastService(_ => NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up || n.NetworkInterfaceType == NetworkInterfaceType.Loopback)) { UseIpv6 = false };
        mdns.AnswerReceived += (_, e) =>
        {
            lock (records)
                records.AddRange(e.Message.Answers.Concat(e.Message.AdditionalRecords));
        };
        mdns.Start();
        try
        {
            for (var attempt = 0; attempt <= retries; attempt++)
            {
                if (attempt > 0)
                    await Task.Delay(retryDelayMilliseconds, cancellationToken);
                mdns.SendQuery(service, type: DnsType.PTR);
                await Task.Delay(scanTime, cancellationToken);
                lock (records)
                    if (records.OfType<PTRRecord>().Any(p => SameName(p.Name, service)))
                        break;
            }
        }
        finally
        {
            mdns.Stop();
        }

        lock (records)
            return BuildHosts(protocol, service, records);
    }

    private static bool SameName(DomainName a, string b) => string.Equals(a.ToString().TrimEnd('.'), b.TrimEnd('.'), StringComparison.OrdinalIgnoreCase);

    private static IReadOnlyList<IZeroconfHost> BuildHosts(string protocol, string service, List<ResourceRecord> records)
    {
        var hosts = new List<IZeroconfHost>();
        var instances = records.OfType<PTRRecord>().Where(p => SameName(p.Name, service))
            .Select(p => p.DomainName.ToString()).Distinct(StringComparer.OrdinalIgnoreCase);
        foreach (var instance in instances)
        {
            var srv = records.OfType<SRVRecord>().FirstOrDefault(r => SameName(r.Name, instance));
            if (srv == null)
                continue;
            var txt = records.OfType<TXTRecord>().Where(r => SameName(r.Name, instance))
                .GroupBy(r => string.Join("\n", r.Strings)).Select(g => g.First())
                .Select(r => (IReadOnlyDictionary<string, string>)r.Strings
                    .Select(s => s.Split('=', 2))
                    .GroupBy(kv => kv[0]).ToDictionary(g => g.Key, g => g.First().Length > 1 ? g.First()[1] : ""))
                .ToList();
            var addresses = records.OfType<AddressRecord>().Where(a => SameName(a.Name, srv.Target.ToString()))
                .Select(a => a.Address.ToString()).Distinct().ToList();
            // The display name is the instance label, i.e. the instance name without the service type.
            var displayName = instance.TrimEnd('.');
            if (displayName.EndsWith("." + service, StringComparison.OrdinalIgnoreCase))
                displayName = displayName[..^(service.Length + 1)];
            displayName = displayName.Replace("\\", "");
            hosts.Add(new ZeroconfHost(displayName, addresses,
                new Dictionary<string, IService> { [protocol] = new ZeroconfService(srv.Port, txt) }));
        }
        return hosts;
    }
}
