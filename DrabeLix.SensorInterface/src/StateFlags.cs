namespace DrabeLix.SensorInterface;

[Flags]
public enum StateFlags
{
  /// <summary>
  /// No flag set = OK! 
  /// </summary>
  Ok = 0, 
  /// <summary>
  /// Bit flags that combine; zero means no problem is set.
  /// </summary>
  Clip = 1, 
  Low = 2, 
  VoltageTooLow = 4, 
  TemperatureTooHigh = 8,
  WeatherProtectionFilterEnabled = 16
}
