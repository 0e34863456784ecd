namespace DrabeLix.LevelerInterface.Network;

/// <summary>
/// Finds levelers on the network without USB. A leveler on DHCP announces itself over
/// mDNS/DNS-SD; the network client browses it. This carries only what the <b>system tells us</b>
/// (the advertised port), not what the device itself reports: the identity that corresponds to a
/// USB serial number is obtained by connecting and reading it, since there is no mDNS record for it.
/// The two are deliberately separate so no advertised claim becomes something the device asserted.
/// </summary>
public interface ILevelerNetworkDiscovery
{
    /// <summary>
    /// Enumerates every leveler currently announcing itself over mDNS/DNS-SD, waiting out one full
    /// browse window so repeated multicast responses are collapsed by the platform browser rather
    /// than reported per-response. Only the advertised control port is read here; reachability and
    /// identity are decided by an actual connection.
    /// </summary>
    Task<IReadOnlyList<NetworkLeveler>> Browse(TimeSpan? timeout = null, CancellationToken cancellationToken = default);
}
