namespace DrabeLix.LevelerInterface.Network;

/// <summary>
/// Internal heap statistics from the device's <c>/status</c> endpoint, in bytes.
/// </summary>
public record NetworkMemoryInfo(long InternalFree, long InternalMinFree, long PsramFree);

/// <summary>
/// Composite status the controller exposes at <c>GET /status</c>.
/// </summary>
public record NetworkLevelerStatus(TimeSpan Uptime, LevelReading Levels, NetworkLevelingState Leveling, EthernetStatus Ethernet, WifiStatus Wifi, NetworkMemoryInfo Memory);

/// <summary>Outcome of a leveling request, including whether the leveler accepted this client's values.</summary>
public record NetworkLevelingResult(bool Accepted, LevelingRejectReason? RejectReason, NetworkLevelingState Leveling, LevelReading Levels);
