namespace DrabeLix.LevelerInterface;

/// <summary>
/// A leveler found on USB. A record, so two entries for the same device compare equal.
/// </summary>
public record DiscoveredLeveler(string Name, string SerialNumber, string SerialPort);
