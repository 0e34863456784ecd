namespace DrabeLix.LevelerInterface;

/// <summary>Firmware update state on the device side.</summary>
public record FirmwareUpdateStatus(
    FirmwareUpdateDeviceState State,
    long ReceivedBytes,
    long TotalBytes,
    string RunningPartition,
    bool RunningPendingVerify);
