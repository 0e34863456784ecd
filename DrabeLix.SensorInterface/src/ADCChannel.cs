/*
 * Lists the ADC channel choices a sensor connection can select: both, LS or HS.
 */
namespace DrabeLix.SensorInterface;

public enum ADCChannel
{
  BOTH,
  LS,
  HS
}
