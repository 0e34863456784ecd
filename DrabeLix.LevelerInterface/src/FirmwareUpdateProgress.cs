namespace DrabeLix.LevelerInterface;

/// <summary>Progress of a firmware update: the stage and the number of bytes transferred.</summary>
public record FirmwareUpdateProgress(FirmwareUpdateStage Stage, long TransferredBytes, long TotalBytes)
{
    /// <summary>Progress in percent; 0 when <see cref="TotalBytes"/> is 0 or less.</summary>
    public double Percent => TotalBytes > 0 ? TransferredBytes * 100.0 / TotalBytes : 0.0;
}
