/*
 * Uplink contract that reports whether the uplink is enabled, whether the cloud is reachable and
 * whether remote control is on. It syncs measurements, removes pending items and resets cloud
 * flags, while a separate status interface gives the connection state, per-measurement entries and
 * change events.
 */
using MelriNex.SenseGateway.Models;
using TorvaVia.Core.Models;

namespace TorvaVia.Core.Uplink;

public interface IUplink {
    bool Enabled { get; }
    Task<bool> IsCloudReachable();
    IUplinkStatus Status { get; }
    bool RemoteControlEnabled { get; }

    Task Initialize();
    Task<InstanceInfo?> GetInstanceInfo();
    Task SyncMeasurement(MeasurementMeta meaurement);
    Task RemoveMeasurementPendingUplinkItems(Guid measurementId);
    Task RemoveCloudFlagsAndResetState();
}

public interface IUplinkStatus {
    event EventHandler<UplinkStateEventArgs> StatusChanged;
    ConnectionState ConnectionState { get; }
    WorkerStatusEntry? GetStatusEntry(Guid measurementId);
}
