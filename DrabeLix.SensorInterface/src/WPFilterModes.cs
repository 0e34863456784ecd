namespace DrabeLix.SensorInterface;

public enum WPFilterModes
{
  OFF = 0, // Weather protection compensation is disabled
  ON_V1_OEM = 1,
  /// <summary>
  /// The numbers are written explicitly, so keep them as they are when adding modes.
  /// </summary>
  ON_V2_W1 = 2 // used for W1 sensor
}
