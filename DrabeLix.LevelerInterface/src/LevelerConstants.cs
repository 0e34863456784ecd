namespace DrabeLix.LevelerInterface;

/// <summary>
/// Vendor and product IDs for Leveler USB devices
/// </summary>
public static class LevelerConstants
{
    /// <summary>
    /// Vendor ID
    /// </summary>
    public const ushort LevelerVid = 12346;
    /// <summary>
    /// Product ID
    /// </summary>
    public const ushort LevelerPid = 33745;
}
