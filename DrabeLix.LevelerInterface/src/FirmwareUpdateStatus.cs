namespace DrabeLix.LevelerInterface;

/// <summary>デバイス側のファームウェア更新状態。</summary>
public record FirmwareUpdateStatus(
    FirmwareUpdateDeviceState State,
    long ReceivedBytes,
    long TotalBytes,
    string RunningPartition,
    bool RunningPendingVerify);
