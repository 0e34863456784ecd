namespace DrabeLix.SensorInterface;

[Flags]
public enum ProtocolVersions
{
  /// <summary>
  /// Zero, so HasFlag(InitialV0) is true for every value.
  /// </summary>
  InitialV0 = 0, // early devices (no GetInfo command and less)
  ProtocolV1 = 1
}
