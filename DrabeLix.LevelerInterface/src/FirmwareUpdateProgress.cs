namespace DrabeLix.LevelerInterface;

/// <summary>ファームウェア更新の進捗。ステージと転送済みバイト数。</summary>
public record FirmwareUpdateProgress(FirmwareUpdateStage Stage, long TransferredBytes, long TotalBytes)
{
    /// <summary>進捗率 (%)。<see cref="TotalBytes"/> が 0 以下のときは 0。</summary>
    public double Percent => TotalBytes > 0 ? TransferredBytes * 100.0 / TotalBytes : 0.0;
}
