using DrabeLix.LevelerInterface.Network;

namespace TorvaVia.Core.LevelerDevice;

/// <summary>
/// Tracks one link to a leveler, reporting changes of Status through StatusChanged.
/// </summary>
public interface ILevelerLink : IDisposable {
    LevelerConnectionSettings Connection { get; }
    bool IsL1Active { get; }
    LevelerLinkStatus Status { get; }

    event EventHandler<LevelerLinkStatus> StatusChanged;

    Task Initialize();
    /// <summary>
    /// Re-applies the current connection settings after they change.
    /// </summary>
    Task Reconfigure();

    /// <summary>
    /// Probes the leveler at the given settings and returns its device information.
    /// </summary>
    Task<NetworkLevelerInfo> TestNetworkConnection(LevelerConnectionSettings settings,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Creates network connection settings for the leveler from its USB connection.
    /// </summary>
    Task<LevelerConnectionSettings> CreateNetworkSettingsFromUsb();
}
