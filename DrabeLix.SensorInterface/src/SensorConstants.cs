/*
 * Holds the USB vendor and product IDs that mark a device as an S1 sensor.
 */
namespace DrabeLix.SensorInterface;

public static class SensorConstants
{
  public const ushort S1Vid = 0x0483;
  public const ushort S1Pid = 0xA3C1;
}
