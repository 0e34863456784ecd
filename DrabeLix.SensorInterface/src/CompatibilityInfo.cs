namespace DrabeLix.SensorInterface;

/// <summary>
/// Extension methods on SysInfo that gate features by the protocol version the sensor reports, so
/// callers check capabilities rather than comparing version numbers.
/// </summary>
public static class CompatibilityInfo
{
    /// <returns>True if this version of DrabeLixMini supports the sensor's
    /// <c>weather protection compensation</c> feature. In previous versions,
    /// the sensor did not provide any filter modes for this mode.</returns>
    public static bool SupportsWeatherProtectionCompensationFilterModes(
        this SysInfo info) => info.ProtocolVersion >= ProtocolVersions.ProtocolV1;
}
